/*
 * Fills the dashboard for the active organization. RefreshAsync runs whenever the shared
 * organization context raises ContextChanged, and also as a command. It takes the active
 * organization from the context snapshot and sets the header fields. It then applies the stored
 * connection diagnostics, then the audit history (simulated in demo mode, otherwise from the
 * cloud), and then the Core/WAT integration health, in that order. Each async step opens its own
 * organization-scoped operation from the base class and ends quietly on
 * StaleOrganizationViewException, so a run superseded by a newer organization does not finish.
 * Navigation commands only invoke delegates that the host assigns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Shared singleton; the constructor subscribes to its ContextChanged event, and RefreshAsync
    /// reads its Current snapshot.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Loaded afresh on every ApplyDiagnostics call, so test results saved elsewhere show up on the
    /// next refresh.
    /// </summary>
    private readonly OrganizationDiagnosticStateStore _diagnostics = new();

    [ObservableProperty]
    private string _organizationName = "No organization selected";

    [ObservableProperty]
    private string _primaryDomain = "Add an organization to begin.";

    [ObservableProperty]
    private string _connectionMethod = "Not configured";

    [ObservableProperty]
    private string _connectionStatus = "Not tested";

    [ObservableProperty]
    private string _lastTested = "Never";

    [ObservableProperty]
    private string _capabilitySummary = "No connection test results are available.";

    /// <summary>
    /// The default colour trio is the same one SetConnectionColors applies for untested or
    /// indeterminate connection states.
    /// </summary>
    [ObservableProperty]
    private string _connectionBackground = "#EFF6FF";

    [ObservableProperty]
    private string _connectionBorder = "#B5D3F5";

    [ObservableProperty]
    private string _connectionForeground = "#243044";

    [ObservableProperty]
    private int _successfulActions;

    [ObservableProperty]
    private int _failedActions;

    [ObservableProperty]
    private string _recentActivity = "No administrative activity has been recorded for this organization.";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isAuditor;

    [ObservableProperty]
    private int _highImpactChanges;

    [ObservableProperty]
    private int _changesSinceLastVisit;

    [ObservableProperty]
    private string _auditCommentSummary = "No unresolved audit mentions.";

    /// <summary>
    /// These four are plain properties rather than generated observable ones, so every change to
    /// them must be followed by NotifyCoreWatHealthChanged.
    /// </summary>
    public string CoreWatHealth { get; private set; } = "Not checked";
    public string CoreWatHealthDetail { get; private set; } = "Core/WAT integration health has not been checked.";
    public int PendingCoreActivities { get; private set; }
    public string PendingCoreActivitySummary { get; private set; } = "No pending Core to WAT Google changes.";


    /// <summary>
    /// Derived from IsAuditor; OnIsAuditorChanged raises their change notifications because the
    /// generated IsAuditor setter only notifies for itself.
    /// </summary>
    public bool ShowOperationalTools => !IsAuditor;
    public bool ShowAuditTools => IsAuditor;

    /// <summary>
    /// Navigation delegates assigned by the host; while one is null, its command does nothing.
    /// </summary>
    public Action? ShowUsersAction { get; set; }
    public Action? ShowGmailDelegationAction { get; set; }
    public Action? ShowGmailVacationAction { get; set; }
    public Action? ShowGroupDirectoryAction { get; set; }
    public Action? ShowGroupMembershipAction { get; set; }
    public Action? ShowCalendarPermissionsAction { get; set; }
    public Action? ShowCalendarEventsAction { get; set; }
    public Action? ShowDriveFilesAction { get; set; }
    public Action? ShowReportsAction { get; set; }
    public Action? ShowHistoryAction { get; set; }
    public Action? ShowOrganizationsAction { get; set; }
    /// <summary>
    /// Used only on the cloud history path; a null provider counts as zero unresolved mentions.
    /// </summary>
    public Func<int>? UnresolvedAuditCommentCountProvider { get; set; }
    /// <summary>
    /// Defaults to false, so health shows "Owner access required" until the host supplies a real
    /// check.
    /// </summary>
    public Func<bool> CanReadCoreConnection { get; set; } = () => false;

    public DashboardViewModel()
    {
        // The returned task is discarded, so the refresh runs fire-and-forget; RefreshAsync
        // catches its own exceptions so none go unobserved.
        _context.ContextChanged += (_, _) => _ = RefreshAsync();
    }

    partial void OnIsAuditorChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowOperationalTools));
        OnPropertyChanged(nameof(ShowAuditTools));
    }

    [RelayCommand]
    private void ShowUsers() => ShowUsersAction?.Invoke();

    [RelayCommand]
    private void ShowGmailDelegation() => ShowGmailDelegationAction?.Invoke();

    [RelayCommand]
    private void ShowGmailVacation() => ShowGmailVacationAction?.Invoke();

    [RelayCommand]
    private void ShowGroupDirectory() => ShowGroupDirectoryAction?.Invoke();

    [RelayCommand]
    private void ShowGroupMembership() => ShowGroupMembershipAction?.Invoke();

    [RelayCommand]
    private void ShowCalendarPermissions() => ShowCalendarPermissionsAction?.Invoke();

    [RelayCommand]
    private void ShowCalendarEvents() => ShowCalendarEventsAction?.Invoke();

    [RelayCommand]
    private void ShowDriveFiles() => ShowDriveFilesAction?.Invoke();

    [RelayCommand]
    private void ShowReports() => ShowReportsAction?.Invoke();

    [RelayCommand]
    private void ShowHistory() => ShowHistoryAction?.Invoke();

    [RelayCommand]
    private void ShowOrganizations() => ShowOrganizationsAction?.Invoke();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // The scope is taken before any work so that every later await can detect a switch to
        // another organization.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // A refresh that starts while another is running returns at once instead of queueing,
            // so the busy flag is never cleared by an overlapping run.
            if (IsBusy)
            {
                return;
            }

            try
            {
                IsBusy = true;

                // The context is reloaded only when it holds no enabled organizations; otherwise
                // the existing snapshot is reused without a round trip.
                var snapshot = _context.Current.EnabledOrganizations.Count == 0
                    ? await orgScope.Await(_context.RefreshAsync())
                    : _context.Current;

                var organization = snapshot.ActiveOrganization;
                if (organization is null)
                {
                    ResetForNoOrganization();
                    return;
                }

                OrganizationName = organization.DisplayName;
                PrimaryDomain = organization.Domain;
                ConnectionMethod = organization.ConnectorDisplayName;

                // Diagnostics apply synchronously first; if history loading throws, the health
                // step is skipped and the error text replaces RecentActivity.
                ApplyDiagnostics(organization);
                await orgScope.Await(ApplyHistoryAsync(organization));

                await orgScope.Await(ApplyCoreWatHealthAsync(organization));
                }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // Stale-scope exceptions are excluded here so they reach the outer handler and
                // leave the newer organization's view untouched.
                RecentActivity = $"Dashboard data could not be loaded: {exception.Message}";
            }
            finally
            {
                // A superseded run leaves IsBusy alone; the newer operation or the base reset
                // hooks own that flag.
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Sets the four health properties along one of four paths: no owner access, disconnected,
    /// connected without Groups change access, or connected with a pending-queue count.
    /// </summary>
    private async Task ApplyCoreWatHealthAsync(OrganizationProfile organization)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        // Without Core read access, no cloud call is made and the summary is blanked rather than
        // given a message.
        if (!CanReadCoreConnection())
        {
            CoreWatHealth = "Owner access required";
            CoreWatHealthDetail = "The organization owner can review the Core connection.";
            PendingCoreActivities = 0;
            PendingCoreActivitySummary = string.Empty;
            NotifyCoreWatHealthChanged();
            return;
        }
        try
        {
            // A new identity service and API client are built on every call; none are cached on
            // the view model.
            var identity = new Services.Identity.GoogleIdentityService();
            var cloud = new Services.Cloud.WorkspaceAuditApiClient(identity);
            // The "D" format sends the organization Guid in its hyphenated 36-character form.
            var status = await orgScope.Await(cloud.GetCoreConnectionStatusAsync(organization.Id.ToString("D")));
            if (!status.Connected)
            {
                CoreWatHealth = "Disconnected";
                PendingCoreActivities = 0;
                CoreWatHealthDetail = "This WAT organization is not connected to Core.";
                PendingCoreActivitySummary = "No Core requests can be received until the integration is connected.";
            }
            else if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange))
            {
                CoreWatHealth = "Connected";
                CoreWatHealthDetail = "Core is connected.";
                PendingCoreActivities = 0;
                PendingCoreActivitySummary = "Google operation queue requires Groups change access.";
            }
            else
            {
                // Passes 50 with the request. The count drives both wording and pluralisation: 1
                // gives "1 Google change is waiting…", and 3 gives "3 Google changes are
                // waiting…", with N0 adding group separators.
                var pending = await orgScope.Await(cloud.GetPendingManagementGroupGoogleOperationsAsync(organization.Id.ToString("D"), 50));
                PendingCoreActivities = pending.Count;
                CoreWatHealth = pending.Count == 0 ? "Healthy" : "Pending";
                CoreWatHealthDetail = pending.Count == 0
                    ? "Core is connected and there are no queued Google changes."
                    : "Core is connected and has Google changes waiting for WAT.";
                PendingCoreActivitySummary = pending.Count == 0
                    ? "No pending Core to WAT Google changes."
                    : $"{pending.Count:N0} Google change{(pending.Count == 1 ? " is" : "s are")} waiting for WAT execution.";
            }
        }
        catch (Exception exception) when (exception is not StaleOrganizationViewException)
        {
            CoreWatHealth = "Unknown";
            PendingCoreActivities = 0;
            CoreWatHealthDetail = $"Core/WAT health could not be loaded: {exception.Message}";
            PendingCoreActivitySummary = "Pending Core activities could not be loaded.";
        }
        // Raised once after any branch, including the error branch, so bindings pick up all four
        // values together.
        NotifyCoreWatHealthChanged();
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    private void NotifyCoreWatHealthChanged()
    {
        OnPropertyChanged(nameof(CoreWatHealth));
        OnPropertyChanged(nameof(CoreWatHealthDetail));
        OnPropertyChanged(nameof(PendingCoreActivities));
        OnPropertyChanged(nameof(PendingCoreActivitySummary));
    }

    /// <summary>
    /// Status precedence: any required result still Running gives "Testing". Otherwise any Failed
    /// or Warning gives "Failed", and all required results passed gives "Passed". Failing all of
    /// those, the stored status text is used. Results not marked required are ignored entirely.
    /// </summary>
    private void ApplyDiagnostics(OrganizationProfile organization)
    {
        if (!_diagnostics.Load().TryGetValue(organization.Id, out var state))
        {
            ConnectionStatus = "Not tested";
            LastTested = "Never";
            CapabilitySummary = "Run Test connection in Organizations to verify Workspace features.";
            SetConnectionColors("#EFF6FF", "#B5D3F5", "#243044");
            return;
        }

        var requiredResults = state.Results.Where(result => result.IsRequired).ToArray();
        var passedCount = requiredResults.Count(result => result.Status == Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Passed);
        // Warnings count as failures here, so a Warning alone turns the status to "Failed" and
        // adds to the failed count in the summary.
        var failedCount = requiredResults.Count(result => result.Status is Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Failed or Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Warning);
        var runningCount = requiredResults.Count(result => result.Status == Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Running);

        // The Length > 0 guard stops an empty required set from counting as all passed, since 0 ==
        // 0. Example: four required results with three Passed and one Warning give "Failed" and
        // the summary "3 of 4 required features passed; 1 failed.".
        ConnectionStatus = runningCount > 0
            ? "Testing"
            : failedCount > 0
                ? "Failed"
                : requiredResults.Length > 0 && passedCount == requiredResults.Length
                    ? "Passed"
                    : state.ConnectionStatus;
        LastTested = state.LastTested;
        CapabilitySummary = requiredResults.Length == 0
            ? "No required feature results are available."
            : $"{passedCount} of {requiredResults.Length} required features passed{(failedCount > 0 ? $"; {failedCount} failed." : ".")}";

        // Compared case-insensitively because the fallback branch can carry stored status text in
        // any casing.
        if (ConnectionStatus.Equals("Passed", StringComparison.OrdinalIgnoreCase))
        {
            SetConnectionColors("#ECFDF3", "#6CE9A6", "#067647");
        }
        else if (ConnectionStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase))
        {
            SetConnectionColors("#FEF3F2", "#FDA29B", "#B42318");
        }
        else
        {
            SetConnectionColors("#EFF6FF", "#B5D3F5", "#243044");
        }
    }

    /// <summary>
    /// Counts changes since the last visit, high-impact actions, successes and failures, and shows
    /// the newest entry. It takes them from demo data when demo mode is active; otherwise it uses
    /// the cloud audit history, gated on audit permission and configuration.
    /// </summary>
    private async Task ApplyHistoryAsync(OrganizationProfile organization)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        if (DemoModeRuntime.IsActive)
        {
            // Sorted newest first so FirstOrDefault below yields the most recent item.
            var history = DemoModeRuntime.ForOrganization(organization.Domain).History.OrderByDescending(item => item.Timestamp).ToArray();
            var demoLastVisit = DashboardVisitState.GetLastVisitUtc(organization.Id);
            // The first visit uses DateTime.MinValue, so every demo history item counts as a
            // change since the last visit.
            ChangesSinceLastVisit = history.Count(item => item.Timestamp.UtcDateTime > demoLastVisit);
            // The demo keyword list includes "Sensitive" and "Drive", while the cloud list below
            // uses "Credential" instead, so the same action text can be classed differently on the
            // two paths.
            HighImpactChanges = history.Count(item =>
                item.Action.Contains("Delete", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Suspend", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Owner", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Permission", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Sensitive", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Drive", StringComparison.OrdinalIgnoreCase));
            SuccessfulActions = history.Count(item => item.Success);
            // In demo data, every item that is not a success counts as failed, so the two counts
            // always add up to the history length.
            FailedActions = history.Length - SuccessfulActions;
            var first = history.FirstOrDefault();
            RecentActivity = first is null
                ? "No simulated administrative activity has been recorded."
                : $"{first.Action} · {first.Target}\n{(first.Success ? "Success" : "Failed")} on {first.Timestamp.ToLocalTime():g}";
            var unresolvedMentions = DemoModeRuntime.ForOrganization(organization.Domain).Mentions.Count(item => !item.ActionCenterIsRead);
            AuditCommentSummary = unresolvedMentions == 0 ? "No unresolved audit mentions." : $"{unresolvedMentions} unresolved audit mention{(unresolvedMentions == 1 ? string.Empty : "s")} needs review.";
            // The visit is stamped only after counting, so this refresh still reports the changes
            // made before it.
            DashboardVisitState.SetLastVisitUtc(organization.Id, DateTime.UtcNow);
            return;
        }

        // Either full or own-scope audit permission is enough; without both, the counts are zeroed
        // and the comment summary keeps its previous text.
        if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.ViewAudit)
            && !OrganizationPermissionService.HasActivePermission(OrganizationPermission.ViewOwnAudit))
        {
            ChangesSinceLastVisit = HighImpactChanges = SuccessfulActions = FailedActions = 0;
            RecentActivity = "Audit history is unavailable for this role.";
            return;
        }
        // Only the success and failure counts are cleared here; the change and high-impact counts
        // keep their earlier values.
        if (!CloudAuditHistoryService.IsConfigured)
        {
            SuccessfulActions = 0;
            FailedActions = 0;
            RecentActivity = "Server audit history is not available until WAT sign-in is complete.";
            return;
        }

        // Only one page of up to 100 events is requested, so every count on this path covers at
        // most that page.
        var page = await orgScope.Await(CloudAuditHistoryService.CreateConfigured().GetHistoryPageForDomainAsync(
            organization.Domain,
            new CloudAuditQuery { Limit = 100 }));
        // Events with a default OccurredUtc fall back to the server receipt time, both for
        // ordering and for the last-visit comparison.
        var records = page.Events
            .OrderByDescending(item => item.OccurredUtc == default ? item.ServerReceivedUtc : item.OccurredUtc)
            .ToArray();
        var lastVisit = DashboardVisitState.GetLastVisitUtc(organization.Id);
        // On the first visit in this process the stored time is DateTime.MinValue, so every record
        // on the page counts as a change.
        ChangesSinceLastVisit = records.Count(record => (record.OccurredUtc == default ? record.ServerReceivedUtc : record.OccurredUtc) > lastVisit);
        HighImpactChanges = records.Count(record => record.Action.Contains("Delete", StringComparison.OrdinalIgnoreCase)
            || record.Action.Contains("Suspend", StringComparison.OrdinalIgnoreCase)
            || record.Action.Contains("Owner", StringComparison.OrdinalIgnoreCase)
            || record.Action.Contains("Permission", StringComparison.OrdinalIgnoreCase)
            || record.Action.Contains("Credential", StringComparison.OrdinalIgnoreCase));
        // Stamped after counting, so this refresh still reports changes made before it, and the
        // next refresh counts only newer events.
        DashboardVisitState.SetLastVisitUtc(organization.Id, DateTime.UtcNow);
        // Two spellings are accepted for each outcome, case-insensitively; any other Result value
        // counts as neither, so successes plus failures can be fewer than the records.
        SuccessfulActions = records.Count(record =>
            string.Equals(record.Result, "Success", StringComparison.OrdinalIgnoreCase)
            || string.Equals(record.Result, "Succeeded", StringComparison.OrdinalIgnoreCase));
        FailedActions = records.Count(record =>
            string.Equals(record.Result, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(record.Result, "Failure", StringComparison.OrdinalIgnoreCase));

        var latest = records.FirstOrDefault();
        // With no records, the method returns before the audit comment summary is updated.
        if (latest is null)
        {
            RecentActivity = "No synchronized administrative activity has been recorded for this organization.";
            return;
        }
        else
        {
            var timestamp = latest.OccurredUtc == default ? latest.ServerReceivedUtc : latest.OccurredUtc;
            var result = string.IsNullOrWhiteSpace(latest.Result) ? "Recorded" : latest.Result;
            // Opaque WAT identifiers are mapped to a readable name before display; other targets
            // pass through unchanged.
            var target = await orgScope.Await(ResolveAuditTargetAsync(organization.Id, latest.Target));
            RecentActivity = $"{HumanizeAuditAction(latest.Action)} · {target}\n{result} on {timestamp.ToLocalTime():g}";
        }

        // Evaluated only after a latest record exists; the provider result replaces the summary
        // text with a pluralised count.
        var unresolved = UnresolvedAuditCommentCountProvider?.Invoke() ?? 0;
        AuditCommentSummary = unresolved is 0
            ? "No unresolved audit mentions."
            : $"{unresolved} unresolved audit mention{(unresolved == 1 ? string.Empty : "s")} needs review.";
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Returns the value unchanged unless it carries a USR- or WAT- prefix. It then tries a display
    /// name that differs from the identifier, then a source key, and finally returns "Unknown user
    /// (id)". A null value becomes an empty string.
    /// </summary>
    private static async Task<string> ResolveAuditTargetAsync(Guid organizationId, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !IsOpaqueWatIdentity(value))
            return value ?? string.Empty;

        var normalized = value.Trim();
        var displayName = await Services.Identity.WatIdentityMapService.Current.ResolveDisplayAsync(organizationId, normalized).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(displayName) && !string.Equals(displayName, normalized, StringComparison.OrdinalIgnoreCase))
            return displayName;

        var sourceKey = await Services.Identity.WatIdentityMapService.Current.ResolveSourceKeyAsync(organizationId, normalized).ConfigureAwait(true);
        return string.IsNullOrWhiteSpace(sourceKey) ? $"Unknown user ({normalized})" : sourceKey;
    }

    /// <summary>
    /// Trims before the prefix check, so leading whitespace does not hide an identifier; the check
    /// is case-insensitive.
    /// </summary>
    private static bool IsOpaqueWatIdentity(string value)
    {
        var normalized = value.Trim();
        return normalized.StartsWith("USR-", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("WAT-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns underscores and hyphens into spaces and inserts a space before an uppercase letter
    /// that follows a lowercase one. It then collapses whitespace and capitalises the first
    /// character. Example: "user_suspendAccount" becomes "User suspend Account", while "ACLUpdate"
    /// stays unsplit because its 'U' follows an uppercase letter.
    /// </summary>
    private static string HumanizeAuditAction(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Administrative action";

        var normalized = value.Trim().Replace("_", " ", StringComparison.Ordinal).Replace("-", " ", StringComparison.Ordinal);
        var spaced = new StringBuilder(normalized.Length + 8);
        for (var index = 0; index < normalized.Length; index++)
        {
            var current = normalized[index];
            if (index > 0 && char.IsUpper(current) && char.IsLetterOrDigit(normalized[index - 1]) && char.IsLower(normalized[index - 1]))
                spaced.Append(' ');
            spaced.Append(current);
        }

        // Collapsing whitespace removes the doubled spaces that replacing adjacent separators can
        // create.
        var readable = Regex.Replace(spaced.ToString(), @"\s+", " ").Trim();
        return readable.Length == 0 ? "Administrative action" : char.ToUpperInvariant(readable[0]) + readable[1..];
    }

    /// <summary>
    /// Used when the snapshot has no active organization; the Core/WAT health properties are not
    /// touched here, and IsBusy is cleared by RefreshAsync's finally block.
    /// </summary>
    private void ResetForNoOrganization()
    {
        OrganizationName = "No organization selected";
        PrimaryDomain = "Add an organization to begin.";
        ConnectionMethod = "Not configured";
        ConnectionStatus = "Not tested";
        LastTested = "Never";
        CapabilitySummary = "No connection test results are available.";
        SuccessfulActions = 0;
        FailedActions = 0;
        RecentActivity = "No administrative activity has been recorded.";
        HighImpactChanges = 0;
        ChangesSinceLastVisit = 0;
        AuditCommentSummary = "No unresolved audit mentions.";
        SetConnectionColors("#EFF6FF", "#B5D3F5", "#243044");
    }

    private void SetConnectionColors(string background, string border, string foreground)
    {
        ConnectionBackground = background;
        ConnectionBorder = border;
        ConnectionForeground = foreground;
    }

    /// <summary>
    /// Opts this view model into the base class's organization-scoped operations and reset hooks.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Base state is reset first, then every dashboard field, including IsBusy, goes back to its
    /// declared default.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        OrganizationName = "No organization selected";
        PrimaryDomain = "Add an organization to begin.";
        ConnectionMethod = "Not configured";
        ConnectionStatus = "Not tested";
        LastTested = "Never";
        CapabilitySummary = "No connection test results are available.";
        ConnectionBackground = "#EFF6FF";
        ConnectionBorder = "#B5D3F5";
        ConnectionForeground = "#243044";
        SuccessfulActions = 0;
        FailedActions = 0;
        RecentActivity = "No administrative activity has been recorded for this organization.";
        IsBusy = false;
        HighImpactChanges = 0;
        ChangesSinceLastVisit = 0;
        AuditCommentSummary = "No unresolved audit mentions.";
    }

    /// <summary>
    /// Clears IsBusy as well, since the base class cannot see this view model's own busy flag.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }

    /// <summary>
    /// Last-visit times live in a static in-memory dictionary, shared by every dashboard instance
    /// for the lifetime of the process and never persisted. An organization with no entry reports
    /// DateTime.MinValue.
    /// </summary>
    private static class DashboardVisitState
    {
        private static readonly Dictionary<Guid, DateTime> LastVisits = new();

        public static DateTime GetLastVisitUtc(Guid organizationId)
            => LastVisits.TryGetValue(organizationId, out var value) ? value : DateTime.MinValue;

        public static void SetLastVisitUtc(Guid organizationId, DateTime value)
            => LastVisits[organizationId] = value;
    }
}

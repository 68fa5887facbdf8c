/*
 * Builds the dashboard's display state for the active organization: connection test outcome,
 * counts of recorded administrative actions, latest activity and an audit-mention summary.
 * RefreshAsync drives all of it. It runs from the refresh command and whenever the organization
 * context raises ContextChanged, picks the active organization, fills the connection fields from
 * stored diagnostics, then fills the activity fields from either the demo runtime's history or the
 * cloud audit history service. The navigation commands only invoke delegates assigned from
 * outside, and do nothing when a delegate is unset.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// The constructor subscribes to this object's ContextChanged event, so the event keeps a
    /// reference to this view model for as long as the context object lives.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Load is called again on every refresh, so connection results are re-read each time rather
    /// than held here.
    /// </summary>
    private readonly OrganizationDiagnosticStateStore _diagnostics = new(null);

    /// <summary>
    /// Initial text shown before the first refresh; ResetForNoOrganization writes these same values
    /// back for these fields when no organization is active.
    /// </summary>
    [ObservableProperty] private string _organizationName = "No organization selected";
    [ObservableProperty] private string _primaryDomain = "Add an organization to begin.";
    [ObservableProperty] private string _connectionMethod = "Not configured";
    [ObservableProperty] private string _connectionStatus = "Not tested";
    [ObservableProperty] private string _lastTested = "Never";
    [ObservableProperty] private string _capabilitySummary = "No connection test results are available.";
    /// <summary>
    /// Hex color strings for the view; SetConnectionColors always changes all three together, and
    /// these starting values are the set used for any status other than Passed or Failed.
    /// </summary>
    [ObservableProperty] private string _connectionBackground = "#EFF6FF";
    [ObservableProperty] private string _connectionBorder = "#B5D3F5";
    [ObservableProperty] private string _connectionForeground = "#243044";
    /// <summary>
    /// In demo mode FailedActions is everything not successful; for cloud records, results other
    /// than the recognized success and failure spellings count toward neither.
    /// </summary>
    [ObservableProperty] private int _successfulActions;
    [ObservableProperty] private int _failedActions;
    [ObservableProperty] private string _recentActivity = "No administrative activity has been recorded for this organization.";
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Changing IsAuditor raises change notices for ShowOperationalTools and ShowAuditTools, so
    /// bound views switch between the two tool sets.
    /// </summary>
    [ObservableProperty] private bool _isAuditor;

    public bool ShowOperationalTools => !IsAuditor;
    public bool ShowAuditTools => IsAuditor;
    /// <summary>
    /// These two counts are computed only in demo mode or reset to zero; the cloud path leaves them
    /// at their previous values.
    /// </summary>
    [ObservableProperty] private int _highImpactChanges;
    [ObservableProperty] private int _changesSinceLastVisit;
    [ObservableProperty] private string _auditCommentSummary = "No unresolved audit mentions.";
    /// <summary>
    /// Each matching command invokes its delegate with a null check.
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
    /// Read only on the cloud path, and only when at least one record exists; when unset, the count
    /// is treated as zero.
    /// </summary>
    public Func<int>? UnresolvedAuditCommentCountProvider { get; set; }

    public DashboardViewModel()
    {
        // RefreshAsync catches its own exceptions, so discarding the task does not lose a failure;
        // a change arriving while a refresh is running is dropped by the IsBusy guard.
        _context.ContextChanged += (_, _) => _ = RefreshAsync();
    }

    partial void OnIsAuditorChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowOperationalTools));
        OnPropertyChanged(nameof(ShowAuditTools));
    }

    [RelayCommand] private void ShowUsers() => ShowUsersAction?.Invoke();
    [RelayCommand] private void ShowGmailDelegation() => ShowGmailDelegationAction?.Invoke();
    [RelayCommand] private void ShowGmailVacation() => ShowGmailVacationAction?.Invoke();
    [RelayCommand] private void ShowGroupDirectory() => ShowGroupDirectoryAction?.Invoke();
    [RelayCommand] private void ShowGroupMembership() => ShowGroupMembershipAction?.Invoke();
    [RelayCommand] private void ShowCalendarPermissions() => ShowCalendarPermissionsAction?.Invoke();
    [RelayCommand] private void ShowCalendarEvents() => ShowCalendarEventsAction?.Invoke();
    [RelayCommand] private void ShowDriveFiles() => ShowDriveFilesAction?.Invoke();
    [RelayCommand] private void ShowReports() => ShowReportsAction?.Invoke();
    [RelayCommand] private void ShowHistory() => ShowHistoryAction?.Invoke();
    [RelayCommand] private void ShowOrganizations() => ShowOrganizationsAction?.Invoke();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Overlapping calls return at once instead of queuing, so a second request during a
        // refresh is not run.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            // The context service reloads only when it has no enabled organizations; otherwise the
            // current snapshot is used as it stands.
            var snapshot = _context.Current.EnabledOrganizations.Count == 0
                ? await _context.RefreshAsync()
                : _context.Current;
            var organization = snapshot.ActiveOrganization;
            if (organization is null)
            {
                // Returning here still runs the finally block, which clears IsBusy.
                ResetForNoOrganization();
                return;
            }

            OrganizationName = organization.DisplayName;
            PrimaryDomain = organization.Domain;
            ConnectionMethod = organization.ConnectorDisplayName;
            ApplyDiagnostics(organization);
            await ApplyHistoryAsync(organization);
        }
        catch (Exception ex)
        {
            // Any exception from diagnostics or history loading lands here; fields already
            // assigned before the throw keep their new values.
            RecentActivity = $"Dashboard data could not be loaded: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyDiagnostics(OrganizationProfile organization)
    {
        // No stored entry for this organization id is shown as never tested.
        if (!_diagnostics.Load().TryGetValue(organization.Id, out var state))
        {
            ConnectionStatus = "Not tested";
            LastTested = "Never";
            CapabilitySummary = "Run Test connection in Organizations to verify Workspace features.";
            SetConnectionColors("#EFF6FF", "#B5D3F5", "#243044");
            return;
        }

        // Only required results affect status and summary; optional results are ignored.
        var required = state.Results.Where(result => result.IsRequired).ToArray();
        var passed = required.Count(result => result.Status == Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Passed);
        var failed = required.Count(result => result.Status is Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Failed or Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.TimedOut);
        var testing = required.Count(result => result.Status == Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Running);

        // Precedence: any running result gives Testing, otherwise any failed or timed-out result
        // gives Failed, otherwise Passed when all required passed. Anything else, including zero
        // required results or a mix such as 2 passed and 1 in another status, falls back to the
        // stored status string.
        ConnectionStatus = testing > 0
            ? "Testing"
            : failed > 0
                ? "Failed"
                : required.Length > 0 && passed == required.Length
                    ? "Passed"
                    : state.ConnectionStatus;
        LastTested = state.LastTested;
        // Example: 4 required results with 3 passed and 1 failed give "3 of 4 required features
        // passed; 1 failed."
        CapabilitySummary = required.Length == 0
            ? "No required feature results are available."
            : $"{passed} of {required.Length} required features passed{(failed > 0 ? $"; {failed} failed." : ".")}";

        // The fallback status comes from stored state, so the match ignores case; a stored
        // "passed" still gets the Passed colors.
        if (ConnectionStatus.Equals("Passed", StringComparison.OrdinalIgnoreCase))
            SetConnectionColors("#ECFDF3", "#6CE9A6", "#067647");
        else if (ConnectionStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            SetConnectionColors("#FEF3F2", "#FDA29B", "#B42318");
        else
            SetConnectionColors("#EFF6FF", "#B5D3F5", "#243044");
    }

    private async Task ApplyHistoryAsync(OrganizationProfile organization)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Sorted newest first so FirstOrDefault below yields the latest item.
            var history = DemoModeRuntime.ForOrganization(organization.Domain).History.OrderByDescending(item => item.Timestamp).ToArray();
            // A first visit returns DateTimeOffset.MinValue, so every history item counts as new.
            var lastVisit = DashboardVisitState.GetLastVisit(organization.Id);
            ChangesSinceLastVisit = history.Count(item => item.Timestamp > lastVisit);
            // Case-insensitive substring matches on the action name; an action matching several
            // words is still counted once.
            HighImpactChanges = history.Count(item =>
                item.Action.Contains("Delete", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Suspend", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Owner", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Permission", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Sensitive", StringComparison.OrdinalIgnoreCase) ||
                item.Action.Contains("Drive", StringComparison.OrdinalIgnoreCase));
            SuccessfulActions = history.Count(item => item.Success);
            // Derived by subtraction, so each demo item is counted as either successful or failed.
            FailedActions = history.Length - SuccessfulActions;
            var first = history.FirstOrDefault();
            RecentActivity = first is null
                ? "No simulated administrative activity has been recorded."
                : $"{first.Action} · {first.Target}\n{(first.Success ? "Success" : "Failed")} on {first.Timestamp.ToLocalTime():g}";
            var unresolvedMentions = DemoModeRuntime.ForOrganization(organization.Domain).Mentions.Count(item => !item.ActionCenterIsRead);
            AuditCommentSummary = unresolvedMentions == 0 ? "No unresolved audit mentions." : $"{unresolvedMentions} unresolved audit mention{(unresolvedMentions == 1 ? string.Empty : "s")} needs review.";
            // Recorded after counting, so the next refresh of this organization counts only items
            // newer than this moment, including refreshes triggered by context changes.
            DashboardVisitState.SetLastVisit(organization.Id, DateTimeOffset.Now);
            return;
        }

        // Without a configured service only the action counts and activity text are reset; the
        // other audit fields keep their previous values.
        if (!WorkspaceAdminTools.Services.Audit.CloudAuditHistoryService.IsConfigured)
        {
            SuccessfulActions = 0;
            FailedActions = 0;
            RecentActivity = "Server audit history is not available until WAT sign-in is complete.";
            return;
        }

        // Fetches at most 100 events for the domain, so counts cover only that page. Events with a
        // default OccurredUtc are ordered by ServerReceivedUtc instead.
        var records = (await WorkspaceAdminTools.Services.Audit.CloudAuditHistoryService.CreateConfigured()
            .GetHistoryPageForDomainAsync(organization.Domain, new Services.Cloud.CloudAuditQuery { Limit = 100 })).Events
            .OrderByDescending(item => item.OccurredUtc != default ? item.OccurredUtc : item.ServerReceivedUtc)
            .ToArray();

        // Two spellings are accepted for each outcome; a blank or other result counts toward
        // neither total.
        SuccessfulActions = records.Count(record => string.Equals(record.Result, "Success", StringComparison.OrdinalIgnoreCase) ||
                                                    string.Equals(record.Result, "Succeeded", StringComparison.OrdinalIgnoreCase));
        FailedActions = records.Count(record => string.Equals(record.Result, "Failed", StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(record.Result, "Failure", StringComparison.OrdinalIgnoreCase));

        var firstRecord = records.FirstOrDefault();
        // Returning here skips the audit summary update, so an empty history leaves the previous
        // summary shown.
        if (firstRecord is null)
        {
            RecentActivity = "No synchronized administrative activity has been recorded for this organization.";
            return;
        }

        var occurred = firstRecord.OccurredUtc == default
            ? firstRecord.ServerReceivedUtc
            : firstRecord.OccurredUtc;
        // A blank result is shown as "Recorded".
        var result = string.IsNullOrWhiteSpace(firstRecord.Result) ? "Recorded" : firstRecord.Result;
        RecentActivity = $"{firstRecord.Action} · {firstRecord.Target}\n{result} on {occurred.ToLocalTime():g}";

        var unresolved = UnresolvedAuditCommentCountProvider?.Invoke() ?? 0;
        AuditCommentSummary = unresolved == 0
            ? "No unresolved audit mentions."
            : $"{unresolved} unresolved audit mention{(unresolved == 1 ? string.Empty : "s")} needs review.";
    }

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

    private static class DashboardVisitState
    {
        /// <summary>
        /// Static, so last-visit times are shared by every DashboardViewModel instance and held
        /// only in process memory.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Guid, DateTimeOffset> LastVisits = new();

        /// <summary>
        /// Organizations never recorded return DateTimeOffset.MinValue, which is earlier than any
        /// real timestamp.
        /// </summary>
        public static DateTimeOffset GetLastVisit(Guid organizationId) =>
            LastVisits.TryGetValue(organizationId, out var value) ? value : DateTimeOffset.MinValue;

        public static void SetLastVisit(Guid organizationId, DateTimeOffset value) =>
            LastVisits[organizationId] = value;
    }
}

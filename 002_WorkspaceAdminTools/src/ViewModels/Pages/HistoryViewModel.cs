/*
 * Backs the History page. It merges administrative history read from local services with cloud
 * audit events fetched page by page, and also shows connection-test results and Calendar sync
 * actions, all limited to the active organization. RefreshAsync rebuilds every list from scratch,
 * while LoadMoreCloudAudit and ExportCloudAuditAsync append or reload cloud pages. Each of these
 * paths ends in RebuildCombinedOperations and then ApplyFilters, which copies the filtered results
 * into the bound ObservableCollections. Most async methods start an organization-view operation
 * and route their awaits through it, so work finishing after the organization changes is dropped
 * by catching StaleOrganizationViewException. A demo-mode branch replaces cloud calls with
 * simulated data.
 */
using WorkspaceAdminTools.Services.Organizations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Policies;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Shared source of the active organization and of its cloud organization id; every load and
    /// command reads it at the moment it runs, not at construction.
    /// </summary>
    private readonly OrganizationContextService _organizationContext =
        OrganizationContextService.Instance;

    /// <summary>
    /// Supplies the Calendar sync actions that RefreshAsync narrows to the active organization for
    /// the Calendar tab.
    /// </summary>
    private readonly SyncHistoryService _calendarHistory = new();
    private readonly AdministrativeHistoryService _administrativeHistory = new();
    private readonly GoogleIdentityService _identityService;
    /// <summary>
    /// Local command audit ledger; its VerifyAsync result sets AuditIntegrityStatus and
    /// IsAuditIntegrityValid on each non-demo refresh.
    /// </summary>
    private readonly CommandAuditLedger _auditLedger = new();
    /// <summary>
    /// Outbox whose SyncNowAsync is awaited before the refresh in SyncAuditNow and
    /// SyncAndRefreshAsync, outside demo mode only.
    /// </summary>
    private readonly WorkspaceAdminTools.Services.Audit.AdministrativeCloudAuditService _outbox;
    private readonly CloudAuditHistoryService _cloudAuditHistory;
    /// <summary>
    /// Diagnostic results keyed by organization Guid; RefreshAsync reads it to build the
    /// connection-test list.
    /// </summary>
    private readonly OrganizationDiagnosticStateStore _diagnosticStore = new();
    /// <summary>
    /// Used only to await GetOrganizationsAsync(true) during refresh; the returned list is not read
    /// here.
    /// </summary>
    private readonly OrganizationProfileService _organizations = new();
    /// <summary>
    /// Merged, newest-first list of local and cloud records that ApplyFilters reads; in demo mode
    /// it is filled directly from the simulated state instead.
    /// </summary>
    private readonly List<AdministrativeHistoryRecord> _allOperations = new();
    /// <summary>
    /// _localOperations and _cloudOperations are the two sources of _allOperations; after either
    /// changes, RebuildCombinedOperations must run before ApplyFilters or the view shows stale
    /// rows.
    /// </summary>
    private readonly List<AdministrativeHistoryRecord> _localOperations = new();
    private readonly List<AdministrativeHistoryRecord> _cloudOperations = new();
    /// <summary>
    /// Cloud organization id for which _auditMentionCandidates was last downloaded; when it differs
    /// from _cloudOrganizationId the candidates are fetched again.
    /// </summary>
    private string? _auditMentionCandidateOrganizationId;
    /// <summary>
    /// Paging cursor from the last cloud page; null or blank means no further page, which
    /// CanLoadMoreCloudAudit mirrors after every page load.
    /// </summary>
    private string? _nextCloudCursor;
    /// <summary>
    /// Cloud organization matched to the active organization during refresh. It stays null in demo
    /// mode, when the organization has no domain or cloud match, or when date filters are invalid;
    /// comment, mention and export paths check it before calling the cloud.
    /// </summary>
    private string? _cloudOrganizationId;
    /// <summary>
    /// Unfiltered Calendar actions and connection tests for the active organization; ApplyFilters
    /// projects them through the search text into CalendarActions and ConnectionTests.
    /// </summary>
    private readonly List<CalendarSyncActionRecord> _allCalendarActions = new();
    private readonly List<ConnectionTestHistoryRecord> _allConnectionTests = new();

    /// <summary>
    /// Search-filtered view of _allOperations bound to the list; ApplyFilters clears and refills it
    /// on every run.
    /// </summary>
    public ObservableCollection<AdministrativeHistoryRecord> AdministrativeOperations { get; } = new();
    public ObservableCollection<CloudAuditComment> AuditComments { get; } = new();
    public ObservableCollection<CloudAuditCommentNotification> MentionNotifications { get; } = new();
    public ObservableCollection<CloudAuditMentionCandidate> AuditMentionSuggestions { get; } = new();
    /// <summary>
    /// Computed from the collection, so each code path that changes AuditMentionSuggestions raises
    /// OnPropertyChanged for this name itself.
    /// </summary>
    public bool HasAuditMentionSuggestions => AuditMentionSuggestions.Count > 0;
    /// <summary>
    /// Raised by hand from OnSelectedSavedFilterChanged because the generated setter only notifies
    /// SelectedSavedFilter.
    /// </summary>
    public bool HasSelectedSavedFilter => SelectedSavedFilter is not null;
    /// <summary>
    /// Cached mention candidates for the organization in _auditMentionCandidateOrganizationId;
    /// filtered locally on each keystroke.
    /// </summary>
    private readonly List<CloudAuditMentionCandidate> _auditMentionCandidates = new();
    /// <summary>
    /// Modes passed to AuditVisibilityService.IsVisible in ApplyFilters; ViewMentionAuditEvent
    /// forces "Detailed" so the mentioned event is not hidden.
    /// </summary>
    public ObservableCollection<string> AuditVisibilityModes { get; } = new(["Standard", "Detailed"]);

    /// <summary>
    /// Labels appear through FilterChoice.ToString and values reach CategoryFilter through
    /// OnSelectedCategoryChoiceChanged; the first entry's empty value means no category restriction
    /// in the cloud query.
    /// </summary>
    public ObservableCollection<FilterChoice> CategoryChoices { get; } = new(
    [
        new FilterChoice("Any category", ""),
        new FilterChoice("Administration", "Administration"),
        new FilterChoice("Calendar", "Calendar"),
        new FilterChoice("Directory", "Directory"),
        new FilterChoice("Drive", "Drive"),
        new FilterChoice("Gmail", "Gmail"),
        new FilterChoice("Groups", "Groups"),
        new FilterChoice("Organization", "Organization"),
        new FilterChoice("Security", "Security"),
        new FilterChoice("Shared Contacts", "Shared Contacts")
    ]);

    /// <summary>
    /// Values "Success" and "Failed" become ResultFilter for the cloud query; the first entry's
    /// empty value means any result.
    /// </summary>
    public ObservableCollection<FilterChoice> ResultChoices { get; } = new(
    [
        new FilterChoice("Any result", ""),
        new FilterChoice("Successful", "Success"),
        new FilterChoice("Failed", "Failed")
    ]);

    /// <summary>
    /// Presets are loaded once at construction and kept sorted by name ignoring case;
    /// SortSavedFilters restores that order after an add.
    /// </summary>
    public ObservableCollection<HistoryFilterPreset> SavedFilters { get; } = new(
        HistoryFilterPresetService.Load().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase));

    public ObservableCollection<ConnectionTestHistoryRecord> ConnectionTests { get; } = new();
    public ObservableCollection<CalendarSyncActionRecord> CalendarActions { get; } = new();

    /// <summary>
    /// Changing this selection starts LoadSelectedAuditCommentsAsync, and ApplyFilters resets it to
    /// the first visible row on every run.
    /// </summary>
    [ObservableProperty] private AdministrativeHistoryRecord? _selectedAdministrativeOperation;
    [ObservableProperty] private CloudAuditCommentNotification? _selectedMentionNotification;
    [ObservableProperty] private string _mentionReplyText = string.Empty;
    [ObservableProperty] private string _mentionReplyStatus = string.Empty;
    [ObservableProperty] private bool _isMentionReplyBusy;
    /// <summary>
    /// OpenMentionAsync switches to index 0, and ViewMentionAuditEvent switches to index 1 after
    /// selecting the audit record.
    /// </summary>
    [ObservableProperty] private int _selectedHistoryTabIndex;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _newAuditCommentText = string.Empty;
    [ObservableProperty] private bool _isAuditCommentBusy;
    [ObservableProperty] private string _auditCommentStatus = string.Empty;
    /// <summary>
    /// Starts from the persisted preference; OnAuditVisibilityModeChanged saves every later change
    /// back.
    /// </summary>
    [ObservableProperty] private string _auditVisibilityMode = AuditVisibilityPreferenceService.Load();
    [ObservableProperty] private ConnectionTestHistoryRecord? _selectedConnectionTest;
    [ObservableProperty] private CalendarSyncActionRecord? _selectedCalendarAction;
    [ObservableProperty] private string _statusText = "Loading Workspace Admin Tools history...";
    [ObservableProperty] private string _connectionStatusText = "Loading connection-test history...";
    [ObservableProperty] private string _calendarStatusText = "Loading Calendar audit history...";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _totalActions;
    [ObservableProperty] private int _successfulActions;
    [ObservableProperty] private int _failedActions;
    [ObservableProperty] private int _organizationsTested;
    [ObservableProperty] private string _lastActivity = "—";
    [ObservableProperty] private string _auditIntegrityStatus = "Verifying command audit ledger...";
    [ObservableProperty] private bool _isAuditIntegrityValid;
    [ObservableProperty] private bool _isRequestingIdentityMapSync;
    [ObservableProperty] private string _cloudAuditIntegrityStatus = "Cloud audit integrity has not been verified.";
    [ObservableProperty] private string _cloudAuditLifecycleStatus = "Cloud audit lifecycle policy has not been loaded.";
    /// <summary>
    /// Actor, category, result, target and the two dates go only into CreateCloudQuery for
    /// server-side filtering; ApplyFilters filters locally by SearchText and visibility mode alone.
    /// </summary>
    [ObservableProperty] private string _actorFilter = string.Empty;
    [ObservableProperty] private string _categoryFilter = string.Empty;
    [ObservableProperty] private string _resultFilter = string.Empty;
    [ObservableProperty] private string _targetFilter = string.Empty;
    /// <summary>
    /// Dates are typed as YYYY-MM-DD text and parsed by TryParseDate; blank means no bound on that
    /// side.
    /// </summary>
    [ObservableProperty] private string _fromDateFilter = string.Empty;
    [ObservableProperty] private string _toDateFilter = string.Empty;
    [ObservableProperty] private FilterChoice? _selectedCategoryChoice;
    [ObservableProperty] private FilterChoice? _selectedResultChoice;
    /// <summary>
    /// Toggles that show or hide each filter input; they are stored in and restored from saved
    /// presets.
    /// </summary>
    [ObservableProperty] private bool _showDateRangeFilter;
    [ObservableProperty] private bool _showActorFilter;
    [ObservableProperty] private bool _showCategoryFilter;
    [ObservableProperty] private bool _showResultFilter;
    [ObservableProperty] private bool _showTargetFilter;
    [ObservableProperty] private HistoryFilterPreset? _selectedSavedFilter;
    /// <summary>
    /// True while the name box for a new saved filter is shown; BeginSaveFilter, CancelSaveFilter
    /// and SaveFilter switch it.
    /// </summary>
    [ObservableProperty] private bool _isNamingFilter;
    [ObservableProperty] private string _newFilterName = string.Empty;
    /// <summary>
    /// Set from the cursor after each cloud page; false whenever no cloud organization was
    /// resolved.
    /// </summary>
    [ObservableProperty] private bool _canLoadMoreCloudAudit;
    /// <summary>
    /// True only after the cloud lifecycle policy loads; a missing lifecycle endpoint or any
    /// skipped cloud load leaves it false.
    /// </summary>
    [ObservableProperty] private bool _canExportCloudAudit;

    public HistoryViewModel(
        GoogleIdentityService identityService,
        WorkspaceAdminTools.Services.Audit.AdministrativeCloudAuditService outbox)
    {
        // The refresh started at the end of the constructor reads these fields, so every one is
        // assigned first.
        _identityService = identityService;
        _outbox = outbox;
        // The cloud history service shares the identity service used by the API clients created in
        // this class.
        _cloudAuditHistory = new CloudAuditHistoryService(identityService);
        // Setting the choices runs their change handlers, which write the empty "any" values into
        // CategoryFilter and ResultFilter before the first query is built.
        SelectedCategoryChoice = CategoryChoices[0];
        SelectedResultChoice = ResultChoices[0];
        // Fire-and-forget first load; RefreshAsync catches its own failures and reports them
        // through StatusText.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Ignores notifications for another organization and any whose NotificationId is already
    /// listed, then inserts at the top so the newest mention reads first.
    /// </summary>
    public void ReceiveMention(CloudAuditCommentNotification notification)
    {
        if (!OrganizationNotificationIsolation.BelongsToCurrent(notification)) return;
        if (MentionNotifications.Any(x => x.NotificationId == notification.NotificationId)) return;
        MentionNotifications.Insert(0, notification);
    }

    /// <summary>
    /// Adds and selects the mention and shows tab 0. It refreshes only when no cloud organization
    /// has been resolved yet, so an already loaded view is not reloaded.
    /// </summary>
    public async Task OpenMentionAsync(CloudAuditCommentNotification notification)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (!OrganizationNotificationIsolation.BelongsToCurrent(notification)) return;
            ReceiveMention(notification);
            SelectedMentionNotification = notification;
            SelectedHistoryTabIndex = 0;
            if (string.IsNullOrWhiteSpace(_cloudOrganizationId))
                await operation.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Asks the cloud service to request a fresh identity-map file from the organization's other
    /// active Owners and Administrators. It does nothing in demo mode, ignores repeat clicks while
    /// a request runs, and does not use an organization-view operation.
    /// </summary>
    [RelayCommand]
    private async Task RequestIdentityMapSync()
    {
        if (DemoModeRuntime.IsActive)
        {
            NotificationService.ShowInformation("Sync request simulated", "No request was sent.");
            return;
        }

        if (IsRequestingIdentityMapSync)
        {
            return;
        }

        var organization = _organizationContext.Current.ActiveOrganization;

        if (organization is null)
        {
            await DialogService.ShowAsync(
                "Organization Required",
                "Select an organization before requesting identity-map synchronization.");
            return;
        }

        // Blank when the active organization is not connected to the cloud, which the next check
        // turns into a dialog.
        var organizationId = _organizationContext.ResolveCloudOrganizationId(organization);

        if (string.IsNullOrWhiteSpace(organizationId))
        {
            await DialogService.ShowAsync(
                "Cloud Organization Required",
                "Request Sync is available after the organization is connected to WAT cloud services.");
            return;
        }

        IsRequestingIdentityMapSync = true;

        try
        {
            // A new API client is created per request, sharing the same identity service.
            var client = new WorkspaceAuditApiClient(_identityService);

            var targeted = await client.RequestIdentityMapSyncAsync(
                organizationId,
                CancellationToken.None);

            // A count of zero means the request was recorded but no other eligible person exists
            // to send it to.
            if (targeted == 0)
            {
                NotificationService.ShowInformation(
                    "Sync request recorded",
                    "There are no other active Owners or Administrators to request an identity-map file from.");

                return;
            }

            var title = "Sync request sent";

            // The suffix follows the count: 1 gives "Owner/Administrator", 3 gives
            // "Owner/Administrators".
            NotificationService.ShowSuccess(
                title,
                $"Requested the latest identity-map file from {targeted} active Owner/Administrator{(targeted == 1 ? "" : "s")}.");
        }
        catch (Exception ex)
        {
            // Any failure, including network or authorization errors, ends in a dialog showing the
            // exception message.
            await DialogService.ShowAsync("Request Sync Failed", ex.Message);
        }
        finally
        {
            // Cleared in finally so a failed request never leaves the button blocked.
            IsRequestingIdentityMapSync = false;
        }
    }

    /// <summary>
    /// Posts the reply text as a comment on the mentioned audit event. In demo mode it instead
    /// inserts a simulated history record at the top of the demo state and never calls the cloud.
    /// </summary>
    [RelayCommand]
    private async Task ReplyToMention()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
            {
                var demoMention = SelectedMentionNotification;
                var demo = MentionReplyText.Trim();
                if (demoMention is null || demo.Length == 0)
                {
                    MentionReplyStatus = "Enter a reply first.";
                    return;
                }

                var state = DemoModeRuntime.Current;
                // The demo id is "DEMO-HIST-" plus the first 8 hex digits of a new GUID in upper
                // case, for example DEMO-HIST-3F9A01BC.
                state.History.Insert(0, new AdministrativeHistoryRecord
                {
                    EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                    Timestamp = DateTimeOffset.Now,
                    Organization = state.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode",
                    ActorDisplayName = "Demo " + DemoModeRuntime.Role,
                    ActorEmail = "demo.admin@demo.invalid",
                    Action = "Audit comment added",
                    Target = demoMention.AuditTarget,
                    Summary = demo,
                    Connector = "Audit",
                    Success = true
                });
                MentionReplyText = string.Empty;
                MentionReplyStatus = "Reply added to the simulated WAT audit record.";
                return;
            }
            var mention = SelectedMentionNotification;
            var text = MentionReplyText.Trim();
            // Returns without any status message when no mention is selected or no cloud
            // organization is resolved.
            if (mention is null || string.IsNullOrWhiteSpace(_cloudOrganizationId)) return;
            if (text.Length == 0)
            {
                MentionReplyStatus = "Enter a reply first.";
                return;
            }
            try
            {
                IsMentionReplyBusy = true;
                MentionReplyStatus = string.Empty;
                await operation.Await(_cloudAuditHistory.AddCommentAsync(
                    _cloudOrganizationId,
                    mention.AuditEventId,
                    text));
                // The reply box is cleared only after the comment was accepted, so a failed post
                // keeps the text for another try.
                MentionReplyText = string.Empty;
                MentionReplyStatus = "Reply added to the WAT audit record.";
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                MentionReplyStatus = "Unable to post reply: " + exception.Message;
            }
            finally
            {
                // Only the operation that is still current clears the busy flag, so a late, stale
                // completion cannot clear state belonging to a newer view.
                if (operation.IsCurrent) IsMentionReplyBusy = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Shows the audit record behind the selected mention in the history list.
    /// </summary>
    [RelayCommand]
    private void ViewMentionAuditEvent()
    {
        var mention = SelectedMentionNotification;
        if (mention is null) return;
        // Detailed mode and an empty search let the event pass ApplyFilters; the explicit
        // ApplyFilters call covers the case where both values were already set and no change
        // handler ran.
        AuditVisibilityMode = "Detailed";
        SearchText = string.Empty;
        ApplyFilters();
        // Looks the event up in _allOperations by ordinal EventId match; the selection becomes
        // null when that event is not among the loaded records.
        SelectedAdministrativeOperation = _allOperations.FirstOrDefault(
            x => string.Equals(x.EventId, mention.AuditEventId, StringComparison.Ordinal));
        SelectedHistoryTabIndex = 1;
    }
    /// <summary>
    /// Runs on every change to NewAuditCommentText. AuditMentionAutocompletePolicy.Query returns
    /// null when no mention is being typed, which clears the list. Candidates are downloaded once
    /// per cloud organization and cached, then up to 8 whose email or display name contains the
    /// query, ignoring case, are shown; an empty query matches all.
    /// </summary>
    private async Task UpdateAuditMentionSuggestionsAsync(string? text)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            var query = AuditMentionAutocompletePolicy.Query(text);
            if (query is null || string.IsNullOrWhiteSpace(_cloudOrganizationId))
            {
                AuditMentionSuggestions.Clear();
                OnPropertyChanged(nameof(HasAuditMentionSuggestions));
                return;
            }
            // Captured so the result of a slow download can be compared with the organization that
            // is current when it returns.
            var organizationId = _cloudOrganizationId;
            try
            {
                if (!string.Equals(_auditMentionCandidateOrganizationId, organizationId))
                {
                    var client = new WorkspaceAuditApiClient(_identityService);
                    var candidates = await operation.Await(
                        client.GetAuditCommentMentionCandidatesAsync(organizationId));
                    // The organization changed during the download, so these candidates belong to
                    // another organization and are not cached.
                    if (!string.Equals(_cloudOrganizationId, organizationId)) return;
                    _auditMentionCandidates.Clear();
                    _auditMentionCandidates.AddRange(candidates);
                    _auditMentionCandidateOrganizationId = organizationId;
                }
                // The comment text changed while candidates were loading; the later keystroke's
                // own call shows suggestions for the newer text, so this result is dropped.
                if (!string.Equals(NewAuditCommentText, text)) return;
                var matches = _auditMentionCandidates
                    .Where(x => query.Length == 0
                        || x.Email.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Take(8)
                    .ToArray();
                AuditMentionSuggestions.Clear();
                foreach (var candidate in matches) AuditMentionSuggestions.Add(candidate);
                OnPropertyChanged(nameof(HasAuditMentionSuggestions));
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // Any failure to fetch candidates only empties the suggestion list; nothing is
                // reported to the user.
                AuditMentionSuggestions.Clear();
                OnPropertyChanged(nameof(HasAuditMentionSuggestions));
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// AuditMentionAutocompletePolicy.Apply puts the chosen email into the comment text. Setting
    /// the text starts another suggestion update, and clearing the list here hides it right away.
    /// </summary>
    public void ApplyAuditMentionSuggestion(CloudAuditMentionCandidate candidate)
    {
        NewAuditCommentText = AuditMentionAutocompletePolicy.Apply(
            NewAuditCommentText,
            candidate.Email);
        AuditMentionSuggestions.Clear();
        OnPropertyChanged(nameof(HasAuditMentionSuggestions));
    }
    /// <summary>
    /// Clears every filter, drops the preset selection, and refreshes so the cloud data is reloaded
    /// without server-side filters.
    /// </summary>
    [RelayCommand]
    private async Task ResetFilters()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            SearchText = string.Empty;
            FromDateFilter = string.Empty;
            ToDateFilter = string.Empty;
            ActorFilter = string.Empty;
            CategoryFilter = string.Empty;
            ResultFilter = string.Empty;
            TargetFilter = string.Empty;
            SelectedCategoryChoice = CategoryChoices[0];
            SelectedResultChoice = ResultChoices[0];
            // Setting the preset to null applies nothing, because OnSelectedSavedFilterChanged
            // returns early on null.
            SelectedSavedFilter = null;
            await operation.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private void BeginSaveFilter()
    {
        NewFilterName = string.Empty;
        IsNamingFilter = true;
    }

    [RelayCommand]
    private void CancelSaveFilter()
    {
        NewFilterName = string.Empty;
        IsNamingFilter = false;
    }

    /// <summary>
    /// Saves the current filter values and toggles as a named preset. Blank names and names already
    /// used, ignoring case, are rejected with a status message.
    /// </summary>
    [RelayCommand]
    private void SaveFilter()
    {
        var name = NewFilterName.Trim();
        if (name.Length == 0) { StatusText = "Enter a name for this filter."; return; }
        if (SavedFilters.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        { StatusText = $"A saved filter named '{name}' already exists."; return; }

        var preset = new HistoryFilterPreset
        {
            Name = name,
            Search = SearchText,
            FromDate = FromDateFilter,
            ThroughDate = ToDateFilter,
            Actor = ActorFilter,
            Category = CategoryFilter,
            Result = ResultFilter,
            Target = TargetFilter,
            ShowDateRange = ShowDateRangeFilter,
            ShowActor = ShowActorFilter,
            ShowCategory = ShowCategoryFilter,
            ShowResult = ShowResultFilter,
            ShowTarget = ShowTargetFilter
        };
        // The list is sorted before saving so the stored order matches the shown order.
        SavedFilters.Add(preset);
        SortSavedFilters();
        HistoryFilterPresetService.Save(SavedFilters);
        // Selecting the new preset runs OnSelectedSavedFilterChanged, which reapplies the same
        // values and starts a refresh.
        SelectedSavedFilter = preset;
        IsNamingFilter = false;
        NewFilterName = string.Empty;
        StatusText = $"Saved filter '{name}'.";
    }

    /// <summary>
    /// Removes and persists the list without the selected preset; the filter values it applied stay
    /// in place.
    /// </summary>
    [RelayCommand]
    private void DeleteSavedFilter()
    {
        var selected = SelectedSavedFilter;
        if (selected is null) return;
        SavedFilters.Remove(selected);
        SelectedSavedFilter = null;
        HistoryFilterPresetService.Save(SavedFilters);
        StatusText = $"Deleted saved filter '{selected.Name}'.";
    }

    /// <summary>
    /// ObservableCollection cannot sort in place, so the items are sorted into an array, cleared
    /// and re-added, which raises a reset followed by one add per item.
    /// </summary>
    private void SortSavedFilters()
    {
        var sorted = SavedFilters.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        SavedFilters.Clear();
        foreach (var item in sorted) SavedFilters.Add(item);
    }

    /// <summary>
    /// Matches the stored value ignoring case, so "success" finds the "Success" choice; a null or
    /// unknown value falls back to the first, unrestricted choice.
    /// </summary>
    private static FilterChoice FindChoice(IEnumerable<FilterChoice> choices, string? value)
        => choices.FirstOrDefault(item => string.Equals(item.Value, value, StringComparison.OrdinalIgnoreCase))
           ?? choices.First();

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Pushes pending audit events through the outbox, then reloads; demo mode only reloads.
    /// </summary>
    [RelayCommand]
    private async Task SyncAuditNow()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
            {
                await operation.Await(RefreshAsync());
                return;
            }
            await operation.Await(_outbox.SyncNowAsync());
            await operation.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task ApplyCloudFilters()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            await operation.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Like SyncAuditNow, but waits for a running load to finish first, checking every 25 ms,
    /// because RefreshAsync returns at once while IsBusy is true and the post-sync reload would
    /// otherwise be skipped.
    /// </summary>
    public async Task SyncAndRefreshAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
            {
                await operation.Await(RefreshAsync());
                return;
            }
            await operation.Await(_outbox.SyncNowAsync());
            while (IsBusy) await operation.Await(Task.Delay(25));
            await operation.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Returns the export bytes, or null when the organization view went stale. It throws
    /// InvalidOperationException in demo mode, without a cloud organization, or with invalid dates,
    /// so callers must handle those. After exporting, it reloads the newest 100 cloud events
    /// without filters so the export's own audit event shows up, and clears the search.
    /// </summary>
    public async Task<byte[]?> ExportCloudAuditAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
                throw new InvalidOperationException("Cloud audit export is disabled in Demo Mode.");
            if (string.IsNullOrWhiteSpace(_cloudOrganizationId))
                throw new InvalidOperationException("Select a cloud-connected organization before exporting audit history.");
            // CreateCloudQuery returns null after setting a date error in StatusText, which
            // becomes the exception here.
            var query = CreateCloudQuery(null) ?? throw new InvalidOperationException("Correct the audit date filters before exporting.");
            var organizationId = _cloudOrganizationId;
            StatusText = "Preparing secure organization audit export...";
            var export = await operation.Await(_cloudAuditHistory.ExportAsync(organizationId, query));
            try
            {
                var newest = await operation.Await(_cloudAuditHistory.GetHistoryPageAsync(
                    organizationId,
                    new CloudAuditQuery { Limit = 100 }));
                var organization = _organizationContext.Current.ActiveOrganization;
                // The loaded cloud pages are replaced, and the cursor from this unfiltered page
                // becomes the starting point for later loads.
                _cloudOperations.Clear();
                await operation.Await(AddCloudEventsAsync(newest.Events, organization?.Id, organization?.DisplayName ?? "Cloud organization"));
                _nextCloudCursor = newest.NextCursor;
                CanLoadMoreCloudAudit = !string.IsNullOrWhiteSpace(_nextCloudCursor);
                RebuildCombinedOperations();
                SearchText = string.Empty;
                ApplyFilters();
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // Failing to refresh the list does not discard the export, which is still returned
                // to the caller.
                StatusText = "Cloud audit export is ready, but History could not refresh the export accountability event: "
                    + exception.Message;
                return export;
            }
            StatusText = "Cloud audit export is ready. Export activity was recorded in History.";
            return export;
        }
        catch (StaleOrganizationViewException) { return null; }
    }

    /// <summary>
    /// Appends the next cloud page using the stored cursor and the current server-side filters. The
    /// IsBusy check keeps it from overlapping a refresh or another page load.
    /// </summary>
    [RelayCommand]
    private async Task LoadMoreCloudAudit()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (IsBusy || !CanLoadMoreCloudAudit || string.IsNullOrWhiteSpace(_cloudOrganizationId)) return;
            try
            {
                IsBusy = true;
                var query = CreateCloudQuery(_nextCloudCursor);
                // Invalid date filters stop the load; the return still passes through finally,
                // which clears IsBusy.
                if (query is null) return;
                var page = await operation.Await(_cloudAuditHistory.GetHistoryPageAsync(_cloudOrganizationId, query));
                var organization = _organizationContext.Current.ActiveOrganization;
                await operation.Await(AddCloudEventsAsync(page.Events, organization?.Id, organization?.DisplayName ?? "Cloud organization"));
                // A blank next cursor marks the last page and turns off further loading.
                _nextCloudCursor = page.NextCursor;
                CanLoadMoreCloudAudit = !string.IsNullOrWhiteSpace(_nextCloudCursor);
                RebuildCombinedOperations();
                ApplyFilters();
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                StatusText = "Unable to load more cloud audit events: " + exception.Message;
            }
            finally
            {
                if (operation.IsCurrent) IsBusy = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Reloads everything for the active organization and returns at once if a load is already
    /// running. The non-demo path loads local history, matches the cloud organization by primary
    /// domain, loads mentions, the first cloud page, cloud integrity and lifecycle, then the local
    /// ledger check, Calendar actions and connection tests, summary counts, and finally
    /// ApplyFilters.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
        if (IsBusy) return;
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                IsBusy = true;
                // Demo mode builds the view from the simulated state alone and turns off every
                // cloud feature.
                var state = DemoModeRuntime.Current;
                _localOperations.Clear();
                _cloudOperations.Clear();
                _allOperations.Clear();
                // Demo history goes straight into _allOperations newest first, bypassing the local
                // and cloud lists.
                _allOperations.AddRange(state.History.OrderByDescending(x => x.Timestamp));
                MentionNotifications.Clear();
                foreach (var notification in state.Mentions.OrderByDescending(x => x.CreatedUtc))
                    MentionNotifications.Add(notification);
                _allCalendarActions.Clear();
                _allConnectionTests.Clear();
                _nextCloudCursor = null;
                _cloudOrganizationId = null;
                CanLoadMoreCloudAudit = false;
                CanExportCloudAudit = false;
                AuditIntegrityStatus = "Demo Mode — simulated audit history.";
                IsAuditIntegrityValid = true;
                CloudAuditIntegrityStatus = "Demo Mode — cloud integrity verification is not performed.";
                CloudAuditLifecycleStatus = "Demo Mode — lifecycle policy is simulated.";
                TotalActions = _allOperations.Count;
                SuccessfulActions = _allOperations.Count(x => x.Success);
                FailedActions = _allOperations.Count(x => !x.Success);
                OrganizationsTested = 0;
                // The list is sorted newest first, so its first item is the latest; "g" formats
                // short date and time in the current culture.
                LastActivity = _allOperations.FirstOrDefault()?.Timestamp.ToLocalTime().ToString("g") ?? "—";
                ApplyFilters();
                StatusText = $"Loaded {_allOperations.Count:N0} simulated history items.";
                ConnectionStatusText = "Demo Mode — no real connection tests.";
                CalendarStatusText = "Demo Mode — no real Calendar audit calls.";
            }
            finally { if (operation.IsCurrent) IsBusy = false; }
            return;
        }
        try
        {
            IsBusy = true;
            StatusText = "Loading Workspace Admin Tools history...";
            // Local history is requested for the active organization and then narrowed again by
            // comparing each record's OrganizationId with the Guid in "D" format, ignoring case.
            var operations = await operation.Await(_administrativeHistory.LoadAsync(
                _organizationContext.Current.ActiveOrganization?.Id));
            var selectedOrganization = _organizationContext.Current.ActiveOrganization;
            _localOperations.Clear();
            // With no active organization, no local operations are shown.
            if (selectedOrganization is not null)
                _localOperations.AddRange(operations.Where(
                    item => string.Equals(item.OrganizationId, selectedOrganization.Id.ToString("D"), StringComparison.OrdinalIgnoreCase)));
            // Cloud state is reset before the lookup, so a skipped or failed lookup leaves the
            // view with no cloud data, cursor or export.
            _cloudOperations.Clear();
            _nextCloudCursor = null;
            _cloudOrganizationId = null;
            CanLoadMoreCloudAudit = false;
            CanExportCloudAudit = false;
            // The cloud is queried only when the organization has a domain. An
            // InvalidOperationException whose message says Google authentication is required is
            // swallowed so local history still loads; other exceptions reach the outer catch.
            if (selectedOrganization is not null && !string.IsNullOrWhiteSpace(selectedOrganization.Domain))
                try
                {
                    var client = new WorkspaceAuditApiClient(_identityService);
                    var organizations = await operation.Await(client.GetOrganizationsAsync());
                    // The cloud organization is found by primary domain, ignoring case; no match
                    // means local history only.
                    var organization = organizations.FirstOrDefault(
                        item => string.Equals(item.PrimaryDomain, selectedOrganization.Domain, StringComparison.OrdinalIgnoreCase));
                    if (organization is not null)
                    {
                        // Invalid date filters skip the whole cloud load, including mentions,
                        // integrity and lifecycle.
                        var query = CreateCloudQuery(null);
                        if (query is not null)
                        {
                            _cloudOrganizationId = organization.OrganizationId;
                            // Mention history is replaced; a CloudAccessDeniedException leaves it
                            // empty instead of failing the refresh.
                            MentionNotifications.Clear();
                            try
                            {
                                var notifications = await operation.Await(
                                    client.GetAuditCommentNotificationHistoryAsync(organization.OrganizationId));
                                foreach (var notification in notifications) MentionNotifications.Add(notification);
                            }
                            catch (CloudAccessDeniedException) { }
                            // The first page uses the current server-side filters and no cursor.
                            var firstCloudPage = await operation.Await(_cloudAuditHistory.GetHistoryPageAsync(organization.OrganizationId, query));
                            await operation.Await(AddCloudEventsAsync(
                                firstCloudPage.Events,
                                selectedOrganization.Id,
                                selectedOrganization.DisplayName));
                            _nextCloudCursor = firstCloudPage.NextCursor;
                            CanLoadMoreCloudAudit = !string.IsNullOrWhiteSpace(_nextCloudCursor);
                            // The cloud integrity status text is shown as returned by the service.
                            var integrity = await operation.Await(_cloudAuditHistory.VerifyIntegrityAsync(organization.OrganizationId));
                            CloudAuditIntegrityStatus = integrity.Status;
                            // A loaded lifecycle policy enables export; a 404 from the lifecycle
                            // call disables export and shows a fixed message.
                            try
                            {
                                var lifecycle = await operation.Await(_cloudAuditHistory.GetLifecycleAsync(organization.OrganizationId));
                                CloudAuditLifecycleStatus = lifecycle.PolicyStatement;
                                CanExportCloudAudit = true;
                            }
                            catch (CloudApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
                            {
                                CloudAuditLifecycleStatus = "Cloud audit lifecycle controls require the Phase 10 server update.";
                                CanExportCloudAudit = false;
                            }
                        }
                    }
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("Google authentication is required", StringComparison.OrdinalIgnoreCase)) { }
            // The local ledger is checked on every non-demo refresh, whether or not the cloud load
            // ran.
            var verification = await operation.Await(_auditLedger.VerifyAsync());
            AuditIntegrityStatus = verification.Message;
            IsAuditIntegrityValid = verification.IsValid;

            var calendarOperations = await operation.Await(_calendarHistory.LoadCalendarActionsAsync());
            // Awaited for its effect only; the returned organizations are not used.
            await operation.Await(_organizations.GetOrganizationsAsync(true));
            var diagnostics = _diagnosticStore.Load();
            // Merges the freshly loaded local and cloud lists before the counts and filters read
            // _allOperations.
            RebuildCombinedOperations();


            _allCalendarActions.Clear();
            // Calendar actions are kept when the active organization's display name matches either
            // the source or the destination, ignoring case.
            if (selectedOrganization is not null)
                _allCalendarActions.AddRange(calendarOperations.Where(item =>
                    string.Equals(item.SourceOrganizationName, selectedOrganization.DisplayName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.DestinationOrganizationName, selectedOrganization.DisplayName, StringComparison.OrdinalIgnoreCase)));
            _allConnectionTests.Clear();
            // Diagnostics are looked up by organization Guid; results with status NotRun are left
            // out.
            if (selectedOrganization is not null && diagnostics.TryGetValue(selectedOrganization.Id, out var state))
            {
                foreach (var result in state.Results.Where(item => item.Status != Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.NotRun))
                    _allConnectionTests.Add(new ConnectionTestHistoryRecord(
                        selectedOrganization.DisplayName,
                        selectedOrganization.ConnectorDisplayName,
                        result.Name,
                        result.Status.ToString(),
                        result.Message,
                        result.SuggestedAction,
                        result.CompletedAt));
            }


            // Newest first; Nullable.Compare ranks null below any value, so tests without a
            // completion time sort last.
            _allConnectionTests.Sort((left, right) => Nullable.Compare(right.CompletedAt, left.CompletedAt));
            // These counts cover all loaded records; ApplyFilters, which runs right after,
            // replaces them with counts of visibility-filtered records.
            TotalActions = _allOperations.Count;
            SuccessfulActions = _allOperations.Count(item => item.Success);
            FailedActions = _allOperations.Count(item => !item.Success);
            // Every test added above carries the active organization's name, so this count is 0 or
            // 1.
            OrganizationsTested = _allConnectionTests.Select(item => item.Organization).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Latest time across history, connection tests and Calendar actions; Max skips nulls
            // and gives null when all are empty, shown as "—".
            var latestActivity = _allOperations.Select(item => (DateTimeOffset?)item.Timestamp)
                .Concat(_allConnectionTests.Select(item => item.CompletedAt))
                .Concat(_allCalendarActions.Select(item => (DateTimeOffset?)item.Timestamp))
                .Max();
            LastActivity = latestActivity?.ToLocalTime().ToString("g") ?? "—";
            ApplyFilters();
        }
        catch (Exception exception) when (exception is not StaleOrganizationViewException)
        {
            // Any load failure other than staleness is reported in StatusText, and finally still
            // clears IsBusy.
            StatusText = "Unable to load history: " + exception.Message;
        }
        finally
        {
            if (operation.IsCurrent) IsBusy = false;
        }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Builds the server-side query from the filter fields, or returns null after setting
    /// StatusText when a date is malformed or From is later than Through. Pages hold 50 events, and
    /// a null cursor becomes empty to request the first page.
    /// </summary>
    private CloudAuditQuery? CreateCloudQuery(string? cursor)
    {
        if (!TryParseDate(FromDateFilter, endOfDay: false, out var from)
            || !TryParseDate(ToDateFilter, endOfDay: true, out var to))
        {
            StatusText = "Use YYYY-MM-DD for cloud audit dates.";
            return null;
        }
        if (from.HasValue && to.HasValue && from > to)
        {
            StatusText = "The From date must not be later than the Through date.";
            return null;
        }

        return new CloudAuditQuery
        {
            Limit = 50,
            Cursor = cursor ?? string.Empty,
            FromUtc = from,
            ToUtc = to,
            Actor = ActorFilter,
            Category = CategoryFilter,
            Result = ResultFilter,
            Target = TargetFilter
        };
    }

    /// <summary>
    /// A blank value succeeds with a null bound. Otherwise the text must match yyyy-MM-dd exactly
    /// and is read as local time; endOfDay moves the bound to the last tick of that day, the next
    /// midnight minus one tick, so the Through date is inclusive.
    /// </summary>
    private static bool TryParseDate(string? value, bool endOfDay, out DateTimeOffset? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!DateTimeOffset.TryParseExact(
            value.Trim(),
            "yyyy-MM-dd",
            null,
            DateTimeStyles.AssumeLocal,
            out var parsed))
            return false;
        result = endOfDay
            ? new DateTimeOffset(parsed.Date.AddDays(1).AddTicks(-1))
            : new DateTimeOffset(parsed.Date);
        return true;
    }

    /// <summary>
    /// Merges a page of cloud events into the lists. An event whose id is already known, locally or
    /// from an earlier page, only updates actor fields on the existing record and fills its target
    /// when blank or opaque. All other events become new "Cloud Audit" records. Targets are
    /// resolved one event at a time.
    /// </summary>
    private async Task AddCloudEventsAsync(
        IEnumerable<CloudAuditEvent> events,
        Guid? organizationId,
        string organizationName)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            // Known records are indexed by EventId with ordinal comparison; when ids repeat, the
            // first record wins.
            var known = _localOperations
                .Concat(_cloudOperations)
                .Where(item => !string.IsNullOrWhiteSpace(item.EventId))
                .GroupBy(item => item.EventId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            foreach (var cloudEvent in events)
            {
                var resolvedTarget = await operation.Await(ResolveAuditTargetAsync(
                    organizationId,
                    cloudEvent.Target));
                if (!string.IsNullOrWhiteSpace(cloudEvent.AuditEventId)
                    && known.TryGetValue(cloudEvent.AuditEventId, out var localOrLoaded))
                {
                    // For a known event, cloud actor details replace whatever the local record
                    // held.
                    localOrLoaded.ActorUserId = cloudEvent.ActorUserId;
                    localOrLoaded.ActorDisplayName = cloudEvent.ActorDisplayName;
                    localOrLoaded.ActorEmail = cloudEvent.ActorEmail;
                    if (IsOpaqueWatIdentity(localOrLoaded.Target) || string.IsNullOrWhiteSpace(localOrLoaded.Target))
                        localOrLoaded.Target = resolvedTarget;
                    continue;
                }

                var mapped = new AdministrativeHistoryRecord
                {
                    EventId = cloudEvent.AuditEventId,
                    Timestamp = new DateTimeOffset(DateTime.SpecifyKind(cloudEvent.OccurredUtc, DateTimeKind.Utc)),
                    Organization = organizationName,
                    OrganizationId = organizationId?.ToString("D") ?? string.Empty,
                    ActorUserId = cloudEvent.ActorUserId,
                    ActorDisplayName = cloudEvent.ActorDisplayName,
                    ActorEmail = cloudEvent.ActorEmail,
                    Action = cloudEvent.Action,
                    Target = resolvedTarget,
                    SecondaryTarget = string.Empty,
                    Connector = "Cloud Audit",
                    Success = string.Equals(cloudEvent.Result, "Success", StringComparison.OrdinalIgnoreCase),
                    Summary = cloudEvent.Details
                };
                _cloudOperations.Add(mapped);
                // Registering the new record means a repeated id later in the same page updates it
                // instead of adding a second row.
                if (!string.IsNullOrWhiteSpace(mapped.EventId)) known[mapped.EventId] = mapped;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// True for values starting with "USR-" or "OBJ-" ignoring case and surrounding whitespace, so
    /// " usr-42" counts; null or blank is false.
    /// </summary>
    private static bool IsOpaqueWatIdentity(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        return trimmed.StartsWith("USR-", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("OBJ-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values that are blank, lack an organization, or are not opaque come back unchanged.
    /// Otherwise it tries a display name (ignored if equal to the input), then a source key, then
    /// falls back to "Unknown user (" plus the trimmed value; for example an unmapped "OBJ-7"
    /// becomes "Unknown user (OBJ-7)".
    /// </summary>
    private static async Task<string?> ResolveAuditTargetAsync(Guid? organizationId, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !organizationId.HasValue || !IsOpaqueWatIdentity(value))
            return value;

        var trimmed = value.Trim();
        var resolved = await WatIdentityMapService.Current.ResolveDisplayAsync(
            organizationId.Value,
            trimmed);
        if (!string.IsNullOrWhiteSpace(resolved)
            && !string.Equals(resolved, trimmed, StringComparison.OrdinalIgnoreCase))
            return resolved;

        var sourceKey = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
            organizationId.Value,
            trimmed);
        if (!string.IsNullOrWhiteSpace(sourceKey)) return sourceKey;
        return "Unknown user (" + trimmed + ")";
    }

    /// <summary>
    /// Newest first by Timestamp across both sources; local and cloud records are interleaved by
    /// time.
    /// </summary>
    private void RebuildCombinedOperations()
    {
        _allOperations.Clear();
        _allOperations.AddRange(_localOperations.Concat(_cloudOperations).OrderByDescending(item => item.Timestamp));
    }

    /// <summary>
    /// Fire-and-forget comment reload; that method drops its result if the selection has moved on.
    /// </summary>
    partial void OnSelectedAdministrativeOperationChanged(AdministrativeHistoryRecord? value)
        => _ = LoadSelectedAuditCommentsAsync();

    /// <summary>
    /// Prefills the reply with "@" and the mention author's email plus a space, and clears the
    /// previous status.
    /// </summary>
    partial void OnSelectedMentionNotificationChanged(CloudAuditCommentNotification? value)
    {
        MentionReplyStatus = string.Empty;
        MentionReplyText = value is null ? string.Empty : "@" + value.ActorEmail + " ";
    }

    /// <summary>
    /// Clears comments first, then loads them only when a cloud organization exists and the event
    /// id parses as a Guid; other ids get a legacy-record message. A 404 reports that comments are
    /// unavailable, and results are dropped if the selection changed during the call.
    /// </summary>
    private async Task LoadSelectedAuditCommentsAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            AuditComments.Clear(); AuditCommentStatus = string.Empty;
            var selected = SelectedAdministrativeOperation;
            if (selected is null || string.IsNullOrWhiteSpace(_cloudOrganizationId)
                || string.IsNullOrWhiteSpace(selected.EventId)) return;
            if (!Guid.TryParse(selected.EventId, out _)) { AuditCommentStatus = "Comments are not available for this legacy audit record."; return; }
            try
            {
                var comments = await operation.Await(_cloudAuditHistory.GetCommentsAsync(_cloudOrganizationId!, selected.EventId));
                if (!ReferenceEquals(selected, SelectedAdministrativeOperation)) return;
                foreach (var comment in comments) AuditComments.Add(comment);
            }
            catch (CloudApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
            { AuditCommentStatus = "Comments are not available for this audit record."; }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            { AuditCommentStatus = "Unable to load comments: " + exception.Message; }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Each change reruns only the local filter; no cloud call is made.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilters();
    partial void OnNewAuditCommentTextChanged(string? value)
    {
        _ = UpdateAuditMentionSuggestionsAsync(value);
    }
    /// <summary>
    /// The new mode is persisted before the list is refiltered with it.
    /// </summary>
    partial void OnAuditVisibilityModeChanged(string value)
    {
        AuditVisibilityPreferenceService.Save(value);
        ApplyFilters();
    }
    /// <summary>
    /// Choice changes only update the filter values; the cloud data reflects them after the next
    /// refresh.
    /// </summary>
    partial void OnSelectedCategoryChoiceChanged(FilterChoice? value) => CategoryFilter = value?.Value ?? string.Empty;
    partial void OnSelectedResultChoiceChanged(FilterChoice? value) => ResultFilter = value?.Value ?? string.Empty;

    /// <summary>
    /// Applies a preset's values and toggles, then starts one refresh so the server-side filters
    /// take effect. Category and result are set through their choices so the filter fields derive
    /// from the same values, and unknown values fall back to "any".
    /// </summary>
    partial void OnSelectedSavedFilterChanged(HistoryFilterPreset? value)
    {
        OnPropertyChanged(nameof(HasSelectedSavedFilter));
        if (value is null) return;
        SearchText = value.Search;
        FromDateFilter = value.FromDate;
        ToDateFilter = value.ThroughDate;
        ActorFilter = value.Actor;
        TargetFilter = value.Target;
        ShowDateRangeFilter = value.ShowDateRange;
        ShowActorFilter = value.ShowActor;
        ShowCategoryFilter = value.ShowCategory;
        ShowResultFilter = value.ShowResult;
        ShowTargetFilter = value.ShowTarget;
        SelectedCategoryChoice = FindChoice(CategoryChoices, value.Category);
        SelectedResultChoice = FindChoice(ResultChoices, value.Result);
        _ = RefreshAsync();
    }
    /// <summary>
    /// Posts the comment text on the selected record. Non-Guid event ids are rejected as legacy;
    /// the posted comment is appended only if the same record is still selected when the call
    /// returns.
    /// </summary>
    public async Task PostAuditCommentAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            var selected = SelectedAdministrativeOperation; if (selected is null) return;
            if (!Guid.TryParse(selected.EventId, out _)) { AuditCommentStatus = "Comments are not available for this legacy audit record."; return; }
            var text = NewAuditCommentText.Trim();
            if (text.Length == 0) { AuditCommentStatus = "Enter a comment first."; return; }
            try
            {
                IsAuditCommentBusy = true; AuditCommentStatus = string.Empty;
                var posted = await operation.Await(_cloudAuditHistory.AddCommentAsync(_cloudOrganizationId!, selected.EventId, text));
                if (!ReferenceEquals(selected, SelectedAdministrativeOperation)) return;
                AuditComments.Add(posted); NewAuditCommentText = string.Empty; AuditCommentStatus = "Comment posted.";
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            { AuditCommentStatus = "Unable to post comment: " + exception.Message; }
            finally
            {
                if (operation.IsCurrent) IsAuditCommentBusy = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Edits a comment the server marked as editable and replaces it in place by its index; if the
    /// comment is no longer listed, only the status changes.
    /// </summary>
    public async Task EditAuditCommentAsync(CloudAuditComment comment, string newText)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            var selected = SelectedAdministrativeOperation; if (selected is null || !comment.CanEdit) return;
            var text = newText.Trim(); if (text.Length == 0) { AuditCommentStatus = "Comment text cannot be empty."; return; }
            try
            {
                IsAuditCommentBusy = true; AuditCommentStatus = string.Empty;
                var updated = await operation.Await(_cloudAuditHistory.EditCommentAsync(_cloudOrganizationId!, selected.EventId, comment.CommentId, text));
                if (!ReferenceEquals(selected, SelectedAdministrativeOperation)) return;
                var index = AuditComments.IndexOf(comment); if (index >= 0) AuditComments[index] = updated;
                AuditCommentStatus = "Comment updated.";
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            { AuditCommentStatus = "Unable to edit comment: " + exception.Message; }
            finally
            {
                if (operation.IsCurrent) IsAuditCommentBusy = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Filters by visibility mode first and then by search text across the displayed fields of each
    /// list. Counts reflect visibility, not search: with 120 loaded, 90 visible and 12 matching,
    /// the status reads "Detailed: showing 12 of 90 visible action(s); 120 loaded total." Each run
    /// also reselects the first row, which reloads comments.
    /// </summary>
    private void ApplyFilters()
    {
        var search = SearchText.Trim();
        // Case-insensitive substring test; an empty search matches every item and null fields
        // never match.
        bool Matches(string?[] values) => search.Length == 0 || values.Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

        var visibleOperations = _allOperations
            .Where(item => AuditVisibilityService.IsVisible(item.Action, AuditVisibilityMode))
            .ToArray();
        var operations = visibleOperations.Where(item => Matches(new[]
        {
            item.Organization, item.ActorDisplayName, item.ActorEmail, item.Action,
            item.Target, item.SecondaryTarget, item.Connector, item.ResultDisplay,
            item.Summary, item.TimestampDisplay
        })).ToArray();
        AdministrativeOperations.Clear();
        foreach (var item in operations) AdministrativeOperations.Add(item);
        SelectedAdministrativeOperation = AdministrativeOperations.FirstOrDefault();
        TotalActions = visibleOperations.Length;
        SuccessfulActions = visibleOperations.Count(item => item.Success);
        FailedActions = visibleOperations.Count(item => !item.Success);

        var connectionTests = _allConnectionTests.Where(item => Matches(new[]
        {
            item.Organization, item.Connector, item.Feature, item.Status,
            item.Message, item.SuggestedAction, item.CompletedAtDisplay
        })).ToArray();
        ConnectionTests.Clear();
        foreach (var item in connectionTests) ConnectionTests.Add(item);
        SelectedConnectionTest = ConnectionTests.FirstOrDefault();

        var actions = _allCalendarActions.Where(item => Matches(new[]
        {
            item.SourceUserDisplayName, item.SourceUserEmail,
            item.SourceOrganizationName, item.DestinationOrganizationName,
            item.DestinationDomain, item.Result, item.Error, item.TimestampDisplay
        })).ToArray();
        CalendarActions.Clear();
        foreach (var item in actions) CalendarActions.Add(item);
        SelectedCalendarAction = CalendarActions.FirstOrDefault();

        // The empty message depends on the loaded total, so a list emptied only by filters still
        // gets the counting message.
        if (_allOperations.Count == 0)
            StatusText = "No administrative actions have been recorded yet.";
        else
            StatusText = $"{AuditVisibilityMode}: showing {AdministrativeOperations.Count:N0} of {visibleOperations.Length:N0} visible action(s); {_allOperations.Count:N0} loaded total.";
        ConnectionStatusText = _allConnectionTests.Count == 0
            ? "No organization connection tests have been recorded yet."
            : $"Showing {ConnectionTests.Count:N0} of {_allConnectionTests.Count:N0} feature test(s).";
        CalendarStatusText = _allCalendarActions.Count == 0
            ? "No Calendar permission actions have been recorded yet."
            : $"Showing {CalendarActions.Count:N0} of {_allCalendarActions.Count:N0} Calendar action(s).";
    }


/// <summary>
/// Opts this page into organization scoping, which drives the reset methods below.
/// </summary>
protected override bool UsesOrganizationScope => true;

/// <summary>
/// Returns every list, selection, status text, counter and filter to its starting value when the
/// organization changes. The category and result choices become null here, unlike the constructor,
/// and their change handlers turn null into empty filter values.
/// </summary>
protected override void ResetOrganizationViewState()
{
    base.ResetOrganizationViewState();
    _allOperations?.Clear();
    _localOperations?.Clear();
    _cloudOperations?.Clear();
    _allCalendarActions?.Clear();
    _allConnectionTests?.Clear();
    _auditMentionCandidates?.Clear();
    _auditMentionCandidateOrganizationId = null;
    _cloudOrganizationId = null;
    _nextCloudCursor = null;
    AdministrativeOperations?.Clear();
    AuditComments?.Clear();
    MentionNotifications?.Clear();
    AuditMentionSuggestions?.Clear();
    ConnectionTests?.Clear();
    CalendarActions?.Clear();
    SelectedAdministrativeOperation = null;
    SelectedMentionNotification = null;
    MentionReplyText = string.Empty;
    MentionReplyStatus = string.Empty;
    IsMentionReplyBusy = false;
    SelectedHistoryTabIndex = 0;
    SelectedConnectionTest = null;
    SelectedCalendarAction = null;
    SearchText = string.Empty;
    NewAuditCommentText = string.Empty;
    IsAuditCommentBusy = false;
    AuditCommentStatus = string.Empty;
    // The visibility mode is reloaded from the saved preference rather than reset to a fixed
    // value.
    AuditVisibilityMode = AuditVisibilityPreferenceService.Load();
    StatusText = "Loading Workspace Admin Tools history...";
    ConnectionStatusText = "Loading connection-test history...";
    CalendarStatusText = "Loading Calendar audit history...";
    IsBusy = false;
    TotalActions = 0;
    SuccessfulActions = 0;
    FailedActions = 0;
    OrganizationsTested = 0;
    LastActivity = "—";
    AuditIntegrityStatus = "Verifying command audit ledger...";
    IsAuditIntegrityValid = false;
    CloudAuditIntegrityStatus = "Cloud audit integrity has not been verified.";
    CloudAuditLifecycleStatus = "Cloud audit lifecycle policy has not been loaded.";
    ActorFilter = string.Empty;
    CategoryFilter = string.Empty;
    ResultFilter = string.Empty;
    TargetFilter = string.Empty;
    FromDateFilter = string.Empty;
    ToDateFilter = string.Empty;
    SelectedCategoryChoice = null;
    SelectedResultChoice = null;
    ShowDateRangeFilter = false;
    ShowActorFilter = false;
    ShowCategoryFilter = false;
    ShowResultFilter = false;
    ShowTargetFilter = false;
    SelectedSavedFilter = null;
    IsNamingFilter = false;
    NewFilterName = string.Empty;
    CanLoadMoreCloudAudit = false;
    CanExportCloudAudit = false;
}

/// <summary>
/// Clears all three busy flags so controls are usable again after an organization switch drops the
/// running work.
/// </summary>
protected override void ResetOrganizationBusyState()
{
    base.ResetOrganizationBusyState();
    IsMentionReplyBusy = false;
    IsAuditCommentBusy = false;
    IsBusy = false;
}

    /// <summary>
    /// ToString returns Label so list controls show the label, while Value carries the filter text
    /// sent to the cloud.
    /// </summary>
    public sealed record FilterChoice(string Label, string Value)
    {
        public override string ToString() => Label;
    }

}

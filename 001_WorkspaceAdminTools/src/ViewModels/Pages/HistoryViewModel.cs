/*
 * Backs the history page for the active organization with three record kinds: administrative
 * actions, connection tests and Calendar sync actions. RefreshAsync loads local records and, when
 * the organization's domain matches a cloud organization, a page of cloud audit events.
 * AddCloudEventsAsync merges those events into the local ones by event id, and
 * RebuildCombinedOperations orders the result. ApplyFilters then copies the matching items into
 * the bound collections. _cloudOrganizationId is set only by a successful cloud lookup; comment
 * loading, mention replies, paging, autocomplete and export check it. IsBusy keeps refreshes and
 * paging from overlapping, and demo mode replaces all loading with in-memory data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Current.ActiveOrganization is read again on every refresh, page load, export and sync
    /// request, so an organization switch takes effect on the next call.
    /// </summary>
    private readonly OrganizationContextService _organizationContext =
        OrganizationContextService.Instance;

    private readonly GoogleIdentityService _identityService;

    /// <summary>
    /// SyncNowAsync is awaited before the refreshes in SyncAuditNow and SyncAndRefreshAsync, so the
    /// push finishes before reloading starts.
    /// </summary>
    private readonly AdministrativeCloudAuditService _outbox;

    private readonly SyncHistoryService _calendarHistory = new();

    private readonly AdministrativeHistoryService _administrativeHistory = new();

    private readonly CloudAuditHistoryService _cloudAuditHistory;

    private readonly CommandAuditLedger _auditLedger = new();

    private readonly OrganizationDiagnosticStateStore _diagnosticStore = new();

    private readonly OrganizationProfileService _organizations = new();

    /// <summary>
    /// Merged, newest-first union of _localOperations and _cloudOperations, rebuilt by
    /// RebuildCombinedOperations; in demo mode it holds the demo history directly. ApplyFilters
    /// reads only this list.
    /// </summary>
    private readonly List<AdministrativeHistoryRecord> _allOperations = [];

    /// <summary>
    /// Local records whose Organization equals the active organization's display name, ignoring
    /// case; empty when no organization is selected.
    /// </summary>
    private readonly List<AdministrativeHistoryRecord> _localOperations = [];

    /// <summary>
    /// Cloud events projected into history records. AddCloudEventsAsync only appends to it; a
    /// refresh or an export clears it.
    /// </summary>
    private readonly List<AdministrativeHistoryRecord> _cloudOperations = [];

    /// <summary>
    /// Unfiltered backing lists for the Calendar and connection-test tabs; the bound collections
    /// are filtered copies rebuilt by ApplyFilters.
    /// </summary>
    private readonly List<CalendarSyncActionRecord> _allCalendarActions = [];

    private readonly List<ConnectionTestHistoryRecord> _allConnectionTests = [];

    /// <summary>
    /// Filtered view of _allOperations; each ApplyFilters run makes its first item the selection.
    /// </summary>
    public ObservableCollection<AdministrativeHistoryRecord> AdministrativeOperations { get; } = [];

    public ObservableCollection<CloudAuditComment> AuditComments { get; } = [];

    public ObservableCollection<CloudAuditCommentNotification> MentionNotifications { get; } = [];

    public ObservableCollection<CloudAuditMentionCandidate> AuditMentionSuggestions { get; } = [];

    /// <summary>
    /// Organization whose candidates fill _auditMentionCandidates. When it differs from
    /// _cloudOrganizationId, the next autocomplete fetches candidates again.
    /// </summary>
    private string? _auditMentionCandidateOrganizationId;
    private readonly List<CloudAuditMentionCandidate> _auditMentionCandidates = [];

    /// <summary>
    /// Computed from the collection, so it raises no change event by itself; every path that
    /// changes AuditMentionSuggestions calls OnPropertyChanged for it.
    /// </summary>
    public bool HasAuditMentionSuggestions => AuditMentionSuggestions.Count > 0;

    /// <summary>
    /// Choices for AuditVisibilityMode, which ApplyFilters passes to
    /// AuditVisibilityService.IsVisible for every action.
    /// </summary>
    public ObservableCollection<string> AuditVisibilityModes { get; } =
        ["Standard", "Detailed"];

    [ObservableProperty]
    private AdministrativeHistoryRecord? selectedAdministrativeOperation;

    [ObservableProperty]
    private CloudAuditCommentNotification? selectedMentionNotification;

    [ObservableProperty]
    private string mentionReplyText = string.Empty;

    [ObservableProperty]
    private string mentionReplyStatus = string.Empty;

    [ObservableProperty]
    private bool isMentionReplyBusy;

    [ObservableProperty]
    private int selectedHistoryTabIndex;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string newAuditCommentText = string.Empty;

    [ObservableProperty]
    private bool isAuditCommentBusy;

    [ObservableProperty]
    private string auditCommentStatus = string.Empty;

    /// <summary>
    /// Starts from the saved preference; OnAuditVisibilityModeChanged saves every later change and
    /// refilters.
    /// </summary>
    [ObservableProperty]
    private string auditVisibilityMode =
        AuditVisibilityPreferenceService.Load();

    public ObservableCollection<ConnectionTestHistoryRecord> ConnectionTests { get; } = [];

    public ObservableCollection<CalendarSyncActionRecord> CalendarActions { get; } = [];

    [ObservableProperty]
    private ConnectionTestHistoryRecord? selectedConnectionTest;

    [ObservableProperty]
    private CalendarSyncActionRecord? selectedCalendarAction;

    [ObservableProperty]
    private string statusText = "Loading Workspace Admin Tools history...";

    [ObservableProperty]
    private string connectionStatusText = "Loading connection-test history...";

    [ObservableProperty]
    private string calendarStatusText = "Loading Calendar audit history...";

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// RefreshAsync sets these counts, and ApplyFilters then recomputes them from the
    /// visibility-filtered actions. They follow the visibility mode but ignore the search text.
    /// </summary>
    [ObservableProperty]
    private int totalActions;

    [ObservableProperty]
    private int successfulActions;

    [ObservableProperty]
    private int failedActions;

    /// <summary>
    /// Distinct organizations among the connection-test records, ignoring case.
    /// </summary>
    [ObservableProperty]
    private int organizationsTested;

    /// <summary>
    /// Local short date and time of the newest action, test or Calendar entry, or a dash when none
    /// has a time.
    /// </summary>
    [ObservableProperty]
    private string lastActivity = "—";

    [ObservableProperty]
    private string auditIntegrityStatus = "Verifying command audit ledger...";

    [ObservableProperty]
    private bool isAuditIntegrityValid;

    [ObservableProperty]
    private bool isRequestingIdentityMapSync;

    [ObservableProperty]
    private string cloudAuditIntegrityStatus =
        "Cloud audit integrity has not been verified.";

    [ObservableProperty]
    private string cloudAuditLifecycleStatus =
        "Cloud audit lifecycle policy has not been loaded.";

    [ObservableProperty]
    private string actorFilter = string.Empty;

    [ObservableProperty]
    private string categoryFilter = string.Empty;

    [ObservableProperty]
    private string resultFilter = string.Empty;

    [ObservableProperty]
    private string targetFilter = string.Empty;

    /// <summary>
    /// YYYY-MM-DD text for the cloud query only; the local search box ignores these.
    /// </summary>
    [ObservableProperty]
    private string fromDateFilter = string.Empty;

    [ObservableProperty]
    private string toDateFilter = string.Empty;

    /// <summary>
    /// True while the last cloud page returned a cursor; LoadMoreCloudAudit does nothing without
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool canLoadMoreCloudAudit;

    /// <summary>
    /// Turned on only after the lifecycle policy loads; a 404 from that call, or no linked
    /// organization, leaves it off.
    /// </summary>
    [ObservableProperty]
    private bool canExportCloudAudit;

    /// <summary>
    /// Cursor for the next cloud page and the linked cloud organization id. Each refresh resets
    /// both; the id is set again only when a matching cloud organization is found and the date
    /// filters parse.
    /// </summary>
    private string? _nextCloudCursor;
    private string? _cloudOrganizationId;

    public HistoryViewModel(
        GoogleIdentityService identityService,
        AdministrativeCloudAuditService outbox)
    {
        _identityService = identityService;
        _outbox = outbox;
        _cloudAuditHistory = new CloudAuditHistoryService(identityService);

        // Starts the first load without awaiting it. Outside demo mode RefreshAsync reports its
        // own failures in StatusText, and IsBusy keeps later calls from overlapping it.
        _ = RefreshAsync();
    }

    public void ReceiveMention(
        CloudAuditCommentNotification notification)
    {
        // Notifications are de-duplicated by NotificationId; a new one is inserted at the top.
        if (MentionNotifications.Any(x =>
            x.NotificationId == notification.NotificationId))
        {
            return;
        }

        MentionNotifications.Insert(0, notification);
    }

    public async Task OpenMentionAsync(
        CloudAuditCommentNotification notification)
    {
        ReceiveMention(notification);
        SelectedMentionNotification = notification;
        SelectedHistoryTabIndex = 0;

        // Replies need _cloudOrganizationId, so a mention opened before the organization is linked
        // triggers a refresh. A linked refresh clears the inbox and reloads it from the server.
        if (string.IsNullOrWhiteSpace(_cloudOrganizationId))
        {
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private async Task RequestIdentityMapSync()
    {
        if (DemoModeRuntime.IsActive)
        {
            NotificationService.ShowInformation("Sync request simulated", "No request was sent.");
            return;
        }

        // Blocks a second request while one is in flight; finally clears the flag even after a
        // failure.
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

        // A blank result means the organization has no cloud counterpart, which the dialog
        // reports.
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
            var client = new WorkspaceAuditApiClient(_identityService);

            var targeted = await client.RequestIdentityMapSyncAsync(
                organizationId,
                CancellationToken.None);

            // The call returns how many Owners or Administrators were asked; zero still counts as
            // a recorded request, not an error.
            if (targeted == 0)
            {
                NotificationService.ShowInformation(
                    "Sync request recorded",
                    "There are no other active Owners or Administrators to request an identity-map file from.");

                return;
            }

            var title = "Sync request sent";

            // With 1 the text reads "Administrator", with 3 "Administrators".
            NotificationService.ShowSuccess(
                title,
                $"Requested the latest identity-map file from {targeted} active Owner/Administrator{(targeted == 1 ? "" : "s")}.");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Request Sync Failed", ex.Message);
        }
        finally
        {
            IsRequestingIdentityMapSync = false;
        }
    }

    [RelayCommand]
    private async Task ReplyToMention()
    {
        // Demo mode writes the reply into demo data instead of calling the cloud. It adds one
        // history record for the current demo actor and one MentionReply notification addressed to
        // the original mention's actor. RefreshAsync filters demo mentions by recipient, so that
        // notification appears only after switching to that actor.
        if (DemoModeRuntime.IsActive)
        {
            var mention = SelectedMentionNotification;
            var text = MentionReplyText.Trim();
            if (mention is null || text.Length == 0)
            {
                MentionReplyStatus = "Enter a reply first.";
                return;
            }

            var data = DemoModeRuntime.Current;
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var actorEmail = DemoModeRuntime.ActorEmail;
            var actorName = DemoModeRuntime.ActorDisplayName;
            // Demo ids use the first 8 hex characters of a new GUID in upper case. The
            // organization label depends on whether the demo domain contains "demo2".
            data.History.Insert(0, new AdministrativeHistoryRecord
            {
                EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                Timestamp = DateTimeOffset.Now,
                Organization = data.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode",
                ActorDisplayName = actorName,
                ActorEmail = actorEmail,
                Action = "Audit comment added",
                Target = mention.AuditTarget,
                Summary = text,
                Connector = "Audit",
                Success = true
            });
            // The new thread is the previous thread, then the mentioned comment, then the reply,
            // each on its own line.
            data.Mentions.Insert(0, new CloudAuditCommentNotification
            {
                NotificationId = "DEMO-MENTION-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                OrganizationId = mention.OrganizationId,
                AuditEventId = mention.AuditEventId,
                CommentId = "DEMO-COMMENT-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                RecipientEmail = mention.ActorEmail,
                ActorEmail = actorEmail,
                ActorDisplayName = actorName,
                Kind = "MentionReply",
                AuditAction = mention.AuditAction,
                AuditTarget = mention.AuditTarget,
                AuditDetails = mention.AuditDetails,
                CommentText = text,
                CommentThread = mention.CommentThread + Environment.NewLine + mention.CommentText + Environment.NewLine + text,
                CreatedUtc = DateTime.Now,
                ActionCenterIsRead = false
            });
            MentionReplyText = string.Empty;
            MentionReplyStatus = "Reply added. Switch to " + mention.ActorDisplayName + " to see the simulated notification.";
            return;
        }

        var selectedMention =
            SelectedMentionNotification;

        var replyText =
            MentionReplyText.Trim();

        // Outside demo mode, a missing selection or an unlinked organization returns silently and
        // leaves the status unchanged; empty text gets a prompt.
        if (selectedMention is null ||
            string.IsNullOrWhiteSpace(_cloudOrganizationId))
        {
            return;
        }

        if (replyText.Length == 0)
        {
            MentionReplyStatus =
                "Enter a reply first.";

            return;
        }

        try
        {
            IsMentionReplyBusy = true;
            MentionReplyStatus = string.Empty;

            // The reply is posted as an ordinary comment on the mentioned audit event. It uses the
            // organization currently loaded, not the notification's OrganizationId.
            await _cloudAuditHistory.AddCommentAsync(
                _cloudOrganizationId,
                selectedMention.AuditEventId,
                replyText);

            MentionReplyText = string.Empty;
            MentionReplyStatus =
                "Reply added to the WAT audit record.";
        }
        catch (Exception ex)
        {
            MentionReplyStatus =
                $"Unable to post reply: {ex.Message}";
        }
        finally
        {
            IsMentionReplyBusy = false;
        }
    }

    [RelayCommand]
    private void ViewMentionAuditEvent()
    {
        var mention =
            SelectedMentionNotification;

        if (mention is null)
        {
            return;
        }

        // Forces Detailed mode and an empty search so filters do not hide the event. Each setter
        // refilters through its change handler only if its value changed, so the explicit
        // ApplyFilters covers the case where neither changed.
        AuditVisibilityMode =
            "Detailed";

        SearchText = string.Empty;
        ApplyFilters();

        // ApplyFilters has just selected the first row, so this assignment must come after it. The
        // lookup searches _allOperations by exact id and yields null when the event is not loaded.
        SelectedAdministrativeOperation =
            _allOperations.FirstOrDefault(x =>
                string.Equals(
                    x.EventId,
                    mention.AuditEventId,
                    StringComparison.Ordinal));

        // Switches the page to the tab that lists administrative operations.
        SelectedHistoryTabIndex = 1;
    }

    /// <summary>
    /// Refreshes the @-mention suggestions for the given comment text. Results are dropped when the
    /// organization or the text has changed by the time they arrive.
    /// </summary>
    private async Task UpdateAuditMentionSuggestionsAsync(string? text)
    {
        // A null query clears the suggestions; an empty query matches every candidate below.
        var query = Policies.AuditMentionAutocompletePolicy.Query(text);

        if (query is null ||
            string.IsNullOrWhiteSpace(_cloudOrganizationId))
        {
            AuditMentionSuggestions.Clear();
            OnPropertyChanged(nameof(HasAuditMentionSuggestions));
            return;
        }

        // Copied before any await so the later comparison can detect an organization switch during
        // the fetch.
        var organizationId = _cloudOrganizationId;

        try
        {
            // Candidates are fetched once per organization and reused on every keystroke. When
            // they are cached, this method completes without awaiting anything.
            if (!string.Equals(
                    _auditMentionCandidateOrganizationId,
                    organizationId,
                    StringComparison.Ordinal))
            {
                var client = new WorkspaceAuditApiClient(_identityService);

                var candidates =
                    await client.GetAuditCommentMentionCandidatesAsync(
                        organizationId);

                // If the organization changed during the fetch, the results are discarded and the
                // cache keeps its previous organization.
                if (!string.Equals(
                        _cloudOrganizationId,
                        organizationId,
                        StringComparison.Ordinal))
                {
                    return;
                }

                _auditMentionCandidates.Clear();
                _auditMentionCandidates.AddRange(candidates);
                _auditMentionCandidateOrganizationId =
                    organizationId;
            }

            // Ignore stale work if the user continued typing while the
            // refresh request was still in flight.
            if (!string.Equals(
                    NewAuditCommentText,
                    text,
                    StringComparison.Ordinal))
            {
                return;
            }

            // Case-insensitive substring match on email or display name, keeping the first 8 in
            // candidate order; for example, "an" matches both "Dana" and "Andre".
            var matches =
                _auditMentionCandidates
                    .Where(x =>
                        query.Length == 0 ||
                        x.Email.Contains(
                            query,
                            StringComparison.OrdinalIgnoreCase) ||
                        x.DisplayName.Contains(
                            query,
                            StringComparison.OrdinalIgnoreCase))
                    .Take(8)
                    .ToArray();

            AuditMentionSuggestions.Clear();

            foreach (var candidate in matches)
            {
                AuditMentionSuggestions.Add(candidate);
            }

            OnPropertyChanged(
                nameof(HasAuditMentionSuggestions));
        }
        catch
        {
            // Autocomplete is a convenience feature; permission or
            // connectivity problems must not interrupt comment entry.
            AuditMentionSuggestions.Clear();

            OnPropertyChanged(
                nameof(HasAuditMentionSuggestions));
        }
    }

    public void ApplyAuditMentionSuggestion(
        CloudAuditMentionCandidate candidate)
    {
        // Setting the text runs OnNewAuditCommentTextChanged, which starts another suggestion
        // refresh. With a cached list that refresh can fill suggestions synchronously, so the
        // Clear that follows leaves the list empty.
        NewAuditCommentText =
            Policies.AuditMentionAutocompletePolicy.Apply(
                NewAuditCommentText,
                candidate.Email);

        AuditMentionSuggestions.Clear();

        OnPropertyChanged(
            nameof(HasAuditMentionSuggestions));
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    private async Task SyncAuditNow()
    {
        // In demo mode there is no outbox to push, so only the reload runs.
        if (DemoModeRuntime.IsActive)
        {
            await RefreshAsync();
            return;
        }

        // This does not wait for a running load. If IsBusy is still set, the RefreshAsync that
        // follows returns at once.
        await _outbox.SyncNowAsync();
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ApplyCloudFilters()
    {
        await RefreshAsync();
    }

    public async Task SyncAndRefreshAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            await RefreshAsync();
            return;
        }

        await _outbox.SyncNowAsync();

        // RefreshAsync returns at once while IsBusy is set. Polling every 25 ms until any running
        // load ends makes sure the refresh below actually runs after the push.
        while (IsBusy)
        {
            await Task.Delay(25);
        }

        await RefreshAsync();
    }

    public async Task<byte[]> ExportCloudAuditAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            throw new InvalidOperationException(
                "Cloud audit export is disabled in Demo Mode.");
        }

        if (string.IsNullOrWhiteSpace(_cloudOrganizationId))
        {
            throw new InvalidOperationException(
                "Select a cloud-connected organization before exporting audit history.");
        }

        // Export uses the current filters with no cursor. Invalid dates abort before any request;
        // CreateCloudQuery has already written the reason to StatusText.
        var query = CreateCloudQuery(cursor: null) ??
            throw new InvalidOperationException(
                "Correct the audit date filters before exporting.");

        // The id is copied so the export and the follow-up reload target the same organization
        // across awaits.
        var organizationId = _cloudOrganizationId;

        StatusText =
            "Preparing secure organization audit export...";

        // Export failures propagate to the caller; only the reload after it is guarded.
        var export =
            await _cloudAuditHistory.ExportAsync(organizationId, query);

        try
        {
            // Reloads the newest 100 unfiltered events so the export's own audit entry appears.
            // This replaces every loaded cloud page and clears the search. If the reload fails,
            // the export is still returned with a warning.
            var newest = await _cloudAuditHistory.GetHistoryPageAsync(
                organizationId,
                new CloudAuditQuery { Limit = 100 });
            var selectedOrganization = _organizationContext.Current.ActiveOrganization;
            _cloudOperations.Clear();
            await AddCloudEventsAsync(newest.Events, selectedOrganization?.Id, selectedOrganization?.DisplayName ?? "Cloud organization");
            _nextCloudCursor = newest.NextCursor;
            CanLoadMoreCloudAudit = !string.IsNullOrWhiteSpace(_nextCloudCursor);
            RebuildCombinedOperations();
            SearchText = string.Empty;
            ApplyFilters();
        }
        catch (Exception ex)
        {
            StatusText =
                "Cloud audit export is ready, but History could not refresh the export accountability event: " + ex.Message;
            return export;
        }

        StatusText =
            "Cloud audit export is ready. Export activity was recorded in History.";

        return export;
    }

    [RelayCommand]
    private async Task LoadMoreCloudAudit()
    {
        // Skips while another load runs, when no cursor remains, or when no organization is
        // linked.
        if (IsBusy || !CanLoadMoreCloudAudit ||
            string.IsNullOrWhiteSpace(_cloudOrganizationId))
        {
            return;
        }

        try
        {
            IsBusy = true;
            // Uses the current filters with the saved cursor. If the dates no longer parse,
            // nothing loads, and the message from CreateCloudQuery stays in StatusText.
            var query = CreateCloudQuery(_nextCloudCursor);

            if (query is null)
            {
                return;
            }

            var page = await _cloudAuditHistory.GetHistoryPageAsync(_cloudOrganizationId, query);
            var selectedOrganization = _organizationContext.Current.ActiveOrganization;
            // Appends to _cloudOperations. An event whose id is already loaded updates that record
            // instead of adding a row.
            await AddCloudEventsAsync(page.Events, selectedOrganization?.Id, selectedOrganization?.DisplayName ?? "Cloud organization");
            _nextCloudCursor = page.NextCursor;
            CanLoadMoreCloudAudit = !string.IsNullOrWhiteSpace(_nextCloudCursor);
            RebuildCombinedOperations();
            // Refiltering resets the selection to the first row.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            StatusText = "Unable to load more cloud audit events: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // A call made during any load is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        // Demo mode loads only the demo history and the mentions. It clears every cloud and tab
        // list and sets fixed status texts, with no network or disk reads.
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                IsBusy = true;
                var data = DemoModeRuntime.Current;
                _localOperations.Clear();
                _cloudOperations.Clear();
                _allOperations.Clear();
                _allOperations.AddRange(data.History.OrderByDescending(x => x.Timestamp));
                MentionNotifications.Clear();
                // Only mentions addressed to the current demo actor are shown, newest first.
                foreach (var mention in data.Mentions.Where(x => x.RecipientEmail.Equals(DemoModeRuntime.ActorEmail, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreatedUtc))
                {
                    MentionNotifications.Add(mention);
                }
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
                LastActivity = _allOperations.FirstOrDefault()?.Timestamp.ToLocalTime().ToString("g") ?? "—";
                ApplyFilters();
                StatusText = $"Loaded {_allOperations.Count:N0} simulated history items.";
                ConnectionStatusText = "Demo Mode — no real connection tests.";
                CalendarStatusText = "Demo Mode — no real Calendar audit calls.";
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Loading Workspace Admin Tools history...";

            // LoadAsync returns every local record; only those of the active organization, matched
            // by display name ignoring case, are kept.
            var localOperations = await _administrativeHistory.LoadAsync();
            var selectedOrganization = _organizationContext.Current.ActiveOrganization;

            _localOperations.Clear();

            if (selectedOrganization is not null)
            {
                _localOperations.AddRange(localOperations
                    .Where(item => string.Equals(item.Organization, selectedOrganization.DisplayName, StringComparison.OrdinalIgnoreCase)));
            }

            // Cloud state is reset before the lookup, so a failed or skipped lookup leaves cloud
            // features off instead of pointing at the previous organization.
            _cloudOperations.Clear();
            _nextCloudCursor = null;
            _cloudOrganizationId = null;
            CanLoadMoreCloudAudit = false;
            CanExportCloudAudit = false;
            // This catch absorbs only an InvalidOperationException whose message mentions required
            // Google authentication. Any other cloud error ends the refresh in the outer catch.
            try
            {
                // Local and cloud organizations are linked by primary domain, compared ignoring
                // case; the first match wins.
                if (selectedOrganization is not null && !string.IsNullOrWhiteSpace(selectedOrganization.Domain))
                {
                    var cloudClient = new WorkspaceAuditApiClient(_identityService);
                    var cloudOrganizations = await cloudClient.GetOrganizationsAsync();
                    var linked = cloudOrganizations.FirstOrDefault(organization => string.Equals(organization.PrimaryDomain, selectedOrganization.Domain, StringComparison.OrdinalIgnoreCase));
                    if (linked is not null)
                    {
                        // Invalid date filters skip the whole cloud section, including the mention
                        // inbox, and leave _cloudOrganizationId null.
                        var query = CreateCloudQuery(cursor: null);
                        if (query is not null)
                        {
                            _cloudOrganizationId = linked.OrganizationId;
                            // The inbox, including mentions received through ReceiveMention, is
                            // cleared and refilled from the server; a CloudAccessDeniedException
                            // leaves it empty.
                            MentionNotifications.Clear();
                            try
                            {
                                foreach (var mention in await cloudClient.GetAuditCommentNotificationHistoryAsync(linked.OrganizationId))
                                {
                                    MentionNotifications.Add(mention);
                                }
                            }
                            catch (CloudAccessDeniedException)
                            {
                                // A mention inbox miss should not interrupt
                                // the rest of History.
                            }
                            // Events are merged against the local records just loaded, so a local
                            // record with the same event id is updated rather than duplicated.
                            var page = await _cloudAuditHistory.GetHistoryPageAsync(linked.OrganizationId, query);
                            await AddCloudEventsAsync(page.Events, selectedOrganization.Id, selectedOrganization.DisplayName);
                            _nextCloudCursor = page.NextCursor;
                            CanLoadMoreCloudAudit = !string.IsNullOrWhiteSpace(_nextCloudCursor);
                            // The integrity result's Status text is shown as returned.
                            var integrity = await _cloudAuditHistory.VerifyIntegrityAsync(linked.OrganizationId);
                            CloudAuditIntegrityStatus = integrity.Status;

                            // Export is turned on only once the lifecycle policy is read. A 404
                            // turns it off with a notice; other errors reach the outer catch.
                            try
                            {
                                var lifecycle = await _cloudAuditHistory.GetLifecycleAsync(
                                    linked.OrganizationId);

                                CloudAuditLifecycleStatus = lifecycle.PolicyStatement;
                                CanExportCloudAudit = true;
                            }
                            catch (CloudApiException ex)
                                when (ex.StatusCode == HttpStatusCode.NotFound)
                            {
                                CloudAuditLifecycleStatus =
                                    "Cloud audit lifecycle controls require the Phase 10 server update.";
                                CanExportCloudAudit = false;
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Google authentication is required", StringComparison.OrdinalIgnoreCase))
            {
                // Sign-in may occur while History is refreshing. Keep local History available and prompt again during synchronization.
            }

            // Verification of the local command audit ledger runs whether or not the cloud section
            // loaded.
            var integrityResult =
                await _auditLedger.VerifyAsync();

            AuditIntegrityStatus = integrityResult.Message;
            IsAuditIntegrityValid = integrityResult.IsValid;

            var calendarOperations =
                await _calendarHistory.LoadCalendarActionsAsync();

            await _organizations.GetOrganizationsAsync(true);

            var diagnostics =
                _diagnosticStore.Load();

            // The local and cloud lists are final at this point, so the merged list is built once
            // here.
            RebuildCombinedOperations();

            _allCalendarActions.Clear();

            if (selectedOrganization is not null)
            {
                // A Calendar action belongs to the organization when it is either the source or
                // the destination, by display name ignoring case.
                _allCalendarActions.AddRange(calendarOperations
                    .Where(item =>
                        string.Equals(
                            item.SourceOrganizationName,
                            selectedOrganization.DisplayName,
                            StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(
                            item.DestinationOrganizationName,
                            selectedOrganization.DisplayName,
                            StringComparison.OrdinalIgnoreCase)));
            }

            _allConnectionTests.Clear();

            // Diagnostic results are keyed by organization id. Results still NotTested are
            // skipped, and each remaining one becomes a record labeled with the organization's
            // display and connector names.
            if (selectedOrganization is not null &&
                diagnostics.TryGetValue(
                    selectedOrganization.Id,
                    out var diagnosticState))
            {
                foreach (var result in diagnosticState.Results
                             .Where(item => item.Status != ConnectorDiagnosticStatus.NotTested))
                {
                    _allConnectionTests.Add(new ConnectionTestHistoryRecord(
                        selectedOrganization.DisplayName,
                        selectedOrganization.ConnectorDisplayName,
                        result.Name,
                        result.Status.ToString(),
                        result.Message,
                        result.SuggestedAction,
                        result.CompletedAt));
                }
            }

            // Newest first; Nullable.Compare ranks null below any value, so tests with no
            // CompletedAt sort last.
            _allConnectionTests.Sort((left, right) =>
                Nullable.Compare(right.CompletedAt, left.CompletedAt));

            TotalActions = _allOperations.Count;
            SuccessfulActions =
                _allOperations.Count(item => item.Success);

            FailedActions =
                _allOperations.Count(item => !item.Success);

            // Every record built above carries the selected organization's name, so this is 0 or
            // 1.
            OrganizationsTested = _allConnectionTests
                .Select(item => item.Organization)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // Max over nullable values skips nulls and returns null when every value is null or
            // there are none, which shows as a dash. "g" is the current culture's short date and
            // time.
            var lastActivity = _allOperations
                .Select(item => (DateTimeOffset?)item.Timestamp)
                .Concat(_allConnectionTests
                    .Select(item => item.CompletedAt))
                .Concat(_allCalendarActions.Select(item => (DateTimeOffset?)item.Timestamp))
                .Max();

            LastActivity = lastActivity?.ToLocalTime().ToString("g") ?? "—";

            // Runs last; it replaces the counts and StatusText set above.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // Any failure that escapes the steps above is reported here, and the steps after the
            // failing one are skipped.
            StatusText = $"Unable to load history: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a cloud page query from the filter fields. It returns null, with the reason in
    /// StatusText, when the dates are invalid.
    /// </summary>
    private CloudAuditQuery? CreateCloudQuery(string? cursor)
    {
        // Either date failing to parse aborts the query; callers treat null as "do not query".
        if (!TryParseDate(FromDateFilter, false, out var from) || !TryParseDate(ToDateFilter, true, out var to))
        {
            StatusText = "Use YYYY-MM-DD for cloud audit dates.";
            return null;
        }
        // Through is the end of its day, so equal dates pass: the From date's midnight is earlier
        // than the same day's last tick.
        if (from is not null && to is not null && from > to)
        {
            StatusText = "The From date must not be later than the Through date.";
            return null;
        }
        // Pages hold 50 events, and a null cursor is sent as empty text for the first page. Text
        // filters go through as typed, empty when unused.
        return new CloudAuditQuery { Limit = 50, Cursor = cursor ?? "", FromUtc = from, ToUtc = to, Actor = ActorFilter, Category = CategoryFilter, Result = ResultFilter, Target = TargetFilter };
    }

    /// <summary>
    /// Blank input succeeds with a null result, meaning no bound. Otherwise the input must be
    /// exactly YYYY-MM-DD in the local zone. A From date becomes that day's midnight; a Through
    /// date (endOfDay) becomes the last tick before the next midnight, 23:59:59.9999999, so the
    /// whole day is included.
    /// </summary>
    private static bool TryParseDate(string? value, bool endOfDay, out DateTimeOffset? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!DateTimeOffset.TryParseExact(value.Trim(), "yyyy-MM-dd", null, DateTimeStyles.AssumeLocal, out var parsed)) return false;
        result = endOfDay ? parsed.Date.AddDays(1).AddTicks(-1) : parsed.Date;
        return true;
    }

    /// <summary>
    /// Merges a page of cloud events into the history lists. An event whose id is already known,
    /// locally or from an earlier page, updates that record in place; a new one becomes a Cloud
    /// Audit record appended to _cloudOperations. Callers must run RebuildCombinedOperations
    /// afterwards for new records to appear.
    /// </summary>
    private async Task AddCloudEventsAsync(
        IEnumerable<CloudAuditEvent> events,
        Guid? organizationId,
        string organizationName)
    {
        // Indexes every record that has an id. When two records share an id, the first one, local
        // before cloud, is the one that gets updated.
        var known = (_localOperations.Concat(_cloudOperations))
            .Where(item =>
                !string.IsNullOrWhiteSpace(item.EventId))
            .GroupBy(item => item.EventId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.Ordinal);

        foreach (var cloudEvent in events)
        {
            // The target is resolved for every event, including ones that only update an existing
            // record.
            var resolvedTarget =
                await ResolveAuditTargetAsync(
                    organizationId,
                    cloudEvent.Target);

            if (!string.IsNullOrWhiteSpace(cloudEvent.AuditEventId) &&
                known.TryGetValue(
                    cloudEvent.AuditEventId,
                    out var existing))
            {
                // The cloud ledger is authoritative for this event. Do
                // not project or roll-up duplicate records merely
                // because machine names, organization names, or target
                // strings overlap.
                existing.ActorUserId =
                    cloudEvent.ActorUserId;

                existing.ActorDisplayName =
                    cloudEvent.ActorDisplayName;

                existing.ActorEmail =
                    cloudEvent.ActorEmail;

                // Actor fields always take the cloud values. An existing target is kept unless it
                // is blank or an opaque USR-/OBJ- id.
                if (string.IsNullOrWhiteSpace(existing.Target) ||
                    IsOpaqueWatIdentity(existing.Target))
                {
                    existing.Target = resolvedTarget;
                }

                continue;
            }

            // OccurredUtc is marked UTC, so the offset is zero whatever its Kind. Success is true
            // only for a Result of "Success", ignoring case; any other value counts as failed.
            var projected = new AdministrativeHistoryRecord
            {
                EventId = cloudEvent.AuditEventId,
                Timestamp = new DateTimeOffset(
                    DateTime.SpecifyKind(
                        cloudEvent.OccurredUtc,
                        DateTimeKind.Utc)),
                Organization = organizationName,
                ActorUserId = cloudEvent.ActorUserId,
                ActorDisplayName = cloudEvent.ActorDisplayName,
                ActorEmail = cloudEvent.ActorEmail,
                Action = cloudEvent.Action,
                Target = resolvedTarget,
                SecondaryTarget = "",
                Connector = "Cloud Audit",
                Success = string.Equals(cloudEvent.Result, "Success", StringComparison.OrdinalIgnoreCase),
                Summary = cloudEvent.Details
            };

            _cloudOperations.Add(projected);

            // Indexing the new record makes a repeated id later in the same page update it instead
            // of adding a second row. Blank ids are never indexed, so each blank-id event adds its
            // own row.
            if (!string.IsNullOrWhiteSpace(projected.EventId))
            {
                known[projected.EventId] = projected;
            }
        }
    }

    /// <summary>
    /// True for text that starts with USR- or OBJ- after trimming, ignoring case: " usr-42"
    /// qualifies, "user-42" does not, and blank text is false.
    /// </summary>
    private static bool IsOpaqueWatIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();

        return trimmed.StartsWith(
                   "USR-",
                   StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith(
                   "OBJ-",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns an opaque id into readable text. It tries the identity map's display value, unless
    /// that is blank or equal to the id ignoring case, then the source key, then "Unknown user
    /// (id)". Non-opaque or blank values, or a missing organization id, come back unchanged and
    /// untrimmed.
    /// </summary>
    private static async Task<string> ResolveAuditTargetAsync(
        Guid? organizationId,
        string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            organizationId is null ||
            !IsOpaqueWatIdentity(value))
        {
            return value;
        }

        var trimmed = value.Trim();

        var display =
            await WatIdentityMapService.Current.ResolveDisplayAsync(
                organizationId.Value,
                trimmed);

        if (!string.IsNullOrWhiteSpace(display) &&
            !string.Equals(
                display,
                trimmed,
                StringComparison.OrdinalIgnoreCase))
        {
            return display;
        }

        var sourceKey =
            await WatIdentityMapService.Current.ResolveSourceKeyAsync(
                organizationId.Value,
                trimmed);

        if (!string.IsNullOrWhiteSpace(sourceKey))
        {
            return sourceKey;
        }

        return $"Unknown user ({trimmed})";
    }

    private void RebuildCombinedOperations()
    {
        _allOperations.Clear();

        // OrderByDescending is stable, so on equal timestamps local records stay ahead of cloud
        // ones.
        _allOperations.AddRange(_localOperations
            .Concat(_cloudOperations)
            .OrderByDescending(item => item.Timestamp));
    }

    /// <summary>
    /// Runs on every selection change without being awaited. The list is cleared first so comments
    /// of the previous record never linger.
    /// </summary>
    private async Task LoadSelectedAuditCommentsAsync()
    {
        AuditComments.Clear();
        AuditCommentStatus = string.Empty;

        var selected = SelectedAdministrativeOperation;

        if (selected is null ||
            string.IsNullOrWhiteSpace(_cloudOrganizationId) ||
            string.IsNullOrWhiteSpace(selected.EventId))
        {
            return;
        }

        // Only ids that parse as a GUID can carry comments; any other id is treated as a legacy
        // record.
        if (!Guid.TryParse(selected.EventId, out _))
        {
            AuditCommentStatus =
                "Comments are not available for this legacy audit record.";

            return;
        }

        // A 404 gets its own "not available" message; other errors show their text.
        try
        {
            var comments =
                await _cloudAuditHistory.GetCommentsAsync(
                    _cloudOrganizationId,
                    selected.EventId);

            // The selection may change during the request. Comparing by reference drops a stale
            // response so comments never land under the wrong record.
            if (!ReferenceEquals(
                    selected,
                    SelectedAdministrativeOperation))
            {
                return;
            }

            foreach (var comment in comments)
            {
                AuditComments.Add(comment);
            }
        }
        catch (CloudApiException ex)
            when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            AuditCommentStatus =
                "Comments are not available for this audit record.";
        }
        catch (Exception ex)
        {
            AuditCommentStatus =
                $"Unable to load comments: {ex.Message}";
        }
    }

    public async Task PostAuditCommentAsync()
    {
        // Checks run in order: no selection returns silently, a non-GUID id reports a legacy
        // record, and empty text gets a prompt.
        var selected = SelectedAdministrativeOperation;

        if (selected is null)
        {
            return;
        }

        if (!Guid.TryParse(selected.EventId, out _))
        {
            AuditCommentStatus =
                "Comments are not available for this legacy audit record.";

            return;
        }

        var text = NewAuditCommentText.Trim();

        if (text.Length == 0)
        {
            AuditCommentStatus = "Enter a comment first.";
            return;
        }

        try
        {
            IsAuditCommentBusy = true;
            AuditCommentStatus = string.Empty;

            var comment =
                await _cloudAuditHistory.AddCommentAsync(
                    _cloudOrganizationId!,
                    selected.EventId,
                    text);

            // If the selection moved during the post, the comment is saved on the server, but it
            // is not added to the current list and the draft text is kept.
            if (!ReferenceEquals(
                    selected,
                    SelectedAdministrativeOperation))
            {
                return;
            }

            AuditComments.Add(comment);
            NewAuditCommentText = string.Empty;
            AuditCommentStatus = "Comment posted.";
        }
        catch (Exception ex)
        {
            AuditCommentStatus =
                $"Unable to post comment: {ex.Message}";
        }
        finally
        {
            IsAuditCommentBusy = false;
        }
    }

    public async Task EditAuditCommentAsync(
        CloudAuditComment comment,
        string newText)
    {
        var selected = SelectedAdministrativeOperation;

        // A comment whose CanEdit is false is ignored without a message.
        if (selected is null || !comment.CanEdit)
        {
            return;
        }

        var text = newText.Trim();

        if (text.Length == 0)
        {
            AuditCommentStatus = "Comment text cannot be empty.";
            return;
        }

        try
        {
            IsAuditCommentBusy = true;
            AuditCommentStatus = string.Empty;

            var updated =
                await _cloudAuditHistory.EditCommentAsync(
                    _cloudOrganizationId!,
                    selected.EventId,
                    comment.CommentId,
                    text);

            if (!ReferenceEquals(
                    selected,
                    SelectedAdministrativeOperation))
            {
                return;
            }

            // The edited comment is replaced by reference. If the list was reloaded meanwhile,
            // IndexOf returns -1 and nothing is replaced.
            var index = AuditComments.IndexOf(comment);

            if (index >= 0)
            {
                AuditComments[index] = updated;
            }

            AuditCommentStatus = "Comment updated.";
        }
        catch (Exception ex)
        {
            AuditCommentStatus =
                $"Unable to edit comment: {ex.Message}";
        }
        finally
        {
            IsAuditCommentBusy = false;
        }
    }

    /// <summary>
    /// Every selection change, including the automatic one in ApplyFilters, starts a comment load
    /// that is not awaited.
    /// </summary>
    partial void OnSelectedAdministrativeOperationChanged(AdministrativeHistoryRecord? value)
    {
        _ = LoadSelectedAuditCommentsAsync();
    }

    partial void OnSelectedMentionNotificationChanged(CloudAuditCommentNotification? value)
    {
        MentionReplyStatus = string.Empty;
        // Pre-fills the reply with "@", the mention actor's email and a space, so the reply
        // addresses whoever wrote the mention.
        MentionReplyText = value is null ? string.Empty : "@" + value.ActorEmail + " ";
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnNewAuditCommentTextChanged(string value)
    {
        // Each keystroke starts a suggestion refresh without awaiting it; the stale-text check
        // inside drops results from older keystrokes.
        _ = UpdateAuditMentionSuggestionsAsync(value);
    }

    partial void OnAuditVisibilityModeChanged(string value)
    {
        AuditVisibilityPreferenceService.Save(value);
        ApplyFilters();
    }

    /// <summary>
    /// Rebuilds all three bound collections from the backing lists, resets each selection to the
    /// first row, and rewrites the counts and status texts.
    /// </summary>
    private void ApplyFilters()
    {
        var search = SearchText.Trim();
        // The visibility mode is applied first and defines the totals; the search then narrows
        // only what is shown.
        var visibleOperations = _allOperations.Where(item =>
            AuditVisibilityService.IsVisible(item.Action, AuditVisibilityMode))
            .ToArray();

        // A blank search matches everything; otherwise a record matches when any non-null field
        // contains the text, ignoring case. For example, "fail" matches records whose
        // ResultDisplay is "Failed".
        bool MatchesSearch(params string?[] values)
            => search.Length == 0 ||
               values.Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

        AdministrativeOperations.Clear();

        foreach (var item in visibleOperations.Where(item => MatchesSearch(
                     item.Organization,
                     item.ActorDisplayName,
                     item.ActorEmail,
                     item.Action,
                     item.Target,
                     item.SecondaryTarget,
                     item.Connector,
                     item.ResultDisplay,
                     item.Summary,
                     item.TimestampDisplay)))
        {
            AdministrativeOperations.Add(item);
        }

        // Selecting the first row starts a comment load for it; an empty list clears the
        // selection.
        SelectedAdministrativeOperation = AdministrativeOperations.FirstOrDefault();

        // These replace the counts from RefreshAsync with counts over visible actions, ignoring
        // the search.
        TotalActions = visibleOperations.Length;
        SuccessfulActions = visibleOperations.Count(item => item.Success);
        FailedActions = visibleOperations.Count(item => !item.Success);

        ConnectionTests.Clear();

        foreach (var item in _allConnectionTests.Where(item => MatchesSearch(
                     item.Organization,
                     item.Connector,
                     item.Feature,
                     item.Status,
                     item.Message,
                     item.SuggestedAction,
                     item.CompletedAtDisplay)))
        {
            ConnectionTests.Add(item);
        }

        SelectedConnectionTest = ConnectionTests.FirstOrDefault();

        CalendarActions.Clear();

        foreach (var item in _allCalendarActions.Where(item => MatchesSearch(
                     item.SourceUserDisplayName,
                     item.SourceUserEmail,
                     item.SourceOrganizationName,
                     item.DestinationOrganizationName,
                     item.DestinationDomain,
                     item.Result,
                     item.Error,
                     item.TimestampDisplay)))
        {
            CalendarActions.Add(item);
        }

        SelectedCalendarAction = CalendarActions.FirstOrDefault();

        if (_allOperations.Count == 0)
        {
            StatusText = "No administrative actions have been recorded yet.";
        }
        else
        {
            // For example: "Detailed: showing 12 of 40 visible action(s); 55 loaded total."
            StatusText =
                $"{AuditVisibilityMode}: showing {AdministrativeOperations.Count:N0} of " +
                $"{visibleOperations.Length:N0} visible action(s); {_allOperations.Count:N0} loaded total.";
        }

        // Both tabs report matches against their unfiltered totals, or a fixed message when
        // nothing has been recorded.
        ConnectionStatusText = _allConnectionTests.Count == 0
            ? "No organization connection tests have been recorded yet."
            : $"Showing {ConnectionTests.Count:N0} of {_allConnectionTests.Count:N0} feature test(s).";

        CalendarStatusText = _allCalendarActions.Count == 0
            ? "No Calendar permission actions have been recorded yet."
            : $"Showing {CalendarActions.Count:N0} of {_allCalendarActions.Count:N0} Calendar action(s).";
    }
}

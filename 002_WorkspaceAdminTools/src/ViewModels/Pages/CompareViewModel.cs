/*
 * Compares users in a source organization's directory with shared contacts in a destination
 * organization. It shows a filterable preview of creates, updates, deletions, unchanged and
 * excluded rows, and can write the checked changes. Organization choices come from a shared
 * context snapshot. Changing either side bumps a revision counter, drops the current comparison
 * and reloads the stored calendar free/busy setting for the new pair. Each async command opens an
 * organization view operation, routes its awaits through it, and swallows
 * StaleOrganizationViewException, so work started for an earlier pair stops before it touches the
 * page. The full result set lives in _allPreviewItems; ApplyFilter rebuilds the bound PreviewItems
 * from it, and NotifyCounts raises the computed counts after rows or checks change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Compare;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Calendar;
using WorkspaceAdminTools.Services.Connectors;
using IOrganizationConnector = WorkspaceAdminTools.Core.Connectors.IOrganizationConnector;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.NeverSync;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Core.Sync;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class CompareViewModel : ViewModelBase
{
    /// <summary>
    /// Shared singleton. The constructor subscribes to its ContextChanged event, so the
    /// organization list follows context refreshes made anywhere else in the program.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// Builds a connector for a given organization profile. Compare, validate, apply and calendar
    /// retry each ask it for fresh connectors rather than keeping one between commands.
    /// </summary>
    private readonly DirectorySyncConnectorManager _connectorManager =
        new();

    /// <summary>
    /// Incremented on every source or destination change. BeginOrganizationViewOperation hands a
    /// reader of it to each operation, so an operation begun before a change no longer counts as
    /// current after it.
    /// </summary>
    private long _directionRevision;

    /// <summary>
    /// Rebuilt by ApplyOrganizationContext from the snapshot's directory sync organizations. The
    /// pickers bind to these instances, so earlier choices are found again by Id after a rebuild.
    /// </summary>
    public ObservableCollection<OrganizationProfile> AvailableOrganizations { get; } = new();

    [ObservableProperty]
    private OrganizationProfile? _selectedSourceOrganization;

    [ObservableProperty]
    private OrganizationProfile? _selectedDestinationOrganization;

    /// <summary>
    /// Written only by UpdateSelectedDirectionDisplay.
    /// </summary>
    [ObservableProperty]
    private string _selectedDirectionDisplay = "Select source and destination";

    private readonly ConfigurationService _configurationService =
        new();

    private readonly DirectoryCompareService _compareService =
        new();

    private readonly NeverSyncService _neverSyncService =
        new();

    /// <summary>
    /// One instance serves to record sync runs and change rows, to read stored per-user calendar
    /// state, and as the history store handed to each CalendarFreeBusySyncService.
    /// </summary>
    private readonly SyncHistoryService _historyService =
        new(null);

    private readonly OrganizationProfileService _organizationService =
        new();

    /// <summary>
    /// True while RefreshCalendarSettingAsync writes CalendarFreeBusyEnabled from storage, so the
    /// change handler does not save back the value it has just loaded.
    /// </summary>
    private bool _loadingCalendarSetting;

    /// <summary>
    /// Stored per source and destination pair. Its change handler pushes the value into every row's
    /// calendar flags and saves it unless a load is in progress.
    /// </summary>
    [ObservableProperty]
    private bool _calendarFreeBusyEnabled;

    /// <summary>
    /// True only when both organizations are chosen, they differ, and the connector manager reports
    /// calendar ACL support for the source.
    /// </summary>
    [ObservableProperty]
    private bool _canUseCalendarFreeBusy;

    [ObservableProperty]
    private string _calendarFreeBusyCapabilityMessage = "Select a source and destination organization.";

    /// <summary>
    /// Every row from the last comparison, unfiltered and unsorted. Counts, check state and the
    /// apply and Never Sync commands read this list; the view shows PreviewItems.
    /// </summary>
    private readonly List<SyncPreviewItem> _allPreviewItems = new();

    /// <summary>
    /// Kept from the last full comparison, together with the contacts below, so Never Sync edits
    /// can recompute the preview without fetching from either organization again. An empty list
    /// means there is no cached comparison.
    /// </summary>
    private IReadOnlyList<DirectoryUser> _lastSourceUsers = Array.Empty<DirectoryUser>();

    private IReadOnlyList<SharedContact> _lastDestinationContacts = Array.Empty<SharedContact>();

    public ObservableCollection<string> Directions { get; } = new();

    /// <summary>
    /// These exact strings are matched in ApplyFilter, ToggleActionFilter's callers and the
    /// Is...FilterActive properties, so a rename must change every place together.
    /// </summary>
    public ObservableCollection<string> ActionFilters { get; } = new()
    {
        "All results",
        "Creates only",
        "Updates only",
        "Deleted only",
        "No Change only",
        "Excluded only"
    };

    /// <summary>
    /// The visible subset of _allPreviewItems after filtering and sorting. ApplyFilter clears and
    /// refills it; nothing edits it row by row.
    /// </summary>
    public ObservableCollection<SyncPreviewItem> PreviewItems { get; } = new();

    /// <summary>
    /// Set by ApplyApplicationSettings as "source → destination"; its change handler only raises
    /// DestinationOrganization.
    /// </summary>
    [ObservableProperty]
    private string _selectedDirection = string.Empty;

    [ObservableProperty]
    private bool _selectedOnly;

    [ObservableProperty]
    private string _selectedActionFilter = "All results";

    [ObservableProperty]
    private string _statusText = "Choose a direction and run a comparison.";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isApplyingChanges;

    [ObservableProperty]
    private string _syncCurrentEmail = string.Empty;

    [ObservableProperty]
    private int _syncCompletedChanges;

    [ObservableProperty]
    private int _syncTotalChanges;

    [ObservableProperty]
    private double _syncProgressPercentage;

    /// <summary>
    /// Empty while the total is zero, so the counter disappears between runs. For example, 3 done
    /// of 1200 reads "3 of 1,200 changes" under a culture that groups with commas.
    /// </summary>
    public string SyncProgressCountText =>
        SyncTotalChanges > 0
            ? $"{SyncCompletedChanges:N0} of {SyncTotalChanges:N0} changes"
            : string.Empty;

    [ObservableProperty]
    private SyncPreviewItem? _selectedPreviewItem;

    [ObservableProperty]
    private bool _showNoChangeResults = true;

    [ObservableProperty]
    private string _exportFolder = string.Empty;

    /// <summary>
    /// The rows are shown by name, or grouped by action (creates, updates, deletions, no change,
    /// excluded) and by name within each action; the Sort button switches between the two.
    /// </summary>
    private bool _sortByAction;

    /// <summary>
    /// A computed property with no backing observable field, so ToggleSort raises it by hand.
    /// </summary>
    public string SortModeText => _sortByAction ? "Sort: Action" : "Sort: Name";

    [RelayCommand]
    private void ToggleSort()
    {
        _sortByAction = !_sortByAction;
        OnPropertyChanged(nameof(SortModeText));
        // Reapplies the sort right away; without this the list keeps its old order until a search
        // or filter change rebuilds it.
        ApplyFilter();
    }

    public CompareViewModel()
    {
        // Each context change rebuilds or keeps the organization list from the new snapshot.
        _organizationContext.ContextChanged += (_, eventArgs) =>
            ApplyOrganizationContext(eventArgs.Snapshot);
        // Started without awaiting because a constructor cannot await; the pickers fill when the
        // snapshot is available.
        _ = RefreshOrganizationSelectionsAsync();
    }

    protected override bool UsesPageScope => true;

    /// <summary>
    /// The delegates read the view generation, the direction revision and the selected source Id,
    /// so the operation can compare those values later with the ones it started with.
    /// </summary>
    private protected override OrganizationViewOperation BeginOrganizationViewOperation()
    {
        return new OrganizationViewOperation(
            () => OrganizationViewGeneration,
            () => _directionRevision,
            () => SelectedSourceOrganization?.Id,
            () => SelectedSourceOrganization?.Id);
    }

    /// <summary>
    /// Adds clearing IsBusy to the base reset. Both organization change handlers call this, so a
    /// command still running for the old pair does not keep the page locked.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }

    /// <summary>
    /// Counts run over all rows, not the filtered view, so they stay put while search or action
    /// filters change; each read scans the whole list.
    /// </summary>
    public int CreateCount =>
        _allPreviewItems.Count(item => item.Action == SyncAction.Create);

    public int UpdateCount =>
        _allPreviewItems.Count(item => item.Action == SyncAction.Update);

    public int DeletedCount =>
        _allPreviewItems.Count(item => item.Action == SyncAction.Deleted);

    public int NoChangeCount =>
        _allPreviewItems.Count(item => item.Action == SyncAction.NoChange);

    public int ExcludedCount =>
        _allPreviewItems.Count(item => item.Action == SyncAction.Excluded);

    public int SelectedCount =>
        _allPreviewItems.Count(item => item.IsSelected);

    public bool HasCheckedResults =>
        SelectedCount > 0;

    /// <summary>
    /// False when nothing is checked; otherwise true only if every checked row is Excluded. This
    /// switches the Never Sync button between adding and removing.
    /// </summary>
    public bool AllCheckedAreExcluded
    {
        get
        {
            var checkedItems = _allPreviewItems
                .Where(item => item.IsSelected)
                .ToList();

            return checkedItems.Count > 0 &&
                   checkedItems.All(item =>
                       item.Action == SyncAction.Excluded);
        }
    }

    /// <summary>
    /// A checked NoChange or Excluded row never enables apply: at least one checked Create, Update
    /// or Deleted row is needed, and the page must not be busy.
    /// </summary>
    public bool CanApplySelectedChanges =>
        !IsBusy &&
        _allPreviewItems.Any(item =>
            item.IsSelected &&
            item.Action is SyncAction.Create or
            SyncAction.Update or
            SyncAction.Deleted);

    /// <summary>
    /// Fallback text for prompts shown before a destination is chosen.
    /// </summary>
    public string DestinationOrganization =>
        SelectedDestinationOrganization?.DisplayName ?? "destination organization";

    public string NeverSyncButtonText =>
        AllCheckedAreExcluded
            ? "Remove checked from Never Sync"
            : "Add checked to Never Sync";

    public bool IsCreatesFilterActive =>
        SelectedActionFilter == "Creates only";

    public bool IsUpdatesFilterActive =>
        SelectedActionFilter == "Updates only";

    public bool IsExcludedFilterActive =>
        SelectedActionFilter == "Excluded only";

    public bool IsDeletedFilterActive =>
        SelectedActionFilter == "Deleted only";

    public bool IsNoChangeFilterActive =>
        SelectedActionFilter == "No Change only";

    /// <summary>
    /// The default names become SelectedDirection only when both are non-blank, trimmed; for
    /// example " A " and "B" give "A → B".
    /// </summary>
    public void ApplyApplicationSettings(
        string defaultSourceName,
        string defaultDestinationName,
        bool showNoChangeResults,
        string exportFolder)
    {
        if (!string.IsNullOrWhiteSpace(defaultSourceName) &&
            !string.IsNullOrWhiteSpace(defaultDestinationName))
        {
            SelectedDirection =
                defaultSourceName.Trim() +
                " → " +
                defaultDestinationName.Trim();
        }

        ShowNoChangeResults = showNoChangeResults;
        ExportFolder = exportFolder ?? string.Empty;
        // ShowNoChangeResults has no change handler here, so the list is rebuilt at the end to
        // reapply it.
        ApplyFilter();
    }

    public void ClearComparison()
    {
        // Rows are unsubscribed before being dropped so old rows cannot raise counts or refilter
        // after a new comparison replaces them.
        foreach (var item in _allPreviewItems)
        {
            item.PropertyChanged -= OnPreviewItemPropertyChanged;
        }

        _allPreviewItems.Clear();
        PreviewItems.Clear();
        _lastSourceUsers = Array.Empty<DirectoryUser>();
        _lastDestinationContacts = Array.Empty<SharedContact>();
        // Setting the search, filter and selected-only values each triggers ApplyFilter through
        // their handlers; the lists are already empty, so those rebuilds cost little.
        SearchText = string.Empty;
        SelectedActionFilter = "All results";
        SelectedOnly = false;
        SelectedPreviewItem = null;
        StatusText = "Choose a direction and run a comparison.";
        // The count properties are computed, so they have to be raised after the rows are cleared.
        NotifyCounts();
    }

    /// <summary>
    /// Uses the cached snapshot when it already lists organizations and refreshes only when that
    /// list is empty. If the selection changes during the refresh, the stale exception ends the
    /// method quietly.
    /// </summary>
    public async Task RefreshOrganizationSelectionsAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            var context = _organizationContext.Current;
            if (context.DirectorySyncOrganizations.Count == 0)
            {
                context = await operation.Await(
                    _organizationContext.RefreshAsync());
            }

            ApplyOrganizationContext(context);
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    private void ApplyOrganizationContext(
        OrganizationContextSnapshot context)
    {
        // Ids are captured first so the same organizations can be chosen again by Id from the
        // rebuilt list.
        var currentSourceId = SelectedSourceOrganization?.Id;
        var currentDestinationId = SelectedDestinationOrganization?.Id;

        // When both sides are chosen and the new list equals the current one element by element,
        // compared by the JSON form of each profile, the list is left alone. This avoids selection
        // changes that would clear the comparison. If either side is unset, the list is always
        // rebuilt so defaults can apply.
        if (SelectedSourceOrganization is not null &&
            SelectedDestinationOrganization is not null &&
            AvailableOrganizations.Count ==
                context.DirectorySyncOrganizations.Count &&
                AvailableOrganizations
                    .Zip(
                        context.DirectorySyncOrganizations,
                        (left, right) => new { left, right })
                    .All(pair =>
                        JsonSerializer.Serialize(pair.left) ==
                        JsonSerializer.Serialize(pair.right)))
        {
            UpdateSelectedDirectionDisplay();
            return;
        }

        AvailableOrganizations.Clear();
        foreach (var organization in context.DirectorySyncOrganizations)
        {
            AvailableOrganizations.Add(organization);
        }

        // The context's defaults are used only when the previously chosen organization is missing
        // from the new list.
        var fallbackSource = AvailableOrganizations.FirstOrDefault(item =>
            item.Id == context.DefaultSourceOrganization?.Id);

        var fallbackDestination = AvailableOrganizations.FirstOrDefault(item =>
            item.Id == context.DefaultDestinationOrganization?.Id);

        // Order of choice: previous source, context default, then the first organization. An empty
        // list leaves the source null.
        SelectedSourceOrganization =
            AvailableOrganizations
                .FirstOrDefault(item => item.Id == currentSourceId) ??
            fallbackSource ??
            AvailableOrganizations.FirstOrDefault();

        // The destination falls back to the first organization that is not the source. For
        // example, with [A, B] and no previous choice or default, the source is A and the
        // destination B; with a single organization the destination ends null.
        SelectedDestinationOrganization =
            AvailableOrganizations
                .FirstOrDefault(item =>
                    item.Id == currentDestinationId) ??
            fallbackDestination ??
            AvailableOrganizations.FirstOrDefault(item =>
                SelectedSourceOrganization is null ||
                item.Id != SelectedSourceOrganization.Id);

        UpdateSelectedDirectionDisplay();
    }

    /// <summary>
    /// Any source change makes running operations stale, drops the comparison, and reloads the
    /// calendar setting for the new pair.
    /// </summary>
    partial void OnSelectedSourceOrganizationChanged(
        OrganizationProfile? value)
    {
        _directionRevision++;
        ResetOrganizationBusyState();

        // When the new source equals the destination, the destination moves to the first other
        // organization. That assignment runs the destination handler too, which bumps the revision
        // and clears again.
        if (value is not null &&
            SelectedDestinationOrganization?.Id == value.Id)
        {
            SelectedDestinationOrganization =
                AvailableOrganizations
                    .FirstOrDefault(item => item.Id != value.Id);
        }

        ClearCurrentComparison();
        UpdateSelectedDirectionDisplay();
        // Not awaited. The refresh opens its own operation after the revision bump, so it counts
        // as current for the new pair.
        _ = RefreshCalendarSettingAsync();
    }

    partial void OnSelectedDestinationOrganizationChanged(
        OrganizationProfile? value)
    {
        _directionRevision++;
        ResetOrganizationBusyState();

        if (value is not null &&
            SelectedSourceOrganization?.Id == value.Id)
        {
            SelectedSourceOrganization =
                AvailableOrganizations
                    .FirstOrDefault(item => item.Id != value.Id);
        }

        ClearCurrentComparison();
        UpdateSelectedDirectionDisplay();
        // DestinationOrganization is computed from the destination profile, so it is raised by
        // hand.
        OnPropertyChanged(nameof(DestinationOrganization));
        _ = RefreshCalendarSettingAsync();
    }

    partial void OnSelectedDirectionChanged(string value)
    {
        // Raises the computed destination text whenever the direction string changes.
        OnPropertyChanged(nameof(DestinationOrganization));
    }

    /// <summary>
    /// Raises each Is...FilterActive flag so the filter toggle buttons show the new state, then
    /// rebuilds the visible list.
    /// </summary>
    partial void OnSelectedActionFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsCreatesFilterActive));
        OnPropertyChanged(nameof(IsUpdatesFilterActive));
        OnPropertyChanged(nameof(IsDeletedFilterActive));
        OnPropertyChanged(nameof(IsExcludedFilterActive));
        OnPropertyChanged(nameof(IsNoChangeFilterActive));
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedOnlyChanged(bool value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// CanApplySelectedChanges reads IsBusy, so it is raised on every busy change.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanApplySelectedChanges));
    }

    partial void OnSyncCompletedChangesChanged(int value)
    {
        OnPropertyChanged(nameof(SyncProgressCountText));
    }

    partial void OnSyncTotalChangesChanged(int value)
    {
        OnPropertyChanged(nameof(SyncProgressCountText));
    }

    private void UpdateSelectedDirectionDisplay()
    {
        // For example, source "A" and destination "B" show "A ↔ B".
        SelectedDirectionDisplay =
            SelectedSourceOrganization is null ||
            SelectedDestinationOrganization is null
                ? "Select source and destination"
                : SelectedSourceOrganization.DisplayName +
                  " ↔ " +
                  SelectedDestinationOrganization.DisplayName;
    }

    /// <summary>
    /// The status is overwritten after ClearComparison because that method sets its own default
    /// text.
    /// </summary>
    private void ClearCurrentComparison()
    {
        ClearComparison();
        StatusText = "Select organizations and run Compare.";
    }

    /// <summary>
    /// Tests every directory sync organization in a freshly refreshed snapshot and shows a single
    /// dialog. Any problem shows only the problem list; the success list appears only when nothing
    /// failed.
    /// </summary>
    [RelayCommand]
    private async Task ValidateConfiguration()
    {
        // The outer try swallows StaleOrganizationViewException, so a validation overtaken by an
        // organization change ends without a dialog.
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        // Returns quietly while another command holds the page.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;

            var problems = new List<string>();
            var successes = new List<string>();

            var context = await orgScope.Await(_organizationContext.RefreshAsync());

            // Each organization is tested on its own. An exception is recorded as that
            // organization's problem and the loop moves on; a stale exception passes the filter
            // and ends the whole command.
            foreach (var organization in context.DirectorySyncOrganizations)
            {
                try
                {
                    var connector =
                        await orgScope.Await(_connectorManager.CreateConnectorAsync(organization));

                    var result = await orgScope.Await(connector.TestConnectionAsync());

                    if (result.State == ConnectionState.Connected)
                    {
                        successes.Add(
                            organization.DisplayName +
                            " " +
                            organization.ConnectorDisplayName +
                            " connection");
                    }
                    else
                    {
                        problems.Add(
                            organization.DisplayName +
                            " connection: " +
                            result.Message);
                    }
                }
                catch (Exception exception)
                when (exception is not StaleOrganizationViewException)
                {
                    problems.Add(
                        organization.DisplayName +
                        " connection: " +
                        exception.Message);
                }
            }

            // An empty list produces no successes, so it is reported as a problem instead of an
            // empty "valid" dialog.
            if (context.DirectorySyncOrganizations.Count == 0)
            {
                problems.Add("No enabled organizations are configured.");
            }

            if (problems.Count > 0)
            {
                await orgScope.Await(DialogService.ShowAsync(
                    "Configuration Issues",
                    string.Join(
                        Environment.NewLine,
                        problems.Select(problem => "• " + problem))));
                return;
            }

            await orgScope.Await(DialogService.ShowAsync(
                "Configuration Valid",
                string.Join(
                    Environment.NewLine,
                    successes.Select(success => "✓ " + success)) +
                Environment.NewLine +
                Environment.NewLine +
                "The application is ready to compare directories."));
        }
        catch (Exception exception)
        when (exception is not StaleOrganizationViewException)
        {
            await orgScope.Await(DialogService.ShowAsync(
                "Validation Failed",
                exception.Message));
        }
        finally
        {
            // IsBusy is cleared only by a current operation; after an organization change the base
            // reset has already cleared it, and a newer command may own it by then.
            if (orgScope.IsCurrent) { IsBusy = false; }
        }
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Loads source users and destination shared contacts, runs the compare service, stores the
    /// rows, then loads stored calendar states. A live calendar permission check keeps running in
    /// the background after the summary is shown.
    /// </summary>
    [RelayCommand]
    private async Task CompareDirectories()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Loading configuration...";
            BeginOperationProgress("Loading comparison configuration...", 0, "");

            // The selections are copied to locals so every later step uses the pair that was
            // validated here.
            var sourceOrganization = SelectedSourceOrganization;
            var destinationOrganization = SelectedDestinationOrganization;

            // These early returns are inside the try, so the finally still ends progress and
            // clears IsBusy.
            if (sourceOrganization is null ||
                destinationOrganization is null)
            {
                StatusText =
                    "Choose both a source and destination organization.";
                return;
            }

            if (sourceOrganization.Id == destinationOrganization.Id)
            {
                StatusText =
                    "Source and destination must be different organizations.";
                return;
            }

            // The policy also looks at the active organization; a non-null string is the reason
            // the pair is refused, shown as the status.
            var pairingProblem = DirectorySyncPairPolicy.Validate(
                _organizationContext.Current.ActiveOrganization,
                sourceOrganization,
                destinationOrganization);

            if (pairingProblem is not null)
            {
                StatusText = pairingProblem;
                return;
            }

            var source =
                await orgScope.Await(_connectorManager.CreateConnectorAsync(sourceOrganization));

            var destination =
                await orgScope.Await(_connectorManager.CreateConnectorAsync(destinationOrganization));

            OperationProgressMessage = "Loading users for " + sourceOrganization.DisplayName + "...";
            OperationProgressItem = "Requesting directory users";
            var users = await orgScope.Await(source.GetUsersAsync());
            OperationProgressMessage = $"Loaded {users.Count:N0} users from {sourceOrganization.DisplayName}.";
            OperationProgressItem = $"{users.Count:N0} users loaded";

            StatusText = "Loading destination shared contacts...";
            OperationProgressMessage = "Loading shared contacts for " + destinationOrganization.DisplayName + "...";
            OperationProgressItem = "Requesting shared contacts";
            var contacts = await orgScope.Await(destination.GetSharedContactsAsync());
            OperationProgressMessage = $"Loaded {contacts.Count:N0} shared contacts from {destinationOrganization.DisplayName}.";
            OperationProgressItem = $"{contacts.Count:N0} shared contacts loaded";

            // Cached for RefreshComparisonFromCacheAsync, so Never Sync edits can recompute
            // without reloading.
            _lastSourceUsers = users;
            _lastDestinationContacts = contacts;

            // Progress<T> posts each report to the synchronization context captured when it is
            // built, here the caller's. The label shows a window ending at Completed: 40 of 100
            // reads "Records 21-40 of 100", 5 reads "Records 1-5", and a total of zero or less
            // shows no label.
            var progress = new Progress<DirectoryCompareProgress>(
                this.GuardOrganizationCallback<DirectoryCompareProgress>(update =>
                {
                    OperationProgressMessage = update.Message;
                    ReportOperationProgress(
                        update.Completed,
                        update.Total,
                        update.Total <= 0
                            ? string.Empty
                            : $"Records {Math.Max(1, update.Completed - 19):N0}-{update.Completed:N0} of {update.Total:N0}");
                }));

            var preview = await orgScope.Await(_compareService.CompareAsync(users, contacts, sourceOrganization.DisplayName, progress));
            SetPreviewItems(preview);

            // Awaited so rows carry their stored calendar status before the summary; the live
            // check on the next line is not awaited and updates rows as its batches finish.
            await orgScope.Await(LoadCalendarStatesAsync());
            // Fire and forget; it opens its own operation and stops once the pair changes.
            _ = RefreshActualCalendarPermissionsAsync(sourceOrganization, destinationOrganization, source);

            StatusText =
                $"{CreateCount:N0} creates, {UpdateCount:N0} updates, " +
                $"{DeletedCount:N0} deleted, {ExcludedCount:N0} excluded, " +
                $"and {NoChangeCount:N0} unchanged.";
        }
        catch (Exception exception)
        when (exception is not StaleOrganizationViewException)
        {
            // Stale exceptions skip this handler, so a superseded comparison shows no failure
            // dialog.
            StatusText = "Comparison failed.";

            await orgScope.Await(DialogService.ShowAsync(
                "Comparison Failed",
                exception.Message));
        }
        finally
        {
            // Only a current operation ends progress and clears IsBusy; a newer command may own
            // both by now.
            if (orgScope.IsCurrent)
            {
                EndOperationProgress();
                IsBusy = false;
            }
        }
        } catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private void FilterCreates()
    {
        ToggleActionFilter("Creates only");
    }

    [RelayCommand]
    private void FilterUpdates()
    {
        ToggleActionFilter("Updates only");
    }

    [RelayCommand]
    private void FilterDeleted()
    {
        ToggleActionFilter("Deleted only");
    }

    [RelayCommand]
    private void FilterExcluded()
    {
        ToggleActionFilter("Excluded only");
    }

    [RelayCommand]
    private void FilterNoChange()
    {
        ToggleActionFilter("No Change only");
    }

    /// <summary>
    /// Pressing the active filter again returns to all results; for example "Creates only" while
    /// "Creates only" is set gives "All results", while any other filter switches to "Creates
    /// only".
    /// </summary>
    private void ToggleActionFilter(string filter)
    {
        SelectedActionFilter =
            SelectedActionFilter == filter
                ? "All results"
                : filter;
    }

    /// <summary>
    /// If every checked row is Excluded, removes their emails from the Never Sync list; otherwise
    /// adds the checked non-excluded emails with a reason the user enters. Either path saves the
    /// whole list and then recomputes the preview from the cached data.
    /// </summary>
    [RelayCommand]
    private async Task UpdateCheckedNeverSync()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        var selected = _allPreviewItems
            .Where(item => item.IsSelected)
            .ToList();

        if (selected.Count == 0)
        {
            await orgScope.Await(DialogService.ShowAsync(
                "Nothing Selected",
                "Check one or more comparison results first."));
            return;
        }

        // Tracks whether the progress overlay is open, so the finally closes it only when a path
        // left it open. Each path closes it before showing a dialog and resets the flag.
        var progressStarted = false;
        try
        {
            BeginOperationProgress("Loading current Never Sync list...", 0, $"{selected.Count:N0} selected");
            progressStarted = true;

            // The loaded list is copied; the edited copy is what gets saved back in full.
            var existingNeverSyncEntries = await orgScope.Await(_neverSyncService.LoadAsync(CancellationToken.None, false));
            var entries = existingNeverSyncEntries.ToList();

            if (selected.All(item =>
                item.Action == SyncAction.Excluded))
            {
                EndOperationProgress();
                progressStarted = false;

                if (!await orgScope.Await(DialogService.ConfirmAsync(
                    "Remove from Never Sync?",
                    $"Are you sure you want to remove {selected.Count:N0} selected address(es) " +
                    "from the Never Sync list?",
                    "Remove")))
                {
                    return;
                }

                BeginOperationProgress($"Removing {selected.Count:N0} selected address(es) from Never Sync...", selected.Count, "Saving exclusions");
                progressStarted = true;
                // Compared without case, so entries differing from the row only in letter case are
                // still removed.
                var selectedEmails = selected
                    .Select(item => item.Email)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var beforeCount = entries.Count;
                entries.RemoveAll(entry => selectedEmails.Contains(entry.Email));
                // Counts what was actually removed, which can differ from the number checked. For
                // example, 3 checked rows matching 2 entries give 2, and two entries with the same
                // email in different case are both removed.
                var removed = beforeCount - entries.Count;

                OperationProgressMessage = "Saving Never Sync changes to Directory Sync organizations...";
                OperationProgressItem = $"{removed:N0} removal(s)";
                await orgScope.Await(_neverSyncService.SaveAsync(entries, CancellationToken.None));

                OperationProgressMessage = "Refreshing comparison with the updated Never Sync list...";
                OperationProgressItem = "Recalculating visible results";
                await orgScope.Await(RefreshComparisonFromCacheAsync());

                EndOperationProgress();
                progressStarted = false;
                await orgScope.Await(DialogService.ShowAsync(
                    "Never Sync Updated",
                    $"Removed {removed:N0} address(es) from Never Sync."));

                return;
            }

            // With a mixed selection, excluded rows are skipped; for example 5 checked with 2
            // excluded leaves 3 to add.
            var itemsToAdd = selected
                .Where(item =>
                    item.Action != SyncAction.Excluded)
                .ToList();

            if (itemsToAdd.Count == 0)
            {
                EndOperationProgress();
                progressStarted = false;
                await orgScope.Await(DialogService.ShowAsync(
                    "No Changes",
                    "Every checked address is already excluded."));
                return;
            }

            // The overlay is closed before the reason prompt and the confirmation, and reopened
            // only after the user confirms.
            EndOperationProgress();
            progressStarted = false;

            var reason = await orgScope.Await(
                DialogService.PromptForNeverSyncReasonAsync(itemsToAdd.Count));

            // Null means the prompt was cancelled; an empty reason continues and is stored as an
            // empty string.
            if (reason is null)
            {
                return;
            }

            if (!await orgScope.Await(DialogService.ConfirmAsync(
                "Add to Never Sync?",
                $"Are you sure you want to exclude {itemsToAdd.Count:N0} selected address(es) " +
                "from synchronization?",
                "Add")))
            {
                return;
            }

            BeginOperationProgress($"Adding {itemsToAdd.Count:N0} selected address(es) to Never Sync...", itemsToAdd.Count, "Preparing exclusions");
            progressStarted = true;
            // The set grows as entries are added, so two rows with the same email add a single
            // entry.
            var existingEmails =
                entries
                    .Select(entry => entry.Email)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var added = 0;

            foreach (var item in itemsToAdd)
            {
                // Blank or already listed emails are skipped and not reported, so the bar can stop
                // short; for example 4 rows with one duplicate end at 3 of 4.
                if (string.IsNullOrWhiteSpace(item.Email) ||
                    existingEmails.Contains(item.Email))
                {
                    continue;
                }

                entries.Add(new NeverSyncEntry
                {
                    Email = item.Email,
                    Reason = reason.Trim(),
                    AddedAt = DateTimeOffset.Now
                });

                existingEmails.Add(item.Email);
                added++;

                ReportOperationProgress(added, itemsToAdd.Count, item.Email);
            }

            OperationProgressMessage = "Saving Never Sync changes to Directory Sync organizations...";
            OperationProgressItem = $"{added:N0} new exclusion(s)";
            await orgScope.Await(
                _neverSyncService.SaveAsync(entries, CancellationToken.None));

            OperationProgressMessage = "Refreshing comparison with the updated Never Sync list...";
            OperationProgressItem = "Recalculating visible results";
            await orgScope.Await(RefreshComparisonFromCacheAsync());

            EndOperationProgress();
            progressStarted = false;
            await orgScope.Await(DialogService.ShowAsync(
                "Never Sync Updated",
                $"Added {added:N0} address(es) to Never Sync."));
        }
        finally
        {
            if (orgScope.IsCurrent && progressStarted)
            {
                EndOperationProgress();
            }
        }
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Recomputes the rows from the cached users and contacts without calling either organization,
    /// passing no progress reporter. With no cached users, the comparison is cleared instead.
    /// </summary>
    private async Task RefreshComparisonFromCacheAsync()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        if (_lastSourceUsers.Count == 0)
        {
            ClearComparison();
            return;
        }

        var preview =
            await orgScope.Await(_compareService.CompareAsync(
                _lastSourceUsers,
                _lastDestinationContacts,
                SelectedSourceOrganization?.DisplayName
                    ?? string.Empty,
                null));

        SetPreviewItems(preview);

        StatusText =
            $"{CreateCount:N0} creates, {UpdateCount:N0} updates, " +
            $"{ExcludedCount:N0} excluded, and {NoChangeCount:N0} unchanged.";
        } catch (StaleOrganizationViewException) { }
    }

    private void SetPreviewItems(
        IReadOnlyList<SyncPreviewItem> preview)
    {
        foreach (var item in _allPreviewItems)
        {
            item.PropertyChanged -=
                OnPreviewItemPropertyChanged;
        }

        _allPreviewItems.Clear();
        _allPreviewItems.AddRange(preview);

        foreach (var item in _allPreviewItems)
        {
            // A row offers calendar free/busy only when the pair setting is on, the source
            // supports it, and the row is a Create or Update; such rows that are already checked
            // get it turned on.
            item.CanEnableCalendarFreeBusy =
                CalendarFreeBusyEnabled &&
                CanUseCalendarFreeBusy &&
                item.Action is SyncAction.Create or SyncAction.Update;
            item.EnableCalendarFreeBusy =
                item.CanEnableCalendarFreeBusy && item.IsSelected;
            // The new rows are subscribed so check changes update counts and the selected-only
            // view.
            item.PropertyChanged +=
                OnPreviewItemPropertyChanged;
        }

        // Cleared because the previously selected row is not part of the new set.
        SelectedPreviewItem = null;
        ApplyFilter();
        NotifyCounts();
    }

    /// <summary>
    /// Only IsSelected changes matter. With selected-only on, an unchecked row has to leave the
    /// view at once, so the list is rebuilt.
    /// </summary>
    private void OnPreviewItemPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SyncPreviewItem.IsSelected))
        {
            NotifyCounts();

            if (SelectedOnly)
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Refreshes the context, checks the runtime gate, the pair and both connections, then asks for
    /// confirmation. It writes creates and updates, deletes stale contacts one by one, grants
    /// calendar access, and shows a summary. Last it records history and the audit entry and runs
    /// the comparison again.
    /// </summary>
    [RelayCommand]
    private async Task ApplySelectedChanges()
    {
        // Only actionable rows; checked NoChange or Excluded rows are ignored here.
        var selected = _allPreviewItems
            .Where(item => item.IsSelected &&
                           item.Action is SyncAction.Create or SyncAction.Update or SyncAction.Deleted)
            .ToList();

        if (selected.Count == 0)
        {
            await DialogService.ShowAsync("Nothing Selected",
                "Select one or more Create, Update, or Deleted changes first.");
            return;
        }

        try
        {
            IsBusy = true;
            IsApplyingChanges = true;
            SyncCompletedChanges = 0;
            SyncTotalChanges = selected.Count;
            SyncProgressPercentage = 0;
            // The first email is shown before any progress arrives.
            SyncCurrentEmail = selected.FirstOrDefault()?.SourceUser.Email ?? string.Empty;
            var syncStartedAt = DateTimeOffset.Now;

            var sourceOrganization = SelectedSourceOrganization;
            var destinationOrganization = SelectedDestinationOrganization;

            // The context is refreshed before the runtime gate checks Directory Sync access; a
            // non-null message aborts with a dialog and the finally resets the page.
            var runtimeContext = await _organizationContext.RefreshAsync();
            if (WorkspaceAdminTools.Services.Authorization.DirectorySyncRuntimeGate.Validate() is { } runtimeError)
            {
                await DialogService.ShowAsync("Directory Sync Access Changed", runtimeError);
                return;
            }

            if (sourceOrganization is null || destinationOrganization is null)
            {
                await DialogService.ShowAsync("Validation Failed",
                    "Choose both a source and destination organization.");
                return;
            }

            if (sourceOrganization.Id == destinationOrganization.Id)
            {
                await DialogService.ShowAsync("Validation Failed",
                    "Source and destination must be different organizations.");
                return;
            }

            var pairProblem = DirectorySyncPairPolicy.Validate(
                _organizationContext.Current.ActiveOrganization,
                sourceOrganization, destinationOrganization);

            if (pairProblem is not null)
            {
                await DialogService.ShowAsync("Validation Failed", pairProblem);
                return;
            }

            var source = await _connectorManager.CreateConnectorAsync(sourceOrganization);
            var destination = await _connectorManager.CreateConnectorAsync(destinationOrganization);

            // Both connections are tested before the confirmation, so a broken side is reported
            // before anything is written.
            var sourceConnection = await source.TestConnectionAsync();
            if (sourceConnection.State != ConnectionState.Connected)
            {
                await DialogService.ShowAsync("Validation Failed",
                    $"{sourceOrganization.DisplayName} connection failed: {sourceConnection.Message}");
                return;
            }

            var destinationConnection = await destination.TestConnectionAsync();
            if (destinationConnection.State != ConnectionState.Connected)
            {
                await DialogService.ShowAsync("Validation Failed",
                    $"{destinationOrganization.DisplayName} connection failed: {destinationConnection.Message}");
                return;
            }

            var createCount = selected.Count(item => item.Action == SyncAction.Create);
            var updateCount = selected.Count(item => item.Action == SyncAction.Update);
            var deleteCount = selected.Count(item => item.Action == SyncAction.Deleted);

            var confirmation = await DialogService.ConfirmApplyChangesAsync(
                destinationOrganization.DisplayName,
                createCount,
                updateCount,
                deleteCount);

            // Null means the user cancelled the confirmation.
            if (confirmation is null)
            {
                return;
            }

            // Any calendar mode other than None turns the option on for every selected Create and
            // Update row, replacing the per-row choice; Deleted rows never get it.
            var enableCalendarFreeBusy = confirmation.CalendarMode != WorkspaceAdminTools.Views.Dialogs.CalendarSyncMode.None;

            foreach (var item in selected)
            {
                item.EnableCalendarFreeBusy =
                    enableCalendarFreeBusy && item.Action != SyncAction.Deleted;
            }

            // Only creates and updates become write requests; deletions are handled row by row
            // after the writes.
            var requests = new List<SharedContactWriteRequest>();

            foreach (var item in selected.Where(item =>
                item.Action is SyncAction.Create or SyncAction.Update))
            {
                // The contact takes the source organization's display name as Company and an empty
                // Phone.
                requests.Add(new SharedContactWriteRequest
                {
                    Operation = item.Action == SyncAction.Create
                        ? SharedContactOperation.Create
                        : SharedContactOperation.Update,
                    Contact = new SharedContact
                    {
                        Email = item.SourceUser.Email,
                        DisplayName = item.SourceUser.DisplayName,
                        FirstName = item.SourceUser.FirstName,
                        LastName = item.SourceUser.LastName,
                            Company = sourceOrganization.DisplayName,
                            Department = item.SourceUser.Department,
                            Title = item.SourceUser.Title,
                            Phone = string.Empty
                    }
                });
            }

            var progress = new Progress<SharedContactSyncProgress>(update =>
            {
                SyncCurrentEmail = update.Email;
                SyncCompletedChanges = update.Completed;
                SyncTotalChanges = update.Total;
                SyncProgressPercentage = update.Percentage;
            });

            // With no creates or updates, an empty result stands in, so the deletion loop and
            // summary still have counts, Errors and Changes to write into.
            var result = requests.Count == 0
                ? new SharedContactWriteResult()
                : await destination.ApplySharedContactChangesAsync(requests, progress);

            // Deletions run one at a time. A failure adds an error and an unverified change
            // record, and the loop continues.
            var deleted = 0;
            foreach (var item in selected.Where(item => item.Action == SyncAction.Deleted))
            {
                try
                {
                    // A row without the stored contact cannot be deleted; it adds an error but no
                    // change record.
                    if (item.ExistingContact is null)
                    {
                        result.Errors.Add(
                            $"{item.Email}: stale shared-contact record was unavailable.");
                        continue;
                    }

                    await destination.DeleteSharedContactAsync(item.ExistingContact);
                    deleted++;
                    // Successful deletes count toward Verified together with the written contacts.
                    result.Verified++;

                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = item.Email,
                        DisplayName = item.Name,
                        Action = "Deleted",
                        ChangedFields = "Source user no longer exists",
                        PreviousValues =
                            $"DisplayName={item.CurrentDisplayName}; " +
                            $"Department={item.CurrentDepartment}; " +
                            $"Title={item.CurrentTitle}",
                        NewValues = string.Empty,
                        Verified = true,
                        Error = string.Empty
                    });
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"{item.Email}: delete failed: {ex.Message}");
                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = item.Email,
                        DisplayName = item.Name,
                        Action = "Deleted",
                        ChangedFields = "Source user no longer exists",
                        PreviousValues =
                            $"DisplayName={item.CurrentDisplayName}; " +
                            $"Department={item.CurrentDepartment}; " +
                            $"Title={item.CurrentTitle}",
                        NewValues = string.Empty,
                        Verified = false,
                        Error = ex.Message
                    });
                }
            }

            // Runs after the deletions; only rows whose contact change was verified are granted
            // calendar access.
            var calendarResults = await ApplyCalendarFreeBusyAsync(
                sourceOrganization, destinationOrganization, source, selected, result);

            var message = $"Created and verified: {result.Created:N0}\n" +
                          $"Updated and verified: {result.Updated:N0}\n" +
                          $"Deleted and verified: {deleted:N0}\n" +
                          $"Already current: {result.Skipped:N0}\n" +
                          $"Total verified: {result.Verified:N0}\n" +
                          $"Failed verification: {result.Failed:N0}";

            if (enableCalendarFreeBusy)
            {
                // Reports calendar successes and failures, plus up to ten non-blank calendar
                // errors.
                message += $"\n\nCalendar Free/Busy enabled: {calendarResults.Count(item => item.IsSuccess):N0}" +
                           $"\nCalendar Free/Busy failed: {calendarResults.Count(item => item.Status == CalendarFreeBusyStatus.Failed):N0}";

                var calendarErrors = calendarResults.Where(item => item.Status == CalendarFreeBusyStatus.Failed).Select(item => item.Error).Where(error => !string.IsNullOrWhiteSpace(error)).Take(10).ToArray();
                if (calendarErrors.Length > 0)
                    message += "\n\nCalendar errors:\n" + string.Join("\n", calendarErrors);
            }

            // At most ten contact errors are listed in the dialog; the history entry keeps all of
            // them.
            if (result.Errors.Count > 0)
            {
                message += "\n\nErrors:\n" +
                           string.Join("\n", result.Errors.Take(10));
            }

            // The title shows errors when any contact failed verification or any calendar grant
            // failed.
            await DialogService.ShowAsync(
                result.Failed == 0 && calendarResults.All(item => item.Status != CalendarFreeBusyStatus.Failed)
                    ? "Synchronization Complete"
                    : "Synchronization Completed with Errors",
                message);

            var finishedAt = DateTimeOffset.Now;

            // Written after the summary dialog is dismissed, so the duration includes the time the
            // confirmation and summary dialogs were open. Errors joins contact errors and
            // non-blank calendar errors, one per line.
            var runId = await _historyService.AddRunAsync(new SyncRunRecord
            {
                StartedAt = syncStartedAt,
                FinishedAt = finishedAt,
                Direction = $"{sourceOrganization.DisplayName} → {destinationOrganization.DisplayName}",
                Result = result.Failed == 0 && calendarResults.All(item => item.Status != CalendarFreeBusyStatus.Failed)
                    ? "Success"
                    : "Completed with Errors",
                Created = result.Created,
                Updated = result.Updated,
                Skipped = result.Skipped,
                Verified = result.Verified,
                Failed = result.Failed,
                Errors = string.Join(
                    Environment.NewLine,
                    result.Errors.Concat(
                        calendarResults
                            .Where(item => item.Status == CalendarFreeBusyStatus.Failed)
                            .Select(item => item.Error)
                            .Where(error => !string.IsNullOrWhiteSpace(error)))),
                DurationMilliseconds =
                    (long)(finishedAt - syncStartedAt).TotalMilliseconds
            });

            // The change records are stored under the new run's Id.
            await _historyService.AddChangesAsync(runId, result.Changes);

            // An audit failure is logged and does not stop the comparison from running again.
            try
            {
                var calendarFailures = calendarResults.Count(item => item.Status == CalendarFreeBusyStatus.Failed);
                var administrativeSucceeded = result.Failed == 0 && calendarFailures == 0;
                var administrativeResult = new WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult(
                    administrativeSucceeded,
                    administrativeSucceeded ? 0 : 1,
                    $"Created={result.Created}; Updated={result.Updated}; Deleted={deleted}; " +
                    $"Skipped={result.Skipped}; Verified={result.Verified}; CalendarFailures={calendarFailures}",
                    administrativeSucceeded ? string.Empty : $"Failed changes={result.Failed}; Calendar failures={calendarFailures}",
                    "Directory Sync apply selected changes",
                    "DirectorySync");

                await new WorkspaceAdminTools.Services.History.AdministrativeHistoryService().RecordAsync(
                    "Directory Sync Apply Changes",
                    destinationOrganization,
                    "Shared Contacts",
                    $"Created={result.Created}; Updated={result.Updated}; Deleted={deleted}; Failed={result.Failed}",
                    administrativeResult);
            }
            catch (Exception auditEx)
            {
                WorkspaceAdminTools.Services.Logging.ApplicationLog.Error(
                    "Unable to record Directory Sync administrative audit.", auditEx);
            }

            // Runs the comparison again so the preview reflects the destination after the writes.
            // CompareDirectories returns at once while IsBusy is set, so it is cleared first.
            IsBusy = false;
            await CompareDirectories();
        }
        catch (Exception ex)
        {
            // Any other failure, such as a connector error, ends in this dialog; the finally still
            // resets the progress state.
            await DialogService.ShowAsync("Unable to Apply Changes", ex.Message);
        }
        finally
        {
            IsApplyingChanges = false;
            SyncCurrentEmail = string.Empty;
            SyncCompletedChanges = 0;
            SyncTotalChanges = 0;
            SyncProgressPercentage = 0;
            IsBusy = false;
            // Counts are raised again because the second comparison may have replaced the rows.
            NotifyCounts();
        }
    }

    /// <summary>
    /// Recomputes whether calendar free/busy is possible for the current pair, picks the matching
    /// message, and loads the stored on/off value without saving it back.
    /// </summary>
    private async Task RefreshCalendarSettingAsync()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;

        _loadingCalendarSetting = true;
        try
        {
            // Computed before any await, so the capability reflects the pair read at the start.
            CanUseCalendarFreeBusy =
                source is not null &&
                destination is not null &&
                source.Id != destination.Id &&
                _connectorManager.SupportsCalendarAcl(source);
            // For example, a GoogleApi source without ACL support is told to configure a delegated
            // Calendar service account; other unsupported connectors get the generic message.
            CalendarFreeBusyCapabilityMessage =
                source is null || destination is null
                    ? "Select a source and destination organization."
                    : CanUseCalendarFreeBusy
                        ? "Allow destination users to see Free/Busy availability. Event details remain private."
                        : source.ConnectorType ==
                          ConnectorType.GoogleApi
                            ? "Configure a domain-wide delegated Calendar service account for the source organization."
                            : "The source connector does not support Calendar ACL management.";

            // The && stops before the stored value is read whenever capability is false; source
            // and destination are non-null whenever capability is true, which the ! operators rely
            // on.
            CalendarFreeBusyEnabled =
                CanUseCalendarFreeBusy &&
                await orgScope.Await(_organizationService.IsCalendarFreeBusyEnabledAsync(source!.Id, destination!.Id));
        }
        finally
        {
            // Only a current operation clears the flag; a newer refresh for the next pair sets it
            // again itself.
            if (orgScope.IsCurrent) { _loadingCalendarSetting = false; }
        }
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Pushes the new value into each row's calendar flags, turning the option on only for checked
    /// rows. The value is saved only when it did not come from a load.
    /// </summary>
    partial void OnCalendarFreeBusyEnabledChanged(bool value)
    {
        foreach (var item in _allPreviewItems)
        {
            item.CanEnableCalendarFreeBusy =
                value &&
                CanUseCalendarFreeBusy;
            item.EnableCalendarFreeBusy =
                item.CanEnableCalendarFreeBusy && item.IsSelected;
        }

        if (!_loadingCalendarSetting)
        {
            _ = SaveCalendarSettingAsync(value);
        }
    }

    private async Task SaveCalendarSettingAsync(bool enabled)
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;

        if (source is null ||
            destination is null ||
            source.Id == destination.Id)
        {
            return;
        }

        // Stores the value combined with the capability, so a pair without support stays off in
        // storage.
        await orgScope.Await(_organizationService.SetCalendarFreeBusyEnabledAsync(
            source.Id,
            destination.Id,
            enabled && CanUseCalendarFreeBusy));
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Reads one stored state per row, one after another. Rows without a stored state keep their
    /// current status and error.
    /// </summary>
    private async Task LoadCalendarStatesAsync()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;

        if (source is null || destination is null)
        {
            return;
        }

        foreach (var item in _allPreviewItems)
        {
            var state =
                await orgScope.Await(_historyService.GetCalendarStateAsync(
                    source.Id,
                    item.Email,
                    destination.Id));

            if (state is not null)
            {
                item.CalendarFreeBusyStatus = state.Status;
                item.CalendarFreeBusyError = state.LastError;
            }
        }
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Queries live free/busy access for every non-excluded row in batches and writes Yes, No or
    /// Error into each row's permission display.
    /// </summary>
    private async Task RefreshActualCalendarPermissionsAsync(
        OrganizationProfile sourceOrganization,
        OrganizationProfile destinationOrganization,
        IOrganizationConnector sourceConnector)
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        try
        {
            // Without ACL support, excluded rows show N/A and all others Unavailable, and no call
            // is made.
            if (sourceConnector is not ICalendarSharingConnector calendarConnector ||
                !calendarConnector.SupportsCalendarAcl)
            {
                foreach (var item in _allPreviewItems)
                {
                    item.CalendarPermissionDisplay =
                        item.Action == SyncAction.Excluded
                            ? "N/A"
                            : "Unavailable";
                }
                return;
            }

            var targets = _allPreviewItems
                .Where(item =>
                    item.Action is not SyncAction.Excluded)
                .ToArray();

            foreach (var item in _allPreviewItems.Where(item => item.Action == SyncAction.Excluded))
            {
                item.CalendarPermissionDisplay = "N/A";
            }

            // Each batch finishes before the next one starts; for example 10 targets run as 4, 4
            // and 2.
            const int concurrency = 4;

            for (var offset = 0;
                 offset < targets.Length;
                 offset += concurrency)
            {
                // The calls start when the final ToArray runs the async lambdas, so at most four
                // run at once.
                var checks = targets
                    .Skip(offset)
                    .Take(concurrency)
                    .ToArray()
                    .Select(async item =>
                    {
                        // A failing row becomes a Failed result, so one failure does not fail the
                        // batch; a stale exception still escapes and ends the whole check.
                        try
                        {
                            var result =
                                await orgScope.Await(calendarConnector.GetFreeBusyAccessAsync(
                                    item.Email,
                                    destinationOrganization.Domain));

                            return (item, result);
                        }
                        catch (Exception exception)
                        when (exception is not StaleOrganizationViewException)
                        {
                            return (
                                item,
                                new CalendarFreeBusyResult
                                {
                                    Status = CalendarFreeBusyStatus.Failed,
                                    Error = exception.Message,
                                    Message = "Calendar permission verification failed."
                                });
                        }
                    })
                    .ToArray();

                var checkResults =
                    await orgScope.Await(Task.WhenAll(checks));

                foreach (var (item, result) in checkResults)
                {
                    // Enabled, already enabled and broader existing access all count as Yes; a
                    // status not listed falls back to the result's IsSuccess.
                    item.CalendarPermissionDisplay =
                        result.Status switch
                        {
                            CalendarFreeBusyStatus.Enabled => "Yes",
                            CalendarFreeBusyStatus.AlreadyEnabled => "Yes",
                            CalendarFreeBusyStatus.ExistingBroaderAccess => "Yes",
                            CalendarFreeBusyStatus.NotConfigured => "No",
                            CalendarFreeBusyStatus.Failed => "Error",
                            _ => result.IsSuccess ? "Yes" : "No"
                        };
                }
            }
        }
        catch (Exception exception)
        when (exception is not StaleOrganizationViewException)
        {
            // After an unexpected failure, non-excluded rows still showing "Checking..." are
            // marked Error; rows that already have an answer keep it.
            foreach (var item in _allPreviewItems.Where(item =>
                item.Action is not SyncAction.Excluded &&
                string.Equals(
                    item.CalendarPermissionDisplay,
                    "Checking...",
                    StringComparison.Ordinal)))
            {
                item.CalendarPermissionDisplay = "Error";
            }
        }
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Grants free/busy access for the selected rows whose contact change was verified, four at a
    /// time, and returns one result per target. An unsupported source returns an empty list, and a
    /// stale operation returns null.
    /// </summary>
    private async Task<List<CalendarFreeBusyResult>?> ApplyCalendarFreeBusyAsync(
        OrganizationProfile sourceOrganization,
        OrganizationProfile destinationOrganization,
        IOrganizationConnector sourceConnector,
        IReadOnlyList<SyncPreviewItem> selected,
        SharedContactWriteResult contactResult)
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        var results = new List<CalendarFreeBusyResult>();

        if (sourceConnector is not ICalendarSharingConnector calendarConnector ||
            !calendarConnector.SupportsCalendarAcl)
        {
            // Rows that asked for calendar access are marked Unavailable; no result is added for
            // them.
            foreach (var item in selected)
            {
                if (item.EnableCalendarFreeBusy)
                {
                    item.CalendarPermissionDisplay = "Unavailable";
                }
            }

            return results;
        }

        // Compared without case against row emails; deletion records carry Verified too, but
        // deleted rows never have the calendar option on.
        var verifiedEmails = contactResult.Changes
            .Where(change => change.Verified)
            .Select(change => change.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var targets = selected
            .Where(item =>
                item.EnableCalendarFreeBusy &&
                verifiedEmails.Contains(item.Email))
            .ToArray();

        // Targets show as pending before any call is made.
        foreach (var item in targets)
        {
            item.CalendarFreeBusyStatus =
                CalendarFreeBusyStatus.Pending;
            item.CalendarPermissionDisplay = "Applying...";
        }

        if (targets.Length == 0)
        {
            return results;
        }

        const int concurrency = 4;
        var completedCount = 0;
        // The bound sync progress properties are reused for this phase, starting again at 0 of the
        // target count.
        SyncCompletedChanges = 0;
        SyncTotalChanges = targets.Length;
        SyncProgressPercentage = 0;

        for (var offset = 0;
             offset < targets.Length;
             offset += concurrency)
        {
            var operations = targets
                .Skip(offset)
                .Take(concurrency)
                .ToArray()
                .Select(async item =>
                {
                    try
                    {
                        // A new service per row, each sharing the same history service.
                        var service = new CalendarFreeBusySyncService(_historyService);

                        var result = await orgScope.Await(service.ApplyAsync(
                            sourceOrganization,
                            destinationOrganization,
                            calendarConnector,
                            new[]
                            {
                                new CalendarFreeBusySyncRequest
                                {
                                    UserEmail = item.Email,
                                    Enabled = item.EnableCalendarFreeBusy,
                                    ContactSyncSucceeded = true
                                }
                            },
                            globallyEnabled: true));

                        // The results are keyed by email; a missing entry becomes a Failed result
                        // rather than an exception.
                        return result.TryGetValue(item.Email, out var calendarResult)
                            ? (item, calendarResult)
                            : (item, new CalendarFreeBusyResult
                            {
                                Status = CalendarFreeBusyStatus.Failed,
                                Error = "Calendar operation returned no result.",
                                Message = "Calendar operation returned no result."
                            });
                    }
                    catch (Exception exception)
                    when (exception is not StaleOrganizationViewException)
                    {
                        return (
                            item,
                            new CalendarFreeBusyResult
                            {
                                Status = CalendarFreeBusyStatus.Failed,
                                Error = exception.Message,
                                Message = "Calendar operation failed."
                            });
                    }
                })
                .ToArray();

            var operationResults = await orgScope.Await(Task.WhenAll(operations));

            foreach (var (item, result) in operationResults)
            {
                item.CalendarFreeBusyStatus = result.Status;
                item.CalendarFreeBusyError = result.Error;
                item.CalendarPermissionDisplay = result.IsSuccess ? "Yes" : "Error";
                results.Add(result);
                completedCount++;
                SyncCurrentEmail = item.Email;
                SyncCompletedChanges = completedCount;
                SyncTotalChanges = targets.Length;
                // For example, with 10 targets, after the second batch completedCount is 8 and the
                // bar shows 80.0.
                SyncProgressPercentage =
                    completedCount * 100.0 / targets.Length;
            }
        }

        return results;
        } catch (StaleOrganizationViewException) { return null; }
    }

    /// <summary>
    /// Re-applies free/busy access for the highlighted row alone, always asking for it to be
    /// enabled, whatever the row's own calendar flag says.
    /// </summary>
    [RelayCommand]
    private async Task RetrySelectedCalendarFreeBusy()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        var item = SelectedPreviewItem;
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;

        if (item is null || source is null || destination is null)
        {
            return;
        }

        var sourceConnector =
            await orgScope.Await(_connectorManager.CreateConnectorAsync(source));

        // An unsupported source shows the current capability message instead of trying.
        if (sourceConnector is not ICalendarSharingConnector calendarConnector ||
            !calendarConnector.SupportsCalendarAcl)
        {
            await orgScope.Await(DialogService.ShowAsync(
                "Calendar Free/Busy Unsupported",
                CalendarFreeBusyCapabilityMessage));
            return;
        }

        // Shown as pending while the call runs.
        item.CalendarFreeBusyStatus =
            CalendarFreeBusyStatus.Pending;

        CalendarFreeBusyResult result;
        try
        {
            var service =
                new CalendarFreeBusySyncService(_historyService);

            var results = await orgScope.Await(service.ApplyAsync(
                    source,
                    destination,
                    calendarConnector,
                    new[]
                    {
                        new CalendarFreeBusySyncRequest
                        {
                            UserEmail = item.Email,
                            Enabled = true,
                            ContactSyncSucceeded = true
                        }
                    },
                    globallyEnabled: true));

            result = results.TryGetValue(item.Email, out var calendarResult)
                ? calendarResult
                : new CalendarFreeBusyResult
                {
                    Status = CalendarFreeBusyStatus.Failed,
                    Error = "Calendar operation returned no result.",
                    Message = "Calendar operation returned no result."
                };
        }
        catch (Exception exception)
        when (exception is not StaleOrganizationViewException)
        {
            result = new CalendarFreeBusyResult
            {
                Status = CalendarFreeBusyStatus.Failed,
                Error = exception.Message,
                Message = "Calendar operation failed."
            };
        }

        item.CalendarFreeBusyStatus =
            result.Status;

        item.CalendarFreeBusyError =
            result.Error;

        // A success shows the result's message; a failure shows its error text.
        await orgScope.Await(DialogService.ShowAsync(
            result.IsSuccess
                ? "Calendar Free/Busy Updated"
                : "Calendar Free/Busy Failed",
            result.IsSuccess
                ? result.Message
                : result.Error));
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Writes the visible rows only, in their current filter and sort order, to a timestamped CSV
    /// file.
    /// </summary>
    [RelayCommand]
    private async Task ExportPreview()
    {
        var orgScope = BeginOrganizationViewOperation(); try { orgScope.ThrowIfStale();
        if (PreviewItems.Count == 0)
        {
            await orgScope.Await(DialogService.ShowAsync(
                "Nothing to Export",
                "Run a comparison first."));
            return;
        }

        // In demo mode only the would-be path is shown, and no file is written.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            var simulatedFileName = $"Compare-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            await orgScope.Await(DialogService.ShowAsync(
                "Export Complete — Demo",
                $"Simulated export of {PreviewItems.Count:N0} row(s).\n\n" +
                $"Displayed location: /Demo Exports/Directory Sync/{simulatedFileName}\n\n" +
                "No file was written and no production data was used."));
            return;
        }

        try
        {
            // A blank setting falls back to a "WorkspaceAdminTools Exports" folder on the desktop.
            var folder = string.IsNullOrWhiteSpace(ExportFolder)
                ? Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory),
                    "WorkspaceAdminTools Exports")
                : ExportFolder.Trim();

            // Succeeds when the folder already exists.
            Directory.CreateDirectory(folder);

            // The name has one-second precision, and WriteAllTextAsync replaces an existing file,
            // so a second export in the same second overwrites the first.
            var fileName =
                $"Compare-{DateTime.Now:yyyyMMdd-HHmmss}.csv";

            var filePath = Path.Combine(folder, fileName);

            var builder = new StringBuilder();

            builder.AppendLine(
                "Selected," +
                "Action," +
                "Display Name," +
                "Email," +
                "Department," +
                "Title," +
                "Changed Fields," +
                "Current Display Name," +
                "New Display Name," +
                "Current Department," +
                "New Department," +
                "Current Title," +
                "New Title," +
                "Current Phone," +
                "New Phone," +
                "Excluded Reason");

            foreach (var item in PreviewItems)
            {
                // The field order must match the header line above.
                builder.AppendLine(
                    string.Join(",",
                        Csv(item.IsSelected ? "Yes" : ""),
                        Csv(item.ActionDisplay),
                        Csv(item.Name),
                        Csv(item.Email),
                        Csv(item.Department),
                        Csv(item.Title),
                        Csv(item.ChangedFieldsDisplay),
                        Csv(item.CurrentDisplayName),
                        Csv(item.NewDisplayName),
                        Csv(item.CurrentDepartment),
                        Csv(item.NewDepartment),
                        Csv(item.CurrentTitle),
                        Csv(item.NewTitle),
                        Csv(item.CurrentPhone),
                        Csv(item.NewPhone),
                        Csv(item.ExcludedReason)));
            }

            await orgScope.Await(File.WriteAllTextAsync(filePath, builder.ToString(), CancellationToken.None));

            await orgScope.Await(DialogService.ShowAsync(
                "Export Complete",
                $"Saved {PreviewItems.Count:N0} row(s) to:\n{filePath}"));
        }
        catch (Exception exception)
        when (exception is not StaleOrganizationViewException)
        {
            await orgScope.Await(DialogService.ShowAsync(
                "Export Failed",
                exception.Message));
        }
        } catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Prefixes a value starting with =, +, -, @, tab or carriage return with an apostrophe so
    /// spreadsheet programs read it as text, then quotes it and doubles inner quotes. For example
    /// =SUM(A1) becomes "'=SUM(A1)", and a null becomes "".
    /// </summary>
    private static string Csv(string value)
    {
        var text = value ?? string.Empty;

        if (text.Length > 0 &&
            text[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            text = "'" + text;
        }

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Checks only visible Create, Update and Deleted rows; hidden rows keep their state. Each
    /// change also passes through the row handler, which raises counts.
    /// </summary>
    [RelayCommand]
    private void SelectAllVisible()
    {
        foreach (var item in PreviewItems.Where(item =>
            item.Action is SyncAction.Create or
            SyncAction.Update or
            SyncAction.Deleted))
        {
            item.IsSelected = true;
        }

        NotifyCounts();
    }

    /// <summary>
    /// Replaces the selection across all rows, hidden ones included, so only creates stay checked.
    /// </summary>
    [RelayCommand]
    private void SelectCreates()
    {
        foreach (var item in _allPreviewItems)
        {
            item.IsSelected =
                item.Action == SyncAction.Create;
        }

        NotifyCounts();
        ApplyFilter();
    }

    /// <summary>
    /// Same as SelectCreates, but only updates stay checked.
    /// </summary>
    [RelayCommand]
    private void SelectUpdates()
    {
        foreach (var item in _allPreviewItems)
        {
            item.IsSelected =
                item.Action == SyncAction.Update;
        }

        NotifyCounts();
        ApplyFilter();
    }

    /// <summary>
    /// Unchecks every row, hidden or visible.
    /// </summary>
    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var item in _allPreviewItems)
        {
            item.IsSelected = false;
        }

        NotifyCounts();
        ApplyFilter();
    }

    [RelayCommand]
    private void InvertSelection()
    {
        // Iterates a snapshot because, with selected-only on, each flip rebuilds PreviewItems
        // through the row handler while the loop runs.
        foreach (var item in PreviewItems.Where(item =>
            item.Action is SyncAction.Create or
            SyncAction.Update or
            SyncAction.Deleted).ToList())
        {
            item.IsSelected = !item.IsSelected;
        }

        NotifyCounts();
    }

    private void ApplyFilter()
    {
        // Filters apply in order: hide NoChange, search, action filter, then selected-only, and the
        // sort comes last. The visible list is rebuilt from the full set each time.
        PreviewItems.Clear();

        // Starts from the full set each time, so no earlier filter result carries over.
        IEnumerable<SyncPreviewItem> filtered =
            _allPreviewItems;

        if (!ShowNoChangeResults)
        {
            filtered = filtered.Where(item =>
                item.Action != SyncAction.NoChange);
        }

        // Trimmed, case-insensitive match on name, email, department, title or changed fields; for
        // example "sales" matches the department "Sales".
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();

            filtered = filtered.Where(item =>
                item.Name.Contains(
                    search,
                    StringComparison.OrdinalIgnoreCase) ||
                item.Email.Contains(
                    search,
                    StringComparison.OrdinalIgnoreCase) ||
                item.Department.Contains(
                    search,
                    StringComparison.OrdinalIgnoreCase) ||
                item.Title.Contains(
                    search,
                    StringComparison.OrdinalIgnoreCase) ||
                item.ChangedFieldsDisplay.Contains(
                    search,
                    StringComparison.OrdinalIgnoreCase));
        }

        // Any unlisted filter value, such as "All results", keeps every row.
        filtered =
            SelectedActionFilter switch
            {
                "Creates only" =>
                    filtered.Where(item => item.Action == SyncAction.Create),

                "Updates only" =>
                    filtered.Where(item => item.Action == SyncAction.Update),

                "Deleted only" =>
                    filtered.Where(item => item.Action == SyncAction.Deleted),

                "No Change only" =>
                    filtered.Where(item => item.Action == SyncAction.NoChange),

                "Excluded only" =>
                    filtered.Where(item => item.Action == SyncAction.Excluded),

                _ =>
                    filtered
            };

        if (SelectedOnly)
        {
            filtered =
                filtered.Where(item => item.IsSelected);
        }

        // OrderBy on Action follows the enum's numeric order; names are compared in the current
        // culture without case.
        filtered = _sortByAction
            ? filtered.OrderBy(item => item.Action).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            : filtered.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase);

        foreach (var item in filtered)
        {
            PreviewItems.Add(item);
        }
    }

    /// <summary>
    /// These properties are computed and have no backing fields, so each must be raised after any
    /// change to the rows or their check state.
    /// </summary>
    private void NotifyCounts()
    {
        OnPropertyChanged(nameof(CreateCount));
        OnPropertyChanged(nameof(UpdateCount));
        OnPropertyChanged(nameof(DeletedCount));
        OnPropertyChanged(nameof(NoChangeCount));
        OnPropertyChanged(nameof(ExcludedCount));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasCheckedResults));
        OnPropertyChanged(nameof(AllCheckedAreExcluded));
        OnPropertyChanged(nameof(NeverSyncButtonText));
        OnPropertyChanged(nameof(CanApplySelectedChanges));
    }

    /// <summary>
    /// Copies one write progress report into the four bound sync progress properties.
    /// </summary>
    private void UpdateSyncProgress(SharedContactSyncProgress update)
    {
        SyncCurrentEmail = update.Email;
        SyncCompletedChanges = update.Completed;
        SyncTotalChanges = update.Total;
        SyncProgressPercentage = update.Percentage;
    }
}

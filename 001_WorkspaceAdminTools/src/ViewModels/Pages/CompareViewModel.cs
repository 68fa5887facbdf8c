/*
 * Drives a page that compares users in a source organization with shared contacts in a destination
 * organization, then writes the checked differences to the destination. CompareDirectories loads
 * users and contacts through connectors and caches both. It passes them to the compare service,
 * and the resulting rows go into _allPreviewItems. ApplyFilter copies the rows that pass the
 * current filters into PreviewItems, which the view shows. ApplySelectedChanges sends checked
 * creates and updates as one batch, deletes contacts one at a time, and grants calendar Free/Busy
 * access. It then records history and an audit entry and compares again. Never Sync edits rebuild
 * the preview from the cached users and contacts without calling the connectors again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Compare;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.NeverSync;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Calendar;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views.Dialogs;
using System.IO;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class CompareViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context that supplies the organizations allowed for directory sync and the active
    /// organization used in pair validation. Its ContextChanged event is subscribed in the
    /// constructor.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly DirectorySyncConnectorManager _connectorManager = new DirectorySyncConnectorManager();
    public ObservableCollection<OrganizationProfile> AvailableOrganizations { get; } = new ObservableCollection<OrganizationProfile>();

    private readonly ConfigurationService _configurationService = new ConfigurationService();
    private readonly DirectoryCompareService _compareService = new DirectoryCompareService();
    private readonly NeverSyncService _neverSyncService = new NeverSyncService();
    private readonly SyncHistoryService _historyService = new SyncHistoryService();
    private readonly OrganizationProfileService _organizationService = new OrganizationProfileService();
    /// <summary>
    /// Master list of every row from the last comparison. PreviewItems only holds the filtered
    /// subset. Each row here is subscribed to OnPreviewItemPropertyChanged, and SetPreviewItems and
    /// ClearComparison unsubscribe the rows before they drop them.
    /// </summary>
    private readonly List<SyncPreviewItem> _allPreviewItems = new List<SyncPreviewItem>();
    /// <summary>
    /// Users and contacts from the last successful load. RefreshComparisonFromCacheAsync reuses
    /// them so a Never Sync change can be compared again without new connector calls.
    /// ClearComparison resets both to empty arrays.
    /// </summary>
    private IReadOnlyList<DirectoryUser> _lastSourceUsers = Array.Empty<DirectoryUser>();
    private IReadOnlyList<SharedContact> _lastDestinationContacts = Array.Empty<SharedContact>();
    public ObservableCollection<string> Directions { get; } = new ObservableCollection<string>();
    /// <summary>
    /// These strings are compared literally in ApplyFilter, ToggleActionFilter and the
    /// Is*FilterActive properties, so a renamed entry here must be renamed there too. "All results"
    /// reaches the default arm of the filter switch and keeps every row.
    /// </summary>
    public ObservableCollection<string> ActionFilters { get; } = new ObservableCollection<string>
    {
        "All results",
        "Creates only",
        "Updates only",
        "Deleted only",
        "No Change only",
        "Excluded only"
    };
    public ObservableCollection<SyncPreviewItem> PreviewItems { get; } = new ObservableCollection<SyncPreviewItem>();

    [ObservableProperty]
    private OrganizationProfile? _selectedSourceOrganization;

    [ObservableProperty]
    private OrganizationProfile? _selectedDestinationOrganization;

    [ObservableProperty]
    private string _selectedDirectionDisplay = "Select source and destination";

    /// <summary>
    /// Set while RefreshCalendarSettingAsync writes the stored value into CalendarFreeBusyEnabled.
    /// Without it, loading a setting would trigger OnCalendarFreeBusyEnabledChanged and save the
    /// loaded value straight back.
    /// </summary>
    private bool _loadingCalendarSetting;

    [ObservableProperty]
    private bool _calendarFreeBusyEnabled;

    /// <summary>
    /// True only when both organizations are set, they differ, and the connector manager reports
    /// calendar ACL support for the source. RefreshCalendarSettingAsync computes it.
    /// </summary>
    [ObservableProperty]
    private bool _canUseCalendarFreeBusy;

    [ObservableProperty]
    private string _calendarFreeBusyCapabilityMessage = "Select a source and destination organization.";

    [ObservableProperty]
    private string _selectedDirection = string.Empty;

    [ObservableProperty]
    private string _selectedActionFilter = "All results";

    [ObservableProperty]
    private string _statusText = "Choose a direction and run a comparison.";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _selectedOnly;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isApplyingChanges;

    /// <summary>
    /// The Sync* fields are progress state for ApplySelectedChanges. ApplyCalendarFreeBusyAsync
    /// reuses them with its own total, and the finally block of the apply command resets them to
    /// empty and zero.
    /// </summary>
    [ObservableProperty]
    private string _syncCurrentEmail = string.Empty;

    [ObservableProperty]
    private int _syncCompletedChanges;

    [ObservableProperty]
    private int _syncTotalChanges;

    [ObservableProperty]
    private double _syncProgressPercentage;

    [ObservableProperty]
    private SyncPreviewItem? _selectedPreviewItem;

    /// <summary>
    /// When false, ApplyFilter drops NoChange rows before the other filters run. The counts still
    /// include those rows because they read _allPreviewItems.
    /// </summary>
    [ObservableProperty]
    private bool _showNoChangeResults = true;

    [ObservableProperty]
    private string _exportFolder = string.Empty;

    public CompareViewModel()
    {
        // Each context change rebuilds AvailableOrganizations and reselects organizations from the
        // new snapshot.
        _organizationContext.ContextChanged += (_, eventArgs) => ApplyOrganizationContext(eventArgs.Snapshot);
        // A constructor cannot await, so the task is discarded and the organization lists fill in
        // when it finishes.
        _ = RefreshOrganizationSelectionsAsync();
    }

    /// <summary>
    /// Uses N0 group separators from the current culture. For example, 1234 done of 2000 gives
    /// "1,234 of 2,000 changes". The text is empty while the total is zero. Its change is raised by
    /// the handlers for SyncCompletedChanges and SyncTotalChanges.
    /// </summary>
    public string SyncProgressCountText => SyncTotalChanges > 0
        ? $"{SyncCompletedChanges:N0} of {SyncTotalChanges:N0} changes"
        : string.Empty;

    /// <summary>
    /// The counts read the whole master list, not the filtered view, and enumerate it on every
    /// read. They raise no change events of their own, so NotifyCounts must be called after any
    /// change in rows or checks.
    /// </summary>
    public int CreateCount => _allPreviewItems.Count(item => item.Action == SyncAction.Create);
    public int UpdateCount => _allPreviewItems.Count(item => item.Action == SyncAction.Update);
    public int DeletedCount => _allPreviewItems.Count(item => item.Action == SyncAction.Deleted);
    public int NoChangeCount => _allPreviewItems.Count(item => item.Action == SyncAction.NoChange);
    public int ExcludedCount => _allPreviewItems.Count(item => item.Action == SyncAction.Excluded);
    public int SelectedCount => _allPreviewItems.Count(item => item.IsSelected);
    public bool HasCheckedResults => SelectedCount > 0;
    /// <summary>
    /// False when nothing is checked. When every checked row is Excluded, the Never Sync button
    /// switches to removal, and UpdateCheckedNeverSync applies the same test to pick its path.
    /// </summary>
    public bool AllCheckedAreExcluded
    {
        get
        {
            var selected = _allPreviewItems.Where(item => item.IsSelected).ToList();
            return selected.Count > 0 && selected.All(item => item.Action == SyncAction.Excluded);
        }
    }

    /// <summary>
    /// The "is ... or ..." pattern binds to Action only, so a row counts when it is checked and is
    /// a Create, Update or Deleted. Checked NoChange or Excluded rows never enable the apply
    /// command.
    /// </summary>
    public bool CanApplySelectedChanges => !IsBusy && _allPreviewItems.Any(item =>
        item.IsSelected && item.Action is SyncAction.Create or SyncAction.Update or SyncAction.Deleted);

    public string DestinationOrganization => SelectedDestinationOrganization?.DisplayName ?? "destination organization";

    public string NeverSyncButtonText => AllCheckedAreExcluded ? "Remove checked from Never Sync" : "Add checked to Never Sync";

    public bool IsCreatesFilterActive => SelectedActionFilter == "Creates only";

    public bool IsUpdatesFilterActive => SelectedActionFilter == "Updates only";

    public bool IsExcludedFilterActive => SelectedActionFilter == "Excluded only";

    public bool IsDeletedFilterActive => SelectedActionFilter == "Deleted only";

    public bool IsNoChangeFilterActive => SelectedActionFilter == "No Change only";

    /// <summary>
    /// The default direction text is built only when both names are non-blank, for example "North →
    /// South" from " North " and "South". The filter is reapplied because ShowNoChangeResults may
    /// have changed.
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
            SelectedDirection = $"{defaultSourceName.Trim()} → {defaultDestinationName.Trim()}";
        }

        ShowNoChangeResults = showNoChangeResults;
        ExportFolder = exportFolder ?? string.Empty;
        ApplyFilter();
    }

    /// <summary>
    /// Keeps the pair distinct. When the new source matches the destination, the destination moves
    /// to the first other organization, or to null when there is none. That assignment runs the
    /// destination handler, which finds no clash and does not recurse back.
    /// </summary>
    partial void OnSelectedSourceOrganizationChanged(OrganizationProfile? value)
    {
        if (value is not null && SelectedDestinationOrganization?.Id == value.Id)
        {
            SelectedDestinationOrganization = AvailableOrganizations.FirstOrDefault(
                item => item.Id != value.Id);
        }

        // The old preview rows are cleared when the pair no longer matches the compared one.
        ClearCurrentComparison();
        // The label and the calendar capability depend on both organizations, so both are
        // refreshed after any change to either side. The calendar refresh runs without being
        // awaited.
        UpdateSelectedDirectionDisplay();
        _ = RefreshCalendarSettingAsync();
    }

    /// <summary>
    /// Mirror of the source handler: a destination equal to the current source pushes the source to
    /// the first other organization.
    /// </summary>
    partial void OnSelectedDestinationOrganizationChanged(OrganizationProfile? value)
    {
        if (value is not null && SelectedSourceOrganization?.Id == value.Id)
        {
            SelectedSourceOrganization = AvailableOrganizations.FirstOrDefault(
                item => item.Id != value.Id);
        }

        ClearCurrentComparison();
        UpdateSelectedDirectionDisplay();
        // DestinationOrganization is computed from SelectedDestinationOrganization, so its change
        // has to be raised by hand.
        OnPropertyChanged(nameof(DestinationOrganization));
        _ = RefreshCalendarSettingAsync();
    }

    /// <summary>
    /// Recomputes every row in the master list whatever its action. A row may enable Free/Busy only
    /// when the page switch and the capability are both on, and it is pre-enabled only if it is
    /// also checked.
    /// </summary>
    partial void OnCalendarFreeBusyEnabledChanged(bool value)
    {
        foreach (var item in _allPreviewItems)
        {
            item.CanEnableCalendarFreeBusy = value && CanUseCalendarFreeBusy;
            item.EnableCalendarFreeBusy = item.CanEnableCalendarFreeBusy && item.IsSelected;
        }

        // Only a change made by the user is persisted. Values written during
        // RefreshCalendarSettingAsync are skipped.
        if (!_loadingCalendarSetting)
            _ = SaveCalendarSettingAsync(value);
    }

    partial void OnSelectedDirectionChanged(string? value)
    {
        OnPropertyChanged(nameof(DestinationOrganization));
    }

    /// <summary>
    /// The toggle buttons bind to the Is*FilterActive flags, and all five are computed from
    /// SelectedActionFilter. Each therefore needs an explicit change notice before the list is
    /// refiltered.
    /// </summary>
    partial void OnSelectedActionFilterChanged(string? value)
    {
        OnPropertyChanged(nameof(IsCreatesFilterActive));
        OnPropertyChanged(nameof(IsUpdatesFilterActive));
        OnPropertyChanged(nameof(IsDeletedFilterActive));
        OnPropertyChanged(nameof(IsExcludedFilterActive));
        OnPropertyChanged(nameof(IsNoChangeFilterActive));
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string? value)
    {
        ApplyFilter();
    }

    partial void OnSelectedOnlyChanged(bool value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// CanApplySelectedChanges includes !IsBusy, so the apply button has to be re-evaluated
    /// whenever busy state flips.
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

    /// <summary>
    /// Unsubscribes the rows before clearing so the dropped rows can no longer call NotifyCounts.
    /// Resetting SearchText, SelectedActionFilter and SelectedOnly refilters through their change
    /// handlers whenever a value actually changes. _comparedSourceOrganization and
    /// _comparedDestinationOrganization are left as they were.
    /// </summary>
    public void ClearComparison()
    {
        foreach (var item in _allPreviewItems)
        {
            item.PropertyChanged -= OnPreviewItemPropertyChanged;
        }

        _allPreviewItems.Clear();
        PreviewItems.Clear();
        _lastSourceUsers = Array.Empty<DirectoryUser>();
        _lastDestinationContacts = Array.Empty<SharedContact>();
        SearchText = string.Empty;
        SelectedActionFilter = "All results";
        SelectedOnly = false;
        SelectedPreviewItem = null;
        StatusText = "Choose a direction and run a comparison.";
        NotifyCounts();
    }

    /// <summary>
    /// The context is fetched again only when the cached snapshot has no sync organizations.
    /// Otherwise the current snapshot is applied as is.
    /// </summary>
    public async Task RefreshOrganizationSelectionsAsync()
    {
        var context = _organizationContext.Current;
        if (context.DirectorySyncOrganizations.Count == 0)
            context = await _organizationContext.RefreshAsync();
        ApplyOrganizationContext(context);
    }

    /// <summary>
    /// The selected IDs are captured before the list is cleared because the new snapshot may hold
    /// new profile objects. Selections are matched again by Id rather than by reference.
    /// </summary>
    private void ApplyOrganizationContext(OrganizationContextSnapshot context)
    {
        var currentSourceId = SelectedSourceOrganization?.Id;
        var currentDestinationId = SelectedDestinationOrganization?.Id;
        AvailableOrganizations.Clear();
        foreach (var organization in context.DirectorySyncOrganizations)
            AvailableOrganizations.Add(organization);

        var defaultSource = AvailableOrganizations.FirstOrDefault(
            item => item.Id == context.DefaultSourceOrganization?.Id);
        var defaultDestination = AvailableOrganizations.FirstOrDefault(
            item => item.Id == context.DefaultDestinationOrganization?.Id);

        // The source uses the first of these that is not null: the previous selection, the context
        // default, then the first organization. For example, if the previously selected ID is
        // absent from the new list, the context default is used.
        SelectedSourceOrganization = AvailableOrganizations.FirstOrDefault(item => item.Id == currentSourceId)
            ?? defaultSource
            ?? AvailableOrganizations.FirstOrDefault();

        // The last fallback for the destination is the first organization that differs from the
        // chosen source. The change handlers also move either side when the two end up equal.
        SelectedDestinationOrganization = AvailableOrganizations.FirstOrDefault(item => item.Id == currentDestinationId)
            ?? defaultDestination
            ?? AvailableOrganizations.FirstOrDefault(item => SelectedSourceOrganization is null || item.Id != SelectedSourceOrganization.Id);
        UpdateSelectedDirectionDisplay();
    }

    private void UpdateSelectedDirectionDisplay()
    {
        SelectedDirectionDisplay = SelectedSourceOrganization is not null && SelectedDestinationOrganization is not null
            ? $"{SelectedSourceOrganization.DisplayName} ↔ {SelectedDestinationOrganization.DisplayName}"
            : "Select source and destination";
    }

    /// <summary>
    /// The pair that produced the current rows. It is set only after a successful
    /// CompareDirectories.
    /// </summary>
    private OrganizationProfile? _comparedSourceOrganization;
    private OrganizationProfile? _comparedDestinationOrganization;

    /// <summary>
    /// Rows are cleared only when the selected pair differs from the compared pair. A pair that
    /// still matches, or that changes back to match, keeps the rows. The status prompt is reset in
    /// both cases.
    /// </summary>
    private void ClearCurrentComparison()
    {
        if (_comparedSourceOrganization?.Id != SelectedSourceOrganization?.Id ||
            _comparedDestinationOrganization?.Id != SelectedDestinationOrganization?.Id)
            ClearComparison();
        StatusText = "Select organizations and run Compare.";
    }

    /// <summary>
    /// Refreshes the context and tests the connection of each sync organization. Any problem shows
    /// only the issues dialog, and the successes are shown only when no problems were found.
    /// </summary>
    [RelayCommand]
    private async Task ValidateConfiguration()
    {
        if (IsBusy)
            return;

        try
        {
            IsBusy = true;
            var problems = new List<string>();
            var successes = new List<string>();

            var context = await _organizationContext.RefreshAsync();
            foreach (var organization in context.DirectorySyncOrganizations)
            {
                try
                {
                    // Each organization has its own try block, so one failing connector is
                    // reported and the others are still tested.
                    var connector = await _connectorManager.CreateConnectorAsync(organization);
                    var result = await connector.TestConnectionAsync();
                    if (result.State == ConnectionState.Connected)
                        successes.Add($"{organization.DisplayName} {organization.ConnectorDisplayName} connection");
                    else
                        problems.Add($"{organization.DisplayName} connection: {result.Message}");
                }
                catch (Exception ex)
                {
                    problems.Add($"{organization.DisplayName} connection: {ex.Message}");
                }
            }

            // An empty organization list produces no connection attempts, so it is reported as a
            // problem here. Otherwise the success dialog would show an empty list.
            if (context.DirectorySyncOrganizations.Count == 0)
                problems.Add("No enabled organizations are configured.");

            if (problems.Count > 0)
            {
                await DialogService.ShowAsync(
                    "Configuration Issues",
                    string.Join(Environment.NewLine, problems.Select(problem => $"• {problem}")));
                return;
            }

            await DialogService.ShowAsync(
                "Configuration Valid",
                string.Join(Environment.NewLine, successes.Select(success => $"✓ {success}")) +
                Environment.NewLine + Environment.NewLine +
                "The application is ready to compare directories.");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Validation Failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns at once when a command is already running. Every early return below still passes
    /// through the finally block, which ends progress and clears IsBusy.
    /// </summary>
    [RelayCommand]
    private async Task CompareDirectories()
    {
        if (IsBusy) return;

        try
        {
            IsBusy = true;
            StatusText = "Loading configuration...";
            BeginOperationProgress("Loading comparison configuration...");

            var sourceOrganization = SelectedSourceOrganization;
            var destinationOrganization = SelectedDestinationOrganization;
            if (sourceOrganization is null || destinationOrganization is null)
            {
                StatusText = "Choose both a source and destination organization.";
                return;
            }

            if (sourceOrganization.Id == destinationOrganization.Id)
            {
                StatusText = "Source and destination must be different organizations.";
                return;
            }

            // The policy returns a message when the pair is not allowed for the active
            // organization, or null when it is allowed. Any message stops the comparison and is
            // shown as the status.
            var syncPairProblem = WorkspaceAdminTools.Services.Authorization.DirectorySyncPairPolicy.Validate(
                _organizationContext.Current.ActiveOrganization, sourceOrganization, destinationOrganization);
            if (syncPairProblem is not null)
            {
                StatusText = syncPairProblem;
                return;
            }

            var source = await _connectorManager.CreateConnectorAsync(sourceOrganization);
            var destination = await _connectorManager.CreateConnectorAsync(destinationOrganization);

            OperationProgressMessage = $"Loading users for {sourceOrganization.DisplayName}...";
            OperationProgressItem = "Requesting directory users";
            var users = await source.GetUsersAsync();
            OperationProgressMessage = $"Loaded {users.Count:N0} users from {sourceOrganization.DisplayName}.";
            OperationProgressItem = $"{users.Count:N0} users loaded";

            StatusText = "Loading destination shared contacts...";
            OperationProgressMessage = $"Loading shared contacts for {destinationOrganization.DisplayName}...";
            OperationProgressItem = "Requesting shared contacts";
            var contacts = await destination.GetSharedContactsAsync();
            OperationProgressMessage = $"Loaded {contacts.Count:N0} shared contacts from {destinationOrganization.DisplayName}.";
            OperationProgressItem = $"{contacts.Count:N0} shared contacts loaded";

            // The cache is stored before the comparison runs, so a later Never Sync refresh uses
            // exactly these lists.
            _lastSourceUsers = users;
            _lastDestinationContacts = contacts;

            // Progress<T> runs this callback on the synchronization context captured when it is
            // built, here the calling UI context. The range label covers the last twenty records,
            // floored at 1. For example, Completed 40 of 100 gives "Records 21-40 of 100", and
            // Completed 5 gives "Records 1-5 of 100".
            var compareProgress = new Progress<DirectoryCompareProgress>(update =>
            {
                OperationProgressMessage = update.Message;
                ReportOperationProgress(update.Completed, update.Total,
                    update.Total <= 0
                        ? string.Empty
                        : $"Records {Math.Max(1, update.Completed - 19):N0}-{update.Completed:N0} of {update.Total:N0}");
            });

            var preview = await _compareService.CompareAsync(
                users, contacts, sourceOrganization.DisplayName, compareProgress);

            SetPreviewItems(preview);
            // Recording the compared pair ties the rows to these organizations, so
            // ClearCurrentComparison keeps them only while the selection still matches.
            _comparedSourceOrganization = sourceOrganization;
            _comparedDestinationOrganization = destinationOrganization;
            // Stored calendar states are awaited so each row shows its last known status. The live
            // permission check is then started without being awaited, and it updates rows as
            // batches finish.
            await LoadCalendarStatesAsync();
            _ = RefreshActualCalendarPermissionsAsync(sourceOrganization, destinationOrganization, source);
            StatusText = $"{CreateCount:N0} creates, {UpdateCount:N0} updates, {DeletedCount:N0} deleted, {ExcludedCount:N0} excluded, and {NoChangeCount:N0} unchanged.";
        }
        catch (Exception ex)
        {
            StatusText = "Comparison failed.";
            await DialogService.ShowAsync("Comparison Failed", ex.Message);
        }
        finally
        {
            EndOperationProgress();
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void FilterCreates() => ToggleActionFilter("Creates only");

    [RelayCommand]
    private void FilterUpdates() => ToggleActionFilter("Updates only");

    [RelayCommand]
    private void FilterDeleted() => ToggleActionFilter("Deleted only");

    [RelayCommand]
    private void FilterExcluded() => ToggleActionFilter("Excluded only");

    [RelayCommand]
    private void FilterNoChange() => ToggleActionFilter("No Change only");

    /// <summary>
    /// Pressing the active filter again turns it off. For example, "Creates only" toggled while
    /// already active returns to "All results".
    /// </summary>
    private void ToggleActionFilter(string filter)
    {
        SelectedActionFilter = SelectedActionFilter == filter ? "All results" : filter;
    }

    /// <summary>
    /// Adds checked rows to the Never Sync list or removes them from it. progressStarted records
    /// whether a progress display is open, so the finally block closes it when an exception
    /// escapes. Each normal path closes it before showing a dialog.
    /// </summary>
    [RelayCommand]
    private async Task UpdateCheckedNeverSync()
    {
        var selected = _allPreviewItems.Where(item => item.IsSelected).ToList();
        if (selected.Count == 0)
        {
            await DialogService.ShowAsync("Nothing Selected", "Check one or more comparison results first.");
            return;
        }

        bool progressStarted = false;
        try
        {
        BeginOperationProgress("Loading current Never Sync list...", 0, $"{selected.Count:N0} selected");
        progressStarted = true;

        // The full list is loaded first because either branch edits the loaded entries in memory
        // and saves the whole list back.
        var entries = (await _neverSyncService.LoadAsync()).ToList();
        // The removal path runs only when every checked row is Excluded. A mixed selection goes to
        // the add path, which ignores the Excluded rows.
        if (selected.All(item => item.Action == SyncAction.Excluded))
        {
            EndOperationProgress();
            progressStarted = false;

            if (!await DialogService.ConfirmAsync("Remove from Never Sync?",
                    $"Are you sure you want to remove {selected.Count:N0} selected address(es) " +
                    "from the Never Sync list?",
                    "Remove"))
            {
                return;
            }

            BeginOperationProgress($"Removing {selected.Count:N0} selected address(es) from Never Sync...",
                selected.Count, "Saving exclusions");
            progressStarted = true;
            // Emails match without regard to case. The removed count is the change in list size,
            // so several entries with the same address are all removed and all counted.
            var selectedEmails = selected
                .Select(item => item.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var beforeCount = entries.Count;
            entries.RemoveAll(entry => selectedEmails.Contains(entry.Email));
            var removed = beforeCount - entries.Count;

            OperationProgressMessage = "Saving Never Sync changes to Directory Sync organizations...";
            OperationProgressItem = $"{removed:N0} removal(s)";
            await _neverSyncService.SaveAsync(entries);

            OperationProgressMessage = "Refreshing comparison with the updated Never Sync list...";
            OperationProgressItem = "Recalculating visible results";
            // The rows are recomputed from cached data so Excluded states reflect the saved list
            // without loading the directories again.
            await RefreshComparisonFromCacheAsync();
            EndOperationProgress();
            progressStarted = false;

            await DialogService.ShowAsync("Never Sync Updated",
                $"Removed {removed:N0} address(es) " +
                "from Never Sync.");
            return;
        }

        var itemsToAdd = selected.Where(item => item.Action != SyncAction.Excluded).ToList();
        if (itemsToAdd.Count == 0)
        {
            EndOperationProgress();
            progressStarted = false;
            await DialogService.ShowAsync("No Changes", "Every checked address is already excluded.");
            return;
        }

        // Progress is closed before the reason prompt and confirmation appear, so cancelling
        // either dialog leaves nothing open.
        EndOperationProgress();
        progressStarted = false;
        var reason = await DialogService.PromptForNeverSyncReasonAsync(itemsToAdd.Count);
        // A null reason means the prompt was cancelled. An empty reason is still accepted and is
        // trimmed before it is stored.
        if (reason is null)
        {
            return;
        }
        if (!await DialogService.ConfirmAsync("Add to Never Sync?",
            $"Are you sure you want to exclude {itemsToAdd.Count:N0} selected address(es) from synchronization?",
            "Add"))
        {
            return;
        }

        BeginOperationProgress($"Adding {itemsToAdd.Count:N0} selected address(es) to Never Sync...",
            itemsToAdd.Count, "Preparing exclusions");
        progressStarted = true;

        // The existing set stops duplicates against the saved list and within the selection
        // itself. Blank emails are skipped.
        var existing = entries.Select(entry => entry.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var item in itemsToAdd)
        {
            if (string.IsNullOrWhiteSpace(item.Email) || existing.Contains(item.Email))
                continue;

            entries.Add(new NeverSyncEntry
            {
                Email = item.Email,
                Reason = reason.Trim(),
                AddedAt = DateTimeOffset.Now
            });
            existing.Add(item.Email);
            added++;
            // Progress moves only for rows actually added. For example, five candidates with two
            // already listed end at 3 of 5.
            ReportOperationProgress(added, itemsToAdd.Count, item.Email);
        }

        OperationProgressMessage = "Saving Never Sync changes to Directory Sync organizations...";
        OperationProgressItem = $"{added:N0} new exclusion(s)";
        await _neverSyncService.SaveAsync(entries);

        OperationProgressMessage = "Refreshing comparison with the updated Never Sync list...";
        OperationProgressItem = "Recalculating visible results";
        await RefreshComparisonFromCacheAsync();
        EndOperationProgress();
        progressStarted = false;

        await DialogService.ShowAsync("Never Sync Updated",
            $"Added {added:N0} address(es) to Never Sync.");
        }
        finally
        {
            if (progressStarted)
                EndOperationProgress();
        }
    }

    /// <summary>
    /// With an empty cache there is nothing to compare, so the page is cleared instead. The source
    /// name comes from the current selection, and no progress reporter is passed.
    /// </summary>
    private async Task RefreshComparisonFromCacheAsync()
    {
        if (_lastSourceUsers.Count == 0)
        {
            ClearComparison();
            return;
        }

        var preview = await _compareService.CompareAsync(
            _lastSourceUsers,
            _lastDestinationContacts,
            SelectedSourceOrganization?.DisplayName ?? string.Empty);

        SetPreviewItems(preview);
        StatusText = $"{CreateCount:N0} creates, {UpdateCount:N0} updates, {ExcludedCount:N0} excluded, and {NoChangeCount:N0} unchanged.";
    }

    /// <summary>
    /// Swaps in a new set of rows. Old rows are unsubscribed, and each new row gets its calendar
    /// flags and a subscription. Free/Busy can be enabled only on Create or Update rows while the
    /// page switch and capability are on. The selection and filter are then reset against the new
    /// rows.
    /// </summary>
    private void SetPreviewItems(IReadOnlyList<SyncPreviewItem> preview)
    {
        foreach (var existing in _allPreviewItems)
            existing.PropertyChanged -= OnPreviewItemPropertyChanged;

        _allPreviewItems.Clear();
        _allPreviewItems.AddRange(preview);

        foreach (var item in _allPreviewItems)
        {
            item.CanEnableCalendarFreeBusy = CalendarFreeBusyEnabled && CanUseCalendarFreeBusy &&
                item.Action is SyncAction.Create or SyncAction.Update;
            item.EnableCalendarFreeBusy = item.CanEnableCalendarFreeBusy && item.IsSelected;
            item.PropertyChanged += OnPreviewItemPropertyChanged;
        }

        SelectedPreviewItem = null;
        ApplyFilter();
        NotifyCounts();
    }

    /// <summary>
    /// Only checkbox changes matter here. With "selected only" on, unchecking a row refilters, so
    /// the row leaves the view at once.
    /// </summary>
    private void OnPreviewItemPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SyncPreviewItem.IsSelected))
        {
            NotifyCounts();

            if (SelectedOnly)
                ApplyFilter();
        }
    }

    /// <summary>
    /// Validates, confirms, writes, then records the run. The checked rows are captured before any
    /// await, so later checkbox changes do not alter this run. NoChange and Excluded rows are never
    /// written.
    /// </summary>
    [RelayCommand]
    private async Task ApplySelectedChanges()
    {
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
            // Shows the first email until the first progress report arrives.
            SyncCurrentEmail = selected.FirstOrDefault()?.SourceUser.Email ?? string.Empty;
            var syncStartedAt = DateTimeOffset.Now;

            var sourceOrganization = SelectedSourceOrganization;
            var destinationOrganization = SelectedDestinationOrganization;

            // The context is refreshed just before the runtime gate runs. A message from the gate
            // stops the run before any connector is created.
            var runtimeContext = await _organizationContext.RefreshAsync();
            if (WorkspaceAdminTools.Services.Authorization.DirectorySyncRuntimeGate.Validate() is { } runtimeError)
            {
                await DialogService.ShowAsync("Directory Sync Access Changed", runtimeError);
                return;
            }

            // The pair is checked again because the selection may have changed since the
            // comparison ran.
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

            // Both connections are tested before the confirmation dialog, so a broken organization
            // is reported before any write is offered.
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

            // A null confirmation means the dialog was cancelled. The finally block still resets
            // the progress and busy state.
            if (confirmation is null)
            {
                return;
            }

            // The choice in the dialog overrides each row's earlier flag for this run. Deleted
            // rows never get calendar access.
            var enableCalendarFreeBusy = confirmation.CalendarMode != CalendarFreeBusyMode.None;

            foreach (var item in selected)
            {
                item.EnableCalendarFreeBusy =
                    enableCalendarFreeBusy && item.Action != SyncAction.Deleted;
            }

            // Contacts are built from the source user, with Company set to the source
            // organization's display name and Phone always empty.
            var requests = new List<SharedContactWriteRequest>();

            foreach (var item in selected.Where(item =>
                item.Action is SyncAction.Create or SyncAction.Update))
            {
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

            // With only deletes checked, the connector is not called. An empty result is created
            // so the delete loop and calendar phase have a result to add to.
            var result = requests.Count == 0
                ? new SharedContactWriteResult()
                : await destination.ApplySharedContactChangesAsync(requests, progress);

            // Deletes run one at a time, each in its own try block, so one failure is logged and
            // the rest continue. A successful delete adds to Verified and writes a verified change
            // record. A row with no existing contact gets only an error line.
            var deleted = 0;
            foreach (var item in selected.Where(item => item.Action == SyncAction.Deleted))
            {
                try
                {
                    if (item.ExistingContact is null)
                    {
                        result.Errors.Add(
                            $"{item.Email}: stale shared-contact record was unavailable.");
                        continue;
                    }

                    await destination.DeleteSharedContactAsync(item.ExistingContact);
                    deleted++;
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

            // Calendar access runs after the contact writes because it targets only emails whose
            // contact change was verified.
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
                message += $"\n\nCalendar Free/Busy enabled: {calendarResults.Count(item => item.IsSuccess):N0}" +
                           $"\nCalendar Free/Busy failed: {calendarResults.Count(item => item.Status == CalendarFreeBusyStatus.Failed):N0}";

                // At most ten calendar errors and ten contact errors are added to the dialog text,
                // so a large failure cannot flood the message box. The run history keeps every
                // error.
                var calendarErrors = calendarResults.Where(item => item.Status == CalendarFreeBusyStatus.Failed).Select(item => item.Error).Where(error => !string.IsNullOrWhiteSpace(error)).Take(10).ToArray();
                if (calendarErrors.Length > 0)
                    message += "\n\nCalendar errors:\n" + string.Join("\n", calendarErrors);
            }

            if (result.Errors.Count > 0)
            {
                message += "\n\nErrors:\n" +
                           string.Join("\n", result.Errors.Take(10));
            }

            // The title reports errors when any contact change failed verification or any calendar
            // grant failed.
            await DialogService.ShowAsync(
                result.Failed == 0 && calendarResults.All(item => item.Status != CalendarFreeBusyStatus.Failed)
                    ? "Synchronization Complete"
                    : "Synchronization Completed with Errors",
                message);

            var finishedAt = DateTimeOffset.Now;

            // The history run is written after the summary dialog closes. Its error text joins the
            // contact errors with the non-blank calendar errors.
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

            // The per-contact changes, including the delete records, are attached to the run ID
            // returned above.
            await _historyService.AddChangesAsync(runId, result.Changes);

            // The audit entry has its own try block. A failure there is only logged, so it cannot
            // stop the refresh below or reach the outer error dialog.
            try
            {
                var calendarFailures = calendarResults.Count(item => item.Status == CalendarFreeBusyStatus.Failed);
                var administrativeSucceeded = result.Failed == 0 && calendarFailures == 0;
                // A success flag, a 0 or 1 code matching that flag, a summary, and failure details
                // that are empty on success.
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
            // IsBusy is cleared first, because CompareDirectories returns at once when IsBusy is
            // set.
            IsBusy = false;
            // CompareDirectories catches its own errors and clears IsBusy, and it records the
            // current pair as the compared one again.
            await CompareDirectories();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Unable to Apply Changes", ex.Message);
        }
        finally
        {
            // Runs on every exit, including validation failures and a cancelled confirmation, so
            // the progress fields always return to zero. The NotifyCounts call re-evaluates
            // CanApplySelectedChanges.
            IsApplyingChanges = false;
            SyncCurrentEmail = string.Empty;
            SyncCompletedChanges = 0;
            SyncTotalChanges = 0;
            SyncProgressPercentage = 0;
            IsBusy = false;
            NotifyCounts();
        }
    }

    /// <summary>
    /// Reads both selections once, then computes capability, message and the stored switch. The
    /// flag keeps the switch assignment from saving the loaded value back.
    /// </summary>
    private async Task RefreshCalendarSettingAsync()
    {
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;
        _loadingCalendarSetting = true;

        try
        {
            CanUseCalendarFreeBusy = source is not null && destination is not null &&
                source.Id != destination.Id && _connectorManager.SupportsCalendarAcl(source);

            // The message picks the first case that applies: missing organizations, supported, a
            // Google source without calendar delegation, then any other unsupported connector.
            CalendarFreeBusyCapabilityMessage = source is null || destination is null
                ? "Select a source and destination organization."
                : CanUseCalendarFreeBusy
                    ? "Allow destination users to see Free/Busy availability. Event details remain private."
                    : source.ConnectorType == ConnectorType.Google
                        ? "Configure a domain-wide delegated Calendar service account for the source organization."
                        : "The source connector does not support Calendar ACL management.";

            // The && chain short-circuits, so the stored setting is read only when the pair can
            // use the feature. Otherwise the switch is forced off.
            CalendarFreeBusyEnabled = CanUseCalendarFreeBusy && source is not null && destination is not null &&
                await _organizationService.IsCalendarFreeBusyEnabledAsync(source.Id, destination.Id);
        }
        finally
        {
            _loadingCalendarSetting = false;
        }
    }

    /// <summary>
    /// Saves per source and destination pair. The stored value is forced to false when the pair
    /// cannot use the feature.
    /// </summary>
    private async Task SaveCalendarSettingAsync(bool enabled)
    {
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;
        if (source is null || destination is null || source.Id == destination.Id) return;
        await _organizationService.SetCalendarFreeBusyEnabledAsync(source.Id, destination.Id, enabled && CanUseCalendarFreeBusy);
    }

    /// <summary>
    /// Queries the history store once per row, one at a time. A row with no stored state keeps its
    /// current status and error.
    /// </summary>
    private async Task LoadCalendarStatesAsync()
    {
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;
        if (source is null || destination is null) return;

        foreach (var item in _allPreviewItems)
        {
            var state = await _historyService.GetCalendarStateAsync(source.Id, item.Email, destination.Id);
            if (state is not null)
            {
                item.CalendarFreeBusyStatus = state.Status;
                item.CalendarFreeBusyError = state.LastError;
            }
        }
    }

    /// <summary>
    /// Checks the live calendar permissions in the background. The method catches every error, so
    /// the discarded task never fails. Excluded rows show "N/A". A source connector without ACL
    /// support marks every other row "Unavailable".
    /// </summary>
    private async Task RefreshActualCalendarPermissionsAsync(
        OrganizationProfile sourceOrganization,
        OrganizationProfile destinationOrganization,
        Core.Connectors.IOrganizationConnector sourceConnector)
    {
        try
        {
            if (sourceConnector is not Core.Sync.ICalendarSharingConnector calendarConnector || !calendarConnector.SupportsCalendarAcl)
            {
                foreach (var item in _allPreviewItems)
                    item.CalendarPermissionDisplay = item.Action == SyncAction.Excluded ? "N/A" : "Unavailable";
                return;
            }

            var targets = _allPreviewItems
                .Where(item => item.Action != SyncAction.Excluded)
                .ToArray();

            foreach (var item in _allPreviewItems.Where(item => item.Action == SyncAction.Excluded))
                item.CalendarPermissionDisplay = "N/A";

            // Checks are made four at a time. For example, ten targets run as batches of 4, 4 and
            // 2, and each batch finishes before the next starts.
            const int concurrency = 4;
            for (var offset = 0; offset < targets.Length; offset += concurrency)
            {
                // The final ToArray starts every task in the batch at once. Each task turns its
                // own exception into a Failed result, so Task.WhenAll always returns one pair per
                // row.
                var batch = targets.Skip(offset).Take(concurrency).ToArray().Select(async item =>
                {
                    try
                    {
                        return (item, await calendarConnector.GetFreeBusyAccessAsync(
                            item.Email,
                            destinationOrganization.Domain));
                    }
                    catch (Exception ex)
                    {
                        return (item, new WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult
                        {
                            Status = WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Failed,
                            Error = ex.Message,
                            Message = "Calendar permission verification failed."
                        });
                    }
                }).ToArray();

                foreach (var (item, result) in await Task.WhenAll(batch))
                {
                    // Enabled, AlreadyEnabled and ExistingBroaderAccess all mean the destination
                    // can see Free/Busy. For a status not listed, IsSuccess decides between "Yes"
                    // and "No".
                    item.CalendarPermissionDisplay = result.Status switch
                    {
                        WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Enabled => "Yes",
                        WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.AlreadyEnabled => "Yes",
                        WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.ExistingBroaderAccess => "Yes",
                        WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.NotConfigured => "No",
                        WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Failed => "Error",
                        _ => result.IsSuccess ? "Yes" : "No"
                    };
                }
            }
        }
        catch
        {
            // Only rows still showing "Checking..." are marked as errors, so rows already updated
            // by a finished batch keep their results.
            foreach (var item in _allPreviewItems.Where(item =>
                item.Action != SyncAction.Excluded &&
                string.Equals(item.CalendarPermissionDisplay, "Checking...", StringComparison.Ordinal)))
            {
                item.CalendarPermissionDisplay = "Error";
            }
        }
    }

    /// <summary>
    /// Grants Free/Busy access for checked rows whose contact change was verified, and returns one
    /// result per attempted row. It returns an empty list when nothing is attempted, so the
    /// caller's failure count is zero. It takes over the Sync* progress fields with its own total.
    /// </summary>
    private async Task<List<WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult>> ApplyCalendarFreeBusyAsync(
        OrganizationProfile sourceOrganization,
        OrganizationProfile destinationOrganization,
        Core.Connectors.IOrganizationConnector sourceConnector,
        IReadOnlyList<SyncPreviewItem> selected,
        SharedContactWriteResult contactResult)
    {
        var results = new List<WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult>();

        var calendarController = sourceConnector as Core.Sync.ICalendarSharingConnector;
        // Without ACL support, rows that asked for access show "Unavailable" and nothing is
        // attempted.
        if (calendarController is null || !calendarController.SupportsCalendarAcl)
        {
            foreach (var item in selected.Where(item => item.EnableCalendarFreeBusy))
                item.CalendarPermissionDisplay = "Unavailable";
            return results;
        }

        // Verified changes include both contact writes and deletes. Deleted rows never qualify,
        // because their Free/Busy flag was cleared before the writes.
        var verifiedEmails = contactResult.Changes
            .Where(change => change.Verified)
            .Select(change => change.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var targets = selected
            .Where(item => item.EnableCalendarFreeBusy &&
                verifiedEmails.Contains(item.Email))
            .ToArray();

        foreach (var item in targets)
        {
            item.CalendarFreeBusyStatus = CalendarFreeBusyStatus.Pending;
            item.CalendarPermissionDisplay = "Applying...";
        }

        // Returns only after the matching rows, if any, are marked Pending. With no targets, the
        // progress fields keep the contact phase's values.
        if (targets.Length == 0)
            return results;

        var completedCount = 0;
        SyncCompletedChanges = 0;
        SyncTotalChanges = targets.Length;
        SyncProgressPercentage = 0;

        // Four grants run at a time, as in the permission check. Each task builds its own sync
        // service and sends a single-user request.
        const int concurrency = 4;
        for (var offset = 0; offset < targets.Length; offset += concurrency)
        {
            var batch = targets.Skip(offset).Take(concurrency).ToArray().Select(async item =>
            {
                try
                {
                    var verificationService = new WorkspaceAdminTools.Services.Calendar.CalendarFreeBusySyncService(_historyService);
                    var scopes = await verificationService.ApplyAsync(
                        sourceOrganization,
                        destinationOrganization,
                        calendarController,
                        new[] { new WorkspaceAdminTools.Services.Calendar.CalendarFreeBusySyncRequest
                        {
                            UserEmail = item.Email,
                            Enabled = item.EnableCalendarFreeBusy,
                            ContactSyncSucceeded = true
                        }},
                        true);

                    // The service returns results keyed by email. A missing key is treated as a
                    // failure rather than left unreported.
                    if (scopes.TryGetValue(item.Email, out var result))
                        return (item, result);

                    return (item, new WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult
                    {
                        Status = WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Failed,
                        Error = "Calendar operation returned no result.",
                        Message = "Calendar operation returned no result."
                    });
                }
                catch (Exception ex)
                {
                    return (item, new WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult
                    {
                        Status = WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Failed,
                        Error = ex.Message,
                        Message = "Calendar operation failed."
                    });
                }
            }).ToArray();

            foreach (var (item, result) in await Task.WhenAll(batch))
            {
                item.CalendarFreeBusyStatus = result.Status;
                item.CalendarFreeBusyError = result.Error;
                item.CalendarPermissionDisplay = result.IsSuccess ? "Yes" : "Error";
                results.Add(result);

                completedCount++;
                SyncCurrentEmail = item.Email;
                SyncCompletedChanges = completedCount;
                SyncTotalChanges = targets.Length;
                // For example, 3 of 8 completed gives 37.5 percent. The count moves in batch
                // order, as each batch finishes.
                SyncProgressPercentage = completedCount * 100d / targets.Length;
            }
        }

        return results;
    }

    /// <summary>
    /// Applies access again for the highlighted row only, always with Enabled set to true, whatever
    /// its earlier flag. A connector without ACL support shows the current capability message
    /// instead.
    /// </summary>
    [RelayCommand]
    private async Task RetrySelectedCalendarFreeBusy()
    {
        var item = SelectedPreviewItem;
        var source = SelectedSourceOrganization;
        var destination = SelectedDestinationOrganization;
        if (item is null || source is null || destination is null) return;

        var connector = await _connectorManager.CreateConnectorAsync(source) as WorkspaceAdminTools.Core.Sync.ICalendarSharingConnector;
        if (connector is null || !connector.SupportsCalendarAcl)
        {
            await DialogService.ShowAsync("Calendar Free/Busy Unsupported", CalendarFreeBusyCapabilityMessage);
            return;
        }

        item.CalendarFreeBusyStatus = WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Pending;
        WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult result;
        try
        {
            var verificationService = new WorkspaceAdminTools.Services.Calendar.CalendarFreeBusySyncService(_historyService);
            var scopes = await verificationService.ApplyAsync(source, destination, connector,
                new[] { new WorkspaceAdminTools.Services.Calendar.CalendarFreeBusySyncRequest
                {
                    UserEmail = item.Email,
                    Enabled = true,
                    ContactSyncSucceeded = true
                }}, true);
            // As in the batch path, no entry for the email counts as a failure with an explanatory
            // message.
            result = scopes.TryGetValue(item.Email, out var scoped)
                ? scoped
                : new WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult
                {
                    Status = WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Failed,
                    Error = "Calendar operation returned no result.",
                    Message = "Calendar operation returned no result."
                };
        }
        catch (Exception ex)
        {
            result = new WorkspaceAdminTools.Core.Models.CalendarFreeBusyResult
            {
                Status = WorkspaceAdminTools.Core.Models.CalendarFreeBusyStatus.Failed,
                Error = ex.Message,
                Message = "Calendar operation failed."
            };
        }
        // Only the status and error are updated here. CalendarPermissionDisplay is left as it was.
        item.CalendarFreeBusyStatus = result.Status;
        item.CalendarFreeBusyError = result.Error;
        await DialogService.ShowAsync(result.IsSuccess ? "Calendar Free/Busy Updated" : "Calendar Free/Busy Failed",
            result.IsSuccess ? result.Message : result.Error);
    }


    /// <summary>
    /// Exports only PreviewItems, the rows that pass the current filters. While the demo gate is
    /// active, no file is written and a simulated path is shown.
    /// </summary>
    [RelayCommand]
    private async Task ExportPreview()
    {
        if (PreviewItems.Count == 0)
        {
            await DialogService.ShowAsync("Nothing to Export", "Run a comparison first.");
            return;
        }

        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            var simulatedFileName = $"Compare-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            await DialogService.ShowAsync(
                "Export Complete — Demo",
                $"Simulated export of {PreviewItems.Count:N0} row(s).\n\n" +
                $"Displayed location: /Demo Exports/Directory Sync/{simulatedFileName}\n\n" +
                "No file was written and no production data was used.");
            return;
        }

        try
        {
            // A blank export folder falls back to a fixed relative path. CreateDirectory does
            // nothing when the folder already exists.
            var folder = string.IsNullOrWhiteSpace(ExportFolder)
                ? "/Demo Exports/Directory Sync"
                : ExportFolder.Trim();

            Directory.CreateDirectory(folder);

            // The name is unique only to the second, and WriteAllTextAsync replaces any file with
            // the same name.
            var fileName = $"Compare-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            var filePath = Path.Combine(folder, fileName);

            var builder = new StringBuilder();
            builder.AppendLine(
                "Selected,Action,Display Name,Email,Department,Title,Changed Fields," +
                "Current Display Name,New Display Name," +
                "Current Department,New Department," +
                "Current Title,New Title," +
                "Current Phone,New Phone,Excluded Reason");

            foreach (var item in PreviewItems)
            {
                builder.AppendLine(string.Join(",",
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

            await File.WriteAllTextAsync(filePath, builder.ToString());

            await DialogService.ShowAsync(
                "Export Complete",
                $"Saved {PreviewItems.Count:N0} row(s) to:\n{filePath}");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Quotes every field and doubles any embedded quotes. A value starting with =, +, -, @, a tab
    /// or a carriage return gets a leading apostrophe, so spreadsheet programs show it as text
    /// instead of reading a formula. For example, -5 becomes "'-5" and He said "hi" becomes "He
    /// said ""hi""".
    /// </summary>
    private static string Csv(string? value)
    {
        var text = value ?? string.Empty;
        if (text.Length > 0 &&
            text[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Checks only visible rows that can be applied. Rows hidden by a filter or search keep their
    /// state.
    /// </summary>
    [RelayCommand]
    private void SelectAllVisible()
    {
        foreach (var item in PreviewItems.Where(item =>
            item.Action is SyncAction.Create or SyncAction.Update or SyncAction.Deleted))
        {
            item.IsSelected = true;
        }

        NotifyCounts();
    }

    /// <summary>
    /// Replaces the whole selection across all rows, hidden ones included. Only Create rows are
    /// left checked, and everything else is unchecked.
    /// </summary>
    [RelayCommand]
    private void SelectCreates()
    {
        foreach (var item in _allPreviewItems)
            item.IsSelected = item.Action == SyncAction.Create;

        NotifyCounts();
        ApplyFilter();
    }

    [RelayCommand]
    private void SelectUpdates()
    {
        foreach (var item in _allPreviewItems)
            item.IsSelected = item.Action == SyncAction.Update;

        NotifyCounts();
        ApplyFilter();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var item in _allPreviewItems)
            item.IsSelected = false;

        NotifyCounts();
        ApplyFilter();
    }

    /// <summary>
    /// The ToList snapshot matters because each checkbox change can refilter and clear PreviewItems
    /// while "selected only" is on. Enumerating the live collection would then fail.
    /// </summary>
    [RelayCommand]
    private void InvertSelection()
    {
        foreach (var item in PreviewItems.Where(item =>
            item.Action is SyncAction.Create or SyncAction.Update or SyncAction.Deleted).ToList())
        {
            item.IsSelected = !item.IsSelected;
        }

        NotifyCounts();
    }

    /// <summary>
    /// Builds the visible list from the master list in this order: hide NoChange rows, search,
    /// action filter, then selected-only. The LINQ chain is lazy and runs only in the final loop.
    /// </summary>
    private void ApplyFilter()
    {
        PreviewItems.Clear();

        IEnumerable<SyncPreviewItem> filtered = _allPreviewItems;

        if (!ShowNoChangeResults)
        {
            filtered = filtered.Where(item =>
                item.Action != SyncAction.NoChange);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Matches a trimmed, case-insensitive substring in name, email, department, title or
            // changed fields. For example, "sales" matches a department of "Sales Ops".
            var search = SearchText.Trim();

            filtered = filtered.Where(item =>
                item.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Department.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.ChangedFieldsDisplay.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Any value not listed, including "All results", keeps the rows unchanged.
        filtered = SelectedActionFilter switch
        {
            "Creates only" => filtered.Where(item => item.Action == SyncAction.Create),
            "Updates only" => filtered.Where(item => item.Action == SyncAction.Update),
            "Deleted only" => filtered.Where(item => item.Action == SyncAction.Deleted),
            "No Change only" => filtered.Where(item => item.Action == SyncAction.NoChange),
            "Excluded only" => filtered.Where(item => item.Action == SyncAction.Excluded),
            _ => filtered
        };

        if (SelectedOnly)
        {
            filtered = filtered.Where(item => item.IsSelected);
        }

        foreach (var item in filtered)
        {
            PreviewItems.Add(item);
        }
    }

    /// <summary>
    /// None of the computed count and selection properties raise their own change events, so this
    /// method raises them all after any change in rows or checks.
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
}

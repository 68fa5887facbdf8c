/*
 * Loads sync-run history, Calendar permission audit actions and per-run contact search terms from
 * SyncHistoryService, keeps full copies in private lists, and projects filtered views into the
 * observable collections the page binds to. RefreshAsync fills the master lists, then both filters
 * rebuild Runs and CalendarActions from the shared SearchText. Selecting a run starts a background
 * load of that run's contact changes. A version counter makes sure only the newest of overlapping
 * loads fills Changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services.History;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class DirectorySyncHistoryViewModel : ViewModelBase
{
    private readonly SyncHistoryService _historyService = new();
    /// <summary>
    /// Unfiltered master copies. The filters always rebuild the visible collections from these, so
    /// narrowing and widening the search never loses records.
    /// </summary>
    private readonly List<SyncRunRecord> _allRuns = [];
    private readonly List<SyncChangeRecord> _allChanges = [];
    private readonly List<CalendarSyncActionRecord> _allCalendarActions = [];
    /// <summary>
    /// Incremented at the start of every change load. A load whose captured value no longer matches
    /// has been superseded and discards its results.
    /// </summary>
    private int _changeLoadVersion;

    public string Title => "History";

    public ObservableCollection<SyncRunRecord> Runs { get; } = [];

    public ObservableCollection<SyncChangeRecord> Changes { get; } = [];

    public ObservableCollection<CalendarSyncActionRecord> CalendarActions { get; } = [];

    [ObservableProperty]
    private SyncRunRecord? _selectedRun;

    [ObservableProperty]
    private SyncChangeRecord? _selectedChange;

    [ObservableProperty]
    private CalendarSyncActionRecord? _selectedCalendarAction;

    [ObservableProperty]
    private string _changeStatusText = "Select a synchronization run.";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusText = "Loading synchronization history...";

    [ObservableProperty]
    private string _calendarStatusText = "Loading Calendar audit history...";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private int _totalRuns;

    [ObservableProperty]
    private int _totalCreated;

    [ObservableProperty]
    private int _totalUpdated;

    [ObservableProperty]
    private int _totalFailed;

    [ObservableProperty]
    private string _averageDuration = "—";
    /// <summary>
    /// Maps a run Id to text gathered from that run's contacts, so a search can match runs by
    /// contact. Runs with no entry match only on their own fields.
    /// </summary>
    private IReadOnlyDictionary<long, string> _runContactSearchTerms =
        new Dictionary<long, string>();

    partial void OnSelectedRunChanged(SyncRunRecord? value)
    {
        // Property setters cannot await, so loading starts without being awaited. A quick change
        // of selection can start a second load while the first is still running; only the latest
        // load writes to the change lists.
        _ = LoadSelectedRunChangesAsync(value);
    }

    /// <summary>
    /// Both views are refiltered on every keystroke, so they always reflect the same search text.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyRunFilter();
        ApplyCalendarFilter();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Re-entrant refreshes are ignored rather than queued.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Loading synchronization history...";

            // Only the Id is kept, because the record instances are replaced by the reload and the
            // old object would not be found in Runs.
            var selectedRunId = SelectedRun?.Id;
            // All three loads finish before any list is touched. If one throws, the previous data
            // and totals stay in place and only StatusText changes.
            var records = await _historyService.LoadRunsAsync();
            var calendarActions = await _historyService.LoadCalendarActionsAsync();
            _runContactSearchTerms = await _historyService.LoadRunContactSearchTermsAsync();

            _allCalendarActions.Clear();
            _allCalendarActions.AddRange(calendarActions);

            _allRuns.Clear();
            _allRuns.AddRange(records);
            ApplyRunFilter();
            ApplyCalendarFilter();

            // Totals come from the unfiltered list, so they do not change with the search.
            TotalRuns = _allRuns.Count;
            TotalCreated = _allRuns.Sum(run => run.Created);
            TotalUpdated = _allRuns.Sum(run => run.Updated);
            TotalFailed = _allRuns.Sum(run => run.Failed);
            // The mean duration is shown as minutes and seconds, e.g. runs of 60 000 and 121 000
            // ms average 90 500 ms, shown as 01:30.
            AverageDuration = _allRuns.Count == 0
                ? "—"
                : TimeSpan.FromMilliseconds(_allRuns.Average(run => run.DurationMilliseconds))
                    .ToString(@"mm\:ss");

            // This overrides the fallback chosen inside ApplyRunFilter. If the previously selected
            // Id is no longer in the filtered Runs, the selection ends up null rather than the
            // first run.
            SelectedRun = selectedRunId.HasValue
                ? Runs.FirstOrDefault(run => run.Id == selectedRunId.Value)
                : Runs.FirstOrDefault();
        }
        catch (Exception exception)
        {
            StatusText = $"Unable to load history: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSelectedRunChangesAsync(SyncRunRecord? run)
    {
        // Clearing happens synchronously before the await, so the old run's changes disappear as
        // soon as the selection changes.
        var loadVersion = ++_changeLoadVersion;
        _allChanges.Clear();
        Changes.Clear();
        SelectedChange = null;

        if (run is null)
        {
            ChangeStatusText = "Select a synchronization run.";
            return;
        }

        try
        {
            ChangeStatusText = "Loading contact changes...";
            var changes = await _historyService.LoadChangesAsync(run.Id);
            // A newer selection started another load while this one awaited, so this result is
            // stale and must not be appended.
            if (loadVersion != _changeLoadVersion)
            {
                return;
            }

            _allChanges.AddRange(changes);

            foreach (var change in changes)
            {
                Changes.Add(change);
            }

            SelectedChange = Changes.FirstOrDefault();
            ChangeStatusText = changes.Count == 0
                ? "No per-contact records were stored for this run."
                : $"Loaded {changes.Count:N0} contact record(s).";
        }
        catch (Exception exception)
        {
            ChangeStatusText = $"Unable to load contact changes: {exception.Message}";
        }
    }

    /// <summary>
    /// Rebuilds Runs from _allRuns using the trimmed search text, matched case-insensitively
    /// against display fields, the yyyy-MM-dd start date and the run's contact terms. Typing
    /// 2024-05 matches every run started in that month.
    /// </summary>
    private void ApplyRunFilter()
    {
        Runs.Clear();

        IEnumerable<SyncRunRecord> filteredRuns = _allRuns;

        // Whitespace-only text counts as no filter.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();

            filteredRuns = filteredRuns.Where(run =>
                run.Direction.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                run.Result.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                run.Errors.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                run.StartedDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                run.FinishedDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                run.StartedAt.ToString("yyyy-MM-dd").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (
                    _runContactSearchTerms.TryGetValue(run.Id, out var contactTerms) &&
                    contactTerms.Contains(search, StringComparison.OrdinalIgnoreCase)
                ));
        }

        foreach (var run in filteredRuns)
        {
            Runs.Add(run);
        }

        // A selection hidden by the filter is dropped first, so the next line can fall back to the
        // first visible run. Assigning SelectedRun starts a change load.
        if (SelectedRun is not null &&
            !Runs.Any(run => run.Id == SelectedRun.Id))
        {
            SelectedRun = null;
        }

        SelectedRun ??= Runs.FirstOrDefault();

        // With 10 runs recorded and 3 matching, this reads "Showing 3 of 10 synchronization
        // run(s)". With none recorded at all, the empty-history message wins regardless of the
        // search.
        StatusText = _allRuns.Count == 0
            ? "No synchronization runs have been recorded yet."
            : string.IsNullOrWhiteSpace(SearchText)
                ? $"Loaded {Runs.Count:N0} synchronization run(s)."
                : $"Showing {Runs.Count:N0} of {_allRuns.Count:N0} synchronization run(s).";
    }

    /// <summary>
    /// Mirrors ApplyRunFilter for Calendar actions, matching user, organization, domain, result,
    /// ACL rule, error and timestamp fields. It has no contact-term lookup, and changing its
    /// selection starts no extra load.
    /// </summary>
    private void ApplyCalendarFilter()
    {
        CalendarActions.Clear();

        IEnumerable<CalendarSyncActionRecord> filteredActions = _allCalendarActions;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();

            filteredActions = filteredActions.Where(action =>
                action.SourceUserDisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.SourceUserEmail.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.SourceOrganizationName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.DestinationOrganizationName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.DestinationDomain.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.Result.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.AclRuleId.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.Error.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.TimestampDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                action.Timestamp.ToString("yyyy-MM-dd").Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var action in filteredActions)
        {
            CalendarActions.Add(action);
        }

        // Selection is compared by Id, so an action that is still visible stays selected after
        // refiltering.
        if (SelectedCalendarAction is not null &&
            !CalendarActions.Any(action => action.Id == SelectedCalendarAction.Id))
        {
            SelectedCalendarAction = null;
        }

        SelectedCalendarAction ??= CalendarActions.FirstOrDefault();

        // Counts follow the same pattern as the run status: total recorded versus currently shown.
        CalendarStatusText = _allCalendarActions.Count == 0
            ? "No Calendar permission actions have been recorded yet."
            : string.IsNullOrWhiteSpace(SearchText)
                ? $"Loaded {CalendarActions.Count:N0} Calendar permission action(s)."
                : $"Showing {CalendarActions.Count:N0} of {_allCalendarActions.Count:N0} Calendar permission action(s).";
    }
}

/*
 * Runs the reports page. The user picks a named report and runs it against the active
 * organization, can watch progress and stop the run, and can export the loaded rows as CSV. User
 * reports go through ReportService. The Groups report runs GroupReportService on a background task
 * and streams rows through progress callbacks. Each run is tied to an organization view scope from
 * the base class and to its own cancellation source in _reportCancellation, so updates from a
 * superseded run are dropped. Changes to SelectedReport, IsBusy and the group counters re-raise
 * the derived display properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class ReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Shared organization context: ContextChanged keeps OrganizationName current, and Current
    /// supplies the organization a run uses.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    private readonly FeatureAvailabilityService _availability = new();
    /// <summary>
    /// Cancellation source of the latest run, or null when none is running; callbacks and the
    /// finally block compare against it by reference to tell whether they still belong to that run.
    /// </summary>
    private CancellationTokenSource? _reportCancellation;
    public IReportService ReportService { get; } = new ReportService();
    public ObservableCollection<GroupReportRow> GroupResults { get; } = new();
    public ObservableCollection<UserReportRow> Results { get; } = new();
    /// <summary>
    /// Keep user-facing report names stable: they are matched by
    /// <see cref="CurrentReportType"/> and <see cref="IsGroupsReport"/>.
    /// </summary>
    public ObservableCollection<string> UserReports { get; } = new()
    {
        "All Users",
        "Suspended Users",
        "2-Step Verification Status",
        "Last Login",
        "User Email & Aliases",
        "Google IDs",
        "Groups"
    };

    [ObservableProperty]
    private string _selectedReport = "All Users";

    protected override bool UsesOrganizationScope => true;

    protected override void ResetOrganizationViewState()
    {
        _reportCancellation?.Cancel();
        _reportCancellation = null;

        // Cancel first so stale work cannot resume while switching organizations.
        base.ResetOrganizationViewState();
        CompletedGroups = 0;
        TotalGroups = 0;
        Results?.Clear();
        GroupResults?.Clear();
        // The generated setter raises OnSelectedReportChanged only when the value actually
        // differs, so a page already on "All Users" skips that handler.
        SelectedReport = "All Users";
        OrganizationName = "No organization selected";
        StatusText = "Choose a report and click Run report.";
        IsBusy = false;
    }

    protected override void ResetOrganizationBusyState()
    {
        // The organization root already cancelled the report. Do not call the
        // domain reset because it also clears loaded rows and selected report.
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
    protected override bool UsesPageScope => false;

    public bool IsGroupsReport => SelectedReport == "Groups";
    public bool IsUserReport => !IsGroupsReport;
    /// <summary>
    /// False while a run is busy, so rows streamed in by group progress don't count until IsBusy
    /// returns to false; it checks only the collection matching the selected report.
    /// </summary>
    public bool HasResults => !IsBusy && (IsGroupsReport ? GroupResults.Count > 0 : Results.Count > 0);
    public bool IsGroupReportRunning => IsBusy && IsGroupsReport;
    /// <summary>
    /// The discovery phase: a groups run is busy but no progress update has reported a total yet.
    /// </summary>
    public bool IsDiscoveringGroups => IsGroupReportRunning && TotalGroups == 0;
    /// <summary>
    /// For example, 37 completed of 150 gives 24.67, which GroupProgressText shows as "37 of 150
    /// groups (25%)"; a zero total yields 0 instead of dividing by zero.
    /// </summary>
    public double GroupProgressPercentage => TotalGroups == 0 ? 0 : CompletedGroups * 100.0 / TotalGroups;
    public string GroupProgressText => TotalGroups == 0
        ? "Loading group directory…"
        : $"{CompletedGroups:N0} of {TotalGroups:N0} groups ({GroupProgressPercentage:0}%)";

    [ObservableProperty]
    private int _completedGroups;

    [ObservableProperty]
    private int _totalGroups;

    [ObservableProperty]
    private string _organizationName = "No organization selected";

    [ObservableProperty]
    private string _statusText = "Choose a report and click Run report.";

    [ObservableProperty]
    private bool _isBusy;

    public ReportsViewModel()
    {
        // This only refreshes the displayed name; clearing report state on an organization switch
        // is left to ResetOrganizationViewState.
        _context.ContextChanged += (_, e) =>
            OrganizationName = e.Snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
        OrganizationName = _context.Current.ActiveOrganization?.DisplayName ?? "No organization selected";
    }

    /// <summary>
    /// These computed properties have no setters of their own, so each counter change must raise
    /// them explicitly.
    /// </summary>
    private void NotifyProgress()
    {
        OnPropertyChanged(nameof(GroupProgressPercentage));
        OnPropertyChanged(nameof(GroupProgressText));
        OnPropertyChanged(nameof(IsDiscoveringGroups));
    }

    /// <summary>
    /// Any unmatched name, including "All Users" and "Groups", maps to AllUsers; a Groups run never
    /// reads this value.
    /// </summary>
    public UserReportType CurrentReportType => SelectedReport switch
    {
        "Suspended Users" => UserReportType.SuspendedUsers,
        "2-Step Verification Status" => UserReportType.TwoStepVerification,
        "Last Login" => UserReportType.LastLogin,
        "User Email & Aliases" => UserReportType.UserEmailAliases,
        "Google IDs" => UserReportType.GoogleIds,
        _ => UserReportType.AllUsers
    };

    partial void OnSelectedReportChanged(string value)
    {
        // Avoid displaying rows from the previous report while the user is
        // still choosing another report type.
        Results.Clear();
        GroupResults.Clear();
        CompletedGroups = 0;
        TotalGroups = 0;
        // Every flag raised here is computed from SelectedReport or the cleared collections.
        OnPropertyChanged(nameof(IsGroupsReport));
        OnPropertyChanged(nameof(IsUserReport));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(IsGroupReportRunning));
    }
    /// <summary>
    /// IsBusy feeds all three derived flags, so each toggle re-raises them.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(IsGroupReportRunning));
        OnPropertyChanged(nameof(IsDiscoveringGroups));
    }

    partial void OnCompletedGroupsChanged(int value) => NotifyProgress();
    partial void OnTotalGroupsChanged(int value) => NotifyProgress();

    /// <summary>
    /// Only the groups export applies visibleColumns; user exports ignore it and format by
    /// CurrentReportType.
    /// </summary>
    public string ExportCsv(IEnumerable<string>? visibleColumns = null)
        => IsGroupsReport
            ? GroupReportService.ToCsv(GroupResults, visibleColumns)
            : ReportService.ToCsv(Results, CurrentReportType);

    [RelayCommand]
    private void CancelReport()
    {
        // Rows completed so far are kept and remain available to export.
        _reportCancellation?.Cancel();
        // This only requests cancellation; the running RunReport catches the resulting exception
        // and sets the final status and IsBusy.
        StatusText = "Stopping report; completed groups will remain available to export…";
    }

    [RelayCommand]
    public async Task RunReport()
    {
        // Stale-organization exceptions from the scope checks propagate to the outer catch, which
        // absorbs them.
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // A run requested while another is busy is ignored, not queued.
            if (IsBusy) return;

        var organization = _context.Current.ActiveOrganization;
        if (organization is null)
        {
            await scope.Await(DialogService.ShowAsync("Organization Required", "Select an organization before running a report."));
            return;
        }

        // The feature check happens before any rows or counters are cleared, so a refused run
        // leaves the previous results on screen.
        var availability = _availability.Get(organization, "reports", "Reports");
        if (!availability.CanUse)
        {
            StatusText = availability.Message;
            await scope.Await(DialogService.ShowAsync("Reports Unavailable", availability.Message));
            return;
        }

            // Storing the source in the field lets CancelReport and ResetOrganizationViewState
            // cancel it; the using disposes it when the method returns.
            using var cancellation = new CancellationTokenSource();
            _reportCancellation = cancellation;
            // Captured so the status text names the report that started, even if the selection
            // changes mid-run.
            var report = SelectedReport;
            try
            {
                IsBusy = true;
                StatusText = $"Running {report} for {organization.DisplayName}…";
                Results.Clear();
                GroupResults.Clear();
                CompletedGroups = 0;
                TotalGroups = 0;

            if (IsGroupsReport)
            {
                var progress = new Progress<GroupReportProgress>(update =>
                {
                    // Progress<T> callbacks can still arrive after an organization switch or a
                    // newer run, so those updates are discarded.
                    if (!scope.IsCurrent || !ReferenceEquals(_reportCancellation, cancellation)) return;
                    TotalGroups = update.Total;
                    // Math.Max stops the counter from moving backwards if updates arrive out of
                    // order (12 then 10 stays 12); rows with an email already listed are skipped.
                    CompletedGroups = Math.Max(CompletedGroups, update.Completed);
                    if (update.Row is not null && !GroupResults.Any(row => row.Email == update.Row.Email))
                        GroupResults.Add(update.Row);
                    StatusText = GroupProgressText + " — " + update.Message;
                });
                // Passing the token to Task.Run as well means a cancel before the task starts
                // cancels it without running the service.
                var rows = await scope.Await(Task.Run(() => new GroupReportService().RunAsync(organization, cancellation.Token, progress), cancellation.Token));
                // The service's final list replaces the streamed rows, so content and order come
                // from the completed result.
                GroupResults.Clear(); foreach (var row in rows) GroupResults.Add(row);
                CompletedGroups = rows.Count;
                TotalGroups = rows.Count;
                // For example, 40 rows with 3 whose settings or members status starts with
                // "Unavailable" gives "Groups: 40 of 40 completed. 3 with unavailable details; see
                // status columns."
                var unavailable = rows.Count(group => group.SettingsStatus.StartsWith("Unavailable") || group.MembersStatus.StartsWith("Unavailable"));
                StatusText = $"Groups: {rows.Count:N0} of {rows.Count:N0} completed." +
                    (unavailable > 0 ? $" {unavailable:N0} with unavailable details; see status columns." : " Ready to export.");
                // Each row is stamped with the run outcome in its "Report status" field.
                foreach (var row in GroupResults) row.Fields["Report status"] = StatusText;
                NotificationService.ShowSuccess("Groups report ready", StatusText);
            }
            else
            {
                var rows = await scope.Await(ReportService.RunUserReportAsync(organization, CurrentReportType, cancellation.Token));
                foreach (var row in rows) Results.Add(row);
                StatusText = $"{report}: {Results.Count:N0} result(s).";
            }
        }
        catch (OperationCanceledException ex) when (cancellation.IsCancellationRequested && scope.IsCurrent)
        {
            // This exception carries the rows finished before the stop and the real total; other
            // cancellations keep the rows already streamed in.
            if (ex is GroupReportCanceledException canceled)
            {
                GroupResults.Clear();
                foreach (var row in canceled.CompletedRows) GroupResults.Add(row);
                CompletedGroups = canceled.CompletedRows.Count;
                TotalGroups = canceled.TotalGroups;
            }
            StatusText = $"Report stopped. {GroupResults.Count:N0} of {TotalGroups:N0} completed groups available to export (partial report).";
            foreach (var row in GroupResults) row.Fields["Report status"] = StatusText;
        }
        catch (Exception ex) when (ex is not StaleOrganizationViewException)
        {
            // If the organization changed while the run was failing, this rethrows to the outer
            // catch instead of reporting a failure for the old organization.
            scope.ThrowIfStale();
            StatusText = "Report failed: " + ex.Message;
            foreach (var row in GroupResults) row.Fields["Report status"] = "Partial report. " + StatusText;
            NotificationService.ShowError("Could not run report", ex.Message);
        }
        finally
        {
            // The field is cleared only while it still points at this run's source, so a newer
            // run's source is kept.
            if (ReferenceEquals(_reportCancellation, cancellation)) _reportCancellation = null;
            // When the scope is stale, ResetOrganizationViewState has already set IsBusy to false
            // for the new organization.
            if (scope.IsCurrent) IsBusy = false;
        }
        }
        catch (StaleOrganizationViewException)
        {
            // An organization switch cancelled this report and cleared its state;
            // swallow the stale-operation exception so it is not left unobserved.
        }
    }
}

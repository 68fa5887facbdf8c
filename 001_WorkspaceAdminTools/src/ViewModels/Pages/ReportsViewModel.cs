/*
 * Runs one of six fixed user reports for the active organization and shows the rows in Results.
 * The view model listens to the shared organization context. On a change it updates the shown
 * name, bumps a version counter and clears the results. RunReport captures that counter before
 * awaiting and drops the rows if the organization changed meanwhile. A run needs an active
 * organization and a passing "reports" availability check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class ReportsViewModel : ViewModelBase
{
    private readonly OrganizationContextService _context =
        OrganizationContextService.Instance;
    private readonly FeatureAvailabilityService _availability = new();

    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Incremented on every context change; RunReport compares it across its await to detect stale
    /// results.
    /// </summary>
    private int _contextVersion;

    public IReportService ReportService { get; } = new ReportService(null);
    public ObservableCollection<UserReportRow> Results { get; } = new();
    /// <summary>
    /// These strings must match the CurrentReportType cases exactly; any other text runs as All
    /// Users.
    /// </summary>
    public ObservableCollection<string> UserReports { get; } = new()
    {
        "All Users", "Suspended Users", "2-Step Verification Status",
        "Last Login", "User Email & Aliases", "Google IDs"
    };
    [ObservableProperty] private string _selectedReport = "All Users";
    [ObservableProperty] private string _organizationName = "No organization selected";
    [ObservableProperty] private string _statusText = "Choose a report and click Run report.";

    public ReportsViewModel()
    {
        // The version is bumped here, so a report still running for the previous organization
        // discards its rows.
        _context.ContextChanged += (_, e) =>
        {
            OrganizationName = e.Snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
            _contextVersion++;
            Results.Clear();
        };
        // The handler only covers later changes, so the name is read once from the current
        // snapshot.
        OrganizationName = _context.Current.ActiveOrganization?.DisplayName ?? "No organization selected";
    }

    /// <summary>
    /// For example "Last Login" maps to LastLogin; "All Users" and any unlisted text fall to
    /// AllUsers.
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

    [RelayCommand]
    public async Task RunReport()
    {
        // A second run while one is in progress returns immediately.
        if (IsBusy) return;
        var org = _context.Current.ActiveOrganization;
        if (org is null)
        {
            await DialogService.ShowAsync("Organization Required", "Select an organization before running a report.");
            return;
        }
        var availability = _availability.Get(org, "reports", "Reports", true);
        // A refusal is shown twice, in the status line and in a dialog.
        if (!availability.CanUse)
        {
            StatusText = availability.Message;
            await DialogService.ShowAsync("Reports Unavailable", availability.Message);
            return;
        }
        try
        {
            IsBusy = true;
            StatusText = $"Running {SelectedReport} for {org.DisplayName}…";
            // The report type is fixed before the await, so changing the selection mid-run does
            // not change which report runs.
            var reportType = CurrentReportType;
            var version = _contextVersion;
            IReadOnlyList<UserReportRow> rows = await ReportService.RunUserReportAsync(org, reportType);
            // For example, version 3 is captured and a context change makes it 4 during the run,
            // so the rows are dropped and the prompt is restored.
            if (version != _contextVersion)
            {
                StatusText = "Choose a report and click Run report.";
                return;
            }
            Results.Clear();
            foreach (var row in rows) Results.Add(row);
            StatusText = $"{SelectedReport}: {Results.Count:N0} result(s).";
        }
        catch (Exception ex)
        {
            // The status line stays short; the exception message goes only to the dialog.
            StatusText = "Report failed.";
            await DialogService.ShowAsync("Could not Run Report", ex.Message);
        }
        finally { IsBusy = false; }
    }
}

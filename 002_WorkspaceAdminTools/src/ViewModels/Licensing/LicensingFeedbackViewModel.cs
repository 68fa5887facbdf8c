/*
 * Lists cloud feedback reports and lets an admin filter them, change a report's status and add or
 * edit comments. RefreshAsync loads all reports into Reports, rebuilds the organization filter
 * list and calls ApplyFilters, which rebuilds FilteredReports from Reports. Changing any filter or
 * the search text re-runs ApplyFilters through the generated change hooks. Status and comment
 * changes go through Apply or EditCommentAsync, which swap the server's updated report into
 * Reports, re-filter and reselect it by ReportId. Each operation builds a new
 * WorkspaceAuditApiClient from the shared identity service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingFeedbackViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;

    [ObservableProperty] private CloudFeedbackReport? _selectedReport;
    public ObservableCollection<CloudFeedbackReport> Reports { get; } = [];
    public ObservableCollection<CloudFeedbackReport> FilteredReports { get; } = [];
    public ObservableCollection<CloudFeedbackTimelineItem> Timeline { get; } = [];
    public ObservableCollection<string> OrganizationFilters { get; } = ["All"];
    /// <summary>
    /// Statuses are the values that can be saved to a report, while StatusFilters adds "All" for
    /// filtering only.
    /// </summary>
    public string[] Statuses { get; } = ["New", "Reviewing", "Planned", "Resolved", "Closed"];
    public string[] TypeFilters { get; } = ["All", "Bug", "Feedback", "Feature Request"];
    public string[] StatusFilters { get; } = ["All", "New", "Reviewing", "Planned", "Resolved", "Closed"];
    [ObservableProperty] private string _selectedStatus = "New";
    [ObservableProperty] private string _selectedTypeFilter = "All";
    [ObservableProperty] private string _selectedOrganizationFilter = "All";
    [ObservableProperty] private string _selectedStatusFilter = "All";
    [ObservableProperty] private string _searchText = "";
    public bool HasSelectedReport => SelectedReport is not null;
    [ObservableProperty] private string _newComment = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "Feedback is ready.";

    public LicensingFeedbackViewModel(GoogleIdentityService identity) => _identity = identity;

    partial void OnSelectedReportChanged(CloudFeedbackReport? value)
    {
        // With no selection the status picker falls back to "New".
        SelectedStatus = value?.Status ?? "New";
        Timeline.Clear();
        if (value?.Timeline is not null) foreach (var item in value.Timeline) Timeline.Add(item);
        // HasSelectedReport is computed, so its change must be raised by hand whenever
        // SelectedReport changes.
        OnPropertyChanged(nameof(HasSelectedReport));
    }
    partial void OnSelectedTypeFilterChanged(string value) => ApplyFilters();
    partial void OnSelectedOrganizationFilterChanged(string value) => ApplyFilters();
    partial void OnSelectedStatusFilterChanged(string value) => ApplyFilters();
    partial void OnSearchTextChanged(string value) => ApplyFilters();
    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var reports = await client.GetFeedbackReportsAsync();
            // The id is taken before the list is reloaded because the selection is later restored
            // by ReportId, not by object reference.
            var selectedId = SelectedReport?.ReportId;
            Reports.Clear(); foreach (var report in reports) Reports.Add(report);
            OrganizationFilters.Clear();
            OrganizationFilters.Add("All");
            // Blank organization names are grouped under "No organization", the same label
            // ApplyFilters matches on, and case-insensitive Distinct means "Acme" and "ACME" yield
            // one entry.
            foreach (var organization in Reports
                .Select(x => string.IsNullOrWhiteSpace(x.OrganizationName) ? "No organization" : x.OrganizationName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                OrganizationFilters.Add(organization);
            }
            // Resetting a vanished organization to "All" fires its change hook, which runs
            // ApplyFilters before the explicit call below.
            if (!OrganizationFilters.Contains(SelectedOrganizationFilter)) SelectedOrganizationFilter = "All";
            ApplyFilters();
            // If the previously selected report is gone or filtered out, the selection becomes
            // null.
            SelectedReport = selectedId is null ? null : FilteredReports.FirstOrDefault(x => x.ReportId == selectedId);
            StatusText = $"{FilteredReports.Count:N0} of {Reports.Count:N0} feedback report(s).";
        }
        catch (Exception ex) { StatusText = "Unable to load feedback: " + ex.Message; }
        finally { IsBusy = false; }
    }
    private void ApplyFilters()
    {
        // Each filter that is not "All" adds another lazy Where, so the filters combine with AND.
        var filtered = (IEnumerable<CloudFeedbackReport>)Reports;
        if (!string.Equals(SelectedTypeFilter, "All", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => string.Equals(x.Type, SelectedTypeFilter, StringComparison.OrdinalIgnoreCase));
        if (!string.Equals(SelectedOrganizationFilter, "All", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => string.Equals(string.IsNullOrWhiteSpace(x.OrganizationName) ? "No organization" : x.OrganizationName, SelectedOrganizationFilter, StringComparison.OrdinalIgnoreCase));
        if (!string.Equals(SelectedStatusFilter, "All", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => string.Equals(x.Status, SelectedStatusFilter, StringComparison.OrdinalIgnoreCase));
        // The trimmed search text matches subject, email or display name case-insensitively, and a
        // null field never matches.
        var search = SearchText?.Trim() ?? "";
        if (search.Length > 0)
            filtered = filtered.Where(x => (x.Subject?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) || (x.SubmittedByEmail?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) || (x.SubmittedByDisplayName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        FilteredReports.Clear();
        foreach (var report in filtered) FilteredReports.Add(report);
        // With 10 loaded reports and 3 passing the filters this reads "3 of 10 feedback
        // report(s).".
        StatusText = $"{FilteredReports.Count:N0} of {Reports.Count:N0} feedback report(s).";
    }
    [RelayCommand]
    private async Task SaveStatusAsync()
    {
        // No server call is made when the chosen status equals the current one, ignoring case.
        if (SelectedReport is null || string.Equals(SelectedStatus, SelectedReport.Status, StringComparison.OrdinalIgnoreCase)) return;
        await Apply(async client => await client.UpdateFeedbackReportAsync(SelectedReport.ReportId, SelectedStatus), "Status updated.");
    }

    [RelayCommand]
    private async Task AddCommentAsync()
    {
        if (SelectedReport is null || string.IsNullOrWhiteSpace(NewComment)) return;
        // The trimmed text is captured before the await so the value sent is fixed.
        var comment = NewComment.Trim();
        await Apply(async client => await client.AddFeedbackCommentAsync(SelectedReport.ReportId, comment), "Comment added.");
        // Apply catches its own errors, so the input box is cleared whether or not the server
        // accepted the comment.
        NewComment = "";
    }

    /// <summary>
    /// Returns true only after the server accepts the edit, and false when there is no selection,
    /// the item is not an editable comment, the text is blank or the call throws.
    /// </summary>
    public async Task<bool> EditCommentAsync(CloudFeedbackTimelineItem item, string text)
    {
        if (SelectedReport is null || !item.IsComment || !item.CanEdit || string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var updated = await client.EditFeedbackCommentAsync(SelectedReport.ReportId, item.ItemId, text.Trim());
            // The report is found by reference, and if it is not in Reports (index -1) the list is
            // left unchanged while the selection is still updated.
            var index = Reports.IndexOf(SelectedReport);
            if (index >= 0) Reports[index] = updated;
            ApplyFilters();
            // Falling back to the updated object keeps the report selected even when the current
            // filters exclude it from FilteredReports.
            SelectedReport = FilteredReports.FirstOrDefault(x => x.ReportId == updated.ReportId) ?? updated;
            StatusText = "Comment updated.";
            return true;
        }
        catch (Exception ex)
        {
            StatusText = "Unable to update feedback: " + ex.Message;
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Passes a fresh client to the given action and expects the updated report back, reporting
    /// errors in StatusText instead of throwing.
    /// </summary>
    private async Task Apply(Func<WorkspaceAuditApiClient, Task<CloudFeedbackReport>> action, string message)
    {
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var updated = await action(client);
            var index = Reports.IndexOf(SelectedReport);
            if (index >= 0) Reports[index] = updated;
            ApplyFilters();
            SelectedReport = FilteredReports.FirstOrDefault(x => x.ReportId == updated.ReportId) ?? updated;
            // The success message replaces the count text that ApplyFilters just wrote.
            StatusText = message;
        }
        catch (Exception ex) { StatusText = "Unable to update feedback: " + ex.Message; }
        finally { IsBusy = false; }
    }
}

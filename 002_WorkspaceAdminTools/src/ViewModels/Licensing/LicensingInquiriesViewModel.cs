/*
 * Loads license inquiries from the audit API into a master list and shows a filtered, newest-first
 * copy in Inquiries. It also lets the user edit the selected inquiry's status and internal note.
 * RefreshAsync replaces the master list, and changes to the search text or status filter re-run
 * ApplyFilter. SaveInquiry sends the edit, puts the returned record into the master list and
 * selects it again. Opening an organization is handed to a callback that the host sets.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingInquiriesViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Master list from the last refresh; Inquiries is rebuilt from it on every filter pass, so
    /// edits must be written here to survive refiltering.
    /// </summary>
    private readonly List<CloudLicenseInquiry> _all = [];
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// The value "All" turns off status filtering; any other value is matched against item status,
    /// ignoring case.
    /// </summary>
    [ObservableProperty] private string _selectedStatusFilter = "All";
    [ObservableProperty] private CloudLicenseInquiry? _selectedInquiry;
    [ObservableProperty] private string _editStatus = "Open";
    [ObservableProperty] private string _internalNote = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "License inquiries ready.";

    public LicensingInquiriesViewModel(GoogleIdentityService identity)
    {
        _identity = identity;
    }

    public ObservableCollection<CloudLicenseInquiry> Inquiries { get; } = [];
    public IReadOnlyList<string> StatusFilters { get; } = ["All", "Open", "In Progress", "Resolved"];
    public IReadOnlyList<string> EditableStatuses { get; } = ["Open", "In Progress", "Resolved"];
    /// <summary>
    /// Set by the host; while it is null, the OpenOrganization command returns without doing
    /// anything.
    /// </summary>
    public Func<string, Task>? OpenOrganizationAction { get; set; }
    public bool HasSelectedInquiry => SelectedInquiry is not null;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            var inquiries = await new WorkspaceAuditApiClient(_identity).GetLicenseInquiriesAsync();
            _all.Clear();
            _all.AddRange(inquiries);
            ApplyFilter();
            // The open count matches "Open" exactly and with case, unlike ApplyFilter; for
            // example, 3 open of 10 loaded gives "3 open inquiry(s), 10 total."
            StatusText = $"{_all.Count(item => item.Status == "Open"):N0} open inquiry(s), {_all.Count:N0} total.";
        }
        catch (Exception ex)
        {
            StatusText = "Unable to load license inquiries: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies the status filter, then the trimmed search across six text fields, where a blank
    /// query keeps everything. It then clears Inquiries and refills it sorted by CreatedUtc, newest
    /// first.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<CloudLicenseInquiry> filtered = _all;
        if (!string.Equals(SelectedStatusFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(item => string.Equals(item.Status, SelectedStatusFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (query.Length > 0)
        {
            filtered = filtered.Where(item =>
                item.OrganizationName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.OrganizationDomain.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.ContactEmail.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.RequesterEmail.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.InquiryType.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.Description.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        Inquiries.Clear();
        foreach (var inquiry in filtered.OrderByDescending(item => item.CreatedUtc))
        {
            Inquiries.Add(inquiry);
        }
    }

    [RelayCommand]
    private async Task SaveInquiry()
    {
        if (SelectedInquiry is null) return;
        try
        {
            IsBusy = true;
            var updated = await new WorkspaceAuditApiClient(_identity)
                .UpdateLicenseInquiryAsync(SelectedInquiry.InquiryId, EditStatus, InternalNote);
            // If the returned id is not in the master list, the list is left alone, but the record
            // still becomes the selection.
            var index = _all.FindIndex(item => item.InquiryId == updated.InquiryId);
            if (index >= 0)
            {
                _all[index] = updated;
            }

            // Setting the selection runs OnSelectedInquiryChanged, which reloads the edit fields
            // from the record the server returned.
            SelectedInquiry = updated;
            // An inquiry whose new status no longer passes the current filter drops out of
            // Inquiries, yet it stays selected.
            ApplyFilter();
            StatusText = "Inquiry updated.";
        }
        catch (Exception ex)
        {
            StatusText = "Unable to update inquiry: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenOrganization()
    {
        if (SelectedInquiry is null || OpenOrganizationAction is null) return;
        await OpenOrganizationAction(SelectedInquiry.OrganizationId);
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedStatusFilterChanged(string value) => ApplyFilter();
    partial void OnSelectedInquiryChanged(CloudLicenseInquiry? value)
    {
        // With no selection, the edit fields reset to "Open" and an empty note.
        EditStatus = value?.Status ?? "Open";
        InternalNote = value?.InternalNote ?? "";
        // HasSelectedInquiry is computed and not generated, so it has to be raised by hand
        // whenever the selection changes.
        OnPropertyChanged(nameof(HasSelectedInquiry));
    }
}

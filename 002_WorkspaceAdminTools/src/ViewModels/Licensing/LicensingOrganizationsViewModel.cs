/*
 * Loads registered licensing organizations from the cloud audit API into a private master list,
 * then fills the bound Organizations collection with the entries matching the status filter and
 * search text, sorted by display name. Selecting an organization fetches its detail, switches the
 * view from list to detail and fills LicenseHistory; BackToOrganizations clears that state and
 * returns to the list. The edit and assign commands pass the selected organization id to a
 * host-supplied OpenLicensesAction. IsBusy and StatusText report progress and errors for both
 * network calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingOrganizationsViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Unfiltered copy from the last successful refresh; Organizations is rebuilt from it whenever
    /// a filter changes, with no refetch.
    /// </summary>
    private readonly List<CloudRegisteredLicensingOrganization> _all = [];

    public LicensingOrganizationsViewModel(GoogleIdentityService identity)
    {
        _identity = identity;
    }

    public ObservableCollection<CloudRegisteredLicensingOrganization> Organizations { get; } = [];
    public ObservableCollection<CloudRegisteredOrganizationLicense> LicenseHistory { get; } = [];
    /// <summary>
    /// Matched case-insensitively against each item's LicenseStatus; "All" skips the status test.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } = ["All", "Active", "Expired", "Pending", "Suspended", "Revoked", "No License"];

    /// <summary>
    /// Receives the organization id and a flag that is true for a new license; both license
    /// commands return early while this is null.
    /// </summary>
    public Func<string, bool, Task>? OpenLicensesAction { get; set; }

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _selectedStatusFilter = "All";

    [ObservableProperty]
    private CloudRegisteredLicensingOrganization? _selectedOrganization;

    [ObservableProperty]
    private CloudRegisteredLicensingOrganizationDetail? _selectedDetail;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = "Registered organizations ready.";

    /// <summary>
    /// Both derive from SelectedDetail and raise no change events of their own, so code that
    /// changes SelectedDetail raises them explicitly.
    /// </summary>
    public bool IsListVisible => SelectedDetail is null;
    public bool IsDetailVisible => SelectedDetail is not null;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var items = await client.GetRegisteredLicensingOrganizationsAsync();
            // Replaced only after the fetch succeeds; on an exception the previous list and
            // filtered view stay as they were.
            _all.Clear();
            _all.AddRange(items);
            ApplyFilter();
            StatusText = $"{_all.Count:N0} registered organization(s).";
        }
        catch (Exception ex)
        {
            StatusText = "Unable to load registered organizations: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedStatusFilterChanged(string value) => ApplyFilter();

    partial void OnSelectedOrganizationChanged(CloudRegisteredLicensingOrganization? value)
    {
        // A null selection, set by BackToOrganizations or after a failed load, opens nothing. The
        // task is not awaited; its exceptions are caught inside OpenOrganizationAsync.
        if (value is not null)
            _ = OpenOrganizationAsync(value);
    }

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<CloudRegisteredLicensingOrganization> filtered = _all;

        // The status and text filters combine: with "Active" and "acme", only active items with
        // "acme" in any of the six fields, in any case, remain.
        if (!string.Equals(SelectedStatusFilter, "All", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(item => string.Equals(item.LicenseStatus, SelectedStatusFilter, StringComparison.OrdinalIgnoreCase));

        if (query.Length > 0)
        {
            filtered = filtered.Where(item =>
                item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.PrimaryDomain.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.OrganizationCode.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.OrganizationId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.ProductName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.PlanName.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Cleared and refilled in place, so bindings to this collection instance stay valid.
        Organizations.Clear();
        foreach (var item in filtered.OrderBy(item => item.DisplayName))
            Organizations.Add(item);
    }

    private async Task OpenOrganizationAsync(CloudRegisteredLicensingOrganization organization)
    {
        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var detail = await client.GetRegisteredLicensingOrganizationAsync(organization.OrganizationId);
            SelectedDetail = detail;
            LicenseHistory.Clear();
            // Newest license start first.
            foreach (var record in detail.Licenses.OrderByDescending(item => item.StartsUtc))
                LicenseHistory.Add(record);
            OnPropertyChanged(nameof(IsListVisible));
            OnPropertyChanged(nameof(IsDetailVisible));
        }
        catch (Exception ex)
        {
            StatusText = "Unable to load organization detail: " + ex.Message;
            // Clearing the selection lets the user pick the same organization again to retry; the
            // resulting null change opens nothing.
            SelectedOrganization = null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BackToOrganizations()
    {
        SelectedDetail = null;
        SelectedOrganization = null;
        LicenseHistory.Clear();
        OnPropertyChanged(nameof(IsListVisible));
        OnPropertyChanged(nameof(IsDetailVisible));
    }

    [RelayCommand]
    private async Task EditCurrentLicense()
    {
        if (SelectedDetail is null || OpenLicensesAction is null)
            return;
        // False asks the host to edit the current license; AssignNewLicense passes true.
        await OpenLicensesAction(SelectedDetail.OrganizationId, false);
    }

    [RelayCommand]
    private async Task AssignNewLicense()
    {
        if (SelectedDetail is null || OpenLicensesAction is null)
            return;
        await OpenLicensesAction(SelectedDetail.OrganizationId, true);
    }
}

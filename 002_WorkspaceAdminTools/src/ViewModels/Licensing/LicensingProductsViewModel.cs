/*
 * Lets an administrator edit a catalog of licensing products fetched through
 * WorkspaceAuditApiClient. Selecting a product copies its values into the editable properties
 * through OnSelectedProductChanged, and clearing the selection resets them. Saving creates a
 * product when nothing is selected and updates the selected one otherwise, then reloads the list
 * and reselects the saved item by its code. Archiving asks for confirmation, clears the selection
 * and reloads. Every command reports its outcome in StatusText and raises IsBusy while it waits on
 * the service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingProductsViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;
    public LicensingProductsViewModel(GoogleIdentityService identity) { _identity = identity; }
    /// <summary>
    /// Computed from SelectedProduct, so it has no generated change notification;
    /// OnSelectedProductChanged raises it by hand.
    /// </summary>
    public bool IsEditing => SelectedProduct is not null;
    public ObservableCollection<CloudLicenseProduct> Products { get; } = new();
    [ObservableProperty] private CloudLicenseProduct? _selectedProduct;
    [ObservableProperty] private string _productCode = "", _displayName = "", _description = "";
    [ObservableProperty] private bool _isActive = true, _canBeAddOn, _isBusy;
    [ObservableProperty] private string _statusText = "Product catalog ready.";

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // The list is cleared only after the fetch returns, so a failed load keeps the previous
        // items on screen. On success the status becomes the count, e.g. "3 product(s).".
        try { IsBusy = true; var items = await new WorkspaceAuditApiClient(_identity).GetLicenseProductsAsync(); Products.Clear(); foreach (var item in items) Products.Add(item); StatusText = $"{Products.Count:N0} product(s)."; }
        catch (Exception exception) { StatusText = "Unable to load products: " + exception.Message; }
        finally { IsBusy = false; }
    }
    [RelayCommand] private void NewProduct() { SelectedProduct = null; ClearEditor(); StatusText = "Creating a new product."; }

    [RelayCommand]
    private async Task SaveProductAsync()
    {
        // The code is trimmed and upper-cased before validation, so " ab-1 " is saved as "AB-1",
        // and a code of only spaces fails the required check.
        var code = ProductCode.Trim().ToUpperInvariant(); var name = DisplayName.Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name)) { StatusText = "Product code and product name are required."; return; }
        var request = new SaveCloudLicenseProduct { ProductCode = code, DisplayName = name, Description = Description.Trim(), CanBeAddOn = CanBeAddOn, IsActive = IsActive };
        try
        {
            IsBusy = true; var client = new WorkspaceAuditApiClient(_identity);
            // No selection means the editor holds a new product, so a null SelectedProduct chooses
            // create and anything else chooses update by ProductId.
            if (SelectedProduct is null) { await client.CreateLicenseProductAsync(request); StatusText = "Created " + name + "."; }
            else { await client.UpdateLicenseProductAsync(SelectedProduct.ProductId, request); StatusText = "Updated " + name + "."; }
            // RefreshAsync replaces the Created/Updated status with the product count and lowers
            // IsBusy in its own finally. The saved item is then found by a case-insensitive match
            // on code; if none matches, the selection becomes null and the editor is cleared.
            await RefreshAsync(); SelectedProduct = Products.FirstOrDefault(item => string.Equals(item.ProductCode, code, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) { StatusText = "Unable to save product: " + exception.Message; }
        finally { IsBusy = false; }
    }
    [RelayCommand]
    private async Task ArchiveProductAsync() 
    {
        if (SelectedProduct is null) { StatusText = "Select a product first."; return; }
        if (!await DialogService.ConfirmHighImpactAsync(
            "Archive product?",
            "Licensing Product",
            SelectedProduct.DisplayName,
            "The product will remain in licensing history but cannot be used for new plans or licenses.",
            "Archive product")) return;
        // The ProductId is read before the selection is cleared, and clearing it also empties the
        // editor. The status is set after the reload, so "Product archived." replaces the count
        // that RefreshAsync writes.
        try { IsBusy = true; await new WorkspaceAuditApiClient(_identity).ArchiveLicenseProductAsync(SelectedProduct.ProductId); SelectedProduct = null; await RefreshAsync(); StatusText = "Product archived."; }
        catch (Exception exception) { StatusText = "Unable to archive product: " + exception.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Resets to the same defaults as the field initializers: empty text, IsActive true, CanBeAddOn
    /// false.
    /// </summary>
    private void ClearEditor() { ProductCode = ""; DisplayName = ""; Description = ""; CanBeAddOn = false; IsActive = true; }
    /// <summary>
    /// Hook generated for the SelectedProduct property; it is called after each change to it.
    /// </summary>
    partial void OnSelectedProductChanged(CloudLicenseProduct? value) { OnPropertyChanged(nameof(IsEditing)); if (value is null) { ClearEditor(); return; } ProductCode = value.ProductCode; DisplayName = value.DisplayName; Description = value.Description; CanBeAddOn = value.CanBeAddOn; IsActive = value.IsActive; }
}

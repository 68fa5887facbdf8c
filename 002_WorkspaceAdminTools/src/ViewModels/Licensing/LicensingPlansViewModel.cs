/*
 * Edits a catalog of license plans through a remote API client. RefreshAsync loads the active
 * products and all plans into observable collections. Selecting a plan copies its fields into the
 * editable properties, and NewPlan resets them to defaults. SavePlanAsync validates the fields,
 * then creates or updates depending on whether a plan is selected, reloads, and reselects the plan
 * by SKU. Changes to the term type and the assignment model cascade into the duration and seat
 * fields, and each command reports its outcome through StatusText instead of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingPlansViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;

    [ObservableProperty]
    private CloudLicensePlan? _selectedPlan;

    [ObservableProperty]
    private CloudLicenseProduct? _selectedProduct;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// This is computed, not generated, so OnSelectedPlanChanged raises its change notification by
    /// hand.
    /// </summary>
    public bool IsEditing => SelectedPlan is not null;

    /// <summary>
    /// Change notifications for IsAnnual and IsPerUser are raised in OnTermTypeChanged and
    /// OnAssignmentModelChanged.
    /// </summary>
    public bool IsAnnual => string.Equals(TermType, "Annual", StringComparison.OrdinalIgnoreCase);

    public bool IsPerUser => string.Equals(AssignmentModel, "PerUser", StringComparison.OrdinalIgnoreCase);

    public ObservableCollection<CloudLicenseProduct> Products { get; } = [];

    public ObservableCollection<CloudLicensePlan> Plans { get; } = [];

    public IReadOnlyList<string> TermTypes { get; } = ["Annual", "Perpetual"];

    public IReadOnlyList<string> AssignmentModels { get; } = ["Organization", "PerUser"];

    public IReadOnlyList<string> DurationUnits { get; } = ["Days", "Months", "Years"];

    [ObservableProperty]
    private string _skuCode = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _termType = "Annual";

    [ObservableProperty]
    private string _assignmentModel = "Organization";

    /// <summary>
    /// SavePlanAsync does not send this field; it recomputes months from DurationValue and
    /// DurationUnit.
    /// </summary>
    [ObservableProperty]
    private int _durationMonths = 12;

    [ObservableProperty]
    private int _durationValue = 1;

    [ObservableProperty]
    private string _durationUnit = "Years";

    [ObservableProperty]
    private int _defaultSeatCount = 1;

    [ObservableProperty]
    private bool _allowsAddOns = true;

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private string _statusText = "Plan catalog ready.";

    public LicensingPlansViewModel(GoogleIdentityService identity)
    {
        _identity = identity;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            // A fresh client is built from the identity service on every command.
            var client = new WorkspaceAuditApiClient(_identity);
            var products = await client.GetLicenseProductsAsync();
            var plans = await client.GetLicensePlansAsync();
            Products.Clear();
            // Only active products are listed, so selecting a plan whose product is inactive
            // leaves SelectedProduct null, and saving it is refused with "Select a product."
            foreach (var product in products.Where(item => item.IsActive)) Products.Add(product);
            Plans.Clear();
            foreach (var plan in plans) Plans.Add(plan);
            // N0 adds group separators, so 1200 plans shows as "1,200" under an English culture.
            StatusText = $"{Plans.Count:N0} plan(s) across {Products.Count:N0} active product(s).";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to load plans: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void NewPlan()
    {
        // Clearing the selection first makes SavePlanAsync create rather than update, and
        // OnSelectedPlanChanged returns early on null, so it does not fight the resets below.
        SelectedPlan = null;
        SelectedProduct = Products.FirstOrDefault();
        SkuCode = string.Empty;
        DisplayName = string.Empty;
        Description = string.Empty;
        TermType = "Annual";
        AssignmentModel = "Organization";
        DurationMonths = 12;
        DurationValue = 1;
        DurationUnit = "Years";
        // Seats stay 0 while the assignment is Organization; switching to PerUser makes
        // OnAssignmentModelChanged raise this to 1.
        DefaultSeatCount = 0;
        AllowsAddOns = true;
        IsActive = true;
        StatusText = "Creating a new plan.";
    }

    [RelayCommand]
    private async Task SavePlanAsync()
    {
        if (SelectedProduct is null)
        {
            StatusText = "Select a product.";
            return;
        }

        // The SKU is normalized, so " ab-1 " is sent as "AB-1", and that form is used again to
        // reselect the plan after saving.
        var sku = SkuCode.Trim().ToUpperInvariant();
        var name = DisplayName.Trim();
        if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(name))
        {
            StatusText = "SKU code and plan name are required.";
            return;
        }

        // Fields that do not apply are zeroed: a non-annual term sends 0 months, a value of 0 and
        // an empty unit, and a non-PerUser plan sends 0 seats.
        var request = new SaveCloudLicensePlan
        {
            ProductId = SelectedProduct.ProductId,
            SkuCode = sku,
            DisplayName = name,
            Description = Description.Trim(),
            TermType = TermType,
            AssignmentModel = AssignmentModel,
            DurationMonths = IsAnnual
                ? ConvertDurationToCompatibilityMonths(DurationValue, DurationUnit)
                : 0,
            DurationValue = IsAnnual ? Math.Max(1, DurationValue) : 0,
            DurationUnit = IsAnnual ? DurationUnit : "",
            DefaultSeatCount = IsPerUser ? DefaultSeatCount : 0,
            AllowsAddOns = AllowsAddOns,
            IsActive = IsActive
        };

        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            if (SelectedPlan is null)
            {
                await client.CreateLicensePlanAsync(request);
            }
            else
            {
                await client.UpdateLicensePlanAsync(SelectedPlan.PlanId, request);
            }

            // Reloading replaces both collections, so the selection is found again by a
            // case-insensitive SKU match; that selection repopulates the editor, and no match
            // leaves it null.
            await RefreshAsync();
            SelectedPlan = Plans.FirstOrDefault(item =>
                string.Equals(item.SkuCode, sku, StringComparison.OrdinalIgnoreCase));
            StatusText = $"Saved {name}.";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to save plan: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Converts the chosen duration to whole months. A value below 1 is clamped to 1. For example,
    /// 2 Years gives 24, 5 Months gives 5, and 45 Days gives ceil(1.5) = 2. 10 Days gives 1, and an
    /// unrecognized unit is treated as months. The checked multiply throws OverflowException
    /// instead of wrapping.
    /// </summary>
    private static int ConvertDurationToCompatibilityMonths(int durationValue, string durationUnit)
    {
        var normalizedValue = Math.Max(1, durationValue);
        var unit = durationUnit?.Trim() ?? "";
        if (string.Equals(unit, "Years", StringComparison.OrdinalIgnoreCase))
        {
            return checked(normalizedValue * 12);
        }

        if (string.Equals(unit, "Months", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedValue;
        }

        if (string.Equals(unit, "Days", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Max(1, (int)Math.Ceiling(normalizedValue / 30d));
        }

        return normalizedValue;
    }

    [RelayCommand]
    private async Task ArchivePlanAsync()
    {
        if (SelectedPlan is null)
        {
            StatusText = "Select a plan first.";
            return;
        }

        // If the user declines the confirmation, the method returns with nothing changed.
        if (!await DialogService.ConfirmHighImpactAsync(
            "Archive plan?",
            "Licensing Plan",
            SelectedPlan.DisplayName,
            "Existing licenses will retain their issued terms, but this plan cannot be used for new licenses.",
            "Archive plan",
            null))
        {
            return;
        }

        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).ArchiveLicensePlanAsync(SelectedPlan.PlanId);
            // The selection is cleared before the reload, so the editor leaves edit mode; the null
            // early return keeps the old field values visible.
            SelectedPlan = null;
            await RefreshAsync();
            StatusText = "Plan archived.";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to archive plan: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedPlanChanged(CloudLicensePlan? value)
    {
        OnPropertyChanged(nameof(IsEditing));
        if (value is null) return;
        // The product is matched by exact ordinal id. If it is not among the loaded active
        // products, SelectedProduct becomes null.
        SelectedProduct = Products.FirstOrDefault(product => string.Equals(product.ProductId, value.ProductId, StringComparison.Ordinal));
        SkuCode = value.SkuCode;
        DisplayName = value.DisplayName;
        Description = value.Description;
        TermType = value.TermType;
        AssignmentModel = value.AssignmentModel;
        // This is assigned after TermType, so the stored months override whatever
        // OnTermTypeChanged set while TermType changed.
        DurationMonths = value.DurationMonths;
        // Plans without a stored DurationValue fall back to their month count. For example, 0 and
        // 24 months loads as 24, and the blank unit then becomes "Months".
        DurationValue = value.DurationValue > 0 ? value.DurationValue : Math.Max(1, value.DurationMonths);
        DurationUnit = string.IsNullOrWhiteSpace(value.DurationUnit) ? "Months" : value.DurationUnit;
        // This is assigned after AssignmentModel, so the stored seat count overrides the default
        // applied by OnAssignmentModelChanged.
        DefaultSeatCount = value.DefaultSeatCount;
        AllowsAddOns = value.AllowsAddOns;
        IsActive = value.IsActive;
    }

    partial void OnTermTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsAnnual));
        // A non-annual term zeroes the months. Switching back to Annual restores 12 only when the
        // months are not positive.
        if (!IsAnnual) DurationMonths = 0;
        else if (DurationMonths <= 0) DurationMonths = 12;
    }

    partial void OnAssignmentModelChanged(string value)
    {
        OnPropertyChanged(nameof(IsPerUser));
        // Leaving PerUser zeroes the seats, and entering it lifts a non-positive count to 1.
        if (!IsPerUser) DefaultSeatCount = 0;
        else if (DefaultSeatCount <= 0) DefaultSeatCount = 1;
    }
}

/*
 * Backs a licensing screen for issuing licenses to organizations, attaching add-ons to an issued
 * license and changing the status of either. RefreshAsync loads organizations, products, plans and
 * issued licenses through a WorkspaceAuditApiClient. It splits products into base and add-on lists
 * and keeps every plan in _allPlans. Selection-change hooks then cascade: product to its active
 * plans, plan to seat count and expiry preview, license to its add-ons. Each change command builds
 * a fresh client, calls the service, reloads what it touched and reports progress or errors
 * through IsBusy and StatusText.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingLicensesViewModel : ViewModelBase
{
    /// <summary>
    /// Every operation builds a new WorkspaceAuditApiClient from this service instead of keeping
    /// one client.
    /// </summary>
    private readonly GoogleIdentityService _identity;
    [ObservableProperty] private CloudLicensingOrganization? _selectedOrganization;
    [ObservableProperty] private CloudLicenseProduct? _selectedProduct;
    [ObservableProperty] private CloudLicensePlan? _selectedPlan;
    [ObservableProperty] private CloudIssuedLicense? _selectedLicense;
    [ObservableProperty] private CloudLicenseProduct? _selectedAddOnProduct;
    [ObservableProperty] private CloudLicensePlan? _selectedAddOnPlan;
    [ObservableProperty] private CloudIssuedLicenseAddOn? _selectedAddOn;
    [ObservableProperty] private bool _useCustomAddOnDates;
    /// <summary>
    /// Expiry preview, recomputed for annual plans by OnSelectedPlanChanged and OnStartsOnChanged
    /// and null for other plans; IssueLicenseAsync overwrites it with the value it actually sends.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _expiresOn;
    /// <summary>
    /// When true, IssueLicenseAsync parses CustomLicenseStartText and CustomLicenseEndText instead
    /// of using now plus the plan's duration.
    /// </summary>
    [ObservableProperty] private bool _useCustomLicenseDates;
    /// <summary>
    /// These computed flags are false when nothing is selected and raise no change notice
    /// themselves; the OnXChanged hooks below raise them by name.
    /// </summary>
    public bool IsPerUser => string.Equals(SelectedPlan?.AssignmentModel, "PerUser", StringComparison.OrdinalIgnoreCase);
    public bool IsAnnual => string.Equals(SelectedPlan?.TermType, "Annual", StringComparison.OrdinalIgnoreCase);
    public bool SelectedLicenseAllowsAddOns => SelectedLicense?.AllowsAddOns == true;
    /// <summary>
    /// Depends on two properties, so it is re-announced from both OnSelectedLicenseChanged and
    /// OnIsAssigningLicenseChanged.
    /// </summary>
    public bool IsViewingLicenseDetails => SelectedLicense != null && !IsAssigningLicense;
    public bool IsAddOnPerUser => string.Equals(SelectedAddOnPlan?.AssignmentModel, "PerUser", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Full plan list from the last refresh; Plans and AddOnPlans are rebuilt from it whenever the
    /// matching product selection changes.
    /// </summary>
    private readonly List<CloudLicensePlan> _allPlans = [];

    public ObservableCollection<CloudLicensingOrganization> Organizations { get; } = [];
    public ObservableCollection<CloudLicenseProduct> Products { get; } = [];
    public ObservableCollection<CloudLicensePlan> Plans { get; } = [];
    public ObservableCollection<CloudIssuedLicense> Licenses { get; } = [];
    public ObservableCollection<CloudLicenseProduct> AddOnProducts { get; } = [];
    public ObservableCollection<CloudLicensePlan> AddOnPlans { get; } = [];
    public ObservableCollection<CloudIssuedLicenseAddOn> AssignedAddOns { get; } = [];
    /// <summary>
    /// The same strings are passed unchanged to the status update calls.
    /// </summary>
    public IReadOnlyList<string> LicenseStatuses { get; } = ["Active", "Suspended", "Revoked"];
    [ObservableProperty] private string _selectedLicenseStatus = "Active";
    [ObservableProperty] private string _selectedAddOnStatus = "Active";
    [ObservableProperty] private DateTimeOffset _addOnStartsOn = DateTimeOffset.Now;
    [ObservableProperty] private string _customAddOnStartText = "";
    [ObservableProperty] private string _customAddOnEndText = "";
    /// <summary>
    /// Sent only for per-user add-on plans, raised to at least 1.
    /// </summary>
    [ObservableProperty] private int _addOnSeatCount = 1;
    [ObservableProperty] private DateTimeOffset _startsOn = DateTimeOffset.Now;
    [ObservableProperty] private string _customLicenseStartText = "";
    [ObservableProperty] private string _customLicenseEndText = "";
    /// <summary>
    /// Filled from the plan default by OnSelectedPlanChanged; sent only for per-user plans, raised
    /// to at least 1.
    /// </summary>
    [ObservableProperty] private int _seatCount = 1;
    [ObservableProperty] private bool _isAssigningLicense;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "License assignments ready.";

    public LicensingLicensesViewModel(GoogleIdentityService identity) => _identity = identity;

    /// <summary>
    /// Reloads first so the lookup uses current data. With beginAssign it opens the new-license
    /// form; otherwise it selects that organization's first license. An unknown id leaves
    /// SelectedOrganization null.
    /// </summary>
    public async Task OpenForOrganizationAsync(string organizationId, bool beginAssign)
    {
        await RefreshAsync();
        SelectedOrganization = Organizations.FirstOrDefault(item => string.Equals(item.OrganizationId, organizationId, StringComparison.Ordinal));
        if (beginAssign)
        {
            BeginAssignLicenseCommand.Execute(null);
            return;
        }
        SelectedLicense = Licenses.FirstOrDefault(item => string.Equals(item.OrganizationId, organizationId, StringComparison.Ordinal));
        // A non-null license already clears IsAssigningLicense in OnSelectedLicenseChanged; this
        // line covers the no-license case by opening the assign form.
        IsAssigningLicense = SelectedLicense is null;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            // The four requests run one after another, and no collection is cleared until all
            // succeed, so a failure keeps the previous contents and only updates StatusText.
            var client = new WorkspaceAuditApiClient(_identity);
            var organizations = await client.GetLicensingOrganizationsAsync();
            var products = await client.GetLicenseProductsAsync();
            var plans = await client.GetLicensePlansAsync();
            var issued = await client.GetIssuedLicensesAsync();
            Organizations.Clear();
            foreach (var item in organizations) Organizations.Add(item);
            Products.Clear();
            // Inactive products are dropped from both lists; products that can be add-ons appear
            // only in AddOnProducts.
            foreach (var item in products.Where(product => product.IsActive && !product.CanBeAddOn)) Products.Add(item);
            // Must be filled before any product selection changes below, because the
            // product-change hooks filter plans from _allPlans.
            _allPlans.Clear();
            _allPlans.AddRange(plans);
            AddOnProducts.Clear();
            foreach (var item in products.Where(product => product.IsActive && product.CanBeAddOn)) AddOnProducts.Add(item);
            // ??= keeps an existing selection and only fills an empty one.
            SelectedAddOnProduct ??= AddOnProducts.FirstOrDefault();
            Licenses.Clear();
            foreach (var license in issued)
            {
                // Mutates each returned license so the list shows the organization's display name,
                // falling back to the raw id when no organization matches.
                license.OrganizationName = organizations.FirstOrDefault(organization => string.Equals(organization.OrganizationId, license.OrganizationId, StringComparison.Ordinal))?.DisplayName ?? license.OrganizationId;
                Licenses.Add(license);
            }
            SelectedOrganization ??= Organizations.FirstOrDefault();
            // The product is replaced when it is null, can be an add-on, or its id is no longer
            // among active base products. Replacing it rebuilds Plans through
            // OnSelectedProductChanged.
            if (SelectedProduct is null || SelectedProduct.CanBeAddOn || !Products.Any(product => string.Equals(product.ProductId, SelectedProduct.ProductId, StringComparison.Ordinal)))
                SelectedProduct = Products.FirstOrDefault();
            // N0 groups thousands in the current culture, e.g. 1234 shows as "1,234" under en-US.
            StatusText = $"{Licenses.Count:N0} issued license(s).";
        }
        catch (Exception ex) { StatusText = "Unable to load licenses: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void BeginAssignLicense()
    {
        // Clearing the license first also clears the add-on list; a null license leaves
        // IsAssigningLicense alone, so the next line decides the mode.
        SelectedLicense = null;
        IsAssigningLicense = true;
        SelectedOrganization ??= Organizations.FirstOrDefault();
        SelectedProduct ??= Products.FirstOrDefault();
        // Resetting the start also refreshes ExpiresOn through OnStartsOnChanged when the plan is
        // annual.
        StartsOn = DateTimeOffset.Now;
        UseCustomLicenseDates = false;
        CustomLicenseStartText = "";
        CustomLicenseEndText = "";
        StatusText = "Configure the new license.";
    }

    [RelayCommand]
    private async Task IssueLicenseAsync()
    {
        // All three selections are required before any dates are worked out.
        if (SelectedOrganization is null) { StatusText = "Select an organization."; return; }
        if (SelectedProduct is null) { StatusText = "Select a product."; return; }
        if (SelectedPlan is null) { StatusText = "Select a plan."; return; }

        DateTimeOffset startsOn;
        DateTimeOffset? expiresOn;
        // Custom mode requires a start in yyyy-MM-dd HH:mm local time. A blank end means no
        // expiry, and a given end must be strictly later than the start.
        if (UseCustomLicenseDates)
        {
            if (!TryParseLocalDateTime(CustomLicenseStartText, out startsOn))
            {
                StatusText = "Enter the custom start as YYYY-MM-DD HH:mm.";
                return;
            }

            if (string.IsNullOrWhiteSpace(CustomLicenseEndText))
            {
                expiresOn = null;
            }
            else
            {
                if (!TryParseLocalDateTime(CustomLicenseEndText, out var parsedEnd))
                {
                    StatusText = "Enter the custom end as YYYY-MM-DD HH:mm.";
                    return;
                }

                expiresOn = parsedEnd;
            }

            if (expiresOn.HasValue && expiresOn.Value <= startsOn)
            {
                StatusText = "The custom end must be after the custom start.";
                return;
            }
        }
        else
        {
            // Default mode starts now; only annual plans get an expiry, all others are open-ended.
            startsOn = DateTimeOffset.Now;
            expiresOn = IsAnnual ? CalculateExpiration(startsOn, SelectedPlan) : null;
        }

        // Setting StartsOn fires OnStartsOnChanged, which may recompute ExpiresOn from the plan;
        // assigning ExpiresOn afterwards makes the custom end win.
        StartsOn = startsOn;
        ExpiresOn = expiresOn;
        // Dates go out as UTC. SeatCount is null unless the plan is per-user, where a count of 0
        // or less becomes 1.
        var request = new IssueCloudLicenseRequest
        {
            OrganizationId = SelectedOrganization.OrganizationId,
            ProductId = SelectedProduct.ProductId,
            PlanId = SelectedPlan.PlanId,
            StartsUtc = startsOn.UtcDateTime,
            ExpiresUtc = expiresOn?.UtcDateTime,
            SeatCount = IsPerUser ? Math.Max(1, SeatCount) : null
        };
        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).IssueLicenseAsync(request);
            // Ids are captured before RefreshAsync because the refresh may replace
            // SelectedProduct.
            var issuedOrganizationId = SelectedOrganization.OrganizationId;
            var issuedProductId = SelectedProduct.ProductId;
            await RefreshAsync();
            // Reselects the first license in the reloaded list with the same organization and
            // product; with several such licenses this is the first in service order.
            SelectedLicense = Licenses.FirstOrDefault(item =>
                string.Equals(item.OrganizationId, issuedOrganizationId, StringComparison.Ordinal) &&
                string.Equals(item.ProductId, issuedProductId, StringComparison.Ordinal));
            IsAssigningLicense = false;
            StatusText = $"License issued to {SelectedOrganization.DisplayName}.";
        }
        catch (Exception ex) { StatusText = "Unable to issue license: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// These fixed-status commands skip the confirmation that ApplyLicenseStatusAsync asks for.
    /// </summary>
    [RelayCommand]
    private async Task ActivateAsync() => await SetStatusAsync("Active");

    [RelayCommand]
    private async Task SuspendAsync() => await SetStatusAsync("Suspended");

    [RelayCommand]
    private async Task RevokeAsync() => await SetStatusAsync("Revoked");

    /// <summary>
    /// Does not touch IsBusy. On failure the current add-on list is kept and the error goes to
    /// StatusText, so callers can discard the task without losing the exception.
    /// </summary>
    private async Task RefreshAddOnsAsync()
    {
        if (SelectedLicense is null) { AssignedAddOns.Clear(); return; }
        try
        {
            var items = await new WorkspaceAuditApiClient(_identity).GetIssuedLicenseAddOnsAsync(SelectedLicense.LicenseId);
            AssignedAddOns.Clear();
            foreach (var item in items) AssignedAddOns.Add(item);
        }
        catch (Exception ex) { StatusText = "Unable to load add-ons: " + ex.Message; }
    }

    /// <summary>
    /// Checks that the base license allows add-ons before sending. The start comes from
    /// AddOnStartsOn, and no expiry is included in the request.
    /// </summary>
    [RelayCommand]
    private async Task AssignAddOnAsync()
    {
        if (SelectedLicense is null) { StatusText = "Select a base license first."; return; }
        if (!SelectedLicense.AllowsAddOns) { StatusText = "The selected base license does not allow add-ons."; return; }
        if (SelectedAddOnProduct is null || SelectedAddOnPlan is null) { StatusText = "Select an add-on product and plan."; return; }
        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).AssignIssuedLicenseAddOnAsync(SelectedLicense.LicenseId, new AssignCloudLicenseAddOnRequest
            {
                ProductId = SelectedAddOnProduct.ProductId,
                PlanId = SelectedAddOnPlan.PlanId,
                StartsUtc = AddOnStartsOn.UtcDateTime,
                SeatCount = IsAddOnPerUser ? Math.Max(1, AddOnSeatCount) : null
            });
            // Only the add-on list is reloaded; the license list stays as it was.
            await RefreshAddOnsAsync();
            StatusText = $"Assigned {SelectedAddOnProduct.DisplayName}.";
        }
        catch (Exception ex) { StatusText = "Unable to assign add-on: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ActivateAddOnAsync() => await SetAddOnStatusAsync("Active");

    [RelayCommand]
    private async Task SuspendAddOnAsync() => await SetAddOnStatusAsync("Suspended");

    [RelayCommand]
    private async Task RevokeAddOnAsync() => await SetAddOnStatusAsync("Revoked");

    /// <summary>
    /// The add-on is addressed by its assignment id under the selected license's id.
    /// </summary>
    private async Task SetAddOnStatusAsync(string status)
    {
        if (SelectedLicense is null || SelectedAddOn is null) { StatusText = "Select an assigned add-on first."; return; }
        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).SetIssuedLicenseAddOnStatusAsync(SelectedLicense.LicenseId, SelectedAddOn.AddOnAssignmentId, status);
            await RefreshAddOnsAsync();
            StatusText = $"Add-on status changed to {status}.";
        }
        catch (Exception ex) { StatusText = "Unable to update add-on: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Input must match yyyy-MM-dd HH:mm exactly under the invariant culture after trimming;
    /// AssumeLocal gives the result the local offset. Null or other shapes return false.
    /// </summary>
    private static bool TryParseLocalDateTime(string value, out DateTimeOffset result) =>
        DateTimeOffset.TryParseExact(
            value?.Trim(),
            "yyyy-MM-dd HH:mm",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out result);

    /// <summary>
    /// Uses DurationValue when positive, else DurationMonths with a floor of 1. A blank unit means
    /// months, DAYS and YEARS match in any case, and any other unit falls back to months. Example:
    /// value 0, months 0, blank unit gives start plus 1 month; value 14, unit "days" gives start
    /// plus 14 days.
    /// </summary>
    private static DateTimeOffset CalculateExpiration(DateTimeOffset start, CloudLicensePlan plan)
    {
        var duration = plan.DurationValue > 0 ? plan.DurationValue : Math.Max(1, plan.DurationMonths);
        var unit = string.IsNullOrWhiteSpace(plan.DurationUnit) ? "Months" : plan.DurationUnit;

        return unit.ToUpperInvariant() switch
        {
            "DAYS" => start.AddDays(duration),
            "YEARS" => start.AddYears(duration),
            _ => start.AddMonths(duration)
        };
    }

    /// <summary>
    /// Applies the status picked in the dropdown after the user confirms; cancelling changes
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task ApplyLicenseStatusAsync()
    {
        if (SelectedLicense is null)
        {
            StatusText = "Select a license first.";
            return;
        }

        var confirmed = await DialogService.ConfirmAsync(
            "Change License Status",
            $"Change this license to {SelectedLicenseStatus}?",
            "Continue");

        if (confirmed)
            await SetStatusAsync(SelectedLicenseStatus);
    }

    /// <summary>
    /// Same confirm-then-apply flow as ApplyLicenseStatusAsync, for the selected add-on.
    /// </summary>
    [RelayCommand]
    private async Task ApplyAddOnStatusAsync()
    {
        if (SelectedLicense is null || SelectedAddOn is null)
        {
            StatusText = "Select an assigned add-on first.";
            return;
        }

        var confirmed = await DialogService.ConfirmAsync(
            "Change Add-on Status",
            $"Change this add-on to {SelectedAddOnStatus}?",
            "Continue");

        if (confirmed)
            await SetAddOnStatusAsync(SelectedAddOnStatus);
    }

    /// <summary>
    /// After the change the whole license list is reloaded so stored and effective statuses come
    /// from the service.
    /// </summary>
    private async Task SetStatusAsync(string status)
    {
        if (SelectedLicense is null) { StatusText = "Select a license first."; return; }
        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).SetIssuedLicenseStatusAsync(SelectedLicense.LicenseId, status);
            await RefreshAsync();
            StatusText = $"License status changed to {status}.";
        }
        catch (Exception ex) { StatusText = "Unable to update license: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Generated hook for SelectedProduct. SelectedPlan is cleared first so OnSelectedPlanChanged
    /// runs even when the new list is empty; then the first active plan of the product is chosen.
    /// </summary>
    partial void OnSelectedProductChanged(CloudLicenseProduct? value)
    {
        Plans.Clear();
        SelectedPlan = null;
        if (value is null) return;
        foreach (var plan in _allPlans.Where(plan => plan.IsActive && string.Equals(plan.ProductId, value.ProductId, StringComparison.Ordinal))) Plans.Add(plan);
        SelectedPlan = Plans.FirstOrDefault();
    }

    /// <summary>
    /// Re-announces the computed flags, then presets seat count and expiry from the new plan.
    /// </summary>
    partial void OnSelectedPlanChanged(CloudLicensePlan? value)
    {
        OnPropertyChanged(nameof(IsPerUser));
        OnPropertyChanged(nameof(IsAnnual));
        if (value is null) return;
        // A per-user plan with DefaultSeatCount 0 yields 1; any non-per-user plan yields 0.
        SeatCount = string.Equals(value.AssignmentModel, "PerUser", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, value.DefaultSeatCount) : 0;
        ExpiresOn = string.Equals(value.TermType, "Annual", StringComparison.OrdinalIgnoreCase)
            ? CalculateExpiration(StartsOn, value)
            : null;
    }

    partial void OnSelectedLicenseChanged(CloudIssuedLicense? value)
    {
        if (value is not null)
        {
            IsAssigningLicense = false;
            // The picker shows the stored status, falling back to the effective status when the
            // stored one is blank.
            SelectedLicenseStatus = string.IsNullOrWhiteSpace(value.StoredStatus) ? value.EffectiveStatus : value.StoredStatus;
        }

        OnPropertyChanged(nameof(SelectedLicenseAllowsAddOns));
        OnPropertyChanged(nameof(IsViewingLicenseDetails));
        // Old add-ons and their selection are cleared right away, and the reload for a new license
        // runs without being awaited.
        AssignedAddOns.Clear();
        SelectedAddOn = null;
        if (value is not null) _ = RefreshAddOnsAsync();
    }

    /// <summary>
    /// Same cascade as OnSelectedProductChanged, drawing add-on plans from the same _allPlans list.
    /// </summary>
    partial void OnSelectedAddOnProductChanged(CloudLicenseProduct? value)
    {
        AddOnPlans.Clear();
        SelectedAddOnPlan = null;
        if (value is null) return;
        foreach (var plan in _allPlans.Where(plan => plan.IsActive && string.Equals(plan.ProductId, value.ProductId, StringComparison.Ordinal))) AddOnPlans.Add(plan);
        SelectedAddOnPlan = AddOnPlans.FirstOrDefault();
    }

    partial void OnSelectedAddOnPlanChanged(CloudLicensePlan? value)
    {
        OnPropertyChanged(nameof(IsAddOnPerUser));
        // Same seat default rule as the base plan, applied to AddOnSeatCount.
        if (value is not null) AddOnSeatCount = string.Equals(value.AssignmentModel, "PerUser", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, value.DefaultSeatCount) : 0;
    }

    partial void OnSelectedAddOnChanged(CloudIssuedLicenseAddOn? value)
    {
        // A null selection keeps the previously shown status.
        if (value is not null)
            SelectedAddOnStatus = string.IsNullOrWhiteSpace(value.StoredStatus) ? value.EffectiveStatus : value.StoredStatus;
    }

    /// <summary>
    /// Keeps the expiry preview in step with the start date for annual plans only.
    /// </summary>
    partial void OnStartsOnChanged(DateTimeOffset value)
    {
        if (SelectedPlan is not null && IsAnnual)
            ExpiresOn = CalculateExpiration(value, SelectedPlan);
    }

    /// <summary>
    /// IsViewingLicenseDetails reads IsAssigningLicense, so it is re-announced here.
    /// </summary>
    partial void OnIsAssigningLicenseChanged(bool value) => OnPropertyChanged(nameof(IsViewingLicenseDetails));
}

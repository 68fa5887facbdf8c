/*
 * Drives a licensing administration area made of nine page view models that all share one
 * GoogleIdentityService. Navigation sets CurrentPage and CurrentTitle together, and the title
 * picks the subtitle. Each Show command switches to its page and then refreshes it. The
 * constructor also wires cross-page shortcuts, so the overview, organizations and inquiries pages
 * can open other pages.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.ViewModels.Licensing;
using System.Linq;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class LicenseManagementViewModel : ViewModelBase
{
    /// <summary>
    /// One instance of each page is created in the constructor and reused for every visit, so a
    /// page keeps its state between switches; the Is...Active properties compare against these
    /// references.
    /// </summary>
    private readonly LicensingOverviewViewModel _overview;
    private readonly LicenseAdminsViewModel _licenseAdmins;
    private readonly LicensingProductsViewModel _products;
    private readonly LicensingPlansViewModel _plans;
    private readonly LicensingLicensesViewModel _licenses;
    private readonly LicensingOrganizationsViewModel _organizations;
    private readonly LicensingInquiriesViewModel _inquiries;
    private readonly LicensingFeedbackViewModel _feedback;
    private readonly LicensingTermsViewModel _terms;

    /// <summary>
    /// Keyed on the exact title strings passed to Navigate; a title that matches no case gives an
    /// empty subtitle, so renaming a title means changing it in both places.
    /// </summary>
    public string CurrentSubtitle =>
        CurrentTitle switch
        {
            "Overview" => "Platform licensing status, active licenses, seats, expirations, and recent activity.",
            "License Admins" => "Manage users who can administer the Workspace Admin Tools licensing platform.",
            "Products" => "Create and manage base products and products that can be assigned as add-ons.",
            "Plans / SKUs" => "Create and manage plans, SKUs, license terms, assignment models, and seat defaults.",
            "Licenses" => "Assign and manage organization licenses and individual add-ons.",
            "Orgs" => "All Firestore-registered organizations, including organizations with no active license.",
            "Inquiries" => "Review license inquiries, update status, add internal notes, and open the related organization.",
            "Feedback" => "Review customer feedback, bug reports, feature requests, diagnostics, and resolution status.",
            "Terms" => "Update the customer-facing WAT Terms and Conditions that Owners acknowledge.",
            _ => string.Empty
        };

    /// <summary>
    /// Reference comparisons against CurrentPage; the view only sees new values because
    /// OnCurrentPageChanged raises a change for each one.
    /// </summary>
    public bool IsOverviewActive => CurrentPage == _overview;
    public bool IsLicenseAdminsActive => CurrentPage == _licenseAdmins;
    public bool IsProductsActive => CurrentPage == _products;
    public bool IsPlansActive => CurrentPage == _plans;
    public bool IsLicensesActive => CurrentPage == _licenses;
    public bool IsOrganizationsActive => CurrentPage == _organizations;
    public bool IsInquiriesActive => CurrentPage == _inquiries;
    public bool IsFeedbackActive => CurrentPage == _feedback;
    public bool IsTermsActive => CurrentPage == _terms;

    [ObservableProperty]
    private object _currentPage;

    [ObservableProperty]
    private string _currentTitle = "Overview";

    public LicenseManagementViewModel(GoogleIdentityService identity)
    {
        _overview = new LicensingOverviewViewModel(identity);
        _licenseAdmins = new LicenseAdminsViewModel(identity);
        _products = new LicensingProductsViewModel(identity);
        _plans = new LicensingPlansViewModel(identity);
        _licenses = new LicensingLicensesViewModel(identity);
        _organizations = new LicensingOrganizationsViewModel(identity);
        _inquiries = new LicensingInquiriesViewModel(identity);

        // The page is switched before the licenses page opens the organization, and beginAssign is
        // passed through unchanged; the plain RefreshAsync that ShowLicensesAsync runs is not
        // called here.
        _organizations.OpenLicensesAction = async (organizationId, beginAssign) =>
        {
            Navigate(_licenses, "Licenses");
            await _licenses.OpenForOrganizationAsync(organizationId, beginAssign);
        };

        // The list is reloaded before the lookup, and the match on OrganizationId is exact and
        // case-sensitive; if nothing matches, the current selection is left as it was.
        _inquiries.OpenOrganizationAction = async organizationId =>
        {
            Navigate(_organizations, "Orgs");
            await _organizations.RefreshAsync();

            var organization = _organizations.Organizations.FirstOrDefault(item => string.Equals(item.OrganizationId, organizationId, System.StringComparison.Ordinal));
            if (organization != null)
            {
                _organizations.SelectedOrganization = organization;
            }
        };

        _feedback = new LicensingFeedbackViewModel(identity);
        _terms = new LicensingTermsViewModel(identity);

        // The overview's shortcuts reuse the navigation commands' own methods, so they switch and
        // refresh the target page in the same way.
        _overview.OpenLicenseAdminsAction = ShowLicenseAdminsAsync;
        _overview.OpenLicensesAction = ShowLicensesAsync;
        _overview.OpenOrganizationsAction = ShowOrganizationsAsync;
        _overview.OpenInquiriesAction = ShowInquiriesAsync;

        // Set through the field, so no change notifications are raised; CurrentTitle already
        // starts as "Overview", which keeps the title, subtitle and active flags consistent with
        // this page.
        _currentPage = _overview;
    }

    partial void OnCurrentPageChanged(object value)
    {
        OnPropertyChanged(nameof(IsOverviewActive));
        OnPropertyChanged(nameof(IsLicenseAdminsActive));
        OnPropertyChanged(nameof(IsProductsActive));
        OnPropertyChanged(nameof(IsPlansActive));
        OnPropertyChanged(nameof(IsLicensesActive));
        OnPropertyChanged(nameof(IsOrganizationsActive));
        OnPropertyChanged(nameof(IsInquiriesActive));
        OnPropertyChanged(nameof(IsFeedbackActive));
        OnPropertyChanged(nameof(IsTermsActive));
    }

    /// <summary>
    /// Only the overview is reloaded, and only while it is showing; on any other page this returns
    /// a completed task.
    /// </summary>
    public Task RefreshAsync()
    {
        return IsOverviewActive ? _overview.RefreshAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// CurrentSubtitle is computed from CurrentTitle and has no notification of its own, so it is
    /// raised here after the title changes.
    /// </summary>
    private void Navigate(object page, string title)
    {
        CurrentPage = page;
        CurrentTitle = title;
        OnPropertyChanged(nameof(CurrentSubtitle));
    }

    /// <summary>
    /// Each Show command switches the page before awaiting its refresh, so the new page appears at
    /// once and fills in when its data arrives.
    /// </summary>
    [RelayCommand]
    private async Task ShowOverviewAsync()
    {
        Navigate(_overview, "Overview");
        await _overview.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowLicenseAdminsAsync()
    {
        Navigate(_licenseAdmins, "License Admins");
        await _licenseAdmins.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowProductsAsync()
    {
        Navigate(_products, "Products");
        await _products.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowPlansAsync()
    {
        Navigate(_plans, "Plans / SKUs");
        await _plans.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowLicensesAsync()
    {
        Navigate(_licenses, "Licenses");
        await _licenses.RefreshAsync();
    }

    [RelayCommand]
    public async Task ShowOrganizationsAsync()
    {
        Navigate(_organizations, "Orgs");
        await _organizations.RefreshAsync();
    }

    [RelayCommand]
    public async Task ShowInquiriesAsync()
    {
        Navigate(_inquiries, "Inquiries");
        await _inquiries.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowFeedbackAsync()
    {
        Navigate(_feedback, "Feedback");
        await _feedback.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowTermsAsync()
    {
        Navigate(_terms, "Terms");
        await _terms.RefreshAsync();
    }
}

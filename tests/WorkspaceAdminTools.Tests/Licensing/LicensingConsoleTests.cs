/*
 * Builds each licensing console view model against the demo runtime, signed in as License Admin on
 * demo.example, with all of them sharing one GoogleIdentityService. Pages backed by simulated data
 * load it. Pages and actions that need the real licensing cloud end with a status message, because
 * demo mode blocks real requests. The feedback test submits reports through
 * WorkspaceAuditApiClient before loading the page, and the terms test puts the original terms back
 * in a finally block after publishing new ones.
 */
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.ViewModels.Licensing;
using Xunit;

namespace WorkspaceAdminTools.Tests.Licensing;

// The licensing console's pages as the shell builds them, signed in to the demo as License Admin.
[Collection("DemoModeRuntime")]
public sealed class LicensingConsoleTests : IDisposable
{
    /// <summary>
    /// Simulated organization id that the licence page resolves to "Northwind Publishing".
    /// </summary>
    private const string Northwind = "11111111-1111-4111-8111-111111111111";
    private const string Contoso = "22222222-2222-4222-8222-222222222222";
    private readonly GoogleIdentityService _identity = new();

    public LicensingConsoleTests() => DemoModeRuntime.Start("License Admin", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    [Fact]
    public async Task The_overview_reports_that_the_licensing_cloud_cannot_be_reached_from_the_demo()
    {
        var overview = new LicensingOverviewViewModel(_identity);

        await overview.RefreshAsync();

        // The load failed because demo mode blocks the real request; HasLoaded stays false and
        // IsBusy is cleared even though the load failed.
        Assert.StartsWith("Unable to load licensing overview: Real WAT cloud requests are disabled", overview.StatusText);
        Assert.False(overview.HasLoaded);
        Assert.False(overview.IsBusy);
    }

    [Fact]
    public async Task Opening_the_licences_of_an_organization_shows_its_licence_and_add_on()
    {
        var licenses = new LicensingLicensesViewModel(_identity);

        // beginAssign false opens the organization's licence for viewing, so no assignment is
        // started.
        await licenses.OpenForOrganizationAsync(Northwind, beginAssign: false);

        Assert.Equal("Northwind Publishing", licenses.SelectedLicense!.OrganizationName);
        Assert.False(licenses.IsAssigningLicense);
        // Northwind's licence carries exactly one add-on.
        Assert.Equal("DIRECTORY_SYNC", Assert.Single(licenses.AssignedAddOns).ProductCode);
        // The add-on catalogue offers these two products, in this order.
        Assert.Equal(["Directory Sync", "Sensitive Users"], licenses.AddOnProducts.Select(p => p.DisplayName));
    }

    [Fact]
    public async Task Assigning_a_licence_prefills_the_base_plan_and_issues_nothing_without_the_cloud()
    {
        var licenses = new LicensingLicensesViewModel(_identity);
        await licenses.OpenForOrganizationAsync(Contoso, beginAssign: true);

        Assert.True(licenses.IsAssigningLicense);
        // Opening with beginAssign true prefills the base plan and an expiry one year after the
        // start date.
        Assert.Equal("DEMO-PLAN-WAT-ENT", licenses.SelectedPlan!.PlanId);
        Assert.Equal(licenses.StartsOn.AddYears(1), licenses.ExpiresOn);

        await licenses.IssueLicenseCommand.ExecuteAsync(null);

        Assert.StartsWith("Unable to issue license", licenses.StatusText);
        // Issuing fails without the cloud, and the licence list still holds its two entries.
        Assert.Equal(2, licenses.Licenses.Count);
    }

    [Fact]
    public async Task Selecting_a_product_fills_the_editor_and_a_nameless_save_is_refused()
    {
        var products = new LicensingProductsViewModel(_identity);
        await products.RefreshAsync();

        products.SelectedProduct = products.Products.Single(p => p.ProductCode == "DIRECTORY_SYNC");
        Assert.True(products.CanBeAddOn);
        Assert.Equal("Directory Sync", products.DisplayName);
        // A name of only whitespace counts as missing when saving.
        products.DisplayName = " ";
        await products.SaveProductCommand.ExecuteAsync(null);

        Assert.Equal("Product code and product name are required.", products.StatusText);
    }

    [Fact]
    public async Task Selecting_a_plan_fills_the_editor_with_its_product_and_one_of_the_offered_terms()
    {
        var plans = new LicensingPlansViewModel(_identity);
        await plans.RefreshAsync();

        plans.SelectedPlan = plans.Plans.Single(p => p.SkuCode == "DIRSYNC-DEMO");

        // The status counts plans and active products together.
        Assert.Equal("3 plan(s) across 3 active product(s).", plans.StatusText);
        Assert.Equal("DEMO-PROD-DIRSYNC", plans.SelectedProduct!.ProductId);
        // The term type is set to one of the offered term types, and this plan is not annual.
        Assert.Contains(plans.TermType, plans.TermTypes);
        Assert.False(plans.IsAnnual);
    }

    [Fact]
    public async Task Feedback_is_filtered_by_type_and_organization()
    {
        var client = new WorkspaceAuditApiClient(_identity);
        await client.SubmitFeedbackAsync("Bug", "Export fails", "Steps", "1.0", "Linux", "", Northwind);
        // Two Northwind reports of different types, so filtering by Bug must leave only one.
        await client.SubmitFeedbackAsync("Feature Request", "Dark mode", "Please", "1.0", "Linux", "", Northwind);
        var feedback = new LicensingFeedbackViewModel(_identity);
        await feedback.RefreshAsync();

        feedback.SelectedTypeFilter = "Bug";

        Assert.Equal(["All", "Northwind Publishing"], feedback.OrganizationFilters);
        Assert.Equal("Export fails", Assert.Single(feedback.FilteredReports).Subject);
        // The status shows the filtered count against the total.
        Assert.Equal("1 of 2 feedback report(s).", feedback.StatusText);
    }

    [Fact]
    public async Task Publishing_terms_makes_them_the_current_version()
    {
        var client = new WorkspaceAuditApiClient(_identity);
        var original = await client.GetCurrentTermsAsync();
        var terms = new LicensingTermsViewModel(_identity);
        await terms.RefreshAsync();
        try
        {
            terms.Version = "2026-12-13";
            // The body is saved without its surrounding spaces, as the later check on current.Body
            // shows.
            terms.Body = "  Updated terms.  ";
            await terms.SaveCommand.ExecuteAsync(null);

            Assert.StartsWith("Published version 2026-12-13.", terms.StatusText);
            var current = await client.GetCurrentTermsAsync();
            Assert.Equal("2026-12-13", current.Version);
            Assert.Equal("Updated terms.", current.Body);
        }
        finally
        {
            // Publishing replaced the current terms, so the original version is published again
            // even when an assertion fails.
            await client.UpdateCurrentTermsAsync(original);
        }
    }

    [Fact]
    public async Task The_licence_admins_are_the_licence_admin_personas_of_every_organization()
    {
        var admins = new LicenseAdminsViewModel(_identity);

        await admins.RefreshAsync();

        // One License Admin persona per simulated organization, in this order.
        Assert.Equal(["jordan.kim@demo.example", "fatima.ali@demo2.example"], admins.LicenseAdmins.Select(a => a.Email));
        Assert.Equal("2 License Admin(s).", admins.StatusText);
    }
}

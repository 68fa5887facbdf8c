/*
 * Fills each licensing view model with demo data as the console would, then hosts its view in a
 * headless window with that model as DataContext and runs queued UI work so bindings and templates
 * resolve. A page passes when its visual tree contains at least one TextBlock.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.ViewModels.Licensing;
using WorkspaceAdminTools.Views.Licensing;
using Xunit;

namespace WorkspaceAdminTools.Tests.Licensing;

// Each licensing page's markup is loaded with its view model holding demo data, so markup that
// only fails at run time (resources, bindings, templates) fails here.
[Collection("DemoModeRuntime")]
public sealed class LicensingViewsTests : IDisposable
{
    public LicensingViewsTests() => DemoModeRuntime.Start("License Admin", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    [AvaloniaFact]
    public async Task Every_licensing_page_loads_with_its_view_model()
    {
        var identity = new GoogleIdentityService();
        var licenses = new LicensingLicensesViewModel(identity);
        // Opening an organization gives the licences page a selected licence to bind its detail
        // panel to.
        await licenses.OpenForOrganizationAsync("11111111-1111-4111-8111-111111111111", beginAssign: false);
        var plans = new LicensingPlansViewModel(identity);
        await plans.RefreshAsync();
        // Index 1 needs at least two plans, which the demo provides.
        plans.SelectedPlan = plans.Plans[1];
        var products = new LicensingProductsViewModel(identity);
        await products.RefreshAsync();
        products.SelectedProduct = products.Products[0];
        var admins = new LicenseAdminsViewModel(identity);
        await admins.RefreshAsync();
        var terms = new LicensingTermsViewModel(identity);
        await terms.RefreshAsync();
        // A report is submitted without an organization so Reports[0] exists and the detail area
        // has a selection to show.
        await new WorkspaceAuditApiClient(identity).SubmitFeedbackAsync("Bug", "Export fails", "Steps", "1.0", "Linux", "", null);
        var feedback = new LicensingFeedbackViewModel(identity);
        await feedback.RefreshAsync();
        feedback.SelectedReport = feedback.Reports[0];
        var overview = new LicensingOverviewViewModel(identity);
        await overview.RefreshAsync();

        // The organizations and inquiries models are used as constructed, without a refresh.
        var pages = new (Control View, object Model)[]
        {
            (new LicensingOverviewView(), overview),
            (new LicenseAdminsView(), admins),
            (new LicensingProductsView(), products),
            (new LicensingPlansView(), plans),
            (new LicensingLicensesView(), licenses),
            (new LicensingOrganizationsView(), new LicensingOrganizationsViewModel(identity)),
            (new LicensingInquiriesView(), new LicensingInquiriesViewModel(identity)),
            (new LicensingFeedbackView(), feedback),
            (new LicensingTermsView(), terms)
        };

        foreach (var (view, model) in pages)
        {
            view.DataContext = model;
            var window = new Window { Content = view, Width = 1200, Height = 800 };
            window.Show();
            // Runs the queued layout and binding work so the visual tree exists before it is
            // inspected.
            Dispatcher.UIThread.RunJobs();

            // The failure message names the view that rendered no text.
            Assert.True(view.GetVisualDescendants().OfType<TextBlock>().Any(), view.GetType().Name + " shows nothing.");
            // Each window is closed before the next page is loaded.
            window.Close();
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Pages;
using WorkspaceAdminTools.Views.Setup;
using Xunit;

namespace WorkspaceAdminTools.Demo.Tests;

// The main window as DemoExperienceCoordinator.ShowSignInFromSetup opens it: signed out, then the
// simulated Google sign-in, then sign out.
public sealed class DemoSignInTests
{
    [AvaloniaFact]
    public async Task Signing_out_of_the_demo_brings_back_the_sign_in_button()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoModeRuntime.Reset();
        var viewModel = new MainViewModel();
        viewModel.PrepareStandaloneDemoSignedOutState();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        bool Shown(string content) => window.GetLogicalDescendants().OfType<Button>()
            .Any(b => Equals(b.Content, content) && b.IsVisible && b.GetLogicalAncestors().OfType<Control>().All(c => c.IsVisible));

        await viewModel.SignInWithGoogleCommand.ExecuteAsync(null);
        Assert.Equal("demo.example", viewModel.SelectedOrganization?.Domain);
        Assert.False(Shown("Sign in with Google"));

        await viewModel.SignOutGoogleCommand.ExecuteAsync(null);
        Assert.True(Shown("Sign in with Google"));
        window.Close();
    }

    // Setup as DemoExperienceCoordinator.Start opens it: branding refuses an empty name, Next
    // goes through the steps to Review, and Finish hands over to the sign-in screen.
    [AvaloniaFact]
    public async Task The_demo_setup_goes_from_branding_to_the_sign_in_screen()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoModeRuntime.Reset();
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        DemoExperienceCoordinator.Start(desktop);
        var setup = Assert.IsType<FirstLaunchWindow>(desktop.MainWindow);
        Assert.True(await Until(() => Visible(setup, "Next")));

        await Next(setup);
        Assert.True(Has(setup, "Enter the primary organization or application name."));
        setup.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Fabrikam Labs";
        for (var step = 0; step < 8 && !Visible(setup, "Finish setup"); step++) await Next(setup);
        Click(setup, "Finish setup");

        Assert.True(await Until(() => desktop.MainWindow is MainWindow main && Has(main, "Fabrikam Labs")));
        desktop.MainWindow!.Close();
    }

    // Organizations > Add Organization on the signed-in Demo: the wizard opens on its Organizations
    // step, Add New Org opens the organization editor, and Finish brings the page the new one.
    [AvaloniaFact]
    public async Task Add_Organization_in_the_demo_adds_the_named_organization_to_the_page()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoModeRuntime.Reset();
        var viewModel = new MainViewModel();
        viewModel.PrepareStandaloneDemoSignedOutState();
        var window = new MainWindow { DataContext = viewModel };
        // The setup dialog is owned by the lifetime's main window; Avalonia sets no public way to
        // give the running test application one.
        var lifetime = typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        window.Show();
        try
        {
            await viewModel.SignInWithGoogleCommand.ExecuteAsync(null);
            viewModel.ShowOrganizationsCommand.Execute(null);
            // The page's view as the program's ViewLocator makes it for the shown page.
            var page = Assert.IsType<OrganizationsViewModel>(viewModel.Navigation.CurrentPage);
            var view = new OrganizationsView { DataContext = page };

            view.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Add Organization")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(await Until(() => window.OwnedWindows.OfType<FirstLaunchWindow>().Any(w => Visible(w, "Add New Org"))));
            var wizard = window.OwnedWindows.OfType<FirstLaunchWindow>().Single();
            Click(wizard, "Add New Org");
            Assert.True(await Until(() => wizard.OwnedWindows.Any()));
            var editor = wizard.OwnedWindows.Single();
            await ((OrganizationsViewModel)editor.GetLogicalDescendants().OfType<OrganizationsView>().Single().DataContext!)
                .ConfigureOrganizationAsync(new OrganizationProfile
                {
                    Name = "Wingtip Retail",
                    Domain = "wingtip.invalid",
                    ConnectorType = ConnectorType.GoogleApi,
                    IsEnabled = true,
                    GoogleApi = new GoogleApiConnectorSettings { PrimaryServiceAccountPath = "/demo/wingtip.json", AdministratorEmail = "admin@wingtip.invalid" }
                });
            editor.Close();
            Assert.True(await Until(() => Has(wizard, "Wingtip Retail — Configured")));
            for (var step = 0; step < 8 && !Visible(wizard, "Finish setup"); step++) await Next(wizard);
            Click(wizard, "Finish setup");

            Assert.True(await Until(() => page.Organizations.Any(item => item.Name == "Wingtip Retail")));
        }
        finally
        {
            window.Close();
            lifetime.SetValue(Application.Current, null);
            // The Demo's organizations are process-wide: the added one goes, for the other tests.
            File.Delete(OrganizationProfileService.DocumentPath);
            DemoOrganizationCatalog.Reset();
        }
    }

    private static bool Visible(Window window, string content) => window.GetLogicalDescendants().OfType<Button>()
        .Any(b => Equals(b.Content, content) && b.IsVisible && b.GetLogicalAncestors().OfType<Control>().All(c => c.IsVisible));

    private static bool Has(Window window, string text) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    private static void Click(Window window, string content) => window.GetLogicalDescendants().OfType<Button>()
        .First(b => Equals(b.Content, content) && b.IsVisible).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Next is disabled while its step is checked, so the click is done once it is enabled again.
    private static async Task Next(Window window)
    {
        Click(window, "Next");
        await Until(() => window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Next")).IsEnabled);
    }

    private static async Task<bool> Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 300; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(10);
        }
        return false;
    }
}

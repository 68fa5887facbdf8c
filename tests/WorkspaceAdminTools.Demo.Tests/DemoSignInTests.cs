using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views;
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
}

/*
 * Drives the standalone demo's windows on an Avalonia classic desktop lifetime. Start must run
 * first: it checks that demo isolation is active, stores the lifetime and shows the first-launch
 * window. From setup, the app moves to a fresh main window in a signed-out state. ReturnToSignIn
 * resets an existing main window to that state without creating a new one.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Setup;

namespace WorkspaceAdminTools.Services.Demo;

public static class DemoExperienceCoordinator
{
    /// <summary>
    /// Null until Start runs; ShowSetup and ShowSignInFromSetup do nothing while it is null.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? _desktop;

    public static string ApplicationName { get; private set; } = string.Empty;

    public static void SetApplicationName(string? value)
    {
        ApplicationName = value?.Trim() ?? string.Empty;
    }

    public static void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        DemoIsolationGate.AssertActive();
        _desktop = desktop;
        // Only an explicit shutdown ends the app, so closing the setup window during the hand-off
        // to the main window does not exit it.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ShowSetup();
    }

    public static void ShowSetup()
    {
        if (_desktop == null) return;
        var window = new FirstLaunchWindow();
        _desktop.MainWindow = window;
        window.Show();
        window.Activate();
    }

    public static void ShowSignInFromSetup(Window previous)
    {
        if (_desktop == null) return;
        // Posted to the UI thread, so it runs after the current event finishes rather than inside
        // it.
        Dispatcher.UIThread.Post(() =>
        {
            // Clears demo runtime state so each sign-in starts from a fresh runtime.
            DemoModeRuntime.Reset();
            var viewModel = new MainViewModel();
            viewModel.PrepareStandaloneDemoSignedOutState();
            var main = new MainWindow { DataContext = viewModel };
            _desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _desktop.MainWindow = main;
            main.Show();
            main.Activate();
            // The new main window is shown and made MainWindow before the previous window is
            // hidden and closed, so the app always has a visible main window.
            previous.Hide();
            previous.Close();
        });
    }

    public static void ReturnToSignIn()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Does nothing unless the current main window is a MainWindow whose DataContext is a
            // MainViewModel.
            if (_desktop?.MainWindow is MainWindow main && main.DataContext is MainViewModel viewModel)
            {
                viewModel.PrepareStandaloneDemoSignedOutState();
                main.Activate();
                main.Focus();
            }
        });
    }
}

/*
 * Shows the welcome choices of demo mode, first-launch setup or exit. A failed demo launch is
 * reported in a dialog with its message redacted. Setup hardens application data permissions, then
 * hands the desktop main window over to the setup wizard and closes itself.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Views.Setup;

public partial class WelcomeLauncherWindow : Window
{
    public WelcomeLauncherWindow()
    {
        InitializeComponent();
    }

    private async void OpenDemo_Click(object? sender, RoutedEventArgs e)
    {
        // Errors are caught here because this async void handler has no caller to pass them to.
        try { await IndependentDemoLauncher.LaunchAsync(); }
        catch (Exception ex) { await DialogService.ShowAsync("Demo Mode", SensitiveDataSanitizer.Redact(ex.Message)); }
    }

    private void Setup_Click(object? sender, RoutedEventArgs e)
    {
        LocalStoragePermissions.HardenKnownApplicationData();
        // Outside a classic desktop lifetime nothing more happens, so the permissions are hardened
        // but this window stays open.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var wizard = new FirstLaunchWindow();
            // The wizard becomes the main window before this one closes.
            lifetime.MainWindow = wizard;
            wizard.Show();
            Close();
        }
    }

    private void Exit_Click(object? sender, RoutedEventArgs e) => Close();
}

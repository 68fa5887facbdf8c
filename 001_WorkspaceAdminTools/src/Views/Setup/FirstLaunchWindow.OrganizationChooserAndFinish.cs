/*
 * Builds a modal organization picker and finishes the first-launch wizard. The picker lists the
 * organizations in a deployment package, enables only those whose domain the signed-in account is
 * authorized for, and returns the chosen domains. With an empty package it returns the authorized
 * domains without showing anything. Completion validates the current step, saves settings,
 * refreshes the organization context, marks setup complete, then makes a new main window the
 * application's main window and closes the wizard. In demo mode it hands off to the demo sign-in
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Setup;

namespace WorkspaceAdminTools.Views.Setup
{
public partial class FirstLaunchWindow : Window
{
    private async Task<string[]> ShowOrganizationSelectionDialogAsync(IReadOnlyList<OrganizationProfile> packageOrganizations, IReadOnlyCollection<string> authorizedDomains)
    {
        // With no package organizations there is nothing to choose from, so every authorized
        // domain is returned as the result.
        if (packageOrganizations.Count == 0)
            return authorizedDomains.ToArray();

        // Matching ignores case, so a package domain "Contoso.com" counts as authorized when the
        // account lists "contoso.com".
        var authorized = authorizedDomains.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = packageOrganizations.Select(org =>
        {
            var allowed = authorized.Contains(org.Domain);
            // Every box starts checked, including disabled ones; disabled rows stay checked but
            // are dropped by the IsEnabled filter when importing.
            var checkBox = new CheckBox { IsChecked = true, IsEnabled = allowed, Content = $"{org.Domain}{(string.IsNullOrWhiteSpace(org.Nickname) ? "" : $" - {org.Nickname}")}{(allowed ? "" : " (requires additional admin access)")}" };
            return (Organization: org, Domain: org.Domain, CheckBox: checkBox);
        }).ToArray();
        if (rows.All(row => row.CheckBox.IsChecked != true))
            return Array.Empty<string>();

        var importButton = new Button { Content = "Import selected", Background = Brush.Parse("#1565C0"), Foreground = Brushes.White, Padding = new Avalonia.Thickness(16, 8) };
        var cancelButton = new Button { Content = "Cancel import", Padding = new Avalonia.Thickness(16, 8) };
        // Import is enabled only while at least one enabled row is checked; for example, if every
        // package domain is unauthorized, only Cancel can close the dialog.
        void UpdateImportButton() => importButton.IsEnabled = rows.Any(candidate => candidate.CheckBox.IsEnabled && candidate.CheckBox.IsChecked == true);
        // Handlers are attached before the first UpdateImportButton call, so the button state
        // follows every later toggle.
        foreach (var row in rows) row.CheckBox.IsCheckedChanged += (_, _) => UpdateImportButton();
        UpdateImportButton();
        var itemsPanel = new StackPanel { Spacing = 8 };
        foreach (var row in rows)
        {
            // The hint under each box follows from the same enabled flag that decides whether the
            // row can be imported.
            var helper = new TextBlock { Text = row.CheckBox.IsEnabled ? "Restore this organization on this computer." : "Not available to this signed-in WAT account.", Foreground = Brush.Parse("#667085"), Margin = new Avalonia.Thickness(28, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
            itemsPanel.Children.Add(new Border { Background = Brush.Parse("#F8FAFC"), BorderBrush = Brush.Parse("#DDE2E8"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(12), Child = new StackPanel { Spacing = 4, Children = { row.CheckBox, helper } } });
        }
        var dialog = new Window { Title = "Choose Organizations", Width = 620, Height = 620, MinWidth = 520, MinHeight = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // The result holds domains only, in package order, and requires both enabled and checked,
        // so a disabled row never slips through.
        importButton.Click += (_, _) => { dialog.Close(rows.Where(row => row.CheckBox.IsEnabled && row.CheckBox.IsChecked == true).Select(row => row.Domain).ToArray()); };
        // Cancelling yields an empty array, the same value as choosing nothing.
        cancelButton.Click += (_, _) => dialog.Close(Array.Empty<string>());
        dialog.Content = new Border { Padding = new Avalonia.Thickness(28), Child = new StackPanel { Spacing = 16, Children = { new TextBlock { Text = "Choose organizations to restore", FontSize = 26, FontWeight = Avalonia.Media.FontWeight.SemiBold }, new TextBlock { Text = "Only checked organizations will be configured on this computer. You can skip an organization even if you are an Owner or Administrator and the deployment package contains it.", Foreground = Brush.Parse("#667085"), TextWrapping = TextWrapping.Wrap }, new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = itemsPanel }, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10, Children = { cancelButton, importButton } } } } };
        // The dialog is owned by this window and the task completes with whatever array Close was
        // given.
        return await dialog.ShowDialog<string[]>(this);
    }
/// <summary>
/// Async void, so callers cannot await it; failures are handled in the catch block below rather
/// than propagated.
/// </summary>
private async void CompleteSetupAsync()
    {
        // Demo mode skips validation and saving entirely and only passes the application name on
        // to the demo sign-in flow.
        if (DemoIsolationGate.IsActive) { DemoExperienceCoordinator.SetApplicationName(_applicationName); DemoExperienceCoordinator.ShowSignInFromSetup(this); await Task.CompletedTask; return; }
        try
        {
            // Both buttons are disabled across the awaits to block a second submission, and every
            // early return or failure turns them back on.
            FinishButton.IsEnabled = false;
            BackButton.IsEnabled = false;

            if (!await ValidateCurrentStepAsync())
            {
                FinishButton.IsEnabled = true;
                BackButton.IsEnabled = true;
                return;
            }

            if (string.IsNullOrWhiteSpace(_applicationName))
            {
                StatusText.Text = "Enter the primary organization or application name.";
                FinishButton.IsEnabled = true;
                BackButton.IsEnabled = true;
                return;
            }

            StatusText.Foreground = Avalonia.Media.Brush.Parse("#244E78");
            StatusText.Text = "Saving setup and opening Workspace Admin Tools...";

            // Settings are applied before the organization context refreshes, and setup is
            // recorded as complete only after both succeed, so an exception leaves it unmarked.
            var settings = new ViewModels.Pages.SettingsViewModel();
            await settings.ApplyFirstLaunchSetupAsync(_applicationName);
            await _organizationContext.RefreshAsync();
            await new SetupStateService(null).MarkSetupCompleteAsync("FirstLaunchWizard");

            var main = new MainWindow
            {
                DataContext = new ViewModels.MainViewModel()
            };

            // The desktop lifetime is pointed at the new window before the wizard closes, so it
            // tracks the main window rather than the wizard.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = main;

            main.Show();

            Services.Notifications.NotificationService.ShowSuccess(
                "Setup complete",
                $"{_applicationName.Trim()} Workspace Admin Tools is ready to use.",
                TimeSpan.FromSeconds(8));

            // The wizard closes only after the main window is shown.
            Close();
        }
        catch (Exception ex)
        {
            // Any exception from validation, saving or window creation is shown inline and the
            // buttons are re-enabled so setup can be retried.
            StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
            StatusText.Text = $"Unable to complete setup: {ex.Message}";
            FinishButton.IsEnabled = true;
            BackButton.IsEnabled = true;
        }
    }
}
}

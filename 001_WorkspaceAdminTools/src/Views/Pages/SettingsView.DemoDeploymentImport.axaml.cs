/*
 * Builds and shows a modal restore dialog in code for a Demo package. The checkbox states are read
 * only when the import button is clicked, and they are passed to
 * DemoEncryptedPackageService.RestorePendingAsync. The outcome, or the error message, goes into
 * the dialog's status text and is also raised as a notification. The import button stays disabled
 * after a success, so one dialog runs at most one successful restore. The package path is used
 * only to display its file name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shows a modal dialog that restores the chosen parts of a Demo package. Only the profile,
    /// identity map and identity storage boxes reach the restore call; a Demo package holds no
    /// notification settings or role permissions, so those two boxes stay unchecked and disabled.
    /// </summary>
    private static async Task ShowDemoDeploymentImportDialogAsync(string packagePath, Window owner)
    {
        // All three boxes start checked, so by default every restorable part is requested.
        var profiles = new CheckBox { Content = "Organization profiles and portable connector settings", IsChecked = true };
        var identityMaps = new CheckBox { Content = "WAT Identity maps (merge opaque IDs and aliases)", IsChecked = true };
        var identityStorage = new CheckBox { Content = "Customer-managed WAT Identity storage locations", IsChecked = true };
        // Stays empty until an import finishes or fails; on success its text is reused as the
        // notification body.
        var status = new TextBlock { Foreground = Brush.Parse("#475467"), TextWrapping = TextWrapping.Wrap };
        var apply = new Button { Content = "Import selected items", MinWidth = 180, Background = Brush.Parse("#1565C0"), Foreground = Brushes.White };
        var dialog = new Window
        {
            Title = "Restore Demo Deployment Package",
            Width = 680,
            Height = 650,
            MinWidth = 560,
            MinHeight = 520,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Close only closes the window; nothing cancels a restore already awaiting in the apply
        // handler.
        var cancel = new Button { Content = "Close", MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => dialog.Close();
        // Async lambda event handler: exceptions from the restore are handled by the catch inside
        // rather than left to the caller.
        apply.Click += async (_, _) =>
        {
            try
            {
                // Disabled before the await so repeated clicks cannot start overlapping restores.
                apply.IsEnabled = false;
                // IsChecked is a nullable bool; comparing with true turns an unset (null) state
                // into false.
                var result = await DemoEncryptedPackageService.RestorePendingAsync(
                    profiles.IsChecked == true,
                    identityMaps.IsChecked == true,
                    identityStorage.IsChecked == true);

                // The password sentence is appended only when the result flags re-entry; e.g. 2
                // maps and 1 configuration read "Identity maps: 2; storage configurations: 1."
                status.Text = $"Restore complete. Identity maps: {result.IdentityMapsRestored}; storage configurations: {result.StorageConfigurationsRestored}." +
                              (result.PasswordReentryRequired ? " Configuration Only does not include sync passwords; re-enter each password in Settings before shared sync." : "");
                NotificationService.ShowSuccess("Demo restore complete", status.Text);
            }
            catch (Exception ex)
            {
                // The exception message replaces any earlier status, and the button is re-enabled
                // so the user can retry with a different selection.
                status.Text = ex.Message;
                NotificationService.ShowError("Demo restore failed", ex.Message);
                apply.IsEnabled = true;
            }
        };

        // The ScrollViewer keeps every box reachable when the window is shrunk toward its 520
        // minimum height.
        dialog.Content = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Avalonia.Thickness(26),
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Choose what to restore", FontSize = 24, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                        new TextBlock { Text = "The restore applies only to isolated Demo organizations you are authorized to own. Identity entries merge by source identity and retain alternate opaque IDs as aliases.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#475467") },
                        new TextBlock { Text = $"Selected Demo package: {Path.GetFileName(packagePath)}", TextWrapping = TextWrapping.Wrap },
                        profiles,
                        new CheckBox { Content = "Notification settings and email templates", IsChecked = false, IsEnabled = false },
                        new CheckBox { Content = "Role and task permission configuration", IsChecked = false, IsEnabled = false },
                        identityMaps,
                        identityStorage,
                        new TextBlock { Text = "Management Groups, Sensitive Users, Never Sync, governance, and audit history remain cloud-authoritative and are never packaged or overwritten. Production credentials, tokens, Keychain entries, and production data are never available to this Demo.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#B54708") },
                        status,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, apply } }
                    }
                }
            }
        };
        // Awaits until the dialog closes, so the caller resumes only after dismissal.
        await dialog.ShowDialog(owner);
    }
}

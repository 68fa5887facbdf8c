/*
 * Drives the two-step import of an encrypted deployment package from the settings page.
 * ValidateImportPackageAsync checks the typed password, decrypts the package into a fresh
 * temporary folder and shows its manifest. It stores that folder and the password in fields.
 * ConfirmAndRestoreDeploymentPackageAsync needs both fields from a successful validation. It asks
 * the user to confirm, restores from the folder, records an audit entry and clears the fields.
 * Both handlers report progress through validationStatusText and enable or disable the dialog
 * buttons to block overlapping runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    private async void ValidateImportPackageAsync()
    {
        // A null Text becomes an empty string, so the validator always receives a value.
        var password = passwordBox.Text ?? string.Empty;
        var validation = DeploymentPasswordValidator.Validate(password);

        // The password rules are checked before any extraction, so a rejected password leaves no
        // temporary folder behind. Each error goes on its own line in the status text.
        if (!validation.IsValid)
        {
            validationStatusText.Text = string.Join(Environment.NewLine, validation.Errors);
            validationStatusText.Foreground = Brushes.Firebrick;
            packageDetailsPanel.IsVisible = false;
            continueButton.IsEnabled = false;
            return;
        }

        // Removes the folder left by any earlier validation before choosing a new one, so repeated
        // validations don't pile up extracted copies.
        DeleteTemporaryImportDirectory(validatedExtractionDirectory);
        validatedExtractionDirectory = Path.Combine(
            Path.GetTempPath(),
            "WorkspaceAdminTools",
            "ImportPreview",
            Guid.NewGuid().ToString("N"));

        try
        {
            // Both buttons stay disabled while the package decrypts, so the user can neither
            // validate twice nor continue mid-run. The finally block turns validation back on.
            validateButton.IsEnabled = false;
            continueButton.IsEnabled = false;
            validationStatusText.Text = "Decrypting and validating package...";
            validationStatusText.Foreground = Brush.Parse("#244E78");

            var importService = new EncryptedDeploymentPackageService();
            var result = await importService.ImportAsync(
                packagePath,
                validatedExtractionDirectory,
                password);

            // The password is kept only after ImportAsync succeeds, because the restore step needs
            // it again.
            validatedPackagePassword = password;

            // The shared list is rebuilt on every run, so a second validation replaces the
            // previous package's items rather than adding to them.
            includedItems.Clear();
            foreach (var item in result.Manifest.IncludedItems)
            {
                includedItems.Add("✓ " + item);
            }

            // A manifest with no included items gets one placeholder line, so the list is never
            // shown empty.
            if (includedItems.Count == 0)
            {
                includedItems.Add("No included-item descriptions were recorded.");
            }

            // The panel is cleared before the detail rows are added, so validating again does not
            // duplicate rows. Blank application versions display as "Unknown".
            packageDetailsPanel.Children.Clear();
            packageDetailsPanel.Children.Add(CreateImportDetail("Format version", result.Manifest.FormatVersion.ToString()));
            packageDetailsPanel.Children.Add(CreateImportDetail("Application version", string.IsNullOrWhiteSpace(result.Manifest.ApplicationVersion) ? "Unknown" : result.Manifest.ApplicationVersion));
            packageDetailsPanel.Children.Add(CreateImportDetail("Created", result.Manifest.CreatedAt.ToLocalTime().ToString("f")));
            packageDetailsPanel.Children.Add(CreateImportDetail("Source operating system", result.Manifest.SourceOperatingSystem));
            packageDetailsPanel.Children.Add(CreateImportDetail("Source architecture", result.Manifest.SourceArchitecture));
            packageDetailsPanel.Children.Add(CreateImportDetail("Contains secrets", result.Manifest.IncludesSecrets ? "Yes" : "No"));
            // N0 adds group separators and no decimals, so 1234 files display as "1,234".
            packageDetailsPanel.Children.Add(CreateImportDetail("Files", result.ExtractedFiles.Count.ToString("N0")));
            packageDetailsPanel.Children.Add(new Separator { Margin = new Thickness(0, 6) });
            packageDetailsPanel.Children.Add(new TextBlock
            {
                Text = "Included items",
                Foreground = Brush.Parse("#475467"),
                FontWeight = FontWeight.SemiBold
            });
            // The same includedItemsList control is added back each time after the clear, and it
            // shows the includedItems rebuilt above.
            packageDetailsPanel.Children.Add(includedItemsList);
            packageDetailsPanel.IsVisible = true;

            validationStatusText.Text = "Package decrypted and validated successfully.";
            validationStatusText.Foreground = Brush.Parse("#166534");
            continueButton.IsEnabled = true;

            NotificationService.ShowSuccess(
                "Package validated",
                "The deployment package was decrypted successfully.");
        }
        catch (Exception ex)
        {
            // On failure, the partly extracted folder is deleted and both fields are nulled. The
            // restore guard then refuses to run until validation succeeds again.
            DeleteTemporaryImportDirectory(validatedExtractionDirectory);
            validatedExtractionDirectory = null;
            validatedPackagePassword = null;
            validationStatusText.Text = ex.Message;
            validationStatusText.Foreground = Brushes.Firebrick;
            packageDetailsPanel.IsVisible = false;
            continueButton.IsEnabled = false;

            NotificationService.ShowError("Package validation failed", ex.Message);
        }
        finally
        {
            validateButton.IsEnabled = true;
        }
    }

    private async void ConfirmAndRestoreDeploymentPackageAsync()
    {
        // Restore runs only when a validated extraction folder is recorded and still exists on
        // disk.
        if (string.IsNullOrWhiteSpace(validatedExtractionDirectory) ||
            !Directory.Exists(validatedExtractionDirectory))
        {
            NotificationService.ShowError(
                "Restore unavailable",
                "Validate the deployment package before restoring it.");
            return;
        }

        // The window variable is declared before the buttons so their click handlers can capture
        // it. By the time a click can fire, it has been assigned.
        Window? confirmDialog = null;
        var cancelConfirmButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90
        };

        var confirmButton = new Button
        {
            Content = "Back up and restore",
            MinWidth = 160,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White
        };

        // The value passed to Close becomes the result of ShowDialog<bool>: false for Cancel, true
        // for confirm.
        cancelConfirmButton.Click += (_, _) => confirmDialog?.Close(false);
        confirmButton.Click += (_, _) => confirmDialog?.Close(true);

        confirmDialog = new Window
        {
            Title = "Restore Deployment Package?",
            Width = 580,
            Height = 390,
            MinWidth = 540,
            MinHeight = 360,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(26),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Restore this deployment package?",
                            FontSize = 23,
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text =
                                "Workspace Admin Tools will first create a complete backup of the current configuration. The imported settings, organizations, customer-side WAT Identity maps, identity storage locations, included credential files, and GAM configuration will then be restored. Complete encrypted packages also restore the identity-map sync password. Management Groups and other WAT cloud governance data reload after sign-in. Google sign-in sessions and unrelated OS-protected secrets are not transferred.",
                            Foreground = Brush.Parse("#475467"),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new Border
                        {
                            Background = Brush.Parse("#FFF4E5"),
                            BorderBrush = Brush.Parse("#F0CF95"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(12),
                            Child = new TextBlock
                            {
                                Text = "Workspace Admin Tools will automatically roll back to the backup if restoration fails.",
                                Foreground = Brush.Parse("#7A4A00"),
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children =
                            {
                                cancelConfirmButton,
                                confirmButton
                            }
                        }
                    }
                }
            }
        };

        // The window is shown modally over the import dialog. Closing it any other way gives the
        // default false, which is treated as Cancel.
        var result = await confirmDialog.ShowDialog<bool>(dialog);

        if (!result)
            return;

        try
        {
            // All three buttons are disabled for the whole restore, so the dialog cannot be closed
            // or re-run while it is working.
            continueButton.IsEnabled = false;
            validateButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            validationStatusText.Text = "Backing up the current installation and restoring the package...";
            validationStatusText.Foreground = Brush.Parse("#244E78");

            var restoreService = new DeploymentRestoreService();

            // This check sits inside the try so that a missing password is handled like any other
            // failure: it is audited, shown, and the buttons come back.
            if (string.IsNullOrWhiteSpace(validatedPackagePassword))
            {
                throw new InvalidOperationException(
                    "The package password is no longer available. Validate the package again.");
            }

            var restoreResult = await restoreService.RestoreAsync(
                validatedExtractionDirectory,
                validatedPackagePassword);

            // The organization list is refreshed and the backup location reported only when the
            // view's DataContext is a SettingsViewModel.
            if (DataContext is ViewModels.Pages.SettingsViewModel viewModel)
            {
                await viewModel.RefreshOrganizationsAsync();
                viewModel.StatusText =
                    $"Deployment restored successfully. Backup: {restoreResult.BackupDirectory}";
            }

            // With 3 restored items the message reads "3 deployment items were restored
            // successfully." With none it uses the generic text. The notification stays for 10
            // seconds.
            NotificationService.ShowSuccess(
                "Deployment restored",
                restoreResult.RestoredItems.Count > 0
                    ? $"{restoreResult.RestoredItems.Count:N0} deployment items were restored successfully."
                    : "The deployment package was restored successfully.",
                TimeSpan.FromSeconds(10));

            // The success audit is recorded before cleanup, and its message includes the
            // restored-item count.
            await RecordDeploymentPackageAuditAsync(
                "Import Deployment Package",
                true,
                $"Encrypted deployment package imported successfully; {restoreResult.RestoredItems.Count:N0} deployment item(s) restored.");

            // After success, the extracted files, the stored password and the password box are all
            // cleared before the import dialog closes with true.
            DeleteTemporaryImportDirectory(validatedExtractionDirectory);
            validatedExtractionDirectory = null;
            validatedPackagePassword = null;
            passwordBox.Text = string.Empty;
            dialog.Close(true);
        }
        catch (Exception ex)
        {
            // A failed attempt is audited with a fixed message, without the exception text.
            await RecordDeploymentPackageAuditAsync(
                "Import Deployment Package",
                false,
                "Encrypted deployment package import failed.");

            validationStatusText.Text = ex.Message;
            validationStatusText.Foreground = Brushes.Firebrick;
            // The extraction folder and password are kept on failure, so the user can press
            // continue again without re-validating.
            continueButton.IsEnabled = true;
            validateButton.IsEnabled = true;
            cancelButton.IsEnabled = true;

            NotificationService.ShowError(
                "Deployment restore failed",
                ex.Message,
                TimeSpan.FromSeconds(10));
        }
    }

}

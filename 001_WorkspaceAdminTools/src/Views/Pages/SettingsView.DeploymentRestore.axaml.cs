/*
 * Runs the two-step import of an encrypted deployment package in the settings view. Validation
 * decrypts the package into a new temporary preview directory and shows its manifest. Restore
 * applies that directory after a confirmation dialog. The handlers share state through
 * validatedExtractionDirectory and validatedPackagePassword: validation sets both and restore
 * reads both, so restore is only useful after a validation succeeds. A failed validation clears
 * both fields, and a successful restore deletes the directory and clears its path. A nested dialog
 * context restores pending demo package contents according to three check boxes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Storage;

using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class SettingsView : UserControl
    {
        private async void OnValidateDeploymentPackage(object? sender, RoutedEventArgs e)
        {
            // A null password box is treated as empty before validation. When validation fails,
            // each error goes on its own line, the details are hidden and Continue is disabled.
            var password = passwordBox.Text ?? string.Empty;
            var validation = DeploymentPasswordValidator.Validate(password);
            if (!validation.IsValid)
            {
                validationStatusText.Text = string.Join(Environment.NewLine, validation.Errors);
                validationStatusText.Foreground = Brushes.Firebrick;
                packageDetailsPanel.IsVisible = false;
                continueButton.IsEnabled = false;
                return;
            }

            // Replace any abandoned prior preview.
            DeleteTemporaryImportDirectory(validatedExtractionDirectory);
            // Each attempt gets its own folder under the system temp path. The GUID in "N" format
            // is 32 hex digits with no hyphens, so repeated validations never reuse a folder.
            validatedExtractionDirectory = Path.Combine(Path.GetTempPath(),
                "WorkspaceAdminTools", "ImportPreview", Guid.NewGuid().ToString("N"));

            try
            {
                // Both buttons stay disabled while the package is decrypted, so a second
                // validation or a restore cannot start against a half-extracted folder.
                validateButton.IsEnabled = false;
                continueButton.IsEnabled = false;
                validationStatusText.Text = "Decrypting and validating package...";
                validationStatusText.Foreground = Brush.Parse("#244E78");

                var service = new EncryptedDeploymentPackageService();
                var validated = await service.ImportAsync(packagePath,
                    validatedExtractionDirectory, password);
                // The password is kept only after ImportAsync succeeds, because RestoreAsync needs
                // it again later.
                validatedPackagePassword = password;

                // Each manifest item gets a check mark prefix. A placeholder line is added when
                // the manifest lists none, so the list is never shown blank.
                includedItems.Clear();
                foreach (var item in validated.Manifest.IncludedItems)
                    includedItems.Add($"✓ {item}");
                if (includedItems.Count == 0)
                    includedItems.Add("No included-item descriptions were recorded.");

                // The details panel is rebuilt on every validation, so rows from an earlier
                // package do not pile up. Clearing also detaches includedItemsList, which is added
                // back near the end.
                packageDetailsPanel.Children.Clear();
                packageDetailsPanel.Children.Add(CreateImportDetail("Format version",
                    validated.Manifest.FormatVersion.ToString()));
                packageDetailsPanel.Children.Add(CreateImportDetail("Application version",
                    string.IsNullOrWhiteSpace(validated.Manifest.ApplicationVersion) ? "Unknown" : validated.Manifest.ApplicationVersion));
                packageDetailsPanel.Children.Add(CreateImportDetail("Created",
                    validated.Manifest.CreatedAt.ToLocalTime().ToString("f")));
                packageDetailsPanel.Children.Add(CreateImportDetail("Source operating system",
                    validated.Manifest.SourceOperatingSystem));
                packageDetailsPanel.Children.Add(CreateImportDetail("Source architecture",
                    validated.Manifest.SourceArchitecture));
                packageDetailsPanel.Children.Add(CreateImportDetail("Contains secrets",
                    validated.Manifest.IncludesSecrets ? "Yes" : "No"));
                packageDetailsPanel.Children.Add(CreateImportDetail("Files",
                    validated.ExtractedFiles.Count.ToString("N0")));
                packageDetailsPanel.Children.Add(new Separator { Margin = new Thickness(0, 6) });
                packageDetailsPanel.Children.Add(new TextBlock
                {
                    Text = "Included items",
                    Foreground = Brush.Parse("#475467"),
                    FontWeight = FontWeight.SemiBold
                });
                packageDetailsPanel.Children.Add(includedItemsList);

                packageDetailsPanel.IsVisible = true;
                validationStatusText.Text = "Package decrypted and validated successfully.";
                validationStatusText.Foreground = Brush.Parse("#166534");
                continueButton.IsEnabled = true;
                NotificationService.ShowSuccess("Package validated",
                    "The deployment package was decrypted successfully.");
            }
            catch (Exception ex)
            {
                // On any failure the partial extraction is removed and both shared fields are
                // cleared, so the restore guard rejects a later Continue.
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
                // Validate is re-enabled whatever the outcome. Continue is turned back on only on
                // the success path.
                validateButton.IsEnabled = true;
            }
        }

        private async void OnRestoreImportedDeployment(object? sender, RoutedEventArgs e)
        {
            // Restore needs a directory from a successful validation that still exists on disk.
            // Without it there is nothing to apply.
            if (string.IsNullOrWhiteSpace(validatedExtractionDirectory)
                || !Directory.Exists(validatedExtractionDirectory))
            {
                NotificationService.ShowError("Restore unavailable",
                    "Validate the deployment package before restoring it.");
                return;
            }

            var confirmDialog = new Window
            {
                Title = "Restore Deployment Package?",
                Width = 580,
                Height = 390,
                MinWidth = 540,
                MinHeight = 360,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var confirmCancelButton = new Button { Content = "Cancel", MinWidth = 90 };
            var confirmButton = new Button
            {
                Content = "Back up and restore",
                MinWidth = 160,
                Background = Brush.Parse("#1565C0"),
                Foreground = Brushes.White
            };
            // The values passed to Close become the result of ShowDialog<bool>. Closing the window
            // any other way gives the default false, which counts as a cancel.
            confirmCancelButton.Click += (_, _) => confirmDialog.Close(false);
            confirmButton.Click += (_, _) => confirmDialog.Close(true);
            confirmDialog.Content = new Border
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
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "Workspace Admin Tools will first create a complete backup of the current configuration. The imported settings, organizations, local history, credential files, and GAM configuration will then be restored. Google sign-in sessions and OS-protected secrets are not transferred.",
                            Foreground = Brush.Parse("#475467"),
                            TextWrapping = TextWrapping.Wrap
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
                                TextWrapping = TextWrapping.Wrap
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children = { confirmCancelButton, confirmButton }
                        }
                    }
                }
            };

            // The confirmation is modal to the import dialog. Any result other than an explicit
            // true leaves everything unchanged.
            if (await confirmDialog.ShowDialog<bool>(dialog) != true)
                return;

            try
            {
                // All three buttons are locked while the backup and restore run, so the import
                // dialog can be neither retried nor closed midway.
                continueButton.IsEnabled = false;
                validateButton.IsEnabled = false;
                cancelButton.IsEnabled = false;
                validationStatusText.Text = "Backing up the current installation and restoring the package...";
                validationStatusText.Foreground = Brush.Parse("#244E78");

                var restoreService = new DeploymentRestoreService();
                // A missing password throws inside the try block. That routes it through the same
                // failure audit and button re-enabling as any restore error.
                if (string.IsNullOrWhiteSpace(validatedPackagePassword))
                    throw new InvalidOperationException("The package password is no longer available. Validate the package again.");

                var result = await restoreService.RestoreAsync(
                    validatedExtractionDirectory, validatedPackagePassword);
                // Organizations are reloaded only when the view is bound to a SettingsViewModel.
                // The status line then reports where the backup was written.
                if (DataContext is SettingsViewModel settings)
                {
                    await settings.RefreshOrganizationsAsync();
                    settings.StatusText = $"Deployment restored successfully. Backup: {result.BackupDirectory}";
                }
                // The notification stays for ten seconds. It gives the item count when there is
                // one, for example "12 deployment items were restored successfully.", and a
                // generic message otherwise.
                NotificationService.ShowSuccess("Deployment restored",
                    result.RestoredItems.Count > 0
                        ? $"{result.RestoredItems.Count:N0} deployment items were restored successfully."
                        : "The deployment package was restored successfully.",
                    TimeSpan.FromSeconds(10));
                await RecordDeploymentPackageAuditAsync("Import Deployment Package", true,
                    $"Encrypted deployment package imported successfully; {result.RestoredItems.Count:N0} deployment item(s) restored.");
                // The preview folder is deleted only after a successful restore. After a failure
                // it is kept, and Continue is re-enabled, so the user can retry without validating
                // again.
                DeleteTemporaryImportDirectory(validatedExtractionDirectory);
                validatedExtractionDirectory = null;
                // Closes the import dialog with true once the restore and its audit entry are
                // done.
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                // The failure audit entry records a fixed message. The exception text goes only to
                // the status line and the notification.
                await RecordDeploymentPackageAuditAsync("Import Deployment Package", false,
                    "Encrypted deployment package import failed.");
                validationStatusText.Text = ex.Message;
                validationStatusText.Foreground = Brushes.Firebrick;
                continueButton.IsEnabled = true;
                validateButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                NotificationService.ShowError("Deployment restore failed", ex.Message, TimeSpan.FromSeconds(10));
            }
        }

        private sealed partial class DemoRestoreDialogContext
        {
            /// <summary>
            /// The creator of this context must assign the dialog and status references before
            /// either handler runs.
            /// </summary>
            public Window dialog;
            public TextBlock status;

            internal void OnCloseClick(object? sender, RoutedEventArgs e)
            {
                dialog.Close();
            }

            /// <summary>
            /// Apply is disabled while the restore runs. After a success it stays disabled, so the
            /// same pending restore cannot be started twice. Only a failure turns it back on.
            /// </summary>
            internal async void OnApplyClick(object? sender, RoutedEventArgs e)
            {
                try
                {
                    apply.IsEnabled = false;
                    // Each flag is true only when its check box is checked. An unchecked or
                    // indeterminate (null) box counts as excluded.
                    var result = await DemoEncryptedPackageService.RestorePendingAsync(
                        profiles.IsChecked == true,
                        identityMaps.IsChecked == true,
                        identityStorage.IsChecked == true);
                    // The summary reports both restored counts. The password reminder is appended
                    // only when the result says passwords must be entered again, and the same text
                    // is reused for the notification.
                    status.Text = $"Restore complete. Identity maps: {result.IdentityMapsRestored}; storage configurations: {result.StorageConfigurationsRestored}."
                        + (result.PasswordReentryRequired ? " Configuration Only does not include sync passwords; re-enter each password in Settings before shared sync." : "");
                    NotificationService.ShowSuccess("Demo restore complete", status.Text);
                }
                catch (Exception ex)
                {
                    // On failure the exception message replaces the status text and Apply is
                    // enabled again so the user can retry.
                    status.Text = ex.Message;
                    NotificationService.ShowError("Demo restore failed", ex.Message);
                    apply.IsEnabled = true;
                }
            }
        }
    }
}

/*
 * Exports selected organizations as one password-encrypted deployment package. It can also email
 * the encryption key to listed recipients. Selected organizations, the password, its confirmation,
 * the recipient list, the save destination and the existing configuration folder are each checked
 * in turn, and the first failure writes its message into the dialog's error text and returns. The
 * owner-authorized export service stages the files, the package service encrypts them to the
 * chosen path, and the export is audited before any key delivery starts. Import dialog state keeps
 * controls, the validated password and a temporary extraction folder, and its handlers clear them
 * on cancel or close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Google.Apis.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Pairs an organization profile with the checkbox that decides whether that organization's ID
    /// is exported.
    /// </summary>
    private sealed class OrganizationChoice
    {
        public OrganizationProfile Organization { get; init; } = null!;

        public CheckBox CheckBox { get; init; } = null!;
    }

    /// <summary>
    /// Checks run in a fixed order before anything is written: organizations, password rules,
    /// confirmation, key recipients, file destination, configuration folder. Every failure before
    /// the outer try returns without clearing the password boxes.
    /// </summary>
    private async void ExportDeploymentPackage(
        Window owner,
        IReadOnlyList<OrganizationChoice> organizationChecks,
        TextBox passwordBox,
        TextBox confirmPasswordBox,
        TextBox generatedPasswordTextBox,
        ComboBox exportModeComboBox,
        TextBlock errorTextBlock,
        TextBox keyRecipientTextBox,
        ComboBox keyDeliveryModeComboBox,
        Button exportButton,
        Button generateButton,
        MainViewModel mainViewModel,
        Func<DeploymentKeyDeliveryTarget?> getDeploymentKeyDeliveryTarget,
        Window dialog)
    {
        // Only an explicit true counts as selected, so a null (indeterminate) checkbox is left out
        // of the export.
        Guid[] organizationIds = organizationChecks
            .Where(item => item.CheckBox.IsChecked == true)
            .Select(item => item.Organization.Id)
            .ToArray();

        if (organizationIds.Length == 0)
        {
            errorTextBlock.Text = "Select at least one organization to export.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // Null box text becomes an empty string, so the validator and the comparison below always
        // get a string.
        string password = passwordBox.Text ?? string.Empty;
        string? confirmation = confirmPasswordBox.Text ?? string.Empty;

        DeploymentPasswordValidationResult passwordResult =
            DeploymentPasswordValidator.Validate(password);

        if (!passwordResult.IsValid)
        {
            errorTextBlock.Text = string.Join(
                Environment.NewLine,
                passwordResult.Errors);

            errorTextBlock.IsVisible = true;
            return;
        }

        // Ordinal comparison treats a difference in letter case or culture as a mismatch.
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            errorTextBlock.Text = "The passwords do not match.";
            errorTextBlock.IsVisible = true;
            return;
        }

        string keyRecipientText = (keyRecipientTextBox.Text ?? string.Empty).Trim();
        // Key delivery is requested only when the recipient field has non-blank text. Only then is
        // the delivery target looked up.
        bool sendEncryptionKey = !string.IsNullOrWhiteSpace(keyRecipientText);
        DeploymentKeyDeliveryTarget? keyDeliveryTarget = sendEncryptionKey
            ? getDeploymentKeyDeliveryTarget()
            : null;
        string[] keyRecipients = [];
        if (sendEncryptionKey)
        {
            // With recipients entered but no delivery target, the whole export is refused rather
            // than saving the package without sending the key.
            if (keyDeliveryTarget is null)
            {
                errorTextBlock.Text =
                    "Encryption-key email is not available for the selected organizations "
                    + "because notification delivery is disabled or not fully configured. "
                    + "Clear the recipient field to export without sending the key.";
                errorTextBlock.IsVisible = true;
                return;
            }

            string[] requestedRecipients = keyRecipientText
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToArray();

            // The limit is counted before duplicates are merged, so eleven entries are rejected
            // even if some repeat.
            if (requestedRecipients.Length > 10)
            {
                errorTextBlock.Text =
                    "Enter no more than 10 "
                    + "encryption-key recipients.";
                errorTextBlock.IsVisible = true;
                return;
            }

            var validatedRecipients = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            foreach (string recipient in requestedRecipients)
            {
                try
                {
                    MailAddress address = new(recipient);

                    if (!string.Equals(
                            address.Address,
                            recipient,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FormatException();
                    }

                    validatedRecipients.Add(address.Address.ToLowerInvariant());
                }
                catch
                {
                    errorTextBlock.Text =
                        $"'{recipient}' is not a valid email address. "
                        + "Separate multiple addresses with commas.";
                    errorTextBlock.IsVisible = true;
                    return;
                }
            }

            keyRecipients = validatedRecipients.ToArray();

            // Reached when the text held only separators. For example, ",,," is non-blank, but
            // splitting removes every entry and leaves zero recipients.
            if (keyRecipients.Length == 0)
            {
                errorTextBlock.Text =
                    "Enter at least one valid email address for encryption-key delivery.";
                errorTextBlock.IsVisible = true;
                return;
            }
        }

        IStorageProvider storageProvider = owner.StorageProvider;

        FilePickerSaveOptions options = new()
        {
            Title = "Save Workspace Admin Tools backup",
            SuggestedFileName = Path.GetFileNameWithoutExtension(
                CreateDeploymentPackageFileName(DateTime.Now)),
            DefaultExtension = "watbackup",
            FileTypeChoices =
            [
                new FilePickerFileType("Workspace Admin Tools backup")
                {
                    Patterns = ["*.watbackup"]
                }
            ]
        };

        IStorageFile? file = await storageProvider.SaveFilePickerAsync(options);

        // A cancelled picker gives a null file and so a null path, which reaches the "choose a
        // destination" message below.
        string? filePath = file?.TryGetLocalPath();

        // Some Avalonia runtimes may report the suggested extension in addition
        // to the already-typed extension. Configuration packages use the
        // official .watbackup backup-package extension.
        if (!string.IsNullOrWhiteSpace(filePath)
            && filePath.EndsWith(
                ".watbackup.watbackup",
                StringComparison.OrdinalIgnoreCase))
        {
            // Removes one trailing suffix. For example, "backup.watbackup.watbackup" becomes
            // "backup.watbackup".
            filePath = filePath[..^".watbackup".Length];
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            errorTextBlock.Text = "Choose a local destination file.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // The configuration lives under the user's application-data folder. If that folder is
        // missing there is nothing to back up, and this is detected before any button is disabled.
        string configurationDirectory = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools");

        if (!Directory.Exists(configurationDirectory))
        {
            errorTextBlock.Text =
                "There is no WorkspaceAdminTools configuration to back up yet. "
                + "Complete setup and add at least one organization, then export again.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // From here on, the outer finally wipes the password boxes whether the export succeeds or
        // fails.
        try
        {
            try
            {
                // Both buttons stay disabled while the awaits run, so a second export cannot
                // start. Only the failure path re-enables them; success closes the dialog instead.
                exportButton.IsEnabled = false;
                generateButton.IsEnabled = false;
                errorTextBlock.IsVisible = false;

                var packageService = new EncryptedDeploymentPackageService();

                var exportService = mainViewModel
                    .CreateOwnerAuthorizedDeploymentExportService();

                // Index 1 selects a complete encrypted deployment. Any other index, including -1
                // for no selection, gives configuration only.
                DeploymentExportPreparationResult preparedExport =
                    await exportService.PrepareAsync(
                        exportModeComboBox.SelectedIndex == 1
                            ? DeploymentExportMode.CompleteEncryptedDeployment
                            : DeploymentExportMode.ConfigurationOnly,
                        organizationIds);

                // The prepared export is disposed whether encrypting, auditing or key delivery
                // completes or throws.
                try
                {
                    DeploymentPackageExportResult result =
                        await packageService.ExportDirectoryAsync(
                            preparedExport.StagingDirectory,
                            filePath,
                            password,
                            preparedExport.IncludedItems);

                    string exportMessage =
                        $"Exported one encrypted package containing {organizationIds.Length:N0} "
                        + $"organization(s): {Path.GetFileName(result.PackagePath)}.";

                    // The success audit is written before key delivery, so a failed key email does
                    // not change the recorded outcome.
                    await RecordDeploymentPackageAuditAsync(
                        "Export Deployment Package",
                        success: true,
                        safeDetails:
                        $"Encrypted deployment package exported successfully with "
                        + $"{organizationIds.Length:N0} organization(s). "
                        + $"Credentials: {(preparedExport.IncludesCredentials ? "Included (Encrypted)" : "Excluded")}. "
                        + $"{result.IncludedFiles.Count:N0} file(s) included.",
                        organizationIds: organizationIds);

                    if (DataContext is SettingsViewModel viewModel)
                    {
                        viewModel.StatusText = exportMessage;
                    }

                    string? keyResultMessage = null;
                    string? warningMessage = null;

                    if (sendEncryptionKey
                        && keyDeliveryTarget is not null)
                    {
                        // Index 1 makes the result message report the key as emailed separately.
                        // Any other index reports one-time key links instead.
                        bool emailKeyAsSeparateMessages =
                            keyDeliveryModeComboBox.SelectedIndex == 1;
                        var sentRecipients = new List<string>();
                        var failedRecipients = new List<string>();

                        // Each recipient is sent to independently, and a failure only records
                        // "recipient: message" before moving to the next. For example, if one of
                        // three sends throws, two are listed as sent and the warning reads "1 of
                        // 3".
                        foreach (string recipient in keyRecipients)
                        {
                            try
                            {
                                await mainViewModel
                                    .SendDeploymentEncryptionKeyAsync(
                                        keyDeliveryTarget.OrganizationId,
                                        recipient,
                                        password,
                                        emailKeyAsSeparateMessages);

                                sentRecipients.Add(recipient);
                            }
                            catch (Exception sendException)
                            {
                                failedRecipients.Add(
                                    $"{recipient}: {sendException.Message}");
                            }
                        }

                        // The success text lists only recipients whose send returned without an
                        // exception.
                        if (sentRecipients.Count > 0)
                        {
                            string keyMethodMessage = emailKeyAsSeparateMessages
                                ? $"Encryption key emailed separately to "
                                  + $"{sentRecipients.Count:N0} recipient(s): "
                                  + $"{string.Join(", ", sentRecipients)}."
                                : $"Secure one-time key links emailed separately to "
                                  + $"{sentRecipients.Count:N0} recipient(s): "
                                  + $"{string.Join(", ", sentRecipients)}. "
                                  + $"Each link expires after 24 hours and can be viewed once "
                                  + $"by its recipient.";

                            keyResultMessage = keyMethodMessage;
                        }

                        if (failedRecipients.Count > 0)
                        {
                            warningMessage =
                                $"The deployment package was exported successfully, "
                                + $"but encryption-key delivery failed for "
                                + $"{failedRecipients.Count:N0} "
                                + $"of {keyRecipients.Length:N0} recipient(s). "
                                + string.Join(" | ", failedRecipients);
                        }
                    }

                    // The success message reuses the error text block, switching its colour to
                    // green.
                    errorTextBlock.Text = $"✓ {exportMessage}";
                    errorTextBlock.Foreground = Brush.Parse("#166534");
                    errorTextBlock.IsVisible = true;

                    NotificationService.ShowSuccess(
                        "Backup package exported",
                        exportMessage,
                        TimeSpan.FromSeconds(10));

                    // The export dialog closes before any warning dialog is awaited, so the
                    // warning appears after this dialog is gone.
                    dialog.Close(true);

                    // A warning takes precedence. When some sends succeed and some fail, only the
                    // warning is shown, not the key-sent notification.
                    if (!string.IsNullOrWhiteSpace(warningMessage))
                    {
                        NotificationService.ShowError(
                            "Package exported; key not sent",
                            warningMessage);

                        await DialogService.ShowAsync(
                            "Package saved; encryption key not sent",
                            warningMessage);
                    }
                    else if (!string.IsNullOrWhiteSpace(keyResultMessage))
                    {
                        NotificationService.ShowSuccess(
                            "Encryption key sent",
                            keyResultMessage);
                    }
                }
                finally
                {
                    preparedExport.Dispose();
                }
            }
            catch (Exception exception)
            {
                // The deployment type and credential wording come from the combo box, because the
                // prepared export may never have been created when this runs.
                await RecordDeploymentPackageAuditAsync(
                    "Export Deployment Package",
                    success: false,
                    safeDetails:
                    $"Encrypted deployment package export failed. " +
                    $"Deployment type: {(exportModeComboBox.SelectedIndex == 1 ? "Complete Encrypted Deployment" : "Configuration Only")}. " +
                    $"Credentials: {(exportModeComboBox.SelectedIndex == 1 ? "Included (Encrypted)" : "Excluded")}.",
                    organizationIds: organizationIds);

                // The exception text replaces the error message, and the buttons are re-enabled so
                // the user can retry from the still-open dialog.
                errorTextBlock.Text = exception.Message;
                errorTextBlock.IsVisible = true;
                exportButton.IsEnabled = true;
                generateButton.IsEnabled = true;
            }
        }
        finally
        {
            // Clears the entered, confirmed and generated passwords from the controls and resets
            // the local copy.
            passwordBox.Text = string.Empty;
            confirmPasswordBox.Text = string.Empty;
            generatedPasswordTextBox.Text = string.Empty;
            password = string.Empty;
        }
    }

    /// <summary>
    /// Holds the import dialog's controls together with state that changes as a package is
    /// validated. Its handlers read and clear that state.
    /// </summary>
    private sealed class ImportDialogState
    {
        public TextBox PasswordBox { get; init; } = null!;

        public CheckBox ShowPasswordCheckBox { get; init; } = null!;

        /// <summary>
        /// Temporary folder a validated package was extracted into. Cancel and close both pass it
        /// to the delete helper, which is given a null value when nothing was extracted.
        /// </summary>
        public string? ValidatedExtractionDirectory { get; set; }

        public Window Dialog { get; init; } = null!;

        public TextBlock ValidationStatusText { get; init; } = null!;

        public StackPanel PackageDetailsPanel { get; init; } = null!;

        public string PackagePath { get; set; } = string.Empty;

        /// <summary>
        /// Password kept after a package validates. Closing the dialog sets it back to null.
        /// </summary>
        public string? ValidatedPackagePassword { get; set; }

        public ObservableCollection<string> IncludedItems { get; init; } = new();

        public ItemsControl IncludedItemsList { get; init; } = null!;

        public SettingsView View { get; init; } = null!;

        public void OnShowPasswordChanged(object? sender, RoutedEventArgs e)
        {
            // '\0' shows the typed characters; otherwise they are masked with a bullet, including
            // when IsChecked is null.
            PasswordBox.PasswordChar = ShowPasswordCheckBox.IsChecked == true ? '\0' : '•';
        }

        public void OnCancelClicked(object? sender, RoutedEventArgs e)
        {
            // Removes any extracted files before closing with a false result, so a cancelled
            // import leaves no temporary folder behind.
            DeleteTemporaryImportDirectory(ValidatedExtractionDirectory);
            Dialog.Close(false);
        }

        /// <summary>
        /// Cleans up on every close: deletes the extraction folder, forgets the validated password
        /// and empties the password box.
        /// </summary>
        public void OnDialogClosed(object? sender, EventArgs e)
        {
            DeleteTemporaryImportDirectory(ValidatedExtractionDirectory);
            ValidatedPackagePassword = null;
            PasswordBox.Text = string.Empty;
        }
    }
}

/*
 * Exports the selected organizations as an encrypted deployment package and can email its
 * encryption key to the people it is meant for. Input checks run first, in order: organization
 * selection, password rules, password match, key recipients, save destination, and the presence of
 * the local data folder. Each failed check writes a message to errorTextBlock and stops. After the
 * checks, the main view model prepares a staging directory that is encrypted into the chosen file
 * and audited, and the key is then sent to each recipient in turn. The import-dialog helpers share
 * one ImportDialogControls instance, and both cancel and close delete its temporary extraction
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using TextBlock = Avalonia.Controls.TextBlock;
using TextWrapping = Avalonia.Media.TextWrapping;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Nothing is written and no buttons are disabled until every check before the try block has
    /// passed.
    /// </summary>
    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only a checkbox whose IsChecked is exactly true counts; unchecked and indeterminate
        // (null) boxes are skipped.
        var selectedOrganizationIds = organizationChecks
            .Where(item => item.CheckBox.IsChecked == true)
            .Select(item => item.Organization.Id)
            .ToArray();

        if (selectedOrganizationIds.Length == 0)
        {
            errorTextBlock.Text = "Select at least one organization to export.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // package holds the typed password, with null turned into an empty string so the validator
        // and the comparison always get a string.
        var package = passwordBox.Text ?? string.Empty;
        var confirmation = confirmPasswordBox.Text ?? string.Empty;
        // Strength rules are checked before the confirmation match, so the rule errors appear even
        // when the two boxes differ.
        var validation = WorkspaceAdminTools.Services.Deployment.DeploymentPasswordValidator.Validate(package);

        if (!validation.IsValid)
        {
            // Each validation error is shown on its own line.
            errorTextBlock.Text = string.Join(Environment.NewLine, validation.Errors);
            errorTextBlock.IsVisible = true;
            return;
        }

        // Ordinal comparison, so a difference in case alone counts as a mismatch.
        if (!string.Equals(package, confirmation, StringComparison.Ordinal))
        {
            errorTextBlock.Text = "The passwords do not match.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // Key delivery is opt-in: any non-blank recipient text turns it on, and only then is a
        // delivery target looked up.
        var keyRecipientText = (keyRecipientTextBox.Text ?? string.Empty).Trim();
        var sendKeySeparately = !string.IsNullOrWhiteSpace(keyRecipientText);
        var keyDeliveryTarget = sendKeySeparately ? GetAuthorizedKeyDeliveryTarget() : null;
        var keyRecipientEmails = Array.Empty<string>();

        if (sendKeySeparately)
        {
            // A null target blocks the whole export rather than silently skipping the key email.
            if (keyDeliveryTarget is null)
            {
                errorTextBlock.Text = "Encryption-key email is not available for the selected organizations because notification delivery is disabled or not fully configured. Clear the recipient field to export without sending the key.";
                errorTextBlock.IsVisible = true;
                return;
            }

            var rawRecipients = keyRecipientText.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToArray();

            // The limit counts entries before duplicates are removed, so twelve copies of one
            // address are still rejected.
            if (rawRecipients.Length > 10)
            {
                errorTextBlock.Text = "Enter no more than 10 encryption-key recipients.";
                errorTextBlock.IsVisible = true;
                return;
            }

            var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var recipient in rawRecipients)
            {
                try
                {
                    // The parsed Address must equal the entire entry (ignoring case), so entries
                    // that parse but carry more text, such as a display name in angle-bracket
                    // form, fall into the same rejection path as parse failures.
                    var address = new System.Net.Mail.MailAddress(recipient);
                    if (!string.Equals(address.Address, recipient, StringComparison.OrdinalIgnoreCase))
                        throw new FormatException();
                    normalized.Add(address.Address.ToLowerInvariant());
                }
                catch
                {
                    // The first invalid entry stops the export and is named in the message.
                    errorTextBlock.Text = $"'{recipient}' is not a valid email address. Separate multiple addresses with commas.";
                    errorTextBlock.IsVisible = true;
                    return;
                }
            }

            keyRecipientEmails = normalized.ToArray();
            // Catches input like "," that is non-blank but splits into no entries.
            if (keyRecipientEmails.Length == 0)
            {
                errorTextBlock.Text = "Enter at least one valid email address for encryption-key delivery.";
                errorTextBlock.IsVisible = true;
                return;
            }
        }

        // The save dialog is opened through the owner window's storage provider.
        var storageProvider = owner.StorageProvider;
        var saveOptions = new FilePickerSaveOptions
        {
            Title = "Save WorkspaceAdminTools Deployment Package",
            SuggestedFileName = $"WorkspaceAdminTools-Deployment-{DateTime.Now:yyyy-MM-dd}",
            DefaultExtension = "watbackup",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("WorkspaceAdminTools Deployment Package")
                {
                    Patterns = ["*.watbackup", "*.dirsyncpkg"]
                }
            }
        };

        // A null result means the picker was dismissed, and the export ends without a message.
        var destination = await storageProvider.SaveFilePickerAsync(saveOptions);
        if (destination is null)
            return;

        var localPath = destination.TryGetLocalPath();
        // A path that ends in a doubled extension loses one copy, so "pkg.watbackup.watbackup"
        // becomes "pkg.watbackup".
        if (!string.IsNullOrWhiteSpace(localPath) &&
            localPath.EndsWith(".watbackup.watbackup", StringComparison.OrdinalIgnoreCase))
        {
            localPath = localPath[..^".watbackup".Length];
        }
        // Destinations that have no local file path (null or blank) cannot be written by the
        // package service.
        if (string.IsNullOrWhiteSpace(localPath))
        {
            errorTextBlock.Text = "The selected destination is not a local file path.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // The WorkspaceAdminTools folder under the user's application-data folder must already
        // exist, or there is nothing to package.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dataDirectory = Path.Combine(localAppData, "WorkspaceAdminTools");
        if (!Directory.Exists(dataDirectory))
        {
            errorTextBlock.Text = "There is no WorkspaceAdminTools configuration to back up yet. Complete setup and add at least one organization, then export again.";
            errorTextBlock.IsVisible = true;
            return;
        }

        try
        {
            // Both buttons stay disabled on success because the dialog closes; only the catch
            // block re-enables them.
            exportButton.IsEnabled = false;
            generateButton.IsEnabled = false;
            errorTextBlock.IsVisible = false;

            // Selected index 1 means a complete deployment, and any other index, including -1,
            // means configuration only. The using declaration disposes the preparation at the end
            // of the try block, after key delivery.
            using var preparation = await mainViewModel.CreateOwnerAuthorizedDeploymentExportService()
                .PrepareAsync(
                    exportModeComboBox.SelectedIndex == 1
                        ? DeploymentExportMode.CompleteEncryptedDeployment
                        : DeploymentExportMode.ConfigurationOnly,
                    selectedOrganizationIds);

            var encryptedPackageService = new EncryptedDeploymentPackageService();
            // The staging directory is encrypted with the typed password into localPath, together
            // with the preparation's included-items list.
            var exportResult = await encryptedPackageService.ExportDirectoryAsync(
                preparation.StagingDirectory,
                localPath,
                package,
                preparation.IncludedItems);

            // The labels come from what the preparation reports about credentials, not from the
            // combo box.
            var credentialsStatus = preparation.IncludesCredentials
                ? "Credentials: Included (Encrypted)"
                : "Credentials: Excluded";
            var deploymentType = preparation.IncludesCredentials
                ? "Complete Encrypted Deployment"
                : "Configuration Only";

            if (DataContext is SettingsViewModel viewModel)
            {
                // Bytes are converted to megabytes twice over 1024, so 5,242,880 bytes shows as
                // "5.0 MB".
                var sizeMegabytes = exportResult.PackageSizeBytes / 1024d / 1024d;
                viewModel.StatusText =
                    $"Encrypted deployment package saved to {exportResult.PackagePath} " +
                    $"({sizeMegabytes:N1} MB, {exportResult.IncludedFiles.Count:N0} files). {credentialsStatus}.";
            }

            // The success audit is written before key delivery, so a key-email failure does not
            // turn it into a failed export.
            await RecordDeploymentPackageAuditAsync(
                "Export Deployment Package",
                true,
                $"Encrypted deployment package exported successfully. " +
                $"Deployment type: {deploymentType}. {credentialsStatus}. " +
                $"{exportResult.IncludedFiles.Count:N0} file(s) included.");

            string? keyDeliverySummary = null;
            string? keyDeliveryFailure = null;

            if (sendKeySeparately && keyDeliveryTarget is not null)
            {
                // Index 1 emails the key itself; otherwise, as the summary text says, each
                // recipient gets a one-time link.
                var sendKeyDirectly = keyDeliveryModeComboBox.SelectedIndex == 1;
                var sent = new List<string>();
                var failed = new List<string>();

                // Recipients are sent to one at a time, and an exception for one is recorded and
                // the loop moves on, so one bad address does not stop the rest.
                foreach (var recipient in keyRecipientEmails)
                {
                    try
                    {
                        await mainViewModel.SendDeploymentEncryptionKeyAsync(
                            keyDeliveryTarget.OrganizationId,
                            recipient,
                            package,
                            sendKeyDirectly);

                        sent.Add(recipient);
                    }
                    catch (Exception ex)
                    {
                        failed.Add($"{recipient}: {ex.Message}");
                    }
                }

                if (sent.Count > 0)
                {
                    keyDeliverySummary = sendKeyDirectly
                        ? $"Encryption key emailed separately to {sent.Count:N0} recipient(s): {string.Join(", ", sent)}."
                        : $"Secure one-time key links emailed separately to {sent.Count:N0} recipient(s): {string.Join(", ", sent)}. Each link expires after 24 hours and can be viewed once by its recipient.";
                }

                if (failed.Count > 0)
                {
                    // The text reports failed and total counts, for example "2 of 3", followed by
                    // each "address: message" pair joined with " | ".
                    keyDeliveryFailure =
                        $"The deployment package was exported successfully, " +
                        $"but encryption-key delivery failed for {failed.Count:N0} " +
                        $"of {keyRecipientEmails.Length:N0} recipient(s). " +
                        string.Join(" | ", failed);
                }
            }

            // The dialog closes with true before any key-delivery outcome is shown.
            dialog.Close(true);

            if (!string.IsNullOrWhiteSpace(keyDeliveryFailure))
            {
                // A partial or full key failure gets both a notification and a modal dialog, while
                // success gets only a notification.
                NotificationService.ShowError("Package exported; key not sent", keyDeliveryFailure);
                await DialogService.ShowAsync(
                    "Package saved; encryption key not sent",
                    keyDeliveryFailure);
            }
            else if (!string.IsNullOrWhiteSpace(keyDeliverySummary))
            {
                NotificationService.ShowSuccess("Encryption key sent", keyDeliverySummary);
            }
        }
        catch (Exception exception)
        {
            // The labels come from the combo box here because the preparation may never have been
            // created, so the failed audit records the mode that was requested.
            var failedCredentialsStatus = exportModeComboBox.SelectedIndex == 1
                ? "Credentials: Included (Encrypted)"
                : "Credentials: Excluded";
            var failedDeploymentType = exportModeComboBox.SelectedIndex == 1
                ? "Complete Encrypted Deployment"
                : "Configuration Only";

            await RecordDeploymentPackageAuditAsync(
                "Export Deployment Package",
                false,
                $"Encrypted deployment package export failed. " +
                $"Deployment type: {failedDeploymentType}. {failedCredentialsStatus}.");

            // The dialog stays open with the error and the buttons re-enabled, so the user can
            // retry.
            errorTextBlock.Text = exception.Message;
            errorTextBlock.IsVisible = true;
            exportButton.IsEnabled = true;
            generateButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Holds the import dialog's controls and state in one object shared by its handlers. The
    /// init-only members are set when it is built, while the validated password, extraction
    /// directory and Dialog are filled in later.
    /// </summary>
    private sealed class ImportDialogControls
    {
        public required TextBox PasswordBox { get; init; }
        public required CheckBox ShowPasswordCheckBox { get; init; }
        public required ComboBox RestoreModeComboBox { get; init; }
        public required TextBlock ValidationStatusText { get; init; }
        public required StackPanel PackageDetailsPanel { get; init; }
        public required string PackagePath { get; init; }
        public string? ValidatedPackagePassword { get; set; }
        public string? ValidatedExtractionDirectory { get; set; }
        /// <summary>
        /// Starts empty, and the items shown in IncludedItemsList are added here as the dialog is
        /// used.
        /// </summary>
        public ObservableCollection<string> IncludedItems { get; } = [];
        public required ItemsControl IncludedItemsList { get; init; }
        public Window? Dialog { get; set; }
    }

    private static void ShowImportPasswordChanged(ImportDialogControls controls)
    {
        // A PasswordChar of '\0' shows the text plainly; an unchecked or indeterminate box masks
        // it with bullets.
        controls.PasswordBox.PasswordChar = controls.ShowPasswordCheckBox.IsChecked == true ? '\0' : '•';
    }

    private static void CancelImportDialog(ImportDialogControls controls)
    {
        // The temporary directory is deleted before closing; if Dialog is still null, only the
        // cleanup runs.
        DeleteTemporaryImportDirectory(controls.ValidatedExtractionDirectory);
        controls.Dialog?.Close(false);
    }

    private static void ImportDialogClosed(ImportDialogControls controls)
    {
        // Also runs when the dialog closes by other means, so the extracted files are removed
        // whichever way it ends, including right after a cancel.
        DeleteTemporaryImportDirectory(controls.ValidatedExtractionDirectory);
    }
}

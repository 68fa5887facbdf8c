/*
 * Handles saving, deleting and repairing an organization from its edit dialog, using shared fields
 * of the partial class: the `updated` organization, the input controls, the original credential
 * paths and the view model. A save copies the inputs into `updated` and resolves seven imported
 * credential paths in turn. It then validates through the connector manager and stores the result
 * through the organization service, showing any problem in the error text. Deletion needs a
 * confirmation dialog where the domain must be typed. The repair dialog runs the view model's
 * provisioning repair and reports what was created.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Client;
using WorkspaceAdminTools.Services.Permissions;
using WorkspaceAdminTools.Helpers;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Steps run in order: basic fields, connector, credential paths, GAM settings, validation,
    /// then the save call. The method returns at the first failure and leaves the dialog open.
    /// ConfigureAwait(true) keeps continuations on the UI thread, which the control access after
    /// each await needs.
    /// </summary>
    private async void SaveOrganization_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        updated.Name = nameTextBox.Text?.Trim() ?? string.Empty;
        updated.Domain = domainTextBox.Text?.Trim() ?? string.Empty;
        if (connectorComboBox.SelectedItem is not ConnectorOption selectedConnector)
        {
            errorTextBlock.Text = "Select a connector type.";
            errorTextBlock.IsVisible = true;
            return;
        }
        updated.ConnectorType = selectedConnector.ConnectorType;
        // Each path is resolved against its stored original under a label. A result without
        // Success stops the save at that step, before later paths are resolved.
        var oauthClient = await ResolveImportedPathForSaveAsync(credentialsPathTextBox, originalCredentialsPath, "Legacy OAuth client JSON").ConfigureAwait(true);
        if (!oauthClient.Success) return;
        var primaryServiceAccount = await ResolveImportedPathForSaveAsync(
            primaryServiceAccountTextBox, originalPrimaryServiceAccountPath, "Primary service-account JSON").ConfigureAwait(true);
        if (!primaryServiceAccount.Success) return;
        var directoryServiceAccount = await ResolveImportedPathForSaveAsync(
            directoryServiceAccountTextBox, originalDirectoryServiceAccountPath, "Directory service-account override").ConfigureAwait(true);
        if (!directoryServiceAccount.Success) return;
        var gmailServiceAccount = await ResolveImportedPathForSaveAsync(
            gmailServiceAccountTextBox, originalGmailServiceAccountPath, "Gmail service-account override").ConfigureAwait(true);
        if (!gmailServiceAccount.Success) return;
        var calendarServiceAccount = await ResolveImportedPathForSaveAsync(
            calendarServiceAccountTextBox, originalCalendarServiceAccountPath, "Calendar service-account override").ConfigureAwait(true);
        if (!calendarServiceAccount.Success) return;
        var driveServiceAccount = await ResolveImportedPathForSaveAsync(
            driveServiceAccountTextBox, originalDriveServiceAccountPath, "Drive service-account override").ConfigureAwait(true);
        if (!driveServiceAccount.Success) return;
        var reportsServiceAccount = await ResolveImportedPathForSaveAsync(
            reportsServiceAccountTextBox, originalReportsServiceAccountPath, "Reports service-account override").ConfigureAwait(true);
        if (!reportsServiceAccount.Success) return;
        updated.GoogleApi.CredentialsPath = oauthClient.Path;
        updated.GoogleApi.PrimaryServiceAccountPath = primaryServiceAccount.Path;
        updated.GoogleApi.AdministratorEmail = apiAdministratorEmailTextBox.Text?.Trim() ?? string.Empty;
        updated.GoogleApi.DirectoryServiceAccountPath = directoryServiceAccount.Path;
        updated.GoogleApi.GmailServiceAccountPath = gmailServiceAccount.Path;
        updated.GoogleApi.CalendarServiceAccountPath = calendarServiceAccount.Path;
        updated.GoogleApi.DriveServiceAccountPath = driveServiceAccount.Path;
        updated.GoogleApi.ReportsServiceAccountPath = reportsServiceAccount.Path;
        updated.Gam.ExecutablePath = gamExecutableTextBox.Text?.Trim() ?? string.Empty;
        string gamFolder = gamConfigurationFolderTextBox.Text?.Trim() ?? string.Empty;
        // Handles three cases. An existing managed bundle is kept when the folder box is empty; a
        // typed folder takes precedence and clears the bundle; with neither, both stay empty. An
        // original bundle with the box cleared saves ConfigurationDirectory as "" and keeps the
        // bundle path.
        if (!string.IsNullOrWhiteSpace(originalManagedGamConfigurationBundlePath) && string.IsNullOrWhiteSpace(gamFolder))
        {
            updated.Gam.ConfigurationDirectory = string.Empty;
            updated.Gam.ManagedConfigurationBundlePath = originalManagedGamConfigurationBundlePath;
        }
        else if (!string.IsNullOrWhiteSpace(gamFolder))
        {
            updated.Gam.ConfigurationDirectory = gamFolder;
            updated.Gam.ManagedConfigurationBundlePath = string.Empty;
        }
        else
        {
            updated.Gam.ConfigurationDirectory = string.Empty;
            updated.Gam.ManagedConfigurationBundlePath = string.Empty;
        }
        // Saves the selected section's trimmed text; with no selection or a blank entry, the
        // section is empty.
        updated.Gam.Section = gamSectionComboBox.SelectedItem?.ToString()?.Trim() is { Length: > 0 } section ? section : string.Empty;
        updated.IsEnabled = enabledCheckBox.IsChecked == true;
        // Shows all messages together, one per line, and saves nothing while any remain.
        var issues = _connectorManager.Validate(updated);
        if (issues.Count > 0)
        {
            errorTextBlock.Text = string.Join(Environment.NewLine, issues);
            errorTextBlock.IsVisible = true;
            return;
        }
        try
        {
            // Save is disabled so another click cannot start a second update while this one runs;
            // it is re-enabled only if the update throws.
            saveButton.IsEnabled = false;
            errorTextBlock.IsVisible = false;
            await _organizationService.UpdateAsync(updated).ConfigureAwait(true);
            dialog.Close(true);
        }
        catch (Exception exception)
        {
            errorTextBlock.Text = exception.Message;
            errorTextBlock.IsVisible = true;
            saveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true only when the enabled Delete button is clicked. Cancel gives false, and closing
    /// the window any other way gives null, which also counts as false.
    /// </summary>
    private async Task<bool> ConfirmDeleteAsync()
    {
        var confirmDialog = new Window
        {
            Title = $"Delete {updated.Domain}",
            Width = 500,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var confirmationTextBox = DesignSystem.FormInput("Type the organization domain to confirm");
        var confirmDeleteButton = new Button { Content = $"Delete {updated.Domain}", IsEnabled = false, Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right };
        // IsCancel lets the Escape key activate Cancel.
        var cancelDeleteButton = new Button { Content = "Cancel", IsCancel = true };
        // The typed text is trimmed and leading '@' characters are removed from it and from the
        // domain; the two are then compared ignoring case. For example, " @Example.org" matches
        // "example.org".
        confirmationTextBox.TextChanged += (_, _) => confirmDeleteButton.IsEnabled = string.Equals(confirmationTextBox.Text?.Trim().TrimStart('@'), updated.Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);
        confirmDialog.Content = new StackPanel
        {
            Margin = DesignSystem.Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = $"Delete {updated.Domain}?", Classes = { "section-title" } },
                new TextBlock { Text = "This removes the organization record and its Workspace Admin Tools cache. It does not delete the GAM tenant configuration on disk and does not change operating-system file permissions.", Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = "Type the exact domain to confirm this destructive action." },
                confirmationTextBox,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { cancelDeleteButton, confirmDeleteButton } }
            }
        };
        cancelDeleteButton.Click += (_, _) => confirmDialog.Close(false);
        confirmDeleteButton.Click += (_, _) => confirmDialog.Close(true);
        return await confirmDialog.ShowDialog<bool?>(App.MainWindow!) == true;
    }

    /// <summary>
    /// Closes with no result value, unlike a successful save, which closes with true.
    /// </summary>
    private void CancelOrganization_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => dialog.Close();

    /// <summary>
    /// The dialog only describes the action; the repair runs when Verify and repair is clicked, and
    /// this method completes when the dialog closes.
    /// </summary>
    private async void RepairProvisioning_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var repairDialog = new Window
        {
            Title = "Repair cloud provisioning",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var status = new TextBlock
        {
            Text = $"This action verifies the dedicated KMS key, its encrypter/decrypter permissions, and the organization service account's Pub/Sub audit role for {organization.Name}. Missing resources are created. Existing resources are not deleted or replaced.",
            Classes = { "muted" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        var repairButton = new Button { Content = "Verify and repair" };
        var cancelButton = new Button { Content = "Close" };
        // Both buttons are disabled while the repair runs, so it cannot be started twice or closed
        // through Close. The finally block re-enables them whether the repair succeeds or throws.
        repairButton.Click += async (_, _) =>
        {
            repairButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            status.Text = "Verifying cloud audit-encryption provisioning...";
            try
            {
                var result = await viewModel.RepairSelectedOrganizationProvisioningAsync().ConfigureAwait(true);
                string key = result.KeyCreated ? "Created" : "Already exists";
                string iam = result.IamBindingAdded ? "Added" : "Already configured";
                // Reports a repair if the key was created or the binding added, and a plain
                // verification otherwise. KeyCreated false with IamBindingAdded true gives
                // "Provisioning repaired." with "KMS key: Already exists" and "Audit API
                // permission: Added".
                status.Text = result.KeyCreated || result.IamBindingAdded
                    ? $"Provisioning repaired.\n\nKMS key: {key}\nAudit API permission: {iam}\nEncryption: Verified"
                    : $"Provisioning verified. No changes were required.\n\nKMS key: {key}\nAudit API permission: {iam}\nEncryption: Verified";
            }
            catch (Exception exception)
            {
                // The exception message is added after the fixed explanation.
                status.Text = $"Provisioning repair failed. Workspace Admin Tools could not verify or repair the cloud audit-encryption resources for {organization.Name}. No local organization, GAM, user, or notification settings were changed.\n\n{exception.Message}";
            }
            finally
            {
                repairButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };
        cancelButton.Click += (_, _) => repairDialog.Close();
        repairDialog.Content = new StackPanel
        {
            Margin = DesignSystem.Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "Repair cloud provisioning?", Classes = { "section-title" } },
                status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancelButton, repairButton },
                },
            },
        };
        await repairDialog.ShowDialog(App.MainWindow!);
    }
}

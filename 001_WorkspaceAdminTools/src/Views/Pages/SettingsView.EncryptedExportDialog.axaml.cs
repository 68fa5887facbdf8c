/*
 * Builds and runs the modal dialog that sets up an encrypted deployment package export for
 * organizations the signed-in account owns. After an owner check, demo isolation hands the whole
 * export to the demo package service and skips the dialog. Otherwise the main view model supplies
 * the eligible organizations and key-delivery targets, and the controls are built in code. Cancel
 * resets, and a valid Export sets, a group of class members (organization ids, credential mode,
 * key recipients, link mode, target organization, mailbox flag), which carry the user's choices
 * out of the dialog.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Localization;
using WorkspaceAdminTools.Services.Serialization;
using WorkspaceAdminTools.Services.Updates;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Updates;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Storage;
using WorkspaceAdminTools.Services.Packages;
using WorkspaceAdminTools.Services.License;
using WorkspaceAdminTools.Services.CloudCore;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class SettingsView : UserControl
    {
        private async void ExportDeploymentPackageAsync()
        {
            var owner = TopLevel.GetTopLevel(this) as Window;
            // Dialogs below need a Window owner, so an owner that is not a Window ends the method
            // without feedback.
            if (owner is null) return;
            // An exception from the owner check is shown to the user as a dialog, and the export
            // stops.
            try { RequireDemoOwner("export deployment packages"); }
            catch (Exception ex) { await DialogService.ShowAsync("Export Deployment Package", ex.Message); return; }

            // In demo isolation the service does the whole export against the owner window, and
            // none of the setup below runs.
            if (DemoIsolationGate.IsActive)
            {
                try
                {
                    var exportedPath = await DemoEncryptedPackageService.ExportAsync(owner);
                    // A null or whitespace path means nothing was exported, so no success notice
                    // is shown.
                    if (!string.IsNullOrWhiteSpace(exportedPath)) NotificationService.ShowSuccess("Demo export complete", "Encrypted Demo deployment package exported to " + exportedPath + ".");
                }
                catch (Exception ex) { NotificationService.ShowError("Demo export failed", ex.Message); }
                return;
            }

            // Without a MainViewModel as the window's data context the method returns silently.
            if (owner.DataContext is not MainViewModel mainViewModel) return;

            var organizations = mainViewModel.GetOwnedOrganizationsForDeploymentExport();
            // With no eligible organizations, a fixed-size informational window replaces the
            // export dialog.
            if (organizations.Count == 0)
            {
                var infoDialog = new Window { Title = "Export Deployment Package", Width = 520, Height = 220, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new Border { Padding = new Thickness(24), Child = new TextBlock { Text = "There are no enabled organizations where your signed-in WAT account is Owner. Only organization Owners can export deployment packages.", TextWrapping = TextWrapping.Wrap } } };
                await infoDialog.ShowDialog(owner);
                return;
            }

            // Each check box is paired with its organization, so Export can map checked boxes back
            // to ids. Every box starts checked.
            var organizationChecks = organizations.Select(organization => new { Organization = organization, CheckBox = new CheckBox { Content = organization.DisplayName + " (" + organization.Domain + ")", IsChecked = true } }).ToArray();
            var organizationPanel = new StackPanel { Spacing = 8 };
            foreach (var choice in organizationChecks) organizationPanel.Children.Add(choice.CheckBox);

            // Item order matters: Export maps index 1 to FullEncryptedPackage and any other index
            // to ConfigurationOnly.
            var exportModeComboBox = new ComboBox { ItemsSource = new[] { "Configuration Only — Recommended", "Complete Encrypted Deployment — Include credentials" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            // The credential warning starts hidden and the configuration-only note starts visible,
            // matching the default index 0.
            var credentialWarning = new Border { Background = Brush.Parse("#FFF4E5"), BorderBrush = Brush.Parse("#F0CF95"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), IsVisible = false, Child = new TextBlock { Text = "This deployment package contains privileged Google Workspace credential files. The package is encrypted and password protected. Possession of the package and password does not by itself grant access to Workspace Admin Tools; however, anyone who can decrypt the package may be able to extract sensitive files such as service-account JSON keys and GAM authentication files. Those credentials may be usable outside Workspace Admin Tools to access or administer the Google Workspace environments for which they are authorized.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#7A4B00") } };
            var configurationOnlyInfo = new Border { Background = Brush.Parse("#EEF6FF"), BorderBrush = Brush.Parse("#B2D4F7"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), IsVisible = true, Child = new TextBlock { Text = "Credentials are required for Workspace Admin Tools to perform Google Workspace operations. Configuration Only does not transfer credentials.\n\nGOOGLE WORKSPACE API\nAll currently configured service-account JSON files, including primary and override files, must be downloaded and configured on the new system.\n\nGAM\nGAM must be installed on the new system. All GAM organizations must be configured and authenticated before their WAT features will work.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#184A7A") } };
            exportModeComboBox.SelectionChanged += (_, _) => UpdateCredentialWarningVisibility();
            var passwordBox = new TextBox { PasswordChar = '•', PlaceholderText = "Enter a 12–128 character password" };
            var confirmPasswordBox = new TextBox { PasswordChar = '•', PlaceholderText = "Enter the password again" };
            var generatedPasswordTextBox = new TextBox { IsReadOnly = true, IsVisible = false };
            // The recipient field is prefilled with the signed-in email. Clearing it makes Export
            // record an empty recipient list.
            var keyRecipientTextBox = new TextBox { Text = mainViewModel.SignedInEmail, PlaceholderText = "recipient@example.com, another@example.com" };
            // Index 0 means a secure one-time link. Export sets UseSecureKeyLink only when this
            // index is 0.
            var keyDeliveryModeComboBox = new ComboBox { ItemsSource = new[] { "Secure one-time link — Recommended", "Email encryption key directly — Fallback" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            var keyDeliveryDescription = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = TextWrapping.Wrap };
            var keyDeliveryUnavailableText = new TextBlock { Text = "Encryption-key email is unavailable for the current selection because organization notifications are disabled or not fully configured.", Foreground = Brush.Parse("#B54708"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
            var keyDeliveryPanel = new StackPanel { Spacing = 10 };
            keyDeliveryPanel.Children.Add(CreateDeploymentField("Send encryption key to", keyRecipientTextBox));
            keyDeliveryPanel.Children.Add(new TextBlock { Text = "Defaults to your signed-in email. Separate multiple addresses with commas, or clear the field to skip delivery. Maximum 10 recipients.", Foreground = Brush.Parse("#667085"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            keyDeliveryPanel.Children.Add(CreateDeploymentField("Key delivery method", keyDeliveryModeComboBox));
            keyDeliveryPanel.Children.Add(keyDeliveryDescription);
            // This is awaited once while the dialog is still being built, for every offered
            // organization rather than only the checked ones.
            var keyDeliveryTargets = await mainViewModel.GetDeploymentKeyDeliveryTargetsAsync(organizations.Select(item => item.Id).ToArray());
            // Handlers are attached only after the targets are loaded. The explicit call below
            // then sets the key-delivery display for the default selections before any user
            // change.
            foreach (var choice in organizationChecks) choice.CheckBox.IsCheckedChanged += OrganizationExportCheckStateChanged;
            keyDeliveryModeComboBox.SelectionChanged += (_, _) => UpdateKeyDeliveryOption();
            UpdateKeyDeliveryOption();
            var errorTextBlock = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };
            var generateButton = new Button { Content = "Generate secure password", MinWidth = 180 };
            var cancelButton = new Button { Content = "Cancel", MinWidth = 90 };
            var exportButton = new Button { Content = "Export package", MinWidth = 130, Background = Brush.Parse("#1565C0"), Foreground = Brushes.White };

            // The window is created before the button handlers so that their lambdas can close it.
            var dialog = new Window
            {
                Title = "Export Encrypted Deployment Package",
                Width = 620,
                Height = 800,
                MinWidth = 560,
                MinHeight = 620,
                CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The generated password fills both entry boxes so the confirmation matches. It is
            // also shown in a read-only box so it can be copied, and any earlier error is hidden.
            generateButton.Click += (_, _) =>
            {
                var generated = DeploymentPackagePasswordGenerator.Generate();
                passwordBox.Text = generated; confirmPasswordBox.Text = generated;
                generatedPasswordTextBox.Text = generated; generatedPasswordTextBox.IsVisible = true;
                errorTextBlock.IsVisible = false;
            };

            // Cancel puts the shared members back to their defaults before closing with false: no
            // organization ids, configuration only, no recipients, secure link, and no target
            // organization.
            cancelButton.Click += (_, _) =>
            {
                RequestedExportOrganizationIds = null;
                CredentialExportMode = DeploymentCredentialExportMode.ConfigurationOnly;
                EncryptedKeyDeliveryRecipients = Array.Empty<string>();
                UseSecureKeyLink = true;
                SelectedDeploymentTargetOrganizationId = null;
                dialog.Close(false);
            };

            // Checks run in a fixed order: password first, then at least one checked organization,
            // then recipients. Only the first failure's message is shown.
            exportButton.Click += async (_, _) =>
            {
                var submittedOrganizationIds = organizationChecks.Where(item => item.CheckBox.IsChecked == true).Select(item => item.Organization.Id).ToArray();
                var result = DeploymentPackagePasswordGenerator.Validate(passwordBox.Text, confirmPasswordBox.Text);
                // The organization-count check runs only after the password passes, so a password
                // error takes priority.
                if (result.Success && submittedOrganizationIds.Length == 0) result = (false, "Select at least one organization to include.");
                if (result.Success)
                {
                    var recipientText = keyRecipientTextBox.Text?.Trim() ?? string.Empty;
                    if (recipientText.Length > 0)
                    {
                        var recipients = recipientText.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                            .Select(value => value.ToLowerInvariant()).Distinct().ToArray();
                        // The limit is checked after deduplication, so eleven entries that contain
                        // one duplicate pass a limit of 10. Address format is checked only when
                        // the count is within the limit.
                        if (recipients.Length > DeploymentKeyDeliveryService.MaximumRecipients) result = (false, "Enter no more than " + DeploymentKeyDeliveryService.MaximumRecipients + " encryption-key recipients.");
                        else if (recipients.Any(value => !DeploymentKeyDeliveryService.IsValidEmailAddress(value))) result = (false, "Enter valid encryption-key recipient email addresses.");
                        EncryptedKeyDeliveryRecipients = recipients;
                    }
                    else EncryptedKeyDeliveryRecipients = Array.Empty<string>();
                    UseSecureKeyLink = keyDeliveryModeComboBox.SelectedIndex == 0;
                }
                // On success the message is still assigned, but the block is hidden.
                errorTextBlock.Text = result.Message;
                errorTextBlock.IsVisible = !result.Success;
                if (result.Success)
                {
                    RequestedExportOrganizationIds = submittedOrganizationIds;
                    CredentialExportMode = exportModeComboBox.SelectedIndex == 1 ? DeploymentCredentialExportMode.FullEncryptedPackage : DeploymentCredentialExportMode.ConfigurationOnly;
                    // Organization details are re-read from a fresh OrganizationService, keeping
                    // only the ids the user checked.
                    var selectedOrganizations = new OrganizationService().GetOrganizations().Where(candidate => submittedOrganizationIds.Contains(candidate.Id)).ToArray();
                    var mailOrganization = selectedOrganizations.FirstOrDefault(candidate => candidate.NotificationsEnabled);
                    // Target preference is the first cloud-managed organization, then the first
                    // with notifications enabled, then the first selected. For example, with A
                    // (notifications on) and B (cloud-managed), the target is B and the mail
                    // organization is A.
                    var targetOrganization = selectedOrganizations.FirstOrDefault(candidate => candidate.ActivateMode == ActivateMode.CloudManaged) ?? mailOrganization ?? selectedOrganizations.FirstOrDefault();
                    SelectedDeploymentTargetOrganizationId = targetOrganization?.Id;
                    // The mailbox counts as configured only when the chosen mail organization has
                    // notifications on and both a sender address and admin recipients that are not
                    // blank.
                    DeploymentActivationMailboxConfigured = mailOrganization?.NotificationsEnabled == true && !string.IsNullOrWhiteSpace(mailOrganization.NotificationSenderEmail) && !string.IsNullOrWhiteSpace(mailOrganization.AdminRecipients);
                    dialog.Close(true);
                }
            };

            // The vertical scroll area lets the tall form fit small windows. Horizontal scrolling
            // is disabled, so wrapped text blocks wrap at the dialog's width.
            dialog.Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new Border
                {
                    Padding = new Thickness(28),
                    Child = new StackPanel
                    {
                        Spacing = 16,
                        Children =
                    {
                        new TextBlock { Text = "Export Encrypted Deployment Package", FontSize = 26, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                        new TextBlock { Text = "The package is encrypted with AES-256-GCM. Keep the password in a secure location because it cannot be recovered.", Foreground = Brush.Parse("#667085"), TextWrapping = TextWrapping.Wrap },
                        CreateDeploymentField("Organizations", organizationPanel),
                        new TextBlock { Text = "Only organizations where your signed-in WAT account is Owner are available. Select the organizations to include in this package.", Foreground = Brush.Parse("#667085"), TextWrapping = TextWrapping.Wrap },
                        CreateDeploymentField("Deployment type", exportModeComboBox),
                        credentialWarning,
                        configurationOnlyInfo,
                        CreateDeploymentField("Package password", passwordBox),
                        CreateDeploymentField("Confirm password", confirmPasswordBox),
                        generateButton,
                        new TextBlock { Text = "Generated password", Foreground = Brush.Parse("#475467") },
                        generatedPasswordTextBox,
                        keyDeliveryPanel,
                        keyDeliveryUnavailableText,
                        new Border { Background = Brush.Parse("#FFF4E5"), BorderBrush = Brush.Parse("#F0CF95"), BorderThickness = new Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Thickness(12), Child = new TextBlock { Text = "Password requirements: 12–20 characters with at least one uppercase letter, lowercase letter, number, and special character.", Foreground = Brush.Parse("#7A4A00"), TextWrapping = TextWrapping.Wrap } },
                        errorTextBlock,
                        new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10, Children = { cancelButton, exportButton } }
                    }
                    }
                }
            };

            // The bool result is not read here. The dialog's outcome stays in the class members
            // set by the Cancel and Export handlers.
            await dialog.ShowDialog<bool>(owner);
        }
    }
}

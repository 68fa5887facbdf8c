/*
 * Builds and shows a modal dialog, entirely in code, that collects options for exporting a
 * deployment package: which active organizations to include, whether credentials and API access
 * are included, an optional recipient for the encryption key, and a package password. All controls
 * are created up front. Local functions and event handlers link them, so checkbox and
 * delivery-mode changes re-pick the key delivery target and rewrite its description. The Export
 * handler checks inputs in a fixed order and shows the first problem in the error text. Only when
 * every check passes does it build export options and close the dialog with them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Win32;
using WorkspaceAdminTools.Interfaces;
using WorkspaceAdminTools.Services.Automation;
using WorkspaceAdminTools.Services.Browser;
using WorkspaceAdminTools.Services.Database;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Mail;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Deployment;
using System.Security.Cryptography;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Returns an empty DeploymentPackageDialogResult if the control has no owning window.
    /// existingProject sets the initial export mode, which warning panel shows first, and whether
    /// password boxes are placed in the layout at all.
    /// </summary>
    private async Task<DeploymentPackageDialogResult> ShowDeploymentPackageDialogAsync(bool existingProject)
    {
        // The scope stays open for the whole method, including while the dialog is shown, and is
        // disposed on every return path, the early one included.
        using var scope = AppServiceScopeCoordinator.OpenDialogScope();

        // Only active organizations with a non-blank domain are offered, sorted by display name.
        // This order also decides which target the key delivery fallback finds first.
        var organizations = scope.Get<IOrganizationDataSource>().GetOrganizations()
            .Where(organization => organization.IsActive && !string.IsNullOrWhiteSpace(organization.Domain))
            .OrderBy(organization => organization.DisplayName)
            .ToArray();

        var owner = TopLevel.GetTopLevel(this) as Window;

        // Without an owner window the dialog cannot be shown modally, so the method gives up
        // before building any controls.
        if (owner == null)
        {
            return new DeploymentPackageDialogResult();
        }

        var mainViewModel = scope.Get<MainViewModel>();

        var dialog = new Window
        {
            Title = "Export Deployment Package",
            Width = 680,
            MinWidth = 560,
            Height = 540,
            MinHeight = 420,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = mainViewModel.WindowBackground,
            Foreground = mainViewModel.ThemeForeground
        };

        var organizationPanel = new StackPanel { Spacing = 8 };

        // Pairs each organization with its checkbox so later handlers can read the selection
        // straight from the checkboxes. Every box starts checked, so by default the export covers
        // all listed organizations.
        var organizationChecks = organizations
            .Select(organization =>
            {
                var checkbox = new CheckBox
                {
                    Content = $"{organization.DisplayName} ({organization.Domain})",
                    IsChecked = true
                };

                return new
                {
                    Organization = organization,
                    CheckBox = checkbox
                };
            })
            .ToArray();

        foreach (var item in organizationChecks)
        {
            organizationPanel.Children.Add(item.CheckBox);
        }

        var selectAllButton = new Button
        {
            Content = "Select All",
            FontSize = 12,
            Padding = new Thickness(12, 6)
        };

        // Setting IsChecked raises each checkbox's IsCheckedChanged, so Select All and Clear All
        // also trigger the key delivery refresh wired further down.
        selectAllButton.Click += (_, _) =>
        {
            foreach (var item in organizationChecks)
            {
                item.CheckBox.IsChecked = true;
            }
        };

        var clearAllButton = new Button
        {
            Content = "Clear All",
            FontSize = 12,
            Padding = new Thickness(12, 6)
        };

        clearAllButton.Click += (_, _) =>
        {
            foreach (var item in organizationChecks)
            {
                item.CheckBox.IsChecked = false;
            }
        };

        // Index 0 is "Import Only" and index 1 is the credentials option. The SelectionChanged
        // handler and the export mode mapping both depend on this order.
        var exportModeComboBox = new ComboBox
        {
            ItemsSource = new[]
            {
                "Import Only",
                "Configuration and API Access to GCP"
            },
            SelectedIndex = existingProject ? 0 : 1,
            Padding = new Thickness(10, 8),
            MinWidth = 300
        };

        // Starts visible only for a new project. Afterwards its visibility follows the export mode
        // combo box.
        var credentialWarning = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderBrush = Avalonia.Media.SolidColorBrush.Parse("#C62828"),
            BorderThickness = new Thickness(1),
            Background = Avalonia.Media.SolidColorBrush.Parse("#1FC62828"),
            IsVisible = !existingProject,
            Child = new TextBlock
            {
                Text = "This package will include the shared validator account used to test and provision service accounts. Treat it like short-term high-privilege credentials: share only directly with the Northwind IT administrator who will import it, then delete the file from the recipient's Downloads folder after import. Do not send it through general email, Drive, Slack, or chat.",
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }
        };

        // The opposite of the credential warning: exactly one of the two panels is visible at any
        // time.
        var configurationOnlyInfo = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderBrush = ResourceColorHelper.GetBrush("ConsoleBorderBrush", "#96C0E8", "#2F5F8A"),
            BorderThickness = new Thickness(1),
            Background = ResourceColorHelper.GetBrush("ConsoleAlternateRowBackgroundBrush", "#F2F9FF", "#1E1F1F"),
            IsVisible = existingProject,
            Child = new TextBlock
            {
                Text = "This package will contain local WAT configuration only. It can import credential profiles, organizations, automation plans, email metadata, user columns, footer logo settings, and deployment preferences. It cannot deploy to Google; the recipient must use a project export to provision GCP.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }
        };

        exportModeComboBox.SelectionChanged += (_, _) =>
        {
            // Index 1 is the credentials entry, so this toggles the two panels as a pair.
            bool credentialMode = exportModeComboBox.SelectedIndex == 1;
            credentialWarning.IsVisible = credentialMode;
            configurationOnlyInfo.IsVisible = !credentialMode;
        };

        // Fetched once before the dialog opens. Later selection changes look up this dictionary,
        // keyed by organization id, and never reload it.
        var keyDeliveryTargets = await DeploymentCloudNotificationTargetService.GetTargetsAsync(organizations);

        // Picks the organization whose notification delivery will carry the key. The active
        // organization wins if it is selected and has a target; otherwise the first selected
        // organization in list order with a target is used. Example: if A and B are checked, B is
        // active and both have targets, B is returned; if B is unchecked, A is returned.
        DeploymentKeyDeliveryTarget? GetSelectedKeyDeliveryTarget()
        {
            var selectedOrganizations = organizationChecks
                .Where(item => item.CheckBox.IsChecked == true)
                .Select(item => item.Organization)
                .ToArray();

            // With nothing checked there is no target, which the refresh and export code both
            // treat as delivery unavailable.
            if (selectedOrganizations.Length == 0)
            {
                return null;
            }

            var active = OrganizationContextService.Instance.Current.ActiveOrganization;

            if (active != null
                && selectedOrganizations.Any(item => item.Id == active.Id)
                && keyDeliveryTargets.TryGetValue(active.Id, out var activeTarget))
            {
                return activeTarget;
            }

            // Fallback when the active organization is not selected or has no configured target.
            foreach (var organization in selectedOrganizations)
            {
                if (keyDeliveryTargets.TryGetValue(organization.Id, out var target))
                {
                    return target;
                }
            }

            return null;
        }

        // The recipient is prefilled once, from the target for the initial all-checked selection.
        // Later checkbox changes do not rewrite it, so any user edits are kept.
        var keyRecipientTextBox = new TextBox
        {
            Watermark = "owner@company.example",
            Text = GetSelectedKeyDeliveryTarget()?.DefaultRecipient ?? string.Empty,
            Padding = new Thickness(10, 8, 38, 8)
        };

        var keyDeliveryUnavailableText = new TextBlock
        {
            Text = "Secure key delivery will be unavailable until an organization context has Secure Key Delivery configured.",
            FontStyle = Avalonia.Media.FontStyle.Italic,
            Opacity = 0.78,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        var keyDeliveryDescription = new TextBlock
        {
            FontStyle = Avalonia.Media.FontStyle.Italic,
            Opacity = 0.75,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        var keyDeliveryModeComboBox = new ComboBox
        {
            MinWidth = 300,
            Padding = new Thickness(10, 8),
            ItemsSource = new[]
            {
                "Secure one-time Google-protected link",
                "Send encryption key in email message"
            },
            SelectedIndex = 0
        };

        // Called on every checkbox change, on every delivery-mode change and once at setup. It
        // shows the unavailable notice when no target exists and otherwise builds the description
        // from the target's name and the chosen delivery mode.
        void RefreshKeyDeliveryTarget()
        {
            var target = GetSelectedKeyDeliveryTarget();
            keyDeliveryUnavailableText.IsVisible = target == null;

            if (target == null)
            {
                keyDeliveryDescription.Text = "WAT cannot send the encryption key until one selected organization has fully configured notification delivery. Clear the recipient field to export without email delivery.";
                return;
            }

            keyDeliveryDescription.Text =
                "Uses " + target.DisplayName + " notification delivery. " +
                (keyDeliveryModeComboBox.SelectedIndex == 1
                    ? "The encryption key will be placed directly in the email. "
                    : "The recipient must sign in with the Google account that receives the message. The link expires after 24 hours and can be viewed only once. ") +
                "The deployment package is never attached.";
        }

        // Each checkbox change can change the chosen target, so every checkbox triggers a refresh.
        foreach (var item in organizationChecks)
        {
            item.CheckBox.IsCheckedChanged += (_, _) => RefreshKeyDeliveryTarget();
        }

        keyDeliveryModeComboBox.SelectionChanged += (_, _) =>
        {
            RefreshKeyDeliveryTarget();
        };

        // Runs once so the notice and description match the initial selection before the dialog
        // appears.
        RefreshKeyDeliveryTarget();

        var passwordBox = new TextBox
        {
            Watermark = "Enter export password",
            PasswordChar = '●',
            Padding = new Thickness(10, 8)
        };

        var confirmPasswordBox = new TextBox
        {
            Watermark = "Confirm export password",
            PasswordChar = '●',
            Padding = new Thickness(10, 8)
        };

        // Hidden and empty until a password is generated. PasswordChar '\0' turns off masking so
        // the generated value is readable.
        var generatedPasswordTextBox = new TextBox
        {
            Text = string.Empty,
            PasswordChar = '\0',
            Padding = new Thickness(10, 8),
            IsReadOnly = true,
            IsVisible = false
        };

        // Clears every password field when the window closes, whatever the reason, so the values
        // do not stay in the controls.
        dialog.Closed += (_, _) =>
        {
            passwordBox.Text = string.Empty;
            confirmPasswordBox.Text = string.Empty;
            generatedPasswordTextBox.Text = string.Empty;
        };

        var errorTextBlock = new TextBlock
        {
            Foreground = Avalonia.Media.SolidColorBrush.Parse("#C62828"),
            IsVisible = false
        };

        var generatePasswordButton = new Button
        {
            Content = "Generate Password",
            Padding = new Thickness(12, 8),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };

        generatePasswordButton.Click += (_, _) =>
        {
            // Fills both entry boxes with the same value so the match check passes, and shows it
            // in a read-only box so it can be read and copied. It is shown unmasked.
            string password = DeploymentPasswordValidator.GenerateSecurePassword(16);

            passwordBox.Text = password;
            confirmPasswordBox.Text = password;
            generatedPasswordTextBox.Text = password;
            generatedPasswordTextBox.IsVisible = true;

            errorTextBlock.IsVisible = false;
        };

        var exportButton = new Button
        {
            Content = "Export",
            MinWidth = 110,
            Padding = new Thickness(12, 8)
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90,
            Padding = new Thickness(12, 8)
        };

        // Closing with false rather than a DeploymentPackageDialogResult is how Cancel is set
        // apart from Export.
        cancelButton.Click += (_, _) => dialog.Close(false);

        // Checks run in this order: organization selection, recipient format, delivery target,
        // then password. Each failure shows its message and returns, leaving the dialog open for
        // correction.
        exportButton.Click += async (_, _) =>
        {
            // Re-reads the checkboxes at click time, so the export uses the selection as it stands
            // when the button is pressed.
            var selectedOrganizations = organizationChecks
                .Where(item => item.CheckBox.IsChecked == true)
                .Select(item => item.Organization)
                .ToArray();

            if (selectedOrganizations.Length == 0)
            {
                errorTextBlock.Text = "Select at least one organization or profile to export.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // The combo box index is compared with the numeric value of ConfigurationOnly, and any
            // other index maps to IncludeCredentialsAndConfigureApis. This depends on the enum
            // values matching the item order.
            var exportMode = exportModeComboBox.SelectedIndex == (int)DeploymentPackageExportMode.ConfigurationOnly
                ? DeploymentPackageExportMode.ConfigurationOnly
                : DeploymentPackageExportMode.IncludeCredentialsAndConfigureApis;

            // Trimming, then turning a blank result into null, means a recipient field of only
            // spaces counts as no delivery.
            string? normalizedRecipient = keyRecipientTextBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(normalizedRecipient))
            {
                normalizedRecipient = null;
            }

            DeploymentKeyDeliveryRequest? keyDelivery = null;

            if (normalizedRecipient != null)
            {
                // Format is checked before the target is looked up, so a malformed address is
                // reported even when no delivery target exists.
                if (!WorkspaceAdminTools.Services.Cloud.DeploymentOperationsCenter.LooksLikeEmailAddress(normalizedRecipient))
                {
                    errorTextBlock.Text = "Enter a valid email address or clear the recipient field.";
                    errorTextBlock.IsVisible = true;
                    return;
                }

                // Looked up again here because the checkboxes may have changed since the last
                // refresh.
                var target = GetSelectedKeyDeliveryTarget();

                if (target == null)
                {
                    errorTextBlock.Text =
                        "A secure key recipient was entered, but WAT cannot send it because no selected organization has fully configured notification delivery. Clear the recipient field to export without email delivery.";

                    errorTextBlock.IsVisible = true;
                    return;
                }

                // The key is sent through the chosen target's organization. Mode index 1 puts the
                // key in the email body; index 0 uses the one-time link.
                keyDelivery = new DeploymentKeyDeliveryRequest
                {
                    OrganizationId = target.Organization.Id,
                    Recipient = normalizedRecipient,
                    PlaceKeyInEmail = keyDeliveryModeComboBox.SelectedIndex == 1
                };
            }

            string? projectId = null;
            string? packagePassword = null;

            // Configuration-only exports skip this block, so they carry neither a project id nor a
            // password.
            if (exportMode == DeploymentPackageExportMode.IncludeCredentialsAndConfigureApis)
            {
                // When a current project is returned, its id is used instead of a password. Only
                // when it is null are the password boxes read and checked.
                var selectedProject = GetCurrentProjectOrNull();

                if (selectedProject == null)
                {
                    // Null box text is treated as empty, so an untouched box fails the blank check
                    // below.
                    string password = passwordBox.Text ?? string.Empty;
                    string confirm = confirmPasswordBox.Text ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(password))
                    {
                        errorTextBlock.Text = "Enter a package password.";
                        errorTextBlock.IsVisible = true;
                        passwordBox.Focus();
                        return;
                    }

                    // Compared with ordinal string equality, so a difference in case or spacing
                    // counts as a mismatch.
                    if (password != confirm)
                    {
                        errorTextBlock.Text = "The two passwords do not match.";
                        errorTextBlock.IsVisible = true;
                        passwordBox.Focus();
                        return;
                    }

                    // The validated password is carried into the export options to protect the
                    // package.
                    errorTextBlock.IsVisible = false;
                    packagePassword = password;
                }
                else
                {
                    projectId = selectedProject.Id;
                }
            }

            // Only projectId or packagePassword is set, never both. Both stay null for
            // configuration-only exports.
            var result = new DeploymentPackageDialogResult
            {
                Action = DeploymentPackageDialogAction.Export,
                Options = new DeploymentPackageExportOptions
                {
                    OrganizationIds = selectedOrganizations.Select(org => org.Id),
                    ExportMode = exportMode,
                    ProjectId = projectId,
                    Password = packagePassword,
                    KeyDelivery = keyDelivery
                }
            };

            dialog.Close(result);
        };
        // Child order sets the vertical layout order of the controls. For an existing project, a
        // plain note replaces the password boxes, so they are never shown.
        var content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                organizationPanel,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    Children = { selectAllButton, clearAllButton }
                },
                new TextBlock
                {
                    Text = "Export Content",
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                },
                exportModeComboBox,
                credentialWarning,
                configurationOnlyInfo,
                new TextBlock
                {
                    Text = "Secure Key Delivery",
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = "Recipient",
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = "Optional. If a recipient is entered, WAT will notify that user with a secure one-time link to retrieve the package encryption key. The deployment file is not emailed.",
                    FontStyle = Avalonia.Media.FontStyle.Italic,
                    Opacity = 0.75,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                keyRecipientTextBox,
                keyDeliveryUnavailableText,
                keyDeliveryModeComboBox,
                keyDeliveryDescription,
                new TextBlock
                {
                    Text = "Package Password",
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = "Required only when credentials and API access are included."
                },
                existingProject
                    ? new TextBlock
                    {
                        Text = "Configuration-only exports do not use a package password."
                    }
                    : new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            passwordBox,
                            new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 8,
                                Children = { generatePasswordButton }
                            },
                            generatedPasswordTextBox,
                            confirmPasswordBox
                        }
                    },
                errorTextBlock,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { exportButton, cancelButton }
                }
            }
        };

        // The ScrollViewer turns off horizontal scrolling so wrapped text fits the width, and
        // scrolls vertically when the content is taller than the window.
        dialog.Content = new Border
        {
            Background = mainViewModel.WindowBackground,
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = content
            }
        };

        // Waits until the dialog is closed by Export, Cancel or the window frame.
        await dialog.ShowDialog(owner);

        // The result comes from the dialog's Tag. If Tag holds a Task of
        // DeploymentPackageDialogResult, that task's value is returned; otherwise an empty result
        // is returned.
        return await (dialog.Tag is Task<DeploymentPackageDialogResult> asyncTask
            ? asyncTask
            : Task.FromResult(new DeploymentPackageDialogResult()));
    }
}

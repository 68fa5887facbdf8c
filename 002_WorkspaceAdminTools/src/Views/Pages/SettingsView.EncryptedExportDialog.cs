/*
 * Builds a code-only modal dialog for exporting an encrypted deployment package and passes the
 * user's choices to ExportSelectedDeploymentPackageAsync. The handler gets the MainViewModel from
 * the owning window and asks it for the exportable organizations and their key delivery targets.
 * It then builds checkboxes, a mode selector, password fields and key delivery controls. Local
 * functions keep the key delivery controls in step with whichever checkboxes are ticked. The
 * export button validates the input, captures the password, closes the dialog and starts the
 * export without awaiting it. The Closed handler blanks the password fields however the dialog is
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Because this is an async void event handler, control returns to the UI loop at the first
    /// await; the rest of the method runs after each awaited dialog or lookup completes.
    /// </summary>
    private async void ExportDeploymentPackageClick(object? sender, RoutedEventArgs e)
    {
        // The `as Window` cast yields null when the root is not a Window. The `?.` below then
        // short-circuits, the pattern fails, and the handler returns.
        var owner = TopLevel.GetTopLevel(this) as Window;

        // The view model comes from the window's DataContext, not this control's. Without it there
        // is nothing to export, so the click does nothing.
        if (owner?.DataContext is not MainViewModel mainViewModel)
        {
            return;
        }

        // This one list feeds both the checkboxes and the key delivery target lookup further down.
        var exportableOrganizations = mainViewModel.GetOwnedOrganizationsForDeploymentExport();

        // With no exportable organizations, an informational modal is shown and awaited, and the
        // main dialog is never built.
        if (exportableOrganizations.Count == 0)
        {
            await new Window
            {
                Title = "Export Deployment Package",
                Width = 520,
                Height = 220,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    Padding = new Thickness(24),
                    Child = new TextBlock
                    {
                        Text =
                            "There are no enabled organizations where your signed-in WAT account is Owner. " +
                            "Only organization Owners can export deployment packages.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            }.ShowDialog(owner);

            return;
        }

        StackPanel organizationSelectionPanel = new()
        {
            Spacing = 8
        };

        // Each organization is paired with its checkbox. ToArray runs the Select once, so the
        // panel, the bulk buttons and the export handler all share the same CheckBox instances; a
        // lazy query would create new, unchecked-state-detached boxes on every enumeration.
        var organizationChecks =
            exportableOrganizations
                .Select(organization =>
                {
                    // Every box starts checked, so the default selection is all exportable
                    // organizations.
                    var checkBox = new CheckBox
                    {
                        Content = $"{organization.DisplayName} ({organization.Domain})",
                        IsChecked = true
                    };

                    return (Organization: organization, CheckBox: checkBox);
                })
                .ToArray();

        foreach (var item in organizationChecks)
        {
            organizationSelectionPanel.Children.Add(item.CheckBox);
        }

        Button selectAllOrganizationsButton = new()
        {
            Content = "Select all",
            Padding = new Thickness(10, 5)
        };

        Button clearAllOrganizationsButton = new()
        {
            Content = "Clear all",
            Padding = new Thickness(10, 5)
        };

        // Setting IsChecked raises the IsCheckedChanged handlers attached further down, so the key
        // delivery visibility is refreshed for each box.
        selectAllOrganizationsButton.Click += (_, _) =>
        {
            foreach (var item in organizationChecks)
            {
                item.CheckBox.IsChecked = true;
            }
        };

        clearAllOrganizationsButton.Click += (_, _) =>
        {
            foreach (var item in organizationChecks)
            {
                item.CheckBox.IsChecked = false;
            }
        };

        // Inserted at index 0 after the checkboxes were added, so the Select all and Clear all row
        // appears above the list.
        organizationSelectionPanel.Children.Insert(
            0,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    selectAllOrganizationsButton,
                    clearAllOrganizationsButton
                }
            });

        // Only the index matters later: index 1 becomes the include-credentials flag passed to the
        // export, so reordering these items would flip that meaning.
        ComboBox exportModeComboBox = new()
        {
            ItemsSource = new[]
            {
                "Configuration Only — Recommended",
                "Complete Encrypted Deployment — Include credentials"
            },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        Border credentialWarning = new()
        {
            Background = Brush.Parse("#FFF4E5"),
            BorderBrush = Brush.Parse("#F0CF95"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            IsVisible = false,
            Child = new TextBlock
            {
                Text =
                    "This deployment package contains privileged Google Workspace credential files. " +
                    "The package is encrypted and password protected. " +
                    "Possession of the package and password does not by itself grant access to Workspace Admin Tools; however, anyone who can decrypt the package may be able to extract sensitive files such as service-account JSON keys and GAM authentication files. " +
                    "Those credentials may be usable outside Workspace Admin Tools to access or administer the Google Workspace environments for which they are authorized.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Brush.Parse("#7A4B00")
            }
        };

        Border configurationOnlyInfo = new()
        {
            Background = Brush.Parse("#EEF6FF"),
            BorderBrush = Brush.Parse("#B2D4F7"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            IsVisible = true,
            Child = new TextBlock
            {
                Text =
                    "Credentials are required for Workspace Admin Tools to perform Google Workspace operations. Configuration Only does not transfer credentials.\n\n" +
                    "GOOGLE WORKSPACE API\n" +
                    "All currently configured service-account JSON files, including primary and override files, must be downloaded and configured on the new system.\n\n" +
                    "GAM\n" +
                    "GAM must be installed on the new system. All GAM organizations must be configured and authenticated before their WAT features will work.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Brush.Parse("#184A7A")
            }
        };

        // Exactly one of the two notices is visible at a time. The initial IsVisible values
        // already match index 0, with the warning hidden and the info shown.
        exportModeComboBox.SelectionChanged += (_, _) =>
        {
            var includeCredentials =
                exportModeComboBox.SelectedIndex == 1;

            credentialWarning.IsVisible = includeCredentials;
            configurationOnlyInfo.IsVisible = !includeCredentials;
        };

        var passwordBox = new TextBox
        {
            PasswordChar = '•',
            PlaceholderText = "Enter a 12–128 character password"
        };

        var confirmPasswordBox = new TextBox
        {
            PasswordChar = '•',
            PlaceholderText = "Enter the password again"
        };

        // This read-only copy lets the user see and copy a generated password that the masked
        // boxes hide. It stays hidden until Generate is clicked.
        var generatedPasswordTextBox = new TextBox
        {
            IsReadOnly = true,
            IsVisible = false
        };

        // The field is prefilled with the signed-in email. Clearing it makes
        // GetSelectedKeyDeliveryPreference return None, so delivery is skipped.
        var keyRecipientTextBox = new TextBox
        {
            Text = mainViewModel.SignedInEmail,
            PlaceholderText =
                "recipient@example.com, another@example.com"
        };

        var keyDeliveryModeComboBox = new ComboBox
        {
            ItemsSource = new[]
            {
                "Secure one-time link — Recommended",
                "Email encryption key directly — Fallback"
            },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var keyDeliveryDescription = new TextBlock
        {
            Foreground = Brush.Parse("#667085"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        var keyDeliveryUnavailableText = new TextBlock
        {
            Text = "Encryption-key email is unavailable for the current selection because organization notifications are disabled or not fully configured.",
            Foreground = Brush.Parse("#B54708"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false
        };

        var keyDeliveryPanel = new StackPanel
        {
            Spacing = 10
        };

        keyDeliveryPanel.Children.Add(
            CreateDeploymentField("Send encryption key to", keyRecipientTextBox));

        keyDeliveryPanel.Children.Add(new TextBlock
        {
            Text =
                "Defaults to your signed-in email. Separate multiple addresses with commas, or clear the field to skip delivery. Maximum 10 recipients.",
            Foreground = Brush.Parse("#667085"),
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        keyDeliveryPanel.Children.Add(
            CreateDeploymentField("Key delivery method", keyDeliveryModeComboBox));

        keyDeliveryPanel.Children.Add(keyDeliveryDescription);

        // Fetched once before the dialog opens, for every exportable organization rather than only
        // the selected ones, so toggling checkboxes needs no further lookups. The result is keyed
        // by organization Id.
        var keyDeliveryTargets =
            await mainViewModel.GetDeploymentKeyDeliveryTargetsAsync(
                exportableOrganizations.Select(item => item.Id).ToArray());

        // Delivery is available only when at least one box is checked and every checked
        // organization has a target. For example, if two organizations are checked and one has no
        // entry, the result is false; with zero checked it is also false.
        bool IsKeyDeliveryAvailable()
        {
            var selectedOrganizations =
                organizationChecks
                    .Where(item => item.CheckBox.IsChecked == true)
                    .ToArray();

            return selectedOrganizations.Length > 0 &&
                   selectedOrganizations.All(item =>
                       keyDeliveryTargets.ContainsKey(item.Organization.Id));
        }

        // Shows exactly one of the delivery panel and the unavailable notice, based on the current
        // checkbox state.
        void UpdateKeyDeliveryControls()
        {
            var keyDeliveryAvailable = IsKeyDeliveryAvailable();

            keyDeliveryPanel.IsVisible = keyDeliveryAvailable;
            keyDeliveryUnavailableText.IsVisible = !keyDeliveryAvailable;
        }

        // Returns None when delivery is unavailable or the recipient box is empty or whitespace.
        // Otherwise the delivery combo maps index 1 to DirectEmail and any other index to
        // SecureLink.
        DeploymentKeyDeliveryPreference GetSelectedKeyDeliveryPreference()
        {
            if (!IsKeyDeliveryAvailable() ||
                string.IsNullOrWhiteSpace(keyRecipientTextBox.Text))
            {
                return DeploymentKeyDeliveryPreference.None;
            }

            return keyDeliveryModeComboBox.SelectedIndex == 1
                ? DeploymentKeyDeliveryPreference.DirectEmail
                : DeploymentKeyDeliveryPreference.SecureLink;
        }

        // Each checkbox re-evaluates availability when it is toggled, whether by hand or through
        // Select all and Clear all.
        foreach (var item in organizationChecks)
        {
            item.CheckBox.IsCheckedChanged += (_, _) =>
            {
                UpdateKeyDeliveryControls();
            };
        }

        keyDeliveryModeComboBox.SelectionChanged += (_, _) =>
        {
            UpdateKeyDeliveryControls();
        };

        // Runs once so the initial visibility reflects the default all-checked state before the
        // dialog is shown.
        UpdateKeyDeliveryControls();

        var errorTextBlock = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false
        };

        var generateButton = new Button
        {
            Content = "Generate secure password",
            MinWidth = 180
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90
        };

        var exportButton = new Button
        {
            Content = "Export package",
            MinWidth = 130,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White
        };

        // The window is created before the button handlers because the Cancel and Export handlers
        // capture it to close it.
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

        // Closed fires for Cancel, for the export path and for the window's own close button, so
        // the password text is removed from the controls on every path.
        dialog.Closed += (_, _) =>
        {
            passwordBox.Text = "";
            confirmPasswordBox.Text = "";
            generatedPasswordTextBox.Text = "";
            errorTextBlock.Text = "";
        };

        generateButton.Click += (_, _) =>
        {
            // The generator writes into both masked boxes, so the confirmation check passes. The
            // visible copy is then taken from passwordBox, and any earlier error text is cleared.
            DeploymentExportPasswordGenerator.FillComplexPasswordFields(
                passwordBox,
                confirmPasswordBox);

            generatedPasswordTextBox.Text = passwordBox.Text;
            generatedPasswordTextBox.IsVisible = true;
            errorTextBlock.Text = "";
        };

        cancelButton.Click += (_, _) => dialog.Close();

        // The checks run in order: selection, confirmation match, complexity, then recipients. The
        // first failure shows its message and returns, leaving the dialog open with the entered
        // values intact.
        exportButton.Click += (_, _) =>
        {
            var selectedOrganizations =
                organizationChecks
                    .Where(item =>
                        item.CheckBox.IsChecked == true)
                    .Select(item => item.Organization)
                    .ToArray();

            if (selectedOrganizations.Length == 0)
            {
                errorTextBlock.Text = "Select at least one organization to export.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // Comparing before the complexity check means a mismatch is reported first, even when
            // both entries would also fail complexity.
            if (passwordBox.Text != confirmPasswordBox.Text)
            {
                errorTextBlock.Text = "The password confirmation does not match.";
                errorTextBlock.IsVisible = true;
                return;
            }

            if (!DeploymentExportPasswordGenerator.IsComplexPassword(
                    passwordBox.Text))
            {
                errorTextBlock.Text =
                    "The password must be 12–20 characters and include uppercase, lowercase, numeric, and special characters.";
                errorTextBlock.IsVisible = true;
                return;
            }

            DeploymentKeyDeliveryPreference selectedKeyDelivery =
                GetSelectedKeyDeliveryPreference();

            IReadOnlyList<string> selectedRecipients;

            // Recipients are parsed only when a key will actually be delivered. When delivery is
            // None, the text in the recipient box is ignored and an empty list is passed, so it
            // cannot block the export.
            if (selectedKeyDelivery != DeploymentKeyDeliveryPreference.None)
            {
                // On failure the parser supplies recipientError, which becomes the visible error
                // message.
                if (!DeploymentKeyDeliveryTargetDisplay.TryParseRecipients(
                        keyRecipientTextBox.Text,
                        out selectedRecipients,
                        out string? recipientError))
                {
                    errorTextBlock.Text = recipientError;
                    errorTextBlock.IsVisible = true;
                    return;
                }
            }
            else
            {
                selectedRecipients =
                    Array.Empty<string>();
            }

            // The password must be read before Close, because the Closed handler blanks
            // passwordBox.Text.
            var exportPassword = passwordBox.Text;
            // Closing with true completes the awaited ShowDialog<bool>. Cancel closes without a
            // result, which yields false.
            dialog.Close(true);

            // The export task is discarded, so it runs after the dialog is gone, with the owner
            // window as its parent. Neither this handler nor the outer method waits for it to
            // finish.
            _ = ExportSelectedDeploymentPackageAsync(
                owner,
                mainViewModel,
                selectedOrganizations,
                exportModeComboBox.SelectedIndex == 1,
                exportPassword,
                selectedRecipients,
                selectedKeyDelivery);
        };

        // The order of the children here is the on-screen order. Horizontal scrolling is disabled
        // so the wrapped text follows the window width, and vertical scrolling appears when the
        // content is taller than the window.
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
                    new TextBlock
                    {
                        Text = "Export Encrypted Deployment Package",
                        FontSize = 26,
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text =
                            "The package is encrypted with AES-256-GCM. Keep the password in a secure location because it cannot be recovered.",
                        Foreground = Brush.Parse("#667085"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    CreateDeploymentField("Organizations", organizationSelectionPanel),
                    new TextBlock
                    {
                        Text =
                            "Only organizations where your signed-in WAT account is Owner are available. Select the organizations to include in this package.",
                        Foreground = Brush.Parse("#667085"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    CreateDeploymentField("Deployment type", exportModeComboBox),
                    credentialWarning,
                    configurationOnlyInfo,
                    CreateDeploymentField("Package password", passwordBox),
                    CreateDeploymentField("Confirm password", confirmPasswordBox),
                    generateButton,
                    new TextBlock
                    {
                        Text = "Generated password",
                        Foreground = Brush.Parse("#475467")
                    },
                    generatedPasswordTextBox,
                    keyDeliveryPanel,
                    keyDeliveryUnavailableText,
                    new Border
                    {
                        Background = Brush.Parse("#FFF4E5"),
                        BorderBrush = Brush.Parse("#F0CF95"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12),
                        Child = new TextBlock
                        {
                            Text =
                                "Password requirements: 12–20 characters with at least one uppercase letter, lowercase letter, number, and special character.",
                            Foreground = Brush.Parse("#7A4A00"),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    },
                    errorTextBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            cancelButton,
                            exportButton
                        }
                    }
                }
                }
            }
        };

        // Waits until the dialog closes. The bool result is not used here because the export is
        // started from the button handler.
        await dialog.ShowDialog<bool>(owner);
    }
}

/*
 * Builds and runs, entirely in code, a modal dialog that prepares a deployment package for the
 * organizations the user picks, checks the entered password and key-delivery choices, and writes
 * the package to a file the user chooses. All controls are local variables captured by lambdas.
 * The organization checkboxes, the delivery-mode combo box and the recipient box all call the
 * UpdateKeyDeliveryState and GetSelectedKeyDeliveryTarget pair, which decides whose notification
 * delivery can carry the encryption key. The Continue handler runs its checks in a fixed order,
 * asks MainViewModel to prepare the package, closes the dialog, shows a save picker and saves the
 * materialized package. For encrypted packages it then tries to deliver the key, prepares and
 * saves the package again to the same path, and reports the outcome through
 * DeploymentExportResultDialog. Finally it hands the first save's path to CleanupTemporaryFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authentication;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Paths;
using WorkspaceAdminTools.Services.Settings;
using WorkspaceAdminTools.Services.Validation;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Routed-event handler that builds a fresh dialog on each call, so no control state carries
    /// over between exports. It returns without showing anything when the control is not hosted in
    /// a Window or MainViewModel cannot be resolved.
    /// </summary>
    public async void ShowDeploymentExportDialog(object? sender, RoutedEventArgs e)
    {
        if (this.GetVisualRoot() is not Window owner)
        {
            return;
        }

        // The service is looked up by type and cast with as, so an unregistered service or one of
        // a different type both give null and end the handler.
        MainViewModel? mainViewModel = App.Services.GetService(
            typeof(MainViewModel)) as MainViewModel;

        if (mainViewModel is null)
        {
            return;
        }

        // This state is loaded once and read by every later step, including the steps that run
        // after the dialog closes. These steps include the organization list, the user's email,
        // the prune preview and the names used in the key delivery request.
        ConfigurationState state = ConfigurationStorageService.Load();
        // Read once. It sets the status text, the default export mode and the later check that
        // blocks encrypted export while Odin is not configured.
        bool isOdinConfigured = mainViewModel.IsOdinConfigured;

        // Shown in green when Odin is configured and in red when it is not.
        TextBlock encryptionStatusTextBlock = new()
        {
            Text = isOdinConfigured
                ? "Encrypted packages use the local Odin deployment password."
                : "Configure Odin before preparing encrypted packages.",
            Foreground = isOdinConfigured ? Brushes.DarkGreen : Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap
        };

        // Index 0 means encrypted deployment and index 1 means credential backup. Later code
        // compares SelectedIndex with these numbers, so reordering the items changes what each
        // choice does. Without Odin the default falls to the backup.
        ComboBox exportModeComboBox = new()
        {
            ItemsSource = new[]
            {
                "Encrypted deployment (recommended)",
                "Configuration backup without credentials"
            },
            SelectedIndex = isOdinConfigured ? 0 : 1
        };

        // Shown only for the backup mode, through the export mode SelectionChanged handler.
        Border credentialWarning = new()
        {
            Padding = new Thickness(12),
            Background = Brushes.MistyRose,
            BorderBrush = Brushes.IndianRed,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Credential-handling warning",
                        Foreground = Brushes.DarkRed,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text =
                            "The unencrypted backup contains account credentials and terminal privileges. Use it only when you deliberately accept that risk. Before 2.1.0, unencrypted WAT package files also contained OAuth credential files.",
                        Foreground = Brushes.DarkRed,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        // Shown only for the encrypted mode; it is the counterpart of the credential warning.
        Border configurationOnlyInfo = new()
        {
            Padding = new Thickness(12),
            Background = Brushes.AliceBlue,
            BorderBrush = Brushes.SteelBlue,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new TextBlock
            {
                Text =
                    "No credential-containing OAuth token files are included. After deployment, authenticate each included organization on the importing computer. A manually included SMTP password becomes available only after that computer can unlock the encryption key.",
                Foreground = Brushes.DarkSlateBlue,
                TextWrapping = TextWrapping.Wrap
            }
        };

        // The only handler that switches between the two panels. Exactly one panel is visible
        // after any selection change.
        exportModeComboBox.SelectionChanged += (_, _) =>
        {
            // Any index other than 1, including index 0, counts as no credentials and shows the
            // information panel.
            bool includeCredentials = exportModeComboBox.SelectedIndex == 1;
            credentialWarning.IsVisible = includeCredentials;
            configurationOnlyInfo.IsVisible = !includeCredentials;
        };

        // Fetched once when the dialog opens. A selected organization with no entry in this map
        // cannot carry the encryption key.
        IReadOnlyDictionary<Guid, DeploymentKeyDeliveryTarget> keyDeliveryTargets =
            mainViewModel.GetDeploymentKeyDeliveryTargets();

        // Pairs each saved organization with a checkbox, all checked at first, in an anonymous
        // type so later queries can map checked boxes back to ids. The list order is the fallback
        // order in GetSelectedKeyDeliveryTarget.
        var organizationChecks = state
            .Organizations
            .Organizations
            .Select(organization => new
            {
                Organization = organization,
                CheckBox = new CheckBox
                {
                    Content =
                        $"{organization.DisplayName} ({organization.Domain})",
                    IsChecked = true
                }
            })
            .ToList();

        StackPanel organizationPanel = new()
        {
            Spacing = 6
        };

        // Hidden at first. UpdateKeyDeliveryState shows it whenever no selected organization has a
        // delivery target.
        TextBlock keyDeliveryUnavailableText = new()
        {
            Text =
                "The selected organization has not yet accepted the reviewed configuration. Finish the onboarding and notification setup described by the deploying administrator.",
            Foreground = Brushes.DarkRed,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        TextBlock keyDeliveryDescription = new()
        {
            Text =
                "Select organizations first. WAT will use the selected organization with configured notification delivery.",
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap
        };

        // Index 0 maps to SecureLink and index 1 to DirectKey, both in the description text and in
        // the mode passed to preparation and delivery.
        ComboBox keyDeliveryModeComboBox = new()
        {
            ItemsSource = new[]
            {
                "Secure one-time link (recommended)",
                "Direct key"
            },
            SelectedIndex = 0
        };
        // Text and colour are derived from the state and the currently checked ids.
        // GetDeployerPruneBrush is given green, orange and red to choose from. In this dialog both
        // are recomputed only in the recipient box's TextChanged handler.
        TextBlock deployerPruneImpactText = new()
        {
            Text = BuildDeployerPruneImpact(
                state,
                organizationChecks
                    .Where(item => item.CheckBox.IsChecked == true)
                    .Select(item => item.Organization.Id)
                    .ToArray()),
            Foreground = GetDeployerPruneBrush(
                state,
                organizationChecks
                    .Where(item => item.CheckBox.IsChecked == true)
                    .Select(item => item.Organization.Id)
                    .ToArray(),
                Brushes.DarkGreen,
                Brushes.DarkOrange,
                Brushes.DarkRed),
            TextWrapping = TextWrapping.Wrap
        };

        // Shared by the checkbox, delivery-mode and recipient handlers, so the description and the
        // unavailable warning always reflect the current selection. With no target, it writes the
        // fallback explanation and returns before any mode-specific text.
        void UpdateKeyDeliveryState()
        {
            DeploymentKeyDeliveryTarget? target =
                GetSelectedKeyDeliveryTarget();

            // The warning's visibility follows the target directly: it is shown exactly when the
            // target is null.
            keyDeliveryUnavailableText.IsVisible = target is null;

            if (target is null)
            {
                keyDeliveryDescription.Text =
                    "WAT cannot send the encryption key until one selected organization has fully configured notification delivery. Clear the recipient field to export without email delivery.";

                return;
            }

            // Index 1 gives the direct-key wording. Any other index, including 0 or -1, gives the
            // secure-link wording with the 24-hour single-view note.
            keyDeliveryDescription.Text =
                keyDeliveryModeComboBox.SelectedIndex == 1
                    ? $"Uses {target.DisplayName} notification delivery. The encryption key will be placed directly in the email. The deployment package is never attached."
                    : $"Uses {target.DisplayName} notification delivery. The recipient must sign in with the Google account that receives the message. The link expires after 24 hours and can be viewed only once. The deployment package is never attached.";
        }

        // Picks the organization whose notification delivery sends the key. It is called for the
        // live UI and again when Continue is clicked, so both always use the same rule.
        DeploymentKeyDeliveryTarget? GetSelectedKeyDeliveryTarget()
        {
            // IsChecked == true treats both false and null (indeterminate) as unselected. The same
            // filter is repeated in every handler that reads the selection.
            Guid[] selectedIds = organizationChecks
                .Where(item => item.CheckBox.IsChecked == true)
                .Select(item => item.Organization.Id)
                .ToArray();

            if (selectedIds.Length == 0)
            {
                return null;
            }

            // The organization active in OrganizationContextService is preferred, but only if it
            // is checked and has an entry in the target map.
            OrganizationProfile? activeOrganization =
                OrganizationContextService.Instance.Current.ActiveOrganization;

            if (activeOrganization is not null &&
                selectedIds.Any(id => id == activeOrganization.Id) &&
                keyDeliveryTargets.TryGetValue(
                    activeOrganization.Id,
                    out DeploymentKeyDeliveryTarget? activeTarget))
            {
                return activeTarget;
            }

            // Falls back to the first checked organization, in checkbox order, that has a target.
            // Example: A and B are checked, and the active organization C is unchecked. A has no
            // entry and B has one, so B's target is returned.
            foreach (Guid id in selectedIds)
            {
                if (keyDeliveryTargets.TryGetValue(
                    id,
                    out DeploymentKeyDeliveryTarget? target))
                {
                    return target;
                }
            }

            // Reached when no checked organization has a target, or when none is checked at all.
            return null;
        }

        // Every checkbox change reruns the delivery check, so the warning and description update
        // as organizations are ticked or cleared.
        foreach (var organizationCheck in organizationChecks)
        {
            organizationCheck.CheckBox.IsCheckedChanged += (_, _) =>
                UpdateKeyDeliveryState();

            organizationPanel.Children.Add(organizationCheck.CheckBox);
        }

        keyDeliveryModeComboBox.SelectionChanged += (_, _) =>
            UpdateKeyDeliveryState();

        // Initial run so the description matches the default all-checked selection before the
        // dialog appears.
        UpdateKeyDeliveryState();

        // Prefilled with the user's email. When that email is null, the box starts empty and the
        // watermark shows the prompt text instead.
        TextBox keyRecipientTextBox = new()
        {
            Watermark =
                state.User.Email ?? "Email recipient for the encryption key",
            MinWidth = 320,
            Text = state.User.Email
        };
        // Editing the recipient recomputes the prune preview from the state and the checked ids,
        // then reruns the delivery check.
        keyRecipientTextBox.TextChanged += (_, _) =>
        {
            deployerPruneImpactText.Text = BuildDeployerPruneImpact(
                state,
                organizationChecks
                    .Where(item => item.CheckBox.IsChecked == true)
                    .Select(item => item.Organization.Id)
                    .ToArray());
            deployerPruneImpactText.Foreground = GetDeployerPruneBrush(
                state,
                organizationChecks
                    .Where(item => item.CheckBox.IsChecked == true)
                    .Select(item => item.Organization.Id)
                    .ToArray(),
                Brushes.DarkGreen,
                Brushes.DarkOrange,
                Brushes.DarkRed);
            UpdateKeyDeliveryState();
        };

        // Both boxes mask their input. Their texts must match ordinally before validation, and
        // this first box's text is the password used for every preparation call.
        TextBox passwordBox = new()
        {
            Watermark = "New encryption password",
            PasswordChar = '●',
            MinWidth = 320
        };

        TextBox confirmPasswordBox = new()
        {
            Watermark = "Confirm encryption password",
            PasswordChar = '●',
            MinWidth = 320
        };

        // Read-only and hidden until a password is generated, so the otherwise masked value can be
        // seen and copied.
        TextBox generatedPasswordTextBox = new()
        {
            IsReadOnly = true,
            MinWidth = 320,
            Background = Brushes.White,
            BorderBrush = Brushes.SteelBlue,
            BorderThickness = new Thickness(1),
            SelectionBrush = Brushes.LightSteelBlue,
            SelectionForegroundBrush = Brushes.Black,
            CaretBrush = Brushes.Black,
            Foreground = Brushes.Black,
            IsVisible = false
        };

        TextBlock errorTextBlock = new()
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        Button generatePasswordButton = new()
        {
            Content = "Generate Strong Password",
            Width = 190,
            Height = 34,
            Padding = new Thickness(8, 4),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        generatePasswordButton.Click += (_, _) =>
        {
            // The same generated value goes into both password boxes, so the match check passes,
            // and into the visible box. Any earlier error is hidden because it may no longer
            // apply.
            string generatedPassword = DeploymentPasswordValidator.GenerateSecurePassword(16);

            passwordBox.Text = generatedPassword;
            confirmPasswordBox.Text = generatedPassword;
            generatedPasswordTextBox.Text = generatedPassword;

            generatedPasswordTextBox.IsVisible = true;

            errorTextBlock.IsVisible = false;
        };

        Button cancelButton = new()
        {
            Content = "Cancel",
            Width = 110,
            Height = 34,
            Padding = new Thickness(8, 4),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        Button continueButton = new()
        {
            Content = "Choose Export Location...",
            Width = 185,
            Height = 34,
            Padding = new Thickness(8, 4),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // Fixed width, height sized to content, centred on the owner. Child order in the
        // StackPanel is display order, and toggling panel visibility changes the window height.
        Window dialog = new()
        {
            Title = "Deployment Package",
            Width = 700,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Prepare Deployment Package",
                        FontSize = 18,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    encryptionStatusTextBlock,
                    new TextBlock
                    {
                        Text =
                            "Welcome / Onboarding Message / Admin Setup Instructions:",
                        Foreground = Brushes.DimGray
                    },
                    new TextBlock
                    {
                        Text =
                            "Best for a new employee or standard administrator. Sets the new computer's first WAT organization, repositories, deployment location and accounts. It never deletes or overwrites the deployer's saved organizations.",
                        Foreground = Brushes.DimGray,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text =
                            "Full configuration backup. For personal backup, migration or shared-administration configuration. If the package contains a deployer Organization Admin grant, WAT replaces all organizations already saved on the computer.",
                        Foreground = Brushes.DimGray,
                        TextWrapping = TextWrapping.Wrap
                    },
                    exportModeComboBox,
                    new TextBlock
                    {
                        Text =
                            "To choose one or more organizations, clear the checkbox beside each organization you wish to share and then select Save",
                        Foreground = Brushes.DimGray,
                        TextWrapping = TextWrapping.Wrap
                    },
                    organizationPanel,
                    deployerPruneImpactText,
                    configurationOnlyInfo,
                    credentialWarning,
                    new TextBlock
                    {
                        Text = "Overwrite password:",
                        Foreground = Brushes.DimGray
                    },
                    passwordBox,
                    new TextBlock
                    {
                        Text = "Confirm overwrite password:",
                        Foreground = Brushes.DimGray
                    },
                    confirmPasswordBox,
                    new TextBlock
                    {
                        Text = "Key delivery",
                        Foreground = Brushes.DimGray,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    keyDeliveryModeComboBox,
                    keyDeliveryDescription,
                    keyDeliveryUnavailableText,
                    new TextBlock
                    {
                        Text = "Optional recipient:",
                        Foreground = Brushes.DimGray
                    },
                    keyRecipientTextBox,
                    generatePasswordButton,
                    generatedPasswordTextBox,
                    errorTextBlock,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 6,
                        Children =
                        {
                            cancelButton,
                            continueButton
                        }
                    }
                }
            }
        };

        // Closes with false. The ShowDialog result is not read by this handler.
        cancelButton.Click += (_, _) => dialog.Close(false);

        // Each failed check shows errorTextBlock and returns, leaving the dialog open for
        // correction. The checks run in order: organization selection, password match, Odin for
        // encrypted mode, password validation, prune confirmation, then key delivery target.
        continueButton.Click += async (_, _) =>
        {
            Guid[] selectedOrganizationIds = organizationChecks
                .Where(item => item.CheckBox.IsChecked == true)
                .Select(item => item.Organization.Id)
                .ToArray();

            // With nothing checked, nothing can be exported, so the handler stops before any
            // password check.
            if (selectedOrganizationIds.Length == 0)
            {
                errorTextBlock.Text =
                    "Select at least one organization to export.";
                errorTextBlock.Foreground = Brushes.DarkRed;
                errorTextBlock.IsVisible = true;
                return;
            }

            // Ordinal comparison, so "Secret" and "secret" do not match. A null text and an empty
            // text also count as different.
            if (!string.Equals(
                    passwordBox.Text,
                    confirmPasswordBox.Text,
                    StringComparison.Ordinal))
            {
                errorTextBlock.Text =
                    "The overwrite passwords do not match.";
                errorTextBlock.Foreground = Brushes.DarkRed;
                errorTextBlock.IsVisible = true;
                return;
            }

            // Blocks encrypted export without Odin even if the user switched the combo box back to
            // index 0.
            if (exportModeComboBox.SelectedIndex == 0 && !isOdinConfigured)
            {
                errorTextBlock.Text =
                    "Odin must be configured before preparing an encrypted deployment package.";
                errorTextBlock.Foreground = Brushes.DarkRed;
                errorTextBlock.IsVisible = true;
                return;
            }

            (PasswordValidationResult validationResult,
             int overwritePasswordStrength) =
                DeploymentPasswordValidator.Validate(
                    passwordBox.Text,
                    state.User.Email);

            // Only Succeeded decides whether to continue. On failure the validator's own Error
            // text is shown unchanged; the user's email is passed to Validate along with the
            // password.
            if (!validationResult.Succeeded)
            {
                errorTextBlock.Text = validationResult.Error;
                errorTextBlock.Foreground = Brushes.DarkRed;
                errorTextBlock.IsVisible = true;
                return;
            }

            // Wording passed to the confirmation so that it names the operation for the chosen
            // mode.
            string deployerPrunePreviewOperation =
                exportModeComboBox.SelectedIndex == 0
                    ? "export an encrypted post-onboarding deployment package"
                    : "save an unencrypted credential-containing configuration backup";

            // Receives the state, the selected ids and the trimmed recipient text. Declining stops
            // the export before anything is prepared and keeps the dialog open.
            if (!ConfirmDeployerAuthorizationPrune(
                state,
                selectedOrganizationIds,
                keyRecipientTextBox.Text?.Trim(),
                deployerPrunePreviewOperation))
            {
                errorTextBlock.Text =
                    "Export cancelled; no deployer authorization was removed.";
                errorTextBlock.Foreground = Brushes.DarkRed;
                errorTextBlock.IsVisible = true;

                return;
            }

            DeploymentKeyDeliveryTarget? keyDeliveryTarget = null;

            // A target is needed only for encrypted export with a non-blank recipient. It is
            // resolved from the checkboxes as they are at click time.
            if (exportModeComboBox.SelectedIndex == 0 &&
                !string.IsNullOrWhiteSpace(keyRecipientTextBox.Text))
            {
                keyDeliveryTarget = GetSelectedKeyDeliveryTarget();

                if (keyDeliveryTarget is null)
                {
                    errorTextBlock.Text =
                        "The selected organization must be fully configured before WAT can send the encryption key by email. Clear the recipient field to export without email delivery.";
                    errorTextBlock.Foreground = Brushes.DarkRed;
                    errorTextBlock.IsVisible = true;
                    return;
                }
            }

            // Defaults describe the case with no key delivery. Only the key-delivery preparation,
            // or its transport-error fallback, changes them before the file is saved.
            bool prepared;
            bool deliverEncryptionKey = false;
            List<string> deliveredRecipients = [];
            List<string> manualDeliveryRecipients = [];
            string[] manualDeliveryAttachments = [];
            string? keyRequestId = null;
            string? keyUnlockUrl = null;

            // Given the Load method itself as a delegate rather than the loaded state. It is used
            // only for the key delivery attempt after saving.
            CloudNotificationService cloudNotificationService =
                new(ConfigurationStorageService.Load);

            // There are three preparation paths: encrypted without a recipient, encrypted with key
            // delivery, and backup. The second argument is the comparison with index 1, so it is
            // false inside this encrypted branch and true in the backup branch.
            if (exportModeComboBox.SelectedIndex == 0)
            {
                if (string.IsNullOrWhiteSpace(keyRecipientTextBox.Text))
                {
                    prepared = await mainViewModel.PrepareDeploymentExportAsync(
                        selectedOrganizationIds,
                        exportModeComboBox.SelectedIndex == 1,
                        passwordBox.Text ?? "");
                }
                else
                {
                    try
                    {
                        // keyDeliveryTarget cannot be null here, because the earlier check under
                        // the same condition returned when it was. The result's key request id and
                        // unlock URL are later passed back in the delivery request.
                        DeploymentExportPreparationResult preparation =
                            await mainViewModel.PrepareDeploymentExportWithKeyDeliveryAsync(
                                selectedOrganizationIds,
                                passwordBox.Text ?? "",
                                keyRecipientTextBox.Text,
                                keyDeliveryTarget!,
                                keyDeliveryModeComboBox.SelectedIndex == 0
                                    ? DeploymentKeyDeliveryMode.SecureLink
                                    : DeploymentKeyDeliveryMode.DirectKey);

                        prepared = preparation.Success;
                        deliverEncryptionKey = preparation.DeliverKey;
                        deliveredRecipients = preparation.DeliveredRecipients.ToList();
                        manualDeliveryRecipients =
                            preparation.ManualDeliveryRecipients.ToList();
                        manualDeliveryAttachments =
                            preparation.ManualDeliveryAttachments.ToArray();
                        keyRequestId = preparation.KeyRequestId;
                        keyUnlockUrl = preparation.KeyUnlockUrl;
                    }
                    catch (Exception ex)
                    {
                        // On a notification transport error, the export continues without email.
                        // The whole trimmed recipient text becomes a single manual-delivery entry
                        // and the package is prepared plainly. deliverEncryptionKey stays false,
                        // so no delivery is attempted after saving.
                        if (DeploymentKeyDeliveryTarget.IsNotificationTransportError(ex))
                        {
                            deliveredRecipients = [];
                            manualDeliveryRecipients = [
                                keyRecipientTextBox.Text.Trim()
                            ];
                            manualDeliveryAttachments = [];
                            prepared = await mainViewModel.PrepareDeploymentExportAsync(
                                selectedOrganizationIds,
                                exportModeComboBox.SelectedIndex == 1,
                                passwordBox.Text ?? "");
                        }
                        else
                        {
                            // Any other exception ends the export here with its message, and the
                            // dialog stays open.
                            errorTextBlock.Text =
                                "Export cancelled: " + ex.Message;
                            errorTextBlock.Foreground = Brushes.DarkRed;
                            errorTextBlock.IsVisible = true;
                            return;
                        }
                    }
                }
            }
            else
            {
                prepared = await mainViewModel.PrepareDeploymentExportAsync(
                    selectedOrganizationIds,
                    exportModeComboBox.SelectedIndex == 1,
                    passwordBox.Text ?? "");
            }

            // Prefers the view model's StatusText as the reason and falls back to a generic
            // message when it is null.
            if (!prepared)
            {
                errorTextBlock.Text =
                    mainViewModel.StatusText ??
                    "The deployment package could not be prepared.";
                errorTextBlock.Foreground = Brushes.DarkRed;
                errorTextBlock.IsVisible = true;
                return;
            }

            // The dialog closes before the picker opens, so later failures are reported through
            // DeploymentExportResultDialog instead of errorTextBlock. Cancelling the picker ends
            // the export after preparation has already succeeded.
            dialog.Close(true);

            // Starts in the configuration folder when that path resolves, suggests the reader's
            // file name, and defaults to the .wat extension with an overwrite prompt.
            IStorageFile? file =
                await owner.StorageProvider.SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = "Export Workspace Admin Tools Package",
                        SuggestedStartLocation =
                            await owner.StorageProvider
                                .TryGetFolderFromPathAsync(
                                    UserDataPaths.GetConfigurationPath()),
                        SuggestedFileName =
                            WorkspaceAdminTools.Services.Deployment
                                .DeploymentPackageReader
                                .SuggestedFileName,
                        FileTypeChoices = new[]
                        {
                            FilePickerFileTypes.All
                        },
                        ShowOverwritePrompt = true,
                        DefaultExtension = ".wat"
                    });

            // A cancelled picker returns null, and a storage item without a local path cannot be
            // written to, so both end the export silently.
            if (file?.Path.LocalPath is null)
            {
                return;
            }

            // Read after the dialog closed; the control still holds the text the user entered.
            string password = passwordBox.Text ?? "";

            // The first save writes to the chosen path. On success, its PackagePath is kept for
            // the cleanup in the finally block.
            Models.Deployment.DeploymentPackageExportResult exportResult =
                await mainViewModel.SaveMaterializedPackageAsync(
                    file.Path.LocalPath);
            string? temporaryPackagePath = exportResult.Success
                ? exportResult.PackagePath
                : null;

            // The finally block runs on every return inside, including the failure-dialog exits.
            try
            {
                if (!exportResult.Success)
                {
                    DeploymentExportResultDialog.Show(
                        owner,
                        "Export failed",
                        "The deployment package could not be saved.",
                        exportResult.DiagnosticSummary,
                        isSuccess: false);
                    return;
                }

                // Decided by the combo box at this point; the dialog is closed, so the selection
                // can no longer change.
                bool isEncrypted =
                    exportModeComboBox.SelectedIndex == 0;

                if (isEncrypted)
                {
                    // Delivery runs only when preparation set DeliverKey and a target was
                    // resolved. The no-recipient and transport-fallback paths skip straight to the
                    // second preparation.
                    if (deliverEncryptionKey && keyDeliveryTarget is not null)
                    {
                        try
                        {
                            // Recipients come from the target's SelectedRecipients, not from the
                            // text box. Organization names are looked up from the selected ids,
                            // and ids missing from the state are skipped. The file name and path
                            // are those of the package just saved.
                            DeploymentKeyDeliveryResult delivery =
                                await cloudNotificationService.DeliverChosenKeyMessageAsync(
                                    new DeploymentKeyDeliveryRequest
                                    {
                                        AccessToken =
                                            keyDeliveryTarget.AccessToken,
                                        Recipients =
                                            keyDeliveryTarget.SelectedRecipients,
                                        SenderEmail =
                                            keyDeliveryTarget.SenderEmail,
                                        Organizations =
                                            selectedOrganizationIds
                                                .Select(id =>
                                                    state.Organizations.Organizations.FirstOrDefault(
                                                        organization =>
                                                            organization.Id == id))
                                                .Where(organization =>
                                                    organization is not null)
                                                .Select(organization =>
                                                    organization!.DisplayName)
                                                .ToArray()!,
                                        PackageFileName =
                                            Path.GetFileName(file.Path.LocalPath),
                                        PackagePath =
                                            file.Path.LocalPath,
                                        DeliveryMode =
                                            keyDeliveryModeComboBox.SelectedIndex == 0
                                                ? DeploymentKeyDeliveryMode.SecureLink
                                                : DeploymentKeyDeliveryMode.DirectKey,
                                        PreparedKeyRequestId = keyRequestId,
                                        PreparedKeyUnlockUrl = keyUnlockUrl
                                    });

                            // Replaced by the recipients the service reports, which drive the
                            // success text below.
                            deliveredRecipients =
                                delivery.Recipients.ToList();
                        }
                        catch (Exception)
                        {
                            // Any delivery failure clears the delivered list and appends the
                            // recipient text, split on commas, to the manual list. Entries are
                            // trimmed and empty entries dropped. Example: the manual list holds
                            // "p" and the text is "P, q, ,q", giving p, P, q, q before
                            // de-duplication.
                            deliveredRecipients = [];
                            manualDeliveryRecipients = [
                                .. manualDeliveryRecipients,
                                .. keyRecipientTextBox.Text?
                                    .Split(',', StringSplitOptions.TrimEntries |
                                        StringSplitOptions.RemoveEmptyEntries) ??
                                    Array.Empty<string>()
                            ];

                            // The case-insensitive Distinct keeps the first occurrence, so the
                            // example above becomes p, q.
                            manualDeliveryRecipients = manualDeliveryRecipients
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
                        }
                    }

                    // Every encrypted export is prepared again, with false as the second argument
                    // and the same password, whether or not delivery ran. The result is then saved
                    // over the same file.
                    bool postDeliveryPreparation =
                        await mainViewModel.PrepareDeploymentExportAsync(
                            selectedOrganizationIds,
                            false,
                            password);

                    if (!postDeliveryPreparation)
                    {
                        DeploymentExportResultDialog.Show(
                            owner,
                            "Export failed",
                            "The final encrypted package could not be prepared.",
                            mainViewModel.StatusText ??
                            "The deployment package could not be prepared.",
                            isSuccess: false);
                        return;
                    }

                    // Saved to the same local path as the first save, replacing that file's
                    // contents.
                    Models.Deployment.DeploymentPackageExportResult
                        repackaged =
                            await mainViewModel.SaveMaterializedPackageAsync(
                                file.Path.LocalPath);

                    if (!repackaged.Success)
                    {
                        DeploymentExportResultDialog.Show(
                            owner,
                            "Export failed",
                            "Key delivery succeeded, but the final encrypted package could not be prepared.",
                            repackaged.DiagnosticSummary,
                            isSuccess: false);
                        return;
                    }

                    // There are three outcomes. No delivered recipients after an attempted
                    // delivery gives the "could not deliver" text. No delivered recipients and no
                    // attempt gives the "no recipient configured" text. Otherwise the recipients
                    // are listed, for example "Key recipients: p, q".
                    string successDetails = deliveredRecipients.Count == 0
                        ? deliverEncryptionKey && keyDeliveryTarget is not null
                            ? "Recipients: none\r\n\r\nThe package was saved, but WAT could not deliver its matching encryption key. Deliver the key through an independent trusted channel before importing the package."
                            : "Recipients: none\r\n\r\nNo matching encryption key recipient was configured. Keep the key separate from the package."
                        : $"Key recipients: {string.Join(", ", deliveredRecipients)}\r\n\r\nDo not deliver the encryption key in or with the package.";

                    DeploymentExportResultDialog.Show(
                        owner,
                        "Encrypted deployment package exported",
                        "The encrypted deployment package was saved.",
                        successDetails,
                        isSuccess: true);
                }
                else
                {
                    // The backup path has no key delivery and no second preparation; it reports
                    // success right after the first save.
                    DeploymentExportResultDialog.Show(
                        owner,
                        "Configuration backup exported",
                        "The configuration backup was saved.",
                        "WAT removed account credentials from this unencrypted configuration backup and did not generate an encryption key.",
                        isSuccess: true);
                }
            }
            finally
            {
                // Receives the first save's package path, or null when that save failed.
                CleanupTemporaryFile(temporaryPackagePath);
            }
        };

        // owner is already a Window; its visual root supplies the top-level window used as the
        // dialog owner.
        if (owner.GetVisualRoot() is not Window topLevel)
        {
            return;
        }

        // Posted at Background priority, so ShowDialog runs after the current event finishes. This
        // handler returns without awaiting the dialog.
        Dispatcher.UIThread.Post(
            async () => await dialog.ShowDialog(topLevel),
            DispatcherPriority.Background);
    }
}

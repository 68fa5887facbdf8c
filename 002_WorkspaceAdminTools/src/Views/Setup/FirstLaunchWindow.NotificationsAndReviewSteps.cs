/*
 * Builds the notifications and review pages of the first-launch setup window, plus the shared
 * layout helpers and the step navigation refresh. For each organization that needs notification
 * setup, the notifications page gets or creates a NotificationSetupState in _notificationSetup. It
 * binds that section's text boxes, radio buttons and buttons to the state through event handlers.
 * The work itself goes to class methods such as RunProvisioningAsync,
 * VerifyNotificationSendAsAsync and RunNotificationTestDeliveryAsync. The review page reads the
 * same dictionary to count verified addresses, and UpdateNavigation highlights the sidebar label
 * whose position matches _currentStep.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using System;
using System.IO;
using System.Linq;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Builds one bordered section per organization and wraps them all in a step panel. Every
    /// control writes its edits straight into that organization's NotificationSetupState, so
    /// rebuilding this step later shows the saved values instead of resetting them.
    /// </summary>
    private Control CreateNotificationsStep()
    {
        // An empty result gives a page that holds only the introductory text below.
        var enabledOrganizations = GetOrganizationsRequiringNotificationSetup();

        var content = new StackPanel
        {
            Spacing = 18,
        };
        content.Children.Add(new TextBlock
        {
            Text = "Workspace Admin Tools uses an organization-specific Google Group address for invitations and security notifications. This step creates or verifies the Google Group/address. Actual cloud email delivery is configured separately.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#475467"),
        });

        foreach (var organization in enabledOrganizations)
        {
            // State is created once per organization id and then reused, so typed addresses,
            // loaded group lists and verification results survive when the step is rebuilt.
            if (!_notificationSetup.TryGetValue(organization.Id, out var state))
            {
                var normalizedDomain = organization.Domain.Trim().TrimStart('@').ToLowerInvariant();
                state = new NotificationSetupState
                {
                    OrganizationId = organization.Id,
                    OrganizationName = organization.DisplayName,
                    SuggestedAddress = $"workspace-tools-notifications@{normalizedDomain}",
                    NotificationAddress = $"workspace-tools-notifications@{normalizedDomain}",
                };
                // Stored before any control reads it, so the handlers below and later rebuilds all
                // share this same state object.
                _notificationSetup[organization.Id] = state;
            }

            var notificationAddressBox = new TextBox
            {
                Text = state.NotificationAddress,
                Watermark = state.SuggestedAddress,
            };
            // Starts from the saved security recipient, which also seeds the test recipient box
            // further down.
            var securityEmailBox = new TextBox
            {
                Text = state.SecurityNotificationEmail,
                Watermark = $"security@{organization.Domain}",
            };
            // Both radio buttons share a group name keyed by organization id, so choosing one
            // clears the other only within this organization's section, not across sections.
            var createMode = new RadioButton
            {
                Content = "Create a new Google Group",
                GroupName = $"notification-mode-{organization.Id}",
                IsChecked = !state.UseAlias,
            };
            var aliasMode = new RadioButton
            {
                Content = "Use this address as an alias on an existing Google Group",
                GroupName = $"notification-mode-{organization.Id}",
                IsChecked = state.UseAlias,
            };
            // The group picker and its load button are usable only in alias mode; the aliasMode
            // handler below keeps both in step with the radio choice.
            var existingGroups = new ComboBox
            {
                PlaceholderText = "Load and select existing group",
                IsEnabled = state.UseAlias,
                MinWidth = 330,
            };
            var loadGroupsButton = new Button
            {
                Content = "Load groups",
                IsEnabled = state.UseAlias,
            };
            // Once the state is verified, the button shows that and stays disabled, so
            // provisioning cannot be started again from this page for that organization.
            var provisionButton = new Button
            {
                Content = state.Verified ? "Verified" : "Create / verify",
                IsEnabled = !state.Verified,
            };
            var status = new TextBlock
            {
                Text = state.StatusText,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = state.Verified
                    ? Avalonia.Media.Brush.Parse("#166534")
                    : Avalonia.Media.Brush.Parse("#667085"),
            };
            // Each edit trims and stores the address, with null text becoming an empty string.
            // RefreshNotificationSendAsDefaults then gets the updated state so the Send-As
            // defaults can follow the new address.
            notificationAddressBox.TextChanged += (_, _) =>
            {
                state.NotificationAddress = notificationAddressBox.Text?.Trim() ?? string.Empty;
                RefreshNotificationSendAsDefaults(state);
            };
            securityEmailBox.TextChanged += (_, _) =>
                state.SecurityNotificationEmail = securityEmailBox.Text?.Trim() ?? string.Empty;
            // Only aliasMode needs a handler: because the two buttons share a group, checking
            // createMode unchecks aliasMode, which raises this event and sets UseAlias to false.
            aliasMode.IsCheckedChanged += (_, _) =>
            {
                state.UseAlias = aliasMode.IsChecked == true;
                existingGroups.IsEnabled = state.UseAlias;
                loadGroupsButton.IsEnabled = state.UseAlias;
            };
            // RunBackgroundStepAsync drives the load. The first delegate fetches into
            // state.ExistingGroupEmails and returns it, the second applies the list to the combo
            // box, and failures are reported with the given prefix.
            loadGroupsButton.Click += async (_, _) =>
            {
                await RunBackgroundStepAsync(
                    async () =>
                    {
                        await LoadAliasedGroupsAsync(state, organization);
                        return state.ExistingGroupEmails;
                    },
                    groups =>
                    {
                        var selectedEmail = state.SelectedExistingGroupEmail;
                        existingGroups.ItemsSource = groups;
                        existingGroups.SelectedItem = groups.Contains(selectedEmail, StringComparer.OrdinalIgnoreCase)
                            ? selectedEmail
                            : null;
                    },
                    failurePrefix: "Unable to load Google Groups");
            };
            // A null or non-string selection is stored as an empty string.
            existingGroups.SelectionChanged += (_, _) =>
                state.SelectedExistingGroupEmail = existingGroups.SelectedItem as string ?? string.Empty;
            // The handler passes every control in this section so that RunProvisioningAsync can
            // update them.
            provisionButton.Click += async (_, _) => await RunProvisioningAsync(
                organization,
                state,
                provisionButton,
                createMode,
                aliasMode,
                notificationAddressBox,
                securityEmailBox,
                existingGroups,
                loadGroupsButton,
                status);

            // The section first holds everything in layout order. Later, the loop further down
            // keeps only the name and domain lines here and moves the rest into the customization
            // panel.
            var section = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = organization.DisplayName,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        FontSize = 18,
                    },
                    new TextBlock
                    {
                        Text = $"Primary domain: {organization.Domain}",
                        Foreground = Avalonia.Media.Brush.Parse("#667085"),
                    },
                    new TextBlock
                    {
                        Text = "Notification address",
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    },
                    notificationAddressBox,
                    createMode,
                    aliasMode,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            existingGroups,
                            loadGroupsButton,
                        },
                    },
                    new TextBlock
                    {
                        Text = "Security notification recipient",
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    },
                    securityEmailBox,
                    new TextBlock
                    {
                        Text = "Emergency recovery initiation, cancellation, and completion alerts will be sent to this address once cloud email delivery is enabled.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = Avalonia.Media.Brush.Parse("#667085"),
                        FontSize = 12,
                    },
                    provisionButton,
                    new Border
                    {
                        Height = 1,
                        Background = Avalonia.Media.Brush.Parse("#EAECF0"),
                        Margin = new Avalonia.Thickness(0, 8),
                    },
                    new TextBlock
                    {
                        Text = "Email delivery",
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        FontSize = 16,
                    },
                    new TextBlock
                    {
                        Text = "Choose the Gmail account Workspace Admin Tools will use to send mail. The organization notification address will be configured and verified as that account's Send-As identity. Real notifications remain disabled until Send-As verification and a test message both succeed.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground = Avalonia.Media.Brush.Parse("#667085"),
                        FontSize = 12,
                    },
                    new Border
                    {
                        Background = Avalonia.Media.Brush.Parse("#F8FAFC"),
                        BorderBrush = Avalonia.Media.Brush.Parse("#DDE2E8"),
                        BorderThickness = new Avalonia.Thickness(1),
                        CornerRadius = new Avalonia.CornerRadius(8),
                        Padding = new Avalonia.Thickness(14),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "Authorize Workspace Admin Tools Notifications",
                                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                    FontSize = 15,
                                },
                                new TextBlock
                                {
                                    Text = "A Google Workspace Super Admin must authorize the Workspace Admin Tools notification service before Send-As verification can succeed. This grants only permission to inspect basic Gmail Send-As settings and send Gmail messages. It does not grant Gmail read access, Drive, Calendar, or mailbox search access.",
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    Foreground = Avalonia.Media.Brush.Parse("#475467"),
                                    FontSize = 12,
                                },
                                new TextBlock { Text = "Client ID", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                                new TextBox
                                {
                                    Text = "YOUR_NOTIFICATION_CLIENT_ID",
                                    IsReadOnly = true,
                                },
                                new TextBlock { Text = "Required OAuth scopes", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                                new TextBox
                                {
                                    Text = NotificationAuthorizationInfo.Scopes,
                                    IsReadOnly = true,
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                },
                            },
                        },
                    },
                    new Button
                    {
                        Content = "Open Google Admin Authorization",
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                        Padding = new Avalonia.Thickness(14, 8),
                    },
                },
            };
            // Created apart from the section initializer so that the authorization button's click
            // handler can capture it before it is added.
            var authorizationStatus = new TextBlock
            {
                Text = "After the Super Admin authorizes the request, save the sending configuration and click Verify Send-As. Workspace Admin Tools does not trust a manual confirmation; Gmail authorization must pass the live server verification.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Avalonia.Media.Brush.Parse("#667085"),
                FontSize = 12,
            };
            ((Button)section.Children[^1]).Click += async (_, _) =>
                await VerifyNotificationAuthorizationAsync(state, authorizationStatus);
            // Added only after the handler above is wired, because that handler finds the
            // authorization button as the section's last child. Adding this text first would make
            // the cast hit a TextBlock and throw.
            section.Children.Add(authorizationStatus);
            var sendingUserBox = new TextBox
            {
                Text = state.SendingUser,
                Watermark = $"it@{organization.Domain}",
            };
            // An empty saved Send-As address falls back to the current notification address, which
            // also serves as the watermark.
            var sendAsBox = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(state.SendAsAddress)
                    ? state.NotificationAddress
                    : state.SendAsAddress,
                Watermark = state.NotificationAddress,
            };
            var saveSendAsButton = new Button { Content = "Save sending configuration" };
            // Disabled until the sending configuration is saved.
            var verifySendAsButton = new Button { Content = "Verify Send-As", IsEnabled = false };
            var testRecipientBox = new TextBox
            {
                Text = state.SecurityNotificationEmail,
                Watermark = "Test recipient",
            };
            // Starts disabled. In this method, only VerifyNotificationSendAsAsync receives this
            // button, so any enabling happens there.
            var testDeliveryButton = new Button { Content = "Send test", IsEnabled = false };
            // The initial text is fixed rather than read from state, so a rebuilt step shows
            // NotConfigured until a save or a verification replaces it.
            var deliveryStatusText = new TextBlock
            {
                Text = "Send-As: NotConfigured · Delivery: NotConfigured",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Avalonia.Media.Brush.Parse("#667085"),
            };
            var testResultText = new TextBlock
            {
                Text = state.LastTestResult,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Avalonia.Media.Brush.Parse("#667085"),
            };
            // These two handlers mirror each edit into state; the save button reads the boxes
            // again anyway.
            sendingUserBox.TextChanged += (_, _) => state.SendingUser = sendingUserBox.Text?.Trim() ?? string.Empty;
            sendAsBox.TextChanged += (_, _) => state.SendAsAddress = sendAsBox.Text?.Trim() ?? string.Empty;
            saveSendAsButton.Click += (_, _) =>
            {
                state.SendingUser = sendingUserBox.Text?.Trim() ?? string.Empty;
                var resolvedSendAs = sendAsBox.Text?.Trim();
                if (string.IsNullOrWhiteSpace(resolvedSendAs))
                    resolvedSendAs = state.NotificationAddress;
                state.SendAsAddress = resolvedSendAs;
                // Becomes true only when ProvisionedGroup exists and reports Success; a null group
                // leaves notifications disabled.
                state.EmailNotificationsEnabled = state.ProvisionedGroup?.Success == true;
                // PendingSave is checked first and wins over both recorded statuses; otherwise the
                // text shows SendAsStatus and DeliveryStatus, and the color marks only the Ready
                // delivery state differently.
                deliveryStatusText.Text = state.PendingSave
                    ? "Send-As: Pending save · Delivery: PendingSave"
                    : $"Send-As: {state.SendAsStatus} · Delivery: {state.DeliveryStatus}";
                deliveryStatusText.Foreground = state.PendingSave
                    ? Avalonia.Media.Brush.Parse("#996A00")
                    : state.DeliveryStatus == NotificationDeliveryStates.Ready
                        ? Avalonia.Media.Brush.Parse("#166534")
                        : Avalonia.Media.Brush.Parse("#667085");
                // A Started audit entry is appended on every save, including repeated saves.
                AppendNotificationConfigurationAudit(state, "Started", "Notification sending configuration saved locally", false);
                // Verification becomes available after any save; the status line below tells the
                // user whether the group still needs provisioning.
                verifySendAsButton.IsEnabled = true;
                status.Text = state.ProvisionedGroup?.Success == true
                    ? "Notification sending configuration saved. Complete Send-As verification and a test delivery before enabling real notifications."
                    : "Save the notification access group first, then configure sending.";
                // The color follows state.Verified, not the provisioning result that chose the
                // message.
                status.Foreground = state.Verified
                    ? Avalonia.Media.Brush.Parse("#166534")
                    : Avalonia.Media.Brush.Parse("#996A00");
            };
            verifySendAsButton.Click += async (_, _) =>
                await VerifyNotificationSendAsAsync(state, deliveryStatusText, testDeliveryButton, status);
            // The test recipient is read from the box at click time and is not mirrored on every
            // edit like the other fields.
            testDeliveryButton.Click += async (_, _) =>
            {
                state.TestRecipient = testRecipientBox.Text?.Trim() ?? string.Empty;
                await RunNotificationTestDeliveryAsync(state, testResultText, status, deliveryStatusText);
            };
            section.Children.Add(new TextBlock
            {
                Text = "Sending Gmail account",
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
            });
            section.Children.Add(sendingUserBox);
            section.Children.Add(new TextBlock
            {
                Text = "Send-As address",
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
            });
            section.Children.Add(sendAsBox);
            section.Children.Add(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Children = { saveSendAsButton, verifySendAsButton },
            });
            section.Children.Add(deliveryStatusText);
            section.Children.Add(new TextBlock
            {
                Text = "Test recipient",
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
            });
            section.Children.Add(testRecipientBox);
            section.Children.Add(testDeliveryButton);
            section.Children.Add(testResultText);
            // Looks up a saved OAuth session for this organization's AuthorizationId; a missing
            // entry gives null.
            var pendingAuthorization = NotificationOAuthSessions.TryGetValue(state.AuthorizationId, out var savedSession)
                ? savedSession
                : null;
            // Only a session still pending is resumed. SuppressWindowClose is set before recovery
            // starts, and the recovery task is not awaited, so building the page is not blocked.
            if (pendingAuthorization != null && pendingAuthorization.Status == OAuthAuthorizationStatus.Pending)
            {
                pendingAuthorization.SuppressWindowClose = true;
                _ = RecoverPendingNotificationDeviceAuthorizationAsync(state, pendingAuthorization);
            }
            // Added last, so the provisioning status ends up at the bottom of the customization
            // panel after the move below.
            section.Children.Add(status);

            var customizationPanel = new StackPanel
            {
                Spacing = 10,
                IsVisible = state.EmailNotificationsEnabled,
            };
            // Indices 0 and 1 hold the name and primary domain, which stay in place. Each pass
            // moves whatever sits at index 2 into the panel, so the moved controls keep their
            // order, and event handlers wired earlier stay attached.
            while (section.Children.Count > 2)
            {
                var item = section.Children[2];
                section.Children.RemoveAt(2);
                customizationPanel.Children.Add(item);
            }

            // The checkbox starts from the saved flag. Toggling it writes the state and shows or
            // hides the panel, while hidden controls keep their values.
            var notificationsEnabledCheckBox = new CheckBox
            {
                Content = "Send email notifications for this organization",
                IsChecked = state.EmailNotificationsEnabled,
            };
            notificationsEnabledCheckBox.IsCheckedChanged += (_, _) =>
            {
                var enabled = notificationsEnabledCheckBox.IsChecked == true;
                state.EmailNotificationsEnabled = enabled;
                customizationPanel.IsVisible = enabled;
            };
            section.Children.Add(notificationsEnabledCheckBox);
            section.Children.Add(new TextBlock
            {
                Text = "Audit and security events are still recorded when email notifications are disabled.",
                Foreground = Avalonia.Media.Brush.Parse("#667085"),
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            section.Children.Add(customizationPanel);

            content.Children.Add(new Border
            {
                BorderBrush = Avalonia.Media.Brush.Parse("#DDE2E8"),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(16),
                Child = section,
            });
        }

        // Every organization section sits below the shared title and description.
        return CreateStepPanel(
            "Notifications",
            "Configure the organization-specific Google Group address Workspace Admin Tools will use for future invitations and security notifications.",
            content);
    }

    /// <summary>
    /// Summarizes the setup choices as label and value rows; all values are read when the page is
    /// built, not kept live.
    /// </summary>
    private Control CreateReviewStep()
    {
        // The notification row counts every state in _notificationSetup with Verified set,
        // formatted with group separators, so two verified states read "2 verified". The
        // management groups row depends only on _managementGroupsSetupDeferred.
        return CreateStepPanel(
            "Review setup",
            "Confirm the setup information before continuing.",
            CreateReviewRow("Enabled organizations", _organizationContext.Current.EnabledOrganizations.Count.ToString("N0")),
            CreateReviewRow("Connector model", "Each organization uses Google API or GAM exclusively"),
            CreateReviewRow("WAT Identity storage", "Organization-owned Google Sheet on the selected Shared Drive"),
            CreateReviewRow("Management Groups", _managementGroupsSetupDeferred ? "Set up later in Organization → Management Groups" : "Configured during initial setup"),
            CreateReviewRow(
                "Notification addresses",
                _notificationSetup.Values.Count(item => item.Verified).ToString("N0") + " verified"));
    }

    /// <summary>
    /// Title, then description, then the given controls in argument order, all within a panel
    /// capped at 650 units wide.
    /// </summary>
    private static StackPanel CreateStepPanel(string title, string description, params Control[] controls)
    {
        var panel = new StackPanel
        {
            Spacing = 18,
            MaxWidth = 650,
        };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 28,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = Avalonia.Media.Brush.Parse("#172033"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 15,
            Foreground = Avalonia.Media.Brush.Parse("#667085"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        foreach (var control in controls)
            panel.Children.Add(control);

        return panel;
    }

    /// <summary>
    /// Stacks a muted label above the given input with a small gap.
    /// </summary>
    private static Control CreateField(string label, Control input)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Avalonia.Media.Brush.Parse("#475467"),
        });
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// A fixed 210-unit label column and a star value column keep labels aligned across rows while
    /// long values wrap.
    /// </summary>
    private static Control CreateReviewRow(string label, string value)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("210,*"),
            ColumnSpacing = 16,
        };
        var labelText = new TextBlock
        {
            Text = label,
            Foreground = Avalonia.Media.Brush.Parse("#667085"),
        };
        var valueText = new TextBlock
        {
            Text = value,
            Foreground = Avalonia.Media.Brush.Parse("#172033"),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        Grid.SetColumn(labelText, 0);
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
        return grid;
    }

    /// <summary>
    /// A null item renders as empty text instead of throwing.
    /// </summary>
    private static FuncDataTemplate<OrganizationProfile> CreateOrganizationTemplate()
    {
        return new FuncDataTemplate<OrganizationProfile>(
            (organization, _) => new TextBlock
            {
                Text = organization?.DisplayName ?? string.Empty,
            });
    }

    /// <summary>
    /// Steps are numbered from 0 to 8, and step 8 is the last one: Back is disabled on step 0, Next
    /// shows before step 8, and Finish shows only on step 8.
    /// </summary>
    private void UpdateNavigation()
    {
        BackButton.IsEnabled = _currentStep > 0;
        NextButton.IsVisible = _currentStep < 8;
        FinishButton.IsVisible = _currentStep == 8;
        // The notifications label is hidden when no organization needs that step.
        NotificationsStepLabel.IsVisible = HasOrganizationsRequiringNotificationSetup();

        // Each label's position in this array equals its step index. Step 1 has a null entry, so
        // no sidebar label is highlighted while step 1 is current.
        foreach (var label in new[]
        {
            WelcomeStepLabel, null, GamSetupStepLabel, OrganizationsStepLabel,
            TermsStepLabel, IdentityMapStepLabel, ManagementGroupsStepLabel,
            NotificationsStepLabel, ReviewStepLabel,
        }.Select((value, index) => new { value, index }))
        {
            // The null entry is skipped, leaving step 1 without a label to style.
            if (label.value is null)
                continue;

            // Only the label for the current step gets the bright, semibold style; every other
            // label reverts to the muted normal style.
            label.value.Foreground = label.index == _currentStep
                ? Avalonia.Media.Brushes.White
                : Avalonia.Media.Brush.Parse("#98A2B3");
            label.value.FontWeight = label.index == _currentStep
                ? Avalonia.Media.FontWeight.SemiBold
                : Avalonia.Media.FontWeight.Normal;
        }
    }

    /// <summary>
    /// Deletes a temporary import folder and everything in it. A blank path does nothing.
    /// </summary>
    private static void DeleteTemporaryImportDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return;

        // Any delete failure is swallowed, so cleanup never throws to the caller and a failed
        // delete simply leaves the folder in place.
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch
        {
        }
    }
}

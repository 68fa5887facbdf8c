/*
 * Builds the Notifications and Review steps of the first-launch setup window, plus the layout
 * helpers and navigation refresh those steps use. Per-organization progress lives in
 * `_notificationSetup`, keyed by organization ID. Each card reads and writes that shared state, so
 * rebuilding the step keeps earlier edits and results. Google Group work goes through
 * `_domainProvisioningOrchestrator`, and every result is unpacked with
 * `DomainProvisioningOrchestrator.TryUnwrap`. Email delivery runs through the notification
 * delivery service in a fixed order: save the sending configuration, verify Send-As, then send a
 * test. The review step reads the same dictionary to count verified addresses.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Security;
using WorkspaceAdminTools.Services.Branding;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Storage;
using Avalonia.Controls.Templates;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Services.Cloud;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.VisualBasic;
using System.Text.RegularExpressions;
using Avalonia.Interactivity;
using System.IO;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow : Window
    {
        /// <summary>
        /// Returns one bordered card per organization that still needs notification setup, stacked
        /// under an intro paragraph and wrapped by `CreateStepPanel`. Each card's event handlers
        /// close over that organization's state object and its own controls. Handlers never refer
        /// to another card, so organizations are configured independently.
        /// </summary>
        private Control CreateNotificationsStep()
        {
            var organizations = GetOrganizationsRequiringNotificationSetup();
            var stepPanel = new StackPanel { Spacing = 18 };

            stepPanel.Children.Add(new TextBlock
            {
                Text = "Workspace Admin Tools uses an organization-specific Google Group address for invitations and security notifications. This step creates or verifies the Google Group/address. Actual cloud email delivery is configured separately.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse("#475467")
            });

            // Every control and handler below is created fresh on each pass, so each organization
            // gets its own set bound to its own state entry.
            foreach (var organization in organizations)
            {
                // A state entry is created only the first time an organization appears. On later
                // rebuilds the existing entry, with its typed addresses and verification flags, is
                // reused.
                if (!_notificationSetup.TryGetValue(organization.Id, out var state))
                {
                    var domain = organization.Domain.Trim().TrimStart('@').ToLowerInvariant();

                    // The suggested, notification and Send-As addresses all start with the same
                    // derived value. The sending user is prefilled from the demo runtime only when
                    // the demo isolation gate is active; otherwise it starts empty.
                    state = new NotificationSetupState
                    {
                        OrganizationId = organization.Id,
                        OrganizationName = organization.DisplayName,
                        SuggestedAddress = $"workspace-tools-notifications@{domain}",
                        NotificationAddress = $"workspace-tools-notifications@{domain}",
                        SecurityNotificationEmail = $"security@{domain}",
                        SendingUser = DemoIsolationGate.IsActive
                            ? DemoModeRuntime.ForOrganization(domain).NotificationSettings.SendingUser
                            : string.Empty,
                        SendAsAddress = $"workspace-tools-notifications@{domain}"
                    };

                    _notificationSetup[organization.Id] = state;
                }

                var notificationAddressBox = new TextBox
                {
                    Text = state.NotificationAddress,
                    PlaceholderText = state.SuggestedAddress
                };

                var securityEmailBox = new TextBox
                {
                    Text = state.SecurityNotificationEmail,
                    PlaceholderText = $"security@{organization.Domain}"
                };

                // The radio group name includes the organization ID, so the two mode buttons are
                // mutually exclusive within one card and not across cards.
                var createRadio = new RadioButton
                {
                    Content = "Create a new Google Group",
                    GroupName = $"notification-mode-{organization.Id}",
                    IsChecked = !state.UseAlias
                };

                var aliasRadio = new RadioButton
                {
                    Content = "Use this address as an alias on an existing Google Group",
                    GroupName = $"notification-mode-{organization.Id}",
                    IsChecked = state.UseAlias
                };

                // The group picker and its load button start enabled only in alias mode, matching
                // the radio selection restored from state.
                var existingGroups = new ComboBox
                {
                    PlaceholderText = "Load and select existing group",
                    IsEnabled = state.UseAlias,
                    MinWidth = 330
                };

                var loadGroupsButton = new Button
                {
                    Content = "Load groups",
                    IsEnabled = state.UseAlias
                };

                // A state already marked Verified shows "Verified" and a disabled button, so a
                // rebuilt card does not offer to repeat finished work.
                var provisionButton = new Button
                {
                    Content = state.Verified ? "Verified" : "Create / verify",
                    IsEnabled = !state.Verified
                };

                var status = new TextBlock
                {
                    Text = state.StatusText,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = state.Verified
                        ? Brush.Parse("#166534")
                        : Brush.Parse("#667085")
                };

                // Switching to create mode drops both the provisioned group and the verified flag.
                // It also disables the alias-only controls and restores the button to "Create /
                // verify".
                createRadio.Click += (_, _) =>
                {
                    state.UseAlias = false;
                    existingGroups.IsEnabled = false;
                    loadGroupsButton.IsEnabled = false;
                    state.ProvisionedGroup = null;
                    state.Verified = false;
                    provisionButton.Content = "Create / verify";
                    provisionButton.IsEnabled = true;
                    status.Foreground = Brush.Parse("#667085");
                    status.Text = "Ready to create or verify the Google Group.";
                };

                // Switching to alias mode clears Verified but keeps `ProvisionedGroup` and
                // `SelectedExistingGroup`. The user then loads groups and picks a target before
                // "Add alias" can succeed.
                aliasRadio.Click += (_, _) =>
                {
                    state.UseAlias = true;
                    existingGroups.IsEnabled = true;
                    loadGroupsButton.IsEnabled = true;
                    state.Verified = false;
                    provisionButton.Content = "Add alias";
                    provisionButton.IsEnabled = true;
                    status.Foreground = Brush.Parse("#667085");
                    status.Text = "Load existing groups and select the target group.";
                };

                // Any edit to the address invalidates the previous provisioning result. It
                // re-enables the action button with the label for the current mode, so the new
                // address must be created or aliased again.
                notificationAddressBox.TextChanged += (_, _) =>
                {
                    state.NotificationAddress = notificationAddressBox.Text ?? string.Empty;
                    state.ProvisionedGroup = null;
                    state.Verified = false;
                    provisionButton.IsEnabled = true;
                    provisionButton.Content = state.UseAlias ? "Add alias" : "Create / verify";
                };

                // The security email is only stored here and resets no flags. It is read later as
                // the default test recipient and by the simulated authorization.
                securityEmailBox.TextChanged += (_, _) =>
                {
                    state.SecurityNotificationEmail = securityEmailBox.Text ?? string.Empty;
                };

                // Loads the organization's groups into the picker. On failure, the message from
                // `TryUnwrap` goes to the status line and the picker keeps its previous items.
                loadGroupsButton.Click += async (_, _) =>
                {
                    var groupsResult = await _domainProvisioningOrchestrator.ListGroupsAsync(organization.Id);
                    if (!DomainProvisioningOrchestrator.TryUnwrap(groupsResult, DemoModeRuntime.ForOrganization(organization.Domain), out var groups, out var groupsFailure, out var groupsVerificationRequired))
                    {
                        status.Foreground = Brush.Parse("#B54708");
                        status.Text = groupsFailure;
                        return;
                    }

                    existingGroups.ItemsSource = groups;
                    // Items are shown by their `DisplayName` property through a binding, so the
                    // combo box lists group names instead of type names.
                    existingGroups.DisplayMemberBinding = new Avalonia.Data.Binding("DisplayName");

                    // An empty list is reported in warning color even though loading succeeded,
                    // because alias mode cannot continue without a target group.
                    if (groups.Count == 0)
                    {
                        status.Foreground = Brush.Parse("#B54708");
                        status.Text = "No groups were found in this Google Workspace account.";
                    }
                    else
                    {
                        status.Foreground = Brush.Parse("#667085");
                        status.Text = $"Loaded {groups.Count} group(s). Select the group that should receive the alias.";
                    }
                };

                // Only a `DomainGroupResult` selection is recorded. Clearing the selection (null
                // `SelectedItem`) leaves the previously chosen group in state.
                existingGroups.SelectionChanged += (_, _) =>
                {
                    if (existingGroups.SelectedItem is DomainGroupResult group)
                    {
                        state.SelectedExistingGroup = group;
                        state.ProvisionedGroup = null;
                        state.Verified = false;
                        provisionButton.IsEnabled = true;
                        provisionButton.Content = "Add alias";
                    }
                };

                // Runs either the alias path or the create/verify path, depending on
                // `state.UseAlias`. Every early exit re-enables the button, while a successful run
                // leaves it disabled.
                provisionButton.Click += async (_, _) =>
                {
                    // Disabling first prevents a second click from starting another provisioning
                    // call while this one is awaited.
                    provisionButton.IsEnabled = false;

                    // Read the address from the visible textbox at click time.
                    var typedAddress = (notificationAddressBox.Text ?? state.NotificationAddress ?? state.SuggestedAddress).Trim();
                    if (!string.IsNullOrWhiteSpace(typedAddress))
                    {
                        state.NotificationAddress = typedAddress;
                    }

                    // The only format check is a non-blank value containing '@'. Anything else,
                    // such as "ops" or "", stops before any service call.
                    if (string.IsNullOrWhiteSpace(state.NotificationAddress) || !state.NotificationAddress.Contains("@", StringComparison.Ordinal))
                    {
                        status.Foreground = Brush.Parse("#B54708");
                        status.Text = "Enter a valid notification address before continuing.";
                        provisionButton.IsEnabled = true;
                        return;
                    }

                    // Exceptions thrown by the orchestrator calls are caught below and shown with
                    // their message, and the button is re-enabled so the user can retry.
                    try
                    {
                        if (state.UseAlias)
                        {
                            // In alias mode a target group must have been picked from the loaded
                            // list, since its email is the group the alias is added to.
                            if (state.SelectedExistingGroup is null)
                            {
                                status.Foreground = Brush.Parse("#B54708");
                                status.Text = "Select an existing group before adding this alias.";
                                provisionButton.IsEnabled = true;
                                return;
                            }

                            // Adds `state.NotificationAddress` as an alias on the selected group's
                            // email, for this organization.
                            var aliasResult = await _domainProvisioningOrchestrator.AddGroupAliasAsync(organization.Id, state.SelectedExistingGroup.Email, state.NotificationAddress);
                            // `TryUnwrap` takes the demo runtime for this organization's domain
                            // along with the result. It returns the provisioned group on success,
                            // or a failure message and a verification-required flag.
                            if (!DomainProvisioningOrchestrator.TryUnwrap(aliasResult, DemoModeRuntime.ForOrganization(organization.Domain), out var provisioned, out var aliasFailure, out var aliasVerificationRequired))
                            {
                                status.Foreground = Brush.Parse("#B54708");
                                status.Text = aliasFailure;
                                provisionButton.IsEnabled = true;
                                return;
                            }

                            // The box is written before `ProvisionedGroup` and `Verified` are
                            // assigned. Any reset the `TextChanged` handler makes is then
                            // overwritten by the values set on the following lines.
                            notificationAddressBox.Text = state.NotificationAddress;
                            state.ProvisionedGroup = provisioned;
                            // Verified follows the group's reported existence, not merely the
                            // successful call.
                            state.Verified = provisioned.Exists;
                            status.Foreground = Brush.Parse("#166534");
                            status.Text = "Existing group alias added.";
                            provisionButton.Content = "Added";
                            // After a successful alias the button stays disabled until an address
                            // edit, a mode switch or a new group selection re-enables it.
                            provisionButton.IsEnabled = false;
                        }
                        else
                        {
                            // In create mode a single call creates the group if needed or confirms
                            // an existing one at the typed address.
                            var verifyResult = await _domainProvisioningOrchestrator.EnsureNotificationGroupAsync(organization.Id, state.NotificationAddress);
                            if (!DomainProvisioningOrchestrator.TryUnwrap(verifyResult, DemoModeRuntime.ForOrganization(organization.Domain), out var provisioned, out var verifyFailure, out var verificationRequired))
                            {
                                // A verification-required result is not treated as an error. State
                                // is cleared and the button keeps its "Create / verify" label, so
                                // the next click repeats the same call to confirm.
                                if (verificationRequired)
                                {
                                    state.ProvisionedGroup = null;
                                    state.Verified = false;
                                    notificationAddressBox.Text = state.NotificationAddress;
                                    provisionButton.Content = "Create / verify";
                                    status.Foreground = Brush.Parse("#B54708");
                                    status.Text = "Creation needs verification. Click Create / verify again to confirm.";
                                    provisionButton.IsEnabled = true;
                                    return;
                                }

                                state.Verified = false;
                                // If the failure is handled as a reauthentication case, the user
                                // is told sign-in is in progress and the raw failure text is not
                                // shown.
                                if (await DomainLifecycleNotices.TryHandleReauthenticationAsync(this, verifyResult))
                                {
                                    status.Foreground = Brush.Parse("#667085");
                                    status.Text = "Completing sign-in. The verification check will start automatically when Workspace Admin Tools returns.";
                                    provisionButton.IsEnabled = true;
                                    return;
                                }

                                status.Foreground = Brush.Parse("#B54708");
                                status.Text = verifyFailure;
                                provisionButton.IsEnabled = true;
                                return;
                            }

                            state.ProvisionedGroup = provisioned;
                            // As in alias mode, Verified mirrors `provisioned.Exists`. The
                            // `Created` flag only picks which success message appears.
                            state.Verified = provisioned.Exists;
                            status.Foreground = Brush.Parse("#166534");
                            status.Text = provisioned.Created ? "Notification group created and verified." : "Notification group verified.";
                            // The button was disabled at the start of the click and is not
                            // re-enabled here, so a verified group cannot be provisioned twice
                            // without an edit.
                            provisionButton.Content = "Verified";
                        }
                    }
                    catch (Exception ex)
                    {
                        status.Foreground = Brush.Parse("#B54708");
                        status.Text = $"Unable to complete notification group setup: {ex.Message}";
                        provisionButton.IsEnabled = true;
                    }
                };

                // Controls are added in display order. Everything after the first two children is
                // later moved into the collapsible customization panel.
                var card = new StackPanel
                {
                    Spacing = 10
                };

                card.Children.Add(new TextBlock
                {
                    Text = organization.DisplayName,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 18
                });

                card.Children.Add(new TextBlock
                {
                    Text = $"Primary domain: {organization.Domain}",
                    Foreground = Brush.Parse("#667085")
                });

                card.Children.Add(new TextBlock
                {
                    Text = "Notification address",
                    FontWeight = FontWeight.SemiBold
                });

                card.Children.Add(notificationAddressBox);
                card.Children.Add(createRadio);
                card.Children.Add(aliasRadio);

                var exitingGroupsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                exitingGroupsPanel.Children.Add(existingGroups);
                exitingGroupsPanel.Children.Add(loadGroupsButton);

                card.Children.Add(exitingGroupsPanel);

                card.Children.Add(new TextBlock
                {
                    Text = "Security notification recipient",
                    FontWeight = FontWeight.SemiBold
                });

                card.Children.Add(securityEmailBox);

                card.Children.Add(new TextBlock
                {
                    Text = "Emergency recovery initiation, cancellation, and completion alerts will be sent to this address once cloud email delivery is enabled.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#667085"),
                    FontSize = 12
                });

                card.Children.Add(provisionButton);

                    card.Children.Add(new Border
                {
                    Height = 1,
                    Background = Brush.Parse("#EAECF0"),
                    Margin = new Thickness(0, 8)
                });

                card.Children.Add(new TextBlock
                {
                    Text = "Email delivery",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 16
                });

                card.Children.Add(new TextBlock
                {
                    Text = "Choose the Gmail account Workspace Admin Tools will use to send mail. The organization notification address will be configured and verified as that account's Send-As identity. Real notifications remain disabled until Send-As verification and a test message both succeed.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#667085"),
                    FontSize = 12
                });

                var authorizationBox = new Border
                {
                    Background = Brush.Parse("#F8FAFC"),
                    BorderBrush = Brush.Parse("#DDE2E8"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14)
                };

                var authorizationStack = new StackPanel { Spacing = 10 };

                authorizationStack.Children.Add(new TextBlock
                {
                    Text = "Authorize Workspace Admin Tools Notifications",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 15
                });

                authorizationStack.Children.Add(new TextBlock
                {
                    Text = "A Google Workspace Super Admin must authorize the Workspace Admin Tools notification service before Send-As verification can succeed. This grants only permission to inspect basic Gmail Send-As settings and send Gmail messages. It does not grant Gmail read access, Drive, Calendar, or mailbox search access.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#475467"),
                    FontSize = 12
                });

                authorizationStack.Children.Add(new TextBlock { Text = "Client ID", FontWeight = FontWeight.SemiBold });
                authorizationStack.Children.Add(new TextBox
                {
                    Text = "YOUR_NOTIFICATION_CLIENT_ID",
                    IsReadOnly = true
                });

                authorizationStack.Children.Add(new TextBlock { Text = "Required OAuth scopes", FontWeight = FontWeight.SemiBold });
                authorizationStack.Children.Add(new TextBox
                {
                    Text = NotificationAuthorizationInfo.Scopes,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap
                });

                authorizationBox.Child = authorizationStack;
                card.Children.Add(authorizationBox);

                // Records a demonstration authorization handoff without contacting any service.
                // Completion still depends on the Verify Send-As call.
                var simulateAuthorizationButton = new Button
                {
                    Content = "Simulate Google Admin Authorization",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(14, 8)
                };
                
                var authorizationStatus = new TextBlock
                {
                    Text = "After the Super Admin authorizes the request, save the sending configuration and click Verify Send-As. Workspace Admin Tools does not trust a manual confirmation; Gmail authorization must pass the live server verification.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#667085"),
                    FontSize = 12
                };

                // Declared before the simulate handler so its lambda can capture them. They are
                // assigned a few lines below, before any click can run the handler.
                TextBox sendingUserBox = null!;
                TextBox sendAsBox = null!;

                simulateAuthorizationButton.Click += (_, _) =>
                {
                    // Copies the security recipient into the sending account and the notification
                    // address into Send-As. Null values become empty strings, and every delivery
                    // flag, including the notifications switch state, is reset.
                    state.SendingUser = state.SecurityNotificationEmail?.Trim() ?? string.Empty;
                    state.SendAsAddress = state.NotificationAddress?.Trim() ?? string.Empty;
                    state.AuthorizationCompleted = false;
                    state.SendAsVerified = false;
                    state.DeliveryTestPassed = false;
                    state.EmailNotificationsEnabled = false;
                    state.LastTestResult = "Google Admin demonstration authorization has been requested. Click Verify Send-As to run the live delivery verification.";

                    sendingUserBox.Text = state.SendingUser;
                    sendAsBox.Text = state.SendAsAddress;
                    UpdateNotificationDeliveryState();
                    authorizationStatus.Text = "Authorization handoff recorded. Save the sending configuration, then verify Send-As.";
                };

                card.Children.Add(simulateAuthorizationButton);
                card.Children.Add(authorizationStatus);

                // This assignment fills the variable the simulate handler captured. From here on,
                // that handler writes into this box.
                sendingUserBox = new TextBox
                {
                    Text = state.SendingUser,
                    PlaceholderText = $"it@{organization.Domain}"
                };

                // An empty or whitespace Send-As address falls back to the notification address
                // for display.
                sendAsBox = new TextBox
                {
                    Text = string.IsNullOrWhiteSpace(state.SendAsAddress) ? state.NotificationAddress : state.SendAsAddress,
                    PlaceholderText = state.NotificationAddress
                };

                var saveSendAsButton = new Button { Content = "Save sending configuration" };
                // Verify Send-As starts disabled and becomes available only after "Save sending
                // configuration" is clicked, which enforces save-before-verify.
                var verifySendAsButton = new Button { Content = "Verify Send-As", IsEnabled = false };

                var testRecipientBox = new TextBox
                {
                    Text = state.SecurityNotificationEmail,
                    PlaceholderText = "Test recipient"
                };

                var testDeliveryButton = new Button
                {
                    Content = "Send test",
                    IsEnabled = false
                };

                var deliveryStatusText = new TextBlock
                {
                    Text = "Send-As: NotConfigured · Delivery: NotConfigured",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#667085")
                };

                var testResultText = new TextBlock
                {
                    Text = state.LastTestResult,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#667085")
                };

                // Changing the sending account invalidates authorization as well as verification,
                // because authorization belongs to that account. The notifications checkbox's flag
                // is left as the user set it, so state and checkbox keep agreeing.
                sendingUserBox.TextChanged += (_, _) =>
                {
                    state.SendingUser = sendingUserBox.Text ?? string.Empty;
                    state.AuthorizationCompleted = false;
                    state.SendAsVerified = false;
                    state.DeliveryTestPassed = false;
                    UpdateNotificationDeliveryState();
                };

                // Changing only the Send-As address keeps the authorization flag but invalidates
                // verification and the test result.
                sendAsBox.TextChanged += (_, _) =>
                {
                    state.SendAsAddress = sendAsBox.Text ?? string.Empty;
                    state.SendAsVerified = false;
                    state.DeliveryTestPassed = false;
                    UpdateNotificationDeliveryState();
                };

                // Saving takes both boxes as typed and clears authorization, verification, the
                // test result and the notifications flag. The sequence then has to be repeated
                // from authorization onward.
                saveSendAsButton.Click += (_, _) =>
                {
                    state.SendingUser = sendingUserBox.Text ?? string.Empty;
                    state.SendAsAddress = sendAsBox.Text ?? string.Empty;
                    state.AuthorizationCompleted = false;
                    state.SendAsVerified = false;
                    state.DeliveryTestPassed = false;
                    state.EmailNotificationsEnabled = false;
                    state.LastTestResult = "Sending configuration saved. Authorize the notification service, then verify Send-As.";
                    testResultText.Text = state.LastTestResult;
                    verifySendAsButton.IsEnabled = true;
                    UpdateNotificationDeliveryState();
                };

                // Verifies the Send-As identity through the delivery service, persists the outcome
                // for this organization, and turns it into a test result applied to state. Both
                // action buttons stay disabled while the call runs.
                verifySendAsButton.Click += async (_, _) =>
                {
                    saveSendAsButton.IsEnabled = false;
                    verifySendAsButton.IsEnabled = false;
                    state.LastTestResult = "Verifying Send-As settings...";
                    testResultText.Text = state.LastTestResult;

                    try
                    {
                        state.SendingUser = sendingUserBox.Text ?? string.Empty;
                        state.SendAsAddress = sendAsBox.Text ?? string.Empty;
                        // `AuthorizationCompleted` is set to true before the service call. After
                        // this click, the verify button's enabled state depends only on
                        // `SendAsVerified`.
                        state.AuthorizationCompleted = true;

                        var request = new NotificationDeliveryTestRequest
                        {
                            SendingUser = state.SendingUser,
                            SendAsAddress = state.SendAsAddress,
                            RecipientEmail = testRecipientBox.Text ?? state.SecurityNotificationEmail,
                            DisplayName = organization.DisplayName,
                            Subject = "Workspace Admin Tools Send-As verification",
                            Message = "This message verifies that Workspace Admin Tools can send through the configured notification address."
                        };

                        var deliveryService = ServiceContainer.Current.NotificationDeliveryService;
                        var verification = await deliveryService.VerifySendAsIdentityAsync(request, GetDeliverySettings(state));
                        deliveryService.PersistSendAsVerificationResult(
                            organization.Id,
                            request,
                            verification);

                        // A null verification is converted to a skipped result with status
                        // `VerificationFailed`. Otherwise the service's status and description are
                        // carried over unchanged.
                        var result = verification == null
                            ? NotificationDeliveryTestResult.Skipped(NotificationDeliveryStatus.VerificationFailed, "No delivery verification service returned a result.")
                            : NotificationDeliveryTestResult.Skipped(verification.Status, verification.Description);

                        ApplyDeliveryResult(state, result);
                        testResultText.Text = state.LastTestResult;
                        UpdateNotificationDeliveryState();
                    }
                    finally
                    {
                        // The `finally` block restores the buttons whether or not the call threw.
                        // With no `catch` here, an exception still leaves the handler after this
                        // block runs.
                        saveSendAsButton.IsEnabled = true;
                        // With authorization true (set above), verify stays enabled only while
                        // `SendAsVerified` is false. For example, a failed verification leaves it
                        // clickable and the test button disabled.
                        verifySendAsButton.IsEnabled = !state.AuthorizationCompleted || !state.SendAsVerified;
                        testDeliveryButton.IsEnabled = state.SendAsVerified;
                    }
                };

                // Sends a test through the delivery service and records the persisted outcome as
                // this card's latest result.
                testDeliveryButton.Click += async (_, _) =>
                {
                    testDeliveryButton.IsEnabled = false;
                    state.LastTestResult = "Sending test email...";
                    testResultText.Text = state.LastTestResult;

                    try
                    {
                        var request = new NotificationDeliveryTestRequest
                        {
                            SendingUser = sendingUserBox.Text ?? string.Empty,
                            SendAsAddress = sendAsBox.Text ?? string.Empty,
                            RecipientEmail = testRecipientBox.Text ?? state.SecurityNotificationEmail,
                            DisplayName = organization.DisplayName
                        };

                        var deliveryService = ServiceContainer.Current.NotificationDeliveryService;
                        // Readiness is checked for `state.NotificationAddress`, while the request
                        // itself carries the current sending-account and Send-As box values.
                        var readiness = await deliveryService.EnsureReadyForMailAsync(state.NotificationAddress);
                        var persisted = deliveryService.PersistMailTestResult(
                            organization.Id,
                            request,
                            readiness);
                        // The persisted record's status and description, not the raw readiness
                        // value, become the result applied to state.
                        var result = NotificationDeliveryTestResult.Skipped(
                            persisted.Status,
                            persisted.Description);

                        ApplyDeliveryResult(state, result);
                        testResultText.Text = state.LastTestResult;
                        UpdateNotificationDeliveryState();
                    }
                    finally
                    {
                        // Unlike Verify Send-As, the test button is always re-enabled, so a test
                        // can be repeated after success or failure.
                        testDeliveryButton.IsEnabled = true;
                    }
                };

                card.Children.Add(new TextBlock
                {
                    Text = "Sending Gmail account",
                    FontWeight = FontWeight.SemiBold
                });

                card.Children.Add(sendingUserBox);

                card.Children.Add(new TextBlock
                {
                    Text = "Send-As address",
                    FontWeight = FontWeight.SemiBold
                });

                card.Children.Add(sendAsBox);

                var sendAsActions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                sendAsActions.Children.Add(saveSendAsButton);
                sendAsActions.Children.Add(verifySendAsButton);

                card.Children.Add(sendAsActions);
                card.Children.Add(deliveryStatusText);

                card.Children.Add(new TextBlock
                {
                    Text = "Test recipient",
                    FontWeight = FontWeight.SemiBold
                });

                card.Children.Add(testRecipientBox);
                card.Children.Add(testDeliveryButton);
                card.Children.Add(testResultText);

                // Runs once after all delivery controls exist, so the card starts with delivery
                // status reflecting the restored state.
                UpdateNotificationDeliveryState();
                card.Children.Add(status);

                // Hidden unless notifications are enabled for the organization. Every setup
                // control moved into it disappears along with it.
                var customizationPanel = new StackPanel
                {
                    Spacing = 10,
                    IsVisible = state.EmailNotificationsEnabled
                };

                // Repeatedly takes the child at index 2 so order is kept. With N children, the
                // name and domain lines stay and N-2 controls move, status last. The removal must
                // come first because a control can have only one parent.
                while (card.Children.Count > 2)
                {
                    var child = card.Children[2];
                    card.Children.RemoveAt(2);
                    customizationPanel.Children.Add(child);
                }

                var notificationsEnabledCheckBox = new CheckBox
                {
                    Content = "Send email notifications for this organization",
                    IsChecked = state.EmailNotificationsEnabled
                };

                var notificationsHintText = new TextBlock
                {
                    Text = "Audit and security events are still recorded when email notifications are disabled.",
                    Foreground = Brush.Parse("#667085"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };

                notificationsEnabledCheckBox.IsCheckedChanged += (_, _) =>
                {
                    // `IsChecked` is a nullable bool, so comparing with true turns an
                    // indeterminate state into false.
                    state.EmailNotificationsEnabled = notificationsEnabledCheckBox.IsChecked == true;

                    if (customizationPanel != null)
                    {
                        customizationPanel.IsVisible = state.EmailNotificationsEnabled;
                    }
                };

                // The checkbox and hint sit after the name and domain lines and above the moved
                // panel, so they stay visible when the panel is hidden.
                card.Children.Add(notificationsEnabledCheckBox);
                card.Children.Add(notificationsHintText);
                card.Children.Add(customizationPanel);

                stepPanel.Children.Add(new Border
                {
                    BorderBrush = Brush.Parse("#DDE2E8"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16),
                    Child = card
                });
            }
            
            // All cards share one panel under the step's title and description.
            return CreateStepPanel("Notifications", "Configure the organization-specific Google Group address Workspace Admin Tools will use for future invitations and security notifications.", stepPanel);
        }

        /// <summary>
        /// Summarizes setup choices as label/value rows built from the window's fields.
        /// </summary>
        private Control CreateReviewStep()
        {
            var applicationName = _applicationName.Trim();

            return CreateStepPanel(
                "Review setup",
                "Confirm the setup information before continuing.",
                CreateReviewRow("Application name", applicationName),
                CreateReviewRow("Enabled organizations", _organizationContext.Current.EnabledOrganizations.Count.ToString("N0")),
                CreateReviewRow("Connector model", "Each organization uses Google API or GAM exclusively"),
                CreateReviewRow("WAT Identity storage", _useCustomerManagedIdentityStorage
                    ? "Customer-managed automatic storage — " + _identityMapStorageFolder
                    : "Local only — protected on this device"),
                CreateReviewRow("Management Groups", _managementGroupsSetupDeferred
                    ? "Set up later in Organization → Management Groups"
                    : "Configured during initial setup"),
                CreateReviewRow("Notification addresses", _notificationSetup.Values.Count(item => item.Verified).ToString("N0") + " verified"));
        }

        /// <summary>
        /// Lays out a title, a description and then the given controls, in argument order, within a
        /// 650-pixel-wide column.
        /// </summary>
        private static StackPanel CreateStepPanel(string title, string description, params Control[] controls)
        {
            var panel = new StackPanel
            {
                Spacing = 18,
                MaxWidth = 650
            };

            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 28,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brush.Parse("#172033")
            });

            panel.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 15,
                Foreground = Brush.Parse("#667085"),
                TextWrapping = TextWrapping.Wrap
            });

            foreach (var control in controls)
            {
                panel.Children.Add(control);
            }

            return panel;
        }

        /// <summary>
        /// Places a muted label above the input with 6 pixels between them.
        /// </summary>
        private static Control CreateField(string label, Control input)
        {
            var panel = new StackPanel
            {
                Spacing = 6
            };

            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = Brush.Parse("#475467")
            });

            panel.Children.Add(input);

            return panel;
        }

        /// <summary>
        /// Uses a fixed 210-pixel label column and a star value column, so values line up across
        /// rows and long values wrap instead of widening the label.
        /// </summary>
        private static Control CreateReviewRow(string label, string value)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("210,*"),
                ColumnSpacing = 16
            };

            var labelText = new TextBlock
            {
                Text = label,
                Foreground = Brush.Parse("#667085")
            };

            var valueText = new TextBlock
            {
                Text = value,
                Foreground = Brush.Parse("#172033"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };

            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(valueText);

            return grid;
        }

        /// <summary>
        /// A null organization renders as an empty text block.
        /// </summary>
        private static FuncDataTemplate<OrganizationProfile?> CreateOrganizationTemplate()
        {
            return new FuncDataTemplate<OrganizationProfile?>((organization, _) => new TextBlock
            {
                Text = organization?.DisplayName ?? string.Empty
            });
        }

        /// <summary>
        /// Steps are indexed 0 to 8: Back is enabled after the first, Next is shown before the
        /// last, and Finish appears only on step 8.
        /// </summary>
        private void UpdateNavigation()
        {
            BackButton.IsEnabled = _currentStep > 0;
            NextButton.IsVisible = _currentStep < 8;
            FinishButton.IsVisible = _currentStep == 8;
            // The Notifications label is hidden when no organization needs notification setup.
            NotificationsStepLabel.IsVisible = HasOrganizationsRequiringNotificationSetup();

            // The array order must match the step indices, because position i is highlighted when
            // `_currentStep` equals i.
            var labels = new[]
            {
                WelcomeStepLabel,
                BrandingStepLabel,
                GamSetupStepLabel,
                OrganizationsStepLabel,
                TermsStepLabel,
                IdentityMapStepLabel,
                ManagementGroupsStepLabel,
                NotificationsStepLabel,
                ReviewStepLabel
            };

            for (var i = 0; i < labels.Length; i++)
            {
                labels[i].Foreground = i == _currentStep ? Brushes.White : Brush.Parse("#98A2B3");
                labels[i].FontWeight = i == _currentStep ? FontWeight.SemiBold : FontWeight.Normal;
            }
        }

        /// <summary>
        /// Removes a directory and all of its contents. A blank path returns immediately.
        /// </summary>
        private static void DeleteTemporaryImportDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            // Any exception from the existence check or the recursive delete is swallowed, so
            // cleanup never interrupts the caller.
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch
            {
            }

        }

    }
}

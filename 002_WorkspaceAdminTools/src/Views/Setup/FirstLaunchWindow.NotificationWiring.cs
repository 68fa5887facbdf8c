/*
 * Connects the first-launch notification setup controls to a shared NotificationSetupState and to
 * the cloud API. Text boxes, the group list and the mode buttons write their values into that
 * state. Any change to the notification address, backing group or mode clears Verified and re-arms
 * the provision button. Send-As handlers re-resolve the cloud organization by domain on every
 * click, call the API, and copy the returned status fields back into state. UpdateDeliveryDisplay
 * then recomputes the status text, colours and which of the verify and test buttons are enabled.
 */
using Avalonia.Controls;

using Avalonia.Media;

using System.Diagnostics;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;

using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Attaches every handler once; the captured state object is mutated by all of them, so later
    /// reads of state see whatever the most recent handler wrote.
    /// </summary>
    private void WireEvents(OrganizationProfile organization, NotificationSetupState state,
        TextBox notificationAddressBox, TextBox securityEmailBox, Avalonia.Controls.ComboBox existingGroups, TextBlock status, TextBlock authorizationStatus,
        TextBlock deliveryStatusText, TextBlock testResultText, TextBox sendingUserBox, TextBox sendAsBox, TextBox testRecipientBox, StackPanel customizationPanel)
    {
        // Catalog mode turns off group selection; like every mode or address change, it
        // invalidates a prior verification so provisioning must run again.
        enableCatalogButton.Click += (_, _) =>
        {
            state.UseAlias = false;
            existingGroups.IsEnabled = false;
            loadGroupsButton.IsEnabled = false;
            state.Verified = false;
            provisionButton.IsEnabled = true;
            provisionButton.Content = "Create / verify";
        };

        enableAliasButton.Click += (_, _) =>
        {
            state.UseAlias = true;
            existingGroups.IsEnabled = true;
            loadGroupsButton.IsEnabled = true;
            state.Verified = false;
            provisionButton.IsEnabled = true;
            provisionButton.Content = "Create / verify";
        };
        // The trimmed address is stored, and null text becomes an empty string rather than null.
        notificationAddressBox.TextChanged += (_, _) =>
        {
            state.NotificationAddress = notificationAddressBox.Text?.Trim() ?? string.Empty;
            state.Verified = false;
            provisionButton.IsEnabled = true;
            provisionButton.Content = "Create / verify";
        };
        // The security email is stored without touching Verified, so editing it does not force
        // provisioning to be redone.
        securityEmailBox.TextChanged += (_, _) => state.SecurityNotificationEmail = securityEmailBox.Text?.Trim() ?? string.Empty;
        loadGroupsButton.Click += async (_, _) =>
        {
            try
            {
                // The button is disabled for the duration of the request so a second load cannot
                // start while one is pending.
                loadGroupsButton.IsEnabled = false;
                status.Text = "Loading Google Groups...";
                var service = new GroupAdminService();
                var result = await service.ListGroupsAsync(organization, OrganizationPermission.GroupsView);
                // Item2 carries the call outcome; on failure the list is left as it was and the
                // method returns before the finally block restores the button.
                if (!result.Item2.Success) { status.Text = $"Unable to load groups: {result.Item2.StandardError}"; return; }
                // Only group emails are shown, sorted ordinally by the default string comparer, so
                // the selected item's ToString is the email itself.
                existingGroups.ItemsSource = result.Item1.Select(item => item.Email).OrderBy(item => item).ToArray();
                status.Text = $"Loaded {result.Item1.Count:N0} group(s).";
            }
            catch (Exception ex) { status.Text = $"Unable to load groups: {ex.Message}"; }
            finally { loadGroupsButton.IsEnabled = state.UseAlias; }
        };
        existingGroups.SelectionChanged += (_, _) =>
        {
            // Clearing the selection stores an empty backing group rather than null.
            state.BackingGroup = existingGroups.SelectedItem?.ToString() ?? string.Empty;
            state.Verified = false;
            provisionButton.IsEnabled = true;
            provisionButton.Content = "Create / verify";
        };
        openAuthorizationButton.Click += (_, _) =>
        {
            try
            {
                var sendingUser = state.SendingUser.Trim();
                var uri = NotificationAuthorizationInfo.BuildGoogleAdminAuthorizationUri(organization.Domain, sendingUser);
                // UseShellExecute hands the URI to the operating system's default handler instead
                // of trying to run it as an executable.
                Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
                authorizationStatus.Text = "Google Admin opened. A Super Admin must review and authorize the displayed client ID and scopes. After authorization, return here and use Verify Send-As.";
            }
            catch (Exception ex) { authorizationStatus.Text = $"Unable to open Google Admin authorization: {ex.Message}"; }
        };

        // Local function shared by the Send-As handlers; it derives enablement purely from the
        // status strings, case-insensitively.
        void UpdateDeliveryDisplay()
        {
            deliveryStatusText.Text = $"Send-As: {state.SendAsStatus} · " +
                                      $"Delivery: {state.DeliveryStatus}";

            // Verify is offered only while verification is pending or has failed; for example, a
            // SendAsStatus of "failed" enables Verify and disables Test.
            verifySendAsButton.IsEnabled =
                string.Equals(state.SendAsStatus,
                              "PendingVerification",
                              StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state.SendAsStatus,
                              "Failed",
                              StringComparison.OrdinalIgnoreCase);

            // Test delivery requires a verified Send-As, so a failed or pending status keeps it
            // disabled.
            testDeliveryButton.IsEnabled =
                string.Equals(state.SendAsStatus,
                              "Verified",
                              StringComparison.OrdinalIgnoreCase);

            if (state.LastTestUtc.HasValue)
            {
                // The timestamp is converted from UTC to local time and shown in the general short
                // date and time pattern.
                testResultText.Text =
                    $"{state.LastTestResult} " +
                    $"Last successful test: {state.LastTestUtc.Value.ToLocalTime():g}";
            }
            else
            {
                testResultText.Text = state.LastTestResult;
            }

            // Configured and Failed delivery statuses get distinct colours, and every other status
            // falls through to the last brush.
            deliveryStatusText.Foreground =
                string.Equals(state.DeliveryStatus,
                              "Configured",
                              StringComparison.OrdinalIgnoreCase)
                    ? Brush.Parse("#166534")
                    : string.Equals(state.DeliveryStatus,
                                    "Failed",
                                    StringComparison.OrdinalIgnoreCase)
                        ? Brushes.Firebrick
                        : Brush.Parse("#667085");
        }

        sendingUserBox.TextChanged += (_, _) =>
        {
            state.SendingUser = sendingUserBox.Text?.Trim() ?? string.Empty;
            // Changing the sending account invalidates both statuses and any previous test, which
            // enables Verify and disables Test.
            state.SendAsStatus = "PendingVerification";
            state.DeliveryStatus = "PendingVerification";
            state.LastTestUtc = null;
            state.LastTestResult = "";
            UpdateDeliveryDisplay();
        };

        sendAsBox.TextChanged += (_, _) =>
        {
            state.SendAsAddress = sendAsBox.Text?.Trim() ?? string.Empty;
            state.SendAsStatus = "PendingVerification";
            state.DeliveryStatus = "PendingVerification";
            state.LastTestUtc = null;
            state.LastTestResult = "";
            UpdateDeliveryDisplay();
        };

        saveSendAsButton.Click += async (_, _) =>
        {
            try
            {
                saveSendAsButton.IsEnabled = false;

                var sendingUser = sendingUserBox.Text?.Trim() ?? string.Empty;

                var sendAs = sendAsBox.Text?.Trim() ?? string.Empty;

                // A non-blank value containing '@' is the only validation; failure jumps to the
                // catch block, which shows the message in red.
                if (string.IsNullOrWhiteSpace(sendingUser) ||
                    !sendingUser.Contains('@'))
                    throw new InvalidOperationException("Enter a valid Gmail sending account.");
                // The Send-As address is forced to equal the sending user, and the box is
                // rewritten to show that value.
                sendAs = sendingUser;
                sendAsBox.Text = sendingUser;
                var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
                // Picks the first cloud organization whose primary domain matches the local domain
                // case-insensitively; if none matches, the null-coalescing throw sends control to
                // the catch block.
                var cloudOrganization = organizations.FirstOrDefault(item =>
                    string.Equals(item.PrimaryDomain,
                                  organization.Domain,
                                  StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The cloud organization could not be resolved.");

                var saved = await new WorkspaceAuditApiClient(_setupIdentity).UpdateNotificationSendAsAsync(
                    cloudOrganization.OrganizationId,
                    sendingUser,
                    sendAs);

                // All six fields are taken from the server response, so values saved on the server
                // replace what was typed.
                state.SendingUser = saved.NotificationSendingUser;
                state.SendAsAddress = saved.NotificationSendAsAddress;
                state.SendAsStatus = saved.NotificationSendAsStatus;
                state.DeliveryStatus = saved.NotificationDeliveryStatus;
                state.LastTestUtc = saved.NotificationLastTestUtc;
                state.LastTestResult = saved.NotificationLastTestResult;

                UpdateDeliveryDisplay();
            }
            catch (Exception ex)
            {
                state.LastTestResult = $"Unable to save sending configuration: {ex.Message}";
                testResultText.Text = state.LastTestResult;
                // The red foreground set here is not reset by UpdateDeliveryDisplay, which only
                // changes the delivery status colour.
                testResultText.Foreground = Brushes.Firebrick;
            }
            finally
            {
                saveSendAsButton.IsEnabled = true;
            }
        };

        // No finally block is needed here: both the success and failure paths call
        // UpdateDeliveryDisplay, which re-enables this button whenever the status is pending or
        // failed.
        verifySendAsButton.Click += async (_, _) =>
        {
            try
            {
                verifySendAsButton.IsEnabled = false;

                var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
                var cloudOrganization = organizations.FirstOrDefault(item =>
                    string.Equals(item.PrimaryDomain,
                                  organization.Domain,
                                  StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The cloud organization could not be resolved.");

                var updated = await new WorkspaceAuditApiClient(_setupIdentity).VerifyNotificationSendAsAsync(
                    cloudOrganization.OrganizationId);

                state.SendAsStatus = updated.NotificationSendAsStatus;
                state.DeliveryStatus = updated.NotificationDeliveryStatus;
                state.LastTestResult = updated.NotificationLastTestResult;
                state.LastTestUtc = updated.NotificationLastTestUtc;

                UpdateDeliveryDisplay();
            }
            catch (Exception ex)
            {
                state.LastTestResult =
                    $"Send-As verification failed. {ex.Message} " +
                    "If Domain-Wide Delegation was just authorized, Google may still be propagating the change. " +
                    "Wait a short time and retry Verify Send-As without changing the configuration.";

                // Marking both statuses Failed keeps Verify enabled for a retry and disables Test.
                state.SendAsStatus = "Failed";
                state.DeliveryStatus = "Failed";

                UpdateDeliveryDisplay();
            }
        };

        testDeliveryButton.Click += async (_, _) =>
        {
            try
            {
                testDeliveryButton.IsEnabled = false;

                // An empty recipient is passed through unchanged; this handler does no validation
                // of it.
                var recipient = testRecipientBox.Text?.Trim() ?? string.Empty;

                var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
                var cloudOrganization = organizations.FirstOrDefault(item =>
                    string.Equals(item.PrimaryDomain,
                                  organization.Domain,
                                  StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The cloud organization could not be resolved.");

                var updated = await new WorkspaceAuditApiClient(_setupIdentity).TestNotificationDeliveryAsync(
                    cloudOrganization.OrganizationId,
                    recipient);

                state.SendAsStatus = updated.NotificationSendAsStatus;
                state.DeliveryStatus = updated.NotificationDeliveryStatus;
                state.LastTestResult = updated.NotificationLastTestResult;
                state.LastTestUtc = updated.NotificationLastTestUtc;

                UpdateDeliveryDisplay();
            }
            catch (Exception ex)
            {
                state.LastTestResult = $"Test delivery failed: {ex.Message}";
                // Only the delivery status is set to Failed; if SendAsStatus is still Verified,
                // UpdateDeliveryDisplay re-enables Test so the user can retry.
                state.DeliveryStatus = "Failed";
                UpdateDeliveryDisplay();
            }
        };
        notificationsEnabledCheckBox.Click += (_, _) =>
        {
            // An indeterminate checkbox (null IsChecked) counts as disabled, and the customization
            // panel is hidden to match.
            state.EmailNotificationsEnabled = notificationsEnabledCheckBox.IsChecked == true;
            customizationPanel.IsVisible = state.EmailNotificationsEnabled;
        };
    }
}

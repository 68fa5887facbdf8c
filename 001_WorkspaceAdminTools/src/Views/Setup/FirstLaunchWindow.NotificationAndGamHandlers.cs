/*
 * Runs the GAM connection test, saves and verifies the notification Send-As sender, and handles
 * the notification-routing controls of the first-launch setup window. Each handler writes into the
 * shared `state` object or the GAM status fields. It then calls UpdateSetupState or
 * UpdateDeliveryState so the controls reflect those values. While DemoIsolationGate.IsActive is
 * set, the GAM and Send-As handlers take a simulated branch that changes only demo settings and
 * local state, and never calls GAM or the cloud API. Send-As has a fixed order: saving or editing
 * an address sets PendingVerification, which enables Verify, and only a Verified status enables
 * the delivery test.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.GamService;
using WorkspaceAdminTools.Views.Notifications;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Tests the GAM organizations one at a time and stops at the first that is not Connected,
    /// reporting that organization's display name and message. In demo mode it marks the executable
    /// as validated under a placeholder path without running anything.
    /// </summary>
    private async void OnTestGamConnectionClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            _detectedGamExecutablePath = "/demo/gam";
            _gamExecutableValidated = true;
            _gamDetectionStatus = "GAM connection test passed (simulated).";
            UpdateSetupState();
            await Task.CompletedTask;
            return;
        }
        testButton.IsEnabled = false;
        _gamDetectionStatus = "Testing GAM organizations...";
        UpdateSetupState();

        try
        {
            // Completes before any connector is created or tested.
            await ApplyLocalGamPathAsync(gamOrganizations);
            var manager = new WorkspaceAdminTools.Services.Connectors.ConnectorManager();

            foreach (var organization in gamOrganizations)
            {
                var result = await manager.CreateConnector(organization).TestConnectionAsync();
                // Any state other than Connected counts as a failure. The early return still
                // passes through finally, so UpdateSetupState runs twice on this path.
                if (result.State != WorkspaceAdminTools.Core.Models.ConnectionState.Connected)
                {
                    _gamDetectionStatus = $"GAM test failed for {organization.DisplayName}: {result.Message}";
                    UpdateSetupState();
                    return;
                }
            }

            _gamDetectionStatus = "GAM connection test passed for all GAM organizations.";
        }
        catch (Exception ex)
        {
            // Catches failures from applying the path, from creating a connector or from any test,
            // and replaces the status with the exception message.
            _gamDetectionStatus = $"GAM test failed: {ex.Message}";
        }
        finally
        {
            UpdateSetupState();
        }
    }

    /// <summary>
    /// Disables the button for the whole save; finally re-enables it whatever the outcome.
    /// </summary>
    private async void OnSaveSendAsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        saveSendAsButton.IsEnabled = false;
        var sendingUser = sendingUserBox.Text?.Trim() ?? string.Empty;
        var sendAsAddress = sendAsBox.Text?.Trim() ?? string.Empty;
        try
        {
            // The only check is that the text is non-blank and contains '@'. Anything else typed
            // here is accepted as it stands.
            if (string.IsNullOrWhiteSpace(sendingUser) || !sendingUser.Contains('@')) throw new InvalidOperationException("Enter a valid Gmail sending account.");
            // The Send-As address is always replaced by the sending user, and the box is rewritten
            // to match. Whatever was typed into the Send-As box is discarded before saving.
            sendAsAddress = sendingUser;
            sendAsBox.Text = sendingUser;
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                // The write check runs before any demo setting is touched, so a refusal throws
                // into the catch below. SenderVerified is reset, so a newly saved sender must be
                // verified again.
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoSettings = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.ForOrganization(organization.Domain);
                demoSettings.NotificationSettings.SendingUser = sendingUser;
                demoSettings.NotificationSettings.SenderVerified = false;
                state.SendingUser = sendingUser;
                state.SendAsAddress = sendAsAddress;
                state.SendAsStatus = "PendingVerification";
                state.DeliveryStatus = "PendingVerification";
                state.LastTestResult = "Simulated sending configuration saved. Verify it to continue.";
                UpdateDeliveryState();
                return;
            }
            // Matches the cloud organization to the local domain by PrimaryDomain, ignoring case,
            // and takes the first match. If none matches, it throws, and the catch reports the
            // error. A new client is created for each call.
            var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
            var cloudOrganization = organizations.FirstOrDefault(item => string.Equals(item.PrimaryDomain, organization.Domain, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("The cloud organization could not be resolved.");
            var profile = await new WorkspaceAuditApiClient(_setupIdentity).UpdateNotificationSendAsAsync(cloudOrganization.OrganizationId, sendingUser, sendAsAddress);
            // Local state is taken from the profile the server returns, not from the typed values,
            // including the last test time and result.
            state.SendingUser = profile.NotificationSendingUser; state.SendAsAddress = profile.NotificationSendAsAddress; state.SendAsStatus = profile.NotificationSendAsStatus; state.DeliveryStatus = profile.NotificationDeliveryStatus; state.LastTestUtc = profile.NotificationLastTestUtc; state.LastTestResult = profile.NotificationLastTestResult;
            UpdateDeliveryState();
        }
        catch (Exception ex)
        {
            // On failure the Send-As and delivery statuses are left as they were. The message is
            // written straight to the result text in Firebrick instead of going through
            // UpdateDeliveryState.
            state.LastTestResult = $"Unable to save sending configuration: {ex.Message}"; testResultText.Text = state.LastTestResult; testResultText.Foreground = Brushes.Firebrick;
        }
        finally { saveSendAsButton.IsEnabled = true; }
    }

    /// <summary>
    /// The Verify button is re-enabled only through UpdateDeliveryState, which enables it again
    /// when the resulting status is PendingVerification or Failed.
    /// </summary>
    private async void OnVerifySendAsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        verifySendAsButton.IsEnabled = false;
        try
        {
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                // The demo path checks for a non-destructive operation, then sets ReadyForTest.
                // UpdateDeliveryState then enables the delivery test button because the status is
                // Verified.
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOperationAvailable(isDestructive: false);
                var demoSettings = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.ForOrganization(organization.Domain);
                demoSettings.NotificationSettings.SenderVerified = true;
                state.SendAsStatus = "Verified";
                state.DeliveryStatus = "ReadyForTest";
                state.LastTestResult = "Simulated Send-As verification succeeded.";
                UpdateDeliveryState();
                return;
            }
            var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
            var cloudOrganization = organizations.FirstOrDefault(item => string.Equals(item.PrimaryDomain, organization.Domain, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("The cloud organization could not be resolved.");
            var profile = await new WorkspaceAuditApiClient(_setupIdentity).VerifyNotificationSendAsAsync(cloudOrganization.OrganizationId);
            state.SendAsStatus = profile.NotificationSendAsStatus; state.DeliveryStatus = profile.NotificationDeliveryStatus; state.LastTestResult = profile.NotificationLastTestResult; state.LastTestUtc = profile.NotificationLastTestUtc; UpdateDeliveryState();
        }
        catch (Exception ex)
        {
            // Any exception sets both statuses to Failed. UpdateDeliveryState then re-enables
            // Verify, so the user can retry without saving again.
            state.LastTestResult = $"Send-As verification failed. {ex.Message} If Domain-Wide Delegation was just authorized, Google may still be propagating the change. Wait a short time and retry Verify Send-As without changing the configuration."; state.SendAsStatus = "Failed"; state.DeliveryStatus = "Failed"; UpdateDeliveryState();
        }
    }

    /// <summary>
    /// Button states come from SendAsStatus, compared without regard to case: Verify for
    /// PendingVerification or Failed, the delivery test only for Verified. The status colour is one
    /// fixed brush for Configured, Firebrick for Failed and another fixed brush for every other
    /// value.
    /// </summary>
    private void UpdateDeliveryState()
    {
        deliveryStatusText.Text = $"Send-As: {state.SendAsStatus} · " + $"Delivery: {state.DeliveryStatus}";
        verifySendAsButton.IsEnabled = string.Equals(state.SendAsStatus, "PendingVerification", StringComparison.OrdinalIgnoreCase) || string.Equals(state.SendAsStatus, "Failed", StringComparison.OrdinalIgnoreCase);
        testDeliveryButton.IsEnabled = string.Equals(state.SendAsStatus, "Verified", StringComparison.OrdinalIgnoreCase);
        // When a test time exists, it is converted to local time and shown in the short general
        // format after the result text.
        if (state.LastTestUtc.HasValue) testResultText.Text = $"{state.LastTestResult} " + $"Last successful test: {state.LastTestUtc.Value.ToLocalTime():g}";
        else testResultText.Text = state.LastTestResult;
        deliveryStatusText.Foreground = string.Equals(state.DeliveryStatus,"Configured",StringComparison.OrdinalIgnoreCase) ? Brush.Parse("#166534") : string.Equals(state.DeliveryStatus,"Failed",StringComparison.OrdinalIgnoreCase) ? Brushes.Firebrick : Brush.Parse("#667085");
    }

    /// <summary>
    /// Any edit to the sending user voids the earlier verification and test. Clearing LastTestUtc
    /// also removes the time suffix from the result text.
    /// </summary>
    private void OnSendingUserChanged(object? sender, TextChangedEventArgs e)
    {
        state.SendingUser = sendingUserBox.Text?.Trim() ?? string.Empty;
        state.SendAsStatus = "PendingVerification";
        state.DeliveryStatus = "PendingVerification";
        state.LastTestUtc = null;
        state.LastTestResult = "";
        UpdateDeliveryState();
    }

    /// <summary>
    /// Same reset as for the sending user, triggered by edits to the Send-As box.
    /// </summary>
    private void OnSendAsChanged(object? sender, TextChangedEventArgs e)
    {
        state.SendAsAddress = sendAsBox.Text?.Trim() ?? string.Empty;
        state.SendAsStatus = "PendingVerification";
        state.DeliveryStatus = "PendingVerification";
        state.LastTestUtc = null;
        state.LastTestResult = "";
        UpdateDeliveryState();
    }

    /// <summary>
    /// Sets UseAlias to false and locks the group picker and loader. Both routing choices clear
    /// Verified and re-arm the provision button.
    /// </summary>
    private void OnUseAliasClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        state.UseAlias = false;
        existingGroups.IsEnabled = false;
        loadGroupsButton.IsEnabled = false;
        state.Verified = false; provisionButton.IsEnabled = true; provisionButton.Content = "Create / verify";
    }

    /// <summary>
    /// Sets UseAlias to true and unlocks choosing and loading an existing group.
    /// </summary>
    private void OnUseUnmappedGroupsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        state.UseAlias = true;
        existingGroups.IsEnabled = true;
        loadGroupsButton.IsEnabled = true;
        state.Verified = false; provisionButton.IsEnabled = true; provisionButton.Content = "Create / verify";
    }

    // Editing the address after a verified provision must re-enable verification:
    // the previous address's verification does not apply to the new one.
    private void OnNotificationAddressChanged(object? sender, TextChangedEventArgs e)
    {
        state.NotificationAddress = notificationAddressBox.Text?.Trim() ?? string.Empty;
        state.Verified = false; provisionButton.IsEnabled = true; provisionButton.Content = "Create / verify";
    }

    /// <summary>
    /// Records only the security address. Unlike the notification address, it leaves verification
    /// and the provision button alone.
    /// </summary>
    private void OnSecurityNotificationAddressChanged(object? sender, TextChangedEventArgs e)
    {
        state.SecurityNotificationEmail = securityEmailBox.Text?.Trim() ?? string.Empty;
    }

    private void OnEmailNotificationsChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // IsChecked is nullable, so a null or indeterminate check box counts as disabled and hides
        // the customization panel.
        state.EmailNotificationsEnabled = notificationsEnabledCheckBox.IsChecked == true;
        customizationPanel.IsVisible = state.EmailNotificationsEnabled;
    }

    private void OnExistingGroupChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The selected item's ToString becomes the backing group, and no selection gives an empty
        // string. Changing the group requires provisioning to be run again.
        state.BackingGroup = existingGroups.SelectedItem?.ToString() ?? string.Empty;
        state.Verified = false; provisionButton.IsEnabled = true; provisionButton.Content = "Create / verify";
    }

    private void OnOpenGoogleAdminClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Writes only this fixed text. It opens no browser and does not check whether demo mode is
        // active.
        authorizationStatus.Text = "Demo Mode — Google Admin authorization was simulated. No browser was opened and no Google settings changed. " +
            "In production, a Super Admin would authorize the displayed client ID and scopes, then return here to verify Send-As.";
    }
}

/*
 * Wires three buttons of the first-launch window: loading Google Groups, provisioning a
 * notification address, and sending a test delivery. Each handler first checks
 * DemoIsolationGate.IsActive. In Demo Mode it reads or changes the simulated organization from
 * DemoModeRuntime and returns early; otherwise it calls GroupAdminService for Workspace changes
 * and WorkspaceAuditApiClient for the cloud record. All three share the window's `organization`,
 * `state` and `status` fields, and provisioning reads state.UseAlias and state.BackingGroup to
 * pick between adding an alias and creating a new group.
 */
using System;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Auth;
using WorkspaceAdminTools.Services.Versioning;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using System.Linq;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// The button is disabled for the whole load, and every exception is caught inside this async
    /// void handler, so failures show in the status line instead of escaping to the UI loop.
    /// </summary>
    private async void LoadGroupsButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        loadGroupsButton.IsEnabled = false;
        status.Text = "Loading Google Groups...";
        try
        {
            // The simulated path runs the availability check, then lists the demo organization's
            // group emails in sorted order, with no service call.
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOperationAvailable(false);
                var demoGroups = DemoModeRuntime.ForOrganization(organization.Domain)
                    .Groups.Select(item => item.Email).OrderBy(item => item).ToArray();
                existingGroups.ItemsSource = demoGroups;
                status.Text = $"Loaded {demoGroups.Length:N0} simulated group(s).";
                return;
            }

            var groupService = new GroupAdminService();
            var groups = await groupService.ListGroupsAsync(organization);
            // Item2 carries the command outcome and Item1 the groups; on failure the list is left
            // as it was and the service's error text is shown.
            if (!groups.Item2.Success)
            {
                status.Text = $"Unable to load groups: {groups.Item2.StandardError}";
                return;
            }

            existingGroups.ItemsSource = groups.Item1.Select(item => item.Email).OrderBy(item => item).ToArray();
            status.Text = $"Loaded {groups.Item1.Count:N0} group(s).";
        }
        catch (Exception exception)
        {
            status.Text = $"Unable to load groups: {exception.Message}";
        }
        finally
        {
            // Afterwards the button is enabled only when alias mode is on, so it stays disabled in
            // new-group mode even after a successful load.
            loadGroupsButton.IsEnabled = state.UseAlias;
        }
    }

    private async void ProvisionNotificationButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Null text becomes an empty string, and surrounding spaces are removed before the address
        // is checked and stored.
        var notificationAddress = notificationAddressBox.Text?.Trim() ?? string.Empty;
        var securityEmail = securityEmailBox.Text?.Trim() ?? string.Empty;
        // Validation only requires some text containing '@', and a blank security email is
        // allowed.
        if (string.IsNullOrWhiteSpace(notificationAddress) || !notificationAddress.Contains('@'))
        {
            status.Foreground = Brushes.Firebrick;
            status.Text = "Enter a valid notification address.";
            return;
        }
        // Alias mode cannot proceed without a chosen backing group, because that group receives
        // the alias.
        if (state.UseAlias && string.IsNullOrWhiteSpace(state.BackingGroup))
        {
            status.Foreground = Brushes.Firebrick;
            status.Text = "Select the existing Google Group that will receive the alias.";
            return;
        }

        // The button is re-enabled only on failure paths; on success it stays disabled and reads
        // "Verified".
        provisionButton.IsEnabled = false;
        status.Foreground = Brush.Parse("#475467");
        status.Text = "Provisioning notification address...";

        try
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demo = DemoModeRuntime.ForOrganization(organization.Domain);
                demo.NotificationSettings.Address = notificationAddress;
                // The security email is added only when it is not blank and not already a
                // recipient, compared ignoring case, so repeated clicks add no duplicates.
                if (!string.IsNullOrWhiteSpace(securityEmail) &&
                    !demo.NotificationSettings.Recipients.Contains(securityEmail, StringComparer.OrdinalIgnoreCase))
                    demo.NotificationSettings.Recipients.Add(securityEmail);
                state.NotificationAddress = notificationAddress;
                state.SecurityNotificationEmail = securityEmail;
                state.Verified = true;
                state.StatusText = "Notification address verified in Demo Mode. No Google Group or cloud record was changed.";
                status.Foreground = Brush.Parse("#166534");
                status.Text = state.StatusText;
                provisionButton.Content = "Verified";
                return;
            }

            var adminService = new GroupAdminService();
            // Alias mode adds the address as an alias of the backing group and allows moving an
            // alias that already exists elsewhere; otherwise a new group is created under that
            // address.
            var operation = state.UseAlias
                ? await adminService.ChangeAliasAsync(organization, state.BackingGroup, notificationAddress, allowTransfer: true)
                : await adminService.CreateGroupAsync(organization, notificationAddress,
                    "Workspace Admin Tools Notifications", "Organization notification address for Workspace Admin Tools.");
            // The operation's own result is not taken as proof: the aliases or groups are listed
            // again, and the address must appear there, matched ignoring case.
            bool provisioned;
            if (state.UseAlias)
            {
                var aliases = await adminService.ListAliasesAsync(organization, state.BackingGroup);
                provisioned = aliases.Item2.Success && aliases.Item1.Any(item =>
                    string.Equals(item.Alias, notificationAddress, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                var groups = await adminService.ListGroupsAsync(organization);
                provisioned = groups.Item2.Success && groups.Item1.Any(item =>
                    string.Equals(item.Email, notificationAddress, StringComparison.OrdinalIgnoreCase));
            }
            if (!provisioned)
            {
                status.Foreground = Brushes.Firebrick;
                // When verification fails, the operation's Success flag only picks the message: an
                // unverified success, or the service's error text.
                status.Text = operation.Success
                    ? "The operation completed, but the notification address could not be verified."
                    : $"Provisioning failed: {operation.StandardError}";
                provisionButton.IsEnabled = true;
                return;
            }

            // The cloud organization is found by matching its PrimaryDomain to the local domain,
            // ignoring case; if none matches, the throw is handled by the catch below.
            var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
            var cloudOrganization = organizations.FirstOrDefault(item =>
                    string.Equals(item.PrimaryDomain, organization.Domain, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The cloud organization could not be resolved.");
            // The cloud record stores the delivery mode ("GroupAlias" or "Group"). The target is
            // the backing group in alias mode and the address itself otherwise, and the status is
            // marked "Verified".
            await new WorkspaceAuditApiClient(_setupIdentity).UpdateNotificationConfigurationAsync(
                cloudOrganization.OrganizationId,
                notificationAddress,
                state.UseAlias ? "GroupAlias" : "Group",
                state.UseAlias ? state.BackingGroup : notificationAddress,
                securityEmail,
                "Verified");
            // State is updated only after both the Workspace check and the cloud update succeed.
            state.NotificationAddress = notificationAddress;
            state.SecurityNotificationEmail = securityEmail;
            state.Verified = true;
            state.StatusText = "Notification address verified. Cloud email delivery is not configured yet.";
            status.Foreground = Brush.Parse("#166534");
            status.Text = state.StatusText;
            provisionButton.Content = "Verified";
        }
        catch (Exception exception)
        {
            // Any exception lets the user retry. A failure in the cloud calls leaves the Workspace
            // change in place while state stays unverified.
            status.Foreground = Brushes.Firebrick;
            status.Text = $"Unable to configure notifications: {exception.Message}";
            provisionButton.IsEnabled = true;
        }
    }

    private async void SendTestButton_Click(object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        testDeliveryButton.IsEnabled = false;
        var recipient = testRecipientBox.Text?.Trim() ?? string.Empty;
        try
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOperationAvailable(true);
                // Only the simulated path checks the recipient; the cloud path passes it on as
                // entered.
                if (string.IsNullOrWhiteSpace(recipient) || !recipient.Contains('@'))
                    throw new InvalidOperationException("Enter a valid test recipient.");
                var demoOrganization = DemoModeRuntime.ForOrganization(organization.Domain);
                // Inserting at index 0 keeps the newest preview first in the demo outbox. The
                // sender falls back to the demo settings' sending user when state has none.
                demoOrganization.NotificationSettings.Outbox.Insert(0,
                    new DemoEmailPreview(DateTimeOffset.Now,
                        string.IsNullOrWhiteSpace(state.SendingUser)
                            ? demoOrganization.NotificationSettings.SendingUser
                            : state.SendingUser, recipient,
                        organization.DisplayName + " notification test",
                        "This is a simulated Workspace Admin Tools notification delivery test.",
                        "Simulated — not sent"));
                state.SendAsStatus = "Verified";
                state.DeliveryStatus = "Configured";
                state.LastTestUtc = DateTime.Now;
                state.LastTestResult = "Simulated delivery succeeded and was added to the Demo outbox. No email was sent.";
                RenderStatus();
                return;
            }
            var organizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
            var cloudOrganization = organizations.FirstOrDefault(item =>
                    string.Equals(item.PrimaryDomain, organization.Domain, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The cloud organization could not be resolved.");
            var result = await new WorkspaceAuditApiClient(_setupIdentity).TestNotificationDeliveryAsync(
                cloudOrganization.OrganizationId, recipient);
            // All four delivery fields are copied from the server's reply before the display is
            // refreshed.
            state.SendAsStatus = result.NotificationSendAsStatus;
            state.DeliveryStatus = result.NotificationDeliveryStatus;
            state.LastTestResult = result.NotificationLastTestResult;
            state.LastTestUtc = result.NotificationLastTestUtc;
            RenderStatus();
        }
        catch (Exception exception)
        {
            // A failure sets only the result text and a "Failed" delivery status; SendAsStatus and
            // LastTestUtc keep their previous values.
            state.LastTestResult = $"Test delivery failed: {exception.Message}";
            state.DeliveryStatus = "Failed";
            RenderStatus();
        }
    }
}

/*
 * Confirms pairing the selected organization with the external core service: it resolves the
 * organization's cloud id, sends the typed pairing code, and swaps the panels to show the
 * connection status. Any failure goes to the view model's status text instead of being thrown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class SettingsView : UserControl
    {
        private async void ConfirmCorePairingButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // With no pairing preview there is nothing to confirm, so the click is ignored without
            // any status message.
            if (_corePairingPreview == null)
            {
                return;
            }

            try
            {
                OrganizationProfile selectedOrganization = RequireActiveIdentityMapOrganization();
                // A local-only organization throws here, and the catch shows this message.
                string organizationId = OrganizationContextService.Instance.ResolveCloudOrganizationId(selectedOrganization)
                    ?? throw new InvalidOperationException("Select a cloud-backed WAT organization.");
                CloudCoreConnectionStatus status = await OrganizationContextService.Instance
                    .CreateAuthorizedCloudClient()
                    .ConfirmCorePairingAsync(organizationId, CorePairingCodeTextBox.Text ?? "");
                CorePairingConfirmationPanel.IsVisible = false;
                CorePairingEntryPanel.IsVisible = false;
                CoreConnectionStatusPanel.IsVisible = true;
                // When ExpiresAt is null, the date part of the message is left blank.
                CoreConnectionStatusText.Text = $"{selectedOrganization.DisplayName} is connected to the external service until {status.ExpiresAt?.LocalDateTime:g}. Other WAT organizations are not connected.";
                ExtendCoreConnectionButton.IsVisible = false;
            }
            catch (Exception ex)
            {
                // Because the handler is async void, errors must be handled here; they are dropped
                // if the DataContext is not a SettingsViewModel.
                if (DataContext is SettingsViewModel viewModel)
                {
                    viewModel.StatusText = ex.Message;
                }
            }
        }
    }
}

/*
 * Drives the Core connection part of the organizations page. It checks whether the selected
 * organization is connected to the cloud Core service and shows the matching status, pairing and
 * extend controls. It lets the user extend that connection and opens a dialog explaining the
 * Google Workspace authorization that notifications need. Both Core paths first map the WAT
 * organization to a cloud organization id through the shared OrganizationContextService singleton,
 * then create an authorized cloud client. Click-handler failures go to DialogService or the
 * dialog's status text. Refresh failures are written into the status panel, not thrown.
 */
using System;
using System.Diagnostics;
using WorkspaceAdminTools.Services.Cloud;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// This is an async void event handler, so every failure must be caught here; any exception
    /// that escaped would surface on the UI thread instead of in a dialog.
    /// </summary>
    private async void ExtendCoreConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // This runs inside the try, so any exception from resolving the selected owner
            // organization also ends up as the dialog message.
            var organization = RequireSelectedOwnerOrganization();
            // A null cloud id means the organization has no cloud counterpart; the throw turns
            // that into a readable dialog message instead of a call with a null id.
            var cloudOrganizationId = OrganizationContextService.Instance.ResolveCloudOrganizationId(organization)
                ?? throw new InvalidOperationException("Select a cloud-backed WAT organization.");
            var core = OrganizationContextService.Instance.CreateAuthorizedCloudClient();
            var status = await core.ExtendCoreConnectionAsync(cloudOrganizationId);
            // ExpiresAt is nullable; when it is null the date part of the interpolated text is
            // simply empty.
            CoreConnectionStatusText.Text =
                $"Core connection extended through {status.ExpiresAt?.LocalDateTime:g}. Only {organization.DisplayName} is connected.";
            // The button is hidden after a successful extension; the next
            // RefreshCloudIntegrationPanelAsync run decides its visibility again from
            // ExtensionAvailable.
            ExtendCoreConnectionButton.IsVisible = false;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("External connection", ex.Message);
        }
    }

    private async void NotificationAuthorization_OnClick(object? sender, RoutedEventArgs e)
    {
        // Returns silently unless the view is hosted in a Window, bound to an
        // OrganizationsViewModel and has a notification editor organization; ShowDialog below
        // needs that window as its owner.
        if (TopLevel.GetTopLevel(this) is not Window parent || DataContext is not OrganizationsViewModel viewModel ||
            viewModel.NotificationEditorOrganization is not OrganizationProfile organization)
        {
            return;
        }

        // Kept in a variable and placed in the layout later, so the open-button handler can
        // rewrite its text after trying to launch the browser.
        var status = new TextBlock
        {
            Text = "After authorization, return to Workspace Admin Tools and use Verify Send-As. WAT verifies authorization through the live Gmail API rather than trusting a manual confirmation.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#667085")
        };

        var openButton = new Button { Content = "Open Google Admin Authorization", Padding = new Avalonia.Thickness(16, 9) };
        var closeButton = new Button { Content = "Close", Padding = new Avalonia.Thickness(16, 9) };
        var dialog = new Window
        {
            Title = "Google Workspace authorization",
            Width = 700,
            Height = 610,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // The handler captures organization and viewModel, so NotificationSendingUser is read when
        // the button is clicked, not when the dialog was built.
        openButton.Click += (_, _) =>
        {
            try
            {
                var uri = NotificationAuthorizationInfo.BuildGoogleAdminAuthorizationUri(
                    organization.Domain,
                    viewModel.NotificationSendingUser);
                // UseShellExecute is needed so the operating system opens the URI with its default
                // handler; without it Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
                status.Text = "Google Admin opened. A Workspace Super Admin must review and authorize the Workspace Admin Tools notification client. If authorization was just added or changed, Google may take time to propagate it. Return here afterward and retry Verify Send-As.";
            }
            catch (Exception ex)
            {
                // Launch failures are reported inside the dialog's own status line rather than
                // through a separate message box.
                status.Text = $"Unable to open Google Admin authorization: {ex.Message}";
            }
        };
        closeButton.Click += (_, _) => dialog.Close();

        // The scroll viewer lets the full content remain reachable inside the fixed-size,
        // non-resizable window.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(26),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "Authorize Workspace Admin Tools Notifications", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = "A Google Workspace Super Admin must authorize the Workspace Admin Tools notification service before Send-As verification and notification delivery can succeed.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brush.Parse("#475467")
                    },
                    new Border
                    {
                        Background = Brush.Parse("#F8FAFC"),
                        BorderBrush = Brush.Parse("#DDE2E8"),
                        BorderThickness = new Avalonia.Thickness(1),
                        CornerRadius = new Avalonia.CornerRadius(8),
                        Padding = new Avalonia.Thickness(14),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock { Text = "What WAT is authorized to do", FontWeight = FontWeight.SemiBold },
                                new TextBlock
                                {
                                    Text = "• Inspect the configured Gmail Send-As identity\n• Create/manage the configured Send-As identity\n• Send Workspace Admin Tools notification messages",
                                    TextWrapping = TextWrapping.Wrap,
                                    Foreground = Brush.Parse("#475467")
                                },
                                new TextBlock
                                {
                                    Text = "These permissions do not grant Gmail message reading, mailbox search, Drive access, Calendar access, or general Google Workspace administration.",
                                    TextWrapping = TextWrapping.Wrap,
                                    Foreground = Brush.Parse("#667085")
                                }
                            }
                        }
                    },
                    new TextBlock { Text = "Client ID", FontWeight = FontWeight.SemiBold },
                    new TextBox { Text = "YOUR_SERVICE_ACCOUNT_CLIENT_ID", IsReadOnly = true },
                    new TextBlock { Text = "Required OAuth scopes", FontWeight = FontWeight.SemiBold },
                    new TextBox { Text = NotificationAuthorizationInfo.Scopes, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 },
                    new TextBlock
                    {
                        Text = "In Google Admin, the authorization is managed under Security → Access and data control → API controls → Domain-Wide Delegation. The button below opens Google Admin with the WAT client ID and scopes pre-populated where supported.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brush.Parse("#667085")
                    },
                    status,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { closeButton, openButton }
                    }
                }
            }
        };

        dialog.Content = scroller;
        // Awaiting the modal dialog keeps this handler pending until the user closes the window.
        await dialog.ShowDialog(parent);
    }

    /// <summary>
    /// Rebuilds the Core section's visibility and text from the server's current connection status
    /// each time it is called.
    /// </summary>
    private async Task RefreshCloudIntegrationPanelAsync()
    {
        // The pairing confirmation panel is hidden at the start of every refresh, whatever the
        // outcome below.
        CorePairingConfirmationPanel.IsVisible = false;
        // Users who cannot access owner sections, or who have no selected organization, get the
        // whole Core card hidden.
        if (DataContext is not OrganizationsViewModel viewModel || !viewModel.CanAccessOwnerOrganizationSections || viewModel.SelectedOrganization is not OrganizationProfile organization)
        {
            CorePairingOwnerCard.IsVisible = false;
            return;
        }

        CorePairingOwnerCard.IsVisible = true;
        try
        {
            var cloudOrganizationId = OrganizationContextService.Instance.ResolveCloudOrganizationId(organization)
                ?? throw new InvalidOperationException("This organization is not available in the WAT cloud service.");
            var core = OrganizationContextService.Instance.CreateAuthorizedCloudClient();
            var status = await core.GetCoreConnectionStatusAsync(cloudOrganizationId);
            // Exactly one of the status panel and the pairing entry panel is visible; the extend
            // button also requires the server to report an extension as available.
            CoreConnectionStatusPanel.IsVisible = status.Connected;
            CorePairingEntryPanel.IsVisible = !status.Connected;
            ExtendCoreConnectionButton.IsVisible = status.Connected && status.ExtensionAvailable;

            if (!status.Connected)
            {
                // In the disconnected state the health values are reset to placeholders and the
                // queue card is hidden, so stale numbers from an earlier connection are not shown.
                CoreIntegrationConnectionValue.Text = "Disconnected";
                CoreIntegrationExecutorValue.Text = "Unavailable";
                CoreIntegrationPendingValue.Text = "0";
                CoreIntegrationHealthMessage.Text = "Connect this WAT organization to Core to receive managed requests.";
                CoreIntegrationQueueCard.IsVisible = false;
                return;
            }

            // This text is set before publication because the published count is appended to it
            // with +=.
            CoreConnectionStatusText.Text = $"{organization.DisplayName} in WAT is connected to Core through {status.ExpiresAt?.LocalDateTime:g}. Other WAT organizations are not connected.";
            await RefreshCoreIntegrationHealthAsync(core, cloudOrganizationId, status);
            try
            {
                var published = await core.PublishReadableAccountGovernanceAsync(cloudOrganizationId);
                // A zero count leaves the text unchanged; for example, 1234 appends " 1,234
                // governed identities…", since N0 groups digits using the current culture.
                if (published > 0)
                {
                    CoreConnectionStatusText.Text += $" {published:N0} governed identities are published with readable details.";
                }
            }
            catch
            {
                // Publication is optional; failures are ignored.
            }
        }
        catch (Exception ex)
        {
            // If the status cannot be read, the status panel shows the error while pairing and
            // extend are hidden, so no action is offered on an unknown connection state.
            CoreConnectionStatusPanel.IsVisible = true;
            CorePairingEntryPanel.IsVisible = false;
            ExtendCoreConnectionButton.IsVisible = false;
            CoreConnectionStatusText.Text = $"WAT could not verify the current Core connection: {ex.Message}";
        }
    }

}

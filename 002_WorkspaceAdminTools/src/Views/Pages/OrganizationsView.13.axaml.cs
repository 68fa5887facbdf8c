using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Builds and shows a modal test dialog on demand; the awaited result is not used, since the
    /// outcome is reported through the view model's status properties.
    /// </summary>
    private async void TestNotificationDelivery_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the control is hosted in a Window and bound to an
        // OrganizationsViewModel, because ShowDialog needs an owner window.
        if (TopLevel.GetTopLevel(this) is not Window window || DataContext is not OrganizationsViewModel viewModel) return;
        // Prefills the last test recipient, falling back to the security recipient when that is
        // blank or whitespace.
        var recipient = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(viewModel.NotificationTestRecipient) ? viewModel.NotificationSecurityRecipient : viewModel.NotificationTestRecipient,
            PlaceholderText = "test-recipient@company.com"
        };
        var status = new TextBlock
        {
            Text = "This sends one real Gmail test message. It is available only after Send-As verification succeeds.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#667085")
        };
        var send = new Button { Content = "Send test", Padding = new Avalonia.Thickness(16, 9) };
        var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(16, 9) };
        var dialog = new Window
        {
            Title = "Test notification delivery",
            Width = 540,
            Height = 310,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Test notification delivery", FontSize = 20, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = "Test recipient", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    recipient,
                    status,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, send }
                    }
                }
            }
        };

        cancel.Click += (_, _) => dialog.Close(false);
        send.Click += async (_, _) =>
        {
            // A null Text is stored as an empty string, so the view model never receives null.
            viewModel.NotificationTestRecipient = recipient.Text?.Trim() ?? "";
            await viewModel.TestNotificationDeliveryFromEditorAsync();
            // The dialog stays open on any other delivery status so the message can be read and
            // the send retried.
            status.Text = viewModel.NotificationManagementStatus;
            // The status comparison ignores case.
            if (string.Equals(viewModel.NotificationDeliveryStatus, "Configured", StringComparison.OrdinalIgnoreCase))
                dialog.Close(true);
        };
        await dialog.ShowDialog<bool>(window);
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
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
            Watermark = "test-recipient@company.com"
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

    /// <summary>
    /// Test and repair share one dialog. The flag changes only the title, the explanation text and
    /// the send button's label; both paths call the same delivery method.
    /// </summary>
    private async void OnTestNotificationForSelection(object? sender, RoutedEventArgs e) => await ShowNotificationDeliveryDialogAsync(false);
    private async void OnRepairNotificationForSelection(object? sender, RoutedEventArgs e) => await ShowNotificationDeliveryDialogAsync(true);
    private async Task ShowNotificationDeliveryDialogAsync(bool repair)
    {
        if (DataContext is not OrganizationsViewModel viewModel) return;
        var dialog = new Window { Title = repair ? "Set up email notifications" : "Test email notification", Width = 560, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = repair ? "Set up email notifications" : "Test email notification", FontSize = 22, FontWeight = FontWeight.Bold });
        var recipient = new TextBox { Text = viewModel.NotificationTestRecipient, Watermark = "tech@example.net" };
        var status = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = repair ? "Choose a specific technician mailbox. WAT will add one lookup group to the existing delivery client, notify the configured Alert Recipients once, and require that same signed-in mailbox to click the delivery link." : "WAT will email the specific signed-in mailbox once using this computer's authorized WAT application. The message provides a link that mailbox must open to complete automatic delivery setup; nothing is sent automatically until that is completed.", Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        body.Children.Add(recipient);
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14,10), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var send = new Button { Content = repair ? "Send setup request" : "Send test", Padding = new Thickness(18,10), Background = Brushes.Black, Foreground = Brushes.White, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        cancel.Click += (_,_)=>dialog.Close(false);
        // The recipient is trimmed and stored in the view model before the call that reads it. The
        // dialog closes only when the delivery status becomes "Configured", compared
        // case-insensitively; any other outcome leaves it open with the management status shown.
        send.Click += async (_,_)=>{ viewModel.NotificationTestRecipient = recipient.Text?.Trim() ?? ""; await viewModel.TestNotificationDeliveryFromEditorAsync(); status.Text = viewModel.NotificationManagementStatus; if (string.Equals(viewModel.NotificationDeliveryStatus, "Configured", StringComparison.OrdinalIgnoreCase)) dialog.Close(true); };
        // If the top level is not a Window, FindWindow is used, and it throws
        // InvalidOperationException.
        root.Children.Add(body); Grid.SetRow(body,1); root.Children.Add(new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=10,Children={cancel,send}}); Grid.SetRow(root.Children[^1],2); dialog.Content = root; if (TopLevel.GetTopLevel(this) is Window owner) await dialog.ShowDialog(owner); else await dialog.ShowDialog(FindWindow());
    }
    /// <summary>
    /// Returns the Window that hosts this control. Throws InvalidOperationException when the
    /// control's top level is not a Window, for example before it is attached.
    /// </summary>
    private Window FindWindow() => (TopLevel.GetTopLevel(this) as Window) ?? throw new InvalidOperationException("No Avalonia window is available.");
}

/*
 * Builds and shows two code-only modal dialogs for the organizations page: one edits the
 * notification recipient list, the other edits the sending Gmail account and Send-As address. Each
 * handler first resolves the owning window and the OrganizationsViewModel from DataContext. Edits
 * stay in the dialog's controls until Save, which passes them to a view model save method. Cancel
 * closes the dialog without calling any save method.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    private async void OnEditNotificationRecipientsClick(object? sender, RoutedEventArgs e)
    {
        // If the control is not hosted in a Window or the DataContext is not an
        // OrganizationsViewModel, the handler returns silently and no dialog is shown.
        if (TopLevel.GetTopLevel(this) is not Window owner || DataContext is not OrganizationsViewModel viewModel)
            return;

        // Works on a new collection seeded from the view model's list, so adds and removes stay
        // local to the dialog until Save passes them on.
        var recipients = new ObservableCollection<string>(viewModel.NotificationRecipients);
        var list = new ListBox { ItemsSource = recipients, MinHeight = 130 };
        var address = new TextBox { Watermark = "recipient@company.com" };
        var status = new TextBlock
        {
            Text = "All configured recipients receive Workspace Admin Tools security and recovery notifications.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#667085")
        };
        var add = new Button { Content = "Add recipient", Padding = new Thickness(14, 8) };
        var remove = new Button { Content = "Remove selected", Padding = new Thickness(14, 8) };
        var save = new Button { Content = "Save", Padding = new Thickness(16, 9) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 9) };
        var dialog = new Window
        {
            Title = "Edit notification recipients",
            Width = 560,
            Height = 480,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        add.Click += (_, _) =>
        {
            var value = address.Text?.Trim().ToLowerInvariant() ?? "";
            if (string.IsNullOrWhiteSpace(value) || !value.Contains('@'))
            {
                status.Text = "Enter a valid email address.";
                return;
            }
            if (!recipients.Contains(value, StringComparer.OrdinalIgnoreCase))
                recipients.Add(value);
            // The field and status are cleared after a successful add and after a skipped
            // duplicate alike.
            address.Text = "";
            status.Text = "";
        };
        remove.Click += (_, _) =>
        {
            // With nothing selected, SelectedItem is not a string and the click does nothing.
            if (list.SelectedItem is string selected)
                recipients.Remove(selected);
        };
        cancel.Click += (_, _) => dialog.Close(false);
        save.Click += async (_, _) =>
        {
            try
            {
                // The dialog closes only after the save completes. Any exception leaves it open,
                // shows the message in the status line, and keeps the edited list so Save can be
                // retried.
                await viewModel.SaveNotificationRecipientsAsync(recipients);
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Notification recipient(s)", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = "Add everyone who should receive Workspace Admin Tools security and emergency-recovery notifications.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#667085")
                },
                list,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8,
                    Children = { address, add }
                },
                remove,
                status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, save }
                }
            }
        };
        // Places the Add button in the Auto-width column. The text box keeps the default column 0,
        // so it fills the remaining width.
        Grid.SetColumn(add, 1);

        // The returned bool is not read. Any change has already been saved by the Save handler.
        await dialog.ShowDialog<bool>(owner);
    }

    private async void OnEditNotificationSendAsClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner || DataContext is not OrganizationsViewModel viewModel)
            return;

        var sendingUser = new TextBox { Text = viewModel.NotificationSendingUser, Watermark = "it@company.com" };
        // When no Send-As address is set, the box is pre-filled with the notification address,
        // which also serves as its watermark.
        var sendAs = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(viewModel.NotificationSendAsAddress)
                ? viewModel.NotificationAddress
                : viewModel.NotificationSendAsAddress,
            Watermark = viewModel.NotificationAddress
        };
        var status = new TextBlock
        {
            Text = "Changing either value invalidates the previous Send-As verification and delivery test.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#667085")
        };
        var save = new Button { Content = "Save", Padding = new Thickness(16, 9) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 9) };
        var dialog = new Window
        {
            Title = "Edit notification Send-As",
            Width = 560,
            Height = 390,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Notification Send-As", FontSize = 20, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "Sending Gmail account", FontWeight = FontWeight.SemiBold },
                sendingUser,
                new TextBlock { Text = "Send-As address", FontWeight = FontWeight.SemiBold },
                sendAs,
                status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, save }
                }
            }
        };

        cancel.Click += (_, _) => dialog.Close(false);
        save.Click += async (_, _) =>
        {
            // The trimmed values are written to the view model before saving. If the save does not
            // reach pending verification, the view model already holds the edited values even if
            // the user then cancels.
            viewModel.NotificationSendingUser = sendingUser.Text?.Trim() ?? "";
            viewModel.NotificationSendAsAddress = sendAs.Text?.Trim() ?? "";
            await viewModel.SaveNotificationSendAsFromEditorAsync();
            // The dialog closes only when the resulting Send-As status is PendingVerification
            // (case-insensitive). Any other status keeps it open.
            if (string.Equals(viewModel.NotificationSendAsStatus, "PendingVerification", StringComparison.OrdinalIgnoreCase))
            {
                dialog.Close(true);
                return;
            }
            // Shows the view model's management status so the user sees why the dialog stayed
            // open.
            status.Text = viewModel.NotificationManagementStatus;
        };

        await dialog.ShowDialog<bool>(owner);
    }
}

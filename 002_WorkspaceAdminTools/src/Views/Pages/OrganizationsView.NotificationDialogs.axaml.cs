/*
 * Builds code-only modal dialogs for the organizations page: two dialogs that send a notification
 * delivery test through the view model, and an editor for email templates. Each handler needs an
 * OrganizationsViewModel as DataContext; the click handlers also return early when the view is not
 * hosted in a Window. The delivery dialogs write the trimmed recipient into the shared
 * NotificationTestRecipient property, await TestNotificationDeliveryFromEditorAsync, show
 * NotificationManagementStatus, and close only when NotificationDeliveryStatus reads "Configured".
 * The template editor loads the list once, copies the selected template into the subject and body
 * boxes, and disables its three action buttons while each save, reset or test call is pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Prefills the recipient from NotificationTestRecipient and falls back to
    /// NotificationSecurityRecipient when that is null, empty or whitespace, e.g. "  " yields the
    /// security recipient.
    /// </summary>
    private async void TestNotificationDelivery_Click(object? sender, RoutedEventArgs e)
    {
        // Without a Window owner there is nothing to centre or block on, so the handler returns
        // silently.
        if (TopLevel.GetTopLevel(this) is not Window window || DataContext is not OrganizationsViewModel viewModel) return;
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

        // The false result is ignored by the caller; cancel only dismisses the dialog.
        cancel.Click += (_, _) => dialog.Close(false);
        send.Click += async (_, _) =>
        {
            // A null Text becomes an empty string; the trimmed value is stored on the view model,
            // so both delivery dialogs prefill it the next time they open.
            viewModel.NotificationTestRecipient = recipient.Text?.Trim() ?? "";
            await viewModel.TestNotificationDeliveryFromEditorAsync();
            // Shows whatever message the view model left, whether the test succeeded or failed.
            status.Text = viewModel.NotificationManagementStatus;
            // The dialog stays open for any other delivery status, so the user can edit the
            // recipient and send again.
            if (string.Equals(viewModel.NotificationDeliveryStatus, "Configured", StringComparison.OrdinalIgnoreCase))
                dialog.Close(true);
        };
        // Awaiting keeps this handler alive until the dialog closes; the bool result is not used.
        await dialog.ShowDialog<bool>(window);
    }

    /// <summary>
    /// Both entry points call the same dialog; the repair flag changes only the title, explanation
    /// text and send button label.
    /// </summary>
    private async void OnTestNotificationForSelection(object? sender, RoutedEventArgs e) => await ShowNotificationDeliveryDialogAsync(false);
    private async void OnRepairNotificationForSelection(object? sender, RoutedEventArgs e) => await ShowNotificationDeliveryDialogAsync(true);
    /// <summary>
    /// Takes the same send path as TestNotificationDelivery_Click, but prefills the recipient
    /// without the security-recipient fallback and leaves the window resizable.
    /// </summary>
    private async Task ShowNotificationDeliveryDialogAsync(bool repair)
    {
        if (DataContext is not OrganizationsViewModel viewModel) return;
        var dialog = new Window { Title = repair ? "Set up email notifications" : "Test email notification", Width = 560, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Three rows: the heading sizes to content, the body takes the remaining height and the
        // buttons sit at the bottom.
        var root = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = repair ? "Set up email notifications" : "Test email notification", FontSize = 22, FontWeight = FontWeight.Bold });
        var recipient = new TextBox { Text = viewModel.NotificationTestRecipient, Watermark = "tech@example.net" };
        var status = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = repair ? "Choose a specific technician mailbox. WAT will add one lookup group to the existing delivery client, notify the configured Alert Recipients once, and require that same signed-in mailbox to click the delivery link." : "WAT will email the specific signed-in mailbox once using this computer's authorized WAT application. The message provides a link that mailbox must open to complete automatic delivery setup; nothing is sent automatically until that is completed.", Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        body.Children.Add(recipient);
        body.Children.Add(status);
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14,10), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var send = new Button { Content = repair ? "Send setup request" : "Send test", Padding = new Thickness(18,10), Background = Brushes.Black, Foreground = Brushes.White, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        cancel.Click += (_,_)=>dialog.Close(false);
        send.Click += async (_,_)=>{ viewModel.NotificationTestRecipient = recipient.Text?.Trim() ?? ""; await viewModel.TestNotificationDeliveryFromEditorAsync(); status.Text = viewModel.NotificationManagementStatus; if (string.Equals(viewModel.NotificationDeliveryStatus, "Configured", StringComparison.OrdinalIgnoreCase)) dialog.Close(true); };
        // root.Children[^1] is the button panel added just before it, so the SetRow call must stay
        // right after that Add. If the top level is not a Window, FindWindow repeats the same
        // check and throws.
        root.Children.Add(body); Grid.SetRow(body,1); root.Children.Add(new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=10,Children={cancel,send}}); Grid.SetRow(root.Children[^1],2); dialog.Content = root; if (TopLevel.GetTopLevel(this) is Window owner) await dialog.ShowDialog(owner); else await dialog.ShowDialog(FindWindow());
    }
    /// <summary>
    /// Throws InvalidOperationException instead of returning null when the view has no Window top
    /// level.
    /// </summary>
    private Window FindWindow() => (TopLevel.GetTopLevel(this) as Window) ?? throw new InvalidOperationException("No Avalonia window is available.");

    /// <summary>
    /// Loads the templates before building any UI, so a load failure never opens a half-filled
    /// editor.
    /// </summary>
    private async void EditEmailTemplates_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner || DataContext is not OrganizationsViewModel viewModel)
            return;

        IReadOnlyList<WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate>? templates;
        try
        {
            // Any exception from loading is reported in a small modal window showing only its
            // message, and the handler returns.
            templates = await viewModel.GetNotificationTemplatesForEditorAsync();
        }
        catch (Exception error)
        {
            var unableWindow = new Window
            {
                Title = "Email templates",
                Width = 500,
                Height = 260,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(24),
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Unable to load email templates", FontSize = 20, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }
                    }
                }
            };
            await unableWindow.ShowDialog(owner);
            return;
        }

        // Null means the organization changed while the list loaded; the editor is not opened.
        if (templates is null)
            return;

        // Copies the loaded list into an ObservableCollection used as the combo box source.
        var items = new ObservableCollection<WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate>(templates);
        var selector = new ComboBox
        {
            ItemsSource = items,
            ItemTemplate = new FuncDataTemplate<WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate>((item, _) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                panel.Children.Add(new TextBlock { Text = item.DisplayName });
                panel.Children.Add(new TextBlock { Text = $"({item.Status})", Foreground = Brush.Parse("#667085") });
                return panel;
            }),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var templateStatus = new TextBlock { Foreground = Brush.Parse("#667085") };
        // The subject box accepts at most 200 characters; the body has no length cap here.
        var subject = new TextBox { MaxLength = 200 };
        var body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 300, VerticalContentAlignment = VerticalAlignment.Top };
        var placeholderKey = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#667085"), FontSize = 12 };
        var resultStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#667085") };
        var test = new Button { Content = "Test Template", Padding = new Thickness(16, 9) };
        var reset = new Button { Content = "Reset to WAT Default", Padding = new Thickness(16, 9) };
        var close = new Button { Content = "Close", Padding = new Thickness(16, 9) };
        var save = new Button { Content = "Save Template", Padding = new Thickness(16, 9) };
        // Copies the selected template's key, status, subject, body and placeholder names into the
        // editor and clears the last result message; it does nothing when no item is selected, so
        // the previous text stays visible.
        void LoadSelectedTemplate()
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate template)
                return;

            templateStatus.Text = $"{template.Key} · {template.Status}";
            subject.Text = template.Subject;
            body.Text = template.Body;
            // Lists only the dictionary keys, e.g. keys Name and Date give "Placeholders: Name,
            // Date".
            placeholderKey.Text = $"Placeholders: {string.Join(", ", template.Placeholders.Keys)}";
            resultStatus.Text = "";
        }
        // Changing the selection overwrites the subject and body boxes, discarding unsaved edits.
        selector.SelectionChanged += (_, _) => LoadSelectedTemplate();
        save.Click += async (_, _) =>
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate selected)
                return;

            // All three action buttons are disabled together so no second save, reset or test can
            // be started from them while this call is pending.
            save.IsEnabled = false;
            reset.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                // Null text boxes are sent as empty strings.
                await viewModel.SaveNotificationTemplateFromEditorAsync(selected.Key, subject.Text ?? "", body.Text ?? "");
                resultStatus.Text = "Template saved.";
                // Marks only the local template object; the combo box label is built from Status,
                // not IsCustomized.
                selected.IsCustomized = true;
            }
            catch (Exception error)
            {
                // Errors are shown in the dialog instead of escaping the async lambda.
                resultStatus.Text = error.Message;
            }
            finally
            {
                // The finally block re-enables the buttons whether the call succeeded or threw.
                save.IsEnabled = true;
                reset.IsEnabled = true;
                test.IsEnabled = true;
            }
        };
        reset.Click += async (_, _) =>
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate selected)
                return;

            save.IsEnabled = false;
            reset.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                await viewModel.ResetNotificationTemplateFromEditorAsync(selected.Key);
                resultStatus.Text = "Template reset to the WAT default.";
                selected.IsCustomized = false;
                // Clearing and then restoring the selection raises SelectionChanged, which runs
                // LoadSelectedTemplate again on the same object; assigning the same item alone
                // would not change the selection.
                selector.SelectedItem = null;
                selector.SelectedItem = selected;
            }
            catch (Exception error)
            {
                resultStatus.Text = error.Message;
            }
            finally
            {
                save.IsEnabled = true;
                reset.IsEnabled = true;
                test.IsEnabled = true;
            }
        };
        test.Click += async (_, _) =>
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate selected)
                return;

            save.IsEnabled = false;
            reset.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                // Sends the current, possibly unsaved, subject and body, so a draft can be tested
                // before saving.
                await viewModel.TestNotificationTemplateFromEditorAsync(selected.Key, subject.Text ?? "", body.Text ?? "");
                resultStatus.Text = "Test email sent to your email.";
            }
            catch (Exception error)
            {
                resultStatus.Text = error.Message;
            }
            finally
            {
                save.IsEnabled = true;
                reset.IsEnabled = true;
                test.IsEnabled = true;
            }
        };

        // Reset, Close and Save are grouped on the right; Test is placed in the left column of the
        // grid below.
        var actionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { reset, close, save } };
        Grid.SetColumn(actionButtons, 2);
        // The middle star column absorbs the spare width, pushing Test to the left edge and the
        // action group to the right.
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                test,
                actionButtons
            }
        };

        // Only the form scrolls; the button row lives in a separate grid row and stays visible.
        var scrollViewer = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Edit Email Templates", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    selector,
                    templateStatus,
                    new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "Subject", FontWeight = FontWeight.SemiBold }, subject } },
                    new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "Body", FontWeight = FontWeight.SemiBold }, body, placeholderKey } },
                    resultStatus
                }
            },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(buttons, 1);
        // The scrolling form takes the remaining height and the button row sizes to its content.
        var content = new Grid
        {
            Margin = new Thickness(26),
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 14,
            Children =
            {
                scrollViewer,
                buttons
            }
        };

        var dialog = new Window
        {
            Title = "Edit Email Templates",
            Width = 900,
            Height = 760,
            MinWidth = 720,
            MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        // Close passes no result; save, reset and test never close the editor.
        close.Click += (_, _) => dialog.Close();
        // Selects and loads the first template so the fields are filled when the window opens;
        // with an empty list the boxes stay blank and every action handler returns at its
        // selection check.
        if (items.Count > 0)
        {
            selector.SelectedItem = items[0];
            LoadSelectedTemplate();
        }

        // Blocks this handler until the editor is closed.
        await dialog.ShowDialog(owner);
    }
}

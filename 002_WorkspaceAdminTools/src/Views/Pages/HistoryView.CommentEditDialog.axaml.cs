/*
 * Opens a modal dialog for editing an audit comment when a button bound to that comment is
 * clicked. The handler builds the editor, status line and buttons in code, then wires Save to trim
 * and check the text, disable both buttons, and pass the edit to the page's view model. The dialog
 * closes only when the view model reports success through its status string. Otherwise that status
 * is shown and the buttons are enabled again for another try.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class HistoryView : UserControl
    {
        private async void OnCommentEditRequested(
            object? sender,
            RoutedEventArgs e)
        {
            // All four checks must pass: the clicked button carries the comment as its
            // DataContext, this view's DataContext is the view model, and the view sits in a
            // Window that can own the dialog. Otherwise the click is ignored.
            if (sender is not Button button
                || button.DataContext is not CloudAuditComment comment
                || DataContext is not HistoryViewModel viewModel
                || TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            // Starts with the current text, and MaxLength caps input at 4000 characters.
            TextBox editor = new()
            {
                Text = comment.Text,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 140,
                MaxLength = 4000
            };

            TextBlock status = new()
            {
                Foreground = Brush.Parse("#667085"),
                TextWrapping = TextWrapping.Wrap
            };

            Button save = new() { Content = "Save", Padding = new Avalonia.Thickness(14, 8) };
            Button cancel =
                new() { Content = "Cancel", Padding = new Avalonia.Thickness(14, 8) };

            Window dialog = new()
            {
                Title = "Edit Audit Comment",
                Width = 560,
                Height = 330,
                MinWidth = 480,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(22),
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Edit Comment",
                            FontSize = 20,
                            FontWeight = Avalonia.Media.FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text =
                                "Only the original commenter can edit "
                                + "this comment.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        editor,
                        status,
                        new StackPanel
                        {
                            Orientation =
                                Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment =
                                Avalonia.Layout.HorizontalAlignment.Right,
                            Spacing = 8,
                            Children = { cancel, save }
                        }
                    }
                }
            };

            save.Click += async (_, _) =>
            {
                // Null text becomes empty, and trimming means whitespace-only input such as "   "
                // counts as empty.
                string newText = editor.Text?.Trim() ?? "";

                if (newText.Length == 0)
                {
                    status.Text = "Comment text cannot be empty.";
                    return;
                }

                // Disabling both buttons during the await blocks a second save or a cancel while
                // the edit is running.
                save.IsEnabled = false;
                cancel.IsEnabled = false;

                await viewModel.EditAuditCommentAsync(comment, newText);

                // Success is found by matching this exact message, so changing the view model's
                // wording would leave the dialog open after a successful edit.
                if (viewModel.AuditCommentStatus == "Comment updated.")
                {
                    dialog.Close();
                    return;
                }

                status.Text = viewModel.AuditCommentStatus;
                save.IsEnabled = true;
                cancel.IsEnabled = true;
            };

            cancel.Click += (_, _) => dialog.Close();

            // Awaiting keeps the handler alive until Save, Cancel or the window's own close button
            // closes the dialog.
            await dialog.ShowDialog(owner);
        }
    }
}

/*
 * Code-behind for a feedback list view. It copies the selected report's id to the clipboard, and
 * it builds two modal dialogs in code: one shows or hides the grid's first seven columns, and one
 * edits a timeline comment through the view model. Each handler needs the DataContext to be a
 * LicensingFeedbackViewModel or an owning Window, and returns silently when one is missing. Dialog
 * controls are created fresh on every click, and their state reaches the grid or view model only
 * through Apply or Save.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Licensing;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingFeedbackView : UserControl
{
    public LicensingFeedbackView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns without copying when there is no view model, no selected report, or the report id is
    /// null, empty or whitespace.
    /// </summary>
    private async void CopyReportId_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LicensingFeedbackViewModel viewModel ||
            viewModel.SelectedReport is not { } report ||
            string.IsNullOrWhiteSpace(report.ReportId))
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        // If the view is not attached to a top level, or that top level exposes no clipboard,
        // nothing is copied.
        if (topLevel?.Clipboard is null)
        {
            return;
        }

        await topLevel.Clipboard.SetTextAsync(report.ReportId);
    }

    private async void Columns_Click(object? sender, RoutedEventArgs e)
    {
        // A Window owner is needed for the modal dialog, and the code reads columns 0 through 6 by
        // index, so a grid with fewer than seven columns returns here rather than throwing.
        if (TopLevel.GetTopLevel(this) is not Window owner || FeedbackGrid.Columns.Count < 7)
        {
            return;
        }

        // Each checkbox starts from its column's current visibility. Columns are matched by
        // position, so these labels stay correct only while the grid keeps this column order.
        var type = new CheckBox { Content = "Type", IsChecked = FeedbackGrid.Columns[0].IsVisible };
        var subject = new CheckBox { Content = "Subject", IsChecked = FeedbackGrid.Columns[1].IsVisible };
        var organization = new CheckBox { Content = "Organization", IsChecked = FeedbackGrid.Columns[2].IsVisible };
        var submittedBy = new CheckBox { Content = "Submitted By", IsChecked = FeedbackGrid.Columns[3].IsVisible };
        var version = new CheckBox { Content = "Version", IsChecked = FeedbackGrid.Columns[4].IsVisible };
        var status = new CheckBox { Content = "Status", IsChecked = FeedbackGrid.Columns[5].IsVisible };
        var submitted = new CheckBox { Content = "Submitted", IsChecked = FeedbackGrid.Columns[6].IsVisible };
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        var apply = new Button { Content = "Apply", MinWidth = 90 };

        var dialog = new Window
        {
            Title = "Feedback Columns",
            Width = 360,
            Height = 430,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Cancel closes without touching the grid, because the checkboxes are separate from the
        // columns until Apply copies their state back.
        cancel.Click += (_, _) => dialog.Close();
        // IsChecked is a nullable bool, so comparing it with true makes an indeterminate (null)
        // checkbox hide its column.
        apply.Click += (_, _) =>
        {
            FeedbackGrid.Columns[0].IsVisible = type.IsChecked == true;
            FeedbackGrid.Columns[1].IsVisible = subject.IsChecked == true;
            FeedbackGrid.Columns[2].IsVisible = organization.IsChecked == true;
            FeedbackGrid.Columns[3].IsVisible = submittedBy.IsChecked == true;
            FeedbackGrid.Columns[4].IsVisible = version.IsChecked == true;
            FeedbackGrid.Columns[5].IsVisible = status.IsChecked == true;
            FeedbackGrid.Columns[6].IsVisible = submitted.IsChecked == true;
            dialog.Close();
        };

        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Visible columns", FontSize = 21, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = "Turn columns on or off to fit the feedback list to your workspace.", Foreground = Avalonia.Media.Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    type,
                    subject,
                    organization,
                    submittedBy,
                    version,
                    status,
                    submitted,
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10, Margin = new Thickness(0, 8, 0, 0), Children = { cancel, apply } }
                }
            }
        };
        // The handler waits here until the dialog is closed by Cancel, Apply or the window itself.
        await dialog.ShowDialog(owner);
    }

    private async void EditTimelineComment_Click(object? sender, RoutedEventArgs e)
    {
        // Only a button whose Tag is a timeline item that is both a comment and editable opens the
        // editor; any other sender does nothing.
        if (sender is not Button { Tag: CloudFeedbackTimelineItem { IsComment: true, CanEdit: true } item } ||
            DataContext is not LicensingFeedbackViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var editor = new TextBox { Text = item.Text, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 190 };
        var errorText = new TextBlock { Foreground = Avalonia.Media.Brushes.Firebrick, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var cancelButton = new Button { Content = "Cancel", MinWidth = 100 };
        var saveButton = new Button { Content = "Save", MinWidth = 100 };

        var dialog = new Window
        {
            Title = "Edit Feedback Comment",
            Width = 560,
            Height = 430,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        cancelButton.Click += (_, _) => dialog.Close();
        saveButton.Click += async (_, _) =>
        {
            // Text is trimmed and null becomes empty, so "  hi  " is saved as "hi". Input that is
            // blank after trimming shows an error here and never reaches the view model.
            var text = editor.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                errorText.Text = "Comment cannot be empty.";
                errorText.IsVisible = true;
                return;
            }

            // Both buttons are disabled while the save is awaited, so a second click cannot start
            // another save or close the dialog mid-request.
            saveButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            errorText.IsVisible = false;
            if (await viewModel.EditCommentAsync(item, text))
            {
                dialog.Close();
            }
            else
            {
                // On failure the dialog stays open and shows the view model's current StatusText
                // as the error. The buttons are re-enabled so the user can retry or cancel.
                errorText.Text = viewModel.StatusText;
                errorText.IsVisible = true;
                saveButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        // Grid rows hold the title, the hint, the editor (which fills the leftover height through
        // the star row), the error text and the buttons.
        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
                RowSpacing = 14,
                Children =
                {
                    new TextBlock { Text = "Edit Comment", FontSize = 23, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = "Only the original commenter can edit this comment.", Foreground = Avalonia.Media.Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, [Grid.RowProperty] = 1 },
                    new Border { Child = editor, [Grid.RowProperty] = 2 },
                    new Border { Child = errorText, [Grid.RowProperty] = 3 },
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10, [Grid.RowProperty] = 4, Children = { cancelButton, saveButton } }
                }
            }
        };
        // The handler waits here until the dialog closes, either after a successful save or
        // through Cancel.
        await dialog.ShowDialog(owner);
    }
}

/*
 * Code-behind for a page listing directory-sync users: a details button and a grid double-tap both
 * open a modal details dialog, and checkboxes show or hide grid columns. The page and the dialog
 * share one view model instance.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DirectorySyncUsersView : UserControl
{
    public DirectorySyncUsersView()
    {
        InitializeComponent();
    }

    private async void ViewDetails_Click(object? sender, RoutedEventArgs e)
    {
        await ShowSelectedUserDetailsAsync();
    }

    private async void UsersGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        await ShowSelectedUserDetailsAsync();
    }

    /// <summary>
    /// Does nothing unless exactly one user is selected, meaning a bulk selection blocks it. It
    /// also does nothing when the control has no hosting Window, because ShowDialog needs an owner.
    /// </summary>
    private async Task ShowSelectedUserDetailsAsync()
    {
        if (DataContext is not DirectorySyncUsersViewModel viewModel ||
            viewModel.SelectedUser == null ||
            viewModel.HasBulkSelection)
        {
            return;
        }

        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        if (parentWindow == null)
        {
            return;
        }

        // Reusing the page's view model lets the dialog read the same SelectedUser.
        var dialog = new DirectorySyncUserDetailsDialog
        {
            DataContext = viewModel
        };

        await dialog.ShowDialog(parentWindow);
    }

    private void ColumnVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.Tag == null)
        {
            return;
        }

        // Tag holds the column index as text, so a Tag of "2" toggles the third column.
        // Non-numeric or out-of-range tags are ignored.
        if (!int.TryParse(checkBox.Tag.ToString(), out var columnIndex))
        {
            return;
        }

        if (columnIndex < 0 || columnIndex >= UsersGrid.Columns.Count)
        {
            return;
        }

        // An unchecked or indeterminate (null) state hides the column.
        UsersGrid.Columns[columnIndex].IsVisible = checkBox.IsChecked == true;
    }
}

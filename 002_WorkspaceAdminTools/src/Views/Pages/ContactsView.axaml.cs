/*
 * Code-behind for a contacts page: a details button or a double tap on the grid opens a modal
 * details dialog for the selected contact, and checkboxes toggle grid columns on and off.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class ContactsView : UserControl
{
    public ContactsView()
    {
        InitializeComponent();
    }

    private async void ViewDetails_Click(object? sender, RoutedEventArgs e)
    {
        await ShowSelectedContactDetailsAsync();
    }

    private async void ContactsGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        await ShowSelectedContactDetailsAsync();
    }

    private async Task ShowSelectedContactDetailsAsync()
    {
        if (DataContext is not ContactsViewModel viewModel || viewModel.SelectedContact is null)
        {
            return;
        }

        // When several contacts are selected, no dialog opens.
        if (viewModel.HasBulkSelection)
        {
            return;
        }

        var owner = TopLevel.GetTopLevel(this) as Window;

        // The dialog shares the page's view model, so it reads the same selected contact.
        var dialog = new ContactDetailsDialog
        {
            DataContext = viewModel
        };

        // Without a Window host, no dialog is shown.
        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
        }
    }

    private void ColumnVisibility_Click(object? sender, RoutedEventArgs e)
    {
        // The Tag holds the column index as text. For example, "2" shows or hides the third
        // column. Tags that aren't numbers or are out of range are ignored.
        if (sender is not CheckBox checkBox || checkBox.Tag is not { } tag || !int.TryParse(tag.ToString(), out var index) || index < 0 || index >= ContactsGrid.Columns.Count)
        {
            return;
        }

        // An unset (null) check state counts as hidden.
        ContactsGrid.Columns[index].IsVisible = checkBox.IsChecked == true;
    }
}

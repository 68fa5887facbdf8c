/*
 * Wires the users page: once loaded it applies stored column preferences to the grid, a button
 * opens a column chooser, and a button click or grid double-tap both open a modal details dialog
 * for the selected user.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Threading.Tasks;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();

        Loaded += (_, _) => ColumnPreferenceService.Apply(UsersGrid);
    }

    private void UserColumns_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control)
            ColumnPreferenceService.ShowChooser(control, UsersGrid);
    }

    private async void ViewDetails_Click(object? sender, RoutedEventArgs e) =>
        await ShowSelectedUserDetailsAsync();

    private async void UsersGrid_DoubleTapped(object? sender, TappedEventArgs e) =>
        await ShowSelectedUserDetailsAsync();

    private async Task ShowSelectedUserDetailsAsync()
    {
        // Does nothing without a users view model, a selected user, or a Window host, since
        // ShowDialog needs an owner Window.
        if (DataContext is not UsersViewModel viewModel ||
            viewModel.SelectedUser is null ||
            TopLevel.GetTopLevel(this) is not Window owner)
            return;

        // The dialog shares the page's view model rather than receiving the user directly.
        var dialog = new UserDetailsDialog { DataContext = viewModel };
        await dialog.ShowDialog(owner);
    }
}

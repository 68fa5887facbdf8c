/*
 * Code-behind for a window that copies the permissions grid's selection into the drive explorer
 * view model and closes when its button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Models.Admin;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class DrivePermissionsDialog : Window
{
    public DrivePermissionsDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    private void PermissionsGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes are ignored unless the window's data context is a
        // DriveExplorerViewModel.
        if (DataContext is DriveExplorerViewModel vm)
        {
            // Clearing the grid selection sets this to null.
            vm.SelectedPermission = PermissionsGrid.SelectedItem as WorkspaceDrivePermission;
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

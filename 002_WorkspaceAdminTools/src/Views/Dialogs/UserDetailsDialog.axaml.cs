/*
 * Avalonia dialog window whose buttons either just close it or close it and pass the button's
 * string Tag to the UsersViewModel data context to open a user tool.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class UserDetailsDialog : Window
{
    public UserDetailsDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void OpenUserTool_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Button with a string Tag and the DataContext is a
        // UsersViewModel.
        if (sender is Button { Tag: string target } && DataContext is UsersViewModel users)
        {
            Close();
            users.OpenSelectedUserTool(target);
        }
    }
}

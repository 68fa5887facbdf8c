/*
 * Window that shows a user's email and a caller-supplied role list, then closes with the selected
 * role string, or null on cancel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class RestoreAccessDialog : Window
{
    public RestoreAccessDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    public RestoreAccessDialog(string email, string currentRole, string[] roles) : this()
    {
        UserEmailText.Text = email;
        RoleComboBox.ItemsSource = roles;
        // The case-insensitive match selects the list's own spelling of the current role; with no
        // match, "Auditor" is preselected.
        var defaultRole = Array.Find(roles, role => string.Equals(role, currentRole, StringComparison.OrdinalIgnoreCase)) ?? "Auditor";
        RoleComboBox.SelectedItem = defaultRole;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
        => Close(RoleComboBox.SelectedItem as string);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close(null);
}

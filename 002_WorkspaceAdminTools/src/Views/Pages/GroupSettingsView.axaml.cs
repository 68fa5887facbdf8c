/*
 * Sets up type-ahead on the group combo box and copies each chosen group string into the bound
 * view model.
 */
using Avalonia.Controls;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GroupSettingsView : UserControl
{
    public GroupSettingsView()
    {
        InitializeComponent();
        TypeAheadComboBoxBehavior.Configure(GroupBox);
        GroupBox.SelectionChanged += (_, _) =>
        {
            // Ignores cleared or non-string selections and a missing view model.
            if (DataContext is ViewModels.Pages.GroupSettingsViewModel vm
                && GroupBox.SelectedItem is string selectedGroup)
            {
                vm.SelectedGroup = selectedGroup;
            }
        };
    }
}

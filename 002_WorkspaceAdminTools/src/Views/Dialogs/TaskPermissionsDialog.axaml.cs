/*
 * Backs a dialog window that closes from a button and expands or collapses a permission group when
 * its border is pressed, unless the press came from a radio button or button inside it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;
namespace WorkspaceAdminTools.Views.Dialogs;
public partial class TaskPermissionsDialog : Window
{
    public TaskPermissionsDialog() { InitializeComponent(); }
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private static void OnTaskPermissionGroupPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not MemberTaskPermissionGroup group)
            return;

        // Walk up from the pressed control, stopping at the border, so only controls inside this
        // group can cancel the toggle.
        for (var source = e.Source as Control; source is not null && source != border; source = source.Parent as Control)
        {
            if (source is RadioButton or Button)
                return;
        }

        group.ToggleExpandedCommand.Execute(null);
        // Marking the press handled stops it from bubbling further.
        e.Handled = true;
    }
}

/*
 * Code-behind for a group list page: it sends checkbox clicks and grid selection changes to the
 * view model as the current group selection, and restores saved column settings once loaded. It
 * also opens modal dialogs for creating, editing and managing aliases. Creating and editing share
 * ShowEditorAsync, which takes null for a new group and passes the dialog result to the view
 * model, marked as a creation when no group was given.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GroupDirectoryView : UserControl
{
    public GroupDirectoryView()
    {
        InitializeComponent();
        // Applied on Loaded, after the control is attached, rather than right after
        // InitializeComponent.
        Loaded += (_, _) => ColumnPreferenceService.Apply(GroupsGrid);
    }

    /// <summary>
    /// Rebuilds the selection from every group's IsSelected flag, not just the clicked row.
    /// </summary>
    private void GroupCheck_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GroupDirectoryViewModel vm)
            vm.SetGroupSelection(vm.Groups.Where(g => g.IsSelected));
    }
    
    private void GroupsGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is GroupDirectoryViewModel vm)
            vm.SetGroupSelection(GroupsGrid.SelectedItems.OfType<Models.Admin.WorkspaceGroup>());
    }
    
    private void Columns_Click(object? s, RoutedEventArgs e)
    {
        if (s is Control c) ColumnPreferenceService.ShowChooser(c, GroupsGrid);
    }

    private async void CreateGroup_Click(object? s, RoutedEventArgs e) => await ShowEditorAsync(null);

    private async void Aliases_Click(object? s, RoutedEventArgs e)
    {
        // Does nothing unless a group is selected and the control is hosted in a Window.
        if (DataContext is GroupDirectoryViewModel vm && vm.SelectedGroup is not null && TopLevel.GetTopLevel(this) is Avalonia.Controls.Window win)
        {
            var org = Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
            if (org is null) return;
            await new Views.Dialogs.GroupAliasesDialog(org, vm.SelectedGroup.Email).ShowDialog(win);
        }
    }

    private async void GroupsGrid_DoubleTapped(object? s, Avalonia.Input.TappedEventArgs e)
    {
        // Double-tap edits the view model's SelectedGroup.
        if (DataContext is GroupDirectoryViewModel vm && vm.SelectedGroup is not null)
            await ShowEditorAsync(vm.SelectedGroup);
    }

    private async System.Threading.Tasks.Task ShowEditorAsync(Models.Admin.WorkspaceGroup? group)
    {
        if (DataContext is not GroupDirectoryViewModel vm || TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window win)
            return;
        var result = await new WorkspaceAdminTools.Views.Dialogs.GroupEditDialog(group).ShowDialog<WorkspaceAdminTools.Views.Dialogs.GroupEditResult?>(win);
        // A null result means the dialog closed without returning one, so nothing is applied.
        if (result is not null)
            await vm.ApplyPopupAsync(result.Email, result.Name, result.Description, group is null);
    }
}

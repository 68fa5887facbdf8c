using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationMembersView : UserControl
{
    public OrganizationMembersView() => InitializeComponent();

    /// <summary>
    /// Keeps the whole card header usable without converting its keyboard-accessible group headers
    /// and bulk-action buttons into one large inaccessible click target. Interactive children keep
    /// their own behavior; only clicks in the surrounding header area toggle the section.
    /// </summary>
    private static void OnTaskPermissionGroupPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border ||
            border.DataContext is not MemberTaskPermissionGroup group) return;

        // The walk stops at the header border, so only a button or radio button inside it keeps
        // the press; any other control outside the border also toggles.
        for (Control? source = e.Source as Control; source is not null; source = source.Parent as Control)
        {
            if (ReferenceEquals(source, border)) break;
            if (source is RadioButton or Button) return;
        }

        // Handled stops the press from bubbling to outer borders, so nested headers toggle only
        // once.
        group.ToggleExpandedCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// async void is needed for a Click handler; an exception thrown here goes to the UI thread
    /// rather than to a caller.
    /// </summary>
    private async void ManageFeatures_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The feature-control dialog needs an owning window so that it is modal over the page.
        if (DataContext is not OrganizationMembersViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window owner) return;

        // The controls are rendered only while the section is expanded. Expand a collapsed section
        // for the dialog and collapse it again once the dialog closes.
        if (!viewModel.IsOrganizationFeaturesExpanded)
            viewModel.ToggleOrganizationFeaturesCommand.Execute(null);
        viewModel.EnsureOrganizationFeatureControlsLoaded();

        // The finally block restores the collapsed state even when the dialog throws.
        try
        {
            var dialog = new OrganizationFeatureControlsDialog { DataContext = viewModel };
            await dialog.ShowDialog(owner);
        }
        finally
        {
            // Collapses even when the section was expanded before the dialog opened, so the
            // section always ends collapsed.
            if (viewModel.IsOrganizationFeaturesExpanded)
                viewModel.ToggleOrganizationFeaturesCommand.Execute(null);
        }
    }

    private async void CustomizePermissions_Click(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Rechecked here because a click can arrive after the permission changed.
        if (DataContext is not OrganizationMembersViewModel viewModel ||
            !viewModel.CanEditTaskPermissions ||
            TopLevel.GetTopLevel(this) is not Window owner) return;

        // The section is rendered only while expanded. Open it for the dialog and collapse it again
        // once the dialog closes.
        if (!viewModel.IsIndividualPermissionsExpanded)
            viewModel.ToggleIndividualPermissionsCommand.Execute(null);

        var dialog = new TaskPermissionsDialog { DataContext = viewModel };
        // The view model closes the dialog through this delegate; it is cleared in finally so a
        // later call cannot close a dialog that is gone.
        viewModel.CloseOrganizationTaskPermissionsDialog = () => dialog.Close();
        try
        {
            await dialog.ShowDialog(owner);
        }
        finally
        {
            viewModel.CloseOrganizationTaskPermissionsDialog = null;
            if (viewModel.IsIndividualPermissionsExpanded)
                viewModel.ToggleIndividualPermissionsCommand.Execute(null);
        }
    }
}

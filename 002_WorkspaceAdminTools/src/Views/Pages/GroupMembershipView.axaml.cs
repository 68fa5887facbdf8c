/*
 * Code-behind for a group membership page. It wires two type-ahead combo boxes and two data grids
 * to the GroupMembershipViewModel found in DataContext, and applies saved column preferences when
 * the control loads. It also opens a member dialog and hands the dialog's result back to the view
 * model. That result is applied only if the selected group and the OrganizationViewIsolation
 * generation are unchanged since the dialog opened.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Controls;
namespace WorkspaceAdminTools.Views.Pages;

public partial class GroupMembershipView : UserControl
{
    public GroupMembershipView()
    {
        InitializeComponent();

        TypeAheadComboBoxBehavior.Configure(GroupSearchBox);
        TypeAheadComboBoxBehavior.Configure(UserSearchBox);

        // Keep the editable searchable combo boxes in sync with their view models even
        // when a suggestion is picked from the dropdown list rather than typed.
        GroupSearchBox.SelectionChanged += (_, _) =>
        {
            if (DataContext is GroupMembershipViewModel viewModel &&
                GroupSearchBox.SelectedItem is string group)
                viewModel.SelectedGroup = group;
        };

        UserSearchBox.SelectionChanged += (_, _) =>
        {
            if (DataContext is GroupMembershipViewModel viewModel &&
                UserSearchBox.SelectedItem is string user)
                viewModel.UserSearch = user;
        };

        // Loaded can fire each time the view is attached to the visual tree, so the column
        // preferences are reapplied on every attach.
        Loaded += (_, _) =>
        {
            ColumnPreferenceService.Apply(MembersGrid);
            ColumnPreferenceService.Apply(UserGroupsGrid);
        };
    }

    private void MemberColumns_Click(object? s, RoutedEventArgs e)
    {
        if (s is Control c) ColumnPreferenceService.ShowChooser(c, MembersGrid);
    }

    private void UserGroupColumns_Click(object? s, RoutedEventArgs e)
    {
        if (s is Control c) ColumnPreferenceService.ShowChooser(c, UserGroupsGrid);
    }

    /// <summary>
    /// Passing null opens the dialog for a new member, and ApplyMemberPopupAsync then receives
    /// false as its last argument.
    /// </summary>
    private async void AddMember_Click(object? s, RoutedEventArgs e) => await ShowMemberAsync(null);

    private async void MembersGrid_DoubleTapped(object? s, TappedEventArgs e)
    {
        if (DataContext is GroupMembershipViewModel viewModel &&
            viewModel.SelectedMember is { } member)
            await ShowMemberAsync(member);
    }

    /// <summary>
    /// Unlike a double-tap on a member, this opens no dialog and just passes the group's email to
    /// OpenGroup.
    /// </summary>
    private void UserGroupsGrid_DoubleTapped(object? s, TappedEventArgs e)
    {
        if (DataContext is GroupMembershipViewModel viewModel &&
            viewModel.SelectedUserGroup is { } group)
            viewModel.OpenGroup(group.Email);
    }

    private async System.Threading.Tasks.Task ShowMemberAsync(
        Models.Admin.WorkspaceGroupMember? member)
    {
        // Returns silently when there is no view model, no selected group, or no Window to act as
        // the owner that ShowDialog needs.
        if (DataContext is not GroupMembershipViewModel viewModel ||
            string.IsNullOrWhiteSpace(viewModel.SelectedGroup) ||
            TopLevel.GetTopLevel(this) is not Window owner)
            return;

        string group = viewModel.SelectedGroup;
        // The group and generation are captured before the dialog opens so that a stale result can
        // be recognized afterwards.
        long generation = OrganizationViewIsolation.Generation;
        Dialogs.GroupMemberEditResult? result = await new Dialogs.GroupMemberDialog(
            group, member).ShowDialog<Dialogs.GroupMemberEditResult?>(owner);
        // If the user switched groups or the generation changed while the dialog was open, the
        // result is discarded rather than applied to the wrong group.
        if (result is not null && viewModel.SelectedGroup == group &&
            generation == OrganizationViewIsolation.Generation)
        {
            // Failures are shown in a message dialog, so they don't escape the async void event
            // handlers that await this method.
            try { await viewModel.ApplyMemberPopupAsync(
                result.Email, result.Role, result.Remove, member is not null); }
            catch (Exception ex) { await Services.DialogService.ShowAsync(
                "Membership update failed", ex.Message); }
        }
    }
}

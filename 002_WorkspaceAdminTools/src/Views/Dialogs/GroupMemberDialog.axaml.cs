/*
 * A modal window for adding a member to a group or editing or removing an existing one, which
 * returns a GroupMemberEditResult through Close, or null on cancel.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models.Admin;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class GroupMemberDialog : Window
{
    public IReadOnlyList<string> Roles { get; } = ["MEMBER", "MANAGER", "OWNER"];

    public GroupMemberDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
        // The window is its own data context so that markup bindings can reach Roles.
        DataContext = this;
    }

    public GroupMemberDialog(string group, WorkspaceGroupMember? member) : this()
    {
        // A null member means add mode; otherwise the email is locked and Remove is shown.
        var editing = member is not null;
        Heading.Text = editing ? "Edit group member" : "Add group member";
        GroupText.Text = group;
        EmailBox.Text = member?.Email ?? "";
        EmailBox.IsReadOnly = editing;
        RoleBox.SelectedItem = member?.Role ?? "MEMBER";
        RemoveButton.IsVisible = editing;
        SaveButton.Content = editing ? "Save role" : "Add member";
    }

    private void Cancel_Click(object? s, RoutedEventArgs e)
    {
        // A null result tells the caller nothing changed.
        Close(null);
    }

    private void Remove_Click(object? s, RoutedEventArgs e)
    {
        Close(new GroupMemberEditResult(
            EmailBox.Text?.Trim() ?? "",
            RoleBox.SelectedItem?.ToString() ?? "MEMBER",
            Remove: true));
    }

    private void Save_Click(object? s, RoutedEventArgs e)
    {
        // A blank email leaves the dialog open without feedback.
        if (string.IsNullOrWhiteSpace(EmailBox.Text)) return;
        Close(new GroupMemberEditResult(
            EmailBox.Text.Trim(),
            RoleBox.SelectedItem?.ToString() ?? "MEMBER",
            Remove: false));
    }
}

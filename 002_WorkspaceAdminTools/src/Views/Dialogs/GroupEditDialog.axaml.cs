/*
 * Creates or edits a workspace group: a null group opens an empty create form, otherwise fields
 * are prefilled. Save closes the window with a GroupEditResult of trimmed email, name and
 * description, while Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models.Admin;
namespace WorkspaceAdminTools.Views.Dialogs;

public partial class GroupEditDialog : Window
{
    public GroupEditDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    public GroupEditDialog(WorkspaceGroup? group) : this()
    {
        var editing = group is not null;
        Heading.Text = editing ? "Edit group" : "Create group";
        SaveButton.Content = editing ? "Save changes" : "Create group";
        EmailBox.Text = group?.Email ?? "";
        // Email is locked when editing, so the result always carries the existing group's email.
        EmailBox.IsReadOnly = editing;
        NameBox.Text = group?.Name ?? "";
        DescriptionBox.Text = group?.Description ?? "";
    }

    private void Cancel_Click(object? s, RoutedEventArgs e) => Close(null);

    private void Save_Click(object? s, RoutedEventArgs e)
    {
        // Whitespace-only email or name leaves the dialog open with no result.
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrWhiteSpace(NameBox.Text))
        {
            return;
        }

        Close(new GroupEditResult(
            EmailBox.Text.Trim(),
            NameBox.Text.Trim(),
            DescriptionBox.Text?.Trim() ?? ""));
    }
}

public sealed record GroupMemberEditResult(
    string Email,
    string Role,
    bool Remove);

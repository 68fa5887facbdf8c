/*
 * Holds the state of one group row in a deletion list. The email is fixed at construction, group
 * details are copied in later through ApplyDetails, and the generated observable properties raise
 * change notifications for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Models.Admin;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupDeletionRow : ObservableObject
{
    [ObservableProperty] private int? _memberCount;

    [ObservableProperty] private string _groupName = "";

    [ObservableProperty] private string _description = "";

    /// <summary>
    /// Unlike the generated properties, these plain properties raise no change notification when
    /// set.
    /// </summary>
    public bool FromCsv { get; set; }
    public string Email { get; }
    public string GroupId { get; set; }
    public string CanonicalEmail { get; set; }

    /// <summary>
    /// Starts as "Checking" until other code sets it.
    /// </summary>
    [ObservableProperty] private string _kind = "Checking";
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private bool _canSelect;
    [ObservableProperty] private bool _isSelected;

    public GroupDeletionRow(string email)
    {
        Email = email;
        GroupId = "";
        CanonicalEmail = "";
    }

    internal void ApplyDetails(WorkspaceGroup group)
    {
        // Copies the nullable member count as given.
        MemberCount = group.DirectMembersCount;
        GroupName = group.Name;
        Description = group.Description;
    }
}

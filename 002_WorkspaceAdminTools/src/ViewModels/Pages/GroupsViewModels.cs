using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Navigation;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Diagnostics;

namespace WorkspaceAdminTools.ViewModels.Pages;
/// <summary>
/// Coordinates Workspace group tools and provides a landing experience for choosing a group workflow.
/// </summary>
public partial class GroupsHubViewModel : ViewModelBase
{
    /// <summary>
    /// Gets the collection of tools shown within the Workspace Groups area.
    /// </summary>
    private IReadOnlyList<ShellNavigationEntry> tools;
}

/// <summary>
/// Supports Workspace Directory > Groups browse, search, and bulk delete workflows.
/// </summary>
public partial class GroupDirectoryViewModel : ViewModelBase
{
    /// <summary>
    /// Gets or sets the technical details shown for the currently selected group.
    /// </summary>
    [ObservableProperty]
    private string? technicalDetails;

    /// <summary>
    /// Gets or sets the status text shown for the current bulk delete operation.
    /// </summary>
    [ObservableProperty]
    private string? bulkDeleteStatus;

    /// <summary>
    /// Gets the summarized results of the last bulk delete operation.
    /// </summary>
    public ObservableCollection<string> BulkDeleteResults { get; } = [];

    /// <summary>
    /// Gets the normalized selection text shown on the bulk delete action button.
    /// </summary>
    public string GroupSelectionText => "Delete Selected Groups";
}

/// <summary>
/// Supports Workspace Directory > Manage Group Members and Find User Groups workflows.
/// </summary>
public partial class GroupMembershipViewModel : ViewModelBase
{
    /// <summary>
    /// Gets or sets the background color for the availability banner.
    /// </summary>
    [ObservableProperty]
    private string? availabilityBackground;

    /// <summary>
    /// Gets or sets the border color for the availability banner.
    /// </summary>
    [ObservableProperty]
    private string? availabilityBorder;

    /// <summary>
    /// Gets or sets the availability banner message.
    /// </summary>
    [ObservableProperty]
    private string? availabilityMessage;

    /// <summary>
    /// Gets or sets the availability banner text color.
    /// </summary>
    [ObservableProperty]
    private string? availabilityForeground;

    /// <summary>
    /// Gets a value indicating whether the page is currently showing the Manage Group Members / Add Users mode.
    /// </summary>
    [ObservableProperty]
    public partial bool IsManageGroupMode { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the page is currently showing the Find User Groups / Remove User mode.
    /// </summary>
    [ObservableProperty]
    public partial bool IsFindUserGroupsMode { get; private set; }

    /// <summary>
    /// Gets or sets the currently selected group name in the Manage group flow.
    /// </summary>
    [ObservableProperty]
    private string? selectedGroup;

    /// <summary>
    /// Gets the suggested group names shown for the group search box.
    /// </summary>
    public ObservableCollection<string> GroupSuggestions { get; } = [];

    /// <summary>
    /// Gets the members of the currently loaded group.
    /// </summary>
    public ObservableCollection<WorkspaceGroupMember> Members { get; } = [];

    /// <summary>
    /// Gets or sets the currently selected member in the Manage group flow.
    /// </summary>
    [ObservableProperty]
    private WorkspaceGroupMember? selectedMember;

    /// <summary>
    /// Gets the suggested user emails shown for the user search box.
    /// </summary>
    public ObservableCollection<string> UserSuggestions { get; } = [];

    /// <summary>
    /// Gets or sets the user search text in the Find User Groups flow.
    /// </summary>
    [ObservableProperty]
    private string? userSearch;

    /// <summary>
    /// Gets the groups found for the searched user.
    /// </summary>
    public ObservableCollection<WorkspaceGroup> UserGroups { get; } = [];

    /// <summary>
    /// Gets or sets the currently selected group in the Find User Groups flow.
    /// </summary>
    [ObservableProperty]
    private WorkspaceGroup? selectedUserGroup;

    /// <summary>
    /// Gets or sets the technical details shown for the current membership workflow.
    /// </summary>
    [ObservableProperty]
    private string? technicalDetails;
}

/// <summary>
/// Supports Workspace Directory > Group Settings workflows.
/// </summary>
public partial class GroupSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Gets or sets the background color for the availability banner.
    /// </summary>
    [ObservableProperty]
    private string availabilityBackground = "#ECFDF3";

    /// <summary>
    /// Gets or sets the border color for the availability banner.
    /// </summary>
    [ObservableProperty]
    private string availabilityBorder = "#12B76A";

    /// <summary>
    /// Gets or sets the availability banner message.
    /// </summary>
    [ObservableProperty]
    private string availabilityMessage = "Select a Workspace Group to view its current configuration.";

    /// <summary>
    /// Gets or sets the availability banner text color.
    /// </summary>
    [ObservableProperty]
    private string availabilityForeground = "#027A48";    

    /// <summary>
    /// Gets the group names offered for selection.
    /// </summary>
    public ObservableCollection<string> Groups { get; } = [];

    /// <summary>
    /// Gets or sets the currently selected group name.
    /// </summary>
    [ObservableProperty]
    private string? selectedGroup;

    /// <summary>
    /// Indicates whether the selected Google Workspace group settings are currently loaded.
    /// </summary>
    [ObservableProperty]
    private bool hasLoadedSettings;

    /// <summary>
    /// Gets the options offered for the who-can-join setting.
    /// </summary>
    public ObservableCollection<string> JoinOptions { get; } = [];

    /// <summary>
    /// Gets or sets the who-can-join setting.
    /// </summary>
    [ObservableProperty]
    private string? whoCanJoin;

    /// <summary>
    /// Gets the options offered for the who-can-post setting.
    /// </summary>
    public ObservableCollection<string> PostOptions { get; } = [];

    /// <summary>
    /// Gets or sets the who-can-post setting.
    /// </summary>
    [ObservableProperty]
    private string? whoCanPostMessage;

    /// <summary>
    /// Gets the options offered for the view settings.
    /// </summary>
    public ObservableCollection<string> ViewOptions { get; } = [];

    /// <summary>
    /// Gets or sets the who-can-view-group setting.
    /// </summary>
    [ObservableProperty]
    private string? whoCanViewGroup;

    /// <summary>
    /// Gets or sets the who-can-view-membership setting.
    /// </summary>
    [ObservableProperty]
    private string? whoCanViewMembership;

    /// <summary>
    /// Gets or sets a value indicating whether external members are allowed.
    /// </summary>
    [ObservableProperty]
    private bool allowExternalMembers;

    /// <summary>
    /// Gets the technical details shown for the current settings workflow.
    /// </summary>
    [ObservableProperty]
    private string? technicalDetails;
}

/// <summary>
/// Provides the audit history page and its audit-log integrity summaries.
/// </summary>
public partial class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Gets or sets the current workspace audit-log integrity summary text.
    /// </summary>
    [ObservableProperty]
    private string auditIntegrityStatus = "Audit log protected by SHA-256 hash chaining";

    /// <summary>
    /// Gets or sets the current Google Workspace Cloud Identity Events audit-log integrity summary text.
    /// </summary>
    [ObservableProperty]
    private string cloudAuditIntegrityStatus = "Audit log protected by SHA-256 hash chaining • last validated never";
}

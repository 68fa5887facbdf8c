using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// Hosts the Workspace Group Membership application.
/// </summary>
public partial class GroupMembershipView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupMembershipView"/> class.
    /// </summary>
    public GroupMembershipView()
    {
        // Loads the compiled XAML; which of the two mode panels shows depends on the data
        // context's mode flags, not on this constructor.
        InitializeComponent();
    }
}

using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// Hosts the Workspace Directory application.
/// </summary>
public partial class GroupDirectoryView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupDirectoryView"/> class.
    /// </summary>
    public GroupDirectoryView()
    {
        // Loads the compiled XAML; the view sets no DataContext here, so its compiled bindings
        // resolve only once one is assigned elsewhere.
        InitializeComponent();
    }
}

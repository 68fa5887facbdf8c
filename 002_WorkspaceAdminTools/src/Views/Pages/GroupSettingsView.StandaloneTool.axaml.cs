using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// Hosts the Group Settings application.
/// </summary>
public partial class GroupSettingsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupSettingsView"/> class.
    /// </summary>
    public GroupSettingsView()
    {
        // Loads the compiled XAML; the settings controls stay disabled until the data context
        // reports that settings were loaded.
        InitializeComponent();
    }
}

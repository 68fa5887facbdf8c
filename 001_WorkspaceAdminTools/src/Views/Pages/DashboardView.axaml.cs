/*
 * Code-behind for a user control whose constructor builds the control's content from its paired
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WorkspaceAdminTools.Helpers;
using WorkspaceAdminTools.Views.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // The generated initializer loads the markup; named controls are not usable before this
        // call.
        InitializeComponent(true);
    }
}

/*
 * Code-behind that only loads the landing page's XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Pages;

public partial class ToolLandingView : UserControl
{
    public ToolLandingView() => InitializeComponent();
}

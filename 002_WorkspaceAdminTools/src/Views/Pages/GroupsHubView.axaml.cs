/*
 * Code-behind for an Avalonia user control; its constructor only loads the layout declared in the
 * paired XAML file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GroupsHubView : UserControl
{
   
    public GroupsHubView()
    {
        InitializeComponent();
    }
}

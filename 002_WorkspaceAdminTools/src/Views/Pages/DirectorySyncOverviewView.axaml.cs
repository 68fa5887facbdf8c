/*
 * Avalonia user control whose constructor loads the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DirectorySyncOverviewView : UserControl
{
    public DirectorySyncOverviewView()
    {
        // Builds the controls declared in markup.
        InitializeComponent();
    }
}

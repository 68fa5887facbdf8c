/*
 * Avalonia user control whose constructor loads the XAML markup tied to this class.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Pages;

public class GroupsHubView : UserControl
{
    public GroupsHubView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading, so no markup-defined content is created.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}

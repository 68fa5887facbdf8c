/*
 * Code-behind for a user control whose whole layout comes from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailHubView : UserControl
{
    public GmailHubView()
    {
        // Loads the paired XAML markup; without it the view renders empty.
        AvaloniaXamlLoader.Load(this);
    }
}

/*
 * Avalonia user control whose constructor builds its visual tree from the matching XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }
}

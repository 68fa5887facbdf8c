/*
 * Page view code-behind whose constructor does nothing but build the control's content through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailHubView : UserControl
{
    public GmailHubView()
    {
        InitializeComponent(true);
    }
}

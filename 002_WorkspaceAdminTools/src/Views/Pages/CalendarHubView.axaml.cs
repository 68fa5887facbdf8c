/*
 * Code-behind that only loads the view's markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class CalendarHubView : UserControl
{
    public CalendarHubView()
    {
        InitializeComponent();
    }
}

using Avalonia.Controls;
using Avalonia.Threading;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Code-behind for the dashboard page; layout comes from the code-built PopulateLayout.
    /// </summary>
    public DashboardView()
    {
        // Must run first so named controls exist before any use.
        PopulateLayout(this);
    }
}

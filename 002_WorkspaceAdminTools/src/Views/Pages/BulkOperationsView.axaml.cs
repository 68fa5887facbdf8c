/*
 * Loads the page's Avalonia markup first, then passes the built control to
 * AdminPageLayoutBehavior.Configure.
 */
using Avalonia.Controls;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class BulkOperationsView : UserControl
{
    public BulkOperationsView()
    {
        InitializeComponent();
        AdminPageLayoutBehavior.Configure(this);
    }
}

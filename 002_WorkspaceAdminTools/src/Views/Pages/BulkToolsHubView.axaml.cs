/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
namespace WorkspaceAdminTools.Views.Pages;
public partial class BulkToolsHubView : global::Avalonia.Controls.UserControl
{
    public BulkToolsHubView() 
    {
        this.InitializeComponent();
    }
}

/*
 * Code-behind that builds an Avalonia user control from its paired markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class BulkToolsHubView : UserControl
{
    public BulkToolsHubView()
    {
        InitializeComponent();
    }
}

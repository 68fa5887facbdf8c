using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class GmailArchiveView : UserControl
    {
    }
}

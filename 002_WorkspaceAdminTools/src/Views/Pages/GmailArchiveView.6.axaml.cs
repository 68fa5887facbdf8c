using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class GmailArchiveView : UserControl
    {
        public GmailArchiveView()
        {
            // Loads the paired AXAML layout; without it the page shows nothing.
            InitializeComponent();
        }
    }
}

/*
 * Avalonia user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class NeverSyncView : UserControl
    {
        public NeverSyncView()
        {
            // Loads the paired markup before any child controls exist.
            this.InitializeComponent();
        }
    }
}

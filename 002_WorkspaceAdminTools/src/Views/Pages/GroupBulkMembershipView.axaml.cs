/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class GroupBulkMembershipView : UserControl
    {
        public GroupBulkMembershipView()
        {
            // Builds the controls declared in the matching .axaml file.
            InitializeComponent();
        }

    }
}

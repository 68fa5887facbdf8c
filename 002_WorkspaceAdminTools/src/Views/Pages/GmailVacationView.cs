/*
 * Loads the page's markup, then attaches type-ahead behavior to its user combo box.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class GmailVacationView : global::Avalonia.Controls.UserControl
    {
        public GmailVacationView()
        {
            InitializeComponent(true);
            // Must follow InitializeComponent, which loads the markup that defines UserComboBox.
            WorkspaceAdminTools.Views.Controls.TypeAheadComboBoxBehavior.Configure(UserComboBox);
        }
    }
}

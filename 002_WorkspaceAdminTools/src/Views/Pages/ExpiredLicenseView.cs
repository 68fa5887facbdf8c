/*
 * Avalonia user control; its constructor only calls InitializeComponent to build its content.
 */
using Avalonia.Controls;
namespace WorkspaceAdminTools.Views.Pages
{
    public partial class ExpiredLicenseView : UserControl
    {
        public ExpiredLicenseView()
        {
            InitializeComponent();
        }
    }
}

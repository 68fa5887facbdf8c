/*
 * Code-behind for an Avalonia user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingTermsView : UserControl
{
    public LicensingTermsView()
    {
        // Builds the control tree from markup before any child is used.
        InitializeComponent();
    }
}

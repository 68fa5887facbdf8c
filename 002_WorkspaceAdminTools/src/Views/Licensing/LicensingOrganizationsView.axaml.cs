/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingOrganizationsView : UserControl
{
    public LicensingOrganizationsView()
    {
        // Loads the paired XAML to build the control's visual tree.
        InitializeComponent();
    }
}

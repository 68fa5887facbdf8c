/*
 * Avalonia user control whose visual content is defined in paired XAML.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DisabledOrganizationGateView : UserControl
{
    public DisabledOrganizationGateView()
    {
        // Builds the control tree from the XAML; required before using named controls.
        InitializeComponent();
    }
}

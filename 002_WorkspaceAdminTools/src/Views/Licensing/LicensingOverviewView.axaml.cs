/*
 * Avalonia user control whose constructor only loads its layout from the paired markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingOverviewView : UserControl
{
    public LicensingOverviewView()
    {
        InitializeComponent();
    }
}

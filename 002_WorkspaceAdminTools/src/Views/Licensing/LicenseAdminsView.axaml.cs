using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicenseAdminsView : UserControl
{
    public LicenseAdminsView()
    {
        // Loads the markup; its compiled bindings expect a LicenseAdminsViewModel DataContext.
        InitializeComponent();
    }
}

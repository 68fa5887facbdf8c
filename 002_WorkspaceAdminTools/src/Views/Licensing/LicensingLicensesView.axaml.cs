using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingLicensesView : UserControl
{
    public LicensingLicensesView()
    {
        // Loads the XAML; its bindings expect a LicensingLicensesViewModel DataContext.
        InitializeComponent();
    }
}

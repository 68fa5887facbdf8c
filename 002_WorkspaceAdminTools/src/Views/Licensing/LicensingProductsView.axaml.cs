using Avalonia.Controls;
namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingProductsView : UserControl
{
    public LicensingProductsView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingInquiriesView : UserControl
{
    public LicensingInquiriesView()
    {
        // Without this call the control shows no content.
        InitializeComponent();
    }
}

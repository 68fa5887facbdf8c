/*
 * Avalonia user control whose constructor only loads the layout declared in its paired markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Licensing;

public partial class LicensingPlansView : UserControl
{
    public LicensingPlansView()
    {
        InitializeComponent();
    }
}

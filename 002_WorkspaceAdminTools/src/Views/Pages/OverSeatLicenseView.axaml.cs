/*
 * Avalonia user control with no behavior beyond its markup.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OverSeatLicenseView : UserControl
{
    public OverSeatLicenseView()
    {
        // Loads the layout declared in the matching XAML file.
        InitializeComponent();
    }
}

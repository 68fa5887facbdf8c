/*
 * Avalonia user control code-behind that only loads its markup-defined layout.
 */
using Avalonia.Controls;
using WorkspaceAdminTools.Views.Licensing;
using WorkspaceAdminTools.ViewModels.Licensing;

namespace WorkspaceAdminTools.Views.Pages;

public partial class LicenseManagementView : UserControl
{
public LicenseManagementView()
{
// Must run first, or the controls declared in markup will not exist yet.
InitializeComponent();
}
}

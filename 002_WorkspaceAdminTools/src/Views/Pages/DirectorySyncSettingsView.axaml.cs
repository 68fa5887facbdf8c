/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DirectorySyncSettingsView : UserControl
{
    public DirectorySyncSettingsView()
    {
        InitializeComponent();
    }
}

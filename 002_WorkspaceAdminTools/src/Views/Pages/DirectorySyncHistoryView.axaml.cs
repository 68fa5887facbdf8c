/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DirectorySyncHistoryView : UserControl
{
    public DirectorySyncHistoryView()
    {
        // Builds the control's visual tree from the matching AXAML markup.
        InitializeComponent();
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class CompareView : UserControl
    {
    }
}

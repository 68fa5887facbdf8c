namespace WorkspaceAdminTools.Views.Pages;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.ViewModels;

public partial class OrganizationsView : UserControl
{
}

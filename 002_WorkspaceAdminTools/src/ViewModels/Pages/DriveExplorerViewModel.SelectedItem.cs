/*
 * Tracks the drive item selected in the explorer; the toolkit generates a notifying SelectedItem
 * property, with null meaning nothing is selected.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Safety;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Drive;
using Window = Avalonia.Controls.Window;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class DriveExplorerViewModel : ObservableObject
{
    [ObservableProperty] private SelectableDriveItem? selectedItem;
}

namespace WorkspaceAdminTools.ViewModels.Licensing;

using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

/// <summary>
/// View model for the licensing history surface.
/// </summary>
public sealed class LicensingHistoryViewModel : ViewModelBase
{
}

namespace WorkspaceAdminTools.ViewModels.Licensing;

using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

/// <summary>
/// View model for the licensing product codes surface.
/// </summary>
public sealed class LicensingProductCodesViewModel : ViewModelBase
{
}

namespace WorkspaceAdminTools.ViewModels.Licensing;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

/// <summary>
/// View model for the licensing add-ons surface.
/// </summary>
public sealed class LicensingAddOnsViewModel : ViewModelBase
{
}

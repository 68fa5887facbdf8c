using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors.Graph;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Cloud;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Licensing;
using WorkspaceAdminTools.Services.Storage;
using WorkspaceAdminTools.Services.UI;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed governance status choices, kept in this display order.
    /// </summary>
    public static IReadOnlyList<string> GovernanceStatusOptions { get; } =
    [
        "Active",
        "Pending Deactivation",
        "Review Due",
        "Deactivated",
        "Deleted"
    ];

    /// <summary>
    /// Holds every CloudCoreAutomationMode value in declaration order.
    /// </summary>
    public static IReadOnlyList<CloudCoreAutomationMode> CoreAutomationModeOptions { get; } =
        Enum.GetValues<CloudCoreAutomationMode>();

    private static string NormalizeDomain(string value)
    {
        // Trim runs first so a "@" behind leading spaces is still stripped; TrimStart removes
        // every leading "@", so " @@example.com " becomes "example.com". A null value throws.
        return value.Trim().TrimStart('@');
    }
}

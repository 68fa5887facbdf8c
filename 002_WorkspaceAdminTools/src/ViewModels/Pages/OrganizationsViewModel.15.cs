using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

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

    private static string CoreAutomationRecoveryConfirmTitle(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Mark recovered"
            : "Mark recovery failed";
    }

    private static string CoreAutomationRecoveryConfirmMessage(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Mark this completed execution as recovered? The system will not resume the source work automatically."
            : "Mark this interrupted execution as recovery failed? The source work will remain blocked until an operator resolves it.";
    }

    private static string CoreAutomationRecoverySuccessMessage(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Core recovery outcome recorded as recovered."
            : "Core recovery outcome recorded as failed.";
    }
}

/*
 * Pairs an organization from the cloud session with its local profile, if any, and a license
 * status string. From these three inputs it derives the configured and enabled flags and a
 * selector label that describes the most pressing state.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using System;

namespace WorkspaceAdminTools.ViewModels;
public sealed class OrganizationSelectorItem
{
    /// <summary>
    /// Stores its arguments without checks. A null localProfile means the organization is not
    /// configured on this device.
    /// </summary>
    public OrganizationSelectorItem(
        CloudSessionOrganization cloudOrganization,
        OrganizationProfile? localProfile,
        string licenseStatus)
    {
        CloudOrganization = cloudOrganization;
        LocalProfile = localProfile;
        LicenseStatus = licenseStatus;
    }

    public string LicenseStatus { get; }
    public CloudSessionOrganization CloudOrganization { get; }
    public OrganizationProfile? LocalProfile { get; }
    public bool IsConfigured => LocalProfile is not null;
    /// <summary>
    /// This is false both when no profile exists and when the profile is disabled.
    /// </summary>
    public bool IsEnabled => LocalProfile?.IsEnabled == true;
    /// <summary>
    /// The checks run in priority order: missing profile, then disabled locally, then
    /// DisabledForAll, then license status. For example, an enabled profile with status "Expired"
    /// yields the name followed by " - Expired". Status "active" or "UNKNOWN", compared
    /// case-insensitively, yields the bare name.
    /// </summary>
    public string DisplayName =>
        LocalProfile is null
            ? CloudOrganization.DisplayName + " — Not configured on this device"
            : !LocalProfile.IsEnabled
                ? CloudOrganization.DisplayName + " — Disabled on this device"
                : CloudOrganization.DisabledForAll
                    ? CloudOrganization.DisplayName + " — Disabled for all"
                    : !string.Equals(LicenseStatus, "Active", StringComparison.OrdinalIgnoreCase)
                      && !string.Equals(LicenseStatus, "Unknown", StringComparison.OrdinalIgnoreCase)
                        ? CloudOrganization.DisplayName + " - " + LicenseStatus
                        : CloudOrganization.DisplayName;
}
/// <summary>
/// Carries only an organization id and a display name.
/// </summary>
public sealed record DeploymentKeyDeliveryTarget(string OrganizationId, string DisplayName);

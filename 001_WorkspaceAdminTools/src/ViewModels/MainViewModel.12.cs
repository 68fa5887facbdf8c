using System;
using System.Collections.Generic;
using System.Linq;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private string? ResolveCloudOrganizationId(OrganizationProfile organization)
    {
        // Read the field once so the null check and the search use the same session.
        var cloudSession = _cloudSession;
        // Domains match ignoring surrounding spaces, a leading '@' and case, so "@Example.com "
        // equals "example.com"; the first match wins, and null means no session or no match.
        return cloudSession?.Organizations
            .FirstOrDefault(cloud => string.Equals(
                cloud.PrimaryDomain.Trim().TrimStart('@'),
                organization.Domain.Trim().TrimStart('@'),
                StringComparison.OrdinalIgnoreCase))
            ?.OrganizationId;
    }

    private sealed record DemoSessionPermissionState(
        IReadOnlyList<string> Permissions,
        IReadOnlyList<string> DisabledTaskPermissions);
}

public sealed record DeploymentKeyDeliveryTarget(
    string OrganizationId,
    string DisplayName);

public sealed class OrganizationSelectorItem
{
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
    /// False when there is no local profile.
    /// </summary>
    public bool IsEnabled => LocalProfile?.IsEnabled == true;
    /// <summary>
    /// Precedence is not configured, then disabled, then licence; "Active" and "Unknown", in any
    /// case, show the bare name, and any other status is appended.
    /// </summary>
    public string DisplayName => LocalProfile is null
        ? $"{CloudOrganization.DisplayName} — Not configured on this device"
        : LocalProfile.IsEnabled
            ? string.Equals(LicenseStatus, "Active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(LicenseStatus, "Unknown", StringComparison.OrdinalIgnoreCase)
                ? CloudOrganization.DisplayName
                : $"{CloudOrganization.DisplayName} - {LicenseStatus}"
            : $"{CloudOrganization.DisplayName} — Disabled on this device";
}

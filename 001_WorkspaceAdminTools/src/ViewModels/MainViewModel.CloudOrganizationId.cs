/*
 * Finds the cloud organization ID that matches a local organization profile's domain, and declares
 * a record holding two permission lists.
 */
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
        // Both domains are trimmed and lose any leading '@', then compared ignoring case, so "
        // @Example.com" matches "example.com"; the first match wins, and the result is null with
        // no session or no match.
        return _cloudSession?.Organizations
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

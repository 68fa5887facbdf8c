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

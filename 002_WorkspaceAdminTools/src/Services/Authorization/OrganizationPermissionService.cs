/*
 * Decides whether a cloud session membership grants an organization permission, and finds a
 * session's membership by domain. HasPermission checks in this order: denial through
 * DisabledTaskPermissions, the Owner role, role-based access to the sensitive users directory, an
 * exact grant, and finally change grants that imply the requested view permission. A separate
 * settable callback answers HasActivePermission for whatever context supplies it.
 */
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Authorization;

public static class OrganizationPermissionService
{
    public const bool CustomTaskPermissionsEnabled = true;
    private static Func<OrganizationPermission, bool>? _activePermissionProvider;

    public static bool HasPermission(CloudSessionOrganization? membership, OrganizationPermission permission)
    {
        if (membership is null)
        {
            // No membership means no permission.
            return false;
        }

        // A disabled task permission overrides everything, including the Owner role. Names are
        // matched against the enum name case-insensitively.
        if (membership.DisabledTaskPermissions.Any(value => string.Equals(value, permission.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (membership.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Administrator and Auditor roles get the sensitive users directory without an explicit
        // grant.
        if (permission == OrganizationPermission.ViewSensitiveUsersDirectory
            && (membership.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase)
                || membership.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase)
                || membership.Role.Equals("Auditor", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // An explicit grant of the requested permission name succeeds.
        if (membership.Permissions.Any(value =>
                string.Equals(value, permission.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A change grant implies its view permission. For example, GmailFiltersChange satisfies a
        // GmailFiltersView check, and either DirectorySyncRun or DirectorySyncConfigure satisfies
        // DirectorySyncView. Permissions that are not keys here get no implied grants, so they
        // need an exact grant.
        var impliedPermissions = permission switch
        {
            OrganizationPermission.ViewOwnAudit => [OrganizationPermission.ViewAudit],
            OrganizationPermission.UsersView => [OrganizationPermission.UsersSuspend],
            OrganizationPermission.GmailDelegationView => [OrganizationPermission.GmailDelegationChange],
            OrganizationPermission.GmailVacationView => [OrganizationPermission.GmailVacationChange],
            OrganizationPermission.GmailForwardingView => [OrganizationPermission.GmailForwardingChange],
            OrganizationPermission.GmailSendAsView => [OrganizationPermission.GmailSendAsChange],
            OrganizationPermission.GmailSignatureView => [OrganizationPermission.GmailSignatureChange],
            OrganizationPermission.GmailFiltersView => [OrganizationPermission.GmailFiltersChange],
            OrganizationPermission.GmailProtocolsView => [OrganizationPermission.GmailProtocolsChange],
            OrganizationPermission.GroupsView => [OrganizationPermission.GroupsChange],
            OrganizationPermission.GroupMembershipView => [OrganizationPermission.GroupMembershipChange],
            OrganizationPermission.GroupSettingsView => [OrganizationPermission.GroupSettingsChange],
            OrganizationPermission.CalendarPermissionsView => [OrganizationPermission.CalendarPermissionsChange],
            OrganizationPermission.CalendarResourcesView => [OrganizationPermission.CalendarResourcesChange],
            OrganizationPermission.CalendarEventsView => [OrganizationPermission.CalendarEventsDelete],
            OrganizationPermission.DriveFilesView => [OrganizationPermission.DriveFilesChange],
            OrganizationPermission.DrivePermissionsView => [OrganizationPermission.DrivePermissionsChange, OrganizationPermission.DriveRestrictSharing],
            OrganizationPermission.DriveLimitedAccessView => [OrganizationPermission.DriveLimitedAccessChange],
            OrganizationPermission.SharedDrivesView => [OrganizationPermission.SharedDrivesChange],
            OrganizationPermission.DirectorySyncView => [OrganizationPermission.DirectorySyncRun, OrganizationPermission.DirectorySyncConfigure],
            OrganizationPermission.GenericIdsView => [OrganizationPermission.GenericIdsChange],
            OrganizationPermission.FreelancersView => [OrganizationPermission.FreelancersChange],
            _ => Array.Empty<OrganizationPermission>()
        };
        return impliedPermissions.Any(implied => membership.Permissions.Any(value =>
            string.Equals(value, implied.ToString(), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A null provider makes HasActivePermission false for every permission.
    /// </summary>
    public static void ConfigureActivePermissionProvider(Func<OrganizationPermission, bool>? provider) => _activePermissionProvider = provider;

    public static bool HasActivePermission(OrganizationPermission permission) => _activePermissionProvider?.Invoke(permission) == true;

    /// <summary>
    /// Returns the first membership whose primary domain matches, ignoring case. A null session or
    /// no match gives null.
    /// </summary>
    public static CloudSessionOrganization? FindMembership(CloudSession? session, string? domain)
    {
        if (session is null)
        {
            return null;
        }

        return session.Organizations.FirstOrDefault(item =>
            string.Equals(item.PrimaryDomain, domain, StringComparison.OrdinalIgnoreCase));
    }
}

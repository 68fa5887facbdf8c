using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

public sealed class AuthorizationTests
{
    [Fact]
    public void A_disabled_task_permission_is_refused_even_to_an_owner()
    {
        // A disabled task permission outranks the Owner role; other permissions are still granted.
        var owner = new CloudSessionOrganization { Role = "Owner", DisabledTaskPermissions = ["UsersSuspend"] };

        Assert.True(OrganizationPermissionService.HasPermission(owner, OrganizationPermission.GroupsChange));
        Assert.False(OrganizationPermissionService.HasPermission(owner, OrganizationPermission.UsersSuspend));
    }

    [Fact]
    public void A_change_permission_grants_its_view_but_not_the_reverse()
    {
        // GroupsChange implies GroupsView, but DriveFilesView does not grant DriveFilesChange.
        // ViewSensitiveUsersDirectory is granted by neither.
        var member = new CloudSessionOrganization { Role = "Member", Permissions = ["GroupsChange", "DriveFilesView"] };

        Assert.True(OrganizationPermissionService.HasPermission(member, OrganizationPermission.GroupsView));
        Assert.False(OrganizationPermissionService.HasPermission(member, OrganizationPermission.DriveFilesChange));
        Assert.False(OrganizationPermissionService.HasPermission(member, OrganizationPermission.ViewSensitiveUsersDirectory));
    }
}

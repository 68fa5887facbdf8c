/*
 * Declares the directory user listing for an organization. The optional OrganizationPermission
 * argument defaults to null.
 */
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Admin;

public interface IUserAdminService
{
    Task<IReadOnlyList<DirectoryUser>> GetUsersAsync(
        OrganizationProfile organization,
        OrganizationPermission? requiredPermission = null,
        CancellationToken cancellationToken = default);
}

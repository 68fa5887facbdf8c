/*
 * Records for one Drive permission entry and one shared drive, with every field held as a string.
 */
namespace WorkspaceAdminTools.Models.Admin;

public sealed record WorkspaceDrivePermission(
    string Id,
    string Type,
    string Email,
    string Role,
    string DisplayName);

public sealed record WorkspaceSharedDrive(
    string Id,
    string Name,
    string Created,
    string Hidden);

/*
 * Only the Owner role, compared case-insensitively, may manage notifications.
 */
namespace WorkspaceAdminTools.Services.Authorization;

public static class OrganizationNotificationAccessPolicy
{
    public static bool CanManageNotifications(string role) =>
        string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase);
}

/*
 * Lists the four severity levels a notification can carry.
 */
namespace WorkspaceAdminTools.Services.Notifications;

public enum NotificationType
{
    Success,
    Information,
    Warning,
    Error
}

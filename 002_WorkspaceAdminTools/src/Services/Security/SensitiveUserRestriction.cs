/*
 * Names each restrictable task, grouped by area: user suspension, Gmail settings, group
 * membership, calendar, Drive and shared drives.
 */
namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Tareas que una organización puede elegir restringir sobre usuarios protegidos.
/// </summary>
public enum SensitiveUserRestriction
{
    UsersSuspend,
    GmailDelegationChange,
    GmailVacationChange,
    GmailForwardingChange,
    GmailSendAsChange,
    GmailSignatureChange,
    GmailFiltersChange,
    GmailProtocolsChange,
    GroupMembershipChange,
    CalendarPermissionsChange,
    CalendarEventsDelete,
    /// <summary>
    /// Drive files, permissions and limited access each have a View member and a Change member.
    /// </summary>
    DriveFilesView,
    DriveFilesChange,
    DrivePermissionsView,
    DrivePermissionsChange,
    DriveRestrictSharing,
    DriveLimitedAccessView,
    DriveLimitedAccessChange,
    SharedDriveMembershipChange
}

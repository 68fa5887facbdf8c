/*
 * Declares calendar free/busy sharing calls for one user and destination domain. Each call returns
 * a CalendarFreeBusyResult, and SupportsCalendarAcl exposes a capability flag.
 */
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.Core.Sync;

public interface ICalendarSharingConnector
{
    bool SupportsCalendarAcl { get; }

    Task<CalendarFreeBusyResult> GetFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain);

    Task<CalendarFreeBusyResult> EnsureFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        bool suppressNotifications = true);

    /// <summary>
    /// Unlike the read and ensure calls, removal also takes an ACL rule id.
    /// </summary>
    Task<CalendarFreeBusyResult> RemoveManagedFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        string aclRuleId);
}

/*
 * Lists the states of calendar free/busy sharing setup, from not configured through pending to
 * enabled, failed or removed.
 */
namespace WorkspaceAdminTools.Core.Models;

public enum CalendarFreeBusyStatus
{
    NotConfigured,
    Pending,
    Enabled,
    AlreadyEnabled,
    ExistingBroaderAccess,
    Failed,
    Removed,
    Unsupported
}

/*
 * Declares saving and looking up a CalendarSyncState, keyed by source organization, source email
 * and destination organization. The lookup may return null.
 */
using WorkspaceAdminTools.Models.History;

namespace WorkspaceAdminTools.Services.History;

public interface ICalendarSyncStateStore
{
    Task SaveCalendarStateAsync(CalendarSyncState state);

    Task<CalendarSyncState?> GetCalendarStateAsync(
        Guid sourceOrganizationId,
        string sourceUserEmail,
        Guid destinationOrganizationId);
}

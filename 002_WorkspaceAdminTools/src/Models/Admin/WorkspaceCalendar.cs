/*
 * Holds one calendar's id, name, access role, time zone and primary flag.
 */
namespace WorkspaceAdminTools.Models.Admin;

public sealed record WorkspaceCalendar(
    string Id,
    string Name,
    string AccessRole,
    string TimeZone,
    bool Primary);

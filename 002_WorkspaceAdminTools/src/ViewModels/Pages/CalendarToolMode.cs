/*
 * Lists the modes of the calendar tool page.
 */
namespace WorkspaceAdminTools.ViewModels.Pages;

public enum CalendarToolMode
{
    Permissions,
    UserCalendars,
    Resources,
    Events
}

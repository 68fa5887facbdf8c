/*
 * Chooses whether calendar sync is off or shares free/busy.
 */
namespace WorkspaceAdminTools.Views.Dialogs;

public enum CalendarSyncMode
{
    None,
    FreeBusy
}

/*
 * Lists the three recipient groups for lifecycle reminders.
 */
namespace WorkspaceAdminTools.Services.Governance;

public enum LifecycleReminderAudience
{
    GenericIdOwner,
    AssignedPmAndPmo,
    WatAdminsAndOwnersInformationOnly
}

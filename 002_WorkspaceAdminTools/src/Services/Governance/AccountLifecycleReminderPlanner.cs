/*
 * Turns a governed account's target date into four dated reminders: three decision reminders
 * counted back in business days through BusinessDayService, then one information-only reminder.
 * Generic accounts without a shutdown date get no reminders.
 */
namespace WorkspaceAdminTools.Services.Governance;

/// <summary>
/// Builds the reminder cadence for governed generic and freelancer accounts:
/// decision reminders five, two and one business days before the target date,
/// plus an information-only reminder one business day before it.
/// </summary>
public static class AccountLifecycleReminderPlanner
{
    /// <summary>
    /// This order sets the list order. For a Wednesday target, 5 gives the previous Wednesday, 2
    /// gives Monday and 1 gives Tuesday.
    /// </summary>
    private static readonly int[] DecisionOffsets = [5, 2, 1];

    public static IReadOnlyList<LifecycleReminder> Plan(GenericIdGovernance account)
    {
        // With no shutdown date there is nothing to plan, so an empty list comes back and Build is
        // never called.
        if (account.OptionalShutdownDate is null)
            return [];

        return Build(
            GovernedAccountKind.GenericId,
            account.Email,
            account.OptionalShutdownDate.Value,
            LifecycleReminderAudience.GenericIdOwner);
    }

    public static IReadOnlyList<LifecycleReminder> Plan(FreelancerGovernance account)
        => Build(
            GovernedAccountKind.Freelancer,
            account.Email,
            account.ExpectedDeactivationDate,
            LifecycleReminderAudience.AssignedPmAndPmo);

    private static IReadOnlyList<LifecycleReminder> Build(
        GovernedAccountKind kind,
        string email,
        DateOnly targetDate,
        LifecycleReminderAudience decisionAudience)
    {
        var reminders = new List<LifecycleReminder>();
        foreach (var offset in DecisionOffsets)
        {
            reminders.Add(new LifecycleReminder(
                kind,
                email,
                BusinessDayService.SubtractBusinessDays(targetDate, offset),
                offset,
                decisionAudience,
                true));
        }

        // This reminder lands on the same date as the offset-1 decision reminder. It goes to a
        // different audience and has DecisionAllowed set to false.
        reminders.Add(new LifecycleReminder(
            kind,
            email,
            BusinessDayService.SubtractBusinessDays(targetDate, 1),
            1,
            LifecycleReminderAudience.WatAdminsAndOwnersInformationOnly,
            false));

        return reminders;
    }
}

/*
 * One dated reminder; the planner sets DecisionAllowed false only on the information-only reminder
 * it adds last.
 */
namespace WorkspaceAdminTools.Services.Governance;

public sealed record LifecycleReminder(
    GovernedAccountKind Kind,
    string AccountEmail,
    DateOnly ActionDate,
    int BusinessDaysBefore,
    LifecycleReminderAudience Audience,
    bool DecisionAllowed);

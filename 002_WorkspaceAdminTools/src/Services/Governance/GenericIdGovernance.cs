/*
 * Describes a generic account; the reminder planner reads Email and OptionalShutdownDate, and
 * plans nothing when that date is null.
 */
namespace WorkspaceAdminTools.Services.Governance;

public sealed record GenericIdGovernance(
    string Email,
    string DisplayName,
    string Purpose,
    string OwnerEmail,
    string ManagementGroupId,
    DateOnly CreatedDate,
    DateOnly? LastNeedValidated,
    int ValidationFrequencyDays,
    DateOnly? OptionalShutdownDate,
    string Notes);

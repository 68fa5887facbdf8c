/*
 * Holds a freelancer's details; the reminder planner reads Email and ExpectedDeactivationDate,
 * which it always uses as the target date.
 */
namespace WorkspaceAdminTools.Services.Governance;

public sealed record FreelancerGovernance(
    string Email,
    string DisplayName,
    string AssignedPmEmail,
    IReadOnlyList<string> PmoEmails,
    string ManagementGroupId,
    DateOnly StartDate,
    DateOnly ExpectedDeactivationDate,
    string Purpose,
    string Notes);

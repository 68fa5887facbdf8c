/*
 * Distinguishes the two governed account kinds: generic ID and freelancer.
 */
namespace WorkspaceAdminTools.Services.Governance;

public enum GovernedAccountKind
{
    GenericId,
    Freelancer
}

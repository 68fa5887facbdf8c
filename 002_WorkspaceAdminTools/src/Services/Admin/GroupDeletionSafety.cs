/*
 * Predicates guarding deletion: a failed result with exit code 404 counts as already deleted. A
 * group matches only when the lookup succeeded and the verified id is non-blank and equals the
 * group's id.
 */
using WorkspaceAdminTools.Models.Admin;
using OperationResult = WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult;

namespace WorkspaceAdminTools.Services.Admin;

internal static class GroupDeletionSafety
{
    internal static bool IsAlreadyDeleted(OperationResult result) =>
        !result.Success && result.ExitCode == 404;

    internal static bool MatchesVerifiedGroup(
        string verifiedId,
        WorkspaceGroup? group,
        bool lookupSucceeded) =>
        lookupSucceeded &&
        !string.IsNullOrWhiteSpace(verifiedId) &&
        group != null &&
        group.Id == verifiedId;
}

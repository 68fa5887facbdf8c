/*
 * Deletes group addresses one at a time through the supplied delete callback and hands one outcome
 * per address to report. validate runs before and after each delete, so a check that throws stops
 * the batch between items. Cancellation and access-denied exceptions propagate; any other
 * exception becomes a failed outcome.
 */
using WorkspaceAdminTools.Models.Admin;
using OperationResult = WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult;

namespace WorkspaceAdminTools.Services.Admin;

internal sealed record GroupDeletionOutcome(
    string Email,
    bool Deleted,
    string Error,
    bool Skipped = false);

internal static class GroupBulkDeletion
{
    internal static async Task RunAsync(
        IEnumerable<string> addresses,
        Func<string, Task<OperationResult>> delete,
        Action validate,
        Action<GroupDeletionOutcome> report)
    {
        var distinct = addresses.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var email in distinct)
        {
            validate();
            GroupDeletionOutcome outcome;
            try
            {
                var result = await delete(email);
                validate();
                // A failed result with exit code 404 is reported as skipped, not as an error.
                if (GroupDeletionSafety.IsAlreadyDeleted(result))
                    outcome = new GroupDeletionOutcome(email, false, "Already deleted — skipped", true);
                else
                    outcome = new GroupDeletionOutcome(email, result.Success, result.StandardError);
            }
            catch (OperationCanceledException) { throw; }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception exception)
            {
                outcome = new GroupDeletionOutcome(email, false, exception.Message);
            }
            report(outcome);
        }
    }
}

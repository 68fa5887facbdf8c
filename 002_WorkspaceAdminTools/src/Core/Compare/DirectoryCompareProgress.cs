/*
 * Progress report for a directory comparison: count of items completed, the total count, and a
 * status message.
 */
namespace WorkspaceAdminTools.Core.Compare;

public sealed record DirectoryCompareProgress(
    int Completed,
    int Total,
    string Message);

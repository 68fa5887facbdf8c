/*
 * Records the outcome of admin operations: one record for a single command run, and one for each
 * row of a bulk action.
 */
namespace WorkspaceAdminTools.Models.Admin;

public sealed record AdministrativeOperationResult(
    bool Success,
    int ExitCode,
    string StandardOutput,
    string StandardError,
    string CommandPreview,
    string ConnectorMethod,
    TimeSpan? RetryAfter = null);

public sealed record BulkAdminResult(
    string User,
    string Action,
    string Target,
    string Result,
    string Details);

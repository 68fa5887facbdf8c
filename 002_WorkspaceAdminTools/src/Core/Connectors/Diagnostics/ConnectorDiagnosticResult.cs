/*
 * Outcome of one diagnostic check, with helpers for display and for deciding pass or problem.
 */
namespace WorkspaceAdminTools.Core.Connectors.Diagnostics;

public sealed class ConnectorDiagnosticResult
{
    public string Key { get; init; } = "";

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    public ConnectorDiagnosticStatus Status { get; init; }

    public string Message { get; init; } = "";

    public string SuggestedAction { get; init; } = "";

    public bool IsRequired { get; init; } = true;

    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// Shows the completion time in the user's local time zone using the culture's short date and
    /// time pattern, or an empty string when the check has not completed.
    /// </summary>
    public string CompletedAtDisplay =>
        CompletedAt?.ToLocalTime().ToString("g") ?? "";

    public bool Passed => Status == ConnectorDiagnosticStatus.Passed;

    /// <summary>
    /// Only Warning and Failed count as problems, so a status other than these and Passed is
    /// neither a pass nor a problem.
    /// </summary>
    public bool HasProblem =>
        Status == ConnectorDiagnosticStatus.Warning ||
        Status == ConnectorDiagnosticStatus.Failed;
}

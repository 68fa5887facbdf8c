/*
 * Defines the states of a diagnostic check and a contract that runs the checks for a context,
 * returning a list of results and accepting cancellation.
 */
namespace WorkspaceAdminTools.Core.Connectors.Diagnostics;

public enum ConnectorDiagnosticStatus
{
    NotRun,
    Running,
    Passed,
    Warning,
    Failed
}

public interface IConnectorDiagnostics
{
    Task<IReadOnlyList<ConnectorDiagnosticResult>> RunDiagnosticsAsync(
        ConnectorDiagnosticContext context,
        CancellationToken cancellationToken = default);
}

/*
 * Input for connector diagnostics: the organization to test, plus switches that enable write tests
 * and destructive tests.
 */
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Core.Connectors.Diagnostics;

public sealed class ConnectorDiagnosticContext
{
    public required OrganizationProfile Organization { get; init; }

    public bool IncludeWriteTests { get; init; }

    public bool IncludeDestructiveTests { get; init; }
}

/*
 * Immutable connector choice; ToString returns DisplayName, so converting an option to a string
 * gives its label.
 */
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Models.Organizations;

public sealed class ConnectorOption
{
    public string DisplayName { get; init; } = string.Empty;
    public ConnectorType ConnectorType { get; init; }
    public string Description { get; init; } = string.Empty;
    public override string ToString() => DisplayName;
}

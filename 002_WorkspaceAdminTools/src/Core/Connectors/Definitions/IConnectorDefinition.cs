/*
 * Describes a connector type for display and setup: its name, description, capabilities and the
 * fields that setup asks for.
 */
namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public interface IConnectorDefinition
{
    ConnectorType ConnectorType { get; }

    string DisplayName { get; }

    string Description { get; }

    ConnectorCapabilities Capabilities { get; }

    IReadOnlyList<ConnectorSetupField> SetupFields { get; }
}

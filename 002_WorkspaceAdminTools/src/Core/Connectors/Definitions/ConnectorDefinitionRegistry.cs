/*
 * Registry holding the two built-in connector definitions, Google API and GAM. Each registry
 * instance creates its own definitions and looks them up by ConnectorType.
 */
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public sealed class ConnectorDefinitionRegistry
{
    private readonly IReadOnlyList<IConnectorDefinition> _definitions;

    public ConnectorDefinitionRegistry()
    {
        _definitions =
        [
            new GoogleApiConnectorDefinition(),
            new GamConnectorDefinition()
        ];
    }

    public IReadOnlyList<IConnectorDefinition> GetAll()
    {
        // Returns a new array sorted by DisplayName, so "GAM" comes before "Google Workspace API"
        // whatever order the list was built in.
        return _definitions
            .OrderBy(definition => definition.DisplayName)
            .ToArray();
    }

    public IReadOnlyList<IConnectorDefinition> GetEnabled()
    {
        // No filtering happens here; every registered definition is treated as enabled.
        return GetAll();
    }

    public IConnectorDefinition Get(ConnectorType connectorType)
    {
        IConnectorDefinition? definition = _definitions
            .FirstOrDefault(item => item.ConnectorType == connectorType);

        // An unregistered type throws instead of returning null; use TryGet when the type may be
        // absent.
        return definition ??
               throw new InvalidOperationException(
                   $"No connector definition is registered for {connectorType}.");
    }

    public bool TryGet(
        ConnectorType connectorType,
        out IConnectorDefinition definition)
    {
        // The null-forgiving operator hides the fact that definition is null whenever this method
        // returns false.
        definition = _definitions
            .FirstOrDefault(item => item.ConnectorType == connectorType)!;

        return definition is not null;
    }
}

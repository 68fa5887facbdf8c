/*
 * Builds an IOrganizationConnector from a ConnectorConfiguration by wrapping the configuration in
 * a new Organization and handing it to the chosen connector.
 */
using WorkspaceAdminTools.Core.Configuration;
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.Core.Connectors;

public static class ConnectorFactory
{
    public static IOrganizationConnector Create(ConnectorConfiguration configuration)
    {
        // Only GoogleApi and Gam are handled; any other ConnectorType value throws
        // NotSupportedException.
        return configuration.ConnectorType switch
        {
            ConnectorType.GoogleApi => new GoogleApiConnector(new Organization
            {
                Configuration = configuration
            }),
            ConnectorType.Gam => new GamConnector(new Organization
            {
                Configuration = configuration
            }),
            _ => throw new NotSupportedException($"Unsupported connector: {configuration.ConnectorType}")
        };
    }
}

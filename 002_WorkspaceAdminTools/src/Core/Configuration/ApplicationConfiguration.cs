/*
 * Root settings object holding one connector configuration per organization.
 */
namespace WorkspaceAdminTools.Core.Configuration;

public sealed class ApplicationConfiguration
{
    public List<ConnectorConfiguration> Organizations { get; set; } = [];
}

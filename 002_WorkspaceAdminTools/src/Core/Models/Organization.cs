/*
 * Holds one organization's connector configuration, latest connection result and optional
 * connector under a fresh Guid.
 */
using WorkspaceAdminTools.Core.Configuration;
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Core.Models;

public sealed class Organization
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public ConnectorConfiguration Configuration { get; set; } = new();

    public ConnectionResult Connection { get; set; } = new();

    public IOrganizationConnector? Connector { get; set; }

    /// <summary>
    /// True only when the stored result's state is Connected.
    /// </summary>
    public bool IsConnected => Connection.State == ConnectionState.Connected;
}

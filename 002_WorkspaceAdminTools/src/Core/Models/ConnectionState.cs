/*
 * Lists connection states, from not configured through connecting to connected, warning or error.
 */
namespace WorkspaceAdminTools.Core.Models;

public enum ConnectionState
{
    NotConfigured,
    Connecting,
    Connected,
    Warning,
    Error
}

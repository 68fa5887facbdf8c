/*
 * Mutable result of a connection check: the state, a message, the local check time, and the
 * domain, customer and authenticated user when known.
 */
namespace WorkspaceAdminTools.Core.Models;

public sealed class ConnectionResult
{
    public ConnectionState State { get; set; }
    public string Message { get; set; } = "";

    public DateTimeOffset CheckedAt { get; set; } = DateTimeOffset.Now;

    public string? Domain { get; set; }
    public string? CustomerId { get; set; }
    public string? AuthenticatedUser { get; set; }
}

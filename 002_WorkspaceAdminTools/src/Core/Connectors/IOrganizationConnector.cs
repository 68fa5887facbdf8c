/*
 * Defines the connector kinds and the operations that a connected organization source offers:
 * testing the connection, reading users and shared contacts, writing or deleting contacts and
 * disconnecting.
 */
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.Core.Connectors;

public enum ConnectorType
{
    GoogleApi,
    Gam
}

public interface IOrganizationConnector
{
    Task<ConnectionResult> TestConnectionAsync();
    Task<IReadOnlyList<DirectoryUser>> GetUsersAsync();
    Task<IReadOnlyList<SharedContact>> GetSharedContactsAsync();
    Task PushSharedContactsAsync(IReadOnlyList<SharedContact> contacts);
    /// <summary>
    /// Applies a batch of contact write requests, reports to the optional progress sink when one is
    /// given, and returns a write result.
    /// </summary>
    Task<SharedContactWriteResult> ApplySharedContactChangesAsync(
        IReadOnlyList<SharedContactWriteRequest> changes,
        IProgress<Sync.SharedContactSyncProgress>? progress = null);
    Task DeleteSharedContactAsync(SharedContact contact);
    Task DisconnectAsync();
}

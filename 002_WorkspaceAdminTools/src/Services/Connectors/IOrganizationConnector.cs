/*
 * Declares a connector for one connection method, which Method identifies. Every call takes an
 * OrganizationConfiguration and an optional cancellation token. The calls test connectivity, read
 * directory users, and list, create, update or delete shared contacts.
 */
using WorkspaceAdminTools.Models;

namespace WorkspaceAdminTools.Services.Connectors;

public interface IOrganizationConnector
{
    ConnectionMethod Method { get; }

    /// <summary>
    /// Reports through a ConnectionTestResult rather than a plain bool.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(
        OrganizationConfiguration organization,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Directory users and shared contacts both use the DirectoryPerson type.
    /// </summary>
    Task<IReadOnlyList<DirectoryPerson>> GetDirectoryUsersAsync(
        OrganizationConfiguration organization,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DirectoryPerson>> GetSharedContactsAsync(
        OrganizationConfiguration organization,
        CancellationToken cancellationToken = default);

    Task CreateSharedContactAsync(
        OrganizationConfiguration organization,
        DirectoryPerson contact,
        CancellationToken cancellationToken = default);

    Task UpdateSharedContactAsync(
        OrganizationConfiguration organization,
        DirectoryPerson contact,
        CancellationToken cancellationToken = default);

    Task DeleteSharedContactAsync(
        OrganizationConfiguration organization,
        DirectoryPerson contact,
        CancellationToken cancellationToken = default);
}

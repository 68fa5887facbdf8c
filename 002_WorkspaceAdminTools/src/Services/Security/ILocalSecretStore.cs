/*
 * Declares an async byte-array store keyed by string. The result of GetAsync is nullable.
 */
namespace WorkspaceAdminTools.Services.Security;

public interface ILocalSecretStore
{
    Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}

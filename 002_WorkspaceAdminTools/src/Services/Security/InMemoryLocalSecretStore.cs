/*
 * Keeps secrets in a process-local dictionary with ordinal key matching. Arrays are copied on both
 * store and read, so callers cannot change stored bytes through a shared reference, and nothing
 * survives the process.
 */
namespace WorkspaceAdminTools.Services.Security;

/// <summary>Non-persistent test double for deterministic secure-storage contract tests.</summary>
public sealed class InMemoryLocalSecretStore : ILocalSecretStore
{
    private readonly Dictionary<string, byte[]> _values = new(StringComparer.Ordinal);
    public Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(_values.TryGetValue(key, out var value) ? value.ToArray() : null);
    public Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default)
    {
        _values[key] = value.ToArray();
        return Task.CompletedTask;
    }
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        // Deleting a missing key is a no-op.
        _values.Remove(key);
        return Task.CompletedTask;
    }
}

using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Keeps the values of session credentials (the Google sign-in tokens) in memory after the first
/// read, so the OS store is asked once per session; every other key goes straight to the inner
/// store. Writes and deletes always reach the inner store.
/// </summary>
internal sealed class SessionCachingSecretStore(ILocalSecretStore inner, Func<string, bool> isCached) : ILocalSecretStore
{
    private readonly ConcurrentDictionary<string, byte[]?> _cache = new(StringComparer.Ordinal);

    public static bool IsSessionCredential(string key) =>
        key.StartsWith(WorkspaceAdminTools.Services.Identity.SecureGoogleTokenDataStore.KeyPrefix, StringComparison.Ordinal);

    public async Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        if (!isCached(key)) return await inner.GetAsync(key, cancellationToken).ConfigureAwait(false);
        if (_cache.TryGetValue(key, out var cached)) return cached?.ToArray();
        var value = await inner.GetAsync(key, cancellationToken).ConfigureAwait(false);
        _cache[key] = value?.ToArray();
        return value;
    }

    public async Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default)
    {
        Forget(key);
        await inner.SetAsync(key, value, cancellationToken).ConfigureAwait(false);
        if (isCached(key)) _cache[key] = value.ToArray();
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        Forget(key);
        await inner.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
    }

    private void Forget(string key)
    {
        if (_cache.TryRemove(key, out var old) && old is not null) CryptographicOperations.ZeroMemory(old);
    }
}

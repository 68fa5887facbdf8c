/*
 * Keeps every secret as one entry in a single versioned JSON map, stored as one item of an
 * underlying ILocalSecretStore, and moves per-key items into that map the first time each key is
 * read. Every change re-reads the stored item and compares it before being accepted. A
 * SemaphoreSlim orders calls within one instance, and an exclusively opened lock file orders
 * writers across processes. Session-credential entries are also held in memory, and that copy is
 * cleared on each Set or Delete.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Security;

internal sealed class ConsolidatedKeychainSecretStore : ILocalSecretStore
{
    internal const string VaultItem = "wat-secure-vault-v1";
    private readonly ILocalSecretStore _keychain;
    private readonly string _lockDirectory;
    /// <summary>
    /// Holds only session-credential entries, each in its own array copy, so ClearCache can zero
    /// them without touching a vault read from storage. Null means nothing is cached.
    /// </summary>
    private Vault? _credentials;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ConsolidatedKeychainSecretStore(ILocalSecretStore keychain, string? lockDirectory = null)
    {
        _keychain = keychain;
        _lockDirectory = lockDirectory ?? Path.Combine(LocalStoragePermissions.ApplicationDataDirectory,
            "keychain-locks");
    }

    /// <summary>
    /// Every allowed key resolves to VaultItem. The reserved name is refused because
    /// RemoveLegacyAsync deletes the underlying item named by the key, and for this name that would
    /// be the consolidated item itself.
    /// </summary>
    private static string Item(string key)
    {
        if (key == VaultItem) throw new ArgumentException("This name is reserved for WAT secure storage.", nameof(key));
        return VaultItem;
    }

    public async Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        string item = Item(key);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = SessionCachingSecretStore.IsSessionCredential(key) && _credentials is not null
                ? _credentials
                : await ReadAsync(item, cancellationToken).ConfigureAwait(false);
            // A null value is an entry written by DeleteAsync. It returns null without consulting
            // the per-key item, so a deleted secret is never migrated back.
            if (current.Entries.TryGetValue(key, out byte[]? value))
            {
                if (SessionCachingSecretStore.IsSessionCredential(key)) Cache(current);
                return value?.ToArray();
            }

            // The key was not found, so the code takes the cross-process lock and reads again,
            // because another process may have migrated the key in the meantime.
            using var locked = await LockAsync(item, cancellationToken).ConfigureAwait(false);
            current = await ReadAsync(item, cancellationToken).ConfigureAwait(false);
            if (!current.Entries.TryGetValue(key, out value))
            {
                // The code falls back to the per-key item. If it exists, it is copied in, written,
                // verified and then deleted. The fetched bytes are zeroed in every case, and the
                // returned value comes from the verified vault.
                value = await _keychain.GetAsync(key, cancellationToken).ConfigureAwait(false);
                if (value is null) return null;
                try
                {
                    current.Entries[key] = (byte[])value.Clone();
                    current = await WriteVerifiedAsync(item, current, key, value, cancellationToken)
                        .ConfigureAwait(false);
                    await RemoveLegacyAsync(key).ConfigureAwait(false);
                }
                finally { CryptographicOperations.ZeroMemory(value); }
                value = current.Entries[key];
            }
            if (SessionCachingSecretStore.IsSessionCredential(key)) Cache(current);
            return value?.ToArray();
        }
        finally { _gate.Release(); }
    }

    public Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default) =>
        ChangeAsync(key, value, cancellationToken);

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) =>
        ChangeAsync(key, null, cancellationToken);

    private async Task ChangeAsync(string key, byte[]? value, CancellationToken cancellationToken)
    {
        string item = Item(key);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Dropping the cache first makes the next GetAsync of a session credential read
            // storage rather than an outdated copy.
            ClearCache();
            using var locked = await LockAsync(item, cancellationToken).ConfigureAwait(false);
            var current = await ReadAsync(item, cancellationToken).ConfigureAwait(false);
            // A delete stores a null entry instead of removing the key, which keeps GetAsync from
            // re-migrating a leftover per-key item.
            current.Entries[key] = value?.ToArray();
            await WriteVerifiedAsync(item, current, key, value, cancellationToken).ConfigureAwait(false);
            await RemoveLegacyAsync(key).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A missing item yields an empty version-1 vault. Invalid JSON, a wrong version or null
    /// Entries throw before any write, so an unparsable item is never overwritten.
    /// </summary>
    private async Task<Vault> ReadAsync(string item, CancellationToken ct)
    {
        byte[]? bytes = await _keychain.GetAsync(item, ct).ConfigureAwait(false);
        if (bytes is null) return new Vault();
        try
        {
            var vault = JsonSerializer.Deserialize<Vault>(bytes);
            if (vault is not { Version: 1, Entries: not null })
                throw new InvalidDataException("WAT's consolidated Keychain item is invalid. Its existing data was preserved.");
            return vault;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("WAT's consolidated Keychain item could not be read. Its existing data was preserved.", exception);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private async Task<Vault> WriteVerifiedAsync(
        string item, Vault current, string key, byte[]? expected, CancellationToken ct)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(current);
        try { await _keychain.SetAsync(item, bytes, ct).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // The check reads the item back. Counts must match, and every entry must be present with
        // the same nullness and bytes, compared in constant time. The changed key must hold the
        // expected value, or null for a delete.
        var verified = await ReadAsync(item, ct).ConfigureAwait(false);
        bool countMatch = verified.Entries.Count == current.Entries.Count;
        foreach (var entry in current.Entries)
        {
            if (!verified.Entries.TryGetValue(entry.Key, out byte[]? actual) ||
                entry.Value is null != actual is null ||
                entry.Value is not null && actual is not null &&
                !CryptographicOperations.FixedTimeEquals(entry.Value, actual))
            {
                countMatch = false;
                break;
            }
        }
        if (!countMatch || !verified.Entries.TryGetValue(key, out byte[]? updated) ||
            expected is null != updated is null ||
            expected is not null && updated is not null &&
            !CryptographicOperations.FixedTimeEquals(expected, updated))
            throw new InvalidDataException(
                "WAT could not verify its consolidated Keychain update. The old entry was preserved.");
        return verified;
    }

    private async Task RemoveLegacyAsync(string key)
    {
        // An InvalidOperationException from the per-key delete is ignored, because the
        // consolidated write has already been verified.
        try { await _keychain.DeleteAsync(key).ConfigureAwait(false); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// If another holder has the file, the open throws IOException. The method retries every 50 ms
    /// until 120 seconds have passed, after which the exception propagates. The lock lasts until
    /// the returned stream is disposed.
    /// </summary>
    private async Task<FileStream> LockAsync(string item, CancellationToken ct)
    {
        LocalStoragePermissions.RestrictDirectory(_lockDirectory);
        string path = Path.Combine(_lockDirectory, item + ".lock");
        long start = Environment.TickCount64;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var stream = new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                try { LocalStoragePermissions.RestrictFile(path); return stream; }
                catch { stream.Dispose(); throw; }
            }
            catch (IOException) when (Environment.TickCount64 - start < 120_000)
            { await Task.Delay(50, ct).ConfigureAwait(false); }
        }
    }
    private void Cache(Vault value)
    {
        // Without the early return, re-caching the cached object would zero the very arrays it is
        // about to copy.
        if (ReferenceEquals(_credentials, value)) return;
        ClearCache();
        _credentials = new Vault
        {
            Entries = value.Entries
                .Where(entry => SessionCachingSecretStore.IsSessionCredential(entry.Key))
                .ToDictionary(entry => entry.Key,
                    entry => entry.Value?.ToArray(), StringComparer.Ordinal)
        };
    }

    private void ClearCache()
    {
        if (_credentials is not null)
        {
            foreach (byte[]? value in _credentials.Entries.Values)
                if (value is not null) CryptographicOperations.ZeroMemory(value);
        }
        _credentials = null;
    }

    private sealed class Vault
    {
        [JsonRequired] public int Version { get; set; } = 1;
        [JsonRequired] public Dictionary<string, byte[]?> Entries { get; set; } =
            new(StringComparer.Ordinal);
    }
}

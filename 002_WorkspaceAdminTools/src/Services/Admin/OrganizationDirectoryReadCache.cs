/*
 * Shares one asynchronous directory load among callers that ask for the same organization id,
 * profile content and access string, and keeps its result for a fixed lifetime. GetAsync picks or
 * creates an entry under one lock and starts the load through a Lazy outside that lock. LoadAsync
 * then stamps the entry as completed, or removes it on failure or when the result is judged not
 * cacheable.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Caches directory reads per organization, configuration and access level.</summary>
internal sealed class OrganizationDirectoryReadCache<T>
{
    private readonly TimeSpan _lifetime;
    private readonly object _sync = new();
    private readonly Dictionary<(Guid Key, string Configuration, string Access), Entry> _entries = new();

    public OrganizationDirectoryReadCache(TimeSpan lifetime) => _lifetime = lifetime;

    /// <summary>
    /// Profiles that serialize to identical JSON share this 64-character hex key, and a change to
    /// any serialized property gives a new entry.
    /// </summary>
    internal static string ConfigurationKey(OrganizationProfile profile)
    {
        return Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(profile)));
    }

    internal Task<T> GetAsync(
        OrganizationProfile profile,
        string access,
        Func<OrganizationProfile, Task<T>> load,
        CancellationToken cancellationToken = default,
        Func<T, bool>? cacheable = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = profile.Clone();
        var key = (snapshot.Id, ConfigurationKey(snapshot), access);
        Entry? captured;
        lock (_sync)
        {
            // An entry still loading has no CompletedUtc and is always reused. With a 5-minute
            // lifetime, an entry completed 3 minutes ago is reused and one completed 6 minutes ago
            // is replaced.
            if (_entries.TryGetValue(key, out var existing) &&
                (!existing.CompletedUtc.HasValue ||
                 DateTimeOffset.UtcNow - existing.CompletedUtc.Value < _lifetime))
                captured = existing;
            else
            {
                // At 128 entries all of them are dropped, running loads included, but the callers
                // of those loads still receive their results.
                if (_entries.Count >= 128)
                    _entries.Clear();
                // The placeholder lets the factory lambda capture the entry it belongs to before
                // Load is assigned.
                captured = new Entry { Load = null! };
                captured.Load = new Lazy<Task<T>>(
                    () => LoadAsync(key, captured, snapshot, load, cacheable),
                    LazyThreadSafetyMode.ExecutionAndPublication);
                _entries[key] = captured;
            }
        }

        // WaitAsync cancels only this caller's wait, while the shared load keeps running for
        // everyone else.
        return captured.Load.Value.WaitAsync(cancellationToken);
    }

    private async Task<T> LoadAsync(
        (Guid Key, string Configuration, string Access) key,
        Entry entry,
        OrganizationProfile snapshot,
        Func<OrganizationProfile, Task<T>> load,
        Func<T, bool>? cacheable)
    {
        try
        {
            var value = await load(snapshot).ConfigureAwait(false);
            lock (_sync)
                if (_entries.TryGetValue(key, out var current) &&
                    ReferenceEquals(current, entry))
                {
                    if (cacheable?.Invoke(value) == false)
                        _entries.Remove(key);
                    else
                        entry.CompletedUtc = DateTimeOffset.UtcNow;
                }
            return value;
        }
        catch
        {
            // Removing a failed entry makes the next call retry instead of rethrowing the cached
            // fault.
            lock (_sync)
                if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                    _entries.Remove(key);

            throw;
        }
    }

    internal void Invalidate(Guid organizationId)
    {
        lock (_sync)
            foreach (var key in new List<(Guid Key, string Configuration, string Access)>(_entries.Keys))
                if (key.Key == organizationId)
                    _entries.Remove(key);
    }

    internal void Clear()
    {
        lock (_sync)
            _entries.Clear();
    }

    private sealed class Entry
    {
        internal required Lazy<Task<T>> Load;
        internal DateTimeOffset? CompletedUtc;
    }
}

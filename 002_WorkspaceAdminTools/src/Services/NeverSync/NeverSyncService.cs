/*
 * Keeps a Never Sync list of entries (WatId, email, reason) in the cloud, with one copy per
 * resolved organization, and caches the merged list for the life of the instance. LoadAsync
 * fetches every target's list and merges them. It folds in a legacy local JSON file once,
 * normalizes the result, and pushes it back to each target whose list differs, so the targets
 * converge. SaveAsync replaces every target's list and raises the static Changed event. Normalize
 * defines the identity, deduplication and ordering used by both paths.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.NeverSync;

public sealed class NeverSyncService
{
    private readonly SemaphoreSlim _cacheGate = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private IReadOnlyList<NeverSyncEntry>? _sessionCache;
    private DateTimeOffset? _sessionCacheLoadedAt;

    public DateTimeOffset? SessionCacheLoadedAt => _sessionCacheLoadedAt;

    /// <summary>
    /// This is static, so subscribers hear saves made through any instance. Only SaveAsync raises
    /// it.
    /// </summary>
    public static event EventHandler? Changed;

    public NeverSyncService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WorkspaceAdminTools");
        FilePath = Path.Combine(folder, "never-sync.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// When this marker exists, LoadAsync skips the legacy local file entirely.
    /// </summary>
    private string MigrationMarkerPath => FilePath + ".server-migrated";

    public async Task<IReadOnlyList<NeverSyncEntry>> LoadAsync(CancellationToken cancellationToken = default, bool forceRefresh = false)
    {
        // The unlocked fast path returns the cached list without waiting on the gate.
        if (!forceRefresh && _sessionCache is not null)
        {
            return _sessionCache;
        }

        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            // A caller that waited on the gate while another caller filled the cache reuses that
            // result here instead of fetching again.
            if (!forceRefresh && _sessionCache is not null)
            {
                return _sessionCache;
            }

            var (client, targets) = ResolveCloudTargets();
            // WhenAll returns results in target order, so perTargetEntries[index] lines up with
            // targets[index] in the loop below.
            var perTargetEntries = await Task.WhenAll(targets.Select(target =>
                client.GetNeverSyncEntriesAsync(target.OrganizationId, cancellationToken)));
            var merged = new List<NeverSyncEntry>();
            foreach (var entries in perTargetEntries)
            {
                merged.AddRange(entries);
            }
            // The legacy local file is used only when no organization holds entries yet, but the
            // marker is written either way once the cloud writes succeed.
            var legacyConsulted = false;
            if (!File.Exists(MigrationMarkerPath) && File.Exists(FilePath))
            {
                var local = await LoadLegacyLocalAsync(cancellationToken);
                if (merged.Count == 0 && local.Count > 0)
                {
                    merged.AddRange(Normalize(local));
                }
                legacyConsulted = true;
            }

            // Merging several organizations can produce duplicates; Normalize keeps the first one
            // seen, in target order.
            var normalized = Normalize(merged);
            var replacementTasks = new List<Task>();
            for (var index = 0; index < targets.Count; index++)
            {
                // Each target's list is normalized before the comparison, so casing or whitespace
                // differences alone cause no write. For example, if target A holds [x] and target
                // B holds [], only B is replaced.
                if (!EntriesEquivalent(Normalize(perTargetEntries[index]), normalized))
                {
                    replacementTasks.Add(client.ReplaceNeverSyncEntriesAsync(
                        targets[index].OrganizationId,
                        normalized,
                        cancellationToken));
                }
            }
            if (replacementTasks.Count > 0)
            {
                await Task.WhenAll(replacementTasks);
            }
            // The marker is written only after every replacement succeeds. If one throws, the next
            // load consults the legacy file again.
            if (legacyConsulted)
            {
                MarkLegacyMigrationComplete();
            }

            // The cache is set only on success, so a failed load leaves it as it was.
            _sessionCache = normalized;
            _sessionCacheLoadedAt = DateTimeOffset.Now;
            return _sessionCache;
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    public void InvalidateSessionCache()
    {
        _sessionCache = null;
        _sessionCacheLoadedAt = null;
    }

    public async Task SaveAsync(IEnumerable<NeverSyncEntry> entries, CancellationToken cancellationToken = default)
    {
        // Every target receives the same normalized array. The cache and the Changed event follow
        // only after all replacements finish, so a failed save leaves the previous cache in place.
        var normalized = Normalize(entries);
        var (client, targets) = ResolveCloudTargets();
        await Task.WhenAll(targets.Select(target =>
            client.ReplaceNeverSyncEntriesAsync(target.OrganizationId, normalized, cancellationToken)));
        _sessionCache = normalized;
        _sessionCacheLoadedAt = DateTimeOffset.Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<HashSet<string>> LoadEmailSetAsync(CancellationToken cancellationToken = default)
    {
        var entries = await LoadAsync(cancellationToken);
        // Entries identified only by WatId, with a blank email, add nothing to the set.
        return entries
            .Select(entry => entry.Email.Trim())
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<string> GetResolvedOrganizationNames()
    {
        var (_, targets) = ResolveCloudTargets();
        return targets.Select(target => target.DisplayName).ToArray();
    }

    private (WorkspaceAuditApiClient Client, IReadOnlyList<CloudNeverSyncTarget> Targets) ResolveCloudTargets()
    {
        var organizations = _organizationContext.Current.DirectorySyncOrganizations
            .Where(organization => organization.IsEnabled)
            .ToArray();
        if (organizations.Length == 0)
        {
            // This fallback is used only when no enabled Directory Sync organization exists.
            organizations = _organizationContext.Current.EnabledOrganizations
                .Where(organization => organization.IsEnabled)
                .ToArray();
        }

        var targets = new List<CloudNeverSyncTarget>();
        foreach (var organization in organizations)
        {
            var organizationId = _organizationContext.ResolveCloudOrganizationId(organization);
            // Cloud IDs are compared case-insensitively, so the first organization with a given ID
            // supplies the display name.
            if (string.IsNullOrWhiteSpace(organizationId) ||
                targets.Any(target => string.Equals(target.OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            targets.Add(new CloudNeverSyncTarget(organization.DisplayName, organizationId));
        }

        if (targets.Count == 0)
        {
            // LoadAsync, SaveAsync and GetResolvedOrganizationNames all surface this exception.
            throw new InvalidOperationException("No authorized Directory Sync organizations are available for the Never Sync list.");
        }

        return (_organizationContext.CreateAuthorizedCloudClient(), targets);
    }

    private static bool EntriesEquivalent(
        IReadOnlyList<NeverSyncEntry> left,
        IReadOnlyList<NeverSyncEntry> right)
    {
        // Two lists match when their counts are equal and each left entry finds a right entry with
        // the same trimmed email (ignoring case) and the same trimmed reason (case-sensitive).
        // WatId, AddedAt and the legacy fields are not compared.
        if (left.Count != right.Count) return false;
        // Several entries may share an email, so they are grouped rather than keyed uniquely.
        var rightByEmail = right
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Email))
            .ToLookup(
                entry => entry.Email.Trim(),
                StringComparer.OrdinalIgnoreCase);
        foreach (var entry in left)
        {
            // A left entry with a blank email finds no group, because blank emails were excluded
            // from the lookup, so the lists count as different.
            if (!rightByEmail[entry.Email.Trim()].Any(other => string.Equals(entry.Reason?.Trim() ?? string.Empty,
                other.Reason?.Trim() ?? string.Empty,
                StringComparison.Ordinal))) return false;
        }

        return true;
    }

    private async Task<IReadOnlyList<NeverSyncEntry>> LoadLegacyLocalAsync(CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(FilePath);
        var legacy = await JsonSerializer.DeserializeAsync<List<NeverSyncEntry>>(stream, _jsonOptions, cancellationToken);
        // A file containing JSON null yields an empty list.
        return legacy ?? [];
    }

    private void MarkLegacyMigrationComplete()
    {
        var folder = Path.GetDirectoryName(MigrationMarkerPath);
        if (!string.IsNullOrWhiteSpace(folder)) LocalStoragePermissions.RestrictDirectory(folder);
        // Only the marker's existence is checked; the UTC timestamp it holds is informational.
        File.WriteAllText(MigrationMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        LocalStoragePermissions.RestrictFile(MigrationMarkerPath);
        try
        {
            var backupPath = FilePath + ".migrated";
            // The legacy file is renamed rather than deleted, and any earlier backup is
            // overwritten.
            File.Move(FilePath, backupPath, overwrite: true);
            LocalStoragePermissions.RestrictFile(backupPath);
        }
        catch { /* The non-secret legacy backup can remain until the next explicit cleanup. */ }
    }

    internal static NeverSyncEntry[] Normalize(IEnumerable<NeverSyncEntry> entries)
    {
        return entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.WatId) || !string.IsNullOrWhiteSpace(entry.Email))
            .GroupBy(entry => string.IsNullOrWhiteSpace(entry.WatId) ? "email:" + entry.Email.Trim() : "wat:" + entry.WatId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(entry => new NeverSyncEntry
            {
                WatId = entry.WatId.Trim(),
                Email = entry.Email.Trim().ToLowerInvariant(),
                Reason = entry.Reason.Trim(),
                AddedAt = entry.AddedAt,
                LegacyRecordId = entry.LegacyRecordId.Trim(),
                LegacyEmail = entry.LegacyEmail.Trim()
            })
            .OrderBy(entry => string.IsNullOrWhiteSpace(entry.WatId) ? entry.Email : entry.WatId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Pairs an organization's display name with its resolved cloud ID.
    /// </summary>
    private sealed record CloudNeverSyncTarget(string DisplayName, string OrganizationId);
}

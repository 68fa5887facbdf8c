/*
 * Keeps a per-organization list of users that must never be synced, stored on the cloud service,
 * with a local JSON file used instead when demo isolation is active. LoadAsync reads every
 * resolved organization's list, merges them, normalizes the result, writes it back to any
 * organization whose copy differs, and caches it for the process. SaveAsync replaces every
 * organization's list and refreshes that cache. A local file from before the server list existed
 * is imported at most once, and only when all server lists are empty; afterwards a marker file
 * stops further imports. Normalize supplies the dedupe, trimming and ordering rules that both
 * paths share.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.NeverSync;

public sealed class NeverSyncService
{
    /// <summary>
    /// Static, so subscribers hear saves from any instance; it is raised after each successful
    /// SaveAsync, with the saving instance as sender.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Lets only one LoadAsync at a time fetch, merge and write back; callers queued behind it
    /// usually find the cache filled and return it.
    /// </summary>
    private readonly SemaphoreSlim _cacheGate = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;

    /// <summary>Snapshot of the effective NeverSync list for this process.</summary>
    private IReadOnlyList<NeverSyncEntry>? _sessionCache;

    /// <summary>
    /// Set together with the cache when a cloud load or save completes, and cleared by
    /// InvalidateSessionCache; the demo path never sets it.
    /// </summary>
    private DateTimeOffset? _sessionCacheLoadedAt;

    public NeverSyncService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools");
        // Resolves to the roaming application-data folder plus
        // WorkspaceAdminTools\never-sync.json; the marker and renamed-file paths are built from
        // it.
        FilePath = Path.Combine(folder, "never-sync.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// Once this file exists, LoadAsync no longer reads the legacy file.
    /// </summary>
    private string MigrationMarkerPath => FilePath + ".server-migrated";

    public DateTimeOffset? SessionCacheLoadedAt => _sessionCacheLoadedAt;

    /// <summary>Loads the organization-scoped server list; migrates a pre-migration local file once.</summary>
    public async Task<IReadOnlyList<NeverSyncEntry>> LoadAsync(
        CancellationToken cancellationToken = default,
        bool forceRefresh = false)
    {
        // Fast path without the gate; forceRefresh skips the cache and fetches the lists again.
        if (!forceRefresh && _sessionCache is not null)
        {
            return _sessionCache;
        }

        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after waiting, because the caller that held the gate may have filled
            // the cache meanwhile.
            if (!forceRefresh && _sessionCache is not null)
            {
                return _sessionCache;
            }

            // Demo mode reads only the local file and returns without caching, so each call
            // rereads it; an absent file gives an empty list.
            if (DemoIsolationGate.IsActive)
            {
                if (!File.Exists(FilePath))
                {
                    return Array.Empty<NeverSyncEntry>();
                }

                return Normalize(await LoadLegacyLocalAsync(cancellationToken));
            }

            var (client, targets) = ResolveCloudTargets();

            // Fetches all organizations in parallel; results keep the order of targets, which the
            // write-back loop relies on by index.
            var perTargetEntries = await Task.WhenAll(targets.Select(target =>
                client.GetNeverSyncEntriesAsync(target.OrganizationId, cancellationToken)));

            // A union of all lists, so an entry found on any organization will be written to those
            // that lack it.
            var merged = new List<NeverSyncEntry>();
            foreach (var entries in perTargetEntries)
            {
                merged.AddRange(entries);
            }

            // The legacy file is imported only when every server list is empty. The marker is
            // written even if the file is not imported, once the cloud writes succeed.
            var legacyConsulted = false;
            if (!File.Exists(MigrationMarkerPath) && File.Exists(FilePath))
            {
                var localEntries = await LoadLegacyLocalAsync(cancellationToken);
                if (merged.Count == 0 && localEntries.Count > 0)
                {
                    merged.AddRange(Normalize(localEntries));
                }

                legacyConsulted = true;
            }

            // Normalizing collapses duplicates across organizations to one entry per key.
            var normalized = Normalize(merged);

            var syncTasks = new List<Task>();
            for (var index = 0; index < targets.Count; index++)
            {
                // Example: organization A holds [x] and B holds []; the merged list is [x], so A
                // is skipped and only B is replaced with [x].
                if (EntriesEquivalent(Normalize(perTargetEntries[index]), normalized))
                {
                    continue;
                }

                syncTasks.Add(client.ReplaceNeverSyncEntriesAsync(
                    targets[index].OrganizationId,
                    normalized,
                    cancellationToken));
            }

            if (syncTasks.Count > 0)
            {
                // If any write fails, the exception skips the marker and the cache, so the next
                // load retries both the sync and the migration.
                await Task.WhenAll(syncTasks);
            }

            if (legacyConsulted)
            {
                MarkLegacyMigrationComplete();
            }

            _sessionCache = normalized;
            _sessionCacheLoadedAt = DateTimeOffset.Now;
            return _sessionCache;
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    /// <summary>
    /// Forces the next LoadAsync to fetch again; it does not take the gate.
    /// </summary>
    public void InvalidateSessionCache()
    {
        _sessionCache = null;
        _sessionCacheLoadedAt = null;
    }

    public async Task SaveAsync(IEnumerable<NeverSyncEntry> entries, CancellationToken cancellationToken = default)
    {
        // Normalizing first means both storage paths receive the same deduplicated, trimmed and
        // sorted entries.
        var normalized = Normalize(entries);

        if (DemoIsolationGate.IsActive)
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Email is not stored, so the file keeps each address as the entry's LegacyEmail.
            foreach (var entry in normalized)
            {
                entry.LegacyEmail = entry.Email;
            }

            await File.WriteAllTextAsync(
                FilePath,
                JsonSerializer.Serialize(normalized, _jsonOptions),
                cancellationToken);
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Throws when no organization resolves; then nothing is written or cached and Changed is
        // not raised.
        var (client, targets) = ResolveCloudTargets();
        // Every target receives the full list; if one replace fails, the cache keeps its previous
        // value even though other targets may already hold the new list.
        await Task.WhenAll(targets.Select(target =>
            client.ReplaceNeverSyncEntriesAsync(target.OrganizationId, normalized, cancellationToken)));
        _sessionCache = normalized;
        _sessionCacheLoadedAt = DateTimeOffset.Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<HashSet<string>> LoadEmailSetAsync(CancellationToken cancellationToken = default)
    {
        var entries = await LoadAsync(cancellationToken);
        return entries
            .Select(entry => entry.Email.Trim())
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// In demo mode names come straight from enabled Directory Sync organizations without resolving
    /// cloud IDs; otherwise they are the targets LoadAsync and SaveAsync use, and this can throw
    /// the same exception.
    /// </summary>
    public IReadOnlyList<string> GetResolvedOrganizationNames()
    {
        if (DemoIsolationGate.IsActive)
        {
            return _organizationContext.Current.DirectorySyncOrganizations
                .Where(organization => organization.IsEnabled)
                .Select(organization => organization.DisplayName)
                .ToArray();
        }

        var (_, targets) = ResolveCloudTargets();
        return targets.Select(target => target.DisplayName).ToArray();
    }

    /// <summary>
    /// Prefers enabled Directory Sync organizations and falls back to enabled organizations only
    /// when there are none.
    /// </summary>
    private (WorkspaceAuditApiClient Client, IReadOnlyList<CloudNeverSyncTarget> Targets) ResolveCloudTargets()
    {
        var organizations = _organizationContext.Current.DirectorySyncOrganizations
            .Where(organization => organization.IsEnabled)
            .ToArray();
        if (organizations.Length == 0)
        {
            organizations = _organizationContext.Current.EnabledOrganizations
                .Where(organization => organization.IsEnabled)
                .ToArray();
        }

        var targets = new List<CloudNeverSyncTarget>();
        foreach (var organization in organizations)
        {
            var organizationId = _organizationContext.ResolveCloudOrganizationId(organization);
            // Organizations without a resolvable cloud ID are skipped rather than failing the
            // whole list.
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                continue;
            }

            // Two organizations mapping to one cloud ID, compared ignoring case, produce one
            // target that keeps the first display name.
            if (targets.Any(target => string.Equals(target.OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            targets.Add(new CloudNeverSyncTarget(organization.DisplayName, organizationId));
        }

        // An empty target list is an error, so the cloud path never returns a successful empty
        // result for lack of organizations.
        if (targets.Count == 0)
        {
            throw new InvalidOperationException(
                "No authorized Directory Sync organizations are available for the Never Sync list.");
        }

        return (_organizationContext.CreateAuthorizedCloudClient(), targets);
    }

    /// <summary>
    /// Returns true only when the counts match and each left entry has a right entry with the same
    /// trimmed email, ignoring case, and the same trimmed reason, compared exactly; WatId and
    /// AddedAt are not compared.
    /// </summary>
    private static bool EntriesEquivalent(
        IReadOnlyList<NeverSyncEntry> left,
        IReadOnlyList<NeverSyncEntry> right)
    {
        // Lists of equal length may hold several entries for one email, so they are grouped
        // rather than keyed uniquely. Normalized input keeps one entry per key, though two WatIds
        // could still share one email.
        if (left.Count != right.Count)
        {
            return false;
        }

        // Right entries with a blank email are left out of the lookup, so a left entry with a
        // blank email finds no match and the result is false.
        var rightByEmail = right
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Email))
            .ToLookup(
                entry => entry.Email.Trim(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var entry in left)
        {
            // A null reason counts as empty, so null and "" compare equal.
            if (!rightByEmail[entry.Email.Trim()].Any(counterpart => string.Equals(
                    entry.Reason?.Trim() ?? string.Empty,
                    counterpart.Reason?.Trim() ?? string.Empty,
                    StringComparison.Ordinal)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the whole legacy file; a JSON null yields an empty list.
    /// </summary>
    private async Task<IReadOnlyList<NeverSyncEntry>> LoadLegacyLocalAsync(CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(FilePath);
        var loaded = await JsonSerializer.DeserializeAsync<List<NeverSyncEntry>>(
            stream,
            _jsonOptions,
            cancellationToken);
        // Email is not stored; an entry keyed by its address has it back from LegacyEmail.
        loaded?.ForEach(entry => entry.Email = entry.LegacyEmail);
        return loaded ?? [];
    }

    private void MarkLegacyMigrationComplete()
    {
        // Directory and file permissions are narrowed by LocalStoragePermissions before and after
        // the marker is written.
        var directory = Path.GetDirectoryName(MigrationMarkerPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            LocalStoragePermissions.RestrictDirectory(directory);
        }

        // Holds the UTC time in round-trip "O" format, though LoadAsync only checks that the file
        // exists.
        File.WriteAllText(MigrationMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        LocalStoragePermissions.RestrictFile(MigrationMarkerPath);
        try
        {
            var renamed = FilePath + ".migrated";
            // Renaming keeps the legacy data beside the marker; overwrite replaces an earlier
            // .migrated file.
            File.Move(FilePath, renamed, overwrite: true);
            LocalStoragePermissions.RestrictFile(renamed);
        }
        catch
        {
            // Migration marker is enough to prevent re-import on the next launch.
        }
    }

    /// <summary>
    /// Drops entries with neither WatId nor email, groups the rest by "wat:" plus WatId when one is
    /// set, otherwise "email:" plus email, ignoring case, and keeps the first entry of each group.
    /// Fields are trimmed, email lowercased, and output sorted case-insensitively by WatId, or by
    /// email when WatId is blank. Example: {" W1 ", "A@x"} then {"w1", "b@x"} give one entry, WatId
    /// "W1", email "a@x".
    /// </summary>
    internal static NeverSyncEntry[] Normalize(IEnumerable<NeverSyncEntry> entries)
    {
        return entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.WatId) || !string.IsNullOrWhiteSpace(entry.Email))
            .GroupBy(
                entry => !string.IsNullOrWhiteSpace(entry.WatId)
                    ? $"wat:{entry.WatId.Trim()}"
                    : $"email:{entry.Email.Trim()}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var entry = group.First();
                return new NeverSyncEntry
                {
                    WatId = entry.WatId.Trim(),
                    Email = entry.Email.Trim().ToLowerInvariant(),
                    Reason = entry.Reason.Trim(),
                    AddedAt = entry.AddedAt,
                    LegacyRecordId = entry.LegacyRecordId.Trim(),
                    LegacyEmail = entry.LegacyEmail.Trim()
                };
            })
            .OrderBy(entry => string.IsNullOrWhiteSpace(entry.WatId) ? entry.Email : entry.WatId,
                StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// One cloud destination: the name shown to users and the resolved organization ID used for
    /// client calls.
    /// </summary>
    private sealed record CloudNeverSyncTarget(string DisplayName, string OrganizationId);
}

/*
 * Restores an extracted deployment package into the current user's application-data folder,
 * replacing the settings already there. RestoreAsync first narrows the incoming application data
 * to the authorized organization domains in a temporary copy. It then writes an encrypted backup
 * of the existing folder, swaps in the new data, replays identity-map exports, and copies packaged
 * external resources into randomly named folders under ImportedResources. External resources are
 * listed in deployment-source-map.json, and each restored path is written back into
 * organizations.json; GAM organizations get a locally detected executable. A failure after the
 * backup deletes the partly restored folder and re-imports the backup with the same password.
 */
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Identity;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Deployment;

/// <summary>
/// Keeps one package service for both the backup export and the rollback import; every other member
/// is static and shares state only through the paths and lists passed between them.
/// </summary>
public sealed class DeploymentRestoreService
{
    private readonly EncryptedDeploymentPackageService _packageService = new();
    /// <summary>
    /// Indented output keeps the rewritten organizations.json readable, and case-insensitive
    /// matching lets the source map and organization files bind whatever the casing of their
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A null authorizedOrganizationDomains restores every organization. A non-null collection,
    /// even an empty one, keeps only organizations whose normalized domain is in it. The backup
    /// password both encrypts the pre-import backup and decrypts it again during rollback.
    /// </summary>
    public async Task<DeploymentRestoreResult> RestoreAsync(
        string extractionDirectory,
        string backupPassword,
        IReadOnlyCollection<string>? authorizedOrganizationDomains = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any backup or deletion, so a bad path leaves the current installation
        // untouched.
        if (string.IsNullOrWhiteSpace(extractionDirectory) || !Directory.Exists(extractionDirectory))
        {
            throw new DeploymentPackageException("The validated package directory does not exist.");
        }

        var applicationDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools");
        var backupsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools-Backups");
        // The same timestamp names both the backup package and the ImportedResources subfolder,
        // tying one restore's backup to the resources it imported.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
        var backupPackagePath = Path.Combine(backupsRoot, $"Before-Import-{timestamp}.watbackup");
        var importedResourcesDirectory = Path.Combine(applicationDataDirectory, "ImportedResources", timestamp);
        var incomingApplicationData = Path.Combine(extractionDirectory, "application-data");

        // Packages without an application-data folder are rejected here, before the filtered copy
        // or any backup is made.
        if (!Directory.Exists(incomingApplicationData))
        {
            throw new DeploymentPackageException(
                "This package does not contain WorkspaceAdminTools application data and cannot be restored. Create a new package from Settings > Backup and import.");
        }

        // Returns the original folder when no filtering is requested, otherwise a temporary
        // filtered copy that the finally block removes.
        var filteredIncomingApplicationData = await CreateAuthorizationFilteredApplicationDataAsync(
            incomingApplicationData,
            authorizedOrganizationDomains,
            cancellationToken);
        var restoredItems = new List<string>();
        Directory.CreateDirectory(backupsRoot);
        try
        {
            // A cancellation thrown here lands in the catch block before any backup file exists,
            // so nothing is re-imported there.
            cancellationToken.ThrowIfCancellationRequested();
            // With no existing folder no backup is written, so the result reports an empty backup
            // path.
            if (Directory.Exists(applicationDataDirectory))
            {
                await _packageService.ExportDirectoryAsync(
                    applicationDataDirectory,
                    backupPackagePath,
                    backupPassword,
                    ["Pre-import WorkspaceAdminTools backup"],
                    cancellationToken,
                    ["Updates"]);
                restoredItems.Add($"Current installation backed up to {backupPackagePath}");
            }

            if (Directory.Exists(filteredIncomingApplicationData))
            {
                if (Directory.Exists(applicationDataDirectory))
                {
                    // The old folder is deleted rather than merged so files absent from the
                    // package do not survive; the backup taken above is what makes this
                    // recoverable.
                    Directory.Delete(applicationDataDirectory, true);
                }

                CopyDirectory(filteredIncomingApplicationData, applicationDataDirectory);
                restoredItems.Add("Application settings and local data");
                // Both identity-map steps must run after the copy, because they read export
                // folders from inside the restored application data and delete those folders when
                // done.
                await RestoreIdentityMapSnapshotsAsync(applicationDataDirectory, restoredItems, cancellationToken);
                await RestoreIdentityMapStorageConfigurationsAsync(applicationDataDirectory, restoredItems, cancellationToken);
            }

            // Runs after the application-data copy because it reads and rewrites the just-restored
            // organizations.json.
            await RestoreExternalResourcesAsync(
                extractionDirectory,
                applicationDataDirectory,
                importedResourcesDirectory,
                restoredItems,
                authorizedOrganizationDomains,
                cancellationToken);
            // Tightens file modes on the newly imported resources before the general hardening of
            // known application data.
            RestrictImportedResourcePermissions(importedResourcesDirectory);

            LocalStoragePermissions.HardenKnownApplicationData();

            // An empty BackupDirectory signals that no previous installation was backed up.
            return new DeploymentRestoreResult
            {
                BackupDirectory = File.Exists(backupPackagePath) ? backupPackagePath : string.Empty,
                ApplicationDataDirectory = applicationDataDirectory,
                ImportedResourcesDirectory = importedResourcesDirectory,
                RestoredItems = restoredItems.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            };
        }
        catch (Exception restoreException)
        {
            // Re-import runs only when a backup file exists; with none, the catch goes straight to
            // the final throw.
            try
            {
                if (File.Exists(backupPackagePath))
                {
                    if (Directory.Exists(applicationDataDirectory))
                    {
                        Directory.Delete(applicationDataDirectory, true);
                    }

                    // CancellationToken.None keeps a cancelled restore from also cancelling its
                    // own rollback.
                    await _packageService.ImportAsync(
                        backupPackagePath,
                        applicationDataDirectory,
                        backupPassword,
                        CancellationToken.None);
                }
            }
            catch (Exception rollbackException)
            {
                // Both messages are included and the restore failure stays the inner exception, so
                // the original cause is kept.
                throw new DeploymentPackageException(
                    $"The deployment restore failed, and the automatic rollback also failed. Restore error: {restoreException.Message} Rollback error: {rollbackException.Message}",
                    restoreException);
            }

            throw new DeploymentPackageException(
                $"The deployment restore failed, and the previous configuration was restored automatically. Reason: {restoreException.Message} Backup: {backupPackagePath}",
                restoreException);
        }
        finally
        {
            // Unequal paths mean a temporary filtered copy was made. Deleting the unfiltered
            // folder would remove part of the caller's extraction directory. Errors are swallowed
            // so cleanup never replaces the returned result or the thrown exception.
            if (!string.Equals(filteredIncomingApplicationData, incomingApplicationData, StringComparison.Ordinal))
            {
                try { Directory.Delete(filteredIncomingApplicationData, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Feeds each exported identity map, named by organization GUID, to the identity map service
    /// and records the added, updated and alias counts it reports.
    /// </summary>
    private static async Task RestoreIdentityMapSnapshotsAsync(
        string applicationDataDirectory,
        List<string> restoredItems,
        CancellationToken cancellationToken)
    {
        var snapshotDirectory = Path.Combine(applicationDataDirectory, "identity-map-export");
        if (!Directory.Exists(snapshotDirectory))
        {
            return;
        }

        try
        {
            foreach (var snapshotPath in Directory.EnumerateFiles(snapshotDirectory, "*.json", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Files whose names are not GUIDs are skipped, so other JSON files in the folder
                // are ignored.
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(snapshotPath), out var organizationId))
                {
                    continue;
                }

                var merge = await WatIdentityMapService.Current.ImportDeploymentSnapshotAsync(
                    organizationId,
                    snapshotPath,
                    cancellationToken);
                restoredItems.Add($"Identity map {organizationId:D}: {merge.Added} added, {merge.Updated} updated, {merge.AliasesAdded} alias(es)");
            }
        }
        finally
        {
            // The export folder is removed whether or not an import failed, so snapshots do not
            // stay in the restored application data.
            try { Directory.Delete(snapshotDirectory, true); } catch { }
        }
    }

    /// <summary>
    /// Follows the snapshot step for identity-map storage settings. The service's boolean result
    /// picks the message: automatic storage, or a location that still needs its password entered in
    /// Settings.
    /// </summary>
    private static async Task RestoreIdentityMapStorageConfigurationsAsync(
        string applicationDataDirectory,
        List<string> restoredItems,
        CancellationToken cancellationToken)
    {
        var directory = Path.Combine(applicationDataDirectory, "identity-storage-export");
        if (!Directory.Exists(directory))
        {
            return;
        }

        try
        {
            foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var organizationId))
                {
                    continue;
                }

                var automatic = await WatIdentityMapService.Current.ImportDeploymentStorageConfigurationAsync(
                    organizationId,
                    path,
                    cancellationToken);
                restoredItems.Add(automatic
                    ? $"Identity-map automatic storage restored for {organizationId:D}"
                    : $"Identity-map storage location restored for {organizationId:D}; enter its password in Settings");
            }
        }
        finally
        {
            // As with snapshots, the folder is removed even after a failure.
            try { Directory.Delete(directory, true); } catch { }
        }
    }

    /// <summary>
    /// Copies each resource listed in deployment-source-map.json into fresh, randomly named
    /// folders, points the matching organization settings at the new location, and saves
    /// organizations.json once at the end. Returns early, leaving organizations.json untouched,
    /// when the map is missing or empty.
    /// </summary>
    private static async Task RestoreExternalResourcesAsync(
        string extractionDirectory,
        string applicationDataDirectory,
        string importedResourcesDirectory,
        List<string> restoredItems,
        IReadOnlyCollection<string>? authorizedOrganizationDomains,
        CancellationToken cancellationToken)
    {
        var sourceMapPath = Path.Combine(extractionDirectory, "deployment-source-map.json");
        if (!File.Exists(sourceMapPath))
        {
            return;
        }

        // A JSON null yields a null list, which is handled the same as an empty map.
        var sourceMap = JsonSerializer.Deserialize<List<DeploymentSourceMapEntry>>(
            await File.ReadAllTextAsync(sourceMapPath, cancellationToken),
            JsonOptions);
        if (sourceMap is null || sourceMap.Count == 0)
        {
            return;
        }

        var organizationsPath = Path.Combine(applicationDataDirectory, "organizations.json");
        OrganizationConfigurationDocument? document = null;
        if (File.Exists(organizationsPath))
        {
            document = JsonSerializer.Deserialize<OrganizationConfigurationDocument>(
                await File.ReadAllTextAsync(organizationsPath, cancellationToken),
                JsonOptions);

            if (document is not null)
            {
                // Executable paths from the packaging machine are cleared for GAM organizations; a
                // local executable is detected and filled in after all entries are processed.
                foreach (var organization in document.Organizations.Where(item => item.ConnectorType == ConnectorType.Gam))
                {
                    organization.Gam.ExecutablePath = string.Empty;
                }
            }
        }

        // Stays null, which turns off per-entry filtering, unless both an organization document
        // and a domain list exist.
        HashSet<Guid>? authorizedOrganizationIds = null;
        if (document is not null && authorizedOrganizationDomains is not null)
        {
            var authorizedDomains = NormalizeDomains(authorizedOrganizationDomains);
            authorizedOrganizationIds = document.Organizations
                .Where(organization => authorizedDomains.Contains(NormalizeDomain(organization.Domain)))
                .Select(organization => organization.Id)
                .ToHashSet();
        }

        foreach (var entry in sourceMap)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries with an empty organization ID are not tied to an organization and pass the
            // filter; entries for organizations outside the authorized set are skipped.
            if (authorizedOrganizationIds is not null &&
                entry.OrganizationId != Guid.Empty &&
                !authorizedOrganizationIds.Contains(entry.OrganizationId))
            {
                continue;
            }

            // Application data was already restored from its own folder and GAM executables are
            // detected locally, so these categories are not copied.
            if (string.Equals(entry.Category, "ApplicationData", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Category, "GamExecutable", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Throws for rooted paths or paths that leave the extraction folder, which fails the
            // whole restore and triggers rollback.
            var extractedSourcePath = ResolvePackagedSourcePath(extractionDirectory, entry.PackagePath);
            // Entries whose packaged file or folder is missing are skipped without a
            // restored-items message.
            if (!File.Exists(extractedSourcePath) && !Directory.Exists(extractedSourcePath))
            {
                continue;
            }

            // Two random eight-character levels plus a random file name keep organization and file
            // names out of the imported path, e.g.
            // ImportedResources/<timestamp>/1a2b3c4d/5e6f7a8b/9c0d1e2f.json.
            var bucket = CreateOpaqueResourceName();
            var organizationBucket = CreateOpaqueResourceName();
            var importedBucket = Path.Combine(importedResourcesDirectory, bucket, organizationBucket);
            string restoredPath;
            if (File.Exists(extractedSourcePath))
            {
                // Created only for file resources; for folders, CopyDirectory creates its own
                // destination.
                Directory.CreateDirectory(importedBucket);
                var originalExtension = Path.GetExtension(extractedSourcePath);
                // The original extension is kept so JSON files stay recognizable; files without
                // one get .dat.
                var fileName = CreateOpaqueResourceName() + (string.IsNullOrWhiteSpace(originalExtension) ? ".dat" : originalExtension);
                restoredPath = Path.Combine(importedBucket, fileName);
                // Service-account key files go through the OS-protected secret store instead of a
                // plain copy; other files are copied, overwriting any file of the same name.
                if (IsGoogleServiceAccountJson(extractedSourcePath))
                {
                    new ProtectedServiceAccountFiles(OsProtectedSecretStore.Current)
                        .ProtectAsync(extractedSourcePath, restoredPath)
                        .GetAwaiter()
                        .GetResult();
                }
                else
                {
                    File.Copy(extractedSourcePath, restoredPath, true);
                }
            }
            else
            {
                // A folder resource is copied directly into the organization bucket rather than
                // getting its own random name.
                restoredPath = importedBucket;
                CopyDirectory(extractedSourcePath, restoredPath);
            }

            // GAM configuration folders are packed into a bundle file and the plaintext copy is
            // deleted, so the organization points at the bundle instead of a folder.
            if (string.Equals(entry.Category, "GamConfiguration", StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(restoredPath))
            {
                var plaintextGamDirectory = restoredPath;
                var parentDirectory = Path.GetDirectoryName(plaintextGamDirectory)
                    ?? throw new InvalidOperationException("The managed GAM storage directory could not be resolved.");
                // The bundle sits beside the plaintext folder, in the first random level, with a
                // leading dot in its name.
                var bundlePath = Path.Combine(parentDirectory, "." + CreateOpaqueResourceName());
                var managedConfiguration = new ManagedGamConfigurationService(null);
                try
                {
                    await managedConfiguration.CreateBundleAsync(
                        plaintextGamDirectory,
                        bundlePath,
                        entry.OriginalPath,
                        cancellationToken);
                    Directory.Delete(plaintextGamDirectory, recursive: true);
                    restoredPath = bundlePath;
                }
                catch
                {
                    // Removes any partial bundle, then rethrows the bundling error so the outer
                    // restore rolls back.
                    try
                    {
                        if (File.Exists(bundlePath))
                        {
                            File.Delete(bundlePath);
                        }
                    }
                    catch
                    {
                        // Preserve the original failure.
                    }

                    throw;
                }
            }

            // Recorded before the document update, so an entry is listed even when its
            // organization is not in organizations.json.
            restoredItems.Add($"{entry.OrganizationName}: {entry.Category}");

            if (document is not null)
            {
                UpdateOrganizationPath(document, entry, restoredPath);
            }
        }

        // Runs even when no entry was restored, so the cleared GAM executable paths are either
        // re-detected or left empty before saving.
        if (document is not null)
        {
            var gamOrganizations = document.Organizations
                .Where(organization => organization.ConnectorType == ConnectorType.Gam)
                .ToList();

            if (gamOrganizations.Count > 0)
            {
                var discovery = new GamEnvironmentDiscoveryService();
                // One detection result is applied to every GAM organization; when nothing is
                // found, their executable paths stay cleared.
                var discovered = await discovery.DetectAsync(null, null, cancellationToken);
                if (discovered.Found && !string.IsNullOrWhiteSpace(discovered.ExecutablePath))
                {
                    foreach (var organization in gamOrganizations)
                    {
                        organization.Gam.ExecutablePath = discovered.ExecutablePath;
                    }

                    restoredItems.Add($"Local GAM detected automatically: {discovered.Version}");
                }
                else
                {
                    restoredItems.Add("GAM configuration imported; local GAM executable was not detected");
                }
            }

            // Writes back the whole document, including each entry's path update and the cleared
            // or detected GAM executable paths.
            await File.WriteAllTextAsync(
                organizationsPath,
                JsonSerializer.Serialize(document, JsonOptions),
                cancellationToken);
            restoredItems.Add("Organization connector paths repaired");
        }
    }

    /// <summary>
    /// Example: with authorized domains {example.com} and organizations A (example.com) and B
    /// (example.net), a free/busy pair from A to B is dropped because B is gone, and a default ID
    /// pointing at B becomes null. A null domain list returns the same document instance; otherwise
    /// retained organizations are cloned.
    /// </summary>
    internal static OrganizationConfigurationDocument FilterOrganizationDocument(
        OrganizationConfigurationDocument document,
        IReadOnlyCollection<string>? authorizedOrganizationDomains)
    {
        if (authorizedOrganizationDomains is null)
        {
            return document;
        }

        var authorizedDomains = NormalizeDomains(authorizedOrganizationDomains);
        var filtered = new OrganizationConfigurationDocument
        {
            FormatVersion = document.FormatVersion,
            Organizations = document.Organizations
                .Where(organization => authorizedDomains.Contains(NormalizeDomain(organization.Domain)))
                .Select(organization => organization.Clone())
                .ToList()
        };

        var retainedIds = filtered.Organizations
            .Select(organization => organization.Id)
            .ToHashSet();

        // A pair survives only when both its source and destination organizations were retained.
        filtered.CalendarFreeBusyPairs = document.CalendarFreeBusyPairs
            .Where(pair =>
                retainedIds.Contains(pair.SourceOrganizationId) &&
                retainedIds.Contains(pair.DestinationOrganizationId))
            .ToList();
        // Defaults that are not valid GUIDs are also cleared, not just ones for removed
        // organizations.
        filtered.DefaultOrganizationId = KeepDefaultIfAuthorized(document.DefaultOrganizationId, retainedIds);
        filtered.DefaultSourceOrganizationId = KeepDefaultIfAuthorized(document.DefaultSourceOrganizationId, retainedIds);
        filtered.DefaultDestinationOrganizationId = KeepDefaultIfAuthorized(document.DefaultDestinationOrganizationId, retainedIds);
        return filtered;
    }

    /// <summary>
    /// Works on a copy in a fresh temporary folder so the extraction directory stays unmodified;
    /// the caller deletes the copy afterwards.
    /// </summary>
    private static async Task<string> CreateAuthorizationFilteredApplicationDataAsync(
        string incomingApplicationData,
        IReadOnlyCollection<string>? authorizedOrganizationDomains,
        CancellationToken cancellationToken)
    {
        if (authorizedOrganizationDomains is null)
        {
            return incomingApplicationData;
        }

        var filteredRoot = Path.Combine(
            Path.GetTempPath(),
            "WorkspaceAdminTools",
            "AuthorizedRestore",
            Guid.NewGuid().ToString("N"));
        CopyDirectory(incomingApplicationData, filteredRoot);

        var organizationsPath = Path.Combine(filteredRoot, "organizations.json");
        // Without organizations.json nothing can be matched to domains, so the copy is returned
        // with its identity-map exports unfiltered.
        if (!File.Exists(organizationsPath))
        {
            return filteredRoot;
        }

        var document = JsonSerializer.Deserialize<OrganizationConfigurationDocument>(
            await File.ReadAllTextAsync(organizationsPath, cancellationToken),
            JsonOptions);
        // A null document, such as the JSON literal null, stops the restore before any backup is
        // taken.
        if (document is null)
        {
            throw new DeploymentPackageException("The deployment package contains an invalid organization configuration.");
        }

        var filtered = FilterOrganizationDocument(document, authorizedOrganizationDomains);
        await File.WriteAllTextAsync(
            organizationsPath,
            JsonSerializer.Serialize(filtered, JsonOptions),
            cancellationToken);

        // Identity-map exports are pruned to retained organizations. Files whose names are not
        // GUIDs are deleted too; the later restore step would skip them anyway.
        var snapshotDirectory = Path.Combine(filteredRoot, "identity-map-export");
        if (Directory.Exists(snapshotDirectory))
        {
            var retainedIds = filtered.Organizations.Select(x => x.Id).ToHashSet();
            foreach (var path in Directory.EnumerateFiles(snapshotDirectory, "*.json", SearchOption.TopDirectoryOnly))
            {
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var organizationId) ||
                    !retainedIds.Contains(organizationId))
                {
                    File.Delete(path);
                }
            }
        }

        // Prunes the storage configuration exports to retained organizations, matching the
        // snapshot step above.
        var storageDirectory = Path.Combine(filteredRoot, "identity-storage-export");
        if (Directory.Exists(storageDirectory))
        {
            var retainedIds = filtered.Organizations.Select(x => x.Id).ToHashSet();
            foreach (var path in Directory.EnumerateFiles(storageDirectory, "*.json", SearchOption.TopDirectoryOnly))
            {
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var organizationId) ||
                    !retainedIds.Contains(organizationId))
                {
                    File.Delete(path);
                }
            }
        }

        return filteredRoot;
    }

    /// <summary>
    /// Blank entries and entries that normalize to nothing, such as "@" or ".", are dropped; the
    /// set compares case-insensitively.
    /// </summary>
    private static HashSet<string> NormalizeDomains(IEnumerable<string> domains) =>
        domains
            .Where(domain => !string.IsNullOrWhiteSpace(domain))
            .Select(NormalizeDomain)
            .Where(domain => domain.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string NormalizeDomain(string? domain) =>
        (domain ?? string.Empty).Trim().TrimStart('@').TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Returns null when the value is null, is not a GUID, or names an organization that was
    /// filtered out; otherwise returns the original string unchanged.
    /// </summary>
    private static string? KeepDefaultIfAuthorized(string? value, HashSet<Guid> retainedIds) =>
        !Guid.TryParse(value, out var id) || !retainedIds.Contains(id) ? null : value;

    /// <summary>
    /// One row of deployment-source-map.json: the organization a resource belongs to, its category
    /// and its path inside the package; OriginalPath is passed to the GAM bundle step.
    /// </summary>
    private sealed class DeploymentSourceMapEntry
    {
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string OriginalPath { get; set; } = string.Empty;
        public string PackagePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Counts a file as a service-account key when its JSON root has "type" exactly
    /// "service_account". Read or parse failures return false rather than throwing, so non-JSON
    /// files fall through to a plain copy.
    /// </summary>
    private static bool IsGoogleServiceAccountJson(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var bytes = ManagedGoogleCredentialStore.Read(path);
            using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            return document.RootElement.TryGetProperty("type", out var type) &&
                string.Equals(type.GetString(), "service_account", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hex of a new GUID's 16 bytes gives 32 characters; only the first 8 are kept, e.g.
    /// "3f2a9c01".
    /// </summary>
    private static string CreateOpaqueResourceName() =>
        Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()[..8];

    /// <summary>
    /// Rooted paths are rejected outright. A relative path is looked up at the extraction root
    /// first and, if nothing exists there, under the external subfolder. Both candidates must stay
    /// inside their root.
    /// </summary>
    private static string ResolvePackagedSourcePath(
        string extractionDirectory,
        string packagePath)
    {
        // Forward slashes are converted, so "gam/config" becomes gam\config on Windows.
        var relativePath = packagePath.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(relativePath))
        {
            throw new DeploymentPackageException("The deployment source map contains an unsafe path.");
        }

        var primaryPath = ResolveContainedPath(extractionDirectory, relativePath);
        if (File.Exists(primaryPath) || Directory.Exists(primaryPath))
        {
            return primaryPath;
        }

        return ResolveContainedPath(
            Path.Combine(extractionDirectory, "external"),
            relativePath);
    }

    private static string ResolveContainedPath(
        string rootDirectory,
        string relativePath)
    {
        // Trailing separators are trimmed so the prefix check below adds exactly one.
        var root = Path.GetFullPath(rootDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Example: root /x/pkg with "../pkg2/a" resolves to /x/pkg2/a, which fails because it must
        // start with "/x/pkg/"; a bare-root prefix would have let /x/pkg2 through. Case is ignored
        // only on Windows.
        if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, comparison) &&
            !string.Equals(fullPath, root, comparison))
        {
            throw new DeploymentPackageException("The deployment source map contains an unsafe path.");
        }

        return fullPath;
    }

    /// <summary>
    /// Points the entry's organization at the restored path according to its category; unknown
    /// categories and organizations missing from the document leave the document unchanged.
    /// </summary>
    private static void UpdateOrganizationPath(
        OrganizationConfigurationDocument document,
        DeploymentSourceMapEntry entry,
        string restoredPath)
    {
        var organization = document.Organizations.FirstOrDefault(item => item.Id == entry.OrganizationId);
        if (organization is null)
        {
            return;
        }

        switch (entry.Category)
        {
            case "GoogleOAuthCredentials":
                organization.GoogleApi.CredentialsPath = restoredPath;
                // An OAuth credentials file that is actually a service-account key also fills the
                // primary service-account path, but only when that path is empty.
                if (string.IsNullOrWhiteSpace(organization.GoogleApi.PrimaryServiceAccountPath) &&
                    IsGoogleServiceAccountJson(restoredPath))
                {
                    organization.GoogleApi.PrimaryServiceAccountPath = restoredPath;
                }
                break;
            case "GooglePrimaryServiceAccount":
                organization.GoogleApi.PrimaryServiceAccountPath = restoredPath;
                break;
            case "GoogleDirectoryServiceAccount":
                organization.GoogleApi.DirectoryServiceAccountPath = restoredPath;
                break;
            case "GoogleGmailServiceAccount":
                organization.GoogleApi.GmailServiceAccountPath = restoredPath;
                break;
            case "GoogleOAuthTokens":
                // Token folders are stored as their full restored folder path in TokenFolderName.
                organization.GoogleApi.TokenFolderName = restoredPath;
                break;
            case "GoogleCalendarServiceAccount":
                organization.GoogleApi.CalendarServiceAccountPath = restoredPath;
                break;
            case "GoogleDriveServiceAccount":
                organization.GoogleApi.DriveServiceAccountPath = restoredPath;
                break;
            case "GoogleReportsServiceAccount":
                organization.GoogleApi.ReportsServiceAccountPath = restoredPath;
                break;
            case "GamConfiguration":
                // The configuration folder is cleared because only the managed bundle remains
                // after restore.
                organization.Gam.ConfigurationDirectory = string.Empty;
                organization.Gam.ManagedConfigurationBundlePath = restoredPath;
                break;
        }
    }

    /// <summary>
    /// Creates every subdirectory first so empty folders are reproduced, then copies each file,
    /// overwriting existing ones at the destination.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relativePath));
        }

        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, file);
            var destinationFile = Path.Combine(destinationDirectory, relativePath);
            var destinationParent = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationParent))
            {
                Directory.CreateDirectory(destinationParent);
            }

            File.Copy(file, destinationFile, true);
        }
    }

    private static void RelocateGamConfigurationPaths(
        string restoredConfigurationDirectory,
        string originalConfigurationDirectory)
    {
        if (string.IsNullOrWhiteSpace(originalConfigurationDirectory))
        {
            return;
        }

        foreach (var configFile in Directory.GetFiles(restoredConfigurationDirectory, "*.cfg", SearchOption.AllDirectories))
        {
            var lines = File.ReadAllLines(configFile);
            var wasChanged = false;

            for (var index = 0; index < lines.Length; index++)
            {
                var separator = lines[index].IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }

                var prefix = lines[index][..(separator + 1)];
                var rawValue = lines[index][(separator + 1)..].Trim();
                var relocatedValue = TryRelocateGamPath(
                    rawValue,
                    originalConfigurationDirectory,
                    restoredConfigurationDirectory);

                if (relocatedValue is null)
                {
                    continue;
                }

                lines[index] = $"{prefix} {relocatedValue}";
                wasChanged = true;
            }

            if (wasChanged)
            {
                File.WriteAllLines(configFile, lines);
            }
        }
    }

    private static string? TryRelocateGamPath(
        string configuredValue,
        string originalConfigurationDirectory,
        string restoredConfigurationDirectory)
    {
        if (string.IsNullOrWhiteSpace(configuredValue))
        {
            return null;
        }

        var quote = '\0';
        var value = configuredValue;
        if (configuredValue.Length >= 2 &&
            (configuredValue[0] == '\'' || configuredValue[0] == '"') &&
            configuredValue[^1] == configuredValue[0])
        {
            quote = configuredValue[0];
            value = configuredValue[1..^1];
        }

        var normalizedRoot = NormalizeDeploymentPath(
            originalConfigurationDirectory).TrimEnd('/');
        var normalizedValue = NormalizeDeploymentPath(value);
        string relativeValue;
        if (string.Equals(normalizedValue, normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            relativeValue = string.Empty;
        }
        else if (normalizedValue.StartsWith(
            normalizedRoot + "/",
            StringComparison.OrdinalIgnoreCase))
        {
            relativeValue = normalizedValue[(normalizedRoot.Length + 1)..];
        }
        else
        {
            return null;
        }

        var relocated = string.IsNullOrEmpty(relativeValue)
            ? restoredConfigurationDirectory
            : Path.Combine(
                [restoredConfigurationDirectory,
                    .. relativeValue.Split('/', StringSplitOptions.RemoveEmptyEntries)]);

        if (!string.IsNullOrEmpty(relativeValue) &&
            !File.Exists(relocated) &&
            !Directory.Exists(relocated))
        {
            return null;
        }

        return quote == '\0' ? relocated : $"{quote}{relocated}{quote}";
    }

    private static string NormalizeDeploymentPath(string value) =>
        value.Trim().Replace('\\', '/');

    /// <summary>
    /// Skipped on Windows. Elsewhere, subfolders get owner-only read/write/execute (0700), files
    /// owner-only read/write (0600), and the root folder 0700 last. A restore that imported nothing
    /// has no folder and returns early.
    /// </summary>
    private static void RestrictImportedResourcePermissions(string directory)
    {
        if (OperatingSystem.IsWindows() || !Directory.Exists(directory))
        {
            return;
        }

        foreach (var subdirectory in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories))
        {
            File.SetUnixFileMode(
                subdirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.SetUnixFileMode(
            directory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string SanitizeName(string? value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? "item" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }

        return safe;
    }
}

/*
 * Builds a temporary staging folder with the chosen organizations' configuration, and optionally
 * their credentials, in the folder layout that package files use. PrepareAsync first asks the
 * authorization callback. It then loads the stored organization document and writes a filtered
 * copy to application-data/organizations.json. Next it has WatIdentityMapService write one
 * snapshot file and one storage-configuration file per organization. Only in
 * CompleteEncryptedDeployment mode does StageCredentialsAsync copy credential files and GAM
 * configuration into external/ and write deployment-source-map.json. A failure disposes the
 * preliminary result and rethrows. On success, the caller receives a result that it must dispose.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Deployment;

/// <summary>
/// Stages what a deployment package carries for the selected organizations, in the layout
/// DeploymentRestoreService reads back: application-data/organizations.json with the Identity Map
/// snapshots and storage settings, and, for a complete deployment, each organization's credential
/// files under external/ listed in deployment-source-map.json. Every selected organization must be
/// approved by the authorization callback first.
/// </summary>
public sealed class DeploymentExportPreparationService
{
    /// <summary>
    /// Indented output is shared by organizations.json and deployment-source-map.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly OrganizationProfileService _profiles;
    /// <summary>
    /// Receives the requested organization ids. When it returns false, PrepareAsync throws
    /// UnauthorizedAccessException.
    /// </summary>
    private readonly Func<IReadOnlyCollection<Guid>, CancellationToken, Task<bool>> _authorize;

    public DeploymentExportPreparationService(
        OrganizationProfileService profiles,
        Func<IReadOnlyCollection<Guid>, CancellationToken, Task<bool>> authorize)
    {
        _profiles = profiles;
        _authorize = authorize;
    }

    public async Task<DeploymentExportPreparationResult> PrepareAsync(
        DeploymentExportMode mode,
        IReadOnlyCollection<Guid> organizationIds,
        CancellationToken cancellationToken = default)
    {
        // Authorization runs before the organization document is loaded and before any staging
        // folder exists.
        if (!await _authorize(organizationIds, cancellationToken))
            throw new UnauthorizedAccessException("Only an Owner of every selected organization can export it in a deployment package.");

        var document = await _profiles.LoadAsync();
        var selected = document.Organizations.Where(item => organizationIds.Contains(item.Id)).ToList();
        // Every requested id must match a stored organization. For example, asking for {A, B} when
        // only A is stored gives 1 against 2 and throws. A repeated id in the request also makes
        // the counts differ.
        if (selected.Count != organizationIds.Count)
            throw new DeploymentPackageException("A selected organization is not stored on this computer.");

        // A fresh GUID in N format makes each preparation's staging folder unique under the temp
        // directory's WorkspaceAdminTools folder.
        var staging = Path.Combine(Path.GetTempPath(), "WorkspaceAdminTools", "deployment-export-" + Guid.NewGuid().ToString("N"));
        // Created before the try so that the catch can dispose it if any later step fails.
        var result = new DeploymentExportPreparationResult { StagingDirectory = staging, ExportMode = mode };
        try
        {
            var applicationData = Path.Combine(staging, "application-data");
            // The folder is restricted before organizations.json is written into it. The identity
            // subfolders and each external/ subfolder get the same treatment before they receive
            // files.
            LocalStoragePermissions.RestrictDirectory(applicationData);
            // String ids are needed because the document's default ids are strings. Ignoring case
            // lets a stored upper-case id still match the lower-case output of Guid.ToString().
            var ids = selected.Select(item => item.Id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A default id is kept only if it names a selected organization. A null default is
            // looked up as an empty string, misses, and stays null. Free/busy pairs are kept only
            // when both their source and destination organizations are selected.
            var exported = new OrganizationConfigurationDocument
            {
                FormatVersion = document.FormatVersion,
                Organizations = selected,
                DefaultSourceOrganizationId = ids.Contains(document.DefaultSourceOrganizationId ?? "") ? document.DefaultSourceOrganizationId : null,
                DefaultDestinationOrganizationId = ids.Contains(document.DefaultDestinationOrganizationId ?? "") ? document.DefaultDestinationOrganizationId : null,
                DefaultOrganizationId = ids.Contains(document.DefaultOrganizationId ?? "") ? document.DefaultOrganizationId : null,
                CalendarFreeBusyPairs = document.CalendarFreeBusyPairs
                    .Where(pair => organizationIds.Contains(pair.SourceOrganizationId) && organizationIds.Contains(pair.DestinationOrganizationId))
                    .ToList()
            };
            await File.WriteAllTextAsync(Path.Combine(applicationData, "organizations.json"), JsonSerializer.Serialize(exported, JsonOptions), cancellationToken);
            // The list of included items starts with the selected display names, in stored order.
            var items = new List<string> { $"Organizations: {string.Join(", ", selected.Select(item => item.DisplayName))}" };

            var snapshots = Path.Combine(applicationData, "identity-map-export");
            var storage = Path.Combine(applicationData, "identity-storage-export");
            LocalStoragePermissions.RestrictDirectory(snapshots);
            LocalStoragePermissions.RestrictDirectory(storage);
            foreach (var organization in selected)
            {
                // Each organization gets two files named by its id in D format, so a snapshot and
                // its storage file pair up by name. The storage export is told whether this is a
                // complete encrypted deployment.
                await WatIdentityMapService.Current.ExportDeploymentSnapshotAsync(organization.Id, Path.Combine(snapshots, organization.Id.ToString("D") + ".json"), cancellationToken);
                await WatIdentityMapService.Current.ExportDeploymentStorageConfigurationAsync(organization.Id, Path.Combine(storage, organization.Id.ToString("D") + ".json"),
                    mode == DeploymentExportMode.CompleteEncryptedDeployment, cancellationToken);
            }

            items.Add("WAT Identity Map");
            // Credentials are staged only in complete mode. Other modes produce neither external/
            // nor a source map.
            if (mode == DeploymentExportMode.CompleteEncryptedDeployment)
            {
                var count = await StageCredentialsAsync(staging, selected, cancellationToken);
                items.Add($"Credentials: {count} item(s)");
            }

            // The success result is a new object that carries the item list. Disposing it is left
            // to the caller.
            return new DeploymentExportPreparationResult { StagingDirectory = staging, ExportMode = mode, IncludedItems = items };
        }
        catch
        {
            // A failure releases the preliminary result and rethrows the original exception
            // unchanged.
            result.Dispose();
            throw;
        }
    }

    /// <summary>Copies each configured credential file and GAM configuration into external/ and lists it in the source map.</summary>
    private static async Task<int> StageCredentialsAsync(string staging, IReadOnlyList<OrganizationProfile> organizations, CancellationToken cancellationToken)
    {
        // Holds the source-map entries. Its count also numbers the package folders, so each staged
        // item gets a folder of its own.
        var map = new List<object>();
        var external = Path.Combine(staging, "external");
        foreach (var organization in organizations)
        {
            var api = organization.GoogleApi;
            // Seven fixed categories per organization, each paired with the path the profile holds
            // for it.
            foreach (var (category, path) in new[]
                     {
                         ("GoogleOAuthCredentials", api.CredentialsPath),
                         ("GooglePrimaryServiceAccount", api.PrimaryServiceAccountPath),
                         ("GoogleDirectoryServiceAccount", api.DirectoryServiceAccountPath),
                         ("GoogleGmailServiceAccount", api.GmailServiceAccountPath),
                         ("GoogleCalendarServiceAccount", api.CalendarServiceAccountPath),
                         ("GoogleDriveServiceAccount", api.DriveServiceAccountPath),
                         ("GoogleReportsServiceAccount", api.ReportsServiceAccountPath)
                     })
            {
                // Blank paths and paths whose file no longer exists are skipped without an entry,
                // so they use up no folder number.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                // The three-digit prefix is the number of entries so far. The first staged item, a
                // .json credentials file, becomes 000/GoogleOAuthCredentials.json and the next
                // becomes 001/…, so the same category from two organizations never collides.
                var packagePath = $"{map.Count:D3}/{category}{Path.GetExtension(path)}";
                // The map keeps forward slashes. Only the on-disk destination is converted to the
                // platform separator.
                var destination = Path.Combine(external, packagePath.Replace('/', Path.DirectorySeparatorChar));
                LocalStoragePermissions.RestrictDirectory(Path.GetDirectoryName(destination)!);
                // Contents are read through ManagedGoogleCredentialStore rather than copied as a
                // file. The byte buffer is zeroed in finally whether or not the write succeeds.
                var bytes = ManagedGoogleCredentialStore.Read(path);
                try { await File.WriteAllBytesAsync(destination, bytes, cancellationToken); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
                // The file is restricted after the write, once it exists.
                LocalStoragePermissions.RestrictFile(destination);
                map.Add(Entry(organization, category, path, packagePath));
            }

            var gam = organization.Gam;
            // A plain GAM configuration directory is preferred. The managed bundle is used only
            // when that directory is absent and the bundle file exists.
            string? gamDirectory = Directory.Exists(gam.ConfigurationDirectory) ? gam.ConfigurationDirectory : null;
            ManagedGamConfigurationLease? lease = null;
            try
            {
                if (gamDirectory is null && File.Exists(gam.ManagedConfigurationBundlePath))
                {
                    // The bundle is materialized into a leased directory. The lease is disposed in
                    // finally once the copy has finished or failed.
                    lease = await new ManagedGamConfigurationService(null).MaterializeAsync(gam.ManagedConfigurationBundlePath, cancellationToken);
                    gamDirectory = lease.DirectoryPath;
                }

                if (gamDirectory is not null)
                {
                    var packagePath = $"{map.Count:D3}/GamConfiguration";
                    CopyDirectory(gamDirectory, Path.Combine(external, packagePath.Replace('/', Path.DirectorySeparatorChar)));
                    // The entry records the profile's ConfigurationDirectory as the original path,
                    // even when the files came from a materialized bundle.
                    map.Add(Entry(organization, "GamConfiguration", gam.ConfigurationDirectory, packagePath));
                }
            }
            finally
            {
                if (lease is not null) await lease.DisposeAsync();
            }
        }

        // Written after all organizations are processed. In complete mode the map therefore exists
        // even when nothing was staged, and then holds an empty array.
        await File.WriteAllTextAsync(Path.Combine(staging, "deployment-source-map.json"), JsonSerializer.Serialize(map, JsonOptions), cancellationToken);
        // The count covers credential files and GAM folders together.
        return map.Count;
    }

    /// <summary>
    /// Serialized into the source map. PackagePath gains the external/ prefix so that it is
    /// relative to the staging root.
    /// </summary>
    private static object Entry(OrganizationProfile organization, string category, string originalPath, string packagePath) => new
    {
        OrganizationId = organization.Id,
        OrganizationName = organization.DisplayName,
        Category = category,
        OriginalPath = originalPath,
        PackagePath = "external/" + packagePath
    };

    /// <summary>
    /// Mirrors the source tree. The destination and every subdirectory are restricted first. Then
    /// each file is copied with overwrite to the same relative path and restricted in turn.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        LocalStoragePermissions.RestrictDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            LocalStoragePermissions.RestrictDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            File.Copy(file, target, overwrite: true);
            LocalStoragePermissions.RestrictFile(target);
        }
    }
}

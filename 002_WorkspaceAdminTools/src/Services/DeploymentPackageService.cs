/*
 * Builds encrypted deployment packages and reads them back for inspection. ExportAsync stages the
 * organizations in complete mode with DeploymentExportPreparationService and counts what the
 * staging folder holds: identity-map entries, source-map entries and service-account emails. It
 * then encrypts the folder through EncryptedDeploymentPackageService and uploads the result when a
 * Drive access token is given. InspectAsync decrypts into a temporary folder, reads
 * organizations.json and the identity snapshots into a manifest, and deletes the folder in
 * finally. ReadIdentitySnapshots serves both paths.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services;

public sealed class DeploymentPackageExportSummary
{
    public int Organizations { get; init; }
    public string FilePath { get; init; } = "";
    public long SizeBytes { get; init; }
    /// <summary>
    /// Set from the number of files the encrypted package reports.
    /// </summary>
    public int OrganizationEntries { get; init; }
    public int IdentityMapEntries { get; init; }
    /// <summary>
    /// Derived from the application list, so the two always agree.
    /// </summary>
    public int GoogleBackupApplications => GoogleApplications.Count;
    public IReadOnlyList<string> GoogleApplications { get; init; } = [];
    public string GoogleDriveUploadStatus { get; init; } = "";
    /// <summary>
    /// The number of entries in deployment-source-map.json.
    /// </summary>
    public int GoogleProviderSecretsStored { get; init; }
    public DeploymentPackageImportSummary? ImportResult { get; init; }
}

public sealed class DeploymentPackageImportSummary
{
    public string Guidance { get; init; } = "";
}

public sealed class DeploymentPackageInspection
{
    public DeploymentPackageInspectionManifest Manifest { get; init; } = new();
}

public sealed class DeploymentPackageInspectionManifest
{
    public DateTime CreatedAtUtc { get; init; }
    public int PackageVersion { get; init; }
    public IReadOnlyList<OrganizationProfile> Organizations { get; init; } = [];
    public int IdentityMapEntries { get; init; }
    public IEnumerable<string> GoogleOrganizationNames { get; init; } = [];
    public IEnumerable<string> MicrosoftOrganizationNames { get; init; } = [];
    public IEnumerable<string> Providers { get; init; } = [];
}

/// <summary>
/// Complete encrypted deployment packages of the chosen organizations (profiles, Identity Map and
/// credentials), built with the deployment staging and encryption services, optionally uploaded to
/// the user's Google Drive; and read-only inspection of a package before it is restored.
/// </summary>
public sealed class DeploymentPackageService
{
    /// <summary>
    /// One client is shared by all uploads, with a ten-minute timeout. A timeout surfaces as an
    /// exception from UploadToDriveAsync, not as a status string.
    /// </summary>
    private static readonly HttpClient Drive = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<DeploymentPackageExportSummary> ExportAsync(
        string path,
        string password,
        string? actorEmail,
        string? googleDriveAccessToken,
        string? googleDriveEmailAddress,
        IReadOnlyList<OrganizationProfile> organizations,
        CancellationToken cancellationToken = default)
    {
        var ids = organizations.Select(item => item.Id).ToArray();
        // The authorization callback here approves every id set. Because complete mode is fixed,
        // credentials are always staged.
        var preparation = new DeploymentExportPreparationService(new OrganizationProfileService(), (_, _) => Task.FromResult(true));
        // Disposed when ExportAsync returns, after encryption and the upload.
        using var staged = await preparation.PrepareAsync(DeploymentExportMode.CompleteEncryptedDeployment, ids, cancellationToken);
        // Only the entry total is used.
        var (identityEntries, _) = ReadIdentitySnapshots(Path.Combine(staged.StagingDirectory, "application-data"));
        var sourceMap = Path.Combine(staged.StagingDirectory, "deployment-source-map.json");
        // The source map's array length counts staged credential files and GAM folders together.
        // Without a map the count is 0.
        var secrets = File.Exists(sourceMap) ? JsonDocument.Parse(await File.ReadAllTextAsync(sourceMap, cancellationToken)).RootElement.GetArrayLength() : 0;
        var applications = ServiceAccountEmails(Path.Combine(staged.StagingDirectory, "external"));
        // The actor line is appended to the staged items, with "unknown" when no email is given.
        var items = staged.IncludedItems.Append($"Exported by {(string.IsNullOrWhiteSpace(actorEmail) ? "unknown" : actorEmail)}").ToList();
        var result = await new EncryptedDeploymentPackageService().ExportDirectoryAsync(staged.StagingDirectory, path, password, items, cancellationToken);

        var upload = "Not requested";
        // An upload is attempted only with a non-blank token. An HTTP failure becomes a status
        // string rather than failing the export.
        if (!string.IsNullOrWhiteSpace(googleDriveAccessToken))
            upload = await UploadToDriveAsync(result.PackagePath, googleDriveAccessToken, googleDriveEmailAddress, cancellationToken);

        return new DeploymentPackageExportSummary
        {
            Organizations = organizations.Count,
            FilePath = result.PackagePath,
            SizeBytes = result.PackageSizeBytes,
            OrganizationEntries = result.IncludedFiles.Count,
            IdentityMapEntries = identityEntries,
            GoogleApplications = applications,
            GoogleDriveUploadStatus = upload,
            GoogleProviderSecretsStored = secrets
        };
    }

    /// <summary>Decrypts the package into a temporary folder, reads what it holds, and deletes the folder again.</summary>
    public async Task<DeploymentPackageInspection> InspectAsync(string source, string password, CancellationToken cancellationToken = default)
    {
        // Each inspection extracts into its own unique temp folder.
        var extraction = Path.Combine(Path.GetTempPath(), "WorkspaceAdminTools", "inspect-" + Guid.NewGuid().ToString("N"));
        try
        {
            var imported = await new EncryptedDeploymentPackageService().ImportAsync(source, extraction, password, cancellationToken);
            var applicationData = Path.Combine(imported.ExtractionDirectory, "application-data");
            var organizationsPath = Path.Combine(applicationData, "organizations.json");
            // Property names are matched ignoring case. A package without organizations.json
            // yields no organizations.
            var document = File.Exists(organizationsPath)
                ? JsonSerializer.Deserialize<OrganizationConfigurationDocument>(await File.ReadAllTextAsync(organizationsPath, cancellationToken), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
            var organizations = document?.Organizations ?? [];
            var (identityEntries, _) = ReadIdentitySnapshots(applicationData);
            return new DeploymentPackageInspection
            {
                Manifest = new DeploymentPackageInspectionManifest
                {
                    CreatedAtUtc = imported.Manifest.CreatedAt.UtcDateTime,
                    PackageVersion = imported.Manifest.FormatVersion,
                    Organizations = organizations,
                    IdentityMapEntries = identityEntries,
                    GoogleOrganizationNames = organizations.Select(item => item.DisplayName).ToArray(),
                    MicrosoftOrganizationNames = [],
                    Providers = organizations.Count == 0 ? [] : ["Google"]
                }
            };
        }
        finally
        {
            // Only an IOException from the delete is ignored. The decrypted copy is removed
            // whether reading succeeded or not.
            try { if (Directory.Exists(extraction)) Directory.Delete(extraction, recursive: true); } catch (IOException) { }
        }
    }

    private static (int Entries, int Organizations) ReadIdentitySnapshots(string applicationData)
    {
        var folder = Path.Combine(applicationData, "identity-map-export");
        // A missing folder gives (0, 0).
        if (!Directory.Exists(folder)) return (0, 0);
        var entries = 0;
        var count = 0;
        // Each .json file counts as one snapshot. A file that deserializes to null adds no entries
        // but still counts.
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            var map = JsonSerializer.Deserialize<WatIdentityMapDocument>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            entries += map?.Entries.Count ?? 0;
            count++;
        }

        return (entries, count);
    }

    /// <summary>The service accounts (client_email) whose keys the package carries.</summary>
    private static IReadOnlyList<string> ServiceAccountEmails(string external)
    {
        if (!Directory.Exists(external)) return [];
        var emails = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Scans all .json files under external/, including nested folders, so GAM configuration
        // files are scanned too. Files that are not JSON are skipped through the JsonException
        // catch. Emails are de-duplicated and sorted ignoring case.
        foreach (var file in Directory.EnumerateFiles(external, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                if (document.RootElement.TryGetProperty("client_email", out var email) && email.GetString() is { Length: > 0 } value) emails.Add(value);
            }
            catch (JsonException) { }
        }

        return emails.ToArray();
    }

    /// <summary>Uploads the package file to the user's My Drive with the access token the caller obtained.</summary>
    private static async Task<string> UploadToDriveAsync(string packagePath, string accessToken, string? emailAddress, CancellationToken cancellationToken)
    {
        try
        {
            // Uses multipart/related with a JSON metadata part naming the file, followed by the
            // raw file bytes, which is the form a Drive v3 multipart upload takes. fields=id
            // limits the response to the new file's id.
            using var content = new MultipartContent("related");
            content.Add(new StringContent(JsonSerializer.Serialize(new { name = Path.GetFileName(packagePath) }), System.Text.Encoding.UTF8, "application/json"));
            // The file stream is owned by the multipart content and is closed when that content is
            // disposed.
            var file = new StreamContent(File.OpenRead(packagePath));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(file);
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id") { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Drive.SendAsync(request, cancellationToken);
            // A non-success status reports its code, for example "Upload failed (HTTP 401)".
            return response.IsSuccessStatusCode
                ? "Uploaded to Google Drive" + (string.IsNullOrWhiteSpace(emailAddress) ? "" : " of " + emailAddress)
                : $"Upload failed (HTTP {(int)response.StatusCode})";
        }
        catch (HttpRequestException exception)
        {
            // Only HttpRequestException becomes a status string. Cancellation and the client
            // timeout propagate to the caller.
            return "Upload failed: " + exception.Message;
        }
    }
}

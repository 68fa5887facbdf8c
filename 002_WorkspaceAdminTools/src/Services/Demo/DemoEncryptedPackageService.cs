using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// Encrypts Demo deployment package content with AES-GCM under a key that lives only for this
/// process. The output is nonce, tag and ciphertext, in that order.
/// </summary>
public static class DemoEncryptedPackageService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    private const string PackageKind = "WorkspaceAdminTools.StandaloneDemo";
    private static DemoDeploymentPayload? _pending;

    /// <summary>
    /// The Demo keeps its packages inside its isolation root, so neither export nor import reaches
    /// a file outside the sandbox.
    /// </summary>
    private static string PackageFolder => Path.Combine(DemoIsolationGate.IsolationRoot, "deployment-packages");

    /// <summary>
    /// Writes a Configuration Only package of the Demo's organization profiles, Identity maps and
    /// Identity storage locations (sync passwords left out) to the Demo's package folder and
    /// returns its path.
    /// </summary>
    public static async Task<string?> ExportAsync(Window owner)
    {
        DemoIsolationGate.AssertActive();
        var identity = WatIdentityMapService.Current;
        var organizations = await new OrganizationProfileService().GetOrganizationsAsync(includeDisabled: true);
        var payload = new DemoDeploymentPayload
        {
            Kind = PackageKind,
            Format = 1,
            Mode = "Configuration Only",
            ExportedUtc = DateTimeOffset.UtcNow,
            Organizations = organizations.Select(item => new DemoDeploymentOrganization(item.Id, item.Name, item.Domain)).ToArray(),
            CloudAuthoritativeExclusions = ["Management Groups", "Sensitive Users", "Never Sync", "audit history"]
        };
        var staging = Path.Combine(PackageFolder, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var organization in organizations)
            {
                payload.PortableSettings[organization.Id.ToString()] = JsonSerializer.Serialize(organization);
                var mapPath = Path.Combine(staging, "identity.json");
                await identity.ExportDeploymentSnapshotAsync(organization.Id, mapPath);
                var map = await File.ReadAllTextAsync(mapPath);
                if (JsonSerializer.Deserialize<WatIdentityMapDocument>(map)?.Entries.Count > 0) payload.IdentityMaps[organization.Id] = map;
                if (await identity.GetSharedLocationAsync(organization.Id) is null && await identity.GetGoogleSheetConfigurationAsync(organization.Id) is null) continue;
                var storagePath = Path.Combine(staging, "storage.json");
                await identity.ExportDeploymentStorageConfigurationAsync(organization.Id, storagePath, includePassword: false);
                payload.IdentityStorage[organization.Id] = await File.ReadAllTextAsync(storagePath);
            }
        }
        finally { Directory.Delete(staging, recursive: true); }

        var path = Path.Combine(PackageFolder, $"WorkspaceAdminTools-Demo-{DateTime.Now:yyyyMMdd-HHmmss}.watbackup");
        await File.WriteAllBytesAsync(path, EncryptForSelfTest(JsonSerializer.SerializeToUtf8Bytes(payload)));
        LocalStoragePermissions.RestrictFile(path);
        return path;
    }

    /// <summary>
    /// Opens the newest package in the Demo's package folder and holds its content for
    /// RestorePendingAsync; returns the package path.
    /// </summary>
    public static async Task<string?> ImportAsync(Window owner)
    {
        DemoIsolationGate.AssertActive();
        var path = (Directory.Exists(PackageFolder) ? Directory.GetFiles(PackageFolder, "*.watbackup") : [])
            .OrderByDescending(item => item, StringComparer.Ordinal).FirstOrDefault()
            ?? throw new InvalidOperationException("No Demo deployment package has been exported in this session. Export one first.");
        var payload = JsonSerializer.Deserialize<DemoDeploymentPayload>(DecryptForSelfTest(await File.ReadAllBytesAsync(path)));
        if (payload?.Kind != PackageKind) throw new InvalidDataException("The file is not a Demo deployment package.");
        _pending = payload;
        return path;
    }

    /// <summary>
    /// Restores the chosen parts of the package ImportAsync opened: profiles replace the stored
    /// ones with the same id (or are added), Identity maps merge, storage locations are written
    /// back. A storage location that cannot sync without its password asks for re-entry.
    /// </summary>
    public static async Task<DemoDeploymentRestoreResult> RestorePendingAsync(bool profiles, bool identityMaps, bool identityStorage)
    {
        var payload = _pending ?? throw new InvalidOperationException("Choose a Demo deployment package before restoring.");
        if (profiles)
        {
            var service = new OrganizationProfileService();
            var document = await service.LoadAsync();
            foreach (var json in payload.PortableSettings.Values)
            {
                var profile = JsonSerializer.Deserialize<OrganizationProfile>(json)
                              ?? throw new InvalidDataException("The Demo package holds an invalid organization profile.");
                DemoIsolationGate.AssertAllowedDemoDomain(profile.Domain);
                var index = document.Organizations.FindIndex(item => item.Id == profile.Id);
                if (index >= 0) document.Organizations[index] = profile;
                else document.Organizations.Add(profile);
            }
            await service.SaveAsync(document);
        }

        var identity = WatIdentityMapService.Current;
        int mapsRestored = 0, storageRestored = 0;
        var passwordReentryRequired = false;
        var staging = Path.Combine(PackageFolder, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var path = Path.Combine(staging, "restore.json");
            if (identityMaps)
            {
                foreach (var (organizationId, map) in payload.IdentityMaps)
                {
                    await File.WriteAllTextAsync(path, map);
                    await identity.ImportDeploymentSnapshotAsync(organizationId, path);
                    mapsRestored++;
                }
            }
            if (identityStorage)
            {
                foreach (var (organizationId, storage) in payload.IdentityStorage)
                {
                    await File.WriteAllTextAsync(path, storage);
                    if (!await identity.ImportDeploymentStorageConfigurationAsync(organizationId, path)) passwordReentryRequired = true;
                    storageRestored++;
                }
            }
        }
        finally { Directory.Delete(staging, recursive: true); }

        return new DemoDeploymentRestoreResult(profiles, mapsRestored, storageRestored, passwordReentryRequired);
    }

    public static byte[] EncryptForSelfTest(byte[] plaintext)
    {
        var output = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plaintext, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    /// <summary>
    /// Throws when the package is too short or was altered, since the tag no longer matches.
    /// </summary>
    public static byte[] DecryptForSelfTest(byte[] package)
    {
        if (package.Length < NonceSize + TagSize)
            throw new CryptographicException("The Demo package is too short to be an encrypted package.");
        var plaintext = new byte[package.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key, TagSize);
        aes.Decrypt(package.AsSpan(0, NonceSize), package.AsSpan(NonceSize + TagSize), package.AsSpan(NonceSize, TagSize), plaintext);
        return plaintext;
    }
}

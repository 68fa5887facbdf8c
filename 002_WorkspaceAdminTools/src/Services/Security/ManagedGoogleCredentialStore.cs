/*
 * Bridges Google service-account key files and the encrypted format written by
 * ProtectedServiceAccountFiles, using the host secret store from OsProtectedSecretStore.Current.
 * Import encrypts a source file into a randomly named copy under the managed root's
 * ProtectedGoogleKeys folder. For a source outside the managed area, it also writes a sidecar
 * receipt holding the source path, the copy path and the SHA-256 of the plaintext. Review reads
 * those receipts back, and an original is deleted only through a receipt and only when both files
 * still match it. Synchronous callers reach the async file layer by blocking on Task.Run.
 */
#nullable enable
using System.Text.Json;
using Google.Apis.Auth.OAuth2;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>Loads protected WAT files and existing local service-account paths.</summary>
public static class ManagedGoogleCredentialStore
{
    /// <summary>
    /// A new wrapper is built on each access, but all of them share one static gate, so protect
    /// operations stay serialized across instances.
    /// </summary>
    private static ProtectedServiceAccountFiles Files => new(OsProtectedSecretStore.Current);

    public static ServiceAccountCredential Load(string path)
    {
        var data = Read(path);
        // The read-only stream wraps the decrypted or plain bytes, and the finally wipes them
        // whether or not parsing the credential succeeds.
        try { using var stream = new MemoryStream(data, false); return CredentialFactory.FromStream<ServiceAccountCredential>(stream); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(data); }
    }
    /// <summary>
    /// Runs the async read on the thread pool and blocks for its result. Plain files come back
    /// unchanged and protected ones come back decrypted.
    /// </summary>
    public static byte[] Read(string path) => Task.Run(() => Files.ReadAsync(path)).GetAwaiter().GetResult();
    /// <summary>
    /// True only for a JSON object whose type is the string service_account and that has a
    /// private_key property of any kind. Bytes that are not JSON give false instead of an
    /// exception.
    /// </summary>
    public static bool IsServiceAccount(byte[] data) { try { using var d = JsonDocument.Parse(data); return d.RootElement.ValueKind == JsonValueKind.Object && d.RootElement.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "service_account" && d.RootElement.TryGetProperty("private_key", out _); } catch (JsonException) { return false; } }
    /// <summary>
    /// A missing file, or one over 2 MiB (2,097,152 bytes), gives false without being read, so this
    /// check never loads a large file.
    /// </summary>
    public static bool IsProtected(string path) => File.Exists(path) && new FileInfo(path).Length <= 2 * 1024 * 1024 && ProtectedServiceAccountFiles.IsProtected(File.ReadAllBytes(path));

    public static async Task<string> ImportAsync(string source)
    {
        var credentialRoot = WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.GetManagedRoot();
        // Refuses a managed root that is a link, so the encrypted copy cannot be redirected
        // elsewhere. A root that does not exist yet passes this check.
        if (Directory.Exists(credentialRoot) && (File.GetAttributes(credentialRoot) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Managed credential storage cannot be a link.");
        var directory = Path.Combine(credentialRoot, "ProtectedGoogleKeys");
        if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Managed credential storage cannot be a link.");
        // A fresh GUID name means an import never overwrites an earlier protected copy, even when
        // the same source is imported twice.
        var destination = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".json");
        await Files.ProtectAsync(source, destination).ConfigureAwait(false);
        if (!WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.IsManagedPath(source))
        {
            // Record the original path and a hash of its bytes. The app
            // never deletes it automatically and no temporary copy is created.
            var bytes = Read(source);
            try
            {
                // The receipt sits beside the copy with a .origin suffix, which is the pattern
                // OriginalFilesForReview enumerates.
                var receipt = destination + ".origin";
                await File.WriteAllTextAsync(receipt, JsonSerializer.Serialize(new OriginalCredentialReceipt(
                    Path.GetFullPath(source), destination,
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))))).ConfigureAwait(false);
                LocalStoragePermissions.RestrictFile(receipt);
            } finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        return destination;
    }


    public sealed record OriginalCredentialReceipt(string Source, string ProtectedCopy, string Sha256);

    /// <summary>
    /// Lists receipts whose source still exists and whose copy is still managed and in protected
    /// form. Receipts that are not valid JSON are skipped silently. Receipts with the same source
    /// path collapse to the first one found, compared case-insensitively on Windows.
    /// </summary>
    public static OriginalCredentialReceipt[] OriginalFilesForReview()
    {
        var root = Path.Combine(WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.GetManagedRoot(), "ProtectedGoogleKeys");
        if (!Directory.Exists(root)) return Array.Empty<OriginalCredentialReceipt>();
        var result = new List<OriginalCredentialReceipt>();
        foreach (var file in Directory.EnumerateFiles(root, "*.origin"))
        {
            try
            {
                var receipt = JsonSerializer.Deserialize<OriginalCredentialReceipt>(File.ReadAllText(file));
                if (receipt is not null && File.Exists(receipt.Source)
                    && WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.IsManagedPath(receipt.ProtectedCopy)
                    && IsProtected(receipt.ProtectedCopy)) result.Add(receipt);
            } catch (JsonException) { }
        }
        return result.DistinctBy(x => x.Source, OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).ToArray();
    }

    public static void DeleteReviewedOriginal(OriginalCredentialReceipt receipt)
    {
        // Refuses any source inside the managed area, and requires the protected copy to still
        // exist in managed storage in protected form.
        if (WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.IsManagedPath(receipt.Source)
            || !WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.IsManagedPath(receipt.ProtectedCopy) || !IsProtected(receipt.ProtectedCopy))
            throw new InvalidOperationException("Original cleanup requires an intact WAT-protected copy.");
        // Checked before anything is read, so the comparison below never reads through a link at
        // the source path.
        if ((File.GetAttributes(receipt.Source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Cleanup cannot follow credential links.");
        var original = File.ReadAllBytes(receipt.Source); var copy = Read(receipt.ProtectedCopy);
        try
        {
            // Deletes only when three checks pass: the original is still a service-account file,
            // its SHA-256 hex equals the value recorded at import, and its bytes equal the
            // decrypted copy. FixedTimeEquals returns false for different lengths.
            if (!IsServiceAccount(original) || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(original)) != receipt.Sha256
                || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(original, copy))
                throw new InvalidOperationException("The original or protected copy changed. Nothing was deleted.");
            File.Delete(receipt.Source);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(original); System.Security.Cryptography.CryptographicOperations.ZeroMemory(copy); }
    }
    /// <summary>
    /// Accepts paths under the managed resource root or under the credentials folder of the
    /// application data directory. The trailing separator stops a sibling folder such as
    /// credentials-old from matching.
    /// </summary>
    public static bool IsManagedCredentialPath(string path)
    {
        var root = Path.GetFullPath(Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "credentials"));
        var full = Path.GetFullPath(path);
        if (WorkspaceAdminTools.Services.Organizations.ManagedResourcePathService.IsManagedPath(path)) return true;
        return full.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    public static void MigrateManagedFile(string path)
    {
        if (!IsManagedCredentialPath(path)) throw new InvalidOperationException("Only WAT-managed credentials can be migrated in place.");
        // Walks up from the file's folder and checks each ancestor for a link. It stops at the
        // application data directory's parent, or at the filesystem root if that parent is never
        // reached.
        for (var directory = Path.GetDirectoryName(Path.GetFullPath(path)); directory is not null
            && directory != Path.GetDirectoryName(Path.GetFullPath(LocalStoragePermissions.ApplicationDataDirectory)); directory = Path.GetDirectoryName(directory))
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Managed credential links are not accepted.");
        // A plain file is encrypted over itself, and the protect step verifies the new file before
        // replacing it. Files already in protected form are left as they are.
        if (!IsProtected(path)) Task.Run(() => Files.ProtectAsync(path, path)).GetAwaiter().GetResult();
    }
}

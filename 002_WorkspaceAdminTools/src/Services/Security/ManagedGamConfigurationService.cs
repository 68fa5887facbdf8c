/*
 * Packs a GAM configuration folder into an in-memory zip, encrypts it with AES-GCM and writes the
 * nonce, tag, ciphertext and original path as a JSON bundle. MaterializeAsync reverses this into a
 * new temporary folder and returns a lease whose disposal deletes that folder, so the lease must
 * be kept until GAM has finished reading the files. Both directions get the 32-byte key through
 * KeyAsync, which creates it on first use, and both clear the plain archive and key bytes once
 * done.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// A GAM configuration folder unpacked for one use; disposing it deletes the plain copy.
/// </summary>
public sealed class ManagedGamConfigurationLease : IAsyncDisposable
{
    internal ManagedGamConfigurationLease(string directoryPath) => DirectoryPath = directoryPath;

    public string DirectoryPath { get; }

    public ValueTask DisposeAsync()
    {
        try
        {
            // The recursive delete removes every unpacked file, including the credential files.
            if (Directory.Exists(DirectoryPath)) Directory.Delete(DirectoryPath, recursive: true);
        }
        catch (IOException)
        {
            // A file still open by a finished GAM process is removed with the temp folder later.
        }

        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Keeps a GAM configuration folder (which holds GAM's OAuth and service-account files) as one
/// AES-GCM encrypted bundle under a key in the OS-protected secret store, and unpacks it into a
/// private temporary folder only while GAM runs.
/// </summary>
public sealed class ManagedGamConfigurationService
{
    private const string KeyName = "managed-gam-configuration-aes-v1";
    private const int NonceLength = 12;
    private const int TagLength = 16;
    /// <summary>
    /// Fixed associated data binds each bundle to this use of the key; a ciphertext made with other
    /// associated data fails authentication here.
    /// </summary>
    private static readonly byte[] AssociatedData = Encoding.ASCII.GetBytes("wat-managed-gam-configuration-v1");
    private readonly ILocalSecretStore _secrets;

    public ManagedGamConfigurationService(ILocalSecretStore? secrets) =>
        _secrets = secrets ?? OsProtectedSecretStore.Current;

    public async Task CreateBundleAsync(string sourceDirectory, string bundlePath, string originalPath, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sourceDirectory))
            throw new DirectoryNotFoundException("The GAM configuration folder does not exist.");
        byte[] archive;
        using (var buffer = new MemoryStream())
        {
            // Zips the folder's contents without the folder itself, so extraction places the files
            // directly in the target folder.
            ZipFile.CreateFromDirectory(sourceDirectory, buffer, CompressionLevel.Optimal, includeBaseDirectory: false);
            archive = buffer.ToArray();
        }

        var key = await KeyAsync(cancellationToken);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var tag = new byte[TagLength];
        var ciphertext = new byte[archive.Length];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            // The ciphertext has the same length as the zip, and the 16-byte tag is stored
            // separately in the bundle.
            aes.Encrypt(nonce, archive, ciphertext, tag, AssociatedData);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(archive);
            // The key array is cleared after use; each call gets the key again through KeyAsync.
            CryptographicOperations.ZeroMemory(key);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(bundlePath))!;
        LocalStoragePermissions.RestrictDirectory(directory);
        // Writes to a temporary file and moves it over the bundle, so an interrupted write leaves
        // the previous bundle intact.
        var temporary = bundlePath + ".tmp";
        // The byte[] properties serialize as Base64 strings in the JSON, and OriginalPath is
        // stored unencrypted.
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(new Bundle
        {
            Version = 1,
            OriginalPath = originalPath,
            Nonce = nonce,
            Tag = tag,
            Ciphertext = ciphertext
        }), cancellationToken);
        LocalStoragePermissions.RestrictFile(temporary);
        File.Move(temporary, bundlePath, overwrite: true);
    }

    public async Task<ManagedGamConfigurationLease> MaterializeAsync(string bundlePath, CancellationToken cancellationToken)
    {
        var bundle = JsonSerializer.Deserialize<Bundle>(await File.ReadAllBytesAsync(bundlePath, cancellationToken))
            ?? throw new InvalidDataException("The managed GAM configuration is invalid.");
        // Rejects a bundle of another version, with a nonce that is not 12 bytes or a tag that is
        // not 16 bytes, before any key is fetched.
        if (bundle.Version != 1 || bundle.Nonce is not { Length: NonceLength } || bundle.Tag is not { Length: TagLength } || bundle.Ciphertext is null)
            throw new InvalidDataException("The managed GAM configuration is invalid.");

        var key = await KeyAsync(cancellationToken);
        var archive = new byte[bundle.Ciphertext.Length];
        // Each call gets a new random folder name, so concurrent leases never share a folder.
        var directory = Path.Combine(Path.GetTempPath(), "WorkspaceAdminTools", "gam-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var aes = new AesGcm(key, TagLength))
            {
                // A wrong key, an altered bundle or different associated data makes Decrypt throw,
                // so nothing is extracted.
                aes.Decrypt(bundle.Nonce, bundle.Ciphertext, bundle.Tag, archive, AssociatedData);
            }

            LocalStoragePermissions.RestrictDirectory(directory);
            using var stream = new MemoryStream(archive, writable: false);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            zip.ExtractToDirectory(directory);
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)) LocalStoragePermissions.RestrictFile(file);
            return new ManagedGamConfigurationLease(directory);
        }
        catch
        {
            // Any failure after the folder is created removes partly extracted files before
            // rethrowing.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
            throw;
        }
        finally
        {
            // The stream over archive is already disposed here, because using declarations end
            // with the try block.
            CryptographicOperations.ZeroMemory(archive);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>A missing key is created and read back before any bundle is encrypted with it.</summary>
    private async Task<byte[]> KeyAsync(CancellationToken cancellationToken)
    {
        var key = await _secrets.GetAsync(KeyName, cancellationToken);
        if (key is null)
        {
            key = RandomNumberGenerator.GetBytes(32);
            await _secrets.SetAsync(KeyName, key, cancellationToken);
            var verified = await _secrets.GetAsync(KeyName, cancellationToken);
            // Reading the key back and comparing it in constant time confirms that the store
            // really kept it before any data is encrypted with it.
            if (verified is null || !CryptographicOperations.FixedTimeEquals(key, verified))
                throw new CryptographicException("Secure GAM configuration key storage could not be verified.");
        }

        if (key.Length != 32) throw new CryptographicException("The OS-protected GAM configuration key is unavailable.");
        return key;
    }

    private sealed class Bundle
    {
        public int Version { get; set; }
        public string OriginalPath { get; set; } = "";
        public byte[]? Nonce { get; set; }
        public byte[]? Tag { get; set; }
        public byte[]? Ciphertext { get; set; }
    }
}

/*
 * Encrypts Google service-account JSON with AES-GCM under one 32-byte key held in an
 * ILocalSecretStore. The result is written as a small JSON envelope carrying type, version, nonce,
 * ciphertext and tag. ReadAsync passes non-envelope files through unchanged and decrypts
 * envelopes. ProtectAsync and ProtectBytesAsync both lead into ProtectCoreAsync, which creates the
 * key on first use, writes a temporary file, reads it back through ReadAsync and only then moves
 * it over the destination. A static semaphore serializes protect calls within the process, and key
 * and plaintext buffers are wiped after use.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>Protects Google service-account files at rest.</summary>
public sealed class ProtectedServiceAccountFiles
{
    private const string KeyName = "service-account-files-aes-v1";
    /// <summary>
    /// Static, so every instance shares it. Because Key(true) is only called while this gate is
    /// held, two first-time protects in one process cannot each generate and store a different key.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly ILocalSecretStore _secrets;

    public ProtectedServiceAccountFiles(ILocalSecretStore secrets) => _secrets = secrets;

    /// <summary>
    /// Recognizes the envelope by its type string alone; ReadAsync checks the version and fields
    /// later.
    /// </summary>
    internal static bool IsProtected(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String
                && type.GetString() == "wat_protected_service_account";
        } catch (JsonException) { return false; }
    }

    /// <summary>
    /// With create false, a missing key throws. With create true, a new random key is stored and
    /// then read back, so a store that silently drops writes fails here instead of producing files
    /// that can never be decrypted.
    /// </summary>
    private async Task<byte[]> Key(bool create)
    {
        var key = await _secrets.GetAsync(KeyName).ConfigureAwait(false);
        if (key is null && create)
        {
            key = RandomNumberGenerator.GetBytes(32);
            await _secrets.SetAsync(KeyName, key).ConfigureAwait(false);
            var verified = await _secrets.GetAsync(KeyName).ConfigureAwait(false);
            if (verified is null || !CryptographicOperations.FixedTimeEquals(key, verified))
                throw new CryptographicException("Secure credential key storage could not be verified.");
            CryptographicOperations.ZeroMemory(verified);
        }
        // Also rejects a stored value of any other length, such as 16 bytes, because this code
        // always uses a 256-bit key.
        if (key is null || key.Length != 32)
            throw new CryptographicException("The OS-protected credential encryption key is unavailable.");
        return key;
    }

    public async Task<byte[]> ReadAsync(string path)
    {
        // The size is checked before the read and again after it, since the file can grow between
        // the two steps.
        if (new FileInfo(path).Length > 2 * 1024 * 1024)
            throw new InvalidDataException("Credential file is too large.");
        var data = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        if (data.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("Credential file is too large.");
        // Non-envelope bytes are returned unwiped for the caller to own; data is wiped in the
        // finally only on the envelope path.
        if (!IsProtected(data)) return data;
        var key = await Key(false).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.GetProperty("version").GetInt32() != 1)
                throw new CryptographicException("Unsupported protected credential version.");
            // GCM ciphertext is as long as the plaintext, so the output buffer can be sized from
            // it. A wrong nonce, tag, key or associated data makes Decrypt throw, and the buffer
            // is wiped.
            var ciphertext = root.GetProperty("ciphertext").GetBytesFromBase64();
            var plain = new byte[ciphertext.Length];
            try
            {
                using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
                aes.Decrypt(root.GetProperty("nonce").GetBytesFromBase64(), ciphertext,
                    root.GetProperty("tag").GetBytesFromBase64(), plain, "WAT service account v1"u8);
                return plain;
            }
            catch { CryptographicOperations.ZeroMemory(plain); throw; }
        } finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(data); }
    }

    public Task ProtectAsync(string source, string destination)
    {
        // Only the source path itself is checked for a link. When source and destination are the
        // same path, the file is read in full before the temporary file replaces it.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Credential links are not accepted.");
        return ProtectCoreAsync(() => ReadAsync(source), destination);
    }
    public Task ProtectBytesAsync(byte[] data, string destination)
        => ProtectCoreAsync(() => Task.FromResult((byte[])data.Clone()), destination);

    private async Task ProtectCoreAsync(Func<Task<byte[]>> read, string destination)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        byte[]? plain = null, key = null;
        try
        {
            plain = await read().ConfigureAwait(false);
            // Non-service-account input is rejected before any key is created. Input that is not
            // JSON, or that lacks a type property, fails with the parser's or GetProperty's own
            // exception instead.
            using (var parsed = JsonDocument.Parse(plain))
                if (parsed.RootElement.GetProperty("type").GetString() != "service_account"
                    || !parsed.RootElement.TryGetProperty("private_key", out var pem)
                    || string.IsNullOrWhiteSpace(pem.GetString()))
                    throw new InvalidDataException("A Google service-account key is required.");
            key = await Key(true).ConfigureAwait(false);
            // A fresh random 12-byte nonce for each encryption means the same key file gives
            // different ciphertext on every write.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var ciphertext = new byte[plain.Length];
            using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
                aes.Encrypt(nonce, plain, ciphertext, tag, "WAT service account v1"u8);
            LocalStoragePermissions.RestrictDirectory(Path.GetDirectoryName(destination)!);
            var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Byte arrays serialize as base64, which is what GetBytesFromBase64 in ReadAsync
                // reads back.
                await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(new
                {
                    type = "wat_protected_service_account", version = 1, nonce, ciphertext, tag
                })).ConfigureAwait(false);
                LocalStoragePermissions.RestrictFile(temp);
                var verify = await ReadAsync(temp).ConfigureAwait(false); // fail before replacing an existing key
                try { if (!CryptographicOperations.FixedTimeEquals(plain, verify)) throw new CryptographicException("Credential protection verification failed."); }
                finally { CryptographicOperations.ZeroMemory(verify); }
                // The overwrite move replaces the destination only after verification, so an
                // existing file stays intact if any earlier step throws.
                File.Move(temp, destination, true);
                LocalStoragePermissions.RestrictFile(destination);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        } finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); if (key is not null) CryptographicOperations.ZeroMemory(key); Gate.Release(); }
    }
}

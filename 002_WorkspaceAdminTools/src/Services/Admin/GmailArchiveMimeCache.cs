using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Encrypted hand-off cache of one job's raw source messages, so a job that copies to a mailbox and
/// a group fetches each message once. Each entry is AES-GCM ciphertext under a per-job key kept in
/// the OS protected secret store; a missing key or an unreadable entry reads as a cache miss.
/// </summary>
internal sealed class GmailArchiveMimeCache
{
    private static readonly ConcurrentDictionary<string, GmailArchiveMimeCache> Caches = new(StringComparer.Ordinal);
    private readonly string _jobId;
    private readonly string _folder;
    private readonly object _keyLock = new();
    private byte[]? _key;

    private GmailArchiveMimeCache(string jobId)
    {
        _jobId = jobId;
        _folder = Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "gmail-archive-cache", jobId);
    }

    /// <summary>
    /// Only 32-digit "N" job ids are accepted, which keeps the folder inside the cache root.
    /// </summary>
    public static GmailArchiveMimeCache For(string jobId)
    {
        if (!Guid.TryParseExact(jobId, "N", out _)) throw new ArgumentException("Invalid job ID.", nameof(jobId));
        return Caches.GetOrAdd(jobId, id => new GmailArchiveMimeCache(id));
    }

    private string KeyName => "gmail-archive-cache/" + _jobId;
    private string PathFor(string messageId) => Path.Combine(_folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(messageId))) + ".bin");

    public JsonDocument? Read(string messageId)
    {
        string path = PathFor(messageId);
        if (!File.Exists(path)) return null;
        try
        {
            byte[]? key = Key(create: false);
            if (key is null) return null;
            byte[] stored = File.ReadAllBytes(path);
            if (stored.Length < 28) return null;
            byte[] plain = new byte[stored.Length - 28];
            using (var aes = new AesGcm(key, 16)) aes.Decrypt(stored.AsSpan(0, 12), stored.AsSpan(28), stored.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(messageId));
            return JsonDocument.Parse(plain);
        }
        catch (Exception error) when (error is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The entry is written to a temporary file and moved into place, so a reader never sees a
    /// partial entry; the message id is bound to the ciphertext as associated data.
    /// </summary>
    public void Put(string messageId, JsonDocument document)
    {
        byte[] key = Key(create: true)!;
        byte[] plain = Encoding.UTF8.GetBytes(document.RootElement.GetRawText());
        byte[] stored = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(stored.AsSpan(0, 12));
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(stored.AsSpan(0, 12), plain, stored.AsSpan(28), stored.AsSpan(12, 16), Encoding.UTF8.GetBytes(messageId));
        Directory.CreateDirectory(_folder);
        LocalStoragePermissions.RestrictDirectory(_folder);
        string path = PathFor(messageId), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            LocalStoragePermissions.RestrictFile(temporary);
            output.Write(stored);
            output.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    public void Remove(string messageId)
    {
        string path = PathFor(messageId);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Removes writes that were cut short before they were moved into place.
    /// </summary>
    public void RemoveTemporaryFiles()
    {
        if (!Directory.Exists(_folder)) return;
        foreach (string path in Directory.EnumerateFiles(_folder, "*.tmp")) File.Delete(path);
    }

    /// <summary>
    /// Entries already confirmed in the group are no longer needed.
    /// </summary>
    public void RemoveCompleted(IEnumerable<string> messageIds)
    {
        if (!Directory.Exists(_folder)) return;
        foreach (string id in messageIds) Remove(id);
    }

    /// <summary>
    /// Deletes every entry. The key is removed from the secret store only when asked, so startup
    /// maintenance never touches the credential store.
    /// </summary>
    public void Clear(bool removeKey)
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        if (!removeKey) return;
        lock (_keyLock)
        {
            OsProtectedSecretStore.Current.DeleteAsync(KeyName).GetAwaiter().GetResult();
            _key = null;
        }
    }

    private byte[]? Key(bool create)
    {
        lock (_keyLock)
        {
            _key ??= OsProtectedSecretStore.Current.GetAsync(KeyName).GetAwaiter().GetResult();
            if (_key is null && create)
            {
                byte[] key = RandomNumberGenerator.GetBytes(32);
                OsProtectedSecretStore.Current.SetAsync(KeyName, key).GetAwaiter().GetResult();
                _key = key;
            }
            return _key;
        }
    }
}

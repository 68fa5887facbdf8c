/*
 * Keeps an append-only JSON-lines log of administrative commands. Each record carries an
 * HMAC-SHA256 over its fields plus the previous record's hash, so the records form a chain that
 * starts from "GENESIS". AppendAsync reads the last record to get the next sequence number and
 * link, appends the new line, and then replaces a separate head file that holds the latest
 * sequence and hash. VerifyAsync replays the whole log, checking every link and HMAC, and then
 * compares the count and last hash with the head file. Both public methods take one static
 * semaphore and zero the key in their finally blocks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.History;

/// <summary>
/// Every property except Hash is also a field of the canonical object that both methods hash.
/// Records are written with default property names, so VerifyAsync and ReadLastAsync can
/// deserialize them back into this type.
/// </summary>
internal sealed record AuditLedgerEntry(
    long Sequence,
    string Timestamp,
    string OrganizationId,
    string Organization,
    string Action,
    string Target,
    string SecondaryTarget,
    string Connector,
    string Command,
    bool Success,
    int ExitCode,
    string PreviousHash,
    string Hash);

public sealed class CommandAuditLedger
{
    /// <summary>
    /// Because it is static, every instance in the process waits on this one gate, whatever folder
    /// it uses.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The HMAC key is read, written and migrated under this one name in the secret store.
    /// </summary>
    private const string SecretName = "command-audit-hmac-key-v1";
    private readonly string _folder;
    private readonly ILocalSecretStore _secrets;

    private string LogPath => Path.Combine(_folder, "command-audit.jsonl");
    /// <summary>
    /// This is a base64 key file that only GetExistingKeyAsync reads; it copies the contents into
    /// the secret store and then deletes the file.
    /// </summary>
    private string KeyPath => Path.Combine(_folder, "command-audit.key");
    private string HeadPath => Path.Combine(_folder, "command-audit.head");

    public CommandAuditLedger(string? folder = null, ILocalSecretStore? secrets = null)
    {
        _folder = folder ?? LocalStoragePermissions.ApplicationDataDirectory;
        _secrets = secrets ?? OsProtectedSecretStore.Current;
    }

    public async Task AppendAsync(string action, OrganizationProfile organization, string target, string? secondaryTarget, AdministrativeOperationResult result)
    {
        await Gate.WaitAsync();
        byte[]? key = null;
        try
        {
            Directory.CreateDirectory(_folder);
            LocalStoragePermissions.RestrictDirectory(_folder);
            key = await GetOrCreateKeyAsync();
            AuditLedgerEntry? previous = await ReadLastAsync();
            // If the last record has Sequence 7, the new record gets 8. With a missing or empty
            // log, previous is null, so the record gets Sequence 1 and links to "GENESIS".
            long sequence = (previous?.Sequence ?? 0) + 1;
            string previousHash = previous?.Hash ?? "GENESIS";
            string timestamp = DateTimeOffset.UtcNow.ToString("O");
            // The preview is redacted before hashing, so the HMAC covers the redacted text, which
            // is also the text stored in the record.
            string preview = SensitiveDataSanitizer.Redact(result.CommandPreview);
            // This must use the same field names, order and values as the object rebuilt in
            // VerifyAsync. A null secondaryTarget becomes "" both here and in the record, so both
            // sides serialize the same string.
            string canonical = JsonSerializer.Serialize(new { sequence, timestamp, organizationId = organization.Id.ToString("D"), organization = organization.DisplayName, action, target, secondaryTarget = secondaryTarget ?? "", connector = result.ConnectorMethod, command = preview, success = result.Success, exitCode = result.ExitCode, previousHash });
            string hash = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));
            AuditLedgerEntry entry = new(sequence, timestamp, organization.Id.ToString("D"), organization.DisplayName, action, target, secondaryTarget ?? "", result.ConnectorMethod, preview, result.Success, result.ExitCode, previousHash, hash);
            byte[] line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry) + Environment.NewLine);
            // WriteThrough together with Flush(true) pushes the line to disk before the head is
            // replaced. FileShare.Read lets other readers open the log while it is being written.
            FileStream stream = new(LogPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            try
            {
                await stream.WriteAsync(line);
                await stream.FlushAsync();
                stream.Flush(true);
            }
            finally
            {
                await stream.DisposeAsync();
            }
            // The head is written to a side file and then moved over the old head, instead of
            // being rewritten in place.
            string temporaryHead = HeadPath + ".new";
            await File.WriteAllTextAsync(temporaryHead, JsonSerializer.Serialize(new { sequence, hash }), Encoding.UTF8);
            File.Move(temporaryHead, HeadPath, true);
            LocalStoragePermissions.RestrictFile(LogPath);
            LocalStoragePermissions.RestrictFile(HeadPath);
        }
        finally
        {
            // The key is still null if a step before GetOrCreateKeyAsync returned threw an
            // exception.
            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
            Gate.Release();
        }
    }

    public async Task<AuditVerificationResult> VerifyAsync()
    {
        await Gate.WaitAsync();
        byte[]? key = null;
        try
        {
            // A missing log passes only if no head file exists either.
            if (!File.Exists(LogPath))
            {
                if (File.Exists(HeadPath))
                {
                    return new AuditVerificationResult(false, 0, "Audit ledger verification failed: the log is missing but a chain head exists.");
                }
                return new AuditVerificationResult(true, 0, "Audit ledger is intact. No tenant commands have been recorded yet.");
            }
            key = await GetExistingKeyAsync();
            // Unlike appending, verification never creates a key, because a new key could not
            // match the existing records.
            if (key is null || !File.Exists(HeadPath))
            {
                return new AuditVerificationResult(false, 0, "Audit ledger verification failed: key or chain head is missing.");
            }
            string previous = "GENESIS";
            long expected = 1;
            int count = 0;
            string finalHash = "";
            // Blank lines are skipped here, as they are in ReadLastAsync, so a trailing newline is
            // not counted as a record.
            foreach (string line in await File.ReadAllLinesAsync(LogPath))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                AuditLedgerEntry entry = JsonSerializer.Deserialize<AuditLedgerEntry>(line) ?? throw new InvalidDataException("Invalid audit record.");
                string canonical = JsonSerializer.Serialize(new
                {
                    sequence = entry.Sequence,
                    timestamp = entry.Timestamp,
                    organizationId = entry.OrganizationId,
                    organization = entry.Organization,
                    action = entry.Action,
                    target = entry.Target,
                    secondaryTarget = entry.SecondaryTarget,
                    connector = entry.Connector,
                    command = entry.Command,
                    success = entry.Success,
                    exitCode = entry.ExitCode,
                    previousHash = entry.PreviousHash
                });
                string recomputed = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));
                // Each record must have the next expected sequence, a PreviousHash equal to the
                // prior record's Hash, and a stored Hash whose bytes equal the recomputed HMAC. On
                // failure, count reports how many records passed before this one.
                if (entry.Sequence != expected || entry.PreviousHash != previous || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(entry.Hash), Convert.FromHexString(recomputed)))
                {
                    return new AuditVerificationResult(false, count, $"Audit ledger verification failed at record {expected:N0}. The log may have been changed.");
                }
                finalHash = entry.Hash;
                previous = entry.Hash;
                expected++;
                count++;
            }
            using JsonDocument head = JsonDocument.Parse(await File.ReadAllTextAsync(HeadPath));
            // Records cut from the end still leave a consistent chain, so only the head can reveal
            // them. For example, 5 valid records against a head with sequence 6 fail here.
            if (head.RootElement.GetProperty("sequence").GetInt64() != count || head.RootElement.GetProperty("hash").GetString() != finalHash)
            {
                return new AuditVerificationResult(false, count, "Audit ledger verification failed: records may have been removed from the end of the log.");
            }
            return new AuditVerificationResult(true, count, $"Audit ledger verified: {count:N0} command record(s), cryptographic chain intact.");
        }
        catch (Exception ex)
        {
            // Unparsable JSON, malformed hex, missing head properties or I/O errors all end up
            // here as a failed result with count 0.
            return new AuditVerificationResult(false, 0, "Audit ledger verification failed: " + ex.Message);
        }
        finally
        {
            if (key is not null)
            {
                CryptographicOperations.ZeroMemory(key);
            }
            Gate.Release();
        }
    }

    private async Task<byte[]> GetOrCreateKeyAsync()
    {
        byte[]? existing = await GetExistingKeyAsync();
        if (existing is not null)
        {
            return existing;
        }
        // The new key is stored, read back and compared, and a mismatch throws instead of
        // returning a key that later reads could not retrieve.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        await _secrets.SetAsync(SecretName, key);
        byte[]? stored = await _secrets.GetAsync(SecretName);
        if (stored is null || !CryptographicOperations.FixedTimeEquals(key, stored))
        {
            throw new InvalidOperationException("The audit ledger key could not be verified in OS-protected storage.");
        }
        // Only the read-back copy is zeroed here; the caller's finally block zeroes the returned
        // key.
        CryptographicOperations.ZeroMemory(stored);
        return key;
    }

    private async Task<byte[]?> GetExistingKeyAsync()
    {
        // The secret store takes precedence, and the key file is checked only when the store
        // returns null.
        byte[]? stored = await _secrets.GetAsync(SecretName);
        if (stored is not null)
        {
            return stored;
        }
        if (!File.Exists(KeyPath))
        {
            return null;
        }

        string legacy = await File.ReadAllTextAsync(KeyPath);
        // Non-base64 content throws a FormatException, and the length must be 32 bytes to match
        // the keys this class generates.
        byte[] legacyKey = Convert.FromBase64String(legacy);
        if (legacyKey.Length != 32)
        {
            throw new InvalidDataException("The legacy audit ledger key is invalid.");
        }
        await _secrets.SetAsync(SecretName, legacyKey);
        byte[]? migrated = await _secrets.GetAsync(SecretName);
        if (migrated is null || !CryptographicOperations.FixedTimeEquals(legacyKey, migrated))
        {
            throw new InvalidOperationException("The legacy audit ledger key could not be migrated safely.");
        }
        CryptographicOperations.ZeroMemory(migrated);
        // The file is deleted only after the store has returned the same bytes.
        File.Delete(KeyPath);
        return legacyKey;
    }

    private async Task<AuditLedgerEntry?> ReadLastAsync()
    {
        if (!File.Exists(LogPath)) return null;
        // The whole log is read to find the last non-blank line. An empty or all-blank file gives
        // null, so AppendAsync starts again at sequence 1.
        string? line = (await File.ReadAllLinesAsync(LogPath)).LastOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return line is null ? null : JsonSerializer.Deserialize<AuditLedgerEntry>(line);
    }
}

/*
 * Caches an organization's Sensitive Users policy in an ILocalSecretStore, keyed by Google subject
 * and organization, and stores SHA-256 hashes of normalized emails instead of the addresses.
 * StoreAsync writes a whole snapshot. AddAsync, RemoveAsync and UpdatePolicyAsync read the current
 * entry through GetAsync, change one part, and write it back through WriteAsync with the original
 * fetch time. GetAsync throws InvalidDataException for a schema mismatch, a missing or future
 * timestamp, or malformed hashes, so bad data is never read as an empty list. The two exception
 * types carry fixed user-facing messages.
 */
using System.Text;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>Point-in-time organization Sensitive Users policy and exact email entries.</summary>
internal sealed record SensitiveUserProtectionSnapshot(
    DateTimeOffset FetchedAtUtc,
    IReadOnlySet<string> EmailHashes,
    bool Enabled,
    IReadOnlySet<string> RestrictedTasks);

/// <summary>
/// Authenticated local cache for the organization Sensitive Users list. Values use user-profile
/// OS encryption, retain no plaintext email at rest, and bind to one Google subject and organization.
/// </summary>
internal sealed class OsProtectedSensitiveUserProtectionCache : ISensitiveUserProtectionCache
{
    /// <summary>
    /// An entry whose stored version differs from 3 fails validation in GetAsync instead of being
    /// read; KeyPrefix carries the same version.
    /// </summary>
    private const int SchemaVersion = 3;
    private const string KeyPrefix = "sensitive-users-cache-v3-";
    /// <summary>
    /// A cached fetch time may be up to five minutes ahead of the local clock before the entry is
    /// rejected.
    /// </summary>
    private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(5);
    private readonly ILocalSecretStore _secrets;

    /// <summary>
    /// Without an explicit store, the platform store from OsProtectedSecretStore.Current is used.
    /// </summary>
    public OsProtectedSensitiveUserProtectionCache(ILocalSecretStore? secrets = null) =>
        _secrets = secrets ?? OsProtectedSecretStore.Current;

    public async Task<SensitiveUserProtectionSnapshot?> GetAsync(
        string googleSubject, string organizationId, CancellationToken cancellationToken = default)
    {
        var encrypted = await _secrets.GetAsync(CacheKey(googleSubject, organizationId), cancellationToken);
        if (encrypted is null) return null;
        try
        {
            // The stored bytes are parsed directly as UTF-8 JSON.
            var payload = JsonSerializer.Deserialize<CachePayload>(encrypted);
            if (payload is null || payload.SchemaVersion != SchemaVersion || payload.FetchedAtUtc == default ||
                payload.FetchedAtUtc > DateTimeOffset.UtcNow + MaximumClockSkew ||
                payload.EmailHashes is null || payload.EmailHashes.Any(hash => hash.Length != 64 || hash.Any(character => !Uri.IsHexDigit(character))))
            {
                // Never serve invalid cache data as an empty protected-list snapshot.
                throw new InvalidDataException("The cached Sensitive Users list is invalid.");
            }
            if (payload.RestrictedTasks is null)
                throw new InvalidDataException("The cached Sensitive Users policy is invalid.");
            // Email hashes compare ordinally, while task names compare case-insensitively.
            return new SensitiveUserProtectionSnapshot(
                payload.FetchedAtUtc, payload.EmailHashes.ToHashSet(StringComparer.Ordinal),
                payload.Enabled, payload.RestrictedTasks.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (JsonException exception) { throw new InvalidDataException("The cached Sensitive Users list is invalid.", exception); }
    }

    /// <summary>
    /// Emails are hashed here, so emails that hash to the same value collapse into one set entry.
    /// </summary>
    public Task StoreAsync(string googleSubject, string organizationId,
        IEnumerable<string> emails, bool enabled, IEnumerable<string> restrictedTasks, DateTimeOffset fetchedAtUtc,
        CancellationToken cancellationToken = default) =>
        WriteAsync(googleSubject, organizationId, new SensitiveUserProtectionSnapshot(fetchedAtUtc,
            emails.Select(HashEmail).ToHashSet(StringComparer.Ordinal), enabled, restrictedTasks.ToHashSet(StringComparer.OrdinalIgnoreCase)),
            cancellationToken);

    public async Task AddAsync(string googleSubject, string organizationId, string email, CancellationToken cancellationToken = default)
    {
        // With no cached entry there is nothing to update, so the call returns without creating
        // one; an invalid entry throws from GetAsync instead.
        var snapshot = await GetAsync(googleSubject, organizationId, cancellationToken);
        if (snapshot is null) return;
        var hashes = snapshot.EmailHashes.ToHashSet(StringComparer.Ordinal);
        hashes.Add(HashEmail(email));
        // The original fetch time is kept, so adding one email does not make the snapshot look
        // freshly fetched.
        await WriteAsync(googleSubject, organizationId, new(snapshot.FetchedAtUtc, hashes, snapshot.Enabled, snapshot.RestrictedTasks), cancellationToken);
    }

    public async Task RemoveAsync(string googleSubject, string organizationId, string email, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetAsync(googleSubject, organizationId, cancellationToken);
        if (snapshot is null) return;
        var hashes = snapshot.EmailHashes.ToHashSet(StringComparer.Ordinal);
        // Removing an email that is not in the set leaves the hashes unchanged, but the entry is
        // still rewritten.
        hashes.Remove(HashEmail(email));
        await WriteAsync(googleSubject, organizationId, new(snapshot.FetchedAtUtc, hashes, snapshot.Enabled, snapshot.RestrictedTasks), cancellationToken);
    }

    public async Task UpdatePolicyAsync(string googleSubject, string organizationId, bool enabled,
        IEnumerable<string> restrictedTasks, CancellationToken cancellationToken = default)
    {
        var snapshot = await GetAsync(googleSubject, organizationId, cancellationToken);
        if (snapshot is null) return;
        // Only the policy fields change; the email hashes and the fetch time carry over.
        await WriteAsync(googleSubject, organizationId,
            new(snapshot.FetchedAtUtc, snapshot.EmailHashes, enabled, restrictedTasks.ToHashSet(StringComparer.OrdinalIgnoreCase)), cancellationToken);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the exact form that GetAsync validates on read.
    /// </summary>
    internal static string HashEmail(string email) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(SensitiveUserProtectionGuard.NormalizeEmail(email)))).ToLowerInvariant();

    private async Task WriteAsync(string googleSubject, string organizationId, SensitiveUserProtectionSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Sorting the hashes and tasks makes the serialized bytes depend only on set contents and
        // not on enumeration order.
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(new CachePayload
        {
            SchemaVersion = SchemaVersion,
            FetchedAtUtc = snapshot.FetchedAtUtc,
            EmailHashes = snapshot.EmailHashes.OrderBy(hash => hash, StringComparer.Ordinal).ToArray(),
            Enabled = snapshot.Enabled,
            RestrictedTasks = snapshot.RestrictedTasks.OrderBy(task => task, StringComparer.OrdinalIgnoreCase).ToArray()
        });
        try
        {
            // The plaintext JSON buffer is zeroed in finally, even when the store call throws.
            await _secrets.SetAsync(CacheKey(googleSubject, organizationId), serialized, cancellationToken);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(serialized); }
    }

    private static string CacheKey(string googleSubject, string organizationId)
    {
        // The subject is trimmed, and the organization is trimmed and lowercased. So " 123 " with
        // "ABC" and "123" with "abc" both hash "123\nabc" and share one key.
        var identity = googleSubject.Trim() + "\n" + organizationId.Trim().ToLowerInvariant();
        return KeyPrefix + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    /// <summary>
    /// Shape of the stored JSON; the nullable arrays let GetAsync detect missing fields.
    /// </summary>
    private sealed class CachePayload
    {
        public int SchemaVersion { get; set; }
        public DateTimeOffset FetchedAtUtc { get; set; }
        public string[]? EmailHashes { get; set; }
        public bool Enabled { get; set; }
        public string[]? RestrictedTasks { get; set; }
    }
}

public sealed class SensitiveUserProtectedException : InvalidOperationException
{
    public const string UserMessage = "This user is protected by the organization Sensitive Users list.";
    public SensitiveUserProtectedException() : base(UserMessage) { }
}

public sealed class SensitiveUserVerificationUnavailableException : InvalidOperationException
{
    public const string UserMessage = "Sensitive User protection status could not be verified. Reconnect to WAT and try again.";

    public SensitiveUserVerificationUnavailableException(Exception? inner = null)
        : base(UserMessage, inner)
    {
    }
}

/*
 * Checks whether a target user may be acted on for a given restriction. Outside Demo mode
 * ThrowIfProtectedAsync resolves the cloud organization id and the signed-in user's subject.
 * GetSnapshotAsync then returns a cached snapshot younger than five minutes, or reads the list and
 * policy through the lookup and stores them in the cache. The Record methods let the Sensitive
 * Users page update the cache directly after its own reads and edits. A failure to resolve the
 * ids, or to look up and cache a fresh list, ends in
 * SensitiveUserVerificationUnavailableException.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Refuses administrative tasks on users the organization lists as Sensitive Users, for the task
/// areas its policy restricts. The list is read from WAT and kept in the OS-protected cache for a
/// few minutes; when it can be neither read nor found in the cache the task is refused, never
/// allowed. Demo Mode checks the session's simulated list instead.
/// </summary>
public sealed class SensitiveUserProtectionGuard
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Set through ConfigureIdentity. CreateConfigured reads it when called, so a guard created
    /// before it is set has no lookup and a null subject.
    /// </summary>
    private static GoogleIdentityService? _identity;
    private readonly ISensitiveUserProtectionCache _cache;
    private readonly ISensitiveUserProtectionLookup? _lookup;
    /// <summary>
    /// Returns the signed-in user's subject; cache entries are kept per subject and organization.
    /// </summary>
    private readonly Func<string?> _subject;
    private readonly Func<OrganizationProfile, string?> _cloudOrganizationId;

    internal SensitiveUserProtectionGuard(
        ISensitiveUserProtectionCache cache,
        ISensitiveUserProtectionLookup? lookup,
        Func<string?> subject,
        Func<OrganizationProfile, string?> cloudOrganizationId)
    {
        _cache = cache;
        _lookup = lookup;
        _subject = subject;
        _cloudOrganizationId = cloudOrganizationId;
    }

    public static void ConfigureIdentity(GoogleIdentityService identity) =>
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));

    public static SensitiveUserProtectionGuard CreateConfigured()
    {
        var identity = _identity;
        return new SensitiveUserProtectionGuard(
            new OsProtectedSensitiveUserProtectionCache(),
            identity is null ? null : new CloudSensitiveUserProtectionLookup(identity),
            () => identity?.CurrentUser?.GoogleSubject,
            organization => OrganizationContextService.Instance.ResolveCloudOrganizationId(organization));
    }

    internal static string NormalizeEmail(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    public async Task ThrowIfProtectedAsync(
        OrganizationProfile organization,
        string user,
        SensitiveUserRestriction restriction,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // A blank user is let through without any check.
        if (string.IsNullOrWhiteSpace(user)) return;
        if (DemoModeRuntime.IsActive)
        {
            var policy = DemoModeRuntime.Current.SensitiveUserPolicy;
            // The demo check compares trimmed, lowercased emails and matches the restriction name
            // ignoring case.
            if (policy.Enabled &&
                policy.RestrictedTasks.Contains(restriction.ToString(), StringComparer.OrdinalIgnoreCase) &&
                DemoModeRuntime.Current.SensitiveUsers.Any(item => NormalizeEmail(item.Email) == NormalizeEmail(user)))
                throw new SensitiveUserProtectedException();
            return;
        }

        var organizationId = _cloudOrganizationId(organization);
        var subject = _subject();
        // Without a cloud organization id or a signed-in subject the task is refused rather than
        // allowed.
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(subject))
            throw new SensitiveUserVerificationUnavailableException();

        var snapshot = await GetSnapshotAsync(subject, organizationId, cancellationToken);
        // Emails are compared by their HashEmail value, not as text; a freshly read snapshot's
        // task set ignores case.
        if (snapshot.Enabled &&
            snapshot.RestrictedTasks.Contains(restriction.ToString()) &&
            snapshot.EmailHashes.Contains(OsProtectedSensitiveUserProtectionCache.HashEmail(user)))
            throw new SensitiveUserProtectedException();
    }

    /// <summary>Stores the list and policy the Sensitive Users page has just read.</summary>
    public Task RecordSnapshotAsync(string organizationId, IReadOnlyList<CloudSensitiveUser> users, CloudSensitiveUserPolicy policy)
    {
        var subject = _subject();
        // Without a subject or an organization id the snapshot is dropped without an error.
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(organizationId)) return Task.CompletedTask;
        // Blank emails are left out, and the snapshot is stamped with the current time, so it
        // counts as fresh for the next five minutes.
        return _cache.StoreAsync(subject, organizationId, users.Select(item => item.Email).Where(email => !string.IsNullOrWhiteSpace(email)),
            policy.Enabled, policy.RestrictedTasks, DateTimeOffset.UtcNow);
    }

    public Task RecordAddedAsync(string organizationId, string email)
    {
        var subject = _subject();
        // Adds or removes one email in the cached list without waiting for the next full read.
        return string.IsNullOrWhiteSpace(subject) ? Task.CompletedTask : _cache.AddAsync(subject, organizationId, email);
    }

    public Task RecordRemovedAsync(string organizationId, string email)
    {
        var subject = _subject();
        return string.IsNullOrWhiteSpace(subject) ? Task.CompletedTask : _cache.RemoveAsync(subject, organizationId, email);
    }

    private async Task<SensitiveUserProtectionSnapshot> GetSnapshotAsync(string subject, string organizationId, CancellationToken cancellationToken)
    {
        SensitiveUserProtectionSnapshot? cached = null;
        try
        {
            cached = await _cache.GetAsync(subject, organizationId, cancellationToken);
        }
        catch (InvalidDataException)
        {
            // An invalid cache entry is replaced by a fresh read below, or the task is refused.
        }

        // Fresh means younger than five minutes: an entry fetched 4 minutes 59 seconds ago is
        // used, and one fetched exactly 5 minutes ago is read again.
        if (cached is not null && DateTimeOffset.UtcNow - cached.FetchedAtUtc < CacheLifetime) return cached;
        // With no lookup, an expired or missing entry cannot be refreshed, so the task is refused.
        if (_lookup is null) throw new SensitiveUserVerificationUnavailableException();
        try
        {
            var state = await _lookup.GetAsync(organizationId, cancellationToken);
            var fetchedAt = DateTimeOffset.UtcNow;
            // The fresh list is cached before it is returned; if storing fails, the catch below
            // also refuses the task.
            await _cache.StoreAsync(subject, organizationId, state.Emails, state.Enabled, state.RestrictedTasks, fetchedAt, cancellationToken);
            return new SensitiveUserProtectionSnapshot(
                fetchedAt,
                state.Emails.Select(OsProtectedSensitiveUserProtectionCache.HashEmail).ToHashSet(StringComparer.Ordinal),
                state.Enabled,
                state.RestrictedTasks.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation passes through unchanged; any other failure is turned into a
            // verification-unavailable refusal, with the original exception passed along.
            throw new SensitiveUserVerificationUnavailableException(exception);
        }
    }

    /// <summary>Reads the Sensitive Users list and policy from the WAT cloud service.</summary>
    private sealed class CloudSensitiveUserProtectionLookup(GoogleIdentityService identity) : ISensitiveUserProtectionLookup
    {
        public async Task<SensitiveUserProtectionState> GetAsync(string organizationId, CancellationToken cancellationToken = default)
        {
            // A new API client is created for each lookup, and the users and the policy are read
            // in two separate calls.
            var client = new WorkspaceAuditApiClient(identity);
            var users = await client.GetSensitiveUsersAsync(organizationId, cancellationToken);
            var policy = await client.GetSensitiveUserPolicyAsync(organizationId, cancellationToken);
            // Only non-blank emails are kept, as in RecordSnapshotAsync.
            return new SensitiveUserProtectionState(
                users.Select(item => item.Email).Where(email => !string.IsNullOrWhiteSpace(email)).ToArray(),
                policy.Enabled,
                policy.RestrictedTasks.ToArray());
        }
    }
}

/*
 * Declares cache calls keyed by Google subject and organization id. They cover a snapshot read, a
 * full store with a fetch time, single-email add and remove, and a policy update of the enabled
 * flag and the restricted tasks.
 */
namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Caché local de los usuarios protegidos por organización y cuenta.
/// </summary>
internal interface ISensitiveUserProtectionCache
{
    Task<SensitiveUserProtectionSnapshot> GetAsync(string googleSubject, string organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Of these calls, only the full store records a fetch timestamp.
    /// </summary>
    Task StoreAsync(string googleSubject, string organizationId, IEnumerable<string> emails, bool enabled, IEnumerable<string> restrictedTasks, DateTimeOffset fetchedAtUtc, CancellationToken cancellationToken = default);
    Task AddAsync(string googleSubject, string organizationId, string email, CancellationToken cancellationToken = default);
    Task RemoveAsync(string googleSubject, string organizationId, string email, CancellationToken cancellationToken = default);
    Task UpdatePolicyAsync(string googleSubject, string organizationId, bool enabled, IEnumerable<string> restrictedTasks, CancellationToken cancellationToken = default);
}

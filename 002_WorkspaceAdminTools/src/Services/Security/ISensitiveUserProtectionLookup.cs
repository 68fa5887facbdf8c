namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Conjunto de protección ya resuelto de una organización.
/// </summary>
internal interface ISensitiveUserProtectionLookup
{
    /// <summary>
    /// Keyed by organization only, unlike the cache, which also needs the account subject.
    /// </summary>
    Task<SensitiveUserProtectionState> GetAsync(string organizationId, CancellationToken cancellationToken = default);
}

/*
 * Reads cloud audit history for an organization through WorkspaceAuditApiClient: an event page,
 * comments, integrity, lifecycle and export, plus adding and editing comments. The identity set
 * with ConfigureIdentity is held in a static field shared by the whole process, so
 * CreateConfigured throws until it has been called. The domain lookup finds the organization whose
 * primary domain matches before asking for its events, and most other methods pass straight
 * through to the client.
 */
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Audit;

public sealed class CloudAuditHistoryService
{
    /// <summary>
    /// Static, so one identity serves every instance built by CreateConfigured until it is
    /// replaced.
    /// </summary>
    private static GoogleIdentityService? _configuredIdentity;
    private readonly WorkspaceAuditApiClient _client;

    public CloudAuditHistoryService(GoogleIdentityService identityService)
    {
        _client = new WorkspaceAuditApiClient(identityService);
    }

    public static void ConfigureIdentity(GoogleIdentityService identityService)
        => _configuredIdentity = identityService ?? throw new ArgumentNullException(nameof(identityService));

    public static bool IsConfigured => _configuredIdentity != null;

    public static CloudAuditHistoryService CreateConfigured()
    {
        if (_configuredIdentity == null)
            throw new InvalidOperationException("Cloud audit history is not configured for the signed-in WAT identity.");
        return new CloudAuditHistoryService(_configuredIdentity);
    }

    public async Task<CloudAuditEventPage> GetHistoryPageForDomainAsync(
        string domain,
        CloudAuditQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizations = await _client.GetOrganizationsAsync(cancellationToken);
        var organization = organizations.FirstOrDefault(item =>
            string.Equals(item.PrimaryDomain?.Trim().TrimStart('@'), domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        // An unknown domain gives an empty page instead of an error; if several organizations
        // match, the first is used.
        return organization == null
            ? new CloudAuditEventPage()
            : await GetHistoryPageAsync(organization.OrganizationId, query, cancellationToken);
    }

    public Task<CloudAuditEventPage> GetHistoryPageAsync(
        string organizationId,
        CloudAuditQuery query,
        CancellationToken cancellationToken = default)
        => _client.GetAuditEventsPageAsync(organizationId, query, cancellationToken);

    public Task<IReadOnlyList<CloudAuditComment>> GetCommentsAsync(string organizationId, string auditEventId, CancellationToken cancellationToken = default)
        => _client.GetAuditCommentsAsync(organizationId, auditEventId, cancellationToken);

    public Task<CloudAuditComment> AddCommentAsync(string organizationId, string auditEventId, string text, CancellationToken cancellationToken = default)
        => _client.AddAuditCommentAsync(organizationId, auditEventId, text, cancellationToken);

    public Task<CloudAuditComment> EditCommentAsync(string organizationId, string auditEventId, string commentId, string text, CancellationToken cancellationToken = default)
        => _client.EditAuditCommentAsync(organizationId, auditEventId, commentId, text, cancellationToken);

    public Task<CloudAuditIntegrity> VerifyIntegrityAsync(string organizationId, CancellationToken cancellationToken = default)
        => _client.VerifyAuditIntegrityAsync(organizationId, cancellationToken);

    public Task<CloudAuditLifecycle> GetLifecycleAsync(string organizationId, CancellationToken cancellationToken = default)
        => _client.GetAuditLifecycleAsync(organizationId, cancellationToken);

    public Task<byte[]> ExportAsync(string organizationId, CloudAuditQuery query, CancellationToken cancellationToken = default)
        => _client.GetAuditExportAsync(organizationId, query, cancellationToken);
}

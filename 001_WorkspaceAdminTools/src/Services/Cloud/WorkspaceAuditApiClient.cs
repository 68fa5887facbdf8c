/*
 * Implements the terms-and-conditions, member-permission and audit-comment calls of the
 * organization cloud client. Each public method first checks whether Demo Mode is active and, if
 * it is, answers from in-process demo data instead of the network. Otherwise it follows the same
 * pattern: build a request with CreateRequest, send it through the shared _httpClient, check the
 * response with EnsureSuccessAsync, then deserialize the JSON body. Demo terms state lives in
 * static fields, so it is shared by every instance for the life of the process. Demo permissions
 * and mentions come from the per-organization state returned by GetDemoState.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Used only as the starting Body of the demo terms document; remote mode never sends or reads
    /// this text.
    /// </summary>
    private const string DefaultCustomerTerms = """
    These Workspace Admin Tools Terms and Conditions govern use of Workspace Admin Tools (WAT) for the selected customer organization. By accepting these terms, the accepting Owner confirms that they are authorized to bind the organization and to administer Google Workspace, WAT access, licensing, and related operational settings for that organization.

    WAT provides administrative tooling for Google Workspace operations, audit history, reporting, governance workflows, management groups, notification routing, deployment packages, and related account-management activity. Customer administrators are responsible for deciding which users may access WAT, assigning appropriate roles and task permissions, reviewing changes before they are applied, and ensuring that use of WAT complies with the customer's internal policies and applicable law.

    WAT may store operational configuration, licensing records, organization membership, administrator roles, feature controls, notification settings, audit events, deployment metadata, imported setup metadata, and similar records needed to provide, secure, support, and troubleshoot the service. Customer-owned Google Workspace data remains under the customer's control. Where WAT supports customer-owned identity-map storage, sensitive identity mappings are intended to remain in customer-controlled Google storage unless the customer chooses another supported configuration.

    Actions performed through WAT may read, create, update, remove, or report on Google Workspace settings and records according to the connector, task permission, Google authorization, and license state in effect at the time of use. Users must verify intended targets and results before applying changes. WAT may maintain audit logs identifying the actor, organization, task, target, result, and time of administrative actions.

    The customer is responsible for maintaining valid Google Workspace authorization, GAM/API configuration, notification configuration when used, and licensing. WAT features may be unavailable, limited, or simulated when required authorizations, add-ons, permissions, or license entitlements are absent.

    When these terms are updated, WAT may require a new acknowledgement by an organization Owner before setup or continued use can proceed for that organization. Acceptance may be recorded in audit history and may be communicated to other Owners according to the organization's notification configuration.
    """;

    /// <summary>
    /// The terms document and the per-organization acceptances answered in Demo Mode. They live for
    /// the process, so an update or acknowledgement made in the demo is seen by every client.
    /// </summary>
    private static CloudTermsDocument DemoTermsDocument = new()
    {
        Version = "2026-09-15",
        Title = "Workspace Admin Tools Terms and Conditions",
        Body = DefaultCustomerTerms,
        EffectiveUtc = new DateTimeOffset(2026, 9, 15, 0, 0, 0, TimeSpan.Zero)
    };

    /// <summary>
    /// Keyed by organization id with a case-insensitive comparer, so "ORG-A" and "org-a" share one
    /// acceptance record. An entry is written only by AcknowledgeOrganizationTermsAsync in Demo
    /// Mode.
    /// </summary>
    private static readonly Dictionary<string, CloudTermsAcceptanceStatus> DemoTermsAcceptance = new(StringComparer.OrdinalIgnoreCase);

    public async Task<CloudTermsDocument> GetCurrentTermsAsync(CancellationToken cancellationToken = default)
    {
        // This read also answers from demo data when DemoIsolationGate alone is active, while the
        // other methods here check only DemoModeRuntime.
        if (Services.Demo.DemoIsolationGate.IsActive ||
            Services.Demo.DemoModeRuntime.IsActive)
        {
            return DemoTermsDocument;
        }

        using var request = CreateRequest(HttpMethod.Get, "api/terms/current");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A response body that deserializes to null yields an empty document rather than an
        // exception.
        return await response.Content.ReadFromJsonAsync<CloudTermsDocument>(cancellationToken)
               ?? new CloudTermsDocument();
    }

    public async Task<CloudTermsDocument> UpdateCurrentTermsAsync(
        CloudTermsDocument document,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            // The whole document object is replaced, not edited in place, so a caller still
            // holding the old instance keeps the old values. Version and Title are trimmed and a
            // null Body becomes empty; for example, a Version of " v2 " is stored as "v2".
            DemoTermsDocument = new CloudTermsDocument
            {
                Version = (document.Version ?? string.Empty).Trim(),
                Title = (document.Title ?? string.Empty).Trim(),
                Body = document.Body ?? string.Empty,
                EffectiveUtc = document.EffectiveUtc == default
                    ? DateTimeOffset.Now
                    : document.EffectiveUtc
            };
            // Has no effect beyond giving the demo branch an await; the method still completes
            // synchronously here.
            await Task.CompletedTask;
            return DemoTermsDocument;
        }

        using var request = CreateRequest(HttpMethod.Put, "api/terms/current");
        request.Content = JsonContent.Create(document);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudTermsDocument>(cancellationToken)
               ?? new CloudTermsDocument();
    }

    public async Task<CloudTermsAcceptanceStatus> GetOrganizationTermsAcceptanceAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            // An organization with no recorded acknowledgement gets a fresh status whose
            // RequiredVersion is the demo document's starting version and IsCurrent is false, so
            // it reads as not yet accepted.
            return DemoTermsAcceptance.TryGetValue(organizationId, out var status)
                ? status
                : new CloudTermsAcceptanceStatus
                {
                    RequiredVersion = "2026-09-15",
                    IsCurrent = false
                };
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/terms/acceptance");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudTermsAcceptanceStatus>(cancellationToken)
               ?? new CloudTermsAcceptanceStatus();
    }

    public async Task<CloudTermsAcceptanceStatus> AcknowledgeOrganizationTermsAsync(
        string organizationId,
        string termsVersion,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            // The write check runs before anything is stored, so a refused write leaves the
            // acceptance dictionary unchanged.
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // Falls back to the demo actor email when there is no current user or that user has no
            // email.
            var actor = _identity.CurrentUser?.Email ?? Services.Demo.DemoModeRuntime.ActorEmail;
            // The acknowledged version is taken as given and not compared with the current demo
            // document, so required and accepted versions are always equal and IsCurrent is always
            // true.
            var status = new CloudTermsAcceptanceStatus
            {
                RequiredVersion = termsVersion,
                AcceptedVersion = termsVersion,
                AcceptedByEmail = actor,
                AcceptedUtc = DateTimeOffset.UtcNow,
                IsCurrent = true
            };
            // Overwrites any earlier acknowledgement for the same organization; only the latest
            // one is kept.
            DemoTermsAcceptance[organizationId] = status;
            return status;
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/terms/acknowledge");
        // The body carries only the version being accepted; the acting user is not sent in the
        // body.
        request.Content = JsonContent.Create(new { TermsVersion = termsVersion });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudTermsAcceptanceStatus>(cancellationToken)
               ?? new CloudTermsAcceptanceStatus();
    }

    public async Task<CloudMemberPermissionConfiguration> GetMemberPermissionsAsync(
        string organizationId,
        string userId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
            return BuildDemoMemberPermissions(organizationId, userId);

        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/permissions");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content
                   .ReadFromJsonAsync<CloudMemberPermissionConfiguration>(cancellationToken)
               ?? throw new InvalidOperationException("Empty permission result.");
    }

    public async Task<CloudMemberPermissionConfiguration> UpdateMemberPermissionsAsync(
        string organizationId,
        string userId,
        string expectedRole,
        long permissionRevision,
        IReadOnlyDictionary<string, bool> overrides,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // Stores a case-insensitive copy of the overrides, replacing that user's earlier set.
            // Two keys that differ only in case make ToDictionary throw before anything is stored.
            // Demo Mode does not use expectedRole or permissionRevision.
            GetDemoState(organizationId).MemberPermissionOverrides[userId] = overrides.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            // The result is rebuilt from the state just written, so it reflects the new overrides.
            return BuildDemoMemberPermissions(organizationId, userId);
        }

        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/permissions");
        // ExpectedRole and PermissionRevision travel with the overrides so the server can compare
        // them with its current values before applying the change.
        request.Content = JsonContent.Create(new
        {
            ExpectedRole = expectedRole,
            PermissionRevision = permissionRevision,
            Overrides = overrides
        });

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content
                   .ReadFromJsonAsync<CloudMemberPermissionConfiguration>(cancellationToken)
               ?? throw new InvalidOperationException("Empty permission result.");
    }

    public async Task<IReadOnlyList<CloudAuditMentionCandidate>> GetAuditCommentMentionCandidatesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
            // Every demo persona becomes a candidate whose UserId is the persona id with a
            // "DEMO-USER-" prefix; for example, persona id 3 gives "DEMO-USER-3".
            return GetDemoState(organizationId).Personas
                .Select(persona => new CloudAuditMentionCandidate
                {
                    UserId = "DEMO-USER-" + persona.Id,
                    Email = persona.Email,
                    DisplayName = persona.DisplayName
                })
                .ToArray();
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit-comment-mention-candidates");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudAuditMentionCandidate>>(cancellationToken)
               ?? new List<CloudAuditMentionCandidate>();
    }

    public async Task<int> RequestIdentityMapSyncAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // Reports one fewer recipient than there are personas, but never fewer than one: 4
            // personas give 3, and 0 or 1 persona gives 1.
            return Math.Max(1, GetDemoState(organizationId).Personas.Count - 1);
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/audit-comment-notifications/request-sync");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The recipient count is read from the response; a null body or a null wrapper gives 0.
        return (await response.Content.ReadFromJsonAsync<RequestIdentityMapSyncResponse>(cancellationToken))?.Recipients
               ?? 0;
    }

    public async Task<IReadOnlyList<CloudAuditCommentNotification>> GetPendingAuditCommentNotificationsAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
            // Only mentions not yet marked read in the action center count as pending; read
            // mentions stay in the demo state but are left out.
            return GetDemoState(organizationId).Mentions
                .Where(item => !item.ActionCenterIsRead)
                .ToArray();
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit-comment-notifications");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null list body becomes an empty list, so callers can enumerate the result without a
        // null check.
        return await response.Content.ReadFromJsonAsync<List<CloudAuditCommentNotification>>(cancellationToken)
               ?? new List<CloudAuditCommentNotification>();
    }
}

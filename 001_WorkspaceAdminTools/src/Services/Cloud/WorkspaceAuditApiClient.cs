using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services.AuditGovernance;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    private readonly HttpClient _httpClient;
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// This is the built-in terms text used as the demo document.
    /// </summary>
    private const string DefaultCustomerTerms = """
    These Workspace Admin Tools Terms and Conditions govern use of Workspace Admin Tools (WAT) for the selected customer organization. By accepting these terms, the accepting Owner confirms that they are authorized to bind the organization and to administer Google Workspace, WAT access, licensing, and related operational settings for that organization.

    WAT provides administrative tooling for Google Workspace operations, audit history, reporting, governance workflows, management groups, notification routing, deployment packages, and related account-management activity. Customer administrators are responsible for deciding which users may access WAT, assigning appropriate roles and task permissions, reviewing changes before they are applied, and ensuring that use of WAT complies with the customer's internal policies and applicable law.

    WAT may store operational configuration, licensing records, organization membership, administrator roles, feature controls, notification settings, audit events, deployment metadata, imported setup metadata, and similar records needed to provide, secure, support, and troubleshoot the service. Customer-owned Google Workspace data remains under the customer's control. Where WAT supports customer-owned identity-map storage, sensitive identity mappings are intended to remain in customer-controlled Google storage unless the customer chooses another supported configuration.

    Actions performed through WAT may read, create, update, remove, or report on Google Workspace settings and records according to the connector, task permission, Google authorization, and license state in effect at the time of use. Users must verify intended targets and results before applying changes. WAT may maintain audit logs identifying the actor, organization, task, target, result, and time of administrative actions.

    The customer is responsible for maintaining valid Google Workspace authorization, GAM/API configuration, notification configuration when used, and licensing. WAT features may be unavailable, limited, or simulated when required authorizations, add-ons, permissions, or license entitlements are absent.

    When these terms are updated, WAT may require a new acknowledgement by an organization Owner before setup or continued use can proceed for that organization. Acceptance may be recorded in audit history and may be communicated to other Owners according to the organization's notification configuration.
    """;

    public WorkspaceAuditApiClient(GoogleIdentityService identity)
    {
        _identity = identity;
        // Every request goes through the identity handler, so each request is sent with the
        // current Google identity. BaseAddress lets the methods pass relative paths.
        _httpClient = new HttpClient(new GoogleIdentityAuthenticationHandler(identity))
        {
            BaseAddress = ApplicationEndpoints.AuditApiBaseUri
        };
    }

    public async Task<CloudTermsDocument> GetCurrentTermsAsync(CancellationToken cancellationToken = default)
    {
        // Reads of the terms are answered locally when either demo flag is set. The update and
        // acceptance methods check only DemoModeRuntime, so under the isolation gate alone they
        // still call the API.
        if (Services.Demo.DemoIsolationGate.IsActive ||
            Services.Demo.DemoModeRuntime.IsActive)
        {
            return DemoTermsDocument;
        }

        using var request = CreateRequest(HttpMethod.Get, "api/terms/current");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body becomes an empty document rather than an error. EnsureSuccessAsync has
        // already rejected failing status codes by this point.
        return await response.Content.ReadFromJsonAsync<CloudTermsDocument>(cancellationToken)
               ?? new CloudTermsDocument();
    }

    public async Task<CloudTermsDocument> UpdateCurrentTermsAsync(
        CloudTermsDocument document,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            // Version and title are trimmed but the body is stored as given. A default
            // EffectiveUtc is replaced with local now, which keeps the local offset rather than
            // UTC.
            DemoTermsDocument = new CloudTermsDocument
            {
                Version = (document.Version ?? string.Empty).Trim(),
                Title = (document.Title ?? string.Empty).Trim(),
                Body = document.Body ?? string.Empty,
                EffectiveUtc = document.EffectiveUtc == default
                    ? DateTimeOffset.Now
                    : document.EffectiveUtc
            };
            // This completes synchronously. It only keeps the async signature.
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
            // An organization without a recorded acceptance reports the fixed required version as
            // not current, so demo setup asks for acknowledgement first.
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
            // The write check runs before the acceptance is recorded, so a refused write leaves
            // demo state unchanged.
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // The signed-in user's email is used when available. Otherwise the demo actor email is
            // recorded.
            var actor = _identity.CurrentUser?.Email ?? Services.Demo.DemoModeRuntime.ActorEmail;
            var status = new CloudTermsAcceptanceStatus
            {
                RequiredVersion = termsVersion,
                AcceptedVersion = termsVersion,
                AcceptedByEmail = actor,
                AcceptedUtc = DateTimeOffset.UtcNow,
                IsCurrent = true
            };
            // This replaces any earlier acceptance for the organization, so only the latest one is
            // kept.
            DemoTermsAcceptance[organizationId] = status;
            return status;
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/terms/acknowledge");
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

        // Only userId is escaped in the path. organizationId is inserted as given in every route
        // of this client.
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/permissions");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // An empty permission body throws instead of returning a default, because callers need a
        // real configuration. List endpoints instead fall back to an empty list.
        return await response.Content
                   .ReadFromJsonAsync<CloudMemberPermissionConfiguration>(cancellationToken)
               ?? throw new InvalidOperationException("Empty permission result.");
    }

    public async Task<CloudCorePairingPreview> PreviewCorePairingAsync(
        string organizationId,
        string code,
        CancellationToken cancellationToken = default)
    {
        // The pairing calls have no demo branch and always reach the API.
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-pairing/preview");
        request.Content = JsonContent.Create(new { Code = code });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudCorePairingPreview>(cancellationToken)
               ?? throw new InvalidOperationException("Core returned an empty pairing preview.");
    }

    public async Task<CloudCoreConnectionStatus> ConfirmCorePairingAsync(
        string organizationId,
        string code,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-pairing/confirm");
        request.Content = JsonContent.Create(new { Code = code });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudCoreConnectionStatus>(cancellationToken)
               ?? throw new InvalidOperationException("Core returned an empty connection result.");
    }

    public async Task<CloudCoreConnectionStatus> GetCoreConnectionStatusAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/core-pairing/status");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudCoreConnectionStatus>(cancellationToken)
               ?? new CloudCoreConnectionStatus();
    }

    public async Task<CloudCoreConnectionStatus> ExtendCoreConnectionAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-pairing/extend");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudCoreConnectionStatus>(cancellationToken)
               ?? new CloudCoreConnectionStatus();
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
            // The overrides are copied into a dictionary that ignores key case, so later changes
            // to the caller's dictionary do not alter demo state. Keys that differ only by case
            // make ToDictionary throw. expectedRole and permissionRevision are not checked in demo
            // mode.
            GetDemoState(organizationId).MemberPermissionOverrides[userId] = overrides.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            return BuildDemoMemberPermissions(organizationId, userId);
        }

        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/permissions");
        // The server receives the role and revision the caller last saw along with the overrides,
        // so the update can be checked against the current member state.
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

    public async Task<IReadOnlyList<CloudDirectoryLookupItem>> SearchDirectoryLookupAsync(
        string organizationId,
        string query,
        CancellationToken cancellationToken = default)
    {
        // A null query is sent as an empty q parameter rather than being omitted. The query is
        // escaped so characters such as '&' or '+' cannot split or alter the query string.
        var path = $"api/organizations/{organizationId}/directory-lookup?q={Uri.EscapeDataString(query ?? string.Empty)}";
        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudDirectoryLookupItem>>(cancellationToken)
               ?? new List<CloudDirectoryLookupItem>();
    }

    public async Task<DeploymentKeyDeliveryBatchResult> SendDeploymentEncryptionKeyBatchAsync(
        string organizationId,
        IReadOnlyCollection<string> recipientEmails,
        string encryptionKey,
        bool directEmail = false,
        CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped and duplicates are collapsed ignoring case. Each remaining
        // recipient gets its own fresh request id in "D" format, so retrying the same call sends
        // new ids. Addresses are trimmed only after Distinct, so " a@x" and "a@x" both survive as
        // separate recipients with the same trimmed email.
        var recipients = recipientEmails
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(x => new DeploymentKeyRecipientRequest
            {
                RecipientEmail = x.Trim(),
                RequestId = Guid.NewGuid().ToString("D")
            })
            .ToArray();

        // Deduplication and blank-skipping happen before this count, so ten addresses that differ
        // only by case or include blanks can still pass. The limit is 1 to 10 distinct non-blank
        // addresses, and an empty input always throws here before any request is sent.
        if (recipients.Length < 1 || recipients.Length > 10)
        {
            throw new ArgumentOutOfRangeException(
                nameof(recipientEmails),
                "Choose between 1 and 10 deployment-key recipients.");
        }

        // The key travels in the request body with the chosen delivery mode. When directEmail is
        // false the mode is "SecureLink".
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/deployment-key-deliveries/batch");
        request.Content = JsonContent.Create(new
        {
            EncryptionKey = encryptionKey,
            DeliveryMode = directEmail ? "DirectEmail" : "SecureLink",
            Recipients = recipients
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DeploymentKeyDeliveryBatchResult>(cancellationToken)
               ?? throw new InvalidOperationException("Audit API returned an empty deployment-key batch result.");
    }

    public async Task<IReadOnlyList<DeploymentKeyOutstandingDelivery>> GetOutstandingDeploymentKeyDeliveriesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/deployment-key-deliveries");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DeploymentKeyOutstandingDelivery>>(cancellationToken)
               ?? new List<DeploymentKeyOutstandingDelivery>();
    }

    public async Task<DeploymentKeyRevokeResult> RevokeOutstandingDeploymentKeyDeliveryAsync(
        string organizationId,
        string deliveryId,
        CancellationToken cancellationToken = default)
    {
        // The delivery id is escaped because it forms a path segment of the DELETE route.
        using var request = CreateRequest(
            HttpMethod.Delete,
            $"api/organizations/{organizationId}/deployment-key-deliveries/{Uri.EscapeDataString(deliveryId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DeploymentKeyRevokeResult>(cancellationToken)
               ?? throw new InvalidOperationException("Audit API returned an empty deployment-key revoke result.");
    }

    public async Task<IReadOnlyList<CloudAuditMentionCandidate>> GetAuditCommentMentionCandidatesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            // The mention candidates are drawn from the demo personas, with ids prefixed
            // "DEMO-USER-" plus the persona id.
            Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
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
            // The result reports one fewer recipient than there are personas, but never less than
            // 1, even for zero or one persona. For example, 4 personas report 3 recipients.
            return Math.Max(1, GetDemoState(organizationId).Personas.Count - 1);
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/audit-comment-notifications/request-sync");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body or a missing response object is reported as zero recipients.
        return (await response.Content.ReadFromJsonAsync<RequestIdentityMapSyncResponse>(cancellationToken))?.Recipients
               ?? 0;
    }

    /// <summary>
    /// This claims pending relay items for this client to deliver. Each claimed item is expected to
    /// be reported back through CompleteNotificationRelayAsync with its relayId.
    /// </summary>
    public async Task<IReadOnlyList<CloudNotificationRelayItem>> ClaimNotificationRelayAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notification-relay/claim");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudNotificationRelayItem>>(cancellationToken)
               ?? new List<CloudNotificationRelayItem>();
    }

    public async Task CompleteNotificationRelayAsync(
        string organizationId,
        string relayId,
        bool success,
        string result,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Post,
            $"api/organizations/{organizationId}/notification-relay/{Uri.EscapeDataString(relayId)}/complete");
        // Both the success flag and the result text are sent, so a failed delivery is reported
        // rather than left claimed.
        request.Content = JsonContent.Create(new { Success = success, Result = result });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudAuditCommentNotification>> GetPendingAuditCommentNotificationsAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
            // Only notifications not yet marked read in the action center count as pending.
            return GetDemoState(organizationId).Mentions
                .Where(item => !item.ActionCenterIsRead)
                .ToArray();
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit-comment-notifications");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudAuditCommentNotification>>(cancellationToken)
               ?? new List<CloudAuditCommentNotification>();
    }
}

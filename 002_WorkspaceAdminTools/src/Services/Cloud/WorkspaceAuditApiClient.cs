/*
 * Wraps the HTTP API at ApplicationEndpoints.AuditApiBaseUri as typed async calls for delegation
 * policies, management-group Google operation executors, core lifecycle executions, core pairing
 * and core automation policies and requests. Every method follows one path: CreateRequest builds
 * the message, an optional JSON body is attached, the request goes through the single shared
 * _httpClient, EnsureSuccessAsync checks the response, and any body is read as JSON. A JSON null
 * body becomes an empty list or default status for reads, but an exception for pairing previews,
 * pairing confirmations and saved automation policies. Claim methods send the caller's executor
 * identity, and the matching complete methods post one outcome per operation or command id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.CoreIntegration;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient(GoogleIdentityService identity) : ICloudOrganizationClient
{
    private readonly GoogleIdentityService _identity = identity;

    /// <summary>
    /// One client per instance, built on GoogleIdentityAuthenticationHandler over the same identity
    /// service, so every request below passes through that handler; the relative paths passed to
    /// CreateRequest resolve against BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient = new(new GoogleIdentityAuthenticationHandler(identity))
    {
        BaseAddress = ApplicationEndpoints.AuditApiBaseUri
    };

    public async Task<IReadOnlyList<CloudDelegationPolicy>> GetDelegationPoliciesAsync(string org, string? mailbox = null, CancellationToken ct = default)
    {
        var suffix = mailbox is null ? "" : $"?mailbox={Uri.EscapeDataString(mailbox)}";
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(org)}/account-governance/delegations{suffix}");
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
        // A literal JSON null body falls back to an empty list; an empty or malformed body makes
        // ReadFromJsonAsync throw instead.
        return await response.Content.ReadFromJsonAsync<List<CloudDelegationPolicy>>(ct) ?? [];
    }

    public async Task SaveDelegationPolicyAsync(string org, CloudDelegationPolicy policy, string action = "Save", CancellationToken ct = default)
    {
        // The check is case-sensitive and runs before any request is built, so "save" or "review"
        // throws ArgumentException without contacting the server.
        if (action is not ("Save" or "Review" or "Removed")) throw new ArgumentException("Unknown delegation lifecycle action.");
        // "Save" targets the collection itself with PUT, while the other two actions become a
        // lowercased sub-path with POST, e.g. "Removed" posts to ".../delegations/removed". The
        // same policy body is sent in all three cases.
        var path = action == "Save" ? "" : $"/{action.ToLowerInvariant()}";
        using var request = CreateRequest(action == "Save" ? HttpMethod.Put : HttpMethod.Post, $"api/organizations/{Uri.EscapeDataString(org)}/account-governance/delegations{path}");
        request.Content = JsonContent.Create(policy);
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    public async Task HeartbeatManagementGroupGoogleExecutorAsync(string organizationId, string executorId, CancellationToken cancellationToken = default)
    {
        // The body is a JSON object with a single executorId property; nothing is returned, and a
        // non-success status surfaces through EnsureSuccessAsync.
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/management-group-google-operations/executor-heartbeat");
        request.Content = JsonContent.Create(new { executorId });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudGoogleExecutorStatus> GetManagementGroupGoogleExecutorStatusAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/management-group-google-operations/executor-status");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null body is replaced by a status built from false and two nulls rather than
        // throwing, so callers always receive an object.
        return await response.Content.ReadFromJsonAsync<CloudGoogleExecutorStatus>(cancellationToken)
            ?? new CloudGoogleExecutorStatus(false, null, null);
    }

    public async Task<IReadOnlyList<CloudManagementGroupGoogleOperation>> GetPendingManagementGroupGoogleOperationsAsync(
        string organizationId,
        int limit = 20,
        CancellationToken cancellationToken = default)
    {
        // The limit is clamped to 1..50 before it enters the query, so 0 or a negative value
        // becomes 1, 200 becomes 50, and the default stays 20.
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{organizationId}/management-group-google-operations/pending?limit={Math.Clamp(limit, 1, 50)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudManagementGroupGoogleOperation>>(cancellationToken)
            ?? [];
    }

    public async Task<IReadOnlyList<CloudManagementGroupGoogleOperation>> ClaimPendingManagementGroupGoogleOperationsAsync(
        string organizationId,
        string executorId,
        int limit = 20,
        CancellationToken cancellationToken = default)
    {
        // Same clamp as the pending query, but this is a POST that also carries executorId in the
        // body, so the server receives the caller's identity along with the claim; the pending
        // query above sends none.
        using var request = CreateRequest(
            HttpMethod.Post,
            $"api/organizations/{organizationId}/management-group-google-operations/claim?limit={Math.Clamp(limit, 1, 50)}");
        request.Content = JsonContent.Create(new { executorId });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudManagementGroupGoogleOperation>>(cancellationToken)
            ?? [];
    }

    public async Task RetryManagementGroupGoogleOperationsAsync(string organizationId, string managementGroupId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Post,
            $"api/organizations/{organizationId}/management-group-google-operations/management-groups/{Uri.EscapeDataString(managementGroupId)}/retry");
        // An empty JSON object "{}" is sent as the body; the target management group travels only
        // in the escaped path segment.
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task CompleteManagementGroupGoogleOperationAsync(
        string organizationId,
        string id,
        bool success,
        string? error,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Post,
            $"api/organizations/{organizationId}/management-group-google-operations/{Uri.EscapeDataString(id)}/complete");
        // Both outcome fields are serialized as given, so a null error is sent as a JSON null
        // rather than omitted.
        request.Content = JsonContent.Create(new { success, error });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CoreLifecycleJob>> ClaimCoreLifecycleExecutionsAsync(string organizationId, CancellationToken ct = default)
    {
        // The claim sends an empty JSON object and, unlike the management-group claim, neither an
        // executor id nor a limit; the result list comes back as-is, or empty on a JSON null body.
        using var request=CreateRequest(HttpMethod.Post,$"api/organizations/{organizationId}/core-lifecycle-executions/claim");
        request.Content=JsonContent.Create(new{});
        using var response=await _httpClient.SendAsync(request,ct);
        await EnsureSuccessAsync(response,ct);
        return await response.Content.ReadFromJsonAsync<List<CoreLifecycleJob>>(ct)??[];
    }

    public async Task CompleteCoreLifecycleExecutionAsync(string organizationId, Guid commandId, Guid executorLeaseId, string resultCode, string providerReference, int status, CancellationToken ct = default)
    {
        // The "D" format writes the command id as 32 hex digits with hyphens. The body echoes the
        // executor lease id from the claim together with the result code, provider reference and
        // numeric status.
        using var request=CreateRequest(HttpMethod.Post,$"api/organizations/{organizationId}/core-lifecycle-executions/{commandId:D}/complete");
        request.Content=JsonContent.Create(new{executorLeaseId,resultCode,providerReference,status});
        using var response=await _httpClient.SendAsync(request,ct);
        await EnsureSuccessAsync(response,ct);
    }

    public async Task<CloudCorePairingPreview> PreviewCorePairingAsync(
        string organizationId,
        string code,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-pairing/preview");
        request.Content = JsonContent.Create(new { code });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the status reads further down, a null preview is treated as an error, since
        // callers have nothing to show for the code.
        return await response.Content.ReadFromJsonAsync<CloudCorePairingPreview>(cancellationToken)
               ?? throw new InvalidOperationException("Core returned an empty pairing preview.");
    }

    public async Task<CloudCoreConnectionStatus> ConfirmCorePairingAsync(
        string organizationId,
        string code,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-pairing/confirm");
        request.Content = JsonContent.Create(new { code });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null confirmation result throws, so a successful call always returns a real connection
        // status.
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
        // A JSON null body yields a default-constructed status instead of an exception.
        return await response.Content.ReadFromJsonAsync<CloudCoreConnectionStatus>(cancellationToken)
               ?? new CloudCoreConnectionStatus();
    }

    public async Task<CloudCoreConnectionStatus> ExtendCoreConnectionAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // The POST carries no content at all, unlike the claim calls that send "{}"; a null reply
        // falls back to a default status.
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-pairing/extend");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudCoreConnectionStatus>(cancellationToken)
               ?? new CloudCoreConnectionStatus();
    }

    public async Task DisconnectCoreAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        // Disconnect is a DELETE on the pairing resource itself, with no body and no result to
        // read.
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/core-pairing");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RecoverCoreAutomationRequestAsync(
        string organizationId,
        Guid requestId,
        string action,
        string remarks,
        string? approvedPayloadJson = null,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-automation/requests/{requestId:D}/recovery");
        // approvedPayloadJson is a string, so any JSON it holds is sent as an escaped string
        // value, not as a nested object; when omitted it is sent as null.
        request.Content = JsonContent.Create(new { action, remarks, approvedPayloadJson });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudCoreAutomationPolicy>> GetCoreAutomationPoliciesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/core-automation/policies");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Deserializing straight to IReadOnlyList works because System.Text.Json fills a concrete
        // List behind the interface; a null body becomes an empty list.
        var policies = await response.Content.ReadFromJsonAsync<IReadOnlyList<CloudCoreAutomationPolicy>>(
            cancellationToken);
        return policies ?? [];
    }

    public async Task<CloudCoreAutomationPolicy> SaveCoreAutomationPolicyAsync(
        string organizationId,
        string operation,
        CloudCoreAutomationMode mode,
        long expectedVersion,
        CancellationToken cancellationToken = default)
    {
        // The operation name is escaped into a single path segment, so a name containing "/"
        // cannot reach a different route.
        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/organizations/{organizationId}/core-automation/policies/{Uri.EscapeDataString(operation)}");
        // The body holds only the new mode and the version the caller last saw; the operation is
        // identified solely by the path.
        request.Content = JsonContent.Create(new
        {
            mode,
            expectedVersion
        });

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The response body is returned as the saved policy, and an empty result throws rather
        // than handing back a default.
        return await response.Content.ReadFromJsonAsync<CloudCoreAutomationPolicy>(cancellationToken)
               ?? throw new InvalidOperationException("WAT returned an empty automation policy.");
    }

    public async Task<IReadOnlyList<CloudCoreAutomationRequest>> GetCoreAutomationRequestsAsync(
        string organizationId,
        bool pendingOnly = true,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{organizationId}/core-automation/requests?pendingOnly={pendingOnly.ToString().ToLowerInvariant()}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var requests = await response.Content.ReadFromJsonAsync<IReadOnlyList<CloudCoreAutomationRequest>>(
            cancellationToken);
        return requests ?? [];
    }

    public async Task DecideCoreAutomationRequestAsync(
        string organizationId,
        Guid requestId,
        string decision,
        string remarks,
        string approvedPayloadJson,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Post,
            $"api/organizations/{organizationId}/core-automation/requests/{requestId:D}/decision");
        // The decision string is not validated here, unlike the delegation actions; whatever the
        // caller passes is sent, and rejection is left to the server's status code via
        // EnsureSuccessAsync.
        request.Content = JsonContent.Create(new
        {
            decision,
            remarks,
            approvedPayloadJson
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}

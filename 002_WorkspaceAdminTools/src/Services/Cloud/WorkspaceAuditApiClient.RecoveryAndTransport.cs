/*
 * Recovery-code and emergency-recovery calls against the audit API, plus the error translation and
 * bearer-token handler they rely on. Every public method builds a request with CreateRequest,
 * sends it through the shared _httpClient and passes the response to EnsureSuccessAsync before
 * reading the body. Typed results that deserialize to null raise InvalidOperationException, while
 * the pending-recovery query maps an empty or "null" body to a null result.
 * GoogleIdentityAuthenticationHandler is a delegating handler that puts an ID token on each
 * request it forwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    public async Task<CloudRecoveryStatus> GetRecoveryStatusAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/recovery/status");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudRecoveryStatus>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty recovery status.");
    }

    public async Task<CloudRecoveryCodes> CreateRecoveryCodesAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/recovery/codes");
        // POSTs an empty JSON object "{}" rather than sending no body.
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudRecoveryCodes>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty recovery-code result.");
    }

    public async Task<int> RevokeRecoveryCodesAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/recovery/codes");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The body is parsed as a raw document, so an empty or non-JSON body throws JsonException
        // here.
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Returns the "revoked" count, or 0 when the property is absent; a non-integer value makes
        // GetInt32 throw.
        return json.RootElement.TryGetProperty("revoked", out var value) ? value.GetInt32() : 0;
    }

    public async Task<CloudRecoveryRedemption> RedeemRecoveryCodeAsync(string recoveryCode, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/recovery/redeem");
        // Serializes to {"recoveryCode": "..."}; the code is not sent in the URL.
        request.Content = JsonContent.Create(new { recoveryCode });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudRecoveryRedemption>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty recovery result.");
    }

    public async Task<CloudPendingEmergencyRecovery?> GetPendingEmergencyRecoveryAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/recovery/pending");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty body or a literal null (any case, whitespace ignored) means no pending
        // recovery. Otherwise the body is deserialized with case-insensitive property names.
        return string.IsNullOrWhiteSpace(body) || string.Equals(body.Trim(), "null", StringComparison.OrdinalIgnoreCase)
            ? null
            : JsonSerializer.Deserialize<CloudPendingEmergencyRecovery>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    public async Task<CloudRecoveryRedemption> CompletePendingEmergencyRecoveryAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/recovery/complete");
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudRecoveryRedemption>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty emergency recovery result.");
    }

    /// <summary>
    /// Picks the error message in this order: the JSON "error" string, then the raw body, then the
    /// status line. For example, a 404 with an empty body gives "Audit API returned 404 Not Found."
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var message = string.IsNullOrWhiteSpace(body)
            ? $"Audit API returned {(int)response.StatusCode} {response.ReasonPhrase}."
            : body;
        // A body that is empty or not JSON throws JsonException here, and the message chosen above
        // is kept.
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("error", out var error))
                message = error.GetString() ?? body;
        }
        catch (JsonException)
        {
        }

        // A 403 always throws CloudAccessDeniedException with a fixed permissions notice,
        // discarding any parsed message.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new CloudAccessDeniedException("Your permissions for this organization have changed.");
        throw new CloudApiException(response.StatusCode, message);
    }

    /// <summary>
    /// Waits for a valid ID token from GoogleIdentityService before each send and sets it as the
    /// Bearer Authorization header, replacing any header already on the request.
    /// </summary>
    private sealed class GoogleIdentityAuthenticationHandler(GoogleIdentityService identity) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is fetched anew for every request; if this fails, the request is never
            // sent.
            var token = await identity.GetValidIdTokenAsync(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}

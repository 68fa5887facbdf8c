/*
 * Runs one narrowly gated Google API check for an organization: an authenticated GET whose
 * response is reported (`GetAsync`), the same GET with its raw body returned (`GetRawAsync`), or a
 * token-only delegation test (`CheckAuthorizationAsync`). Each method applies the same checks in
 * the same order: the organization guard for `PerformAdminActions`, the `GoogleApi` connector
 * type, an allow-list tying feature to scope and host, and only then the Demo Mode short-circuit.
 * Outside the Demo, a service-account JSON file is turned into a delegated credential for the
 * impersonated user and the requested scope, and the resulting access token is sent as a Bearer
 * header. Failures inside the request come back as tuples with status -1 and a message, while
 * cancellation still propagates.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Google.Apis.Auth.OAuth2;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Executes narrowly scoped read-only Google API diagnostics for application supportability.
/// </summary>
public sealed class GoogleApiProbeClient
{
    /// <summary>
    /// One shared client with redirects turned off. A 3xx response is returned as a non-success
    /// status instead of being followed, so the Bearer token goes only to the host that
    /// `IsApprovedProbe` accepted.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// `StatusCode` is -1 whenever no HTTP response was received. On success the body is discarded
    /// and `Message` is fixed text; on a non-success status the response body becomes `Message`.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message)> GetAsync(OrganizationProfile organization, string feature, string impersonatedUser, string scope, string url, CancellationToken cancellationToken = default)
    {
        string? permitted = OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.PerformAdminActions);
        if (permitted is not null) return (false, -1, permitted);
        if (organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi) return (false, -1, "API diagnostics are only permitted for organizations configured to use Google API.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || !IsApprovedProbe(feature, scope, endpoint.Host)) return (false, -1, "The diagnostic endpoint or scope is not approved for this feature.");
        // Demo Mode is tested after validation, so a probe that is not approved fails in the Demo
        // too.
        if (DemoModeRuntime.IsActive) return (true, 200, "Demo Mode — Google API diagnostic succeeded without contacting Google.");

        // The feature name selects which service-account file is used, either the primary JSON or
        // a per-feature override.
        string serviceAccount = SafeServiceAccountPathResolver.RequireSafe(organization.GoogleApi.ResolveServiceAccountPath(feature));
        if (string.IsNullOrWhiteSpace(serviceAccount) || !File.Exists(serviceAccount))
            return (false, -1, $"No valid {feature} service-account JSON is configured. Select a primary JSON or {feature} override.");
        if (string.IsNullOrWhiteSpace(impersonatedUser)) return (false, -1, "Configure the API administrator email in this organization.");
        try
        {
            // The chain reads the key file, limits it to the single requested scope, impersonates
            // the given user and then asks Google for an access token. A scope or user that has
            // not been delegated typically fails here, and the catch below reports it.
            string token = await CredentialFactory.FromFile<ServiceAccountCredential>(serviceAccount).ToGoogleCredential().CreateScoped(scope).CreateWithUser(impersonatedUser).UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Client.SendAsync(request, cancellationToken);
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            // A non-success status keeps Google's error body as the message, so the caller can
            // show the reason.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "API request succeeded." : text);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return (false, -1, exception.Message); }
    }

    /// <summary>
    /// Runs the same checks as `GetAsync` but always resolves the "directory" service-account file,
    /// whatever the feature. It also returns the response body as `JsonText` on both success and
    /// failure, "{}" in Demo Mode and "" on any earlier rejection.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message, string JsonText)> GetRawAsync(OrganizationProfile organization, string feature, string impersonatedUser, string scope, string url, CancellationToken cancellationToken = default)
    {
        string? permitted = OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.PerformAdminActions);
        if (permitted is not null) return (false, -1, permitted, "");
        if (organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi) return (false, -1, "API diagnostics are only permitted for organizations configured to use Google API.", "");
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || !IsApprovedProbe(feature, scope, endpoint.Host)) return (false, -1, "The diagnostic endpoint or scope is not approved for this feature.", "");
        if (DemoModeRuntime.IsActive) return (true, 200, "Demo Mode — Google API diagnostic succeeded without contacting Google.", "{}");

        string serviceAccount = SafeServiceAccountPathResolver.RequireSafe(organization.GoogleApi.ResolveServiceAccountPath("directory"));
        if (string.IsNullOrWhiteSpace(serviceAccount) || !File.Exists(serviceAccount)) return (false, -1, "No valid Directory service-account JSON is configured.", "");
        if (string.IsNullOrWhiteSpace(impersonatedUser)) return (false, -1, "Configure the API administrator email in this organization.", "");
        try
        {
            string token = await CredentialFactory.FromFile<ServiceAccountCredential>(serviceAccount).ToGoogleCredential().CreateScoped(scope).CreateWithUser(impersonatedUser).UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Client.SendAsync(request, cancellationToken);
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            // The body appears twice on failure, as `Message` and as `JsonText`, while on success
            // it appears only as `JsonText`.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? "API request succeeded." : text, text);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return (false, -1, exception.Message, ""); }
    }

    /// <summary>
    /// No HTTP request is made. Success means Google issued a non-blank access token for the
    /// delegated scope, which confirms domain-wide delegation for that scope only.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message)> CheckAuthorizationAsync(OrganizationProfile organization, string feature, string impersonatedUser, string scope, CancellationToken cancellationToken = default)
    {
        string? permitted = OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.PerformAdminActions);
        if (permitted is not null) return (false, -1, permitted);
        if (organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi) return (false, -1, "API diagnostics are only permitted for organizations configured to use Google API.");
        // This uses its own allow-list because there is no URL to check, so only the Gmail
        // features with the settings.sharing scope can reach the credential step.
        if (!IsApprovedAuthorization(feature, scope)) return (false, -1, "The diagnostic scope is not approved for this feature.");
        if (DemoModeRuntime.IsActive) return (true, 200, "Demo Mode — domain-wide delegation check succeeded without contacting Google.");
        string serviceAccount = SafeServiceAccountPathResolver.RequireSafe(organization.GoogleApi.ResolveServiceAccountPath(feature));
        if (string.IsNullOrWhiteSpace(serviceAccount) || !File.Exists(serviceAccount)) return (false, -1, $"No valid {feature} service-account JSON is configured. Select a primary JSON or {feature} override.");
        if (string.IsNullOrWhiteSpace(impersonatedUser)) return (false, -1, "Configure the API administrator email in this organization.");
        try
        {
            string token = await CredentialFactory.FromFile<ServiceAccountCredential>(serviceAccount).ToGoogleCredential().CreateScoped(scope).CreateWithUser(impersonatedUser).UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
            // The 200 here is reported by this method itself and is not an HTTP status from
            // Google.
            return string.IsNullOrWhiteSpace(token)
                ? (false, -1, "Google did not return an access token for the requested delegated scope.")
                : (true, 200, "Domain-wide delegation authorization succeeded for the required scope.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return (false, -1, exception.Message); }
    }

    /// <summary>
    /// The feature name is compared without regard to case, while the scope must match exactly,
    /// including case.
    /// </summary>
    private static bool IsApprovedAuthorization(string feature, string scope) =>
        (feature.Equals("gmail", StringComparison.OrdinalIgnoreCase) || feature.Equals("gmail-delegation", StringComparison.OrdinalIgnoreCase))
        && scope == "https://www.googleapis.com/auth/gmail.settings.sharing";

    private static bool IsApprovedProbe(string feature, string scope, string host) =>
        feature.ToLowerInvariant() switch
        {
            "gmail" or "gmail-delegation" => host.Equals("gmail.googleapis.com", StringComparison.OrdinalIgnoreCase) && scope == "https://www.googleapis.com/auth/gmail.settings.sharing",
            "gmail-settings" => host.Equals("gmail.googleapis.com", StringComparison.OrdinalIgnoreCase) && scope == "https://www.googleapis.com/auth/gmail.settings.basic",
            "calendar" => host.Equals("www.googleapis.com", StringComparison.OrdinalIgnoreCase) && scope == "https://www.googleapis.com/auth/calendar",
            "drive" => host.Equals("www.googleapis.com", StringComparison.OrdinalIgnoreCase) && scope == "https://www.googleapis.com/auth/drive",
            "reports" => host.Equals("admin.googleapis.com", StringComparison.OrdinalIgnoreCase) && scope == "https://www.googleapis.com/auth/admin.reports.usage.readonly",
            "directory-domain" => host.Equals("admin.googleapis.com", StringComparison.OrdinalIgnoreCase) && scope == "https://www.googleapis.com/auth/admin.directory.domain.readonly",
            _ => false
        };
}

/*
 * Decides whether a Google API request may be sent for an organization, returning null when it is
 * allowed or the first failure message otherwise. The checks run in a fixed order: the standalone
 * demo gate, a present organization, authorization for the required permission, a GoogleApi
 * connector type, and then the shape of the path. The dot-segment test cuts off the query and
 * fragment and percent-decodes each segment first, so %2e%2e is refused just like "..".
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.Services.Connectors;

internal static class ConnectorRequestGuard
{
    public static string? ValidateGoogleApi(
        OrganizationProfile? organization,
        OrganizationPermission permission,
        string path)
    {
        if (DemoIsolationGate.IsActive)
            return "External Google API requests are disabled in the standalone Demo. This operation must use simulated Demo state.";
        if (organization == null) return "An organization is required.";
        string? authorizationFailure = OrganizationExecutionAuthorizationGuard.Validate(organization, permission);
        if (authorizationFailure != null) return authorizationFailure;
        if (organization.ConnectorType != ConnectorType.GoogleApi) return "Google API requests are only permitted for organizations configured to use Google API.";
        if (string.IsNullOrWhiteSpace(path)) return "An API request path is required.";
        if (path.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) return "API request paths cannot contain line breaks or null characters.";
        if (Uri.TryCreate(path, UriKind.Absolute, out _)) return "Only relative paths are permitted for this Google API client.";
        // Absolute URIs are refused above and rooted paths here, so every accepted path is
        // resolved against the configured endpoint.
        if (path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal)) return "Google API request paths must be relative to the configured service endpoint.";
        // Dot segments are refused so the resource reached matches the one the path was classified as.
        if (path.Split('?', '#')[0].Split('/', '\\').Select(Uri.UnescapeDataString).Any(segment => segment is "." or "..")) return "Google API request paths cannot contain dot segments.";
        return null;
    }

    public static string? ValidateGoogleApi(
        OrganizationProfile? organization,
        System.Net.Http.HttpMethod method,
        string path) =>
        ValidateGoogleApi(organization, ConnectorOperationPermissionClassifier.GoogleApi(method, path), path);

    /// <summary>
    /// Without a method, the request is classified as a POST, so it always requires
    /// PerformAdminActions.
    /// </summary>
    public static string? ValidateGoogleApi(OrganizationProfile? organization, string path) =>
        ValidateGoogleApi(organization, System.Net.Http.HttpMethod.Post, path);

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and an empty allowed list gives false.
    /// </summary>
    public static bool IsOneOf(string value, params string[] allowed) =>
        Array.Exists(allowed, item => string.Equals(item, value, StringComparison.Ordinal));
}

/*
 * Checks a Google API request before it is sent and returns an error message, or null when the
 * request may go ahead. The main ValidateGoogleApi overload checks in order: Demo isolation, a
 * present organization, the authorization policy for the given permission, the connector type,
 * then the shape of the relative path. The other overloads get the permission from
 * ConnectorOperationPermissionClassifier and pass it to the main overload.
 */
using System;
using System.Net.Http;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Defensive request guard for methods that accept caller-supplied paths or commands.
/// </summary>
internal static class ConnectorRequestGuard
{
    /// <summary>
    /// Outside the standalone Demo, a request the Gmail archive authorization allows skips all further checks and
    /// returns null; otherwise the path is classified and fully validated.
    /// </summary>
    internal static string? ValidateGmailApi(
        Models.Organizations.OrganizationProfile organization,
        string user,
        HttpMethod method,
        string path,
        string scope,
        object? body)
        => !DemoIsolationGate.IsActive && GmailArchiveExecutionAuthorization.Allows(
                organization, user, method, path, scope, body)
            ? null
            : ValidateGoogleApi(
                organization,
                ConnectorOperationPermissionClassifier.Gmail(method, path),
                path);

    public static string? ValidateGoogleApi(
        Models.Organizations.OrganizationProfile organization,
        OrganizationPermission permission,
        string path)
    {
        // Refused before anything else, so no organization or policy lookup runs in the standalone
        // Demo.
        if (DemoIsolationGate.IsActive)
            return "External Google API requests are disabled in the standalone Demo. This operation must use simulated Demo state.";
        if (organization == null) return "An organization is required.";
        // Policy comes before the connector type check, so an organization without the permission
        // sees the policy failure even when it is not a GoogleApi organization.
        string? policyFailure = OrganizationExecutionAuthorizationGuard.Validate(organization, permission);
        if (policyFailure != null)
            return policyFailure;

        if (organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi)
        {
            return "Google API requests are only permitted for organizations configured to use Google API.";
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            return "An API request path is required.";
        }

        // Carriage return, line feed and NUL are refused anywhere in the path, including the
        // query.
        if (path.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            return "API request paths cannot contain line breaks or null characters.";
        }

        if (Uri.TryCreate(path, UriKind.Absolute, out _))
        {
            return "Only relative paths are permitted for this Google API client.";
        }

        if (path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal))
        {
            return "Google API request paths must be relative to the configured service endpoint.";
        }

        // Dot segments are refused so the resource reached matches the one the path was classified as.
        foreach (string segment in path.Split('?', '#')[0].Split('/', '\\'))
        {
            string decodedSegment = Uri.UnescapeDataString(segment);
            if (decodedSegment == "." || decodedSegment == "..")
            {
                return "Google API request paths cannot contain dot segments.";
            }
        }
        return null;
    }

    public static string? ValidateGoogleApi(
        Models.Organizations.OrganizationProfile organization,
        HttpMethod method,
        string path)
    {
        // The classifier ignores the path here: GET or HEAD needs UsersView and every other method
        // needs PerformAdminActions.
        return ValidateGoogleApi(
            organization,
            ConnectorOperationPermissionClassifier.GoogleApi(method, path),
            path);
    }

    public static string? ValidateGoogleApi(
        Models.Organizations.OrganizationProfile organization,
        string path)
    {
        // The request is treated as POST, so this overload always requires PerformAdminActions.
        return ValidateGoogleApi(organization, HttpMethod.Post, path);
    }

    public static bool IsOneOf(string value, params string[] allowed)
    {
        // The comparison is ordinal and case-sensitive; with no allowed values the result is
        // false.
        return Array.Exists(
            allowed,
            item => string.Equals(item, value, StringComparison.Ordinal));
    }
}

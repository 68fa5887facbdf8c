using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Admin SDK Directory API requests for an organization, sent as its Google administrator through
/// the Directory service account. Paths are relative to admin/directory/v1/.
/// </summary>
public sealed class GoogleDirectoryApiClient
{
    private static readonly Uri BaseAddress = new("https://admin.googleapis.com/admin/directory/v1/");

    public static void ClearCredentialCache() => GoogleServiceAccountRest.ClearCredentialCache();

    /// <summary>
    /// The permission is classified from the method and path unless the caller names it. Requests
    /// a Gmail archive job or access-test cleanup has approved pass on that approval instead.
    /// </summary>
    public async Task<(JsonDocument? Response, AdministrativeOperationResult Result)> SendAsync(
        OrganizationProfile org,
        HttpMethod method,
        string path,
        string scope,
        object? body = null,
        OrganizationPermission? requiredPermission = null,
        CancellationToken cancellationToken = default)
    {
        var approved = org is not null && (
            GmailArchiveAccessTestAuthorization.Allows(org, method, path, scope, body) ||
            GmailArchiveExecutionAuthorization.AllowsGroupRead(org, method, path) ||
            GmailArchiveExecutionAuthorization.AllowsDirectoryConversion(org, method, path, scope, body));
        var blocked = approved && !Demo.DemoIsolationGate.IsActive
            ? null
            : ConnectorRequestGuard.ValidateGoogleApi(org!, requiredPermission ?? ConnectorOperationPermissionClassifier.Directory(method, path), path);
        if (blocked is not null)
            return (null, GoogleServiceAccountRest.Fail(GoogleServiceAccountRest.Preview(method, BaseAddress, path, body), blocked));

        return await GoogleServiceAccountRest.SendAsync(org!, "directory", org!.GoogleApi.AdministratorEmail, scope, BaseAddress,
            method, path, body, "Google Directory API", GmailArchiveAccessTestAuthorization.DeleteVersion(org, path), cancellationToken);
    }
}

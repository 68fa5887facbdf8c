using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Drive API requests made as one user of the organization through its Drive service account.
/// Paths are relative to drive/v3/ (for example "files/{id}/permissions").
/// </summary>
public sealed class GoogleDriveApiClient
{
    public const string Scope = "https://www.googleapis.com/auth/drive";
    private static readonly Uri BaseAddress = new("https://www.googleapis.com/drive/v3/");

    public async Task<(JsonDocument? Doc, AdministrativeOperationResult Result)> SendAsync(
        OrganizationProfile org,
        string user,
        HttpMethod method,
        string path,
        object? body = null,
        CancellationToken cancellationToken = default,
        OrganizationPermission? requiredPermission = null)
    {
        var blocked = ConnectorRequestGuard.ValidateGoogleApi(org, requiredPermission ?? ConnectorOperationPermissionClassifier.Drive(method, path), path);
        if (blocked is not null)
            return (null, GoogleServiceAccountRest.Fail(GoogleServiceAccountRest.Preview(method, BaseAddress, path, body), blocked));

        return await GoogleServiceAccountRest.SendAsync(org, "drive", user, Scope, BaseAddress,
            method, path, body, "Google Drive API", null, cancellationToken);
    }
}

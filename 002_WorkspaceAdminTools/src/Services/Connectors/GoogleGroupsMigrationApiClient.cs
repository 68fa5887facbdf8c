using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Groups Migration API: imports RFC 822 messages into a Google Group's archive through resumable
/// upload sessions, as the organization's administrator through its Directory service account.
/// </summary>
public sealed class GoogleGroupsMigrationApiClient
{
    public const string Scope = "https://www.googleapis.com/auth/apps.groups.migration";
    private const string Host = "www.googleapis.com";

    private static string ArchivePath(string groupEmail) =>
        "/upload/groups/v1/groups/" + Uri.EscapeDataString(groupEmail.Trim()) + "/archive";

    /// <summary>
    /// Accepts only an HTTPS URI on Google's API host whose path is exactly the archive endpoint of
    /// this group, optionally carrying the resumable-upload query; anything else is refused.
    /// </summary>
    public static void ValidateSession(string groupEmail, string sessionUri)
    {
        if (string.IsNullOrWhiteSpace(groupEmail) ||
            !Uri.TryCreate(sessionUri, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            uri.AbsolutePath != ArchivePath(groupEmail))
        {
            throw new UnauthorizedAccessException("The Groups Migration upload session does not belong to the approved group.");
        }

        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = pair.Split('=', 2)[0];
            if (name is not ("uploadType" or "upload_id"))
                throw new UnauthorizedAccessException("The Groups Migration upload session does not belong to the approved group.");
        }
    }

    /// <summary>
    /// Opens (and leaves unused) a resumable session for the group, which proves the API is enabled
    /// and delegated for this group; throws with Google's answer when it refuses.
    /// </summary>
    public async Task CheckAccessAsync(OrganizationProfile org, string groupEmail, CancellationToken ct)
    {
        var (upload, result) = await StartUploadAsync(org, groupEmail, [0], ct);
        if (upload is null || !result.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.StandardError)
                ? "The Groups Migration API refused access to " + groupEmail + "."
                : result.StandardError);
    }

    public async Task<(GmailArchiveUpload? Upload, AdministrativeOperationResult Result)> StartUploadAsync(
        OrganizationProfile org, string groupEmail, byte[] message, CancellationToken ct)
    {
        var endpoint = new Uri("https://" + Host + ArchivePath(groupEmail) + "?uploadType=resumable");
        var preview = $"POST {endpoint}\nX-Upload-Content-Length: {message.Length}";
        var blocked = Validate(org, endpoint);
        if (blocked is not null) return (null, GoogleServiceAccountRest.Fail(preview, blocked));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(org, ct));
            request.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "message/rfc822");
            request.Headers.TryAddWithoutValidation("X-Upload-Content-Length", message.Length.ToString());
            request.Content = new ByteArrayContent([]);
            using var response = await GoogleServiceAccountRest.Client.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode || response.Headers.Location is null)
            {
                return (null, new AdministrativeOperationResult(false, status, "",
                    $"The Groups Migration API did not open an upload session.\n\nHTTP: {status} {response.ReasonPhrase}\n\n{GoogleServiceAccountRest.Shorten(text)}",
                    preview, "Google API", status == 429 || status >= 500 ? GoogleServiceAccountRest.RetryAfter(response) : (TimeSpan?)null));
            }

            var session = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(endpoint, response.Headers.Location);
            ValidateSession(groupEmail, session.AbsoluteUri);
            var upload = new GmailArchiveUpload(session.AbsoluteUri, Convert.ToHexString(SHA256.HashData(message)), message.Length);
            return (upload, new AdministrativeOperationResult(true, status, "", "", preview, "Google API"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception) { return (null, GoogleServiceAccountRest.Fail(preview, exception.Message)); }
    }

    /// <summary>
    /// Sends the message into the session. Succeeds only when Google answers responseCode SUCCESS;
    /// ExitCode is the HTTP status (-1 without a reply) and RetryAfter is set on 429 and 5xx.
    /// </summary>
    public async Task<AdministrativeOperationResult> UploadAsync(
        OrganizationProfile org, string groupEmail, GmailArchiveUpload upload, byte[] message, CancellationToken ct)
    {
        var preview = $"PUT {upload.SessionUri}\nContent-Length: {message.Length}";
        try
        {
            ValidateSession(groupEmail, upload.SessionUri);
        }
        catch (UnauthorizedAccessException exception)
        {
            return GoogleServiceAccountRest.Fail(preview, exception.Message);
        }

        if (message.Length != upload.Length || !string.Equals(Convert.ToHexString(SHA256.HashData(message)), upload.Sha256, StringComparison.OrdinalIgnoreCase))
            return GoogleServiceAccountRest.Fail(preview, "The message differs from the one the upload session was opened for.");
        var blocked = Validate(org, new Uri(upload.SessionUri));
        if (blocked is not null) return GoogleServiceAccountRest.Fail(preview, blocked);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, upload.SessionUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(org, ct));
            request.Content = new ByteArrayContent(message);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("message/rfc822");
            using var response = await GoogleServiceAccountRest.Client.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            var status = (int)response.StatusCode;
            var retryAfter = status == 429 || status >= 500 ? GoogleServiceAccountRest.RetryAfter(response) : (TimeSpan?)null;
            string? code = null;
            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    using var document = JsonDocument.Parse(text);
                    code = document.RootElement.TryGetProperty("responseCode", out var value) ? value.GetString() : null;
                }
                catch (JsonException) { }
            }

            return code == "SUCCESS"
                ? new AdministrativeOperationResult(true, status, text, "", preview, "Google API")
                : new AdministrativeOperationResult(false, status, "",
                    $"The Groups Migration API did not accept the message.\n\nHTTP: {status} {response.ReasonPhrase}\n\n{GoogleServiceAccountRest.Shorten(text)}",
                    preview, "Google API", retryAfter);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception) { return GoogleServiceAccountRest.Fail(preview, exception.Message); }
    }

    /// <summary>
    /// A running Gmail archive job approves its own group target; any other request needs the
    /// right to change groups. The standalone Demo refuses both.
    /// </summary>
    private static string? Validate(OrganizationProfile org, Uri uri) =>
        !Demo.DemoIsolationGate.IsActive && org is not null && GmailArchiveExecutionAuthorization.AllowsGroupMigration(org, uri)
            ? null
            : ConnectorRequestGuard.ValidateGoogleApi(org!, OrganizationPermission.GroupsChange, uri.AbsolutePath.TrimStart('/'));

    private static Task<string> TokenAsync(OrganizationProfile org, CancellationToken ct) =>
        GoogleServiceAccountRest.GetAccessTokenAsync(
            Security.SafeServiceAccountPathResolver.RequireSafe(org.GoogleApi.ResolveServiceAccountPath("directory")),
            Scope,
            string.IsNullOrWhiteSpace(org.GoogleApi.AdministratorEmail)
                ? throw new InvalidOperationException("An administrator email is required for Groups Migration API impersonation.")
                : org.GoogleApi.AdministratorEmail,
            ct);
}

/*
 * Sends one request to the Google Groups Settings API on behalf of an organization and returns
 * both the parsed JSON body and an AdministrativeOperationResult describing the outcome. A request
 * first passes the connector guard and has alt=json appended to its path. In demo mode it returns
 * canned settings instead of calling Google. Otherwise it gets a token from the organization's
 * "directory" service account, impersonating the administrator email, and sends the request on one
 * shared HttpClient. Every failure after path resolution comes back as a result with success
 * false, not as an exception.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Demo;
namespace WorkspaceAdminTools.Services.Connectors;
public sealed class GoogleGroupsSettingsApiClient
{
    /// <summary>
    /// This is the only scope the token is requested for, and the failure message repeats the same
    /// URL as text.
    /// </summary>
    public const string Scope = "https://www.googleapis.com/auth/apps.groups.settings";
    /// <summary>
    /// One client is shared by all instances and calls. With redirects off, a 3xx response is not
    /// followed and counts as a non-success status, so it is reported as a failure.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        // The trailing slash makes a relative path such as "groups/x" resolve under groups/v1/
        // instead of replacing the v1 segment.
        BaseAddress = new Uri("https://www.googleapis.com/groups/v1/")
    };

    /// <summary>
    /// Document is null on every failure and on an empty successful body. When it is returned, the
    /// caller owns the JsonDocument and is responsible for disposing it.
    /// </summary>
    public async Task<(JsonDocument? Document, AdministrativeOperationResult Result)> SendAsync(
        OrganizationProfile org,
        HttpMethod method,
        string path,
        object? body = null)
    {
        // A non-null preflight value means the request is blocked, and that value becomes the
        // error text. Status -1 marks results where no HTTP response was received.
        var preflight = ConnectorRequestGuard.ValidateGoogleApi(
            org,
            ConnectorOperationPermissionClassifier.GroupSettings(method, path),
            path);
        if (preflight is not null)
            return (null, new AdministrativeOperationResult(false, -1, "", preflight,
                "Google Groups Settings API request blocked", "Google API"));

        // This call sits outside the try block, so any exception it raises reaches the caller
        // instead of becoming a failure result. It also runs before the demo check, so demo mode
        // still resolves the path.
        var serviceAccountPath = SafeServiceAccountPathResolver.RequireSafe(
            org.GoogleApi.ResolveServiceAccountPath("directory"));
        // The preview is built from the final path, so it shows the added alt parameter. The body
        // is serialized here for display and again later for sending.
        var requestPath = AddJsonFormatParameter(path);
        var preview = $"{method} {Client.BaseAddress}{requestPath}" + (body is null
            ? ""
            : "\nBody: " + JsonSerializer.Serialize(body));

        // Demo mode returns before the service-account and administrator-email checks, so it
        // succeeds even when neither is configured.
        if (DemoModeRuntime.IsActive)
        {
            var document = DemoDocument();
            return (document, new AdministrativeOperationResult(true, 200,
                document.RootElement.GetRawText(), "",
                preview + "\nDemo Mode — no Groups Settings API request was sent.",
                "Demo simulation"));
        }
        if (string.IsNullOrWhiteSpace(serviceAccountPath) || !File.Exists(serviceAccountPath))
        {
            return (null, new AdministrativeOperationResult(false, -1, "",
                "No Directory service-account JSON was found.", preview, "Google API"));
        }
        if (string.IsNullOrWhiteSpace(org.GoogleApi.AdministratorEmail))
        {
            return (null, new AdministrativeOperationResult(false, -1, "",
                "An administrator email is required for Groups Settings API impersonation.",
                preview, "Google API"));
        }

        try
        {
            // Domain-wide delegation: the service-account credential is scoped to Groups Settings
            // and then made to act as the administrator, and only the raw access token is kept for
            // the manual request.
            var token = await CredentialFactory.FromFile<ServiceAccountCredential>(serviceAccountPath)
                .ToGoogleCredential()
                .CreateScoped(Scope)
                .CreateWithUser(org.GoogleApi.AdministratorEmail)
                .UnderlyingCredential.GetAccessTokenForRequestAsync();
            using var request = new HttpRequestMessage(method, requestPath);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Existing Accept values are cleared so that application/json is the only one sent.
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body is not null)
            {
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    Encoding.UTF8,
                    "application/json");
            }
            using var response = await Client.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
            if (!response.IsSuccessStatusCode)
            {
                return (null, new AdministrativeOperationResult(false,
                    (int)response.StatusCode, "", BuildFailureMessage(response, content, contentType),
                    preview, "Google API"));
            }
            // A successful empty body, such as a 204, counts as success but has no document to
            // return.
            if (string.IsNullOrWhiteSpace(content))
            {
                return (null, new AdministrativeOperationResult(true, (int)response.StatusCode,
                    "", "", preview, "Google API"));
            }
            try
            {
                return (JsonDocument.Parse(content), new AdministrativeOperationResult(true,
                    (int)response.StatusCode, content, "", preview, "Google API"));
            }
            catch (JsonException parseException)
            {
                // A 2xx response whose body fails to parse is turned into a failure that keeps the
                // real status code and shows a truncated copy of the body.
                var safeBody = SafeBodyPreview(content);
                var message = "Groups Settings API returned a successful response that was not JSON." +
                              "\n\nContent-Type: " + contentType +
                              "\nResponse: " + safeBody +
                              "\n\nJSON parser: " + parseException.Message;
                return (null, new AdministrativeOperationResult(false,
                    (int)response.StatusCode, "", message, preview, "Google API"));
            }
        }
        catch (Exception ex)
        {
            // This catches token, file, network and other exceptions from inside the try block and
            // reports them with status -1.
            return (null, new AdministrativeOperationResult(false, -1, "", ex.Message,
                preview, "Google API"));
        }
    }

    private static string AddJsonFormatParameter(string path)
    {
        if (path.Contains("alt=", StringComparison.OrdinalIgnoreCase)) return path;
        return path.Contains('?') ? path + "&alt=json" : path + "?alt=json";
    }

    /// <summary>
    /// A fixed settings object is parsed again on every call, so each demo caller gets its own
    /// document to dispose.
    /// </summary>
    private static JsonDocument DemoDocument() => JsonDocument.Parse("""
        {
          "allowExternalMembers": "false",
          "archiveOnly": "false",
          "customReplyTo": "",
          "includeCustomFooter": "false",
          "includeInGlobalAddressList": "true",
          "isArchived": "false",
          "membersCanPostAsTheGroup": "false",
          "messageModerationLevel": "MODERATE_NONE",
          "replyTo": "REPLY_TO_IGNORE",
          "sendMessageDenyNotification": "false",
          "spamModerationLevel": "MODERATE",
          "whoCanContactOwner": "ALL_MEMBERS_CAN_CONTACT",
          "whoCanDiscoverGroup": "ALL_IN_DOMAIN_CAN_DISCOVER",
          "whoCanJoin": "INVITED_CAN_JOIN",
          "whoCanLeaveGroup": "ALL_MEMBERS_CAN_LEAVE",
          "whoCanModerateContent": "OWNERS_AND_MANAGERS",
          "whoCanPostMessage": "ALL_MEMBERS_CAN_POST",
          "whoCanViewGroup": "ALL_MEMBERS_CAN_VIEW",
          "whoCanViewMembership": "ALL_MEMBERS_CAN_VIEW"
        }
        """);

    private static string BuildFailureMessage(HttpResponseMessage response, string content,
        string contentType) =>
        "Groups Settings API failed." +
        "\n\nHTTP: " + (int)response.StatusCode + " " + response.ReasonPhrase +
        "\nContent-Type: " + contentType +
        "\n\n" + SafeBodyPreview(content) +
        "\n\nVerify that the Groups Settings API is enabled and that domain-wide delegation authorizes:" +
        "\nhttps://www.googleapis.com/auth/apps.groups.settings";

    /// <summary>
    /// This keeps error messages bounded. A whitespace-only body shows as "(empty response)". A
    /// 5000-character body is trimmed, cut to its first 1200 characters, and marked as truncated.
    /// </summary>
    private static string SafeBodyPreview(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return "(empty response)";
        var trimmed = content.Trim();
        return trimmed.Length <= 1200 ? trimmed : trimmed[..1200] + "\n...[response truncated]";
    }
}

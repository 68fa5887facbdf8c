/*
 * Sends one Calendar v3 REST call on behalf of a user and returns the parsed JSON together with an
 * `AdministrativeOperationResult`. The request is first validated by `ConnectorRequestGuard`,
 * using a permission that the classifier derives from the method and path. A preview of method,
 * URL and body is built next and carried in every result after that point. Demo Mode returns a
 * canned document without checking credentials. Otherwise a delegated token for `CalendarScope` is
 * obtained and the request is sent, and exceptions raised while doing so become failure results
 * with setup guidance added.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Connectors;

public sealed class GoogleCalendarApiClient
{
    public const string CalendarScope = "https://www.googleapis.com/auth/calendar";
    /// <summary>
    /// `BaseAddress` ends in a slash, so a relative path such as "calendars/primary/events"
    /// resolves to `.../calendar/v3/calendars/primary/events`. A path starting with "/" would
    /// instead replace "calendar/v3" in the resolved URL.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("https://www.googleapis.com/calendar/v3/") };
    /// <summary>
    /// The document is null when the request is blocked, fails or returns an empty body. A returned
    /// `JsonDocument` is `IDisposable` and is not disposed here.
    /// </summary>
    public async Task<(JsonDocument? document, AdministrativeOperationResult result)> SendAsync(OrganizationProfile organization, string subject, HttpMethod method, string path, object? body = null)
    {
        string? validation = ConnectorRequestGuard.ValidateGoogleApi(organization, ConnectorOperationPermissionClassifier.Calendar(method, path), path);
        if (validation is not null) return (null, Fail("Google Calendar API request blocked", validation));

        string credential = SafeServiceAccountPathResolver.RequireSafe(organization.GoogleApi.ResolveServiceAccountPath("calendar"));
        string preview = $"{method} {Client.BaseAddress}{path}" + (body is null ? "" : "\nBody: " + JsonSerializer.Serialize(body));
        // Demo Mode is checked before the credential file and subject, so it works with neither
        // configured.
        if (DemoModeRuntime.IsActive)
            return (DemoDocument(path), Success(preview));
        if (string.IsNullOrWhiteSpace(credential) || !File.Exists(credential)) return (null, Fail(preview, "No Calendar service-account JSON was found."));
        if (string.IsNullOrWhiteSpace(subject)) return (null, Fail(preview, "A user email is required for Calendar API impersonation."));
        try
        {
            // No cancellation token is passed here or to the send and read calls, so this call
            // cannot be cancelled by the caller.
            string token = await CredentialFactory.FromFile<ServiceAccountCredential>(credential).ToGoogleCredential().CreateScoped(CalendarScope).CreateWithUser(subject).UnderlyingCredential.GetAccessTokenForRequestAsync();
            using HttpRequestMessage request = new(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // On success the raw body goes into the output field; on failure it is wrapped by
            // `Error` together with the scope guidance.
            var result = new AdministrativeOperationResult(response.IsSuccessStatusCode, (int)response.StatusCode, response.IsSuccessStatusCode ? text : "", response.IsSuccessStatusCode ? "" : Error(text), preview, "Google API");
            // A successful response with an empty body, such as a 204 from a delete, yields a null
            // document alongside a success result.
            return (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(text) ? JsonDocument.Parse(text) : null, result);
        }
        catch (Exception exception) { return (null, Fail(preview, Error(exception.Message))); }
    }
    private static AdministrativeOperationResult Fail(string preview, string error) => new(false, -1, "", error, preview, "Google API");
    /// <summary>
    /// Used only in Demo Mode. It reports 200 with "{}" and marks the source as a simulation.
    /// </summary>
    private static AdministrativeOperationResult Success(string preview) => new(true, 200, "{}", "", preview + "\nDemo Mode — no Google Calendar API request was sent.", "Demo simulation");
    private static JsonDocument DemoDocument(string path)
    {
        string lower = path.ToLowerInvariant();
        // Paths that look like lists (ACL, events, calendarList) get an empty "items" array, so
        // callers that iterate items find nothing instead of a missing property.
        return lower.Contains("/acl", StringComparison.Ordinal) || lower.Contains("/events", StringComparison.Ordinal) || lower.Contains("calendarlist", StringComparison.Ordinal)
            ? JsonDocument.Parse("{\"items\":[]}")
            : JsonDocument.Parse("{}");
    }
    /// <summary>
    /// Every failure message names the one scope that must be authorized for domain-wide
    /// delegation, plus where to enable the Calendar API.
    /// </summary>
    private static string Error(string details) => $"Google Calendar API request failed.\n\n{details}\n\nEnable Calendar API and authorize domain-wide delegation scope:\n{CalendarScope}\n\nhttps://developers.google.com/workspace/calendar/api/guides/overview\nhttps://support.google.com/a/answer/162106";
}

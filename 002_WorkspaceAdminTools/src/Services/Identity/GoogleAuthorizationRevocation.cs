/*
 * Revokes a saved Google OAuth token by posting it as a form field to Google's revocation
 * endpoint. A success status, or a 400 reply reporting an already invalid token, counts as done;
 * anything else throws so the caller keeps its saved credentials and can retry.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Identity;

public static class GoogleAuthorizationRevocation
{
    public static async Task RevokeAsync(HttpClient client, string token, CancellationToken ct = default)
    {
        // Null, empty or whitespace tokens throw before any request is made.
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("No saved Google refresh or access token is available to revoke. Review WAT access in your Google Account.");

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/revoke")
        {
            Content = new FormUrlEncodedContent([new("token", token)])
        };
        using var response = await client.SendAsync(request, ct);
        if (response.IsSuccessStatusCode)
            return;
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            // The body is read only for 400 replies. A body that is not JSON, or that reports a
            // different error, falls through to the throw below.
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            try
            {
                using var doc = JsonDocument.Parse(errorBody);
                if (doc.RootElement.TryGetProperty("error", out var error) &&
                    error.GetString() == "invalid_token")
                    return; // token already invalidated — treat as success
            }
            catch (JsonException) { }
        }

        // The message carries the numeric status, for example "HTTP 503" for a service outage.
        throw new InvalidOperationException(
            $"Google authorization revocation was not confirmed (HTTP {(int)response.StatusCode}). Saved credentials were retained so you can retry.");
    }
}

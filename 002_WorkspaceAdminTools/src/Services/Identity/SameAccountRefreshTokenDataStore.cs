using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Wraps the token store for one sign-in user key. Google returns a refresh token only on the first
/// consent, so when a fresh authorization of the same Google account (same ID-token subject) comes
/// back without one, the saved refresh token is kept. A different account never inherits it.
/// </summary>
internal sealed class SameAccountRefreshTokenDataStore(IDataStore inner, string userKey) : IDataStore
{
    public async Task StoreAsync<T>(string key, T value)
    {
        if (value is TokenResponse token && key == userKey && string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            var previous = await inner.GetAsync<TokenResponse>(key);
            var subject = Subject(token.IdToken);
            if (previous is not null && !string.IsNullOrWhiteSpace(previous.RefreshToken) &&
                subject is not null && subject == Subject(previous.IdToken))
            {
                token.RefreshToken = previous.RefreshToken;
            }
        }

        await inner.StoreAsync(key, value);
    }

    public Task DeleteAsync<T>(string key) => inner.DeleteAsync<T>(key);

    public Task<T> GetAsync<T>(string key) => inner.GetAsync<T>(key);

    public Task ClearAsync() => inner.ClearAsync();

    /// <summary>Reads the "sub" claim of an ID token; null when the token is missing or malformed.</summary>
    private static string? Subject(string? idToken)
    {
        var parts = idToken?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return document.RootElement.TryGetProperty("sub", out var sub) ? sub.GetString() : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException) { return null; }
    }
}

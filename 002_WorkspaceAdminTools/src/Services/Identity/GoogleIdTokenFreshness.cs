/*
 * Wraps ID-token validation with a caller-supplied staleness check, token reader, refresher and
 * validator. A token that is stale or blank is refreshed before validation. If validation then
 * throws while the token is again stale or blank, there is exactly one more refresh and one more
 * validation. A refresh that reports failure or leaves no token, and a blank token at validation,
 * surface as GoogleReauthorizationRequiredException, which is rethrown without a retry.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Refreshes a stale or missing ID token before validating it. The validator
/// is injected by the caller.
/// </summary>
internal static class GoogleIdTokenFreshness
{
    /// <summary>
    /// getIdToken is read again after every step because a refresh replaces the token it reads.
    /// </summary>
    internal static async Task<TPayload> EnsureValidAsync<TPayload>(
        Func<bool> shouldRefresh,
        Func<string?> getIdToken,
        Func<CancellationToken, Task<bool>> refresh,
        Func<string, Task<TPayload>> validate,
        CancellationToken cancellationToken)
    {
        if (shouldRefresh() || string.IsNullOrWhiteSpace(getIdToken()))
        {
            await RefreshRequiredAsync(getIdToken, refresh, cancellationToken);
        }

        try
        {
            return await validate(RequireIdToken(getIdToken()));
        }
        catch (GoogleReauthorizationRequiredException)
        {
            throw;
        }
        catch when (shouldRefresh() || string.IsNullOrWhiteSpace(getIdToken()))
        {
            await RefreshRequiredAsync(getIdToken, refresh, cancellationToken);
            return await validate(RequireIdToken(getIdToken()));
        }
    }

    private static async Task RefreshRequiredAsync(
        Func<string?> getIdToken,
        Func<CancellationToken, Task<bool>> refresh,
        CancellationToken cancellationToken)
    {
        if (!await refresh(cancellationToken) ||
            string.IsNullOrWhiteSpace(getIdToken()))
        {
            throw new GoogleReauthorizationRequiredException(
                "The saved Google session can no longer be refreshed.");
        }
    }

    private static string RequireIdToken(string? idToken)
    {
        if (string.IsNullOrWhiteSpace(idToken))
        {
            throw new GoogleReauthorizationRequiredException(
                "Google did not return a refreshed OpenID Connect ID token.");
        }

        return idToken;
    }
}

internal sealed class GoogleReauthorizationRequiredException(string message)
    : InvalidOperationException(message);

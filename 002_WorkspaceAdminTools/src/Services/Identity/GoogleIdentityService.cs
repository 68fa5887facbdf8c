/*
 * Holds one in-memory Google user credential and the user derived from it, with an IDataStore
 * holding the saved grant under a fixed key. SignInAsync runs an interactive authorization-code
 * flow, validates the ID token through GoogleIdTokenFreshness, then builds CurrentUser from the
 * token subject and userinfo. GetValidIdTokenAsync refreshes the credential under a one-slot lock
 * and supplies the bearer token that ValidateWithAuditApiAsync sends to the Audit API, whose
 * answer must match the local subject. DisconnectGoogleAsync revokes the grant and deletes the
 * stored token under the same lock. SignOutAsync only drops the in-memory state.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using Google.Apis.Oauth2.v2;
using Google.Apis.Util.Store;
using WorkspaceAdminTools.Models.Identity;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Owns the native-client Google sign-in while the application is running.
/// </summary>
public sealed class GoogleIdentityService
{
    /// <summary>
    /// The openid scope makes Google issue the ID token that sign-in validates, and email and
    /// profile supply the claims and userinfo fields used for AuthenticatedUser.
    /// </summary>
    private static readonly string[] Scopes =
    [
        "openid",
        "email",
        "profile"
    ];

    /// <summary>
    /// Null until a sign-in authorizes, and null again after sign-out or disconnect. Token reads in
    /// this class go through it.
    /// </summary>
    private UserCredential? _credential;
    private readonly IDataStore _tokenStore;
    // Serialize uses of the shared credential so only one refresh is active.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Sign-in, the disconnect fallback read and the deletion check all use this one key, so they
    /// address the same stored entry.
    /// </summary>
    private const string UserKey = "workspace-admin-tools-user";

    public GoogleIdentityService()
        : this(new SecureGoogleTokenDataStore())
    {
    }

    public GoogleIdentityService(IDataStore tokenStore)
    {
        _tokenStore = tokenStore;
    }

    public AuthenticatedUser? CurrentUser { get; private set; }
    public bool IsSignedIn => CurrentUser is not null;
    /// <summary>
    /// Reads the current token without refreshing it. GetValidIdTokenAsync is the path that
    /// refreshes.
    /// </summary>
    public string? CurrentIdToken => _credential?.Token?.IdToken;

    public async Task<AuthenticatedUser> SignInAsync(CancellationToken cancellationToken = default)
    {
        using var stream = GoogleSignInClientConfiguration.Open();
        var secrets = GoogleClientSecrets.FromStream(stream);

        // The old session is cleared before authorizing, so a failed sign-in leaves the service
        // signed out rather than still holding the previous account.
        _credential = null;
        CurrentUser = null;

        var authorization = await AuthorizeFreshIdentityAsync(secrets.Secrets, cancellationToken);

        _credential = authorization.Credential;
        var payload = authorization.Payload;

        // Userinfo is useful for display, but it is not authoritative.
        // The subject from the validated ID token is.
        var oauthService = new Oauth2Service(new BaseClientService.Initializer
        {
            HttpClientInitializer = _credential,
            ApplicationName = "Workspace Admin Tools"
        });

        try
        {
            var userInfo = await oauthService.Userinfo.Get().ExecuteAsync(cancellationToken);
            // The validated ID token's subject takes precedence. userinfo's Id is used only when
            // the payload has no subject.
            var googleSubject = !string.IsNullOrWhiteSpace(payload.Subject)
                ? payload.Subject
                : userInfo.Id;

            if (string.IsNullOrWhiteSpace(googleSubject))
            {
                throw new InvalidOperationException(
                    "Google did not return a stable account identifier.");
            }

            // Email prefers userinfo, then the token's email claim, then an empty string.
            // EmailVerified comes only from the validated token.
            CurrentUser = new AuthenticatedUser
            {
                GoogleSubject = googleSubject,
                Email = userInfo.Email ?? payload.Email ?? "",
                DisplayName = userInfo.Name ?? "",
                ProfilePictureUrl = userInfo.Picture,
                EmailVerified = payload.EmailVerified
            };

            return CurrentUser;
        }
        finally
        {
            // Disposal runs in finally, so the service is released even when userinfo fails or the
            // subject check throws.
            oauthService.Dispose();
        }
    }

    /// <summary>
    /// Authenticates with the Audit API. The returned identity must match
    /// the locally authenticated account.
    /// </summary>
    public async Task<AuthenticatedUser> ValidateWithAuditApiAsync(
        string auditApiBaseUrl,
        CancellationToken cancellationToken = default)
    {
        // The token is obtained or refreshed first, so an expired session fails before any HTTP
        // request is made.
        var idToken = await GetValidIdTokenAsync(cancellationToken);

        // Trimming and adding one slash makes the base end in exactly one '/', so the relative
        // path appends to it instead of replacing its last segment. For example, a base of
        // .../audit or .../audit/ becomes .../audit/, and the request goes to
        // .../audit/api/identity/me.
        using var client = new HttpClient
        {
            BaseAddress = new Uri(
                auditApiBaseUrl.TrimEnd('/') + "/")
        };
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", idToken);

        using var response = await client.GetAsync(
            "api/identity/me", cancellationToken);

        // The status code and response body are put into the message so the rejection can be
        // diagnosed.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(
                cancellationToken);
            throw new InvalidOperationException(
                $"Audit API rejected Google authentication " +
                $"({(int)response.StatusCode}). {body}");
        }

        var result = await response.Content
            .ReadFromJsonAsync<AuditApiIdentityResponse>(
                cancellationToken);

        if (result is null || string.IsNullOrWhiteSpace(result.GoogleSubject))
        {
            throw new InvalidOperationException(
                "Audit API did not return a valid Google identity.");
        }

        // Subjects are compared ordinally. When no local user exists, the server's identity is
        // accepted as it is.
        if (CurrentUser is not null &&
            !string.Equals(
                CurrentUser.GoogleSubject,
                result.GoogleSubject,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The Google identity returned by the Audit API does not " +
                "match the locally authenticated account.");
        }

        // The server's fields replace the local user. ProfilePictureUrl is not set here.
        CurrentUser = new AuthenticatedUser
        {
            GoogleSubject = result.GoogleSubject,
            Email = result.Email,
            DisplayName = result.DisplayName,
            EmailVerified = result.EmailVerified
        };

        return CurrentUser;
    }

    /// <summary>
    /// Ensures a fresh, non-blank token and turns a failed refresh into InvalidOperationException.
    /// This path does not validate the token's signature.
    /// </summary>
    public async Task<string> GetValidIdTokenAsync(
        CancellationToken cancellationToken = default)
    {
        var credential = _credential ?? throw new InvalidOperationException(
            "No Google session is available. Sign in again.");

        // Concurrent callers wait here, so a stale token is refreshed once. Callers that get the
        // lock later see the refreshed token and skip the refresh.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            if (credential.Token.IsStale ||
                string.IsNullOrWhiteSpace(credential.Token.IdToken))
            {
                if (!await credential.RefreshTokenAsync(cancellationToken) ||
                    string.IsNullOrWhiteSpace(credential.Token.IdToken))
                {
                    throw new InvalidOperationException(
                        "Your Google session has expired and could not be " +
                        "refreshed. Sign out and sign in again.");
                }
            }

            return credential.Token.IdToken!;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Signs out of this app and asks Google to invalidate the saved grant.
    /// The local token is deleted only after Google accepts the revocation.
    /// </summary>
    public async Task DisconnectGoogleAsync(CancellationToken cancellationToken = default)
    {
        // Redirects are disabled so the revocation response is judged as returned, and the
        // 30-second timeout bounds the wait.
        using var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        }) { Timeout = TimeSpan.FromSeconds(30) };

        await DisconnectGoogleAsync(client, cancellationToken);
    }

    internal async Task DisconnectGoogleAsync(
        HttpClient client, CancellationToken ct = default)
    {
        await _refreshLock.WaitAsync(ct);
        try
        {
            // Prefer the live in-memory token, but fall back to the secure
            // store so app restarts still revoke the same authorization.
            var token = _credential?.Token
                ?? await _tokenStore.GetAsync<TokenResponse>(UserKey);

            // With neither token available, an empty string is passed and the outcome is left to
            // RevokeAsync. If revocation throws, the store and in-memory session are left
            // untouched.
            await GoogleAuthorizationRevocation.RevokeAsync(
                client, token?.RefreshToken ?? token?.AccessToken ?? "", ct);

            await _tokenStore.DeleteAsync<TokenResponse>(UserKey);

            // Deletion alone is not sufficient assurance. Fail if the
            // token can still be read back after deletion was requested.
            if (await _tokenStore.GetAsync<TokenResponse>(UserKey) is not null)
            {
                throw new InvalidOperationException(
                    "Google access was revoked, but the saved local token " +
                    "could not be removed.");
            }

            // In-memory state is cleared last, only after revocation and verified deletion have
            // both succeeded.
            _credential = null;
            CurrentUser = null;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Forgets only the in-memory session. The stored grant stays, so a later DisconnectGoogleAsync
    /// can still revoke it.
    /// </summary>
    public Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        _credential = null;
        CurrentUser = null;
        return Task.CompletedTask;
    }

    private async Task<IdentityAuthorization> AuthorizeFreshIdentityAsync(
        ClientSecrets clientSecrets,
        CancellationToken cancellationToken)
    {
        var dataStore = new SameAccountRefreshTokenDataStore(
            _tokenStore, UserKey);

        var flow = new InteractiveGoogleAuthorizationCodeFlow(
            new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = clientSecrets,
                // The account chooser lets a different account be selected.
                Prompt = "select_account",
                DataStore = dataStore,
                Scopes = Scopes
        });

        try
        {
            // LocalServerCodeReceiver takes the authorization code from the browser redirect
            // through a local loopback listener.
            var credential = await new AuthorizationCodeInstalledApp(
                flow,
                new LocalServerCodeReceiver())
                .AuthorizeAsync(UserKey, cancellationToken);

            // The system browser may have run under its own process.
            // Bring the app window forward once every authorization
            // step is complete.
            App.BringMainWindowToForeground();

            return await ValidateCredentialAsync(
                credential, cancellationToken);
        }
        finally
        {
            // The flow is disposed only after validation, because a refresh during validation goes
            // through the credential, which uses this flow.
            flow.Dispose();
        }
    }

    private static async Task<IdentityAuthorization> ValidateCredentialAsync(
        UserCredential credential,
        CancellationToken cancellationToken)
    {
        // Lambdas read credential.Token on each call, so the checks after a refresh see the
        // replaced token rather than a captured copy.
        var payload = await GoogleIdTokenFreshness.EnsureValidAsync(
            () => credential.Token.IsStale,
            () => credential.Token.IdToken,
            credential.RefreshTokenAsync,
            token => Google.Apis.Auth.GoogleJsonWebSignature.ValidateAsync(
                token,
                null,
                false),
            cancellationToken);

        return new IdentityAuthorization(credential, payload);
    }

    private sealed record IdentityAuthorization(
        UserCredential Credential,
        Google.Apis.Auth.GoogleJsonWebSignature.Payload Payload);

    /// <summary>
    /// Whether the failure means the saved grant can no longer be used and
    /// an interactive sign-in is required.
    /// </summary>
    private static bool RequiresInteractiveReauthorization(Exception exception)
    {
        // True for the freshness helper's exception, an invalid JWT, or a token-endpoint
        // invalid_grant error in any letter case. && binds tighter than ||, so the
        // TokenResponseException test and its error check go together.
        return exception is GoogleReauthorizationRequiredException or
                   Google.Apis.Auth.InvalidJwtException ||
               exception is TokenResponseException tokenException &&
               string.Equals(
                   tokenException.Error?.Error,
                   "invalid_grant",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shape of the Audit API's JSON reply. The string defaults stay in place when a property is
    /// absent.
    /// </summary>
    private sealed class AuditApiIdentityResponse
    {
        public bool EmailVerified { get; set; }
        public string GoogleSubject { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }
}

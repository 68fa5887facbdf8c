using Google.Apis.Auth.OAuth2.Flows;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// A sign-in flow that always asks Google interactively instead of reusing a saved token, so the
/// signed-in identity is the one just chosen in the browser.
/// </summary>
internal sealed class InteractiveGoogleAuthorizationCodeFlow(GoogleAuthorizationCodeFlow.Initializer initializer)
    : GoogleAuthorizationCodeFlow(initializer)
{
    public override bool ShouldForceTokenRetrieval() => true;
}

/*
 * Defines how a connector signs in, checks its sign-in state and signs out for one organization
 * profile, with each call taking an optional cancellation token.
 */
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Core.Connectors.Authentication;

public interface IConnectorAuthenticator
{
    /// <summary>
    /// Reports whether interactive sign-in is offered, so callers can check it before calling
    /// AuthenticateAsync.
    /// </summary>
    bool SupportsInteractiveAuthentication { get; }

    Task<ConnectorAuthenticationResult> AuthenticateAsync(
        OrganizationProfile organization,
        CancellationToken cancellationToken = default);

    Task<ConnectorAuthenticationResult> CheckAuthenticationAsync(
        OrganizationProfile organization,
        CancellationToken cancellationToken = default);

    Task SignOutAsync(
        OrganizationProfile organization,
        CancellationToken cancellationToken = default);
}

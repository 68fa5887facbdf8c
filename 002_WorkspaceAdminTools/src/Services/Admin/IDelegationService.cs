/*
 * Declares the Gmail delegation contract for an organization. It has a support check that reports
 * a reason through an out parameter, and synchronous text previews for adding and removing a
 * delegate. It also has async list, add and remove calls, each of which carries an
 * AdministrativeOperationResult.
 */
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Delegación del Gmail de un operador: listar, añadir y quitar delegados
/// (equivalente a <c>gam user &lt;u&gt; show/add/delete delegate</c>).
/// </summary>
public interface IDelegationService
{
    bool IsSupported(OrganizationProfile organization, out string reason);
    string GetAddPreview(string user, string delegateEmail);
    string GetRemovePreview(string user, string delegateEmail);

    /// <summary>
    /// The delegate list and the operation result come back together as one named tuple.
    /// </summary>
    Task<(IReadOnlyList<GmailDelegate> Delegates, AdministrativeOperationResult Result)>
        GetDelegatesAsync(OrganizationProfile organization, string user,
            CancellationToken cancellationToken = default);

    Task<AdministrativeOperationResult> AddDelegateAsync(OrganizationProfile organization,
        string user, string delegateEmail, CancellationToken cancellationToken = default);
    Task<AdministrativeOperationResult> RemoveDelegateAsync(OrganizationProfile organization,
        string user, string delegateEmail, CancellationToken cancellationToken = default);
}

/*
 * Declares vacation responder operations for one user in an organization. It has a support check
 * that reports a reason, a read that returns the settings and its result as a tuple, and apply and
 * disable calls that return AdministrativeOperationResult.
 */
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Respuesta automática ("Gmail → vacaciones"): consultar, aplicar y apagar.
/// </summary>
public interface IVacationResponderService
{
    bool IsSupported(OrganizationProfile organization, out string reason);
    Task<(VacationResponderSettings Settings, AdministrativeOperationResult Result)>
        GetAsync(OrganizationProfile organization, string user,
            CancellationToken cancellationToken = default);
    /// <summary>
    /// Apply takes complete VacationResponderSettings, while disable needs only the user.
    /// </summary>
    Task<AdministrativeOperationResult> ApplyAsync(OrganizationProfile organization,
        string user, VacationResponderSettings settings,
        CancellationToken cancellationToken = default);
    Task<AdministrativeOperationResult> DisableAsync(OrganizationProfile organization,
        string user, CancellationToken cancellationToken = default);
}

using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Audit;

/// <summary>
/// Registro de la acción administrativa en la auditoría visible para el cloud.
/// </summary>
public interface IAdministrativeCloudAuditWriter
{
    /// <summary>
    /// All details travel as strings. occurredUtc is meant to be in UTC, as its name states.
    /// </summary>
    Task RecordAsync(
        string eventId, DateTimeOffset occurredUtc, OrganizationProfile organization,
        string action, string category, string target, string details, string result,
        CancellationToken cancellationToken = default);
}

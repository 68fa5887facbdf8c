using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Operaciones de reportes administrativos amigables. Hoy cubre el reporte
/// de usuarios del listado de la organización activa, con filtrado por tipo
/// (suspendidos, dos pasos, último acceso, alias, identificadores) y
/// exportación CSV.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Genera el reporte de usuarios para el tipo indicado y la organización
    /// activa.
    /// </summary>
    Task<IReadOnlyList<UserReportRow>> RunUserReportAsync(
        OrganizationProfile organization,
        UserReportType reportType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Serializa filas a CSV usando el esquema de columnas del reporte.
    /// </summary>
    string ToCsv(IEnumerable<UserReportRow> rows);
    /// <summary>
    /// This overload takes the report type, so the column schema can follow the chosen report. The
    /// single-argument overload takes no type.
    /// </summary>
    string ToCsv(IEnumerable<UserReportRow> rows, UserReportType reportType);
}

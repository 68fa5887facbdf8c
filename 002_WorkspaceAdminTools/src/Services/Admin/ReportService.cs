/*
 * Builds user report rows from the users that IUserAdminService returns under the ViewReports
 * permission, then filters or orders them by report type. It writes them as CSV in one of three
 * column layouts. The read runs inside a report-read authorization scope that stays open until
 * RunUserReportAsync returns.
 */
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Runs directory reports and exports the result without changing Workspace data.</summary>
public sealed class ReportService(IUserAdminService? users = null) : IReportService
{
    /// <summary>
    /// Without an injected service, a default UserAdminService is created.
    /// </summary>
    private readonly IUserAdminService _users = users ?? new UserAdminService();

    public async Task<IReadOnlyList<UserReportRow>> RunUserReportAsync(
        OrganizationProfile organization,
        UserReportType reportType,
        CancellationToken cancellationToken = default)
    {
        using var authorization = OrganizationExecutionAuthorizationGuard.BeginReportRead();
        var rows = (await _users.GetUsersAsync(
            organization,
            OrganizationPermission.ViewReports,
            cancellationToken))
            .Select(user => new UserReportRow(user));
        // Report types not listed here, such as AllUsers, keep the service's order. SuspendedUsers
        // keeps only rows whose status is exactly "Suspended". For LastLogin, false sorts before
        // true, so rows with a real value come first in descending string order, and "Not
        // available" rows go last.
        rows = reportType switch
        {
            UserReportType.SuspendedUsers => rows.Where(row => row.AccountStatus == "Suspended"),
            UserReportType.TwoStepVerification => rows.OrderBy(row => row.TwoStepVerification),
            UserReportType.LastLogin => rows.OrderBy(row => row.LastLogin == "Not available")
                .ThenByDescending(row => row.LastLogin),
            UserReportType.UserEmailAliases => rows.OrderBy(row => row.PrimaryEmail),
            UserReportType.GoogleIds => rows.OrderBy(row => row.PrimaryEmail),
            _ => rows
        };
        // The query is lazy, so ToArray runs the projection and sorting now, while the
        // authorization scope from BeginReportRead is still open.
        return rows.ToArray();
    }

    /// <summary>
    /// Without a report type, the full eight-column layout is written.
    /// </summary>
    public string ToCsv(IEnumerable<UserReportRow> rows) => ToCsv(rows, UserReportType.AllUsers);

    public string ToCsv(IEnumerable<UserReportRow> rows, UserReportType reportType)
    {
        if (reportType == UserReportType.GoogleIds)
        {
            var identity = new System.Text.StringBuilder("Name,Primary Email,Google ID\r\n");
            foreach (var row in rows)
                identity.AppendLine(string.Join(',', new[] { row.Name, row.PrimaryEmail, row.GoogleId }.Select(Escape)));
            return identity.ToString();
        }

        if (reportType == UserReportType.UserEmailAliases)
        {
            var emailAliases = new System.Text.StringBuilder("First Name,Last Name,Primary Email,Aliases\r\n");
            foreach (var row in rows)
                emailAliases.AppendLine(string.Join(',', new[] { row.FirstName, row.LastName, row.PrimaryEmail, row.Aliases }.Select(Escape)));
            return emailAliases.ToString();
        }

        var builder = new System.Text.StringBuilder(
            "Name,Primary Email,Organizational Unit,Department,Job Title,Account Status,Last Login,2-Step Verification\r\n");
        foreach (var row in rows)
            builder.AppendLine(string.Join(',', new[]
            {
                row.Name,
                row.PrimaryEmail,
                row.OrganizationalUnit,
                row.Department,
                row.JobTitle,
                row.AccountStatus,
                row.LastLogin,
                row.TwoStepVerification
            }.Select(Escape)));
        return builder.ToString();
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b" and any commas
    /// stay inside one field.
    /// </summary>
    private static string Escape(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}

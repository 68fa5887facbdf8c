using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Services.Admin;

internal sealed record GmailArchiveFailureExportResult(int Exported,int Requested,int Unavailable);

internal sealed class GmailArchiveFailureExport(
    Func<OrganizationProfile,string,HttpMethod,string,string,object?,CancellationToken,Task<(JsonDocument Document,WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult Result)>>? send=null)
{
    private readonly Func<OrganizationProfile,string,HttpMethod,string,string,object?,CancellationToken,Task<(JsonDocument Document,WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult Result)>> _send=send??new GoogleGmailApiClient().SendAsync;

    /// <summary>
    /// Failed, pending, in-flight and history-pending IDs are merged, de-duplicated ordinally and
    /// sorted, so the same state always gives the same list.
    /// </summary>
    internal static string[] UnresolvedMessageIds(GmailArchiveJobState job)=>job.Failures.Keys.Concat(job.Group.Failures.Keys).Concat(job.PendingMessageIds).Concat(job.Group.Uploads.Keys).Concat(job.HistoryPendingGroupMessageIds).Distinct(StringComparer.Ordinal).OrderBy(id=>id,StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Recovered messages are added to the export even though they no longer count as unresolved.
    /// </summary>
    internal static string[] MessageIds(GmailArchiveJobState job)=>UnresolvedMessageIds(job).Concat(job.Group.RecoveredMessages.Keys).Distinct(StringComparer.Ordinal).OrderBy(id=>id,StringComparer.Ordinal).ToArray();
}

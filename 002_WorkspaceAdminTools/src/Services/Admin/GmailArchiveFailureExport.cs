/*
 * Builds a ZIP export of each message whose archive outcome is unresolved or recovered, fetching
 * each one again from the source mailbox through an injectable Gmail sender. MessageIds gathers
 * the IDs from the job state, and ExportAsync downloads and decodes each raw message. Outcome
 * supplies the per-message text written to the README. Messages that cannot be fetched are still
 * listed there, and the counts are returned as a GmailArchiveFailureExportResult.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Requested is the number of IDs attempted, and Unavailable is Requested minus Exported; for
/// example, 12 requested with 9 written gives 3.
/// </summary>
internal sealed record GmailArchiveFailureExportResult(int Exported,int Requested,int Unavailable);

internal sealed class GmailArchiveFailureExport(
    Func<OrganizationProfile,string,HttpMethod,string,string,object?,CancellationToken,Task<(JsonDocument Document,WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult Result)>>? send=null)
{
    private readonly Func<OrganizationProfile,string,HttpMethod,string,string,object?,CancellationToken,Task<(JsonDocument Document,WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult Result)>> _send=send??new GoogleGmailApiClient().SendAsync;

    /// <summary>
    /// Collects mailbox failures, group failures, pending mailbox copies, in-flight group uploads
    /// and history-pending group imports. An ID in several sets appears once, and ordinal sorting
    /// keeps the order the same between runs.
    /// </summary>
    internal static string[] UnresolvedMessageIds(GmailArchiveJobState job)=>job.Failures.Keys.Concat(job.Group.Failures.Keys).Concat(job.PendingMessageIds).Concat(job.Group.Uploads.Keys).Concat(job.HistoryPendingGroupMessageIds).Distinct(StringComparer.Ordinal).OrderBy(id=>id,StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Recovered group messages are exported too, even though they are not unresolved.
    /// </summary>
    internal static string[] MessageIds(GmailArchiveJobState job)=>UnresolvedMessageIds(job).Concat(job.Group.RecoveredMessages.Keys).Distinct(StringComparer.Ordinal).OrderBy(id=>id,StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Writes a ZIP with one .eml file per exportable message, read from the source mailbox as the
    /// original raw message, and a README that lists every message with its archive outcome and
    /// whether it could be exported. The stream is left open for the caller.
    /// </summary>
    internal async Task<GmailArchiveFailureExportResult> ExportAsync(OrganizationProfile org,GmailArchiveJobState job,Stream output)
    {
        var ids=MessageIds(job);
        var readme=new StringBuilder();
        // The Created stamp uses the local clock and the short general date-time format.
        readme.AppendLine($"WAT email archive export\nSource: {job.Source}\nJob: {job.JobId}\nCreated: {DateTimeOffset.Now:g}\n");
        int exported=0;
        using(var zip=new ZipArchive(output,ZipArchiveMode.Create,leaveOpen:true))
        {
            foreach(var id in ids)
            {
                // Each fetch passes CancellationToken.None, so once an export starts it runs
                // through every ID; format=raw returns the message as base64url text.
                var (document,result)=await _send(org,job.Source,HttpMethod.Get,$"users/{Uri.EscapeDataString(job.Source)}/messages/{Uri.EscapeDataString(id)}?format=raw","https://www.googleapis.com/auth/gmail.readonly",null,CancellationToken.None);
                string raw;
                // A failed call, a null document, a missing raw property or a JSON null all yield
                // an empty string.
                using(document) raw=result.Success && document is not null && document.RootElement.TryGetProperty("raw",out var value)?value.GetString()??"":"";
                if(raw.Length==0)
                {
                    readme.AppendLine($"{id}: not exported ({(result.Success?"Gmail returned no message":"HTTP "+result.ExitCode+" "+result.StandardError)}). {Outcome(job,id)}");
                    continue;
                }
                // Maps the base64url alphabet back to standard base64 and pads to a multiple of
                // four; for example, 10 characters pad to (10+3)/4*4 = 12, adding two '='.
                var text=raw.Replace('-','+').Replace('_','/');
                var entry=zip.CreateEntry(FileName(id),CompressionLevel.Optimal);
                await using(var stream=entry.Open()) await stream.WriteAsync(Convert.FromBase64String(text.PadRight((text.Length+3)/4*4,'=')));
                exported++;
                readme.AppendLine($"{FileName(id)}: exported. {Outcome(job,id)}");
            }
            var notes=zip.CreateEntry("README.txt",CompressionLevel.Optimal);
            // Written after the loop so the README covers every message. Its text passes through
            // the redactor and is stored as UTF-8 without a byte-order mark.
            await using(var writer=new StreamWriter(notes.Open(),new UTF8Encoding(false))) await writer.WriteAsync(SensitiveDataSanitizer.Redact(readme.ToString()));
        }
        return new(exported,ids.Length,ids.Length-exported);
    }

    /// <summary>
    /// Names every destination outcome recorded for the message, as the job details list them.
    /// </summary>
    private static string Outcome(GmailArchiveJobState job,string id)
    {
        var parts=new List<string>();
        // A pending copy takes precedence over a mailbox failure, and any stored failure text for
        // that ID becomes the pending detail.
        if(job.PendingMessageIds.Contains(id))parts.Add("Mailbox copy awaiting confirmation: "+job.Failures.GetValueOrDefault(id,"copy outcome not confirmed."));
        else if(job.Failures.TryGetValue(id,out var mailbox))parts.Add("Mailbox copy failed: "+mailbox);
        if(job.Group.Failures.TryGetValue(id,out var group))parts.Add("Group import failed: "+group);
        if(job.Group.Uploads.ContainsKey(id) || job.HistoryPendingGroupMessageIds.Contains(id))parts.Add("Group import awaiting confirmation.");
        if(job.Group.RecoveredMessages.TryGetValue(id,out var recovered))parts.Add("Recovered in the group with the original attached: "+recovered);
        // The result is empty when no outcome is recorded for the message.
        return string.Join(" ",parts);
    }

    /// <summary>
    /// Gmail message ids are letters and digits; anything else is replaced so the entry name stays
    /// one plain file name.
    /// </summary>
    private static string FileName(string id)=>new string(id.Select(c=>char.IsAsciiLetterOrDigit(c)||c is '-' or '_'?c:'_').ToArray())+".eml";
}

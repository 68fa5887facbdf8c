/*
 * Converts an archived personal Gmail account into a group that takes over the account's address.
 * It uses injectable Directory and Gmail senders and a protection check, which default to the real
 * clients. ResolveSourceAsync returns the source user's immutable ID after its checks. RunAsync
 * rechecks the group and user by their saved IDs, runs a final mailbox inventory, saves deletion
 * intent through the caller's save callback, deletes the user and renames the group. Each account
 * change records progress in the shared GmailArchiveJobState and saves it, so a rerun after a
 * crash, pause or transient error resumes from that state instead of sending the deletion again.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Security;
namespace WorkspaceAdminTools.Services.Admin;
/// <summary>Converts a verified personal archive only in the exact order: verify, save intent, delete, rename.</summary>
internal sealed class GmailArchiveConversion(GmailArchiveConversion.DirectorySender? directory = null, GmailArchiveConversion.GmailSender? gmail = null, Func<OrganizationProfile,string,CancellationToken,Task>? protection = null)
{
    /// <summary>
    /// The default sender creates a new GoogleDirectoryApiClient for each request and passes null
    /// for the client's extra parameter.
    /// </summary>
    private readonly DirectorySender _directory = directory ?? ((org, method, path, scope, body, ct) => new GoogleDirectoryApiClient().SendAsync(org, method, path, scope, body, null, ct));
    private readonly GmailSender _gmail = gmail ?? new GoogleGmailApiClient().SendAsync;
    /// <summary>
    /// The default check asks the configured guard about the address under the UsersSuspend
    /// restriction. RunAsync calls it again just before deletion.
    /// </summary>
    private readonly Func<OrganizationProfile,string,CancellationToken,Task> _protection = protection ?? ((org,email,ct) => SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(org,email,SensitiveUserRestriction.UsersSuspend,ct));

    internal delegate Task<(JsonDocument Document,WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult Result)> DirectorySender(OrganizationProfile org,HttpMethod method,string path,string scope,object? body,CancellationToken ct);
    internal delegate Task<(JsonDocument Document,WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult Result)> GmailSender(OrganizationProfile org,string user,HttpMethod method,string path,string scope,object? body,CancellationToken ct);
    /// <summary>True only for a fully preserved archive with an empty restorable remote queue.</summary>
    internal static bool CompleteWithoutErrors(GmailArchiveJobState job)=>job.Status=="Completed" && job.DiscoveryComplete && job.SelectedLabels.Count==0 && !job.MailboxCancelled && !job.GroupCancelled && job.Group.Status=="Completed" && job.GroupTarget.Length>0 && job.Group.Uploads.IsEmpty && job.PendingMessageIds.Count==0 && job.Failures.Count==0 && job.Group.Failures.Count==0 && job.DiscoveredMessageIds.All(id=>job.Group.CompletedMessageIds.Contains(id) && (!job.MailboxEnabled || job.CompletedMessageIds.Contains(id)));

    /// <summary>Returns the original immutable ID of the current user after address, creation-date and protection checks.</summary>
    internal async Task<string> ResolveSourceAsync(OrganizationProfile org,string source,DateTimeOffset createdAt,CancellationToken ct=default)
    {
        // Rejected up front because RunAsync still calls the Directory API after this account is
        // gone. RunAsync repeats the same check.
        if(source.Equals(org.GoogleApi.AdministratorEmail,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose a different Directory impersonation administrator before deleting this account; conversion needs that administrator after deletion.");
        // The lookup must echo the requested address and return a non-empty id. A creationTime
        // that is missing, unparsable or later than createdAt is rejected, so an account created
        // even five minutes after createdAt is treated as a replacement.
        var (document,result)=await _directory(org,HttpMethod.Get,"users/"+Es(source),"https://www.googleapis.com/auth/admin.directory.user",null,ct);using(document){Require(result);if(document is null || !V(document.RootElement,"primaryEmail").Equals(source,StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(V(document.RootElement,"id")))throw new InvalidOperationException("The original source user could not be verified.");if(!DateTimeOffset.TryParse(V(document.RootElement,"creationTime"),out var observedCreation) || observedCreation>createdAt)throw new InvalidOperationException("The current user may be a replacement account. Its identity does not match the archive period; nothing was deleted.");
            await _protection(org,source,ct);
            // RunAsync addresses the source by SourceDirectoryId rather than by the reusable email
            // address.
            return V(document.RootElement,"id");}
    }
    /// <summary>Runs the conversion gate; checks for pause or cancellation before each account change.</summary>
    internal async Task RunAsync(OrganizationProfile org,GmailArchiveJobState job,Func<Task> save,Func<bool>? mayContinue=null,CancellationToken ct=default)
    {
        // A finished conversion returns at once, so reruns send no requests.
        if(job.ConversionState=="Completed")return;
        if(!job.ConvertAfterCompletion || job.SourceDirectoryId.Length==0 || job.GroupDirectoryId.Length==0)throw new InvalidOperationException("A verified source user, destination group and conversion approval are required.");
        if(job.Source.Equals(org.GoogleApi.AdministratorEmail,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The source is the Directory impersonation administrator. Configure another administrator before converting this account.");
        // Once intent is saved or the user is gone, the completeness gate below is skipped so a
        // resumed run can still reach the rename.
        bool deletionStarted=job.SourceDeletionIntentSaved || job.SourceUserDeleted;
        if(!deletionStarted && !job.ConversionAllowErrors && !CompleteWithoutErrors(job))throw new InvalidOperationException("Automatic conversion requires a complete all-mail archive with no failures or uncertain copies. Review and use the manual action instead.");
        StopIfRequested();
        var current=await _directory(org,HttpMethod.Get,"groups/"+Es(job.GroupDirectoryId),"https://www.googleapis.com/auth/admin.directory.group",null,ct);
        // The group is fetched by its saved id. If it already carries the source address and
        // deletion had begun, an earlier run renamed it without saving the result, so the job is
        // closed as completed with no further requests.
        using(current.Item1){Require(current.Result);if(current.Item1 is null || V(current.Item1.RootElement,"id")!=job.GroupDirectoryId)throw new InvalidOperationException("The saved destination group identity could not be verified.");var email=V(current.Item1.RootElement,"email");if(email.Equals(job.Source,StringComparison.OrdinalIgnoreCase) & deletionStarted){job.SourceUserDeleted=true;job.ConvertedGroupAddress=job.Source;job.ConversionState="Completed";job.ConversionDetail="Source user deleted; group primary address is "+job.Source+'.';job.ConversionNextAttemptAt=null;job.Summary=job.ConversionDetail;await save();return;}
            // Before the rename, the group must still hold GroupTarget; any other address stops
            // the run.
            if(!email.Equals(job.GroupTarget,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The destination group's primary address changed. Review before converting.");}
        // Skipped when the user is already recorded as deleted, so the delete request is never
        // sent twice.
        if(!job.SourceUserDeleted){var observed=await _directory(org,HttpMethod.Get,"users/"+Es(job.SourceDirectoryId),"https://www.googleapis.com/auth/admin.directory.user",null,ct);using(observed.Item1)
            {
            // A 404 with saved intent means an earlier delete took effect before its outcome was
            // saved, so the deletion is recorded and the run moves to the rename. Without saved
            // intent, a 404 reaches Require below and stops the run as a permanent failure.
            if(observed.Result.ExitCode==404 && job.SourceDeletionIntentSaved){job.SourceUserDeleted=true;job.ConversionState="Source deleted";job.Summary="Archive copies retained. Source user deleted; group address reassignment is pending.";await save();}
            else{
            // The user fetched by id must still report that id and the approved address; a renamed
            // or swapped account stops the run before anything is deleted.
            Require(observed.Result);if(observed.Item1 is null || V(observed.Item1.RootElement,"id")!=job.SourceDirectoryId || !V(observed.Item1.RootElement,"primaryEmail").Equals(job.Source,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The approved source identity or email changed. Nothing was deleted.");
            await _protection(org,job.Source,ct);
            // The final inventory is skipped when errors are allowed. The pause checks on both
            // sides mean a pause requested during the inventory still prevents the deletion.
            StopIfRequested();if(!job.ConversionAllowErrors)await VerifyAllMailPreserved(org,job,ct);StopIfRequested();
            // Intent is saved before the DELETE. If the process stops after the user is deleted
            // but before the next save, the 404 branch above recognises the deletion on the next
            // run.
            job.SourceDeletionIntentSaved=true;job.ConversionState="Delete intent saved";job.ConversionDetail="Source identity verified; deletion intent saved before the request.";await save();
            // A 404 means the user is already gone and is accepted; any other failure goes through
            // Require.
            var delete=await _directory(org,HttpMethod.Delete,"users/"+Es(job.SourceDirectoryId),"https://www.googleapis.com/auth/admin.directory.user",null,ct);delete.Item1?.Dispose();if(!delete.Result.Success && delete.Result.ExitCode!=404)Require(delete.Result);
            job.SourceUserDeleted=true;job.ConversionState="Source deleted";job.Summary="Archive copies retained. Source user deleted; group address reassignment is pending.";job.ConversionDetail="The source user is deleted. Assigning its email to the archive group.";await save();
            }
        }}
        StopIfRequested();
        // Saved before the rename, so a failed rename leaves the job showing that it is waiting on
        // the address.
        job.ConversionState="Waiting for address release";await save();

        // HTTP 409 means the deleted user's address is not yet free. The transient exception asks
        // for a retry in five minutes, and the rerun reaches this step again through the
        // deleted-user path.
        var rename=await _directory(org,HttpMethod.Patch,"groups/"+Es(job.GroupDirectoryId),"https://www.googleapis.com/auth/admin.directory.group",new{primaryEmail=job.Source},ct);using(rename.Item1){if(rename.Result.ExitCode==409)throw new GmailArchiveTransientException("Source user deleted. Google has not released the address yet; the group rename will retry automatically.",TimeSpan.FromMinutes(5));Require(rename.Result);}
        // The rename is read back. If the group does not yet report the source address, the retry
        // after one minute either completes through the address check near the start or sends the
        // rename again.
        var confirm=await _directory(org,HttpMethod.Get,"groups/"+Es(job.GroupDirectoryId),"https://www.googleapis.com/auth/admin.directory.group",null,ct);using(confirm.Item1){Require(confirm.Result);if(confirm.Item1 is null || !V(confirm.Item1.RootElement,"email").Equals(job.Source,StringComparison.OrdinalIgnoreCase))throw new GmailArchiveTransientException("Group address change is awaiting confirmation.",TimeSpan.FromMinutes(1));}
        job.ConvertedGroupAddress=job.Source;job.ConversionState="Completed";job.ConversionNextAttemptAt=null;job.ConversionDetail="Source user deleted; group primary address is "+job.Source+'.';job.Summary=job.ConversionDetail;await save();

        // Cancellation is checked first. A null mayContinue never pauses; a false result throws
        // the pause exception.
        void StopIfRequested(){ct.ThrowIfCancellationRequested();if(mayContinue?.Invoke()==false)throw new GmailArchivePausedException("Conversion paused before the next account change.",false);}
    }
    /// <summary>
    /// Reads the whole live source mailbox, including spam and trash, 500 IDs per page. Every
    /// message must be confirmed in the group and, when the mailbox destination is enabled, in the
    /// mailbox copy, so mail that arrived after archiving blocks deletion.
    /// </summary>
    private async Task VerifyAllMailPreserved(OrganizationProfile org,GmailArchiveJobState job,CancellationToken ct)
    {
        // Holds the page tokens already seen; a token returned twice would loop forever, so it
        // ends the check with an error.
        var tokens=new HashSet<string>();string? token=null;
        // A message with an empty id counts as unconfirmed.
        do{var(document,result)=await _gmail(org,job.Source,HttpMethod.Get,"users/"+Es(job.Source)+"/messages?includeSpamTrash=true&maxResults=500"+(token is null?"":"&pageToken="+Es(token)),"https://www.googleapis.com/auth/gmail.readonly",null,ct);using(document){Require(result);if(document is null)throw new InvalidOperationException("The final source inventory could not be read. The user was not deleted.");if(document.RootElement.TryGetProperty("messages",out var messages))foreach(var item in messages.EnumerateArray()){var id=V(item,"id");if(id.Length==0 || !job.Group.CompletedMessageIds.Contains(id) || (job.MailboxEnabled && !job.CompletedMessageIds.Contains(id)))throw new InvalidOperationException("The source contains messages not confirmed in every selected destination, including possible new arrivals. Archive them before deleting the user.");}var next=V(document.RootElement,"nextPageToken");token=next.Length==0?null:next;if(token is not null && !tokens.Add(token))throw new InvalidOperationException("The final source inventory did not complete. Nothing was deleted.");}}while(token is not null);
    }

    private static void Require(WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult result){
        if(result.Success)return;
        // Timeouts (408), throttling (429), 5xx and negative codes become transient failures
        // carrying the result's RetryAfter. For example, 503 is retried, while 403 or 404 stops
        // the conversion with the status in the message.
        if(result.ExitCode==408 || result.ExitCode==429 || result.ExitCode>=500 || result.ExitCode<0)throw new GmailArchiveTransientException("Conversion request could not be confirmed. Its saved state will be reconciled before retrying. "+result.StandardError,result.RetryAfter);
        throw new InvalidOperationException("Archive conversion stopped (HTTP "+result.ExitCode+"): "+result.StandardError);
    }
    /// <summary>
    /// A missing property reads as an empty string, which every comparison in this class treats as
    /// a mismatch.
    /// </summary>
    private static string V(JsonElement root,string name)=>root.TryGetProperty(name,out var z)?z.ToString():"";
    private static string Es(string value)=>Uri.EscapeDataString(value);
}

/*
 * Stores a background approval for a Gmail archive job in the OS-protected secret store, and
 * checks it again before the job runs. Approve checks permissions, then saves a snapshot of the
 * job's settings and a clone of the organization under a key derived from the job ID. Restore
 * reloads that snapshot, requires every field to match the job, and requires the live organization
 * configuration to be unchanged. Enter wraps Restore and passes the current profile to the
 * execution authorization, so Approve must run first for the same job ID.
 */
using System;
using System.Text.Json;
using System.Linq;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Admin;
internal static class GmailArchiveBackgroundApproval
{
 /// <summary>
 /// One entry per job ID, so approving the same job again overwrites the earlier approval.
 /// </summary>
 static string Key(string id)=>"gmail-archive-approval/"+id;
 internal static void Approve(OrganizationProfile organization,GmailArchiveJobState job)
 {
  // Non-Google organizations return without storing anything, so a later Enter for that job
  // throws.
  if(organization.ConnectorType!=ConnectorType.GoogleApi)return;
  GmailArchiveExecutionAuthorization.Capture(organization);
  // Group permissions are checked only when a group target is set, and the first failing
  // permission throws.
  if(job.GroupTarget.Length>0)foreach(var p in new[]{OrganizationPermission.GroupsView,OrganizationPermission.GroupMembershipView,OrganizationPermission.GroupSettingsView})
  { var e=OrganizationExecutionAuthorizationGuard.Validate(organization,p);if(e!=null)throw new UnauthorizedAccessException(e);}
  if(job.ConvertAfterCompletion)
  {
   GmailArchiveJobManager.RequireConversionPermissions(organization);
   if(job.SourceDirectoryId.Length==0||job.GroupDirectoryId.Length==0)throw new InvalidOperationException("Conversion requires immutable source user and group IDs.");
  }
  // Label IDs are sorted ordinally so selection order does not matter: a selection of ["b","a"] is
  // stored as ["a","b"], and Restore sorts the same way before comparing.
  var a=new Approval(job.JobId,job.OrganizationId,job.Source,job.Target,job.Root,organization.Clone(),job.GroupTarget,job.MailboxEnabled,job.GroupDirectoryId,job.SelectedLabels.Select(x=>x.Id).OrderBy(x=>x,StringComparer.Ordinal).ToArray(),job.ConvertAfterCompletion,job.SourceDirectoryId,job.ConversionAllowErrors);
  OsProtectedSecretStore.Current.SetAsync(Key(job.JobId),JsonSerializer.SerializeToUtf8Bytes(a)).GetAwaiter().GetResult();
 }
 internal static OrganizationProfile? Restore(GmailArchiveJobState job)
 {var value=OsProtectedSecretStore.Current.GetAsync(Key(job.JobId)).GetAwaiter().GetResult();if(value==null)return null;var a=JsonSerializer.Deserialize<Approval>(value);
  // A null stored label list counts as empty, so it matches a job with no selected labels.
  if(a==null||a.JobId!=job.JobId||a.OrganizationId!=job.OrganizationId||a.Source!=job.Source||a.Target!=job.Target||a.Root!=job.Root||a.GroupTarget!=job.GroupTarget||a.MailboxEnabled!=job.MailboxEnabled||a.ConvertAfterCompletion!=job.ConvertAfterCompletion||a.SourceDirectoryId!=job.SourceDirectoryId||a.ConversionAllowErrors!=job.ConversionAllowErrors||a.GroupDirectoryId!=job.GroupDirectoryId||!(a.SelectedLabelIds??Array.Empty<string>()).SequenceEqual(job.SelectedLabels.Select(x=>x.Id).OrderBy(x=>x,StringComparer.Ordinal)))throw new UnauthorizedAccessException("The saved archive approval does not match this job.");
  var loaded=new OrganizationProfileService().LoadAsync().GetAwaiter().GetResult();
  var current=loaded.Organizations.SingleOrDefault(o=>o.Id==a.Organization.Id);
  // The directory service account and administrator email are compared only for jobs with a group
  // target.
  if(current==null||!current.IsEnabled||current.DisabledForAll||current.ConnectorType!=ConnectorType.GoogleApi
   ||current.Domain!=a.Organization.Domain||current.GoogleApi.ResolveServiceAccountPath("gmail")!=a.Organization.GoogleApi.ResolveServiceAccountPath("gmail")
   ||(job.GroupTarget.Length>0&&(current.GoogleApi.ResolveServiceAccountPath("directory")!=a.Organization.GoogleApi.ResolveServiceAccountPath("directory")
     ||current.GoogleApi.AdministratorEmail!=a.Organization.GoogleApi.AdministratorEmail)))throw new UnauthorizedAccessException("The approved organization's configuration changed or was disabled.");
  // Returns the freshly loaded profile, not the stored clone.
  return current;
 }
 internal static IDisposable Enter(OrganizationProfile organization,GmailArchiveJobState job)
 {var approved=Restore(job)??throw new UnauthorizedAccessException("This job has no saved background approval.");if(organization.Id!=approved.Id)throw new UnauthorizedAccessException("Archive organization mismatch.");
  return GmailArchiveExecutionAuthorization.EnterApprovedJob(approved,job);
 }
 /// <summary>
 /// Properties missing from the stored JSON take these default values when deserialized.
 /// </summary>
 sealed record Approval(string JobId,string OrganizationId,string Source,string Target,string Root,OrganizationProfile Organization,string GroupTarget="",bool MailboxEnabled=true,string GroupDirectoryId="",string[]? SelectedLabelIds=null,bool ConvertAfterCompletion=false,string SourceDirectoryId="",bool ConversionAllowErrors=false);
}

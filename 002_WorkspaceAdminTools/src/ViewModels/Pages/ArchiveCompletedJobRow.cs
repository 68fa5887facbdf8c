/*
 * A view-model row for one finished Gmail archive job. It turns the job's state into display text
 * and flags that gate commands, and it runs the row's actions: converting the source user,
 * exporting failures, retrying group imports, testing access and opening details or guides. Each
 * command first checks again that the active organization still owns the job, because a click can
 * arrive after an organization switch. The conversion runs in a fixed order: prepare, confirm in a
 * dialog, then approve. An organization generation check follows each await, and change
 * notifications are raised at the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class ArchiveCompletedJobRow : ObservableObject
{
    /// <summary>
    /// The job state is read live on every property get, and no change notification is raised for
    /// it except after a conversion approval.
    /// </summary>
    private readonly GmailArchiveJobState job;
    /// <summary>
    /// Optional check keyed by JobId; when it is null, the `is not true` test treats the conversion
    /// as not running.
    /// </summary>
    private readonly Func<string, bool>? isConversionRunning;
    public ArchiveCompletedJobRow(GmailArchiveJobState job, Func<string, bool>? isConversionRunning = null) { this.job = job; this.isConversionRunning = isConversionRunning; }
    /// <summary>
    /// Conversion needs a group target, a conversion state other than Completed, no running
    /// conversion, a terminal job status, and both the suspend-users and change-groups permissions.
    /// </summary>
    public bool CanConvertUser => job.GroupTarget.Length > 0 && job.ConversionState is not "Completed" && isConversionRunning?.Invoke(job.JobId) is not true && GmailArchiveJobHistory.IsTerminal(job.Status) && OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersSuspend) && OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange);
    public string ConversionActionLabel => job.SourceUserDeleted ? "Finish group address change" : "Delete user & use address for group";
    public bool HasConversionStatus => job.ConversionState is not "Not requested";
    /// <summary>
    /// For example, state "Failed", detail "quota" and a next attempt give "Failed · quota · Next
    /// attempt 3:05 PM". With no next attempt, the last segment is dropped.
    /// </summary>
    public string ConversionStatus => job.ConversionState is "Not requested" ? "" : $"{job.ConversionState} · {job.ConversionDetail}{(job.ConversionNextAttemptAt is { } next ? $" · Next attempt {next.ToLocalTime():t}" : "")}";
    [RelayCommand]
    private async Task ConvertUser()
    {
        // The command may run after the state has changed, so the guard is checked again at
        // execution.
        if (!OwnsJob || !CanConvertUser) return;
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null) return;
        // A snapshot of the organization generation, compared after each await so that work
        // started before an organization switch stops instead of acting in the new view.
        var generation = OrganizationViewIsolation.Generation;
        try
        {
            var manager = GmailArchiveJobManager.Instance;
            await manager.PrepareManualConversionAsync(org, job.JobId);
            if (generation != OrganizationViewIsolation.Generation) return;
            // The number of unresolved message IDs is put into the warning so the admin sees how
            // much may be lost.
            var unresolved = GmailArchiveFailureExport.UnresolvedMessageIds(job).Length;
            var impact = job.SourceUserDeleted
                ? "The source user is already deleted. Finish assigning its email as the existing archive group's primary address."
                : $"Delete the Google user {job.Source}, including original Gmail, Drive and other account data, then assign this email as the primary address of {job.GroupTarget}. {unresolved:N0} failed or uncertain message(s) are recorded. Any unarchived messages or other account data can be lost. Export failed emails and review the archive first.";
            if (!await DialogService.ConfirmHighImpactAsync(job.SourceUserDeleted ? "Finish archive group address change?" : "Delete archived user and reassign email?", org.DisplayName, job.Source, impact, job.SourceUserDeleted ? "Finish address change" : "Delete user and reassign", "This is an explicit manual action. Existing group history is retained. The original user account will not be recreated automatically.")) return;
            if (generation != OrganizationViewIsolation.Generation) return;
            // Approval happens only after confirmation and a second generation check. The
            // notifications that follow make ConversionStatus and CanConvertUser re-evaluate.
            await manager.ApproveManualConversionAsync(org, job.JobId);
            OnPropertyChanged(nameof(ConversionStatus));
            OnPropertyChanged(nameof(CanConvertUser));
        }
        catch (Exception ex) { await DialogService.ShowAsync("Archive conversion needs attention", ex.Message); }
    }
    public bool CanExportFailures => GmailArchiveFailureExport.MessageIds(job).Length > 0;
    [RelayCommand]
    private async Task ExportFailures()
    {
        if (!OwnsJob) return;
        // Cancelling the export is swallowed silently. Any other error is shown in a dialog.
        try { await DialogService.ExportArchiveFailuresAsync(job); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await DialogService.ShowAsync("Email export failed", ex.Message); }
    }
    /// <summary>
    /// Retry is offered only when group import failed, was not cancelled, and recorded at least one
    /// failure.
    /// </summary>
    public bool CanRetryGroup => job.Group.Status is "Failed" && !job.GroupCancelled && job.Group.Failures.Count > 0;
    [RelayCommand]
    private async Task RetryGroup()
    {
        if (!OwnsJob || !CanRetryGroup) return;
        // Builds a temporary run row from this job and hands off to its destination command with
        // "Group:Resume", so the resume follows the same path as a running job.
        var runRow = new ArchiveGroupRunRow(job.JobId);
        runRow.Update(job, false);
        await runRow.ControlDestinationCommand.ExecuteAsync("Group:Resume");
    }
    public string Title => job.Source;
    /// <summary>
    /// Empty parts are filtered out. For example, mailbox enabled with Target "a", Root "r" and
    /// group address "g" gives "a · r + g".
    /// </summary>
    public string Destination => string.Join(" + ", new[] { job.MailboxEnabled ? job.Target + " · " + job.Root : "", job.GroupAddressForAccess }.Where(static value => value.Length > 0));
    /// <summary>
    /// Relabels the failure statuses. The error count adds mailbox failures to group failures, and
    /// the unconfirmed count adds both pending ID sets. Mailbox and group segments appear only when
    /// those features are in use.
    /// </summary>
    public string Result => (job.Status is "CompletedWithFailures" ? "Completed with errors" : job.Status is "Failed" ? "Stopped with errors" : job.Status) + " · " + job.FinishedAt?.ToLocalTime().ToString("g") + " · " + string.Join(" · ", new[] { job.MailboxEnabled ? $"{job.Completed:N0} mailbox copies" : "", job.GroupTarget.Length > 0 ? $"{job.Group.ProcessedCount:N0} group imports" : "", $"Errors: {GmailArchiveJobMetrics.MailboxFailed(job) + job.Group.Failures.Count:N0}", $"{job.PendingMessageIds.Count + job.HistoryPendingGroupMessageIds.Count:N0} unconfirmed" }.Where(static value => value.Length > 0));
    public bool HasGroupAccess => !string.IsNullOrWhiteSpace(job.GroupTarget);
    [RelayCommand]
    private async Task ArchiveAccess()
    {
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org != null && OwnsJob && HasGroupAccess) await DialogService.ShowArchiveAccessTestAsync(org, job);
    }
    public bool CanTestGroupHistory => GmailArchiveHistoryAccess.CanTest(job);
    /// <summary>
    /// Evaluated at call time against the current active organization ID, so a command bound before
    /// a switch fails this check.
    /// </summary>
    private bool OwnsJob => GmailArchiveOrganizationView.BelongsTo(OrganizationContextService.Instance.Current.ActiveOrganization?.Id, job);
    [RelayCommand]
    private async Task Details()
    {
        // Re-check the row's own organization, so a pre-switch click cannot open it in the successor view.
        if (OwnsJob) await DialogService.ShowArchiveDetailsAsync(job);
    }
    [RelayCommand]
    private async Task TestAccess()
    {
        // CanExecute can be stale after an organization switch; re-resolve the profile at execution
        // and verify the row still belongs to it.
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org != null && OwnsJob && CanTestGroupHistory)
            await DialogService.ShowArchiveAccessTestAsync(org, job);
    }
    [RelayCommand]
    private async Task UserInstructions()
    {
        if (OwnsJob)
            await DialogService.ShowArchiveUserGuideAsync(job.GroupAddressForAccess);
    }
}

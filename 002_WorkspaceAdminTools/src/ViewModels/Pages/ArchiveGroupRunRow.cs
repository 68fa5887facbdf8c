/*
 * Presents one archive job, which copies a source to a mailbox and/or a group, as a bindable row.
 * Update takes a job snapshot, keeps it in _job, and recomputes the progress text, percentages and
 * the flags that enable pause, resume, cancel and retry. The relay commands read that stored
 * snapshot and the active organization, return early unless the job belongs to that organization,
 * and then open dialogs or forward control requests to the job manager. Until Update has run, _job
 * is null and every command except UserInstructions does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq; using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class ArchiveGroupRunRow(string jobId) : ObservableObject
{
    public string JobId { get; } = jobId;
    /// <summary>
    /// False when no job is set or when the group status is Completed, Failed or Cancelled; only
    /// the group status is checked, not the mailbox status.
    /// </summary>
    public bool IsActive => _job is { Group.Status: not ("Completed" or "Failed" or "Cancelled") };
    private string _groupEmail = "";
    /// <summary>
    /// Last snapshot given to Update; the commands act on this copy rather than fetching the job
    /// again.
    /// </summary>
    private GmailArchiveJobState? _job;
    [ObservableProperty] private bool _canTestGroupHistory;
    [ObservableProperty] private string _sourceName = "", _mailboxAddress = "", _groupAddress = "",
                                       _mailboxStopLabel = "Stop mailbox", _groupResumeLabel = "Resume group";
    [ObservableProperty] private bool _canRetryGroup;
    [ObservableProperty] private bool _canPauseMailbox, _canResumeMailbox, _canCancelMailbox, _canPauseGroup, _canResumeGroup, _canCancelGroup, _canPauseAny, _canResumeAny, _canCancel;
    [ObservableProperty] private string _destination = "", _progress = "";
    [ObservableProperty] private double _percent;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _showMailbox, _showGroup;
    [ObservableProperty] private double _mailboxPercent, _groupPercent;
    [ObservableProperty] private string _mailboxText = "", _groupText = "";

    [RelayCommand]
    private async Task ArchiveAccess()
    {
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null) return;
        // Unlike TestAccess, this only requires a non-empty group target; both open the same
        // access-test dialog.
        var job = _job; if (job is null || !GmailArchiveOrganizationView.BelongsTo(org.Id, job) || job.GroupTarget.Length == 0) return;
        await DialogService.ShowArchiveAccessTestAsync(org, job);
    }
    [RelayCommand]
    private async Task TestAccess()
    {
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null) return;
        var job = _job; if (job is null || !GmailArchiveOrganizationView.BelongsTo(org.Id, job) || !GmailArchiveHistoryAccess.CanTest(job)) return;
        await DialogService.ShowArchiveAccessTestAsync(org, job);
    }
    [RelayCommand]
    private async Task Details()
    {
        var job = _job; if (job is null) return;
        if (!GmailArchiveOrganizationView.BelongsTo(OrganizationContextService.Instance.Current.ActiveOrganization?.Id, job)) return;
        await DialogService.ShowArchiveDetailsAsync(job);
    }
    [RelayCommand]
    private async Task UserInstructions() => await DialogService.ShowArchiveUserGuideAsync(_groupEmail);

    [RelayCommand]
    private async Task ControlDestination(string? control)
    {
        // The parameter is expected as "Destination:Action", e.g. "Group:Resume" splits into
        // ["Group", "Resume"]; null or any other number of parts is ignored.
        var parts = control?.Split(':');
        if (parts is not { Length: 2 }) return;
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null || _job is not { } job || !GmailArchiveOrganizationView.BelongsTo(org.Id, job)) return;
        // Resuming a Failed group is really a retry of its failed imports, so the user must
        // confirm first; declining returns without sending anything.
        if (parts[0] is "Group" && parts[1] is "Resume" && job.Group.Status is "Failed" &&
            !await DialogService.ConfirmAsync("Retry failed group messages?",
                "Retry only unsuccessful group imports. Successful imports remain checkpointed and will be skipped. Some failures may require fixing the message or group configuration first.",
                confirmText: "Retry failed messages"))
            return;
        // The destination part is lower-cased into the message, e.g. "Mailbox" gives "Stop mailbox
        // copying".
        if (parts[1] is "Cancel" && !await DialogService.ConfirmAsync($"Cancel archive destination?", $"Stop {parts[0].ToLowerInvariant()} copying for this archive. Copied messages and checkpoints are retained. Cancelled copying cannot resume.", confirmText: "Cancel copying"))
            return;
        // Checked again after the awaited dialog, because the active organization can change while
        // the dialog is open; the request is then dropped rather than sent while another
        // organization is active.
        if (OrganizationContextService.Instance.Current.ActiveOrganization?.Id != org.Id) return;
        // Errors from the job manager are shown to the user instead of escaping the command.
        try { GmailArchiveJobManager.Instance.ControlDestination(org, job.JobId, parts[0], parts[1]); }
        catch (Exception ex) { await DialogService.ShowAsync("Archive could not be updated", ex.Message); }
    }

    [RelayCommand]
    private async Task CancelJob()
    {
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null || _job is not { } job || !GmailArchiveOrganizationView.BelongsTo(org.Id, job)) return;
        if (!await DialogService.ConfirmAsync("Cancel archive?", "Stop this archive and retain all copied messages and saved checkpoints.", confirmText: "Cancel archive")) return;
        if (OrganizationContextService.Instance.Current.ActiveOrganization?.Id != org.Id) return;
        try { GmailArchiveJobManager.Instance.CancelJob(org, job.JobId); }
        catch (Exception ex) { await DialogService.ShowAsync("Archive could not be cancelled", ex.Message); }
    }

    /// <summary>
    /// Turns a raw state into row text. At 99% or more, Failed and CompletedWithFailures both read
    /// "Complete with a few failures"; e.g. Failed at 40% gives "Stopped — review details". Unknown
    /// states are shown unchanged.
    /// </summary>
    private static string DestinationStatus(string state, double percent) => state switch
    {
        "Completed" => "Complete",
        "CompletedWithFailures" => percent >= 99 ? "Complete with a few failures" : "Complete with failures",
        "Failed" => percent >= 99 ? "Complete with a few failures" : "Stopped — review details",
        "Running" or "GroupImporting" => "Running",
        "RetryScheduled" => "Waiting to retry remaining messages",
        "Paused" => "Paused",
        "Pausing" => "Pausing",
        "Queued" => "Queued — waiting for a worker",
        "Waiting" => "Queued for group import",
        _ => state
    };
    public void Update(GmailArchiveJobState job, bool queuePaused = false)
    {
        // This CanCancel value is provisional; it is recomputed from the per-destination flags
        // further down.
        _job = job; CanCancel = job.Status is not ("Completed" or "CompletedWithFailures" or "Cancelled" or "Failed" or "Cancelling");
        CanTestGroupHistory = GmailArchiveHistoryAccess.CanTest(job);
        _groupEmail = job.GroupTarget;
        SourceName = job.Source; MailboxAddress = job.Target; GroupAddress = job.GroupTarget;
        ShowMailbox = job.MailboxEnabled; ShowGroup = job.GroupTarget.Length > 0;
        MailboxPercent = GmailArchiveJobMetrics.MailboxPercent(job);
        // E.g. 250 processed of 1000 total gives 25. A zero total gives 0 instead of dividing by
        // zero, and the clamp keeps the result within 0–100.
        GroupPercent = job.Total == 0 ? 0 : Math.Clamp(100.0 * job.Group.ProcessedCount / job.Total, 0, 100);
        var mailboxState = DestinationStatus(job.Status, MailboxPercent);
        var groupState = DestinationStatus(job.Group.Status, GroupPercent);
        // Later overrides win, so the mailbox label takes precedence as Cancelled, then
        // Paused/Pausing, then finished, then the mapped status.
        if (job.MailboxFinished) mailboxState = GmailArchiveJobMetrics.MailboxFailed(job) > 0 ? "Complete with a few failures" : "Complete";
        if (job.MailboxPaused) mailboxState = job.Status == "Pausing" ? "Pausing" : "Paused";
        if (job.MailboxCancelled) mailboxState = "Cancelled";
        // A group pause flag only relabels the group while its status is not Completed, Failed or
        // Cancelled.
        if (job.GroupPaused && job.Group.Status is not ("Completed" or "Failed" or "Cancelled")) groupState = job.Group.Status == "Pausing" ? "Pausing" : "Paused";
        if (job.GroupCancelled) groupState = "Cancelled";
        CanCancelMailbox = ShowMailbox && !job.MailboxFinished && !job.MailboxCancelled;
        // Resume is offered when the mailbox is paused, the whole queue is paused, or the job is
        // Paused or Interrupted; pause is offered only when resume is not.
        CanResumeMailbox = CanCancelMailbox && ((job.MailboxPaused || queuePaused) || job.Status is "Paused" or "Interrupted");
        CanPauseMailbox = CanCancelMailbox && !CanResumeMailbox;
        CanCancelGroup = ShowGroup && !job.GroupCancelled && job.Group.Status is not ("Completed" or "Failed" or "Cancelled");
        CanResumeGroup = CanCancelGroup && (job.GroupPaused || queuePaused || job.Group.Status == "Paused");
        // A Failed group cannot be cancelled, so the line above leaves resume off; retry is
        // allowed only when failures are recorded and the group was not cancelled.
        CanRetryGroup = ShowGroup && !job.GroupCancelled && job.Group.Status == "Failed" && job.Group.Failures.Count > 0;
        // A retry is exposed through the group resume action, which is why ControlDestination
        // confirms Group:Resume on a Failed group.
        CanResumeGroup = CanResumeGroup || CanRetryGroup;
        GroupResumeLabel = CanRetryGroup ? "Retry failed group messages" : "Resume group";
        CanPauseGroup = CanCancelGroup && !CanResumeGroup;
        CanPauseAny = CanPauseMailbox || CanPauseGroup;
        CanResumeAny = CanResumeMailbox || CanResumeGroup;
        CanCancel = CanCancelMailbox || CanCancelGroup;
        // While the queue is paused, a Queued or RetryScheduled mailbox reads as paused with its
        // retries kept.
        if (queuePaused && job.Status is "Queued" or "RetryScheduled") mailboxState = "Paused — retries saved";
        // Near 100%, stopping mainly ends the remaining retries, so the button label changes.
        MailboxStopLabel = MailboxPercent >= 99 ? "Stop retries" : "Stop mailbox";
        MailboxText = $"{mailboxState} · {MailboxPercent:F1}% · {job.Completed:N0} of {job.Total:N0} copied";
        if (job.Group.Status == "RetryScheduled" && job.Group.NextAttemptAt is { } gNext) groupState = $"Automatic retry at {gNext.ToLocalTime():t}";
        // This runs after MailboxText is built, so the retry time appears in Status but not in
        // MailboxText.
        if (job.Status == "RetryScheduled" && job.NextAttemptAt is { } next && !queuePaused) mailboxState = $"Automatic retry at {next.ToLocalTime():t}";
        GroupText = $"{groupState} · {GroupPercent:F1}% · {job.Group.ProcessedCount:N0} / {job.Total:N0} imported · {job.Group.Failures.Count:N0} failed";
        // Both states are shown, with prefixes, only when both destinations are shown; otherwise
        // only the visible one is used.
        Status = ShowMailbox && ShowGroup ? "Mailbox: " + mailboxState + " · Group: " + groupState : ShowMailbox ? mailboxState : groupState;
        if (job.RequestedImmediately) Status = "⚡ Run immediately · " + Status;
        // Empty targets are dropped before joining, e.g. "src → box@x + group@x", or "src →
        // group@x" when the mailbox is hidden.
        Destination = job.Source + " → " + string.Join(" + ", new[] { ShowMailbox ? job.Target : "", job.GroupTarget }.Where(x => x.Length > 0));
        // Filled only while the mailbox is waiting to retry; otherwise it is cleared.
        Progress = job.Status == "RetryScheduled"
            ? $"Mailbox retries: {GmailArchiveJobMetrics.MailboxFailed(job):N0} failed · {job.PendingMessageIds.Count:N0} awaiting confirmation" + (job.NextAttemptAt is { } nextAttempt ? $" · Next attempt {nextAttempt.ToLocalTime():g}" : "")
            : "";
        // The main percent follows the mailbox percent only, even when a group is also shown.
        Percent = MailboxPercent;
    }
}

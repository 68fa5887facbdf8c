/*
 * Keeps an append-only journal of archive checkpoints, one JSON object per line, and rebuilds a
 * job's in-memory state from it. AppendAsync serializes a checkpoint and forces it to disk. Replay
 * first cuts off any half-written last line, then passes each line through Apply. Apply locks the
 * job and sends the checkpoint down one of four paths: recovery marker, discovery page, group
 * destination or mailbox. After replay, the job's Completed and Failed counters are recomputed
 * from the rebuilt sets rather than taken from the journal.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public static class GmailArchiveCheckpointJournal
{
    public static async Task AppendAsync(string path, GmailArchiveCheckpoint checkpoint)
    {
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        // Permissions are tightened right after FileMode.Append creates or opens the file, before
        // any checkpoint bytes are written to it.
        LocalStoragePermissions.RestrictFile(path);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(checkpoint) + "\n"));
        // Flush(true) pushes the bytes through OS buffers to the disk, so a checkpoint that has
        // been written survives a crash; Replay treats a last line without "\n" as torn.
        stream.Flush(true);
    }
    /// <summary>
    /// Locks on the job object itself, so other code that mutates the same job must lock that same
    /// object to avoid interleaving with a checkpoint.
    /// </summary>
    public static void Apply(GmailArchiveJobState job, GmailArchiveCheckpoint cp)
    { lock (job) ApplyCore(job, cp); }

    private static void ApplyCore(GmailArchiveJobState job, GmailArchiveCheckpoint cp)
    {
        // A recovery-marker checkpoint only moves the marker and returns; any other fields it
        // carries are ignored.
        if (cp.LastRecoveryMessageId is not null)
        { job.LastRecoveryMessageId = cp.LastRecoveryMessageId; return; }
        if (cp.DiscoveryPage)
        {
            foreach (var id in cp.DiscoveredIds ?? Array.Empty<string>()) job.DiscoveredMessageIds.Add(id);
            job.DiscoveryPageToken = cp.NextPageToken;
            if (cp.RestartDiscovery) job.DiscoveryLabelIndex = 0;
            else if (cp.DiscoveryLabelIndex is { } discoveryLabelIndex) job.DiscoveryLabelIndex = discoveryLabelIndex;
            // Example: 3 selected labels, index 3, empty token gives complete; index 2 gives
            // incomplete. With no labels selected, an empty token alone is enough, and a restart
            // always clears completion.
            job.DiscoveryComplete = !cp.RestartDiscovery && string.IsNullOrEmpty(cp.NextPageToken)
                && (job.SelectedLabels.Count == 0 || job.DiscoveryLabelIndex >= job.SelectedLabels.Count);
            return;
        }
        if (cp.Destination == "Group")
        {
            if (cp.ConfirmationChecks is { } groupChecks) job.Group.ConfirmationChecks[cp.MessageId] = groupChecks;
            if (cp.UncertaintyWarning is not null) job.Group.UncertaintyWarnings[cp.MessageId] = cp.UncertaintyWarning;
            // Retrying an uncertain group message drops its upload, failure and check count so it
            // is attempted afresh, but keeps the warning recorded just above.
            if (cp.RetryUncertain)
            {
                job.Group.Uploads.TryRemove(cp.MessageId, out _);
                job.Group.Failures.Remove(cp.MessageId);
                job.Group.ConfirmationChecks.Remove(cp.MessageId);
                return;
            }
            if (cp.RecoveryDetails is not null) job.Group.RecoveredMessages[cp.MessageId] = cp.RecoveryDetails;
            // The retry time only moves later: if 10:05 is already set, a checkpoint with 10:02
            // leaves it at 10:05.
            if (cp.RetryAt is { } gr && (job.Group.NextAttemptAt is null || job.Group.NextAttemptAt < gr)) job.Group.NextAttemptAt = gr;
            // A new upload record starts confirmation over, so the old check count is dropped.
            if (cp.Upload is not null) { job.Group.Uploads[cp.MessageId] = cp.Upload; job.Group.ConfirmationChecks.Remove(cp.MessageId); }
            if (cp.Success)
            {
                job.Group.CompletedMessageIds.Add(cp.MessageId);
                job.Group.Uploads.TryRemove(cp.MessageId, out _);
                job.Group.Failures.Remove(cp.MessageId);
                job.Group.LastSuccessAt = DateTimeOffset.UtcNow;
            }
            else if (cp.Error is not null) job.Group.Failures[cp.MessageId] = cp.Error;
            return;
        }
        if (cp.ConfirmationChecks is { } checks) job.ConfirmationChecks[cp.MessageId] = checks;
        if (cp.UncertaintyWarning is not null) job.UncertaintyWarnings[cp.MessageId] = cp.UncertaintyWarning;
        if (cp.RetryUncertain)
        {
            job.PendingMessageIds.Remove(cp.MessageId);
            job.Failures.Remove(cp.MessageId);
            job.ConfirmationChecks.Remove(cp.MessageId);
            return;
        }
        // A plain pending checkpoint, with no error and no check count, resets the message's
        // confirmation count.
        if (cp.Pending && cp.Error is null && cp.ConfirmationChecks is null) job.ConfirmationChecks.Remove(cp.MessageId);
        if (cp.Success) job.ConfirmationChecks.Remove(cp.MessageId);
        if (cp.RetryAt is { } retryAt && (job.NextAttemptAt is null || job.NextAttemptAt < retryAt)) job.NextAttemptAt = retryAt;
        if (cp.Pending)
        {
            job.PendingMessageIds.Add(cp.MessageId);
            if (cp.Error is not null) job.Failures[cp.MessageId] = cp.Error;
            return;
        }
        // Any non-pending checkpoint takes the message out of the pending set, whether or not it
        // succeeded.
        job.PendingMessageIds.Remove(cp.MessageId);
        if (cp.Success) { job.CompletedMessageIds.Add(cp.MessageId); job.Failures.Remove(cp.MessageId); }
        else if (cp.Error is not null) job.Failures[cp.MessageId] = cp.Error;
    }

    public static void Replay(string path, GmailArchiveJobState job)
    {
        if (!File.Exists(path)) return;
        var bytes = File.ReadAllBytes(path);
        // A last byte other than a newline means the final append was cut short. Truncating to
        // just past the last newline drops only that partial record; with no newline at all,
        // LastIndexOf gives -1 and the file is emptied.
        if (bytes.Length > 0 && bytes[^1] != '\n')
        {
            int length = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            using var repair = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read);
            repair.SetLength(length);
            repair.Flush(true);
        }
        foreach (var line in File.ReadLines(path))
        {
            // A line that deserializes to null is skipped without changing the job.
            try { if (JsonSerializer.Deserialize<GmailArchiveCheckpoint>(line) is { } cp) Apply(job, cp); }
            catch (JsonException)
            {
                // A malformed line stops replay at that point; later checkpoints are not applied
                // and the job is flagged for review.
                job.Status = "NeedsReview";
                job.Summary = "Archive checkpoint journal is incomplete. Reconcile it before resuming.";
                break;
            }
        }
        // Mailbox jobs count mailbox copies; group-only jobs count completed group messages.
        // Failures from both sides are added together.
        job.Completed = job.MailboxEnabled ? GmailArchiveJobMetrics.MailboxCopied(job) : job.Group.CompletedMessageIds.Count;
        job.Failed = GmailArchiveJobMetrics.MailboxFailed(job) + job.Group.Failures.Count;
    }
}

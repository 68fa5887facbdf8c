/*
 * Deletes the journal file kept beside an archive job snapshot, but only when the in-memory job
 * and the snapshot reread from disk both describe the same fully finished job. TryCompact checks
 * the job with IsCompletedConsistent, then requires the snapshot to match its id, pass the same
 * check and hold equal completed and discovered ID sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Admin;

internal static class ArchiveCompletedJournalCompaction
{
    internal static bool TryCompact(string snapshotPath, GmailArchiveJobState job)
    {
        if (!IsCompletedConsistent(job) || !File.Exists(snapshotPath))
        {
            return false;
        }

        var fullSnapshot = JsonSerializer.Deserialize<GmailArchiveJobState>(File.ReadAllText(snapshotPath));
        if (fullSnapshot is null ||
            fullSnapshot.JobId != job.JobId ||
            !IsCompletedConsistent(fullSnapshot) ||
            !fullSnapshot.CompletedMessageIds.SetEquals(job.CompletedMessageIds) ||
            !fullSnapshot.Group.CompletedMessageIds.SetEquals(job.Group.CompletedMessageIds) ||
            !fullSnapshot.DiscoveredMessageIds.SetEquals(job.DiscoveredMessageIds))
        {
            return false;
        }

        var journalPath = snapshotPath + ".journal";
        if (File.Exists(journalPath))
        {
            File.Delete(journalPath);
        }

        return true;
    }

    /// <summary>
    /// Requires no pending IDs, uploads or failures, and every discovered ID finished on each side
    /// in use: the mailbox only when MailboxEnabled, the group only when GroupTarget is non-empty.
    /// </summary>
    internal static bool IsCompletedConsistent(GmailArchiveJobState value) =>
        value.Status == "Completed" &&
        value.CheckpointVersion > 0 &&
        value.DiscoveryComplete &&
        (value.GroupTarget.Length == 0 || value.Group.Status == "Completed") &&
        value.PendingMessageIds.Count == 0 &&
        value.Group.Uploads.IsEmpty &&
        value.Failures.Count == 0 && value.Group.Failures.Count == 0 &&
        value.DiscoveredMessageIds.All(id =>
            (!value.MailboxEnabled || value.CompletedMessageIds.Contains(id)) &&
            (value.GroupTarget.Length == 0 || value.Group.CompletedMessageIds.Contains(id)));
}

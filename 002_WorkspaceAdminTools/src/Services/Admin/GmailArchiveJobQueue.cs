/*
 * Holds the scheduler's queue state and derives mailbox progress counts from a job's ID sets. Each
 * metric locks the job while it reads the job's collections. MailboxPercent calls MailboxCopied
 * inside its own lock, which works because a C# lock can be re-entered by the same thread.
 */
using System.Text.Json;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class GmailArchiveQueueState
{
	public int Version { get; set; } = 1;
	public List<string> QueuedJobIds { get; set; } = [];
	public List<string> ResumeJobIds { get; set; } = [];
	public string? CurrentJobId { get; set; }
	public List<string> ImmediateJobIds { get; set; } = [];
	public List<string> BackgroundGroupJobIds { get; set; } = [];
	public List<string> RecentGroupJobIds { get; set; } = [];
	public int MaximumConcurrentGroups { get; set; } = 2;
	public bool Paused { get; set; } = true;
}

internal static class GmailArchiveJobMetrics
{
	public static bool HasCurrentWork(GmailArchiveJobState job) =>
		(job.MailboxEnabled && !job.MailboxFinished && !job.MailboxCancelled && job.Status is not ("Completed" or "CompletedWithFailures" or "Failed" or "Cancelled" or "Cleared")) ||
		(job.GroupTarget.Length > 0 && !job.GroupCancelled && job.Group.Status is not ("Completed" or "Failed" or "Cancelled"));

	public static int MailboxCopied(GmailArchiveJobState job)
	{
		lock (job)
		{
			if (job.CompletedMessageIds.Count == 0 && job.DiscoveredMessageIds.Count == 0) return job.Completed;
			// After discovery, only completed IDs that were also discovered count: discovered
			// {a,b,c} and completed {a,d} give 1. With no IDs tracked, as in a history snapshot,
			// the stored Completed count is used.
			return job.DiscoveryComplete ? job.DiscoveredMessageIds.Count(job.CompletedMessageIds.Contains) : job.CompletedMessageIds.Count;
		}
	}
	public static double MailboxPercent(GmailArchiveJobState job)
	{
		lock (job)
		{
			int copied = MailboxCopied(job);
			// Stays at 99.9 until every message is copied and none await confirmation, so 200 of
			// 200 with one pending gives 99.9.
			return job.Total <= 0 ? 0 : Math.Clamp(100.0 * copied / job.Total, 0, copied < job.Total || job.PendingMessageIds.Count > 0 ? 99.9 : 100);
		}
	}
	/// <summary>
	/// Counts failures that are not pending and, once discovery is complete, belong to discovered
	/// messages.
	/// </summary>
	public static int MailboxFailed(GmailArchiveJobState job) { lock (job) return job.Failures.Keys.Count(id => !job.PendingMessageIds.Contains(id) && (!job.DiscoveryComplete || job.DiscoveredMessageIds.Contains(id))); }
}

internal sealed record GmailArchiveSchedulerHeartbeat(int ProcessId, DateTime ProcessStartedAt, DateTimeOffset At);

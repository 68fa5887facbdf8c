/*
 * Turns Gmail archive job states into redacted history records on disk and reads them back for one
 * organization. Record writes a Snapshot of a finished job into a history subfolder. Read first
 * copies finished job files found at the folder root into that subfolder through Record. It then
 * returns history entries from the last 30 days that are not in the active set, newest first.
 * Details builds the text view of a live or recorded job and retries when the job's collections
 * change while it reads them.
 */
using System.Text.Json;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Stored in GmailArchiveGroupState.Uploads, keyed by source message ID. History keeps only the
/// keys, so the session URI is never written to a record.
/// </summary>
public sealed record GmailArchiveUpload(string SessionUri, string Sha256, int Length);

public sealed class GmailArchiveGroupState
{
	public HashSet<string> CompletedMessageIds { get; set; } = new(StringComparer.Ordinal);
	public int ProcessedCount { get; set; }
	public Dictionary<string, string> UncertaintyWarnings { get; set; } = new(StringComparer.Ordinal);
	public Dictionary<string, string> RecoveredMessages { get; set; } = new(StringComparer.Ordinal);
	public Dictionary<string, string> Failures { get; set; } = new(StringComparer.Ordinal);
	public int SkippedDuplicates { get; set; }
	/// <summary>
	/// Starts as "Waiting". HasCurrentWork treats the group as still running until this becomes
	/// Completed, Failed or Cancelled.
	/// </summary>
	public string Status { get; set; } = "Waiting";
	public string Activity { get; set; } = string.Empty;
	/// <summary>
	/// Upload entries still present when a job is recorded show up in history as group imports
	/// awaiting confirmation.
	/// </summary>
	public System.Collections.Concurrent.ConcurrentDictionary<string, GmailArchiveUpload> Uploads { get; set; } = new(StringComparer.Ordinal);
	public Dictionary<string, int> ConfirmationChecks { get; set; } = new(StringComparer.Ordinal);
	public int RetryCount { get; set; }
	public DateTimeOffset? NextAttemptAt { get; set; }
	public DateTimeOffset? LastSuccessAt { get; set; }
	public DateTimeOffset? FinishedAt { get; set; }
	public long BytesStaged { get; set; }
}

internal static class GmailArchiveHistoryAccess
{
	/// <summary>
	/// True only when the job has a group target, has started, and its group has processed or
	/// completed at least one message.
	/// </summary>
	public static bool CanTest(GmailArchiveJobState job) => job.GroupTarget.Length > 0 && job.StartedAt.HasValue && (job.Group.ProcessedCount > 0 || job.Group.CompletedMessageIds.Count > 0);
}

internal static class GmailArchiveJobHistory
{
	/// <summary>
	/// These are the only statuses that Record and Read accept. "Cleared" is not among them, so
	/// such a job is never written to or returned from history.
	/// </summary>
	internal static bool IsTerminal(string status) => status is "Completed" or "CompletedWithFailures" or "Failed" or "Cancelled";
	/// <summary>
	/// Copies a job into a new state for history. Summary, failure reasons and group activity pass
	/// through SensitiveDataSanitizer.Redact. Completed and Failed are stored as computed counts,
	/// while the mailbox ID sets and upload entries are left out, so later views fall back to the
	/// stored Completed. Group.ProcessedCount takes the larger of the counter and the completed ID
	/// count, so 40 and 42 give 42. A missing FinishedAt becomes the current UTC time.
	/// </summary>
	internal static GmailArchiveJobState Snapshot(GmailArchiveJobState job) => new()
	{
		JobId = job.JobId,
		OrganizationId = job.OrganizationId,
		OrganizationName = job.OrganizationName,
		Source = job.Source,
		Target = job.Target,
		MailboxEnabled = job.MailboxEnabled,
		GroupTarget = job.GroupTarget,
		GroupDirectoryId = job.GroupDirectoryId,
		ConvertAfterCompletion = job.ConvertAfterCompletion,
		ConversionAllowErrors = job.ConversionAllowErrors,
		SourceDirectoryId = job.SourceDirectoryId,
		Root = job.Root,
		Status = job.Status,
		Total = job.Total,
		Completed = GmailArchiveJobMetrics.MailboxCopied(job),
		Failed = GmailArchiveJobMetrics.MailboxFailed(job) + job.Group.Failures.Count,
		CreatedAt = job.CreatedAt,
		StartedAt = job.StartedAt,
		FinishedAt = job.FinishedAt ?? DateTimeOffset.UtcNow,
		Summary = SensitiveDataSanitizer.Redact(job.Summary),
		UncertaintyWarnings = new(job.UncertaintyWarnings, StringComparer.Ordinal),
		Failures = job.Failures.ToDictionary(pair => pair.Key, pair => SensitiveDataSanitizer.Redact(pair.Value), StringComparer.Ordinal),
		PendingMessageIds = new(job.PendingMessageIds, StringComparer.Ordinal),
		SelectedLabels = job.SelectedLabels.ToList(),
		HistoryPendingGroupMessageIds = job.Group.Uploads.Keys.ToHashSet(StringComparer.Ordinal),
		SourceDeletionIntentSaved = job.SourceDeletionIntentSaved,
		SourceUserDeleted = job.SourceUserDeleted,
		ConversionState = job.ConversionState,
		ConversionDetail = job.ConversionDetail,
		ConvertedGroupAddress = job.ConvertedGroupAddress,
		ConversionNextAttemptAt = job.ConversionNextAttemptAt,
		Group = new()
		{
			UncertaintyWarnings = new(job.Group.UncertaintyWarnings, StringComparer.Ordinal),
			RecoveredMessages = new(job.Group.RecoveredMessages, StringComparer.Ordinal),
			ProcessedCount = Math.Max(job.Group.ProcessedCount, job.Group.CompletedMessageIds.Count),
			Status = job.Group.Status,
			Failures = job.Group.Failures.ToDictionary(pair => pair.Key, pair => SensitiveDataSanitizer.Redact(pair.Value), StringComparer.Ordinal),
			SkippedDuplicates = job.Group.SkippedDuplicates,
			Activity = SensitiveDataSanitizer.Redact(job.Group.Activity)
		}
	};
	/// <summary>
	/// Writes nothing unless the job is finished and its JobId parses as a 32-digit hex GUID, which
	/// keeps the ID usable as a file name inside history.
	/// </summary>
	internal static void Record(string folder, GmailArchiveJobState job)
	{
		if (!IsTerminal(job.Status) || !Guid.TryParseExact(job.JobId, "N", out _))
		{
			return;
		}
		string history = Path.Combine(folder, "history");
		Directory.CreateDirectory(history);
		LocalStoragePermissions.RestrictDirectory(history);
		// The random suffix gives concurrent writes of the same job separate temporary files.
		string destination = Path.Combine(history, job.JobId + ".json"), temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
		using (FileStream output = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			// Permissions are narrowed before any job data reaches the file.
			LocalStoragePermissions.RestrictFile(temporary);
			JsonSerializer.Serialize(output, Snapshot(job));
			// Flush(true) pushes the bytes to disk before the move below puts them under the final
			// name.
			output.Flush(true);
		}
		// Overwrites any earlier record of the same job, so the final name only ever receives a
		// fully written file.
		File.Move(temporary, destination, true);
	}
	internal static IReadOnlyList<GmailArchiveJobState> Read(string folder, string organizationId, ISet<string> activeIds, DateTimeOffset now)
	{
		if (!Directory.Exists(folder))
		{
			return [];
		}
		// One 30-day window serves both loops: root files are checked by last write time, history
		// entries by FinishedAt.
		DateTimeOffset cutoff = now.AddDays(-30);
		string history = Path.Combine(folder, "history");
		foreach (string filePath in Directory.EnumerateFiles(folder, "*.json"))
		{
			// Only root files named as a 32-digit hex GUID are considered; other JSON files in the
			// folder are ignored.
			if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(filePath), "N", out _) || File.GetLastWriteTimeUtc(filePath) < cutoff.UtcDateTime)
			{
				continue;
			}
			try
			{
				GmailArchiveJobState? job = JsonSerializer.Deserialize<GmailArchiveJobState>(File.ReadAllText(filePath));
				if (job is null || !IsTerminal(job.Status) || job.OrganizationId != organizationId)
				{
					continue;
				}
				// A root file without FinishedAt takes its last write time instead of the current
				// time Snapshot would give it, so it can still age out of the window.
				job.FinishedAt ??= (DateTimeOffset)File.GetLastWriteTimeUtc(filePath);
				// This runs on every Read and rewrites the history copy each time. The root file
				// stays in place.
				Record(folder, job);
			}
			catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
			{
			}
		}
		if (!Directory.Exists(history))
		{
			return [];
		}
		List<GmailArchiveJobState> jobs = [];
		foreach (string filePath in Directory.EnumerateFiles(history, "*.json"))
		{
			try
			{
				GmailArchiveJobState? job = JsonSerializer.Deserialize<GmailArchiveJobState>(File.ReadAllText(filePath));
				// A null FinishedAt fails both lifted comparisons, so such an entry is dropped, as
				// are entries dated after now and jobs listed in activeIds.
				if (job is not null && job.OrganizationId == organizationId && IsTerminal(job.Status) && job.FinishedAt >= cutoff && job.FinishedAt <= now && !activeIds.Contains(job.JobId))
				{
					jobs.Add(job);
				}
			}
			catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
			{
			}
		}
		return jobs.OrderByDescending(job => job.FinishedAt).ToArray();
	}
	internal static string Details(GmailArchiveJobState job)
	{
		for (int attempt = 0; attempt < 3; attempt++)
		{
			// Enumerating a dictionary or set while a running job changes it throws
			// InvalidOperationException. Formatting is therefore retried up to three times before
			// the fixed message below is returned.
			try { return FormatDetails(job); } catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { }
		}
		return "Message results are changing while this archive runs. Close and reopen details in a moment. The archive continues and its checkpoints are unchanged.";
	}

	private static string FormatDetails(GmailArchiveJobState job)
	{
		System.Text.StringBuilder text = new(); text.AppendLine($"{job.Source}\n{job.Status} · Job {job.JobId}");
		if (job.StartedAt is { } started) text.AppendLine("Started: " + started.ToLocalTime().ToString("g"));
		if (job.FinishedAt is { } finished) text.AppendLine("Finished: " + finished.ToLocalTime().ToString("g"));
		text.AppendLine($"Account conversion: {job.ConversionState} · {job.ConversionDetail}");
		text.AppendLine(job.Summary);
		text.AppendLine(job.SourceUserDeleted ? "The source user was deleted by the approved archive conversion. Archived copies are retained." : "The source account and original messages are unchanged.");
		// Snapshots carry no ID sets, so a history job shows its stored Completed count here.
		if (job.MailboxEnabled) text.AppendLine($"Mailbox: {job.Target} · {job.Root}\n{(job.CompletedMessageIds.Count == 0 && job.DiscoveredMessageIds.Count == 0 ? job.Completed : GmailArchiveJobMetrics.MailboxCopied(job)):N0} copied / {job.Total:N0}");
		if (job.GroupTarget.Length > 0) text.AppendLine($"Google Group: {job.GroupTarget}\n{job.Group.ProcessedCount:N0} imported / {job.Total:N0} · {job.Group.Status}\n{job.Group.Activity}");
		foreach ((string id, string message) in job.Group.RecoveredMessages.OrderBy(pair => pair.Key)) text.AppendLine($"\nRecovered group item {id}: {message}. Original MIME attached unchanged.");
		text.AppendLine("\nFailed messages (source Gmail message IDs; each destination is reported separately):");
		// Pending IDs are left out of this list because they appear below as awaiting
		// confirmation.
		foreach ((string id, string message) in job.Failures.Where(pair => !job.PendingMessageIds.Contains(pair.Key)).OrderBy(pair => pair.Key)) text.AppendLine($"\nMailbox {job.Target}\nMessage ID: {id}\nReason: {message}");
		foreach ((string id, string message) in job.Group.Failures.OrderBy(pair => pair.Key)) text.AppendLine($"\nGroup {job.GroupTarget}\nMessage ID: {id}\nReason: {message}");
		if (GmailArchiveJobMetrics.MailboxFailed(job) + job.Group.Failures.Count == 0) text.AppendLine("No recorded message failures.");
		// Each pending ID shows its recorded failure text as the reason, or a default text when
		// none exists.
		if (job.PendingMessageIds.Count > 0) text.AppendLine("\nMailbox copies awaiting confirmation (these are not confirmed failures):\n" + string.Join("\n", job.PendingMessageIds.OrderBy(id => id).Select(id => id + " — " + job.Failures.GetValueOrDefault(id, "Copy outcome not confirmed."))));
		// Joins live upload keys with the IDs a snapshot kept, so live jobs and history jobs list
		// pending group imports the same way.
		string[] group = job.Group.Uploads.Keys.Concat(job.HistoryPendingGroupMessageIds).Distinct().OrderBy(id => id).ToArray();
		if (group.Length > 0) text.AppendLine("\nGroup imports awaiting confirmation (source message IDs; upload credentials are never shown):\n" + string.Join("\n", group));
		// Redacts the whole text, which covers live jobs whose fields never went through Snapshot.
		return SensitiveDataSanitizer.Redact(text.ToString());
	}
}

/*
 * Models sync history: a run record holds one run's counts, errors and timing plus display
 * strings, and change records hold per-user field changes.
 */
namespace WorkspaceAdminTools.Models.History;

public sealed class SyncRunRecord
{
    public long Id { get; set; }
    public string Direction { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    public string Result { get; set; } = string.Empty;
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Verified { get; set; }
    public int Failed { get; set; }
    public string Errors { get; set; } = string.Empty;
    public long DurationMilliseconds { get; set; }
    /// <summary>
    /// Both display properties convert to the machine's local time and use a fixed month, day, year
    /// and 12-hour-clock pattern.
    /// </summary>
    public string StartedDisplay => StartedAt.LocalDateTime.ToString("MMM d, yyyy h:mm tt");
    public string FinishedDisplay => FinishedAt.LocalDateTime.ToString("MMM d, yyyy h:mm tt");
    /// <summary>
    /// Shows only minutes and seconds: 75,000 ms gives 01:15, but 3,725,000 ms (1 h 2 min 5 s)
    /// gives 02:05 because the hours are not shown.
    /// </summary>
    public string DurationDisplay => TimeSpan.FromMilliseconds(DurationMilliseconds).ToString(@"mm\:ss");
}

public sealed class SyncChangeRecord
{
    public long Id { get; set; }
    /// <summary>
    /// Holds the Id of the SyncRunRecord this change belongs to.
    /// </summary>
    public long SyncRunId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string ChangedFields { get; set; } = string.Empty;
    public string PreviousValues { get; set; } = string.Empty;
    public string NewValues { get; set; } = string.Empty;
    public bool Verified { get; set; }
    public string Error { get; set; } = string.Empty;
}

/*
 * Holds one logged administrative action, including the command that ran, its exit code and its
 * captured output and error text. The read-only display properties are computed from the stored
 * fields each time they are read, so they stay consistent after any setter changes.
 */
namespace WorkspaceAdminTools.Models.History;

public sealed class AdministrativeHistoryRecord
{
    public long Id { get; set; }
    public string EventId { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
    /// <summary>
    /// Converts to the machine's local time zone, then formats with the current culture's "g"
    /// pattern, which is the short date plus short time.
    /// </summary>
    public string TimestampDisplay => Timestamp.ToLocalTime().ToString("g");
    public string Organization { get; set; } = "";
    public string ActorUserId { get; set; } = "";
    public string ActorDisplayName { get; set; } = "";
    public string ActorEmail { get; set; } = "";
    /// <summary>
    /// Uses the email whenever the display name is null, empty or only whitespace.
    /// </summary>
    public string PerformedByDisplay => string.IsNullOrWhiteSpace(ActorDisplayName) ? ActorEmail : ActorDisplayName;
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string SecondaryTarget { get; set; } = "";
    public string Connector { get; set; } = "";
    public string Summary { get; set; } = "";
    public bool Success { get; set; }
    /// <summary>
    /// Reads only Success; ExitCode plays no part in this label.
    /// </summary>
    public string ResultDisplay => Success ? "Success" : "Failed";
    public int ExitCode { get; set; }
    public string Command { get; set; } = "";
    public string StandardOutput { get; set; } = "";
    public string StandardError { get; set; } = "";
}

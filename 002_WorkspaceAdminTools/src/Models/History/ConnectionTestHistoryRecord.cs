/*
 * Records one connection test's outcome and offers a display string for its completion time.
 */
namespace WorkspaceAdminTools.Models.History;

public sealed record ConnectionTestHistoryRecord(
    string Organization,
    string Connector,
    string Feature,
    string Status,
    string Message,
    string SuggestedAction,
    DateTimeOffset? CompletedAt)
{
    /// <summary>
    /// Converts to local time and uses the culture's short date and time pattern; a null
    /// CompletedAt shows "In progress".
    /// </summary>
    public string CompletedAtDisplay => CompletedAt?.ToLocalTime().ToString("g") ?? "In progress";
}

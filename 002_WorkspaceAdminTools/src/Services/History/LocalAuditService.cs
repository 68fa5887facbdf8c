using System.Text.Json;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.History;

/// <summary>
/// Local audit trail of actions taken on this computer (one JSON line per entry in the owner-only
/// application data folder), for actions that have no organization history record of their own.
/// </summary>
public static class LocalAuditService
{
    private static readonly object Sync = new();

    public static string LogPath => Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "local-audit.jsonl");

    public static void Record(
        Guid organizationId,
        string? actorEmail,
        string action,
        string objectType,
        string? objectIdentifier,
        string outcome,
        string details)
    {
        var line = JsonSerializer.Serialize(new
        {
            OccurredUtc = DateTimeOffset.UtcNow,
            OrganizationId = organizationId,
            ActorEmail = actorEmail ?? "",
            Action = action,
            ObjectType = objectType,
            ObjectIdentifier = objectIdentifier ?? "",
            Outcome = outcome,
            Details = details
        });
        lock (Sync)
        {
            LocalStoragePermissions.RestrictDirectory(LocalStoragePermissions.ApplicationDataDirectory);
            File.AppendAllText(LogPath, line + Environment.NewLine);
            LocalStoragePermissions.RestrictFile(LogPath);
        }
    }

    /// <summary>The first line of a message, at most 300 characters, for audit details.</summary>
    public static string Summarize(string message)
    {
        var first = (message ?? "").Split('\n', 2)[0].Trim();
        return first.Length <= 300 ? first : first[..300] + "…";
    }
}

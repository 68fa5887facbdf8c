/*
 * Immutable records for a Gmail archive job: source labels, a preview of per-label message totals
 * and archive root, progress snapshots, and final counts.
 */
namespace WorkspaceAdminTools.Services.Admin;

public sealed record GmailArchiveSourceLabel(string Id, string Name);
public sealed record GmailArchiveLabel(string Name, long MessagesTotal);

public sealed record GmailArchivePreview(
    long MessageCount,
    IReadOnlyList<GmailArchiveLabel> Labels,
    string ArchiveRoot);

public sealed record GmailArchiveProgress(int Completed, int Total, string Current, int Failed, string? Status = null, string Destination = "Mailbox");

/// <summary>
/// Paused, RetryRequired and MoreWork default to false, so callers set only the flags that apply.
/// </summary>
public sealed record GmailArchiveResult(
    int Discovered,
    int Copied,
    int Failed,
    string Summary,
    bool Paused = false,
    bool RetryRequired = false,
    bool MoreWork = false);

/*
 * Immutable snapshot of one connector feature test, built by the history view model from stored
 * diagnostic results for display.
 */
using System;
using WorkspaceAdminTools.Services.Configuration;

namespace WorkspaceAdminTools.Models.History;

public sealed class ConnectionTestHistoryRecord
{
    public ConnectionTestHistoryRecord(
        string organization,
        string connector,
        string feature,
        string status,
        string message,
        string? suggestedAction,
        DateTimeOffset? completedAt)
    {
        Organization = organization;
        Connector = connector;
        Feature = feature;
        Status = status;
        // Only an exactly empty message is replaced; whitespace passes through unchanged.
        Message = message == "" ? "No detail was provided" : message;
        SuggestedAction = suggestedAction ?? "";
        CompletedAt = completedAt;
    }

    public string Organization { get; }

    public string Connector { get; }

    public string Feature { get; }

    public string Status { get; }

    public string Message { get; }

    public string SuggestedAction { get; }

    public DateTimeOffset? CompletedAt { get; }

    /// <summary>
    /// A test with no completion time shows "Never".
    /// </summary>
    public string CompletedAtDisplay =>
        CompletedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "Never";
}

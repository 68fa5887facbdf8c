/*
 * Declares the state and error types for a Gmail archive run: an immutable resume snapshot, a
 * per-message checkpoint record, and three exceptions. Both records are positional with defaults
 * past their first members, so callers set only what they track.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using WorkspaceAdminTools.Models;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Optional collections default to null rather than empty, so readers must treat null as none;
/// MailboxEnabled starts true.
/// </summary>
public sealed record GmailArchiveResumeState(
    IReadOnlyCollection<string> CompletedMessageIds,
    IReadOnlyCollection<string>? PendingMessageIds = null,
    IReadOnlyCollection<string>? DiscoveredMessageIds = null,
    string? DiscoveryPageToken = null,
    bool DiscoveryComplete = false,
    IReadOnlyCollection<string>? FailedMessageIds = null,
    GmailArchiveGroupState? Group = null,
    string GroupTarget = "",
    bool MailboxEnabled = true,
    IReadOnlyList<GmailArchiveSourceLabel>? SelectedLabels = null,
    int DiscoveryLabelIndex = 0,
    string LastRecoveryMessageId = "",
    IReadOnlyDictionary<string, int>? ConfirmationChecks = null);

/// <summary>
/// Only MessageId, Success and Error are required; Destination defaults to "Mailbox".
/// </summary>
public sealed record GmailArchiveCheckpoint(
    string MessageId,
    bool Success,
    string Error,
    bool Pending = false,
    IReadOnlyList<string>? DiscoveredIds = null,
    string? NextPageToken = null,
    bool DiscoveryPage = false,
    bool RestartDiscovery = false,
    string Destination = "Mailbox",
    GmailArchiveUpload? Upload = null,
    DateTimeOffset? RetryAt = null,
    int? DiscoveryLabelIndex = null,
    string? LastRecoveryMessageId = null,
    string? RecoveryDetails = null,
    int? ConfirmationChecks = null,
    bool RetryUncertain = false,
    string? UncertaintyWarning = null);

/// <summary>
/// UnknownOutcome stays false unless the thrower passes true.
/// </summary>
public sealed class GmailArchivePausedException(
    string message,
    bool unknownOutcome = false) : Exception(message)
{
    public bool UnknownOutcome { get; } = unknownOutcome;
}

/// <summary>
/// RetryAfter is null when no delay was supplied.
/// </summary>
public sealed class GmailArchiveTransientException(
    string message,
    TimeSpan? retryAfter = null) : Exception(message)
{
    public TimeSpan? RetryAfter { get; } = retryAfter;
}

/// <summary>
/// Internal, so only code in this assembly can throw it.
/// </summary>
internal sealed class GmailArchiveMessageException(string message) : Exception(message);

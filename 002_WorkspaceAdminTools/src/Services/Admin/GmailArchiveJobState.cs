/*
 * Holds the persisted state of one archive job: source and targets, conversion and source-deletion
 * progress, pause and cancel flags, the discovery cursor over the selected labels, per-message
 * sets and failures, and a nested group state. The checkpoint journal adds to and removes from
 * these collections on replay, then recomputes Completed and Failed from them.
 */
using System.Text.Json.Serialization;
namespace WorkspaceAdminTools.Services.Admin;
public sealed class GmailArchiveJobState
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public string OrganizationId { get; set; } = "";
    public string OrganizationName { get; set; } = "";
    public string Source { get; set; } = "";
    public string Target { get; set; } = "";
    public bool MailboxEnabled { get; set; } = true;
    public string GroupTarget { get; set; } = "";
    public string GroupDirectoryId { get; set; } = "";
    public string SourceDirectoryId { get; set; } = "";
    public string ConversionState { get; set; } = "Not requested";
    public string ConversionDetail { get; set; } = "";
    public bool ConvertAfterCompletion { get; set; }
    public bool ConversionAllowErrors { get; set; }
    public bool SourceDeletionIntentSaved { get; set; }
    public bool SourceUserDeleted { get; set; }
    public DateTimeOffset? ConversionNextAttemptAt { get; set; }
    /// <summary>
    /// Not serialized; once a converted address is set it is used, otherwise the group target.
    /// </summary>
    [JsonIgnore] public string GroupAddressForAccess => ConvertedGroupAddress.Length > 0 ? ConvertedGroupAddress : GroupTarget;
    public string ConvertedGroupAddress { get; set; } = "";
    public HashSet<string> HistoryPendingGroupMessageIds { get; set; } = new(StringComparer.Ordinal);
    public bool RequestedImmediately { get; set; }
    public bool MailboxPaused { get; set; }
    public bool MailboxCancelled { get; set; }
    public bool GroupPaused { get; set; }
    public bool GroupCancelled { get; set; }
    public List<GmailArchiveSourceLabel> SelectedLabels { get; set; } = [];
    /// <summary>
    /// Position in SelectedLabels during discovery; discovery counts as complete once it reaches
    /// the list's Count.
    /// </summary>
    public int DiscoveryLabelIndex { get; set; }
    public int Total { get; set; }
    public int Completed { get; set; }
    public int Failed { get; set; }
    public GmailArchiveGroupState Group { get; set; } = new();
    public string InitiatedBy { get; set; } = "";
    public string Root { get; set; } = "";
    public string Status { get; set; } = "Queued";
    /// <summary>
    /// Local time with offset, whereas the journal stamps group success times with UtcNow.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    /// <summary>
    /// Null or empty means no further page remains for the current label.
    /// </summary>
    public string? DiscoveryPageToken { get; set; }
    public bool DiscoveryComplete { get; set; }
    public int RetryCount { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public DateTimeOffset? HeartbeatAt { get; set; }
    public int CheckpointVersion { get; set; }
    public bool MailboxFinished { get; set; }
    /// <summary>
    /// Not serialized, so it reverts to false whenever the state is reloaded.
    /// </summary>
    [JsonIgnore] public bool GroupPhase { get; set; }
    /// <summary>
    /// Completed ids and failures ignore case, while the discovered, pending, check and warning
    /// collections compare ordinally, so ids that differ only in case merge here but not there.
    /// </summary>
    public HashSet<string> CompletedMessageIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Failures { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Summary { get; set; } = "";
    public HashSet<string> DiscoveredMessageIds { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Overwritten by each recovery checkpoint during Apply; empty until one is seen.
    /// </summary>
    public string LastRecoveryMessageId { get; set; } = "";
    /// <summary>
    /// Per-message confirmation counts; Apply clears an entry on success, on a plain pending
    /// checkpoint or on a retry.
    /// </summary>
    public Dictionary<string, int> ConfirmationChecks { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> UncertaintyWarnings { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> PendingMessageIds { get; set; } = new(StringComparer.Ordinal);
}

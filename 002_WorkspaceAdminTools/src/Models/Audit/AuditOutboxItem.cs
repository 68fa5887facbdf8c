/*
 * Holds one audit event waiting in a local outbox, together with the fields that track its
 * delivery: status, retry count, attempt times, last error and receipt.
 */
namespace WorkspaceAdminTools.Models.Audit;

public sealed class AuditOutboxItem
{
    /// <summary>
    /// String properties start as empty strings rather than null.
    /// </summary>
    public string EventId { get; set; } = "";
    public DateTimeOffset OccurredUtc { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string OrganizationLocalReference { get; set; } = "";
    public string OrganizationDomain { get; set; } = "";
    public string CloudOrganizationId { get; set; } = "";
    public string ActorGoogleSubject { get; set; } = "";
    public string Action { get; set; } = "";
    public string Category { get; set; } = "";
    public string Target { get; set; } = "";
    public string Details { get; set; } = "";
    public string Result { get; set; } = "";
    public AuditOutboxStatus SyncStatus { get; set; }
    public int RetryCount { get; set; }
    /// <summary>
    /// Nullable timestamps stay null until the matching attempt, schedule or receipt is set.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? NextAttemptUtc { get; set; }
    public string LastErrorSummary { get; set; } = "";
    public DateTimeOffset? CloudReceivedUtc { get; set; }
    public string CloudReceiptId { get; set; } = "";
}

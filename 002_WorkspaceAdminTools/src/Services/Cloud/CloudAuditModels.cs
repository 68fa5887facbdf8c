namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>Filters for reading or exporting audit events; blank filters are not sent.</summary>
public sealed class CloudAuditQuery
{
    public int Limit { get; set; } = 100;
    public string Cursor { get; set; } = "";
    public DateTimeOffset? FromUtc { get; set; }
    public DateTimeOffset? ToUtc { get; set; }
    public string Actor { get; set; } = "";
    public string Category { get; set; } = "";
    public string Result { get; set; } = "";
    public string Target { get; set; } = "";
}

/// <summary>One audit event as the cloud stores it.</summary>
public sealed class CloudAuditEvent
{
    public string AuditEventId { get; set; } = "";
    public DateTime OccurredUtc { get; set; }
    public DateTime ServerReceivedUtc { get; set; }
    public string ActorUserId { get; set; } = "";
    public string ActorEmail { get; set; } = "";
    public string ActorDisplayName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Category { get; set; } = "";
    public string Target { get; set; } = "";
    public string Details { get; set; } = "";
    public string Result { get; set; } = "";
}

/// <summary>A person who can be mentioned in an audit comment.</summary>
public sealed class CloudAuditMentionCandidate
{
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

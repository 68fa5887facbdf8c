/*
 * Defines the data shapes exchanged with the cloud service for deployment key delivery,
 * notification templates and relay, account recovery, audit events and lifecycle, feedback
 * timelines, directory lookup and licensing. Most types hold plain settable properties with
 * non-null defaults such as empty strings and new lists, so unset fields read as empty rather than
 * null. A few read-only properties derive display text, colors or flags from the stored values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed class DeploymentKeyDeliveryResult
{
    public string Recipient { get; set; } = "";
    public string DeliveryMode { get; set; } = "";
    /// <summary>
    /// Delivery and audit both default to true, so an instance whose flags are never set reports a
    /// successful, audited delivery.
    /// </summary>
    public bool DeliverySucceeded { get; set; } = true;
    public bool AuditRecorded { get; set; } = true;
    /// <summary>
    /// True only when delivery succeeded but no audit record was made; a failed delivery never
    /// counts as an audit warning, whatever AuditRecorded holds.
    /// </summary>
    public bool HasAuditWarning => DeliverySucceeded && !AuditRecorded;
    public string Warning { get; set; } = "";
    public string DeliveryId { get; set; } = "";
    public DateTime? ExpiresUtc { get; set; }
    public bool Replay { get; set; }
}

public sealed class DeploymentKeyRecipientRequest
{
    public string RecipientEmail { get; set; } = "";
    public string RequestId { get; set; } = "";
}

/// <summary>
/// The counters are independent properties; nothing here keeps them in step with the Results list.
/// </summary>
public sealed class DeploymentKeyDeliveryBatchResult
{
    public int Delivered { get; set; }
    public int Failed { get; set; }
    public int AuditWarnings { get; set; }
    public List<DeploymentKeyDeliveryResult> Results { get; set; } = new();
}

/// <summary>
/// Unlike the single delivery result, ExpiresUtc is required here, and only EmailedUtc may be
/// absent.
/// </summary>
public sealed class DeploymentKeyOutstandingDelivery
{
    public string DeliveryId { get; set; } = "";
    public string RecipientEmail { get; set; } = "";
    public string DeliveryMode { get; set; } = "";
    public string State { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public DateTime? EmailedUtc { get; set; }
}

public sealed class DeploymentKeyRevokeResult
{
    public bool Revoked { get; set; }
    public string DeliveryId { get; set; } = "";
    /// <summary>
    /// Defaults to true like the delivery result, so an unset flag reads as audited.
    /// </summary>
    public bool AuditRecorded { get; set; } = true;
    public string Warning { get; set; } = "";
}

public sealed class CloudNotificationTemplateTestResult
{
    public string Recipient { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class CloudNotificationTemplate
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Placeholder keys use ordinal comparison, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Placeholders { get; set; } = new(StringComparer.Ordinal);
    public bool IsCustomized { get; set; }
    /// <summary>
    /// Derived from IsCustomized; it has no setter and is recomputed on each read.
    /// </summary>
    public string Status => IsCustomized ? "Customized" : "WAT Default";
}

public sealed class CloudRecoveryStatus
{
    public int ActiveOwnerCount { get; set; }
    public int ActivePrivilegedMemberCount { get; set; }
    public int ActiveRecoveryCodeCount { get; set; }
    public bool MeetsOwnerRecommendation { get; set; }
    public string Recommendation { get; set; } = "";
}

/// <summary>
/// RecoveryCodes starts as an empty list. ExpiresUtc is a non-nullable DateTime, so an unset value
/// is DateTime.MinValue.
/// </summary>
public sealed class CloudRecoveryCodes
{
    public string TargetUserId { get; set; } = "";
    public List<string> RecoveryCodes { get; set; } = new();
    public DateTime ExpiresUtc { get; set; }
    public string Notice { get; set; } = "";
}

public sealed class CloudPendingEmergencyRecovery
{
    public string EmergencyRecoveryId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string RequesterEmail { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime RequestedUtc { get; set; }
    public DateTime ActivatesUtc { get; set; }
    public bool CanComplete { get; set; }
}

public sealed class CloudAuditEventPage
{
    public List<CloudAuditEvent> Events { get; set; } = new();
    public string? NextCursor { get; set; }
}

public sealed class CloudAuditIntegrity
{
    public bool IsValid { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// The count is a long, unlike the int counts elsewhere in these types.
    /// </summary>
    public long VerifiedEvents { get; set; }
    public DateTime VerifiedUtc { get; set; }
}

public sealed class CloudAuditLifecycle
{
    public int PolicyVersion { get; set; }
    public string RetentionMode { get; set; } = "";
    /// <summary>
    /// RetentionDays is nullable, so a lifecycle can carry a retention mode with no day count.
    /// </summary>
    public int? RetentionDays { get; set; }
    public string ArchiveMode { get; set; } = "";
    public string DeletionMode { get; set; } = "";
    public int MaximumEventsPerExport { get; set; }
    public string PolicyStatement { get; set; } = "";
}

public sealed class OrganizationProvisioningRepairResult
{
    public string KeyName { get; set; } = string.Empty;
    public bool KeyCreated { get; set; }
    public bool IamBindingAdded { get; set; }
}

public sealed class CloudFeedbackTimelineItem
{
    public string ItemId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string AuditAction { get; set; } = "";
    public string AuditTarget { get; set; } = "";
    public string AuditDetails { get; set; } = "";
    public string CommentText { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? EditedUtc { get; set; }
    public string AuthorEmail { get; set; } = "";
    public string AuthorDisplayName { get; set; } = "";
    public bool CanEdit { get; set; }

    /// <summary>
    /// Kind is compared ignoring case, so "Comment" and "COMMENT" both match. An item of any other
    /// kind is neither a comment nor a status.
    /// </summary>
    public bool IsComment => string.Equals(Kind, "comment", StringComparison.OrdinalIgnoreCase);
    public bool IsStatus => string.Equals(Kind, "status", StringComparison.OrdinalIgnoreCase);
}

public sealed class CloudDirectoryLookupItem
{
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class RequestIdentityMapSyncResponse
{
    public int Recipients { get; set; }
}

public sealed class CloudNotificationRelayItem
{
    public string RelayId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string ToAddress { get; set; } = "";
    public string Subject { get; set; } = "";
    public string PlainTextBody { get; set; } = "";
    public string Category { get; set; } = "";
    public string SendingUser { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// Attachments carry their content as Base64 text in Base64Content rather than as raw bytes.
    /// </summary>
    public List<CloudNotificationRelayAttachment> Attachments { get; set; } = new();
}

public sealed class CloudNotificationRelayAttachment
{
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string Base64Content { get; set; } = "";
}

public sealed class CloudAuditCommentNotification
{
    public string NotificationId { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string AuditEventId { get; set; } = "";
    public string CommentId { get; set; } = "";
    public string RecipientEmail { get; set; } = "";
    public string ActorEmail { get; set; } = "";
    public string ActorDisplayName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string AuditAction { get; set; } = "";
    public string AuditTarget { get; set; } = "";
    public string AuditDetails { get; set; } = "";
    public string CommentText { get; set; } = "";
    public string CommentThread { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? AcknowledgedUtc { get; set; }
    public bool ActionCenterIsRead { get; set; }

    /// <summary>
    /// Converts CreatedUtc to the local zone and formats it with the "g" pattern, which gives a
    /// short date plus a short time in the current culture.
    /// </summary>
    public string CreatedDisplay => CreatedUtc.ToLocalTime().ToString("g");
    public bool ActionCenterIsUnread => !ActionCenterIsRead;
    public string ActionCenterReadLabel => ActionCenterIsRead ? "Read" : "Unread";
    /// <summary>
    /// These three colors switch between a white background with gray tones for read items and blue
    /// tones for unread ones, all driven by ActionCenterIsRead.
    /// </summary>
    public string ActionCenterBackground => ActionCenterIsRead ? "#FFFFFF" : "#EEF4FF";
    public string ActionCenterBorder => ActionCenterIsRead ? "#EAECF0" : "#84ADFF";
    public string ActionCenterAccent => ActionCenterIsRead ? "#98A2B3" : "#175CD3";
    /// <summary>
    /// Falls back to the bare email when the display name is empty or whitespace. Otherwise it
    /// shows the name with the email in parentheses.
    /// </summary>
    public string ActorDisplay => string.IsNullOrWhiteSpace(ActorDisplayName)
        ? ActorEmail
        : $"{ActorDisplayName} ({ActorEmail})";
}

public sealed class CloudRegisteredLicensingOrganization
{
    public string OrganizationId { get; set; } = "";
    public string OrganizationCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PrimaryDomain { get; set; } = "";
    public string LicenseStatus { get; set; } = "";
    public DateTime RegisteredUtc { get; set; }

    /// <summary>
    /// Uses the same local-time "g" formatting as CreatedDisplay on the notification type.
    /// </summary>
    public string RegisteredDisplay => RegisteredUtc.ToLocalTime().ToString("g");
    public string LicenseId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string PlanName { get; set; } = "";
    public DateTime? StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public int LicenseCount { get; set; }
    /// <summary>
    /// A missing expiry shows "No expiration" instead of a date; a present one uses the local-time
    /// "g" format.
    /// </summary>
    public string ExpirationDisplay => ExpiresUtc.HasValue
        ? ExpiresUtc.Value.ToLocalTime().ToString("g")
        : "No expiration";
}

public sealed class CloudRegisteredLicensingOrganizationDetail
{
    public string OrganizationId { get; set; } = "";
    public string OrganizationCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PrimaryDomain { get; set; } = "";
    public string LicenseStatus { get; set; } = "";
    public DateTime RegisteredUtc { get; set; }
    public string CurrentLicenseId { get; set; } = "";
    public List<CloudRegisteredOrganizationLicense> Licenses { get; set; } = new();
}

public sealed class CloudRegisteredOrganizationLicense
{
    public string LicenseId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string PlanId { get; set; } = "";
    public string SkuCode { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string TermType { get; set; } = "";
    public string AssignmentModel { get; set; } = "";
    public int SeatCount { get; set; }
    /// <summary>
    /// StartsUtc is required on a license record while ExpiresUtc may be absent, whereas the
    /// summary organization type keeps both nullable.
    /// </summary>
    public DateTime StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string StoredStatus { get; set; } = "";
    public string EffectiveStatus { get; set; } = "";
}

/*
 * Data shapes for governance records of freelancer and generic-ID accounts, global PMO settings,
 * reminder previews and action-queue rows. Fields marked JsonIgnore are left out of
 * System.Text.Json output. Stored records therefore keep WatIds, management group IDs and legacy
 * values, while emails, display names, selection flags and display strings are filled in at run
 * time. CloudAccountActionItem derives every label, priority and color from IsPendingDeactivation,
 * IsReviewDue and BusinessDaysRemaining, so those inputs must be set before a view reads it.
 */
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Cloud;

/// <summary>
/// Governance record for a freelancer account, tracked against a fixed ExpectedDeactivationUtc;
/// Status starts as "Active".
/// </summary>
public sealed class CloudFreelancerGovernance
{
    public string WatId { get; set; } = "";
    [JsonIgnore]
    public string Email { get; set; } = "";
    [JsonIgnore]
    public string DisplayName { get; set; } = "";
    public string AssignedPmWatId { get; set; } = "";
    [JsonIgnore]
    public string AssignedPmEmail { get; set; } = "";
    public string ManagementGroupId { get; set; } = "";
    public string Purpose { get; set; } = "";
    public DateTimeOffset? StartUtc { get; set; }
    public string Status { get; set; } = "Active";
    public DateTimeOffset ExpectedDeactivationUtc { get; set; }
    public string Notes { get; set; } = "";
    public DateTimeOffset UpdatedUtc { get; set; }
    public string UpdatedByWatId { get; set; } = "";
    [JsonIgnore]
    public string UpdatedByEmail { get; set; } = "";
    /// <summary>
    /// The Legacy* fields are serialized, unlike Email, DisplayName and AssignedPmEmail, so these
    /// values survive a save while the live contact fields do not.
    /// </summary>
    public string LegacyRecordId { get; set; } = "";
    public string LegacyEmail { get; set; } = "";
    public string LegacyDisplayName { get; set; } = "";
    public string LegacyAssignedPmEmail { get; set; } = "";
    [JsonIgnore]
    public string ManagementGroupDisplayName { get; set; } = "";
    [JsonIgnore]
    public bool IsSelectedForReview { get; set; }
    [JsonIgnore]
    public string StartDateDisplay => StartUtc?.ToLocalTime().ToString("d") ?? "";
    [JsonIgnore]
    public string ExpectedDeactivationDateDisplay =>
        ExpectedDeactivationUtc.ToLocalTime().ToString("d");
}

/// <summary>
/// Governance record for a generic ID, kept on a validation cycle: ValidationFrequencyDays defaults
/// to 90, and OptionalShutdownUtc may stay null when no shutdown date is set.
/// </summary>
public sealed class CloudGenericIdGovernance
{
    public string WatId { get; set; } = "";
    [JsonIgnore]
    public string Email { get; set; } = "";
    [JsonIgnore]
    public string DisplayName { get; set; } = "";
    public string OwnerWatId { get; set; } = "";
    [JsonIgnore]
    public string OwnerEmail { get; set; } = "";
    public string ManagementGroupId { get; set; } = "";
    public string Purpose { get; set; } = "";
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? LastNeedValidatedUtc { get; set; }
    public int ValidationFrequencyDays { get; set; } = 90;
    public DateTimeOffset? OptionalShutdownUtc { get; set; }
    public string Status { get; set; } = "Active";
    public string Notes { get; set; } = "";
    public DateTimeOffset UpdatedUtc { get; set; }
    public string UpdatedByWatId { get; set; } = "";
    [JsonIgnore]
    public string UpdatedByEmail { get; set; } = "";
    public string LegacyRecordId { get; set; } = "";
    public string LegacyEmail { get; set; } = "";
    public string LegacyDisplayName { get; set; } = "";
    public string LegacyOwnerEmail { get; set; } = "";
    [JsonIgnore]
    public string ManagementGroupDisplayName { get; set; } = "";
    [JsonIgnore]
    public bool IsSelectedForReview { get; set; }
    [JsonIgnore]
    public string ShutdownDateDisplay =>
        OptionalShutdownUtc?.ToLocalTime().ToString("d") ?? "";
    [JsonIgnore]
    public string LastValidatedDateDisplay =>
        LastNeedValidatedUtc?.ToLocalTime().ToString("d") ?? "";
}

public sealed class CloudAccountGovernanceSettings
{
    /// <summary>
    /// Only WatIds and legacy emails are persisted; PmoEmails is JsonIgnore and is filled at run
    /// time.
    /// </summary>
    public List<string> PmoWatIds { get; set; } = [];
    public List<string> LegacyPmoEmails { get; set; } = [];
    [JsonIgnore]
    public List<string> PmoEmails { get; set; } = [];
    public bool SetupMode { get; set; }
}

public sealed class CloudLifecycleReminderPreview
{
    public string AccountKind { get; set; } = "";
    public string AccountWatId { get; set; } = "";
    [JsonIgnore]
    public string AccountEmail { get; set; } = "";
    public DateTimeOffset ActionUtc { get; set; }
    public string Audience { get; set; } = "";
    public int BusinessDaysBefore { get; set; }
    public bool DecisionAllowed { get; set; }
}

public sealed class CloudAccountActionItem
{
    public string AccountKind { get; set; } = "";
    public string AccountWatId { get; set; } = "";
    [JsonIgnore]
    public string AccountEmail { get; set; } = "";
    [JsonIgnore]
    public string DisplayName { get; set; } = "";
    public string DecisionOwnerWatId { get; set; } = "";
    [JsonIgnore]
    public string DecisionOwnerEmail { get; set; } = "";
    public string ManagementGroupId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset TargetUtc { get; set; }
    public int BusinessDaysRemaining { get; set; }
    public bool IsPendingDeactivation { get; set; }
    public bool IsDueSoon { get; set; }
    public bool IsReviewDue { get; set; }
    [JsonIgnore]
    public string AccountKindDisplay => string.Equals(
        AccountKind,
        "GenericId",
        StringComparison.OrdinalIgnoreCase) ? "Generic ID" : AccountKind;
    [JsonIgnore]
    public string TargetDateDisplay => TargetUtc.LocalDateTime.ToShortDateString();
    [JsonIgnore]
    public bool NeedsAction =>
        IsPendingDeactivation || IsReviewDue || BusinessDaysRemaining <= 0;
    [JsonIgnore]
    public bool IsUpcoming => !NeedsAction && BusinessDaysRemaining <= 5;
    [JsonIgnore]
    public string ActionDisplay => IsPendingDeactivation
        ? "Deactivate " + AccountKindDisplay
        : IsReviewDue
            ? "Review " + AccountKindDisplay
            : BusinessDaysRemaining > 0
                ? "Upcoming " + AccountKindDisplay
                : AccountKindDisplay + " deadline";
    [JsonIgnore]
    public string ReasonDisplay => IsPendingDeactivation
        ? "Lifecycle decision is complete and administrative deactivation is ready."
        : IsReviewDue
            ? "The governance record has reached its review date and needs a decision."
            : BusinessDaysRemaining > 0
                ? $"Lifecycle deadline is approaching in {BusinessDaysRemaining} business day(s)."
                : "The lifecycle deadline is due or overdue.";
    [JsonIgnore]
    public string DueDisplay => BusinessDaysRemaining == 0
        ? "Due today"
        : BusinessDaysRemaining > 0
            ? $"{BusinessDaysRemaining} business day(s)"
            : $"Overdue {Math.Abs(BusinessDaysRemaining)} business day(s)";
    /// <summary>
    /// Unlike the other computed properties in this class, it carries no JsonIgnore, so
    /// System.Text.Json writes it out alongside the stored fields.
    /// </summary>
    public string BusinessDaysDisplay => BusinessDaysRemaining > 0
        ? BusinessDaysRemaining.ToString()
        : "Due / overdue";
    [JsonIgnore]
    public string PriorityDisplay =>
        BusinessDaysRemaining <= 0 ? "High" : "Action";
    [JsonIgnore]
    public string PriorityBackground =>
        BusinessDaysRemaining <= 0 ? "#FEF3F2" : "#FFF7ED";
    [JsonIgnore]
    public string PriorityForeground =>
        BusinessDaysRemaining <= 0 ? "#B42318" : "#B54708";
}

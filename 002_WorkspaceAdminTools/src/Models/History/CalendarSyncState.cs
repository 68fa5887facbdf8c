/*
 * Two records of calendar free/busy sharing between organizations. CalendarSyncActionRecord logs
 * one attempt with its result or error. CalendarSyncState keeps the current standing of one share,
 * identified by calendar and ACL rule, with its role, status and verification times. Both default
 * the calendar to "primary".
 */
using System; 
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Services.Users;
using WorkspaceAdminTools.Core.Models; 

namespace WorkspaceAdminTools.Models.History; 

public sealed class CalendarSyncActionRecord 
{ public long Id { get; set; } 
    public DateTimeOffset Timestamp { get; set; } 
    public string SourceOrganizationName { get; set; } = string.Empty; 
    public string SourceUserDisplayName { get; set; } = string.Empty; 
    public string SourceUserEmail { get; set; } = string.Empty; 
    public string DestinationOrganizationName { get; set; } = string.Empty; 
    public string DestinationDomain { get; set; } = string.Empty; 
    /// <summary>
    /// Built from the raw names, so a blank name leaves one side of the arrow bare, unlike the
    /// fallback displays below.
    /// </summary>
    public string Direction => SourceOrganizationName + " → " + DestinationOrganizationName; 
    /// <summary>
    /// Shown in the machine's local time with the culture's short date and time pattern.
    /// </summary>
    public string TimestampDisplay => Timestamp.LocalDateTime.ToString("g");
    public string CalendarId { get; set; } = "primary"; 
    public string AclRuleId { get; set; } = string.Empty; 
    public string Result { get; set; } = string.Empty; 
    public string Error { get; set; } = string.Empty; 

    /// <summary>
    /// JsonIgnore keeps these fallback labels out of serialized records.
    /// </summary>
    [JsonIgnore]
    public string SourceUserDisplay => EffectiveUserIdentity.FirstUseful(
        SourceUserDisplayName,
        SourceUserEmail,
        "Unknown user");

    [JsonIgnore]
    public string SourceOrganizationDisplay => EffectiveUserIdentity.FirstUseful(
        SourceOrganizationName,
        "Unknown organization");

    /// <summary>
    /// A destination without a name is shown by its domain before the placeholder.
    /// </summary>
    [JsonIgnore]
    public string DestinationOrganizationDisplay => EffectiveUserIdentity.FirstUseful(
        DestinationOrganizationName,
        DestinationDomain,
        "Unknown organization");
} 

/// <summary>
/// Keys organizations by Guid and carries no display properties, unlike the action record above.
/// </summary>
public sealed class CalendarSyncState 
{ public long Id { get; set; } 
    public Guid SourceOrganizationId { get; set; } 
    public string SourceOrganizationName { get; set; } = string.Empty; 
    public string SourceUserEmail { get; set; } = string.Empty; 
    public Guid DestinationOrganizationId { get; set; } 
    public string DestinationOrganizationName { get; set; } = string.Empty; 
    public string DestinationDomain { get; set; } = string.Empty; 
    public string CalendarId { get; set; } = "primary"; 
    public string AclRuleId { get; set; } = string.Empty; 
    public string Role { get; set; } = string.Empty; 
    public bool ManagedByWorkspaceAdminTools { get; set; } 
    public CalendarFreeBusyStatus Status { get; set; } 
    public DateTimeOffset? CreatedAt { get; set; } 
    public DateTimeOffset LastVerifiedAt { get; set; } 
    public string LastError { get; set; } = string.Empty; 
    public string LastResult { get; set; } = string.Empty; 
}

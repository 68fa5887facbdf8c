/*
 * Holds one entry of the administrative action log: when and where it ran, who ran it, the action
 * and its targets, the connector, the outcome with exit code, and the command with its captured
 * output. Computed properties build labels for display, and only the two marked JsonIgnore are
 * left out of JSON.
 */
using System; 
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Services.Users;
namespace WorkspaceAdminTools.Models.History; 

public sealed class AdministrativeHistoryRecord 
{ 
    public long Id { get; set; } 
    public string EventId { get; set; } = ""; 
    public DateTimeOffset Timestamp { get; set; } 
    public string Organization { get; set; } = ""; 
    public string OrganizationId { get; set; } = ""; 
    public string ActorUserId { get; set; } = ""; 
    public string ActorDisplayName { get; set; } = ""; 
    public string ActorEmail { get; set; } = ""; 
    public string Action { get; set; } = ""; 
    public string Target { get; set; } = ""; 
    public string SecondaryTarget { get; set; } = ""; 
    public string Connector { get; set; } = ""; 
    public bool Success { get; set; } 
    public int ExitCode { get; set; } 
    public string Summary { get; set; } = ""; 
    public string Command { get; set; } = ""; 
    public string StandardOutput { get; set; } = ""; 
    public string StandardError { get; set; } = ""; 
    /// <summary>
    /// Falls back to the email when the display name is blank.
    /// </summary>
    public string PerformedByDisplay => string.IsNullOrWhiteSpace(ActorDisplayName) ? ActorEmail : ActorDisplayName; 
    public string TimestampDisplay => Timestamp.ToLocalTime().ToString("g");
    public string ResultDisplay => Success ? "Success" : "Failed";

    [JsonIgnore]
    public string OrganizationDisplay => EffectiveUserIdentity.FirstUseful(Organization, "Not specified");

    /// <summary>
    /// Actor ids prefixed "WAT:" show the stored display name as is, even when it is empty, with no
    /// fallback.
    /// </summary>
    [JsonIgnore]
    public string ActorDisplay => ActorUserId.StartsWith("WAT:")
        ? ActorDisplayName
        : EffectiveUserIdentity.FirstUseful(
            ActorDisplayName,
            ActorEmail,
            ActorUserId,
            ActorDisplayName,
            ActorEmail,
            "Unknown account");
}

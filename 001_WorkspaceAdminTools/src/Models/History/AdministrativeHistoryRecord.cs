/*
 * Holds one administrative action, either recorded locally or projected from a cloud audit event,
 * in a shape that System.Text.Json can serialize. The properties marked JsonIgnore are computed
 * for display and never written. Timestamp defaults to AppTimeService.Now when a record is created
 * without one.
 */
using System;
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Users;

namespace WorkspaceAdminTools.Models.History;

public sealed class AdministrativeHistoryRecord
{
    public string EventId { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; } = AppTimeService.Now;
    public string Organization { get; set; } = "";
    public string ActorUserId { get; set; } = "";
    public string ActorDisplayName { get; set; } = "";
    public string ActorEmail { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string SecondaryTarget { get; set; } = "";
    public string Connector { get; set; } = "";
    public bool Success { get; set; }
    public string Summary { get; set; } = "";

    /// <summary>
    /// The "zzz" specifier appends the local UTC offset, for example +02:00.
    /// </summary>
    [JsonIgnore]
    public string TimestampDisplay => Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");

    [JsonIgnore]
    public string OrganizationDisplay => EffectiveUserIdentity.FirstUseful(Organization, "Not specified");

    /// <summary>
    /// Actor ids starting with "WAT:" show ActorDisplayName as it is, even when blank. Other actors
    /// go through FirstUseful, with "Unknown account" as the last argument.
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

    [JsonIgnore]
    public string ResultDisplay => Success ? "Succeeded" : "Failed";
}

/*
 * Stores one Calendar sync action from a source user's organization to a destination organization
 * for the history view. Result starts as "Success" and Error stays empty unless set. The
 * JsonIgnore display properties pass blank names to FirstUseful with literal fallbacks and are not
 * serialized.
 */
using System;
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Users;

namespace WorkspaceAdminTools.Models.History;

public sealed class CalendarSyncActionRecord
{
    public DateTimeOffset Timestamp { get; set; } = AppTimeService.Now;

    public string SourceUserDisplayName { get; set; } = "";

    public string SourceUserEmail { get; set; } = "";

    public string SourceOrganizationName { get; set; } = "";

    public string DestinationOrganizationName { get; set; } = "";

    public string DestinationDomain { get; set; } = "";

    public string Result { get; set; } = "Success";

    public string Error { get; set; } = "";

    /// <summary>
    /// Unlike the administrative record, this format shows local time with no offset.
    /// </summary>
    [JsonIgnore]
    public string TimestampDisplay => Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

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
    /// The candidates are tried in this order: the organization name, then the bare domain, then
    /// the literal text.
    /// </summary>
    [JsonIgnore]
    public string DestinationOrganizationDisplay => EffectiveUserIdentity.FirstUseful(
        DestinationOrganizationName,
        DestinationDomain,
        "Unknown organization");
}

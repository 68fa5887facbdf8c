/*
 * Mutable entry recording an excluded identifier with its reason, legacy references and the time
 * it was added.
 */
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Models.NeverSync;

public sealed class NeverSyncEntry
{
    public string WatId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Set to the local time when the object is constructed, so deserialized data without this
    /// field gets the load time.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
    public string LegacyRecordId { get; set; } = string.Empty;
    /// <summary>
    /// System.Text.Json skips this property, so it is never saved and is empty after loading.
    /// </summary>
    [JsonIgnore]
    public string Email { get; set; } = string.Empty;
    public string LegacyEmail { get; set; } = string.Empty;
}

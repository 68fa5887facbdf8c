using System; 
using System.Text.Json.Serialization; 
namespace WorkspaceAdminTools.Models.NeverSync; 
/// <summary>
/// Entry excluded from calendar sync, keyed by WatId.
/// </summary>
public sealed class NeverSyncEntry 
{ 
    public string WatId { get; set; } = string.Empty; 
    /// <summary>
    /// Looked up at runtime; entries read from the local file get it back from LegacyEmail.
    /// </summary>
    [JsonIgnore] public string Email { get; set; } = string.Empty; // Email is not persisted. 
    public string Reason { get; set; } = string.Empty; 
    /// <summary>
    /// Set from local time at construction; loaded entries keep their stored value.
    /// </summary>
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now; 
    public string LegacyRecordId { get; set; } = string.Empty; 
    public string LegacyEmail { get; set; } = string.Empty; 
}

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Progress for creating an isolated destination group.
/// </summary>
public sealed class ArchiveGroupCreation
{
    public string OrganizationId { get; set; } = "";
    /// <summary>
    /// The placeholder request with empty strings avoids null before the real settings are
    /// assigned.
    /// </summary>
    public ArchiveGroupRequest Request { get; set; } = new("", "", "", "");
    public string Stage { get; set; } = "Pending";
    public string? GroupId { get; set; }
    public string Detail { get; set; } = "";
    /// <summary>
    /// Readiness depends only on Stage matching the exact string "Ready". Any other spelling or
    /// casing reads as not ready.
    /// </summary>
    public bool Ready => Stage == "Ready";
}

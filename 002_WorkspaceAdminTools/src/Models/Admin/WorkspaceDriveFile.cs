namespace WorkspaceAdminTools.Models.Admin;

/// <summary>
/// One Drive file as listed for a user; Modified is kept as the text the source returned.
/// </summary>
public sealed record WorkspaceDriveFile(
    string Id,
    string Name,
    string MimeType,
    string Owner,
    string Modified,
    string WebLink,
    bool Trashed);

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Google refused an archive request for lack of a delegated scope. Feature names the service
/// account configuration ("gmail-archive", "groups-migration"), Scope the missing permission and
/// Details Google's own message.
/// </summary>
public sealed class GmailArchivePermissionException(string feature, string scope, string details)
    : UnauthorizedAccessException(details)
{
    public string Feature { get; } = feature;
    public string Scope { get; } = scope;
    public string Details { get; } = details;
}

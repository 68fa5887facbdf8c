/*
 * Lists the two update release channels: stable and beta.
 */
namespace WorkspaceAdminTools.Services.Updates;

public enum UpdateChannel
{
    Stable,
    Beta
}

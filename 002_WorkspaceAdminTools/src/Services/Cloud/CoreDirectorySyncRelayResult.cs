/*
 * Tallies connections, users, successes and failures of a directory sync relay, with error
 * messages.
 */
namespace WorkspaceAdminTools.Services.Cloud;

public sealed class CoreDirectorySyncRelayResult
{
    public int Connections { get; set; }
    public int Users { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; set; } = [];
}

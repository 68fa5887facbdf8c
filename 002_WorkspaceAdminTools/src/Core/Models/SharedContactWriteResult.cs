/*
 * Tally of a sync run: outcome counters, error messages and change records; Failed is simply the
 * number of errors.
 */
using WorkspaceAdminTools.Models.History;

namespace WorkspaceAdminTools.Core.Models;

public sealed class SharedContactWriteResult
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Verified { get; set; }
    public int Skipped { get; set; }
    public List<string> Errors { get; } = [];
    public List<SyncChangeRecord> Changes { get; } = [];
    public int Failed => Errors.Count;
}

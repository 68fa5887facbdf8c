namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>
/// Runs organization selections one at a time. A selection still waiting when a newer one arrives
/// is skipped, so only the latest choice is persisted and refreshed.
/// </summary>
internal sealed class LatestOrganizationSelection
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long _latest;

    public async Task ApplyAsync(Guid organizationId, Func<Guid, Task> persist, Func<Task> refresh)
    {
        var version = Interlocked.Increment(ref _latest);
        await _gate.WaitAsync();
        try
        {
            if (version != Volatile.Read(ref _latest)) return;
            await persist(organizationId);
            await refresh();
        }
        finally
        {
            _gate.Release();
        }
    }
}

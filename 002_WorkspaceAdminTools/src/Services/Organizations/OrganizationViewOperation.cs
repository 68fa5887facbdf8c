/*
 * Takes a snapshot of the global generation, the page's generation and the active organization id
 * when an operation starts. It later re-reads these through delegates to decide whether the
 * operation's results still belong to the current view. Any mismatch, a reset in progress at
 * creation, or a failed optional selection check makes the operation stale. Each Await overload
 * checks staleness before and after awaiting and throws StaleOrganizationViewException, an
 * OperationCanceledException, so abandoned work unwinds like a cancellation.
 */
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>Captures the organization context for an operation and rejects stale results.</summary>
internal sealed class OrganizationViewOperation
{
    private readonly Func<long> _getPageGeneration;
    private readonly Func<long> _getGeneration;
    private readonly Func<Guid?> _getOrganizationId;
    private readonly Func<Guid?> _getSelectedId;
    private readonly long _generation;
    private readonly long _pageGeneration;
    private readonly Guid? _organizationId;
    private readonly bool _startedDuringReset;
    private Func<bool>? _selectionIsCurrent;

    /// <summary>
    /// For the selected id, this reads OrganizationViewIsolation's selection once one exists and
    /// otherwise falls back to the active organization.
    /// </summary>
    internal OrganizationViewOperation(
        ViewModelBase page,
        long pageGeneration,
        bool resetting)
        : this(
            () => page.OrganizationViewGeneration,
            () => OrganizationViewIsolation.Generation,
            () => OrganizationContextService.Instance.Current.ActiveOrganization?.Id,
            () => OrganizationViewIsolation.HasSelection
                ? OrganizationViewIsolation.SelectedId
                : OrganizationContextService.Instance.Current.ActiveOrganization?.Id,
            resetting)
    {
        // This replaces the page generation read during the delegate constructor with the value
        // the caller captured. That makes the caller's earlier snapshot the baseline.
        _pageGeneration = pageGeneration;
    }

    internal OrganizationViewOperation(
        Func<long> pageGeneration,
        Func<long> generation,
        Func<Guid?> organizationId,
        Func<Guid?> selectedId,
        bool resetting = false)
    {
        _getPageGeneration = pageGeneration;
        _getGeneration = generation;
        _getOrganizationId = organizationId;
        _getSelectedId = selectedId;
        _pageGeneration = pageGeneration();
        _generation = generation();
        _organizationId = organizationId();
        // An operation created during a reset is stale from the start and stays stale, because the
        // flag is never cleared.
        _startedDuringReset = resetting;
    }

    /// <summary>
    /// Adds a condition supplied by the caller and returns this same instance so calls can be
    /// chained. A second call replaces the earlier condition.
    /// </summary>
    internal OrganizationViewOperation RequireSelection(Func<bool> selectionIsCurrent)
    {
        _selectionIsCurrent = selectionIsCurrent;
        return this;
    }

    /// <summary>
    /// The captured id must match both the active organization and the selected id. For example,
    /// BeginSelection of another organization changes the selected id and increments the
    /// generation, so an earlier operation fails both checks.
    /// </summary>
    internal bool IsCurrent =>
        (_selectionIsCurrent?.Invoke() ?? true) &&
        !_startedDuringReset &&
        _generation == _getGeneration() &&
        _pageGeneration == _getPageGeneration() &&
        _organizationId == _getOrganizationId() &&
        _organizationId == _getSelectedId();

    internal void ThrowIfStale()
    {
        if (!IsCurrent)
        {
            throw new StaleOrganizationViewException();
        }
    }

    internal async Task Await(Task task)
    {
        ThrowIfStale();
        // The finally check runs even when the task faults or is cancelled. If the view went stale
        // meanwhile, the stale exception replaces the task's own exception.
        try { await task; }
        finally { ThrowIfStale(); }
    }

    internal async Task<T> Await<T>(Task<T> task)
    {
        ThrowIfStale();
        try { return await task; }
        finally { ThrowIfStale(); }
    }

    internal async Task Await(ValueTask task)
    {
        ThrowIfStale();
        try { await task; }
        finally { ThrowIfStale(); }
    }

    internal async Task<T> Await<T>(ValueTask<T> task)
    {
        ThrowIfStale();
        try { return await task; }
        finally { ThrowIfStale(); }
    }

    /// <summary>
    /// Task.Yield and Avalonia dispatcher hops get the same checks before and after, so a switch
    /// that happens while waiting for the UI thread is caught.
    /// </summary>
    internal async Task Await(YieldAwaitable task)
    {
        ThrowIfStale();
        try { await task; }
        finally { ThrowIfStale(); }
    }

    internal async Task Await(DispatcherOperation task)
    {
        ThrowIfStale();
        try { await task; }
        finally { ThrowIfStale(); }
    }

    internal async Task<T> Await<T>(DispatcherOperation<T> task)
    {
        ThrowIfStale();
        try { return await task; }
        finally { ThrowIfStale(); }
    }
}

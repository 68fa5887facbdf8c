/*
 * Base for view models that provides bindable operation-progress state and a generation counter
 * that invalidates work when the organization view or page changes. Organization-scoped instances
 * register with OrganizationViewIsolation at construction, and invalidation bumps
 * OrganizationViewGeneration and then resets state on the UI thread. Callbacks wrapped by
 * GuardOrganizationCallback capture an operation when they are wrapped and are skipped, or throw,
 * once that operation is no longer current. Progress is started, reported and ended through three
 * helpers that keep the derived display text in sync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System.Threading.Tasks;
using System;

namespace WorkspaceAdminTools.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// True only while ResetOrganizationViewState runs, and captured into operations begun during a
    /// reset.
    /// </summary>
    private bool _resettingOrganizationView;

    [ObservableProperty] private bool _operationProgressActive;
    [ObservableProperty] private int _operationProgressCompleted;
    [ObservableProperty] private int _operationProgressTotal;
    [ObservableProperty] private double _operationProgressPercentage;
    [ObservableProperty] private string _operationProgressMessage = string.Empty;
    [ObservableProperty] private string _operationProgressItem = string.Empty;

    protected ViewModelBase()
    {
        // Registration depends on the derived class's override of UsesOrganizationScope.
        if (UsesOrganizationScope)
            Services.Organizations.OrganizationViewIsolation.Register(this);
    }

    protected virtual bool UsesOrganizationScope => false;
    /// <summary>
    /// Page scope defaults to organization scope, and page invalidation does nothing where it is
    /// false.
    /// </summary>
    protected virtual bool UsesPageScope => UsesOrganizationScope;
    internal long OrganizationViewGeneration { get; private set; }
    private protected bool IsResettingOrganizationView => _resettingOrganizationView;

    /// <summary>
    /// Snapshots the current generation and reset flag, so later checks can compare against them.
    /// </summary>
    private protected virtual Services.Organizations.OrganizationViewOperation BeginOrganizationViewOperation() =>
        new(this, OrganizationViewGeneration, _resettingOrganizationView);

    internal void InvalidatePageOperations()
    {
        if (!UsesPageScope)
            return;
        // Bumping the generation makes earlier operations stale before the busy state is reset
        // synchronously.
        OrganizationViewGeneration++;
        ResetOrganizationBusyState();
    }

    internal void InvalidateOrganizationView()
    {
        OrganizationViewGeneration++;
        // Captured so that a posted reset can tell whether a newer invalidation has superseded it.
        var generation = OrganizationViewGeneration;

        void Reset()
        {
            // Example: invalidations from a worker thread post generations 5 and 6; the reset for
            // 5 sees 6 and returns, so only one reset runs.
            if (generation != OrganizationViewGeneration)
                return;
            _resettingOrganizationView = true;
            try { ResetOrganizationViewState(); }
            finally { _resettingOrganizationView = false; }
        }

        // Runs inline on the UI thread, and otherwise queues the reset there, because it changes
        // bound properties.
        if (Dispatcher.UIThread.CheckAccess())
            Reset();
        else
            Dispatcher.UIThread.Post(Reset);
    }

    protected virtual void ResetOrganizationViewState() => EndOperationProgress();
    protected virtual void ResetOrganizationBusyState() => EndOperationProgress();

    private protected Action GuardOrganizationCallback(Action callback)
    {
        var operation = BeginOrganizationViewOperation();
        // Stale void callbacks are dropped silently.
        return () => { if (operation.IsCurrent) callback(); };
    }

    private protected Func<T> GuardOrganizationCallback<T>(Func<T> callback)
    {
        var operation = BeginOrganizationViewOperation();
        // A value-returning callback has no result to skip with, so a stale call throws instead.
        return () => { operation.ThrowIfStale(); return callback(); };
    }

    private protected Action<T> GuardOrganizationCallback<T>(Action<T> callback)
    {
        var operation = BeginOrganizationViewOperation();
        return value => { if (operation.IsCurrent) callback(value); };
    }

    /// <summary>
    /// Example: completed 1234 and total 5000 give "1,234 of 5,000" under an en-US culture; the
    /// text is empty when the total is zero.
    /// </summary>
    public string OperationProgressCountText => OperationProgressTotal > 0
        ? $"{OperationProgressCompleted:N0} of {OperationProgressTotal:N0}"
        : string.Empty;

    public string OperationProgressPercentText => $"{OperationProgressPercentage:0}%";

    /// <summary>
    /// The count and percent texts are computed, so their change notifications are raised from
    /// these generated hooks.
    /// </summary>
    partial void OnOperationProgressCompletedChanged(int value) => OnPropertyChanged(nameof(OperationProgressCountText));

    partial void OnOperationProgressTotalChanged(int value) => OnPropertyChanged(nameof(OperationProgressCountText));

    partial void OnOperationProgressPercentageChanged(double value) => OnPropertyChanged(nameof(OperationProgressPercentText));

    protected void BeginOperationProgress(string message, int total, string currentItem = "")
    {
        OperationProgressMessage = message;
        // Negative totals become zero.
        OperationProgressTotal = Math.Max(0, total);
        OperationProgressCompleted = 0;
        OperationProgressPercentage = 0;
        OperationProgressItem = currentItem;
        OperationProgressActive = true;
    }

    protected void ReportOperationProgress(int completed, int total, string currentItem = "")
    {
        OperationProgressTotal = Math.Max(0, total);
        // Completed is clamped to the total, and with no total it is only floored at zero.
        // Example: completed 7 with total 5 becomes 5, which gives 100%.
        OperationProgressCompleted = Math.Clamp(completed, 0, OperationProgressTotal > 0 ? OperationProgressTotal : Math.Max(0, completed));
        // A zero total yields 0% instead of dividing by zero.
        OperationProgressPercentage = OperationProgressTotal <= 0
            ? 0
            : Math.Clamp(OperationProgressCompleted * 100.0 / OperationProgressTotal, 0, 100);
        OperationProgressItem = currentItem;
    }

    protected void EndOperationProgress()
    {
        // Returns every progress field to the idle state that both reset hooks use by default.
        OperationProgressActive = false;
        OperationProgressMessage = string.Empty;
        OperationProgressItem = string.Empty;
        OperationProgressCompleted = 0;
        OperationProgressTotal = 0;
        OperationProgressPercentage = 0;
    }

    protected static async Task<bool> RequireTaskPermissionAsync(
        Services.Authorization.OrganizationPermission permission,
        string taskName)
    {
        // Returns true immediately when the permission is active; otherwise it shows a dialog and
        // returns false so the caller abandons the change.
        if (Services.Authorization.OrganizationPermissionService.HasActivePermission(permission))
            return true;

        await Services.DialogService.ShowAsync(
            "Permission Required",
            $"Your WAT administrator permission is View only for {taskName}. An Owner must grant Write access before this change can be made.");
        return false;
    }
}

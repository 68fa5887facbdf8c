using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>
/// Derives from OperationCanceledException so stale work is handled as cancellation rather than as
/// a failure.
/// </summary>
internal sealed class StaleOrganizationViewException : OperationCanceledException;

/// <summary>Invalidates every in-flight page operation assigned to a previous organization.</summary>
internal static class OrganizationViewIsolation
{
    /// <summary>
    /// Weak references keep registration from holding closed pages alive; dead entries are pruned
    /// after each selection change.
    /// </summary>
    private static readonly List<WeakReference<ViewModelBase>> Pages = [];

    internal static long Generation { get; private set; }
    internal static Guid? SelectedId { get; private set; }
    internal static bool HasSelection { get; private set; }
    internal static bool HasPendingSelection { get; private set; }

    internal static void Register(ViewModelBase page) => Pages.Add(new WeakReference<ViewModelBase>(page));

    internal static void Select(Guid? organizationId)
    {
        // A programmatic selection clears any pending manual one, so discovery is accepted again
        // afterwards.
        HasPendingSelection = false;
        SetSelection(organizationId);
    }

    /// <summary>Marks a deliberate user selection as current before asynchronous validation begins.</summary>
    internal static void BeginSelection(Guid organizationId)
    {
        HasPendingSelection = true;
        SetSelection(organizationId);
    }

    /// <summary>Gates asynchronous organization discovery so it cannot undo a newer manual selection.</summary>
    internal static bool AcceptsContext(Guid? organizationId) =>
        !HasPendingSelection || (SelectedId == organizationId);

    internal static void CommitContext(Guid? organizationId, bool refresh = false)
    {
        if (!AcceptsContext(organizationId))
        {
            return;
        }

        HasPendingSelection = false;
        SetSelection(organizationId, refresh);
    }

    /// <summary>
    /// Invalidates operations for the identical organization when the application context itself is
    /// recomposed, for example after verified cloud data replaces the local snapshot.
    /// </summary>
    private static void SetSelection(Guid? organizationId, bool refresh = false)
    {
        // Reselecting the current organization is a no-op unless refresh is requested, so pages
        // are not reset needlessly.
        if (!refresh && HasSelection && SelectedId == organizationId)
        {
            return;
        }

        HasSelection = true;
        SelectedId = organizationId;
        // Bumped before pages reset so operations captured under the old value already read as
        // stale during the reset.
        Generation++;
        // Iterates a copy because a page's reset may register pages and change the list.
        foreach (var reference in Pages.ToArray())
        {
            if (!reference.TryGetTarget(out var page))
            {
                continue;
            }

            try
            {
                page.InvalidateOrganizationView();
            }
            catch (Exception ex)
            {
                // One failing page must not stop the others from resetting; its operations are
                // still stale because the generation already moved.
                WorkspaceAdminTools.Services.Logging.ApplicationLog.Error("An organization page could not reset; its operations were invalidated.", ex);
            }
        }

        Pages.RemoveAll(reference => !reference.TryGetTarget(out _));
    }
}

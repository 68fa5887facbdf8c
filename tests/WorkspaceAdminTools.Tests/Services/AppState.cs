using System.Collections;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Tests.Services;

/// <summary>
/// The program's process-wide state that tests can only reach through hidden members: the
/// application's desktop lifetime (the headless test application refuses one once set up), the
/// organization context with the pages subscribed to it, and the pages' organization scope with the
/// pages it resets (and reloads) on each change of organization. An instance remembers them and
/// puts them back on Dispose, so the shells and pages a test made neither hear nor reload on the
/// context changes of later tests, and context refreshes a test left running are dropped.
/// </summary>
internal sealed class AppState : IDisposable
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly FieldInfo Lifetime = typeof(Application).GetField("_applicationLifetime", Hidden)!;
    private static readonly OrganizationContextService Context = OrganizationContextService.Instance;
    private static readonly FieldInfo RefreshVersion = typeof(OrganizationContextService).GetField("_refreshRequestVersion", Hidden)!;
    private static readonly FieldInfo[] ContextFields =
        new[] { "_current", "ContextChanged", "ContextUpdated" }.Select(name => typeof(OrganizationContextService).GetField(name, Hidden)!).ToArray();
    private static readonly Type Isolation = typeof(OrganizationContextService).Assembly.GetType("WorkspaceAdminTools.Services.Organizations.OrganizationViewIsolation")!;
    private static readonly PropertyInfo[] IsolationProperties =
        new[] { "SelectedId", "HasSelection", "HasPendingSelection" }.Select(name => Isolation.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static)!).ToArray();
    private static readonly IList IsolatedPages = (IList)Isolation.GetField("Pages", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private readonly Application? _application = Application.Current;
    private readonly object? _lifetime = Application.Current is { } application ? Lifetime.GetValue(application) : null;
    private readonly object?[] _context = ContextFields.Select(field => field.GetValue(Context)).ToArray();
    private readonly object?[] _isolation = IsolationProperties.Select(property => property.GetValue(null)).ToArray();
    private readonly object?[] _pages = IsolatedPages.Cast<object?>().ToArray();

    public void Dispose()
    {
        if (_application is not null) Lifetime.SetValue(_application, _lifetime);
        NewRefreshVersion();
        for (var i = 0; i < ContextFields.Length; i++) ContextFields[i].SetValue(Context, _context[i]);
        for (var i = 0; i < IsolationProperties.Length; i++) IsolationProperties[i].SetValue(null, _isolation[i]);
        IsolatedPages.Clear();
        foreach (var page in _pages) IsolatedPages.Add(page);
    }

    /// <summary>Dialogs (DialogService) find their owner through the desktop lifetime's main window.</summary>
    public static void UseMainWindow(Window owner) =>
        Lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = owner, ShutdownMode = ShutdownMode.OnExplicitShutdown });

    /// <summary>
    /// The program fills the organization context from a signed-in cloud session, which tests
    /// cannot have. As the context service does on a change: the snapshot, then the pages'
    /// organization scope (no event is raised).
    /// </summary>
    public static void SetContext(OrganizationContextSnapshot snapshot)
    {
        ContextFields[0].SetValue(Context, snapshot);
        Isolation.GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [snapshot.ActiveOrganization?.Id]);
    }

    /// <summary>
    /// Publishes the snapshot through the context's own publishing step, so subscribed pages
    /// receive it, as the newest refresh: one still running is dropped.
    /// </summary>
    public static Task<OrganizationContextSnapshot> PublishContextAsync(OrganizationContextSnapshot snapshot) =>
        (Task<OrganizationContextSnapshot>)typeof(OrganizationContextService).GetMethod("PublishSnapshotAsync", Hidden)!.Invoke(Context, [NewRefreshVersion(), snapshot])!;

    // As the context does when a selection begins: refreshes started before are stale once they finish.
    private static long NewRefreshVersion()
    {
        var version = (long)RefreshVersion.GetValue(Context)! + 1;
        RefreshVersion.SetValue(Context, version);
        return version;
    }
}

/*
 * Exercises the Users and Sensitive Users pages in demo mode, started as an Owner of demo.example
 * before each test and reset after it. It also checks that a set of pages and dialogs build and
 * bind in their views. Most tests construct view models directly and read results back from
 * DemoModeRuntime.Current; the suspend test goes through the demo desk and its shell command
 * instead. PageViews builds each view as ViewLocator does, shows it and any given dialogs briefly,
 * and gathers exceptions and binding warnings into one list. AssertNone reports that list in a
 * single message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.Views.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Users and Sensitive Users pages in the in-app demo mode (the Google directory and the maker's cloud are not here).
[Collection("Process state")]
public sealed class UsersPagesTests : IDisposable
{
    public UsersPagesTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    [AvaloniaFact]
    public async Task The_users_page_loads_the_demo_directory()
    {
        var page = new UsersViewModel();

        await page.RefreshUsers();

        // The runtime's first demo user must appear among the loaded users.
        Assert.Contains(page.FilteredUsers, u => u.Email == DemoModeRuntime.Current.Users[0].Email);
        Assert.StartsWith("Loaded", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Moving_checked_users_assigns_their_management_group()
    {
        var page = new UsersViewModel();
        await page.RefreshUsers();
        var assigned = new List<string>();
        // The cloud action is replaced with a recorder, so the test sees the move through the
        // emails passed to it.
        page.AssignManagementGroupUsersAction = (_, emails) => { assigned.AddRange(emails); return Task.CompletedTask; };
        var target = page.OrganizationalUnitOptions.First();
        // Picks a user outside the target group so the move changes something; First throws if
        // every user is already in it.
        var user = page.FilteredUsers.First(u => u.ManagementGroupName != target.DisplayName);
        page.SelectedTargetOrganizationalUnit = target;
        user.IsChecked = true;

        await page.MoveCheckedUsersToOuCommand.ExecuteAsync(null);

        Assert.Equal([user.Email], assigned);
        // The user's shown group is updated locally to the target's name as well.
        Assert.Equal(target.DisplayName, user.ManagementGroupName);
    }

    /// <summary>
    /// Each call builds a new page with its own identity service.
    /// </summary>
    private static SensitiveUsersViewModel SensitivePage() => new(new GoogleIdentityService(), () => null);

    [AvaloniaFact]
    public async Task The_sensitive_users_page_lists_the_demo_protected_users()
    {
        var page = SensitivePage();

        await page.RefreshAsync();

        Assert.NotEmpty(page.Users);
        // The page must list exactly as many users as the runtime holds as sensitive.
        Assert.Equal(DemoModeRuntime.Current.SensitiveUsers.Count, page.Users.Count);
    }

    [AvaloniaFact]
    public async Task Save_restrictions_is_enabled_for_an_owner_once_the_page_has_loaded()
    {
        var page = SensitivePage();
        // The page is shown in its view before the refresh, so the button's enabled state is read
        // from the live binding after loading.
        var window = new Window { Content = new SensitiveUsersView { DataContext = page } };
        window.Show();

        await page.RefreshAsync();

        // The button is found by its text; Single throws if there is none or more than one.
        Assert.True(window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Save restrictions")).IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Adding_a_demo_directory_user_protects_it()
    {
        var demo = DemoModeRuntime.Current;
        // Picks a demo user who is not yet sensitive, comparing emails without regard to case, so
        // the add is a real addition.
        var user = demo.Users.First(u => !demo.SensitiveUsers.Any(s => s.Email.Equals(u.Email, StringComparison.OrdinalIgnoreCase)));

        await SensitivePage().AddUserAsync(user.Email, "");

        // The new protection shows up directly in the runtime's sensitive list.
        Assert.Contains(demo.SensitiveUsers, s => s.Email == user.Email);
    }

    [AvaloniaFact]
    public async Task Only_an_owner_can_remove_protection()
    {
        // Restarting demo mode as an Auditor replaces the Owner runtime the constructor started;
        // Dispose still resets it.
        DemoModeRuntime.Start("Auditor", "demo.example");
        var page = SensitivePage();
        await page.RefreshAsync();
        var before = DemoModeRuntime.Current.SensitiveUsers.Count;
        page.SelectedUser = page.Users.First();

        await page.RemoveCommand.ExecuteAsync(null);

        // An unchanged count shows the Auditor's removal was refused.
        Assert.Equal(before, DemoModeRuntime.Current.SensitiveUsers.Count);
    }

    [AvaloniaFact]
    public async Task Suspending_the_selected_user_suspends_the_account_once_confirmed()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<UsersViewModel>(desk.Main.ShowUsersCommand);
        var marcus = DemoDesk.User("marcus.lee");
        // The page fills asynchronously, so the test waits for the user to appear before selecting
        // them.
        await desk.WaitUntilAsync(() => page.FilteredUsers.Any(u => u.Email == marcus));
        page.SelectedUser = page.FilteredUsers.Single(u => u.Email == marcus);

        await desk.RunAsync(page.ToggleSelectedAccountStatusCommand);

        // Both the runtime's record and the page's display must show the suspension.
        Assert.True(DemoModeRuntime.Current.Users.Single(u => u.Email == marcus).Suspended);
        Assert.Equal("Suspended", page.SelectedUser.AccountStatusDisplay);
    }

    [AvaloniaFact]
    public void The_user_sensitive_bulk_and_member_pages_open_in_their_views()
    {
        var identity = new GoogleIdentityService();

        // Every page's faults are joined and asserted once, so a single failure message lists
        // every page and dialog that failed.
        PageViews.AssertNone(PageViews.Faults(new UsersViewModel(), () => new UserDetailsDialog())
            .Concat(PageViews.Faults(new IxmelixViewModel()))
            .Concat(PageViews.Faults(new ReportsViewModel()))
            .Concat(PageViews.Faults(new SensitiveUsersViewModel(identity, () => null)))
            .Concat(PageViews.Faults(new BulkOperationsViewModel(identity)))
            .Concat(PageViews.Faults(new BulkToolsHubViewModel()))
            .Concat(PageViews.Faults(new BulkGroupDeleteViewModel()))
            .Concat(PageViews.Faults(new OrganizationMembersViewModel(identity, () => null, () => Task.CompletedTask),
                () => new TaskPermissionsDialog(), () => new OrganizationFeatureControlsDialog(),
                () => new RestoreAccessDialog("ada@demo.example", "Auditor", ["Administrator", "Auditor"]), () => new RecoveryCodeDialog())));
    }
}

internal static class PageViews
{
    /// <summary>
    /// Set once App's resources have been copied into the running application, so later calls skip
    /// the copy.
    /// </summary>
    private static bool _resourcesLoaded;

    // Builds the page's view as the shell's content host does (ViewLocator, from the view model)
    // under the program's own resources, shows it and the dialogs the page opens on the same view
    // model, and returns what failed to build, load or bind.
    public static List<string> Faults(object viewModel, params Func<Window>[] dialogs)
    {
        if (!_resourcesLoaded)
        {
            // Initializing a new App loads its resources; copying each one into
            // Application.Current lets the views' resource lookups resolve.
            var app = new App();
            app.Initialize();
            foreach (var resource in app.Resources) Application.Current!.Resources[resource.Key] = resource.Value;
            _resourcesLoaded = true;
        }
        var faults = new List<string>();
        // The logger sink is swapped only while the views are built and shown, and the finally
        // block restores it, so other tests log as before.
        var previousSink = Logger.Sink;
        Logger.Sink = new BindingFaults(faults);
        try
        {
            var view = new ViewLocator().Build(viewModel);
            // ViewLocator returns a TextBlock when it finds no view; that case is reported as a
            // fault without showing anything.
            if (view is TextBlock) return [viewModel.GetType().Name + ": no view"];
            Show(new Window { DataContext = viewModel, Content = view });
            foreach (var open in dialogs)
            {
                var dialog = open();
                // A dialog keeps any DataContext it set itself; otherwise it shares the page's
                // view model.
                dialog.DataContext ??= viewModel;
                Show(dialog);
            }
        }
        catch (Exception exception) { faults.Add(viewModel.GetType().Name + ": " + exception.Message); }
        finally { Logger.Sink = previousSink; }
        return faults;
    }

    public static void AssertNone(IEnumerable<string> faults)
    {
        var all = faults.ToList();
        Assert.True(all.Count == 0, string.Join(Environment.NewLine, all));
    }

    private static void Show(Window window)
    {
        window.Show();
        // Running dispatcher jobs and layout before closing lets bindings evaluate and log their
        // warnings while the window is shown.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        window.Close();
    }

    // A binding whose path names nothing on its source is logged, not thrown. (A path through an
    // item not chosen yet, "Value is null", is not a fault.)
    private sealed class BindingFaults(List<string> faults) : ILogSink
    {
        /// <summary>
        /// Only warnings or worse from the Binding area reach the sink.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => faults.Add(messageTemplate);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // The message is kept, with its values appended, unless one of the values starts with
            // "Value is null".
            if (!propertyValues.Any(value => value is string text && text.StartsWith("Value is null"))) faults.Add(messageTemplate + " " + string.Join(", ", propertyValues));
        }
    }
}

/*
 * Drives the program's main view model and main window on Avalonia's headless platform. The tests
 * cover start-up, welcome GAM detection, navigation, tool search, demo organizations and roles,
 * permission gates and sign-out. Most tests first sign in through demo mode, either with
 * SignedInDemoAsync or with DemoDesk.OpenAsync, and then act through commands or clicks. They
 * check the navigation's current page or the shell's flags. Because demo sign-in touches
 * process-wide state, each test owns an AppState, and Dispose clears the demo runtime and the
 * authorization guard after every test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Tests.Pages;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Setup;
using Xunit;

namespace WorkspaceAdminTools.Tests.Shell;

// The main view model configures process-wide guards, the in-app demo mode and the organization
// context's subscribers, so these tests share the demo collection and undo all three afterwards.
[Collection("DemoModeRuntime")]
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh AppState, which
    /// Dispose then releases.
    /// </summary>
    private readonly AppState _state = new();

    public void Dispose()
    {
        _state.Dispose();
        // Dispose runs even when a test fails, so one test's demo organization, role or
        // authorization cannot carry over into the next test.
        DemoModeRuntime.Reset();
        OrganizationExecutionAuthorizationGuard.Clear();
    }

    /// <summary>
    /// Signs in without a window, for tests that read only view model state.
    /// </summary>
    private static async Task<MainViewModel> SignedInDemoAsync()
    {
        var viewModel = new MainViewModel();
        await viewModel.EnterDemoMode();
        return viewModel;
    }

    [AvaloniaFact]
    public void The_real_app_opens_the_welcome_launcher_on_a_new_machine()
    {
        // The App picks its main window from the lifetime it is given, so a classic desktop
        // lifetime is set before OnFrameworkInitializationCompleted; with the test process's empty
        // data folders it picks the welcome launcher.
        var app = new App { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();

        var desktop = (IClassicDesktopStyleApplicationLifetime)app.ApplicationLifetime!;
        Assert.IsType<WelcomeLauncherWindow>(desktop.MainWindow);
    }

    [AvaloniaFact]
    public async Task The_welcome_GAM_step_finds_gam_on_the_path_and_the_sections_of_its_configuration()
    {
        // Builds a fake install: a bin folder holding a gam shell script, and a gamcfg folder
        // holding gam.cfg with a DEFAULT section and a second section whose name is padded with
        // spaces inside its brackets.
        var root = Directory.CreateTempSubdirectory("wat-gam-").FullName;
        var gam = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "bin")).FullName, "gam");
        var configuration = Directory.CreateDirectory(Path.Combine(root, "gamcfg")).FullName;
        File.WriteAllText(gam, "#!/bin/sh\necho 'GAM 7.05.01 - https://github.com/GAM-team/GAM'\n");
        // SetUnixFileMode is not supported on Windows, so this test needs a Unix-like system.
        File.SetUnixFileMode(gam, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(configuration, "gam.cfg"), "[DEFAULT]\nno_browser = true\n\n[ example.com ]\ndomain = example.com\n");
        // The original values are kept for the finally block; when GAMCFGDIR was unset, restoring
        // null removes it again.
        var path = Environment.GetEnvironmentVariable("PATH");
        var configured = Environment.GetEnvironmentVariable("GAMCFGDIR");
        // Prepending the bin folder makes the fake script the first gam found on PATH, ahead of
        // any installed copy.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(gam) + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("GAMCFGDIR", configuration);
        try
        {
            // The welcome domain decides which section is chosen: with sections DEFAULT and
            // example.com, the padded one, once trimmed, is selected instead of the first.
            var viewModel = new MainViewModel { WelcomeOrganizationDomain = "example.com" };

            await viewModel.DetectWelcomeGamCommand.ExecuteAsync(null);

            Assert.Equal(gam, viewModel.WelcomeGamExecutablePath);
            Assert.Equal(configuration, viewModel.WelcomeGamConfigurationDirectory);
            Assert.Equal(["DEFAULT", "example.com"], viewModel.WelcomeGamSections);
            Assert.Equal("example.com", viewModel.WelcomeGamSection);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("GAMCFGDIR", configured);
            Directory.Delete(root, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task Every_section_and_tool_of_the_navigation_opens_a_page_with_a_view()
    {
        // The page views read the program's own resources, as under the real App.
        var app = new App();
        app.Initialize();
        foreach (var resource in app.Resources)
        {
            Application.Current!.Resources[resource.Key] = resource.Value;
        }
        var viewModel = await SignedInDemoAsync();
        // Prepend puts each primary entry ahead of its own submenu entries, so both sections and
        // tools are opened.
        var entries = viewModel.ShellPrimaryEntries.SelectMany(e => e.SubmenuEntries.Prepend(e)).ToList();
        // Search results for "Bulk" are added so tools reached through search are opened too; the
        // search is cleared before any page is opened.
        viewModel.ShellToolSearch = "Bulk";
        entries.AddRange(viewModel.ShellSearchResults);
        viewModel.ShellToolSearch = "";

        // Guards against an empty or partial entry list passing the loop trivially.
        Assert.Contains(entries, e => e.Section == "Gmail" && e.Title == "Email Archive");
        var failures = new List<string>();
        foreach (var entry in entries)
        {
            // A command that throws fails the test at once; only building the view is caught and
            // recorded.
            entry.Command.Execute(null);
            try
            {
                // ViewLocator returns a TextBlock when no view matches the page's type, so that
                // case counts as a missing view.
                if (new ViewLocator().Build(viewModel.Navigation.CurrentPage) is TextBlock)
                    failures.Add($"{entry.SearchLabel}: {viewModel.Navigation.CurrentPage?.GetType().Name} has no view");
            }
            catch (Exception ex)
            {
                failures.Add($"{entry.SearchLabel}: {(ex.InnerException ?? ex).Message}");
            }
        }

        // Failures are collected rather than asserted in the loop, so a single run reports every
        // entry without a working view.
        Assert.Empty(failures);
    }

    [AvaloniaFact]
    public async Task A_tool_search_result_opens_its_page_and_clears_the_search()
    {
        using var desk = await DemoDesk.OpenAsync();
        // The program's theme gives the result list its item presenter, as under the real App.
        var theme = new FluentTheme();
        Application.Current!.Styles.Add(theme);
        var window = new MainWindow { DataContext = desk.Main };
        window.Show();

        desk.Main.ShellToolSearch = "group delete";
        // Layout has to run so the filtered result list creates the button that is clicked by its
        // label.
        window.UpdateLayout();
        DemoDesk.Click(window, "Bulk Tools · Group Delete");
        // RunJobs drains queued dispatcher work so navigation and the search reset finish before
        // the assertions.
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<BulkGroupDeleteViewModel>(desk.Main.Navigation.CurrentPage);
        Assert.Equal("", desk.Main.ShellToolSearch);
        window.Close();
        Application.Current.Styles.Remove(theme);
    }

    [AvaloniaFact]
    public async Task The_Bulk_Tools_hub_lists_the_available_Bulk_Tools_entries()
    {
        var viewModel = await SignedInDemoAsync();

        viewModel.ShowBulkToolsCommand.Execute(null);

        var hub = Assert.IsType<BulkToolsHubViewModel>(viewModel.Navigation.CurrentPage);
        // Assert.Equal compares the sequences in order, so the hub's listing order is checked as
        // well.
        Assert.Equal(["Bulk Tools · Group Delete", "Bulk Tools · More Tools", "Bulk Tools · Bulk Group Membership"], hub.Tools.Select(t => t.SearchLabel));
        Assert.All(hub.Tools, t => Assert.True(t.IsAvailable));
    }

    [AvaloniaFact]
    public async Task The_footer_Settings_button_and_the_Users_section_Ixmelix_entry_open_their_pages()
    {
        using var desk = await DemoDesk.OpenAsync();
        var window = new MainWindow { DataContext = desk.Main };
        window.Show();

        // The footer button is reached by its content through the window, while the Ixmelix entry
        // is run straight through its command.
        DemoDesk.Click(window, "Settings");
        Assert.True(desk.Main.IsSettingsActive);

        desk.Main.ShellPrimaryEntries.Single(e => e.Section == "Users").SubmenuEntries.Single(e => e.Title == "Ixmelix").Command.Execute(null);
        Assert.True(desk.Main.IsIxmelixActive);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Choosing_the_second_demo_organization_switches_the_simulated_data()
    {
        var viewModel = await SignedInDemoAsync();

        // Selecting an organization choice updates both the selected organization and the demo
        // runtime's key, which decides the simulated data.
        viewModel.SelectedOrganizationChoice = viewModel.OrganizationChoices.Single(c => c.LocalProfile!.Domain == "demo2.example");

        Assert.Equal("demo2.example", viewModel.SelectedOrganization!.Domain);
        Assert.Equal("demo2.example", DemoModeRuntime.OrganizationKey);
    }

    [AvaloniaFact]
    public async Task The_auditor_demo_role_hides_the_operational_navigation()
    {
        var viewModel = await SignedInDemoAsync();

        viewModel.DemoRole = "Auditor";

        Assert.True(viewModel.IsAuditor);
        Assert.False(viewModel.IsOperationalNavigationVisible);
        Assert.DoesNotContain(viewModel.ShellPrimaryEntries, e => e.Section == "Organization");
    }

    [AvaloniaFact]
    public async Task A_demo_administrator_without_the_configure_permission_cannot_open_the_Directory_Sync_settings_or_Never_Sync()
    {
        using var desk = await DemoDesk.OpenAsync();
        desk.Main.DemoRole = "Administrator";
        // The page shown before the two commands; both must leave navigation on it even though
        // CanUseDirectorySync stays true.
        var home = desk.Main.Navigation.CurrentPage;

        desk.Main.ShowDirectorySyncSettingsCommand.Execute(null);
        desk.Main.ShowDirectorySyncNeverSyncCommand.Execute(null);

        Assert.True(desk.Main.CanUseDirectorySync);
        Assert.Same(home, desk.Main.Navigation.CurrentPage);
    }

    [AvaloniaFact]
    public async Task Signing_out_of_demo_mode_returns_to_the_sign_in_screen()
    {
        var viewModel = await SignedInDemoAsync();

        await viewModel.SignOutGoogleCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsDemoMode);
        Assert.True(viewModel.IsAuthenticationGateVisible);
        Assert.True(viewModel.IsSignedOut);
        Assert.Empty(viewModel.Organizations);
    }

    [AvaloniaFact]
    public async Task The_main_window_swaps_the_sign_in_screen_for_the_shell_once_signed_in()
    {
        var viewModel = new MainViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // A button counts as shown only if it and every logical ancestor control are visible,
        // since a visible button can still sit inside a hidden panel.
        bool Shown(string content) => window.GetLogicalDescendants().OfType<Button>()
            .Any(b => Equals(b.Content, content) && b.IsVisible && b.GetLogicalAncestors().OfType<Control>().All(c => c.IsVisible));

        Assert.True(Shown("Sign in with Google"));
        Assert.False(Shown("Reset this Demo organization"));

        // The window is bound to this view model, so signing in here must swap the screens through
        // bindings alone.
        await viewModel.EnterDemoMode();

        Assert.False(Shown("Sign in with Google"));
        Assert.True(Shown("Reset this Demo organization"));
        window.Close();
    }
}

/*
 * Checks that the dashboard reports the active demo organization and counts from its simulated
 * history. Also checks that the dashboard view's History and Users buttons run the navigation
 * actions the shell assigns. The constructor starts the demo runtime as Owner of demo.example for
 * each test, and Dispose disposes the AppState before resetting the runtime.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

/// <summary>
/// Shares a collection with the other tests that start or reset DemoModeRuntime, so they never run
/// at the same time.
/// </summary>
[Collection("DemoModeRuntime")]
public sealed class DashboardPageTests : IDisposable
{
    private readonly AppState _state = new();

    public DashboardPageTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose()
    {
        _state.Dispose();
        DemoModeRuntime.Reset();
    }

    [AvaloniaFact]
    public async Task Refresh_shows_the_active_organization_and_its_simulated_history()
    {
        // Makes demo.example the active organization; the profile it returns supplies the expected
        // display name.
        var organization = PageTestSupport.UseActiveOrganization("demo.example");
        var history = DemoModeRuntime.ForOrganization("demo.example").History;
        var dashboard = new DashboardViewModel();

        await dashboard.RefreshAsync();

        Assert.Equal(organization.DisplayName, dashboard.OrganizationName);
        Assert.Equal(history.Count(item => item.Success), dashboard.SuccessfulActions);
        // Successful plus failed must equal the total row count, so no history row is left out or
        // counted twice.
        Assert.Equal(history.Count, dashboard.SuccessfulActions + dashboard.FailedActions);
        // The newest entry is found by Timestamp descending; RecentActivity only has to begin with
        // that entry's action.
        Assert.StartsWith(history.OrderByDescending(item => item.Timestamp).First().Action, dashboard.RecentActivity);
    }

    [AvaloniaFact]
    public void The_dashboard_history_and_users_links_run_the_shell_navigation()
    {
        var opened = new List<string>();
        var dashboard = new DashboardViewModel
        {
            ShowHistoryAction = () => opened.Add("History"),
            ShowUsersAction = () => opened.Add("Users")
        };
        var window = new Window { Content = new DashboardView { DataContext = dashboard } };
        // The window is shown so the view is built and its buttons are bound to the dashboard's
        // commands.
        window.Show();

        var buttons = window.GetLogicalDescendants().OfType<Button>().ToList();
        // Buttons are matched by the command instance they are bound to rather than by their text,
        // then executed directly.
        buttons.First(button => ReferenceEquals(button.Command, dashboard.ShowHistoryCommand)).Command!.Execute(null);
        buttons.First(button => ReferenceEquals(button.Command, dashboard.ShowUsersCommand)).Command!.Execute(null);

        Assert.Equal(["History", "Users"], opened);
    }
}

/*
 * Runs the Demo start and its setup wizard under the isolation gate. One test activates the gate,
 * runs both self-tests and checks that the gate stays active. The other starts the coordinator on
 * a fresh desktop lifetime and clicks Next until Configure Contoso Health shows. It then opens
 * that organization dialog, checks the groups it lists, and reads the runtime's organization key
 * after the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Pages;
using WorkspaceAdminTools.Views.Setup;
using Xunit;

namespace WorkspaceAdminTools.Demo.Tests;

// The gate rewrites this process's environment for good, so the Demo start runs in its own test
// project. The steps are DemoProgram.Main's, in its order, up to the UI loop.
public sealed class DemoStartTests
{
    /// <summary>
    /// A plain Fact, not AvaloniaFact: this test only activates the gate and runs the self-tests,
    /// with no window shown.
    /// </summary>
    [Fact]
    public void The_demo_start_isolates_the_process_and_passes_both_self_tests()
    {
        // GetEnvironmentVariable returns null when WAT_DEMO_ROLE is unset, so Activate may receive
        // null here.
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));

        DemoExperienceSelfTest.Run();
        DemoReplicaSelfTest.Run();

        Assert.True(DemoIsolationGate.IsActive);
    }

    // The setup's Management Groups step: Configure Contoso Health lists Contoso Health's groups,
    // and the Demo is back on Northwind Publishing once that window closes.
    [AvaloniaFact]
    public async Task Configure_Contoso_Health_in_the_demo_setup_lists_Contoso_Healths_management_groups()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoModeRuntime.Reset();
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        DemoExperienceCoordinator.Start(desktop);
        var setup = Assert.IsType<FirstLaunchWindow>(desktop.MainWindow);
        // A button that is hidden or disabled counts as not shown. A Next that is disabled while
        // its step is checked therefore makes the wait at 338 keep polling.
        Button? Shown(string content) => setup.GetLogicalDescendants().OfType<Button>()
            .FirstOrDefault(b => Equals(b.Content, content) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled);
        // Polls up to 300 times, about 10 ms apart, and runs the queued UI jobs before each check
        // so the headless windows update between attempts.
        async Task<bool> Until(Func<bool> condition)
        {
            for (var attempt = 0; attempt < 300; attempt++)
            {
                Dispatcher.UIThread.RunJobs();
                if (condition()) return true;
                await Task.Delay(10);
            }
            return false;
        }

        // Makes at most 8 clicks. If Configure Contoso Health never appears, the null-forgiving
        // call at 342 throws and the test fails there.
        for (var step = 0; step < 8 && Shown("Configure Contoso Health") is null; step++)
        {
            Assert.True(await Until(() => Shown("Next") is not null));
            // Only a step with exactly one text box gets the name, which fills the branding step.
            // SingleOrDefault throws if a step shows two.
            setup.GetLogicalDescendants().OfType<TextBox>().SingleOrDefault()?.Text = "Fabrikam Studio";
            Shown("Next")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        Shown("Configure Contoso Health")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await Until(() => setup.OwnedWindows.Any()));
        var dialog = setup.OwnedWindows.Single();
        var page = (OrganizationsViewModel)dialog.GetLogicalDescendants().OfType<OrganizationsView>().Single().DataContext!;

        // Sorting the names makes the check independent of the order the page lists its groups in.
        Assert.Equal(["Clinical Operations", "Operations", "Technology"], page.OrganizationalUnits.Select(g => g.DisplayName).Order());
        dialog.Close();
        Assert.True(await Until(() => !setup.OwnedWindows.Any()));
        // Once the dialog has closed, the runtime's organization key is back on demo.example.
        Assert.Equal("demo.example", DemoModeRuntime.OrganizationKey);
        setup.Close();
    }
}

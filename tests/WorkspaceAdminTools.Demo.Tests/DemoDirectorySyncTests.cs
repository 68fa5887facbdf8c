using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.NeverSync;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Demo.Tests;

// Directory Sync in the Demo edition, whose simulated organizations, connectors and Never Sync
// file stand only under the isolation gate.
public sealed class DemoDirectorySyncTests
{
    [AvaloniaFact]
    public async Task The_Never_Sync_list_keeps_its_addresses_when_it_is_read_again()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        var page = new NeverSyncViewModel { NewEmail = "events.shared@demo.example", NewReason = "Shared mailbox" };

        await page.AddEntryCommand.ExecuteAsync(null);

        // A new service reads the saved file as the program does after a restart.
        Assert.Contains("events.shared@demo.example", await new NeverSyncService().LoadEmailSetAsync());
    }

    [AvaloniaFact]
    public async Task Two_pages_saving_the_Never_Sync_list_in_turn_keep_each_others_addresses()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        // Each page holds its own service, as the Never Sync and Users pages do.
        var neverSyncPage = new NeverSyncService();
        var usersPage = new NeverSyncService();

        await neverSyncPage.SaveAsync([.. await neverSyncPage.LoadAsync(), new NeverSyncEntry { Email = "helpdesk@demo.example" }]);
        await usersPage.SaveAsync([.. await usersPage.LoadAsync(), new NeverSyncEntry { Email = "liam.oconnor@demo.example" }]);
        await neverSyncPage.SaveAsync([.. await neverSyncPage.LoadAsync(), new NeverSyncEntry { Email = "maya.patel@demo.example" }]);

        Assert.Superset(
            new HashSet<string> { "helpdesk@demo.example", "liam.oconnor@demo.example", "maya.patel@demo.example" },
            await usersPage.LoadEmailSetAsync());
    }

    [AvaloniaFact]
    public async Task After_Apply_the_preview_shows_the_written_contacts_as_unchanged()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoModeRuntime.Reset();
        var viewModel = new MainViewModel();
        viewModel.PrepareStandaloneDemoSignedOutState();
        var window = new MainWindow { DataContext = viewModel };
        // Dialogs find their owner through the desktop lifetime; the headless application takes one
        // only through its field.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        window.Show();
        await viewModel.SignInWithGoogleCommand.ExecuteAsync(null);
        viewModel.ShowDirectorySyncCompareCommand.Execute(null);
        var page = Assert.IsType<CompareViewModel>(viewModel.Navigation.CurrentPage);
        await page.RefreshOrganizationSelectionsAsync();
        await page.CompareDirectoriesCommand.ExecuteAsync(null);
        var created = page.CreateCount;

        // The confirmation is answered without calendar changes, the closing summary is closed.
        var apply = page.ApplySelectedChangesCommand.ExecuteAsync(null);
        while (!apply.IsCompleted)
        {
            foreach (var dialog in window.OwnedWindows.ToList()) dialog.Close(dialog is ApplyChangesDialog ? new ApplyChangesDialogResult(CalendarSyncMode.None) : null);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(5);
        }
        await apply;
        window.Close();
        lifetime.SetValue(Application.Current, null);

        Assert.NotEqual(0, created);
        Assert.Equal((0, created), (page.CreateCount, page.NoChangeCount));
    }
}

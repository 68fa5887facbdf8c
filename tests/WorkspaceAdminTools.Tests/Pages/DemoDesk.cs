using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The shell signed in to the in-app demo on a throw-away machine (Sandbox: its own data folder and
// keychain), with a shown main window so the pages' confirmations and messages open as they do in
// the program. Confirmations are answered with Answer; every other dialog is recorded in Messages.
internal sealed class DemoDesk : IDisposable
{
    private readonly Sandbox _machine;
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    // The headless test application refuses a lifetime once set up, so its field is set directly.
    private static readonly FieldInfo Lifetime = typeof(Application).GetField("_applicationLifetime", Hidden)!;
    private static readonly FieldInfo Snapshot = typeof(OrganizationContextService).GetField("_current", Hidden)!;
    private readonly IApplicationLifetime? _previousLifetime = Application.Current!.ApplicationLifetime;
    private readonly object? _previousSnapshot = Snapshot.GetValue(OrganizationContextService.Instance);
    private readonly Window _window = new();

    public MainViewModel Main { get; }
    public List<string> Messages { get; } = [];
    public bool Answer { get; set; } = true;

    private DemoDesk(Sandbox machine)
    {
        _machine = machine;
        Main = new MainViewModel();
    }

    public static async Task<DemoDesk> OpenAsync(string domain = "demo.example")
    {
        // The archive scheduler is one per process and keeps the process's own data folder, which
        // outlives the sandbox.
        _ = GmailArchiveJobManager.Instance;
        var desk = new DemoDesk(new Sandbox());
        Lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = desk._window, ShutdownMode = ShutdownMode.OnExplicitShutdown });
        desk._window.Show();
        await desk.WaitUntilAsync(() => !desk.Main.IsStartupInitializing);
        await desk.Main.EnterDemoMode();
        if (domain != "demo.example")
            desk.Main.SelectedOrganizationChoice = desk.Main.OrganizationChoices.Single(c => c.LocalProfile!.Domain == domain);
        await desk.PublishDemoContextAsync(domain);
        return desk;
    }

    // The Demo edition's organization context (RefreshAsync under the isolation gate, which this
    // test project may not activate) publishes the demo catalog with the runtime's organization
    // active; the same snapshot is published here, through the context's own publishing step.
    private async Task PublishDemoContextAsync(string domain)
    {
        var context = OrganizationContextService.Instance;
        var organizations = DemoOrganizationCatalog.GetProfiles();
        var snapshot = new OrganizationContextSnapshot
        {
            Organizations = organizations, EnabledOrganizations = organizations, ConfiguredOrganizations = organizations,
            DirectorySyncOrganizations = organizations, ActiveOrganization = organizations.Single(o => o.Domain == domain)
        };
        var version = (long)typeof(OrganizationContextService).GetField("_refreshRequestVersion", Hidden)!.GetValue(context)!;
        await (Task<OrganizationContextSnapshot>)typeof(OrganizationContextService).GetMethod("PublishSnapshotAsync", Hidden)!.Invoke(context, [version, snapshot])!;
        await RunAsync(Task.CompletedTask);
        Messages.Clear();
    }

    public static string User(string name, string domain = "demo.example") => $"{name}@{domain}";

    // The newest row of the local administrative history the services write after each change.
    public static async Task<AdministrativeHistoryRecord> LastHistoryAsync() => (await new AdministrativeHistoryService().LoadAsync()).First();

    public T Open<T>(ICommand show)
    {
        show.Execute(null);
        return Assert.IsType<T>(Main.Navigation.CurrentPage);
    }

    // Runs a page command to its end, answering the dialogs it opens on the way.
    public async Task RunAsync(Task command)
    {
        while (!command.IsCompleted)
        {
            AnswerDialogs();
            await Task.Delay(5);
        }
        await command;
        AnswerDialogs();
    }

    public Task RunAsync(IAsyncRelayCommand command) => RunAsync(command.ExecuteAsync(null));

    // Lets the page's own background work (debounced loads) run until the condition holds.
    public async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            AnswerDialogs();
            await Task.Delay(10);
        }
        Assert.True(condition(), "Timed out; messages: " + string.Join(" / ", Messages));
    }

    private void AnswerDialogs()
    {
        Dispatcher.UIThread.RunJobs();
        foreach (var dialog in _window.OwnedWindows.ToList())
        {
            switch (dialog)
            {
                case HighImpactConfirmationDialog or ConfirmationDialog: dialog.Close(Answer); break;
                case { DataContext: MessageDialogData data }: Messages.Add(data.Title + ": " + data.Message); dialog.Close(); break;
                default: Messages.Add(dialog.GetType().Name); dialog.Close(); break;
            }
        }
        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        AnswerDialogs();
        _window.Close();
        Lifetime.SetValue(Application.Current, _previousLifetime);
        Snapshot.SetValue(OrganizationContextService.Instance, _previousSnapshot);
        var isolation = typeof(OrganizationContextService).Assembly.GetType("WorkspaceAdminTools.Services.Organizations.OrganizationViewIsolation")!;
        foreach (var flag in new[] { "HasSelection", "HasPendingSelection" })
            isolation.GetProperty(flag, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        _machine.Dispose();
    }
}

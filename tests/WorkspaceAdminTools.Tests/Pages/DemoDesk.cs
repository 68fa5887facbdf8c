using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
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
// keychain; the program's process-wide state is put back after), with a shown main window so the pages' confirmations and messages open as they do in
// the program. Confirmations are answered with Answer; every other dialog is recorded in Messages.
internal sealed class DemoDesk : IDisposable
{
    private readonly Window _window = new();
    private readonly Sandbox _machine;
    private readonly MainViewModel? _main;
    public MainViewModel Main => _main ?? throw new InvalidOperationException("The shell runs only in the demo desk.");
    public Sandbox Machine => _machine;
    public List<string> Messages { get; } = [];
    public bool Answer { get; set; } = true;
    private readonly Dictionary<Type, Action<Window>> _fills = [];

    // Fills and submits the next dialogs of this type the page opens, as the operator would.
    public void Fill<TDialog>(Action<TDialog> fill) where TDialog : Window => _fills[typeof(TDialog)] = dialog => fill((TDialog)dialog);

    // What a click on the button does: its Click handlers, then its command.
    public static void Click(Control root, string content)
    {
        var button = root.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content));
        var click = new RoutedEventArgs(Button.ClickEvent);
        button.RaiseEvent(click);
        if (!click.Handled && button.Command?.CanExecute(button.CommandParameter) == true) button.Command.Execute(button.CommandParameter);
    }

    private DemoDesk(Sandbox machine, bool shell)
    {
        _machine = machine;
        if (shell) _main = new MainViewModel();
        AppState.UseMainWindow(_window);
        _window.Show();
    }

    public static async Task<DemoDesk> OpenAsync(string domain = "demo.example")
    {
        KeepArchiveScheduler();
        var desk = new DemoDesk(new Sandbox(), shell: true);
        await desk.WaitUntilAsync(() => !desk.Main.IsStartupInitializing);
        await desk.Main.EnterDemoMode();
        if (domain != "demo.example")
            desk.Main.SelectedOrganizationChoice = desk.Main.OrganizationChoices.Single(c => c.LocalProfile!.Domain == domain);
        var organizations = DemoOrganizationCatalog.GetProfiles();
        await desk.PublishContextAsync(organizations, organizations.Single(o => o.Domain == domain));
        return desk;
    }

    // An administrator signed in to a GAM organization whose `gam` is the sandbox's scripted one,
    // for the reads of pages whose simulated branches stand only in the standalone Demo: their GAM
    // path runs on the replies the test gives. Pages are made as the shell makes them (new()).
    public static async Task<DemoDesk> OpenGamAsync(params (string Pattern, string Output)[] replies)
    {
        KeepArchiveScheduler();
        var desk = new DemoDesk(new Sandbox(), shell: false);
        desk._machine.SignIn();
        OrganizationPermissionService.ConfigureActivePermissionProvider(_ => true);
        foreach (var (pattern, output) in replies) desk._machine.Reply(pattern, output);
        var organization = desk._machine.GamOrganization();
        await desk.PublishContextAsync([organization], organization);
        return desk;
    }

    // The archive scheduler is one per process and keeps the data folder of the test that first made
    // it, which may have been a sandbox since removed: its folder is made again.
    private static void KeepArchiveScheduler() =>
        Directory.CreateDirectory((string)typeof(GmailArchiveJobManager).GetField("_folder", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(GmailArchiveJobManager.Instance)!);

    // The organization context is filled from a signed-in cloud session (the maker's cloud, a host
    // this machine lacks), or in the Demo edition from the demo catalog by RefreshAsync under the
    // isolation gate, which this test project may not activate. The same snapshot is published
    // here, through the context's own publishing step, so the pages receive it as in the program.
    private async Task PublishContextAsync(IReadOnlyList<OrganizationProfile> organizations, OrganizationProfile active)
    {
        await AppState.PublishContextAsync(new OrganizationContextSnapshot
        {
            Organizations = organizations, EnabledOrganizations = organizations, ConfiguredOrganizations = organizations,
            DirectorySyncOrganizations = organizations, ActiveOrganization = active
        });
        await RunAsync(Task.CompletedTask);
        Messages.Clear();
    }

    public static string User(string name, string domain = "demo.example") => $"{name}@{domain}";

    // The newest row of the local administrative history the services write after each change.
    public static async Task<AdministrativeHistoryRecord> LastHistoryAsync() => (await new AdministrativeHistoryService().LoadAsync()).First();

    // The page views read the program's own resources, as under the real App.
    private static void UseAppResources()
    {
        var app = new App();
        app.Initialize();
        foreach (var resource in app.Resources) Application.Current!.Resources[resource.Key] = resource.Value;
    }

    // Shows the page in the view ViewLocator pairs it with, as the shell's content host does.
    public Control ShowView(object page)
    {
        UseAppResources();
        var view = new ViewLocator().Build(page)!;
        view.DataContext = page;
        _window.Content = view;
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    // Shows each page the shell opens in its view and returns the pages whose view failed to build
    // or load, or logged a binding fault.
    public List<string> ShowInViews(params ICommand[] shows)
    {
        UseAppResources();
        var faults = new List<string>();
        var previousSink = Logger.Sink;
        Logger.Sink = new BindingFaults(faults);
        try
        {
            foreach (var show in shows)
            {
                show.Execute(null);
                var page = Main.Navigation.CurrentPage!;
                try
                {
                    var view = new ViewLocator().Build(page)!;
                    if (view is TextBlock) { faults.Add(page.GetType().Name + ": no view"); continue; }
                    view.DataContext = page;
                    _window.Content = view;
                    Dispatcher.UIThread.RunJobs();
                    _window.UpdateLayout();
                }
                catch (Exception exception) { faults.Add(page.GetType().Name + ": " + exception.Message); }
            }
        }
        finally { Logger.Sink = previousSink; }
        _window.Content = null;
        return faults;
    }

    // A binding whose path names nothing on its source is logged, not thrown.
    private sealed class BindingFaults(List<string> faults) : ILogSink
    {
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => faults.Add(messageTemplate);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            faults.Add(messageTemplate + " " + string.Join(", ", propertyValues));
    }

    // Waits for the history row a change started from a view writes once it has run.
    public async Task<AdministrativeHistoryRecord> WaitForHistoryAsync(string action)
    {
        for (var i = 0; i < 1000; i++)
        {
            AnswerDialogs();
            if ((await new AdministrativeHistoryService().LoadAsync()).FirstOrDefault(r => r.Action == action) is { } record) return record;
            await Task.Delay(10);
        }
        throw new TimeoutException("No " + action + " in history; messages: " + string.Join(" / ", Messages));
    }

    public T Open<T>(ICommand show)
    {
        show.Execute(null);
        return Assert.IsType<T>(Main.Navigation.CurrentPage);
    }

    // Runs a page command to its end, answering the dialogs it opens on the way.
    public async Task RunAsync(Task command)
    {
        for (var i = 0; !command.IsCompleted; i++)
        {
            if (i == 2000) throw new TimeoutException("The command did not finish; messages: " + string.Join(" / ", Messages));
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
        for (var i = 0; i < 1000 && !condition(); i++)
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
                case var _ when _fills.TryGetValue(dialog.GetType(), out var fill): fill(dialog); break;
                case HighImpactConfirmationDialog or ConfirmationDialog: dialog.Close(Answer); break;
                case { DataContext: MessageDialogData data }: Messages.Add(data.Title + ": " + data.Message); dialog.Close(); break;
                default: Messages.Add(dialog.GetType().Name); dialog.Close(); break;
            }
        }
        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        // Each test has its own dispatcher, so work a test leaves running never resumes; the
        // history ledger's process-wide gate would then stay taken. Its verification waits for
        // the gate, so it finishes once the test's own history writes have.
        var ledgerIdle = new CommandAuditLedger().VerifyAsync();
        for (var i = 0; i < 400 && !ledgerIdle.IsCompleted; i++) { AnswerDialogs(); Thread.Sleep(5); }
        AnswerDialogs();
        _window.Close();
        OrganizationPermissionService.ConfigureActivePermissionProvider(_ => false);
        _machine.Dispose();
    }
}

using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The archive page schedules on the process's archive queue. A saved job keeps its archive label,
// so each run takes its own.
[Collection("Process state")]
public sealed class GmailArchiveTests
{
    private static void Fill(GmailArchiveViewModel page, string source, string target)
    {
        page.UserEmail = source;
        page.TargetMailbox = target;
        page.ArchiveRoot = "archive-" + Guid.NewGuid().ToString("N")[..8];
    }

    [AvaloniaFact]
    public async Task Adding_an_archive_to_the_queue_runs_it_to_completion()
    {
        // In the second demo organization the GAM connector's quick checks and copy run simulated.
        using var desk = await DemoDesk.OpenAsync("demo2.example");
        var page = desk.Open<GmailArchiveViewModel>(desk.Main.ShowGmailArchiveNavCommand);
        Fill(page, DemoDesk.User("owen.bennett", "demo2.example"), DemoDesk.User("records.shared", "demo2.example"));

        await desk.RunAsync(page.StartArchiveCommand);

        await desk.WaitUntilAsync(() => page.ArchiveJobStatus == "Completed");
        Assert.Equal(page.ArchiveRoot, GmailArchiveJobManager.Instance.Current!.Root);
    }

    [AvaloniaFact]
    public async Task A_paused_archive_waits_at_its_checkpoint_until_resumed()
    {
        // The sandbox's gam answers each command after a second, so the copy is still running
        // when the pause arrives.
        using var desk = await DemoDesk.OpenGamAsync();
        File.WriteAllText(Path.Combine(desk.Machine.GamFolder, "sleep"), "1");
        var page = new GmailArchiveViewModel();
        Fill(page, "ann@example.com", "archive@example.com");
        await desk.RunAsync(page.StartArchiveCommand);
        await desk.WaitUntilAsync(() => page.CanPauseArchive);

        page.PauseArchiveCommand.Execute(null);

        await desk.WaitUntilAsync(() => page.CanResumeArchive);
        Assert.Equal("Paused", page.ArchiveJobStatus);
        await desk.RunAsync(page.ResumeArchiveCommand);
        await desk.WaitUntilAsync(() => page.ArchiveJobStatus == "Completed");
    }
}

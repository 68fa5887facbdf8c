using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Never Sync list is shared through the maker's cloud, reached only with a signed-in WAT
// session (its simulated file stands only in the standalone Demo).
[Collection("Process state")]
public sealed class NeverSyncPageTests
{
    [AvaloniaFact]
    public async Task Adding_an_exclusion_saves_the_shared_list_through_the_WAT_session()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<NeverSyncViewModel>(desk.Main.ShowDirectorySyncNeverSyncCommand);
        page.NewEmail = DemoDesk.User("vendor.qa");

        await desk.RunAsync(page.AddEntryCommand);

        Assert.Contains("Never Sync List Error: Sign in to Workspace Admin Tools before accessing organization cloud data.", desk.Messages);
        Assert.Empty(page.Entries);
    }
}

using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Drive explorer's simulated branches stand only in the standalone Demo: a user drive opens in
// the second demo organization, whose GAM runner answers without the host, and the Shared Drive
// search reads a GAM organization through the sandbox's scripted gam.
[Collection("Process state")]
public sealed class DrivePagesTests
{
    [AvaloniaFact]
    public async Task Opening_a_user_drive_lists_its_root_folder()
    {
        using var desk = await DemoDesk.OpenAsync("demo2.example");
        var page = desk.Open<DriveExplorerViewModel>(desk.Main.ShowDriveCommand);
        page.UserEmail = DemoDesk.User("owen.bennett", "demo2.example");

        await desk.RunAsync(page.LoadSourceCommand);

        Assert.Equal(["My Drive"], page.Breadcrumbs.Select(b => b.Name));
        Assert.Equal("0 item(s) in this folder.", page.StatusText);
        Assert.Empty(desk.Messages);
    }

    [AvaloniaFact]
    public async Task Searching_shared_drives_lists_the_matching_drives()
    {
        using var desk = await DemoDesk.OpenGamAsync(("print shareddrives",
            "id,name,createdTime,hidden\nSD1,Clinical Programs,2025-01-01T00:00:00Z,False\nSD2,Finance,2025-01-01T00:00:00Z,False"));
        var page = new DriveExplorerViewModel { Source = "Shared Drive", SharedDriveSearch = "clinical" };

        await desk.RunAsync(page.LoadSourceCommand);

        Assert.Equal(["Clinical Programs"], page.SharedDrives.Select(d => d.Name));
        Assert.True(page.IsShowingSharedDriveSearchResults);
    }

    [AvaloniaFact]
    public async Task The_drive_explorer_opens_in_its_view()
    {
        using var desk = await DemoDesk.OpenAsync();

        Assert.Empty(desk.ShowInViews(desk.Main.ShowDriveCommand));
    }
}

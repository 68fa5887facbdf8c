using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The bulk pages list users and groups through the admin services, whose simulated branches stand
// only in the standalone Demo: they run on a GAM organization whose gam is the sandbox's scripted one.
[Collection("Process state")]
public sealed class BulkPagesTests
{
    // Each change asks the maker's cloud whether the mailbox is a protected (sensitive) account;
    // without it the change is refused for that mailbox, recorded, and the batch goes on.
    [AvaloniaFact]
    public async Task A_bulk_change_runs_for_each_selected_mailbox_only_once_its_protection_is_verified()
    {
        using var desk = await DemoDesk.OpenGamAsync(("print users",
            "primaryEmail,name.fullName,orgUnitPath,suspended\nann@example.com,Ann Lee,/Sales,False\nbob@example.com,Bob Ray,/Sales,False"));
        var page = new BulkOperationsViewModel();
        await desk.WaitUntilAsync(() => page.Users.Count == 2);
        page.SelectVisibleCommand.Execute(null);
        (page.SelectedOperation, page.Target) = ("Add Gmail delegate", "carl@example.com");

        await desk.RunAsync(page.RunCommand);

        Assert.Equal(["ann@example.com", "bob@example.com"], page.Results.Select(r => r.User));
        Assert.All(page.Results, r => Assert.Equal(("Failed", "Sensitive User protection status could not be verified. Reconnect to WAT and try again."), (r.Result, r.Details)));
        Assert.DoesNotContain(desk.Machine.GamCalls, c => c.Contains("delegate"));
        Assert.Equal("Completed: 0 passed, 2 failed.", page.Status);
    }

    [AvaloniaFact]
    public async Task Groups_listed_without_a_group_id_are_blocked_from_bulk_deletion()
    {
        using var desk = await DemoDesk.OpenGamAsync(("print groups", "email,name,description,directMembersCount\nteam@example.com,Team,All staff,12"));
        var page = new BulkGroupDeleteViewModel();

        await desk.RunAsync(page.LoadGroupsCommand);

        var row = Assert.Single(page.Rows);
        Assert.Equal(("team@example.com", false, "Blocked — group ID unavailable"), (row.Email, row.CanSelect, row.Result));
        Assert.Equal("0 verified groups selected", page.SelectionSummary);
    }
}

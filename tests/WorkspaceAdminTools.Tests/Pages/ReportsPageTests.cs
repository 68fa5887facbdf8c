using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The report reads the directory through the user service, whose simulated branch stands only in
// the standalone Demo: it runs on a GAM organization whose gam is the sandbox's scripted one.
[Collection("Process state")]
public sealed class ReportsPageTests
{
    [AvaloniaFact]
    public async Task The_suspended_users_report_lists_only_the_suspended_accounts()
    {
        using var desk = await DemoDesk.OpenGamAsync(("print users",
            "primaryEmail,name.fullName,orgUnitPath,suspended\nann@example.com,Ann Lee,/Sales,True\nbob@example.com,Bob Ray,/Sales,False"));
        var page = new ReportsViewModel { SelectedReport = "Suspended Users" };

        await desk.RunAsync(page.RunReportCommand);

        Assert.Equal(["ann@example.com"], page.Results.Select(r => r.PrimaryEmail));
        Assert.Equal("Suspended Users: 1 result(s).", page.StatusText);
    }
}

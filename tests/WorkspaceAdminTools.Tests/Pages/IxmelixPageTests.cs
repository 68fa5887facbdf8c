using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Ixmelix diagnostic has no simulated branch: a scan reaches the People API with the
// organization's Directory key, which the demo organization's profile names but this machine lacks.
[Collection("Process state")]
public sealed class IxmelixPageTests
{
    [AvaloniaFact]
    public async Task Scanning_an_affected_user_asks_Google_with_the_organizations_Directory_key()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<IxmelixViewModel>(desk.Main.ShowIxmelixCommand);
        page.AffectedUserEmail = DemoDesk.User("alex.morgan");

        await desk.RunAsync(page.ScanAffectedUserCommand);

        Assert.Equal("Operation failed.", page.StatusText);
        Assert.Equal(["Daniel diagnostic: The service-account JSON file was not found."], desk.Messages);
    }

    [Fact]
    public void Only_the_exact_stale_contact_counts_as_affected()
    {
        static IxmelixFinding Finding(string name) =>
            new("user@corp.example", "Regular Contact", name, "daniel.hale@corp.example", "people/1", true, true, "");

        Assert.True(IxmelixViewModel.IsExactAffectedFinding(Finding(" Carol Whitfield "), "Daniel.Hale@corp.example"));
        Assert.False(IxmelixViewModel.IsExactAffectedFinding(Finding("Carol W."), "daniel.hale@corp.example"));
    }
}

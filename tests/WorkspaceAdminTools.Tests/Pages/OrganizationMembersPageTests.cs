/*
 * Opens the members page through the demo desk's main shell command, waits for the simulated
 * memberships, then checks listing, inviting and changing a role. The tests do not require an
 * empty message list, because each reload also logs an unrelated failure. Instead, each test
 * asserts only that its own failure prefix is absent. OpenAsync hands back the desk, and each test
 * disposes of it itself.
 */
using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The members page works on the demo organization's simulated cloud memberships. (Its reload also
// reads the recovery status, which has no simulated branch, so each reload reports that failure.)
[Collection("Process state")]
public sealed class OrganizationMembersPageTests
{
    private static async Task<(DemoDesk Desk, OrganizationMembersViewModel Page)> OpenAsync()
    {
        var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<OrganizationMembersViewModel>(desk.Main.ShowOrganizationMembersCommand);
        // The commands act on a page whose list is filled; without this wait, First in the role
        // test would find no "Auditor" member and throw.
        await desk.WaitUntilAsync(() => page.Members.Count > 0);
        return (desk, page);
    }

    [AvaloniaFact]
    public async Task The_members_page_lists_the_organizations_admin_users()
    {
        var (desk, page) = await OpenAsync();
        using var _ = desk;

        Assert.Equal(
            DemoModeRuntime.Current.Personas.Where(p => !p.Role.Contains("License")).Select(p => p.Email),
            page.Members.Select(m => m.Email));
    }

    [AvaloniaFact]
    public async Task Inviting_an_admin_user_sends_the_invitation_and_clears_the_form()
    {
        var (desk, page) = await OpenAsync();
        using var _ = desk;
        (page.InviteEmail, page.SelectedRole) = (DemoDesk.User("grace.chen"), "Administrator");

        await desk.RunAsync(page.InviteCommand);

        Assert.DoesNotContain(desk.Messages, m => m.StartsWith("Invitation failed"));
        // An emptied invite field shows the form was cleared after a successful send.
        Assert.Equal("", page.InviteEmail);
    }

    [AvaloniaFact]
    public async Task Changing_a_members_role_applies_it_and_reloads_the_list()
    {
        var (desk, page) = await OpenAsync();
        using var _ = desk;
        page.SelectedMember = page.Members.First(m => m.Role == "Auditor");
        page.SelectedMemberRole = "Administrator";

        await desk.RunAsync(page.ChangeRoleCommand);

        Assert.DoesNotContain(desk.Messages, m => m.StartsWith("Role change failed"));
        // A null selection shows the list was reloaded after the change, since the reload drops
        // the chosen member.
        Assert.Null(page.SelectedMember);
    }
}

/*
 * Tests the group directory, membership, settings and bulk-membership pages, mostly by driving
 * their real Avalonia views and dialogs on the headless platform. Dialog tests register a handler
 * with desk.Fill before clicking the button that opens the dialog, so the handler can fill the
 * dialog's boxes and press its button once the dialog appears. Tests on the default demo
 * organization check the groups, members and history in DemoModeRuntime.Current. The alias and
 * settings tests start a GAM sandbox with canned replies and inspect desk.Machine.GamCalls for the
 * command lines that were sent.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Group directory, membership and bulk membership run on the demo organization's simulated
// groups; group settings and removal from checked groups reach the connector (their simulated
// branches stand only in the standalone Demo).
[Collection("Process state")]
public sealed class GroupsPagesTests
{
    /// <summary>
    /// Two groups seeded in the default demo organization; the edit, delete and bulk tests rely on
    /// both existing at the start.
    /// </summary>
    private static readonly string ItTeam = DemoDesk.User("it-team"), Publishing = DemoDesk.User("publishing");

    [AvaloniaFact]
    public async Task Creating_a_group_from_its_dialog_adds_it_to_the_directory()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GroupDirectoryViewModel>(desk.Main.ShowGroupDirectoryNavCommand);
        // The handler is registered before the page button is clicked below, so it is ready when
        // the dialog opens; it fills the email and name boxes and confirms.
        desk.Fill<GroupEditDialog>(dialog =>
        {
            (dialog.FindControl<TextBox>("EmailBox")!.Text, dialog.FindControl<TextBox>("NameBox")!.Text) = ("design@demo.example", "Design");
            // The dialog's confirm button has the same "Create group" caption as the page button
            // that opens the dialog.
            DemoDesk.Click(dialog, "Create group");
        });

        DemoDesk.Click(desk.ShowView(page), "Create group");

        // The directory updates after the dialog closes, so the test polls for the new group
        // instead of asserting at once.
        await desk.WaitUntilAsync(() => page.Groups.Any(g => g.Email == "design@demo.example"));
        Assert.Equal("Group created", DemoModeRuntime.Current.History[0].Action);
    }

    // A double-click on the directory's grid, as the pointer gestures raise it.
    private static void DoubleTap(Control control)
    {
        // Builds a mouse pointer-release event at the default position with no properties or
        // modifiers, which serves as the source event that DoubleTappedEvent arguments need.
        var release = new PointerEventArgs(InputElement.PointerReleasedEvent, control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
            control, default, 0, PointerPointProperties.None, KeyModifiers.None);
        // Raising the routed DoubleTapped event directly on the grid stands in for a user's two
        // clicks.
        control.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, release));
    }

    [AvaloniaFact]
    public async Task Editing_a_group_from_its_dialog_renames_it_and_changes_its_description()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GroupDirectoryViewModel>(desk.Main.ShowGroupDirectoryNavCommand);
        // The view has to exist before the double tap, because the event is raised on its
        // GroupsGrid control.
        var view = desk.ShowView(page);
        // The raised double tap carries no row position, so the group to edit is chosen through
        // SelectedGroup beforehand.
        page.SelectedGroup = page.Groups.Single(g => g.Email == ItTeam);
        desk.Fill<GroupEditDialog>(dialog =>
        {
            (dialog.FindControl<TextBox>("NameBox")!.Text, dialog.FindControl<TextBox>("DescriptionBox")!.Text) = ("IT Support", "Devices and accounts");
            DemoDesk.Click(dialog, "Save changes");
        });

        DoubleTap(view.FindControl<DataGrid>("GroupsGrid")!);

        // The wait checks both the email and the new name, because the entry with the same email
        // but the old name stays in the list until the change shows up.
        await desk.WaitUntilAsync(() => page.Groups.Any(g => g.Email == ItTeam && g.Name == "IT Support"));
        Assert.Equal("Devices and accounts", page.Groups.Single(g => g.Email == ItTeam).Description);
        // The newest history record must be a group update that names the edited group as its
        // target.
        Assert.Equal(("Group updated", ItTeam), (DemoModeRuntime.Current.History[0].Action, DemoModeRuntime.Current.History[0].Target));
    }

    // Group aliases have no simulated branch: the directory of a GAM organization opens the
    // aliases of team@example.com and, once the dialog lists them, does its part and closes it.
    private static async Task<DemoDesk> ManageAliasesAsync(Action<GroupAliasesDialog> act)
    {
        var desk = await DemoDesk.OpenGamAsync(("print groups", "email,name,description,directMembersCount\nteam@example.com,Team,,3"),
            ("info group team@example.com", "Group: team@example.com\n Aliases:\n  Alias: sales@example.com"));
        var page = new GroupDirectoryViewModel();
        // The directory loads asynchronously from the canned group list, and exactly one group is
        // expected.
        await desk.WaitUntilAsync(() => page.Groups.Count == 1);
        page.SelectedGroup = page.Groups[0];
        // This flag, together with the check below, makes the handler act at most once.
        var done = false;
        desk.Fill<GroupAliasesDialog>(dialog =>
        {
            // The handler returns early while the aliases grid has no rows or after it has already
            // acted, so act runs once, on the loaded alias list.
            if (done || !dialog.FindControl<DataGrid>("AliasesGrid")!.ItemsSource!.Cast<object>().Any()) return;
            done = true;
            act(dialog);
            // Closing the dialog after act hands control back to the page.
            dialog.Close();
        });
        DemoDesk.Click(desk.ShowView(page), "Manage aliases");
        // The desk is returned without being disposed; each caller takes ownership of it through
        // its using declaration.
        return desk;
    }

    [AvaloniaFact]
    public async Task Adding_an_alias_from_the_aliases_dialog_creates_it_for_the_group()
    {
        using var desk = await ManageAliasesAsync(dialog =>
        {
            dialog.FindControl<TextBox>("AliasBox")!.Text = "team-alias@example.com";
            DemoDesk.Click(dialog, "Add alias");
        });

        var record = await desk.WaitForHistoryAsync("Add Group Alias");
        Assert.Equal(("team@example.com", "team-alias@example.com", true), (record.Target, record.SecondaryTarget, record.Success));
        // The exact gam command line is checked, with the alias address before the group address.
        Assert.Contains("create alias team-alias@example.com group team@example.com", desk.Machine.GamCalls);
    }

    [AvaloniaFact]
    public async Task Removing_the_selected_alias_from_the_aliases_dialog_deletes_it()
    {
        using var desk = await ManageAliasesAsync(dialog =>
        {
            var grid = dialog.FindControl<DataGrid>("AliasesGrid")!;
            // Selecting the row in the grid itself chooses the alias that the "Remove selected"
            // button acts on.
            grid.SelectedItem = grid.ItemsSource!.Cast<WorkspaceGroupAlias>().Single(a => a.Alias == "sales@example.com");
            DemoDesk.Click(dialog, "Remove selected");
        });

        var record = await desk.WaitForHistoryAsync("Remove Group Alias");
        Assert.Equal(("team@example.com", "sales@example.com", true), (record.Target, record.SecondaryTarget, record.Success));
        // The delete call names only the alias address, whereas the create call also names the
        // group.
        Assert.Contains("delete alias sales@example.com", desk.Machine.GamCalls);
    }

    [AvaloniaFact]
    public async Task Deleting_the_checked_groups_deletes_each_of_them()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GroupDirectoryViewModel>(desk.Main.ShowGroupDirectoryNavCommand);
        // Groups are checked for bulk delete through SetGroupSelection, separately from
        // SelectedGroup.
        page.SetGroupSelection(page.Groups.Where(g => g.Email == ItTeam || g.Email == Publishing));

        await desk.RunAsync(page.DeleteSelectedGroupsCommand);

        // The status is expected to open with the number of deleted groups, two here.
        Assert.StartsWith("2 deleted", page.BulkDeleteStatus);
        // Both groups must be gone from the simulated store, not just from the page.
        Assert.DoesNotContain(DemoModeRuntime.Current.Groups, g => g.Email == ItTeam || g.Email == Publishing);
    }

    [AvaloniaFact]
    public async Task Adding_a_member_from_its_dialog_lists_it_in_the_group_with_its_role()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GroupMembershipViewModel>(desk.Main.ShowGroupMembershipNavCommand);
        page.SelectedGroup = ItTeam;
        // The handler fills in the member address, picks MANAGER in the role box and confirms.
        desk.Fill<GroupMemberDialog>(dialog =>
        {
            (dialog.FindControl<TextBox>("EmailBox")!.Text, dialog.FindControl<ComboBox>("RoleBox")!.SelectedItem) = (DemoDesk.User("grace.chen"), "MANAGER");
            DemoDesk.Click(dialog, "Add member");
        });

        DemoDesk.Click(desk.ShowView(page), "Add Member");

        // Members reload asynchronously, and both the address and the role must match.
        await desk.WaitUntilAsync(() => page.Members.Any(m => m.Email == DemoDesk.User("grace.chen") && m.Role == "MANAGER"));
    }

    [AvaloniaFact]
    public async Task Removing_a_user_from_the_checked_groups_removes_each_membership_through_the_connector()
    {
        using var desk = await DemoDesk.OpenAsync("demo2.example");
        var page = desk.Open<GroupMembershipViewModel>(desk.Main.ShowGroupMembershipNavCommand);
        // Switches the page to its find-user mode, in which the groups of the searched user are
        // listed in UserGroups.
        page.ShowFindUserGroupsModeCommand.Execute(null);
        var julian = DemoDesk.User("julian.park", "demo2.example");
        // Setting UserSearch on its own starts the lookup; the test expects julian.park to belong
        // to three groups.
        page.UserSearch = julian;
        await desk.WaitUntilAsync(() => page.UserGroups.Count == 3);
        // Every listed group except the company-wide one is checked, which leaves two removals.
        foreach (var group in page.UserGroups.Where(g => !g.Email.StartsWith("company@"))) group.IsSelected = true;

        await desk.RunAsync(page.RemoveUserFromCheckedGroupsCommand);

        // The first two records loaded from the administrative history store are expected to be
        // the two removals.
        var removals = (await new AdministrativeHistoryService().LoadAsync()).Take(2).ToList();
        Assert.All(removals, r => Assert.Equal(("Remove Group Member", julian, true), (r.Action, r.SecondaryTarget, r.Success)));
        // The targets are sorted before comparing, so the check does not depend on the order in
        // which the removals ran.
        Assert.Equal(["compliance-review@demo2.example", "technology@demo2.example"], removals.Select(r => r.Target).Order());
    }

    private const string Settings = "email,whoCanJoin,whoCanPostMessage,whoCanViewGroup,whoCanViewMembership,allowExternalMembers\n" +
        "team@example.com,INVITED_CAN_JOIN,ALL_MANAGERS_CAN_POST,ALL_MEMBERS_CAN_VIEW,ALL_MANAGERS_CAN_VIEW,True";

    private static async Task<(DemoDesk, GroupSettingsViewModel)> OpenSettingsAsync()
    {
        // Two canned replies: the settings CSV above and a one-row group list for the group
        // picker.
        var desk = await DemoDesk.OpenGamAsync(("settings", Settings), ("print groups", "email,name,description,directMembersCount\nteam@example.com,Team,,3"));
        var page = new GroupSettingsViewModel();
        // The group picker fills asynchronously, and settings load only after a group is chosen,
        // so there are two separate waits.
        await desk.WaitUntilAsync(() => page.Groups.Contains("team@example.com"));
        page.SelectedGroup = "team@example.com";
        await desk.WaitUntilAsync(() => page.HasLoadedSettings);
        // The caller disposes the desk; both tests that use this helper do so with a using
        // declaration.
        return (desk, page);
    }

    [AvaloniaFact]
    public async Task Choosing_a_group_loads_its_settings()
    {
        var (desk, page) = await OpenSettingsAsync();
        using var _ = desk;

        // All three values come straight from the canned CSV row.
        Assert.Equal(("ALL_MANAGERS_CAN_POST", "ALL_MANAGERS_CAN_VIEW", true), (page.WhoCanPostMessage, page.WhoCanViewMembership, page.AllowExternalMembers));
    }

    [AvaloniaFact]
    public async Task Applying_group_settings_updates_the_group_and_reads_them_back()
    {
        var (desk, page) = await OpenSettingsAsync();
        using var _ = desk;
        page.WhoCanJoin = "ALL_IN_DOMAIN_CAN_JOIN";

        await desk.RunAsync(page.ApplySettingsCommand);

        // Only the start of the gam call is checked: the group followed by the changed whocanjoin
        // value.
        Assert.Contains(desk.Machine.GamCalls, c => c.StartsWith("update group team@example.com whocanjoin ALL_IN_DOMAIN_CAN_JOIN"));
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Update Group Settings", "team@example.com", true), (record.Action, record.Target, record.Success));
        // The settings are read back after the update, so HasLoadedSettings is still true
        // afterwards.
        Assert.True(page.HasLoadedSettings);
    }

    [AvaloniaFact]
    public async Task Bulk_adding_the_checked_users_to_the_checked_groups_adds_every_membership()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GroupBulkMembershipViewModel>(desk.Main.ShowGroupBulkMembershipNavCommand);
        string[] groups = [ItTeam, Publishing], users = [DemoDesk.User("grace.chen"), DemoDesk.User("sofia.garcia")];
        // Checks the two groups and the two users in the page's choice lists, matching each choice
        // by its value.
        foreach (var choice in page.Groups.Where(c => groups.Contains(c.Value)).Concat(page.Users.Where(c => users.Contains(c.Value)))) choice.IsSelected = true;

        await desk.RunAsync(page.AddSelectedCommand);

        // Each of the two users must appear among the members of each of the two groups, which
        // makes four memberships in all.
        foreach (var group in groups)
            Assert.All(users, user => Assert.Contains(DemoModeRuntime.Current.GroupMembers[group], m => m.Email == user));
    }

    [AvaloniaFact]
    public async Task Every_groups_page_opens_in_its_view()
    {
        using var desk = await DemoDesk.OpenAsync();

        // The groups overview command and the four page commands are expected to come back from
        // ShowInViews with no entries.
        Assert.Empty(desk.ShowInViews(desk.Main.ShowGroupsCommand, desk.Main.ShowGroupDirectoryNavCommand, desk.Main.ShowGroupMembershipNavCommand,
            desk.Main.ShowGroupSettingsNavCommand, desk.Main.ShowGroupBulkMembershipNavCommand));
    }
}

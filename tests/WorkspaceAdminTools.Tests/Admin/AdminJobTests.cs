/*
 * Runs the admin services against a Sandbox that signs in, answers scripted gam commands with
 * canned text and records each gam call it receives. Each test scripts the replies one command
 * should see, calls a single service and compares what comes back: parsed records, the recorded
 * gam arguments or the history entries written. The "Process state" collection keeps these tests
 * from running alongside others that share process-wide state. Each test gets its own sandbox,
 * which Dispose tears down.
 */
using System.Reflection;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Tests.Services;
using Xunit;

namespace WorkspaceAdminTools.Tests.Admin;

// The admin jobs through a GAM organization whose `gam` is the sandbox's scripted one (or in demo
// mode where the job has a simulated branch), with their history in the sandbox's data folder.
[Collection("Process state")]
public sealed class AdminJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so scripted replies and recorded calls never
    /// carry over from one test to the next.
    /// </summary>
    private readonly Sandbox _box = new();

    /// <summary>
    /// Signing in in the constructor means every service call below runs with a session.
    /// </summary>
    public AdminJobTests() => _box.SignIn();

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task Groups_are_listed_from_gam_output()
    {
        // The second CSV row has no valid address and empty fields, so a single expected group
        // shows that such a row is dropped.
        _box.Reply("print groups", "email,name,description,directMembersCount\nteam@example.com,Team,All staff,12\nnot-an-address,,,");

        var (groups, result) = await new GroupAdminService().ListGroupsAsync(_box.GamOrganization());

        Assert.True(result.Success);
        Assert.Equal(new WorkspaceGroup("team@example.com", "Team", "All staff", 12, ""), Assert.Single(groups));
    }

    [Fact]
    public async Task Creating_and_deleting_a_group_runs_gam_and_is_recorded_in_history()
    {
        var organization = _box.GamOrganization();
        var groups = new GroupAdminService();

        var created = await groups.CreateGroupAsync(organization, "team@example.com", "Team", "All staff");
        var deleted = await groups.DeleteGroupAsync(organization, "team@example.com");
        var history = await new AdministrativeHistoryService().LoadAsync(organization.Id);

        Assert.True(created.Success && deleted.Success);
        // The recorded calls show the exact argument text each service method passes to gam, in
        // call order.
        Assert.Equal(new[] { "create group team@example.com name Team description All staff", "delete group team@example.com" }, _box.GamCalls);
        // The history's order is not asserted, so the actions are sorted before they are compared.
        Assert.Equal(new[] { "Create Group", "Delete Group" }, history.Select(item => item.Action).Order());
        Assert.All(history, item => Assert.Equal(("team@example.com", true), (item.Target, item.Success)));
    }

    [Fact]
    public async Task Users_of_a_GAM_organization_are_read_through_its_connector()
    {
        _box.Reply("print users", "primaryEmail,name.fullName,orgUnitPath,suspended\nann@example.com,Ann Lee,/Sales,True");

        var users = await new UserAdminService().GetUsersAsync(_box.GamOrganization());

        var user = Assert.Single(users);
        Assert.Equal(("ann@example.com", "Ann Lee", "/Sales", true), (user.Email, user.DisplayName, user.OrganizationalUnit, user.Suspended));
    }

    [Fact]
    public async Task Forwarding_addresses_show_which_one_receives_automatic_forwarding()
    {
        _box.Reply("show forwardingaddresses", "User: ann@example.com\nForwarding Address: keep@other.example\nForwarding Address: old@other.example");
        _box.Reply("show forward", "User: ann@example.com, Forward Enabled: True, Forwarding Address: keep@other.example");
        _box.Reply("show filters", "[]");

        var (addresses, result) = await new ForwardingService().ListAsync(_box.GamOrganization(), "ann@example.com");

        Assert.True(result.Success);
        Assert.Equal(new[] { ("keep@other.example", "Auto-forwarding"), ("old@other.example", "Registered only") },
            addresses.Select(item => (item.Email, item.Delivery)));
    }

    [Fact]
    public async Task Send_as_addresses_are_read_with_their_primary_flag()
    {
        // The reply copies gam's indented block layout, with each address inside angle brackets
        // that the parser must strip.
        _box.Reply("show sendas", "SendAs Address: <ann@example.com>\n  IsPrimary: True\n  Default: True\nSendAs Address: <sales@example.com>\n  IsPrimary: False\n  Default: False");

        var (aliases, _) = await new SendAsService().ListAsync(_box.GamOrganization(), "ann@example.com");

        Assert.Equal(new[] { ("ann@example.com", true), ("sales@example.com", false) }, aliases.Select(item => (item.Email, item.IsPrimary)));
    }

    [Fact]
    public async Task Calendar_permissions_are_read_from_gam_output()
    {
        _box.Reply("print calendaracls", "calendarId,id,role,scope.type,scope.value\nann@example.com,user:bob@example.com,reader,user,bob@example.com");

        var (acl, _) = await new CalendarAdminService().ListAclAsync(_box.GamOrganization(), "ann@example.com", "ann@example.com");

        Assert.Equal(new WorkspaceCalendarAcl("user:bob@example.com", "user", "bob@example.com", "reader"), Assert.Single(acl));
    }

    [Fact]
    public async Task A_demo_vacation_responder_is_kept_for_the_mailbox()
    {
        // Demo mode is started so the responder uses its simulated branch, and the empty GamCalls
        // at the end shows that gam was never run.
        DemoModeRuntime.Start("Owner", "demo.example");
        var organization = _box.GamOrganization("demo.example");
        var service = new VacationResponderService();

        await service.ApplyAsync(organization, "ann@demo.example", new VacationResponderSettings { Enabled = true, Subject = "Away" });
        var (settings, result) = await service.GetAsync(organization, "ann@demo.example");

        Assert.True(result.Success);
        Assert.Equal((true, "Away"), (settings.Enabled, settings.Subject));
        Assert.Empty(_box.GamCalls);
    }

    [Fact]
    public void A_loaded_vacation_end_date_is_saved_back_unchanged()
    {
        // Reflection reaches the private static ToApi and ParseApi converters directly, so the
        // round trip is checked without any API call.
        static object Call(string name, object arg) =>
            typeof(VacationResponderService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [arg])!;
        var end = new DateTimeOffset(new DateTime(2025, 3, 14));

        // The settings are written, parsed back and written again. Equal endTime strings on both
        // writes show that loading does not shift the end date.
        var saved = JsonSerializer.SerializeToElement(Call("ToApi", new VacationResponderSettings { EndDate = end }));
        var loaded = (VacationResponderSettings)Call("ParseApi", saved);
        var savedAgain = JsonSerializer.SerializeToElement(Call("ToApi", loaded));

        Assert.Equal(end.Date, loaded.EndDate?.Date);
        Assert.Equal(saved.GetProperty("endTime").GetString(), savedAgain.GetProperty("endTime").GetString());
    }

    [Fact]
    public async Task A_folder_listing_without_a_shared_drive_id_still_asks_for_shared_drive_items()
    {
        // This is a Google API organization with no shared drive id, and only the command preview
        // is inspected, so the test checks just the query flags the service builds.
        var organization = new OrganizationProfile { Domain = "example.com", ConnectorType = ConnectorType.GoogleApi };

        var (_, result) = await new DriveAdminService().ListFolderChildrenAsync(organization, "ann@example.com", "F1");

        Assert.Contains("includeItemsFromAllDrives=true&supportsAllDrives=true", result.CommandPreview);
    }

    [Fact]
    public async Task The_Ixmelix_diagnostic_is_refused_for_a_GAM_organization()
    {
        // The diagnostic throws InvalidOperationException for a GAM organization instead of
        // returning a result.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new IxmelixDiagnosticService().AnalyzeDirectoryAsync(_box.GamOrganization(), "daniel@example.com", "carol@example.com"));
    }
}

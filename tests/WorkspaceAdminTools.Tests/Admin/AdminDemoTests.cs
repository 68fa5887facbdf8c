/*
 * Checks the admin and delegation services against DemoModeRuntime's simulated directory for
 * demo.example. Suspending a user changes that user's record, and moving an unknown address fails.
 * Adding a delegate twice in different case leaves one entry, and a Viewer role is refused. Every
 * test starts from an Owner session and resets the runtime afterwards.
 */
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Demo;
using Xunit;

namespace WorkspaceAdminTools.Tests.Admin;

// The in-app demo mode is process-wide, so these tests share one collection and reset it after each.
[Collection("DemoModeRuntime")]
public sealed class AdminDemoTests : IDisposable
{
    /// <summary>
    /// The domain matches the organization the constructor starts, so the services find the
    /// simulated directory for this profile.
    /// </summary>
    private readonly OrganizationProfile _org = new() { Domain = "demo.example", ConnectorType = ConnectorType.GoogleApi };

    /// <summary>
    /// xUnit makes a new instance for each test, so every test begins with a fresh Owner session.
    /// </summary>
    public AdminDemoTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    [Fact]
    public async Task Suspending_a_demo_user_changes_the_simulated_directory()
    {
        // Takes the first user who is not yet suspended, so that suspending causes a visible
        // change. First throws if every user is already suspended.
        var user = DemoModeRuntime.ForOrganization("demo.example").Users.First(u => !u.Suspended);

        var result = await new BulkAdminService().SetSuspendedAsync(_org, user.Email, true);

        Assert.True(result.Success);
        // This checks the user object read before the call, so the service must have changed that
        // same record in the runtime.
        Assert.True(user.Suspended);
    }

    [Fact]
    public async Task Moving_an_unknown_demo_user_fails_without_changes()
    {
        var result = await new BulkAdminService().SetOrganizationalUnitAsync(_org, "nobody@demo.example", "Sales");

        Assert.False(result.Success);
        Assert.Contains("not found", result.StandardError);
    }

    [Fact]
    public async Task Demo_delegates_are_added_once_and_removed()
    {
        var service = new DelegationService();
        var user = DemoModeRuntime.ForOrganization("demo.example").Users.First().Email;

        await service.AddDelegateAsync(_org, user, "helper@demo.example");
        // Only the letter case differs from the first add. The check at 421 expects one matching
        // delegate, not two.
        await service.AddDelegateAsync(_org, user, "HELPER@demo.example");
        var (added, _) = await service.GetDelegatesAsync(_org, user);
        await service.RemoveDelegateAsync(_org, user, "helper@demo.example");
        var (removed, _) = await service.GetDelegatesAsync(_org, user);

        Assert.Single(added, d => d.Email.Equals("helper@demo.example", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(removed, d => d.Email.Equals("helper@demo.example", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task A_read_only_demo_role_cannot_change_delegation()
    {
        // Starting the runtime again replaces the constructor's Owner session with a Viewer
        // session. Dispose still resets it.
        DemoModeRuntime.Start("Viewer", "demo.example");
        var user = DemoModeRuntime.ForOrganization("demo.example").Users.First().Email;

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new DelegationService().AddDelegateAsync(_org, user, "helper@demo.example"));
    }
}

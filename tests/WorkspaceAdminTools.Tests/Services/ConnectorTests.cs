using System.Net.Http;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

// Every request here is refused or fails before it would leave the machine.
[Collection("Process state")]
public sealed class ConnectorTests : IDisposable
{
    private const string UserScope = "https://www.googleapis.com/auth/admin.directory.user";
    private readonly Sandbox _box = new();
    private readonly OrganizationProfile _api = new()
    {
        Name = "Example", Domain = "example.com", ConnectorType = ConnectorType.GoogleApi,
        GoogleApi = new GoogleApiConnectorSettings { AdministratorEmail = "admin@example.com" }
    };

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task Without_a_signed_in_session_every_Google_request_is_refused()
    {
        // No SignIn is made here, so no authorization resolver is configured.
        var (document, result) = await new GoogleDirectoryApiClient().SendAsync(_api, HttpMethod.Get, "users", UserScope);

        Assert.Null(document);
        Assert.False(result.Success);
        Assert.Equal(-1, result.ExitCode);
        Assert.Contains("session is not available", result.StandardError);
    }

    [Fact]
    public async Task Each_request_asks_the_permission_of_its_area_and_method()
    {
        // Every permission is refused. Each call therefore stops at the guard, after recording the
        // permission it asked for.
        _box.SignIn(_ => false);

        var refused = await new GoogleDirectoryApiClient().SendAsync(_api, HttpMethod.Post, "groups/team%40example.com/members", UserScope, new { });
        await new GoogleGmailApiClient().SendAsync(_api, "ann@example.com", HttpMethod.Put, "users/ann%40example.com/settings/vacation", "scope");
        await new GoogleDriveApiClient().SendAsync(_api, "ann@example.com", HttpMethod.Get, "files/f1/permissions");
        // The gam call is refused too, so the script never runs and its call log stays empty.
        await new GamCommandRunner().RunAsync(_box.GamOrganization(), ["update", "user", "ann@example.com", "suspended", "on"]);

        Assert.Equal("Denied: GroupMembershipChange", refused.Result.StandardError);
        // The permissions are listed in call order. Each comes from the area and method: a Post to
        // members, a Put to vacation, a Get on permissions, and a user suspension.
        Assert.Equal(new[]
        {
            OrganizationPermission.GroupMembershipChange, OrganizationPermission.GmailVacationChange,
            OrganizationPermission.DrivePermissionsView, OrganizationPermission.UsersSuspend
        }, _box.Asked);
        Assert.Empty(_box.GamCalls);
    }

    [Fact]
    public async Task Google_requests_are_refused_for_GAM_organizations_and_for_other_hosts()
    {
        // All permissions are allowed, so both refusals below come from the client's own checks.
        _box.SignIn();
        var client = new GoogleDirectoryApiClient();

        var gam = await client.SendAsync(_box.GamOrganization(), HttpMethod.Get, "users", UserScope);
        // An absolute URL is refused whatever its host.
        var elsewhere = await client.SendAsync(_api, HttpMethod.Get, "https://attacker.example/users", UserScope);

        Assert.Contains("only permitted for organizations configured to use Google API", gam.Result.StandardError);
        Assert.Contains("Only relative paths", elsewhere.Result.StandardError);
    }

    [Fact]
    public async Task Without_a_usable_service_account_the_request_fails_as_a_result()
    {
        _box.SignIn();
        var client = new GoogleDirectoryApiClient();

        // No service-account path is set yet.
        var missing = await client.SendAsync(_api, HttpMethod.Get, "users", UserScope);
        var invalid = Path.Combine(_box.Root, "key.json");
        // This credential JSON has type authorized_user, not service_account. The test only checks
        // that some error is reported.
        File.WriteAllText(invalid, """{"type":"authorized_user"}""");
        File.SetUnixFileMode(invalid, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        _api.GoogleApi.PrimaryServiceAccountPath = invalid;
        var wrong = await client.SendAsync(_api, HttpMethod.Get, "users", UserScope);

        Assert.Equal((false, -1, "No service-account JSON is configured."), (missing.Result.Success, missing.Result.ExitCode, missing.Result.StandardError));
        Assert.False(wrong.Result.Success);
        Assert.Equal(-1, wrong.Result.ExitCode);
        Assert.NotEmpty(wrong.Result.StandardError);
    }

    [Fact]
    public void The_connector_follows_the_organization_connector_type()
    {
        // A path is enough here; no file is created at it.
        _api.GoogleApi.PrimaryServiceAccountPath = "/keys/directory.json";
        var manager = new ConnectorManager();

        Assert.IsType<GoogleApiConnector>(manager.CreateConnector(_api));
        Assert.IsType<GamConnector>(manager.CreateConnector(_box.GamOrganization()));
    }

    [Fact]
    public void An_incomplete_profile_gets_no_connector_and_names_every_problem()
    {
        // This profile has neither a name nor a GAM path, and the message must name both.
        var error = Assert.Throws<InvalidOperationException>(() =>
            new ConnectorManager().CreateConnector(new OrganizationProfile { ConnectorType = ConnectorType.Gam }));

        Assert.Contains("Organization name is required.", error.Message);
        Assert.Contains("The GAM executable path is required.", error.Message);
    }

    [Fact]
    public void Demo_mode_never_builds_a_real_connector_configuration()
    {
        // Sandbox.Dispose resets the demo runtime started here.
        DemoModeRuntime.Start("Owner", "demo.example");

        Assert.Throws<InvalidOperationException>(() => new ConnectorManager().BuildConnectorConfiguration(_box.GamOrganization()));
    }
}

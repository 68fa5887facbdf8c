/*
 * Tests GamCommandRunner.RunAsync against a per-test Sandbox that provides the organization,
 * sign-in state and a log of the GAM calls actually made. Each test arranges sign-in, permissions,
 * canned replies or demo mode, runs one command, then checks both the returned result and whether
 * anything was started. Blocked and demo runs must leave the call log empty.
 */
using System.Diagnostics;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

/// <summary>
/// Tests in one xUnit collection run one at a time, so tests that touch process-wide state such as
/// demo mode do not overlap.
/// </summary>
[Collection("Process state")]
public sealed class GamCommandRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own sandbox.
    /// </summary>
    private readonly Sandbox _box = new();

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task Without_authorization_no_command_is_started()
    {
        var result = await new GamCommandRunner().RunAsync(_box.GamOrganization(), ["print", "users"]);

        Assert.False(result.Success);
        Assert.Equal("GAM command blocked", result.CommandPreview);
        Assert.Empty(_box.GamCalls);
    }

    [Fact]
    public async Task A_change_whose_value_is_a_read_word_still_needs_the_change_permission()
    {
        // Grants only the view permission. The value "Info" reads like a read word, but the update
        // verb must still decide which permission is checked.
        _box.SignIn(permission => permission == OrganizationPermission.CalendarResourcesView);

        var result = await new GamCommandRunner().RunAsync(_box.GamOrganization(), ["update", "resource", "room-1", "name", "Info"]);

        Assert.False(result.Success);
        // Asked records each permission that was queried. There must be exactly one, and it must
        // be the change permission.
        Assert.Equal(OrganizationPermission.CalendarResourcesChange, Assert.Single(_box.Asked));
        Assert.Empty(_box.GamCalls);
    }

    [Fact]
    public async Task The_configured_gam_runs_with_its_section_arguments_and_configuration_folder()
    {
        _box.SignIn();
        _box.Reply("print groups", "email,name\nteam@example.com,Team");
        var organization = _box.GamOrganization();
        organization.Gam.Section = "prod";
        organization.Gam.AdditionalArguments = "config debug_level 0";

        // "Two words" is a single argument. The logged call shows select with the section, then
        // the extra arguments, then the command.
        var result = await new GamCommandRunner().RunAsync(organization, ["print", "groups", "name", "Two words"]);

        Assert.True(result.Success);
        Assert.Contains("team@example.com,Team", result.StandardOutput);
        // The call log sits in $GAMCFGDIR, so reading it back proves the folder was handed over.
        Assert.Equal("select prod config debug_level 0 print groups name Two words", Assert.Single(_box.GamCalls));
    }

    [Fact]
    public async Task A_command_that_outlives_its_timeout_is_stopped_and_reported()
    {
        _box.SignIn();
        // The sandbox's sleep file holds 30 seconds, well past the one-second timeout given below.
        File.WriteAllText(Path.Combine(_box.GamFolder, "sleep"), "30");
        var clock = Stopwatch.StartNew();

        var result = await new GamCommandRunner().RunAsync(_box.GamOrganization(), ["info", "domain"], timeout: TimeSpan.FromSeconds(1));

        Assert.False(result.Success);
        Assert.Contains("did not finish within 1 seconds", result.StandardError);
        // Finishing in under 20 seconds shows that the run was stopped rather than waited out.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Demo_mode_answers_with_simulated_output_and_starts_nothing()
    {
        _box.SignIn();
        // Starts demo mode for the demo.example domain, which matches the user in the command.
        DemoModeRuntime.Start("Owner", "demo.example");

        var result = await new GamCommandRunner().RunAsync(_box.GamOrganization(), ["user", "ann@demo.example", "show", "imap"]);

        Assert.True(result.Success);
        Assert.Equal("Demo simulation", result.ConnectorMethod);
        Assert.StartsWith("IMAP: enabled", result.StandardOutput);
        Assert.Empty(_box.GamCalls);
    }
}

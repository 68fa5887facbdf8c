/*
 * Drives GroupAdminService.CreateArchiveGroupAsync against in-memory fakes of the directory and
 * settings calls, and records every request in _calls. The fake group exists only after POST
 * groups has run or when a test presets _created. The settings PATCH answers 403 while
 * _settingsRefused is set, and each audit callback raises _audits. The tests cover a full
 * creation, a settings failure followed by a retry that reuses the group, and an address already
 * taken that stops before any POST. Saved creation state goes to a per-test temporary folder,
 * which Dispose deletes.
 */
using System.Net.Http;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using Xunit;

namespace WorkspaceAdminTools.Tests.Admin;

public sealed class ArchiveGroupCreationTests : IDisposable
{
    private const string Group = "ann.fe@example.com", Owner = "boss@example.com";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wat-archive-group-" + Guid.NewGuid().ToString("N"));
    private readonly OrganizationProfile _org = new() { Domain = "example.com", ConnectorType = ConnectorType.GoogleApi };
    private readonly List<string> _calls = [];
    private bool _created, _settingsRefused;
    private int _audits;

    public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }

    /// <summary>
    /// A 200 gives the parsed JSON and a success result. Any other status gives no document and the
    /// error text "HTTP " plus the status, so Reply(404) yields (null, a failure carrying 404 and
    /// "HTTP 404").
    /// </summary>
    private static (JsonDocument?, AdministrativeOperationResult) Reply(int status, string json = "{}") =>
        (status == 200 ? JsonDocument.Parse(json) : null, new(status == 200, status, "", status == 200 ? "" : "HTTP " + status, "", "Google API"));

    private Task<(JsonDocument? Response, AdministrativeOperationResult Result)> DirectoryApi(OrganizationProfile org, HttpMethod method, string path, string scope, object? body, CancellationToken ct)
    {
        _calls.Add(method + " " + path);
        // Paths carry the address escaped, so '@' becomes "%40". Each arm compares against that
        // escaped form.
        var email = Uri.EscapeDataString(Group);
        // The first matching arm wins, and any request not listed gets a 400. The user lookup
        // always answers 404, so the address is never a user. The group lookup answers 404 until
        // _created is set.
        var reply = (method.Method, path) switch
        {
            ("GET", "customer/my_customer/domains") => Reply(200, """{"domains":[{"domainName":"example.com","verified":true}]}"""),
            ("GET", var p) when p.StartsWith("customer/my_customer/resources/calendars") => Reply(200, """{"items":[]}"""),
            ("GET", var p) when p == "users/" + email => Reply(404),
            ("GET", var p) when p == "groups/" + email => _created ? Reply(200, $$"""{"id":"g1","email":"{{Group}}"}""") : Reply(404),
            ("POST", "groups") => Created(),
            ("POST", var p) when p == $"groups/{email}/members" => Reply(200, $$"""{"email":"{{Owner}}","role":"OWNER"}"""),
            ("GET", var p) when p.StartsWith($"groups/{email}/members") => Reply(200, $$"""{"members":[{"email":"{{Owner}}","type":"USER"}]}"""),
            _ => Reply(400)
        };
        return Task.FromResult<(JsonDocument?, AdministrativeOperationResult)>(reply);
    }

    /// <summary>
    /// Setting _created makes later GET groups/{address} calls find g1, which is how a retry sees
    /// the group that already exists.
    /// </summary>
    private (JsonDocument?, AdministrativeOperationResult) Created() { _created = true; return Reply(200, """{"id":"g1"}"""); }

    private Task<(JsonDocument? Response, AdministrativeOperationResult Result)> Settings(OrganizationProfile org, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        _calls.Add("SETTINGS " + method + " " + path);
        // Only PATCH can be refused. The GET below always returns the archived settings as JSON
        // strings.
        if (method.Method == "PATCH") return Task.FromResult(_settingsRefused ? Reply(403) : Reply(200));
        return Task.FromResult(Reply(200, """{"isArchived":"true","archiveOnly":"false","allowExternalMembers":"false","whoCanViewGroup":"ALL_MEMBERS_CAN_VIEW"}"""));
    }

    /// <summary>
    /// Each call builds a new service over the same fakes and folder. Only the audit delegate
    /// counts its calls; the other delegates do nothing.
    /// </summary>
    private GroupAdminService Service() => new(DirectoryApi, Settings, _folder, _ => { }, (_, _) => { _audits++; return Task.CompletedTask; }, (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask);

    private static ArchiveGroupRequest Request => new(Group, "Ann — Former Employee", "Email archive", Owner);

    [Fact]
    public async Task Creates_configures_and_verifies_the_private_group()
    {
        var outcome = await Service().CreateArchiveGroupAsync(_org, Request);

        Assert.True(outcome.Ready);
        Assert.Equal("g1", outcome.GroupId);
        // Exactly one create request proves the flow did not create the group a second time while
        // configuring or verifying it.
        Assert.Single(_calls, c => c == "POST groups");
        Assert.Equal(1, _audits);
        // A new service reads the saved record from the same folder, so the outcome must have been
        // persisted, not just kept in memory.
        Assert.True(Service().FindSavedArchiveGroupCreation(_org, Group)!.Ready);
    }

    [Fact]
    public async Task A_configuration_failure_keeps_the_group_and_a_retry_does_not_create_another()
    {
        _settingsRefused = true;
        var failed = await Service().CreateArchiveGroupAsync(_org, Request);
        _settingsRefused = false;
        // The retry runs with settings accepted again. Because _created stayed true, it finds g1
        // and should only configure and verify it.
        var retried = await Service().CreateArchiveGroupAsync(_org, Request);

        Assert.False(failed.Ready);
        Assert.Equal("g1", failed.GroupId);
        Assert.True(retried.Ready);
        Assert.Single(_calls, c => c == "POST groups");
    }

    [Fact]
    public async Task An_address_already_in_use_is_refused_before_anything_is_created()
    {
        // With _created preset, the group lookup returns an existing group at that address from
        // the very first request.
        _created = true;

        await Assert.ThrowsAsync<InvalidOperationException>(() => Service().CreateArchiveGroupAsync(_org, Request));
        Assert.DoesNotContain("POST groups", _calls);
    }
}

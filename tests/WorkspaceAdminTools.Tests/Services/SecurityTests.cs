using System.Security.Cryptography;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

public sealed class LocalDataProtectorTests
{
    private readonly InMemoryLocalSecretStore _store = new();

    [Fact]
    public async Task A_protected_value_reads_back_with_the_same_key_and_purpose()
    {
        var protectedValue = await new LocalDataProtector(_store, "key").ProtectAsync("notes", "ann@example.com");

        Assert.StartsWith("wat-local:v1:", protectedValue);
        Assert.DoesNotContain("ann@example.com", protectedValue);
        Assert.Equal("ann@example.com", await new LocalDataProtector(_store, "key").UnprotectAsync("notes", protectedValue));
    }

    [Fact]
    public async Task A_changed_value_or_another_purpose_is_refused()
    {
        var protector = new LocalDataProtector(_store, "key");
        var protectedValue = await protector.ProtectAsync("notes", "ann@example.com");
        var payload = Convert.FromBase64String(protectedValue["wat-local:v1:".Length..]);
        payload[^1] ^= 1;

        await Assert.ThrowsAnyAsync<CryptographicException>(() => protector.UnprotectAsync("notes", "wat-local:v1:" + Convert.ToBase64String(payload)));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => protector.UnprotectAsync("other", protectedValue));
    }
}

[Collection("Process state")]
public sealed class SensitiveUserProtectionTests : IDisposable
{
    private readonly Sandbox _box = new();

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task A_protected_user_is_refused_for_a_restricted_task_only()
    {
        _box.SignIn();
        DemoModeRuntime.Start("Owner", "demo.example");
        DemoModeRuntime.Current.SensitiveUserPolicy = new CloudSensitiveUserPolicy { Enabled = true, RestrictedTasks = ["GroupMembershipChange"] };
        var organization = _box.GamOrganization("demo.example");
        var groups = new GroupAdminService();

        await Assert.ThrowsAsync<SensitiveUserProtectedException>(() =>
            groups.AddMemberAsync(organization, "team@demo.example", "ALEX.MORGAN@demo.example", "MEMBER"));
        var other = await groups.AddMemberAsync(organization, "team@demo.example", "olivia.chen@demo.example", "MEMBER");
        var (_, listing) = await new DriveAdminService().ListFilesAsync(organization, "alex.morgan@demo.example", "");

        Assert.True(other.Success);
        Assert.True(listing.Success);
    }

    [Fact]
    public async Task When_protection_cannot_be_verified_the_change_is_refused_and_nothing_runs()
    {
        _box.SignIn();
        var organization = _box.GamOrganization();

        await Assert.ThrowsAsync<SensitiveUserVerificationUnavailableException>(() =>
            new BulkAdminService().DeleteUserAsync(organization, "ann@example.com"));

        Assert.Empty(_box.GamCalls);
        Assert.Empty(await new AdministrativeHistoryService().LoadAsync(organization.Id));
    }
}

public sealed class HistoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("wat-ledger-").FullName;
    private readonly OrganizationProfile _organization = new() { Name = "Example", Domain = "example.com", ConnectorType = ConnectorType.Gam };

    public void Dispose() => Directory.Delete(_folder, true);

    private async Task<CommandAuditLedger> TwoRecordsAsync()
    {
        var ledger = new CommandAuditLedger(_folder, new InMemoryLocalSecretStore());
        foreach (var target in new[] { "ann@example.com", "bob@example.com" })
            await ledger.AppendAsync("Suspend User", _organization, target, null, new(true, 0, "", "", "gam update user", "GAM"));
        return ledger;
    }

    [Fact]
    public async Task An_edited_record_breaks_the_chain()
    {
        var ledger = await TwoRecordsAsync();
        var intact = await ledger.VerifyAsync();
        var log = Path.Combine(_folder, "command-audit.jsonl");
        File.WriteAllText(log, File.ReadAllText(log).Replace("ann@example.com", "eve@example.com"));

        var edited = await ledger.VerifyAsync();

        Assert.True(intact.IsValid);
        Assert.Equal(2, intact.EntryCount);
        Assert.False(edited.IsValid);
        Assert.Contains("record 1", edited.Message);
    }

    [Fact]
    public async Task Secrets_in_command_output_are_never_stored_in_history()
    {
        var history = new AdministrativeHistoryService(Path.Combine(_folder, "history.db"), new CommandAuditLedger(_folder, new InMemoryLocalSecretStore()));

        await history.RecordAsync("Create Group", _organization, "team@example.com", null,
            new(false, 1, "token ya29.a0AfH6SMBx", "Authorization: Bearer abcdefghijklmnopqrstu", "gam create group password=hunter2", "GAM"));
        var record = Assert.Single(await history.LoadAsync(_organization.Id));

        Assert.Equal(("Create Group", "team@example.com", false), (record.Action, record.Target, record.Success));
        var stored = record.StandardOutput + record.StandardError + record.Command + File.ReadAllText(Path.Combine(_folder, "command-audit.jsonl"));
        Assert.DoesNotContain("ya29.a0", stored);
        Assert.DoesNotContain("abcdefghijklmnop", stored);
        Assert.DoesNotContain("hunter2", stored);
    }

    [Fact]
    public async Task A_removed_last_record_is_noticed()
    {
        var ledger = await TwoRecordsAsync();
        var log = Path.Combine(_folder, "command-audit.jsonl");
        File.WriteAllLines(log, File.ReadAllLines(log).Take(1));

        var truncated = await ledger.VerifyAsync();

        Assert.False(truncated.IsValid);
        Assert.Contains("removed from the end", truncated.Message);
    }

    [Fact]
    public async Task A_removed_log_is_noticed()
    {
        var ledger = await TwoRecordsAsync();
        File.Delete(Path.Combine(_folder, "command-audit.jsonl"));

        var removed = await ledger.VerifyAsync();

        Assert.False(removed.IsValid);
        Assert.Contains("the log is missing", removed.Message);
    }
}

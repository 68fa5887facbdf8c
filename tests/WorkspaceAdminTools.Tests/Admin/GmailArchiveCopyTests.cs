/*
 * Tests GmailArchiveService copying one message between fake mailboxes, and GmailArchiveJobManager
 * finishing a job that only archives to a group. The fake Gmail answers by method and URL. The
 * source has the labels INBOX, Projects and SPAM and one message, m1, and the destination starts
 * with no labels. Labels the service creates get the ids L0, L1 and so on in order, and each
 * imported label id is mapped back to its name in _importedLabels. _importStatus sets the import's
 * answer, and every checkpoint the service reports is applied to _job, so the tests read pending,
 * completed and failed ids there.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using Xunit;

namespace WorkspaceAdminTools.Tests.Admin;

public sealed class GmailArchiveCopyTests
{
    private readonly OrganizationProfile _org = new() { Domain = "example.com", ConnectorType = ConnectorType.GoogleApi };
    private readonly List<string> _importedLabels = [];
    private readonly Dictionary<string, string> _created = [];
    private int _importStatus = 200;

    private static (JsonDocument?, AdministrativeOperationResult) Reply(int status, string json = "{}") =>
        (status == 200 ? JsonDocument.Parse(json) : null, new(status == 200, status, "", status == 200 ? "" : "refused", "", "Google API"));

    // A fake Gmail holding one source message in INBOX and the user label "Projects".
    private Task<(JsonDocument?, AdministrativeOperationResult)> Gmail(OrganizationProfile org, string user, HttpMethod method, string url, string scope, object? body, CancellationToken ct)
    {
        // Builds base64url text without padding: standard base64 with '=' removed, '+' turned into
        // '-' and '/' turned into '_'.
        var raw = Convert.ToBase64String(Encoding.UTF8.GetBytes("Subject: hi\r\nMessage-ID: <1@x>\r\n\r\nbody")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var reply = (method.Method, url) switch
        {
            ("GET", "users/src%40example.com/labels") => Reply(200, """{"labels":[{"id":"INBOX","name":"INBOX","type":"system"},{"id":"Label_1","name":"Projects","type":"user"},{"id":"SPAM","name":"SPAM","type":"system"}]}"""),
            ("GET", "users/dst%40example.com/labels") => Reply(200, """{"labels":[]}"""),
            ("POST", "users/dst%40example.com/labels") => Label(body!),
            ("GET", var u) when u.StartsWith("users/src%40example.com/messages?") => Reply(200, """{"messages":[{"id":"m1"}]}"""),
            ("GET", "users/src%40example.com/messages/m1?format=raw") => Reply(200, $$"""{"id":"m1","raw":"{{raw}}","labelIds":["INBOX","Label_1","SPAM"]}"""),
            ("POST", var u) when u.StartsWith("users/dst%40example.com/messages/import") => Import(body!),
            _ => Reply(400)
        };
        return Task.FromResult(reply);
    }

    private (JsonDocument?, AdministrativeOperationResult) Label(object body)
    {
        // The label's name comes from the serialized request body, so the service's payload must
        // carry a "name" property.
        var name = JsonSerializer.SerializeToElement(body).GetProperty("name").GetString()!;
        // The id is taken before the insert, so the first created label is L0 and the second L1.
        // Asking again for a name already created overwrites its entry with a new id.
        _created[name] = "L" + _created.Count;
        return Reply(200, $$"""{"id":"{{_created[name]}}"}""");
    }

    private (JsonDocument?, AdministrativeOperationResult) Import(object body)
    {
        // A refused import returns before any label is recorded, so _importedLabels stays empty on
        // failure.
        if (_importStatus != 200) return Reply(_importStatus);
        foreach (var id in JsonSerializer.SerializeToElement(body).GetProperty("labelIds").EnumerateArray())
            _importedLabels.Add(_created.Single(pair => pair.Value == id.GetString()).Key);
        return Reply(200, """{"id":"n1"}""");
    }

    private readonly GmailArchiveJobState _job = new();

    /// <summary>
    /// An empty resume state starts from scratch. Each checkpoint is applied to _job through the
    /// journal, the way a saved job would receive it.
    /// </summary>
    private Task<GmailArchiveResult> ArchiveAsync() =>
        new GmailArchiveService(Gmail, (_, _) => Task.CompletedTask).ArchiveResumableAsync(_org, "src@example.com", "dst@example.com", "Archive",
            new GmailArchiveResumeState(Array.Empty<string>()), cp => { GmailArchiveCheckpointJournal.Apply(_job, cp); return Task.CompletedTask; });

    [Fact]
    public async Task A_message_is_copied_under_the_archive_label_and_its_mapped_labels()
    {
        var result = await ArchiveAsync();

        Assert.Equal(1, result.Copied);
        Assert.Contains("m1", _job.CompletedMessageIds);
        Assert.Empty(_job.PendingMessageIds);
        // The expected labels are the root "Archive" plus one sublabel for each of INBOX and
        // Projects. SPAM gets no label. Ordinal sorting fixes the order of the comparison.
        Assert.Equal(new[] { "Archive", "Archive/Inbox", "Archive/Projects" }, _importedLabels.OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public async Task A_refused_import_pauses_the_run_and_leaves_the_copy_pending()
    {
        // A 403 counts as a refusal that pauses the whole run, so m1 stays pending for a later
        // resume.
        _importStatus = 403;

        await Assert.ThrowsAsync<GmailArchivePausedException>(ArchiveAsync);
        Assert.Contains("m1", _job.PendingMessageIds);
        Assert.DoesNotContain("m1", _job.CompletedMessageIds);
    }

    [Fact]
    public async Task A_rejected_message_is_recorded_as_its_own_failure()
    {
        // A 400, unlike the 403 above, fails only this message: the run completes with m1 listed
        // under Failures and not pending.
        _importStatus = 400;

        var result = await ArchiveAsync();

        Assert.Equal(1, result.Failed);
        Assert.Empty(_job.PendingMessageIds);
        Assert.True(_job.Failures.ContainsKey("m1"));
    }

    [Fact]
    public async Task A_group_only_archive_completes_when_its_group_import_finishes()
    {
        var folder = Directory.CreateTempSubdirectory("wat-archive-").FullName;
        // The runner delegate returns one copied message without touching the fake Gmail, so only
        // the manager's handling of job status is under test.
        var jobs = new GmailArchiveJobManager(folder,
            (_, _, _, _, _, _) => Task.FromResult(new GmailArchiveResult(1, 1, 0, "Copied")), () => _org, parallelGroupRuns: true);
        // The mailbox copy is disabled and its target left empty, so the group part alone decides
        // whether the job completes.
        var job = jobs.Enqueue(_org, "src@example.com", "", "", mailboxEnabled: false, groupTarget: "team@example.com");

        jobs.Start(_org);

        // Waits up to 100 polls of 50 ms, about 5 seconds, for the group to complete and the
        // manager to stop running.
        for (int i = 0; i < 100 && (job.Group.Status != "Completed" || jobs.IsRunning); i++) await Task.Delay(50);
        Assert.Equal(("Completed", "Completed"), (job.Group.Status, job.Status));
        Directory.Delete(folder, true);
    }
}

/*
 * Runs a time-limited check in which the signed-in administrator becomes a plain, no-email member
 * of a Google group so they can view its archived conversations. Afterwards the service removes
 * that membership. BeginAsync verifies the group and the user, checks for an existing membership
 * and the group's viewing setting, saves the test record, then posts the membership.
 * CompleteAsync, and a background sweep started by StartCleanup, both go through Cleanup, which
 * deletes the membership only if it still matches the recorded id, role, delivery setting and
 * etag. Each record is kept whole in the secret store, with a small JSON index file per test in
 * the folder for lookup and sweeping.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Organizations;
namespace WorkspaceAdminTools.Services.Admin;
public sealed class GmailArchiveAccessTestService
{
    /// <summary>
    /// Shared instance built with every dependency at its default; callers can construct their own
    /// with substitutes instead.
    /// </summary>
    private static readonly Lazy<GmailArchiveAccessTestService> Current = new(() => new GmailArchiveAccessTestService());
    private readonly GroupAdminService.ArchiveDirectorySender _send;
    private readonly GroupAdminService.ArchiveSettingsSender _settings;
    /// <summary>
    /// Returns the group's id, which is compared with the caller's expectedGroupId and stored as
    /// GroupId.
    /// </summary>
    private readonly Func<OrganizationProfile, string, CancellationToken, Task<string>> _verify;
    private readonly Func<string> _actor;
    private readonly Action<OrganizationProfile> _authorize;
    private readonly Func<OrganizationProfile, string, Task> _protect;
    private readonly ILocalSecretStore _secrets;
    private readonly string _folder;
    private readonly Func<GmailArchiveAccessTest, Task<OrganizationProfile>> _restore;
    private readonly Func<GmailArchiveAccessTest, string, Task> _audit;
    /// <summary>
    /// The watchdog is installed just before a membership is posted; the heartbeat runs after the
    /// pre-POST save and whenever open records remain after a sweep.
    /// </summary>
    private readonly Action _watchdog, _heartbeat;
    /// <summary>
    /// One permit, so BeginAsync, CompleteAsync and SweepAsync never read and rewrite the same
    /// record concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Random per instance and stamped into each test as OwnerSession. After a restart the new
    /// instance's value differs, so SweepAsync treats the previous run's tests as orphaned and
    /// cleans them without waiting for ExpiresAt.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set once by StartCleanup; a second call returns without starting another loop.
    /// </summary>
    private Task? _worker;
    public static GmailArchiveAccessTestService Instance => Current.Value;
    internal static string DefaultFolder => Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "gmail-archive-access-tests");
    /// <summary>
    /// A null argument falls back to a live default. The default authorization throws on the first
    /// of five organization permissions that fails validation. The default audit marks the entry
    /// successful only for the Active, Completed and ExistingMembership statuses.
    /// </summary>
    public GmailArchiveAccessTestService(GroupAdminService.ArchiveDirectorySender? send = null, Func<OrganizationProfile, string, CancellationToken, Task<string>>? verify = null, Func<string>? actor = null, Action<OrganizationProfile>? authorize = null, Func<OrganizationProfile, string, Task>? protect = null, ILocalSecretStore? secrets = null, string? folder = null, Func<GmailArchiveAccessTest, Task<OrganizationProfile>>? restore = null, Func<GmailArchiveAccessTest, string, Task>? audit = null, Action? watchdog = null, Action? heartbeat = null, GroupAdminService.ArchiveSettingsSender? settings = null)
    { _send = send ?? new((o, m, p, s, b, ct) => new GoogleDirectoryApiClient().SendAsync(o, m, p, s, b, null, ct)); _settings = settings ?? new((o, m, p, b, ct) => new GoogleGroupsSettingsApiClient().SendAsync(o, m, p, b)); _verify = verify ?? ((o, g, ct) => new GroupAdminService().VerifyArchiveGroupAsync(o, g, ct)); _actor = actor ?? (() => AdministrativeHistoryService.CurrentActorEmail); _authorize = authorize ?? ((org) => { foreach (OrganizationPermission p in new[] { OrganizationPermission.PerformAdminActions, OrganizationPermission.GroupsView, OrganizationPermission.GroupSettingsView, OrganizationPermission.GroupMembershipView, OrganizationPermission.GroupMembershipChange }) { string? why = OrganizationExecutionAuthorizationGuard.Validate(org, p); if (why != null) throw new UnauthorizedAccessException(why); } }); _protect = protect ?? ((org, email) => SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(org, email, SensitiveUserRestriction.GroupMembershipChange)); _secrets = secrets ?? OsProtectedSecretStore.Current; _folder = folder ?? DefaultFolder; _restore = restore ?? RestoreOrganization; _audit = audit ?? (async (test, action) => { await new AdministrativeHistoryService().RecordAsync(action, test.Organization, test.GroupEmail, test.TesterEmail, new(test.Status is "Active" or "Completed" or "ExistingMembership", 200, "", "", $"{test.Status}; tester={test.ActorEmail}; temporary={test.CreatedByTest}", "Google API")); }); _watchdog = watchdog ?? GmailArchiveMacWatchdog.Install; _heartbeat = heartbeat ?? (() => { GmailArchiveJobManager job = GmailArchiveJobManager.Instance; if (!job.IsRunning) job.Pulse(); }); }
    /// <summary>
    /// Audit failures are swallowed so a state change that is already saved is not reported to the
    /// caller as failed.
    /// </summary>
    private async Task Audit(GmailArchiveAccessTest test, string action)
    { try { await _audit(test, action); } catch { } }
    /// <summary>
    /// Reloads the stored profile and rejects it if enablement, connector type, domain, directory
    /// service-account path or administrator email differ from the snapshot taken at BeginAsync;
    /// Cleanup turns that exception into a scheduled retry instead of acting with different
    /// credentials.
    /// </summary>
    private static async Task<OrganizationProfile> RestoreOrganization(GmailArchiveAccessTest test)
    { OrganizationProfile? org = (await new OrganizationProfileService().LoadAsync()).Organizations.SingleOrDefault(x => x.Id == test.Organization.Id); if (org == null || !org.IsEnabled || org.DisabledForAll || org.ConnectorType != ConnectorType.GoogleApi || org.Domain != test.Organization.Domain || org.GoogleApi.ResolveServiceAccountPath("directory") != test.Organization.GoogleApi.ResolveServiceAccountPath("directory") || org.GoogleApi.AdministratorEmail != test.Organization.GoogleApi.AdministratorEmail) throw new InvalidOperationException("The test's organization configuration changed. Review its temporary membership in Groups management."); return org; }
    private static string E(string value)
    {
        return Uri.EscapeDataString(value);
    }
    private static string Text(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out JsonElement value) ? value.ToString() : "";
    }
    private static string Key(string id)
    {
        return "gmail-archive-access-test/" + id;
    }
    /// <summary>
    /// Writes the full record to the secret store first, then the lightweight index that FindAsync,
    /// SweepAsync and NeedsRecovery read.
    /// </summary>
    private async Task Save(GmailArchiveAccessTest test)
    {
        LocalStoragePermissions.RestrictDirectory(_folder);
        await _secrets.SetAsync(Key(test.Id), JsonSerializer.SerializeToUtf8Bytes(test));
        var index = new ArchiveAccessTestIndex(test.Id, test.Organization.Id.ToString("D"), test.GroupEmail, test.ActorEmail, test.Status, test.CreatedByTest);
        // The index is written to a .tmp file and then moved over the real file, so a reader never
        // sees a half-written index.
        string path = Path.Combine(_folder, test.Id + ".json"), temporary = path + ".tmp";
        // File permissions are restricted before any content is written, and Flush(true) pushes
        // the bytes to disk before the rename.
        using (FileStream output = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { LocalStoragePermissions.RestrictFile(temporary); JsonSerializer.Serialize(output, index); output.Flush(true); }
        File.Move(temporary, path, true);
    }
    private async Task<GmailArchiveAccessTest> Load(string id)
    {
        // Only a 32-hex-digit GUID is accepted, so the secret key built from it always has a fixed
        // shape.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid access test.");
        // An index file without its secret-store entry is treated as unauthorized rather than
        // rebuilt.
        byte[] data = await _secrets.GetAsync(Key(id)) ?? throw new UnauthorizedAccessException("The protected temporary-access approval is unavailable.");
        var test = JsonSerializer.Deserialize<GmailArchiveAccessTest>(data);
        if (test == null) throw new InvalidDataException("Invalid access test record.");
        return test.Id == id ? test : throw new UnauthorizedAccessException("Access test approval mismatch.");
    }
    private ArchiveAccessTestIndex[] Indexes()
    {
        // Index files that cannot be read or parsed are skipped, so one corrupt file does not hide
        // the others.
        return Directory.Exists(_folder) ? Directory.EnumerateFiles(_folder, "*.json").Select(path => { try { return JsonSerializer.Deserialize<ArchiveAccessTestIndex>(File.ReadAllText(path)); } catch { return null; } }).Where(x => x != null).Cast<ArchiveAccessTestIndex>().ToArray() : Array.Empty<ArchiveAccessTestIndex>();
    }
    public async Task<GmailArchiveAccessTest?> FindAsync(OrganizationProfile org, string group)
    {
        string actor = _actor();
        if (actor.Length == 0) return null;
        // The organization id is matched in "D" format because that is how Save writes it. Any
        // status except Completed counts, including NeedsReview. When several match, the last one
        // in enumeration order wins.
        ArchiveAccessTestIndex? item = Indexes().LastOrDefault(x => x.OrganizationId == org.Id.ToString("D") && x.GroupEmail.Equals(group, StringComparison.OrdinalIgnoreCase) && x.ActorEmail.Equals(actor, StringComparison.OrdinalIgnoreCase) && x.Status != "Completed");
        if (item == null) return null;
        GmailArchiveAccessTest test = await Load(item.Id);
        // The index is only a hint; the protected record must agree on organization, actor and
        // group, otherwise the call throws.
        return test.Organization.Id == org.Id && test.ActorEmail.Equals(actor, StringComparison.OrdinalIgnoreCase) && test.GroupEmail.Equals(group, StringComparison.OrdinalIgnoreCase) ? test : throw new UnauthorizedAccessException("Access test identity mismatch.");
    }
    public async Task<GmailArchiveAccessTest> BeginAsync(OrganizationProfile org, string group, CancellationToken ct = default, string expectedGroupId = "")
    {
        await _gate.WaitAsync(ct);
        // An open test for the same organization, group and actor is returned as is, unless its
        // GroupId differs from a supplied expectedGroupId.
        try { _authorize(org); string actor = _actor(); if (!GroupAdminService.ValidArchiveAddress(actor)) throw new UnauthorizedAccessException("Sign in to WAT with the administrator who will test access."); if (await FindAsync(org, group) is { } existing) { if (expectedGroupId.Length > 0 && existing.GroupId != expectedGroupId) throw new InvalidOperationException("This test belongs to a different group identity. Complete its cleanup before starting another test."); return existing; }
            string groupId = await _verify(org, group, ct);
            if (expectedGroupId.Length > 0 && groupId != expectedGroupId) throw new InvalidOperationException("The archive group identity changed. Verify the destination before testing access.");
            using JsonDocument? userDoc = Require(await _send(org, HttpMethod.Get, "users/" + E(actor), "https://www.googleapis.com/auth/admin.directory.user", null, ct), "The signed-in administrator could not be verified as a Workspace user."); string testerId = Text(userDoc.RootElement, "id"), testerEmail = Text(userDoc.RootElement, "primaryEmail"); if (testerId.Length == 0 || !GroupAdminService.ValidArchiveAddress(testerEmail) || groupId.Length == 0) throw new InvalidOperationException("The test identity could not be verified.");
            // The tester id and primary email come from the directory lookup of the actor; the
            // backup expiry is 30 minutes from now.
            GmailArchiveAccessTest test = new() { Organization = org.Clone(), GroupEmail = group, GroupId = groupId, ActorEmail = actor, TesterEmail = testerEmail, TesterId = testerId, OwnerSession = _session, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30) };
            string membershipPath = "groups/" + E(groupId) + "/members/" + E(testerId);
            // Membership is looked up by immutable group id and user id rather than by email
            // addresses.
            var existingMember = await _send(org, HttpMethod.Get, membershipPath, "https://www.googleapis.com/auth/admin.directory.group.member", null, ct);
            // A pre-existing membership is only recorded: CreatedByTest stays false, so Cleanup
            // never deletes it and just marks the test Completed.
            using (existingMember.Item1) { if (existingMember.Item2.Success && existingMember.Item1 != null) { test.OriginalRole = Text(existingMember.Item1.RootElement, "role"); test.Status = "ExistingMembership"; test.Detail = $"Testing as {testerEmail}. Existing {test.OriginalRole} membership is unchanged and will not be removed."; await Save(test); await Audit(test, "Test Group Archive Access — Existing Membership"); return test; } }
            // Any result other than success or 404 aborts before anything is added.
            if (existingMember.Item2.ExitCode != 404) throw new InvalidOperationException("Existing membership could not be verified; no access was added.");
            // Any whoCanViewGroup value other than ALL_MEMBERS_CAN_VIEW throws, because the test
            // never raises a role or changes group settings.
            using (var settings = Require(await _settings(org, HttpMethod.Get, "groups/" + E(group), null, ct), "Conversation viewing permissions could not be checked.")) if (Text(settings.RootElement, "whoCanViewGroup") != "ALL_MEMBERS_CAN_VIEW") throw new InvalidOperationException("This group limits conversation viewing to owners or managers. WAT will not promote a tester or widen the group's privacy settings. Use an existing authorized role or review Groups settings first.");
            // The sensitive-user guard can throw here, before any membership is created.
            await _protect(org, testerEmail);
            _watchdog();
            // Saved before the POST with CreatedByTest still false, so a crash during the insert
            // leaves a record that SweepAsync can find and flag.
            await Save(test); _heartbeat();
            // Google's response must echo the tester id, role MEMBER and delivery NONE. The
            // returned etag is stored because Cleanup deletes only a membership whose etag is
            // unchanged. Any failure, including an unconfirmed response, leaves the record
            // NeedsReview, which Cleanup returns without deleting anything.
            try { using JsonDocument? added = Require(await _send(org, HttpMethod.Post, "groups/" + E(groupId) + "/members", "https://www.googleapis.com/auth/admin.directory.group.member", new { email = testerEmail, role = "MEMBER", delivery_settings = "NONE" }, ct), "Temporary test membership could not be confirmed."); if (Text(added.RootElement, "id") != testerId || Text(added.RootElement, "role") != "MEMBER" || Text(added.RootElement, "delivery_settings") != "NONE") throw new InvalidOperationException("Google did not confirm the requested temporary member and no-email subscription."); test.MemberEtag = Text(added.RootElement, "etag"); if (test.MemberEtag.Length == 0) throw new InvalidOperationException("The membership version was not confirmed."); test.CreatedByTest = true; test.Status = "Active"; test.Detail = "Temporary member access added for " + testerEmail + " with No email. Verify Conversations in Google Groups, then choose Test completed. Backup cleanup is scheduled in 30 minutes."; await Save(test); await Audit(test, "Begin Group Archive Access Test"); return test; }
            catch (Exception ex) { test.Status = "NeedsReview"; test.Detail = "Temporary membership outcome is uncertain. WAT will not delete an unconfirmed membership. Review this administrator's membership in Groups management. " + ex.Message; await Save(test); await Audit(test, "Group Archive Access Test Needs Review"); throw new InvalidOperationException(test.Detail, ex); }
        }
        finally { _gate.Release(); }
    }
    public async Task<GmailArchiveAccessTest> CompleteAsync(OrganizationProfile org, string id)
    {
        await _gate.WaitAsync(); try { _authorize(org);
        // Only the administrator who started the test, in the same organization, can complete it
        // here; SweepAsync applies no such check.
        GmailArchiveAccessTest test = await Load(id); if (test.Organization.Id != org.Id || !test.ActorEmail.Equals(_actor(), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Only the administrator who started this test can complete it here."); return await Cleanup(test); } finally { _gate.Release(); }
    }
    private async Task<GmailArchiveAccessTest> Cleanup(GmailArchiveAccessTest test)
    {
        // Completed records are returned unchanged. Records the test did not create are either
        // closed, for ExistingMembership, or rejected with their stored detail.
        if (test.Status == "Completed") return test; if (!test.CreatedByTest) { if (test.Status != "ExistingMembership") throw new InvalidOperationException(test.Detail.Length > 0 ? test.Detail : "This grant cannot be safely confirmed. Review it in Groups management."); test.Status = "Completed"; test.Detail = "Test completed. Your pre-existing membership and role were retained; no temporary access needed removal."; await Save(test); await Audit(test, "Complete Group Archive Access Test — Existing Membership Retained"); return test; }
        // A NeedsReview record with CreatedByTest set is left alone for manual review.
        if (test.Status == "NeedsReview") return test;
        // CleanupPending is saved before any API call, so if the process stops mid-cleanup the
        // next sweep retries it.
        test.Status = "CleanupPending"; await Save(test);
        // Any exception from here on, including one from _restore, becomes a scheduled retry and
        // the status stays CleanupPending. RetryCount is capped at 16. The delay is the server's
        // RetryAfter or min(300, 5·2^(n−1)) seconds: the 1st retry waits 5s, the 4th 40s, and the
        // 7th computes 320 and waits 300.
        try { OrganizationProfile org = await _restore(test); using var revalidated = GmailArchiveAccessTestAuthorization.Enter(test, org); string path = "groups/" + E(test.GroupId) + "/members/" + E(test.TesterId);
            // CancellationToken.None keeps a cleanup from being abandoned between the check and
            // the delete.
            var current = await _send(org, HttpMethod.Get, path, "https://www.googleapis.com/auth/admin.directory.group.member", null, CancellationToken.None);
            using (current.Item1) {
                // A 404 means the membership is already gone, so the delete is skipped and the
                // test completes. Otherwise every recorded field, including the etag, must match,
                // or the membership is kept and flagged for review.
                if (current.Item2.ExitCode != 404) { JsonDocument doc = current.Item1 == null ? throw new InvalidOperationException("Membership verification is temporarily unavailable.") : !current.Item2.Success ? throw new InvalidOperationException("Membership verification is temporarily unavailable.") : current.Item1; JsonElement item = doc.RootElement; if (Text(item, "id") != test.TesterId || Text(item, "role") != "MEMBER" || Text(item, "delivery_settings") != "NONE" || Text(item, "etag") != test.MemberEtag) { test.Status = "NeedsReview"; test.Detail = "Membership changed after this test began. WAT retained it to avoid removing a permanent grant or owner role. Review it in Groups management."; await Save(test); await Audit(test, "Group Archive Access Test Membership Changed"); return test; }
                    var response = await _send(org, HttpMethod.Delete, path, "https://www.googleapis.com/auth/admin.directory.group.member", null, CancellationToken.None);
                    response.Item1?.Dispose();
                    // A 404 on delete counts as removed; any other failure throws a transient
                    // exception carrying the server's RetryAfter.
                    if (!response.Item2.Success && response.Item2.ExitCode != 404)
                        throw new GmailArchiveTransientException("Temporary membership cleanup is pending; WAT will retry.", response.Item2.RetryAfter);
                }
            }
            test.Status = "Completed"; test.NextAttemptAt = null; test.Detail = "Test completed. The temporary membership WAT added for " + test.TesterEmail + " was removed. Other members and existing roles were unchanged."; await Save(test); await Audit(test, "Complete Group Archive Access Test"); return test; }
        catch (Exception ex) { test.RetryCount = Math.Min(16, test.RetryCount + 1); test.NextAttemptAt = DateTimeOffset.UtcNow + (ex is GmailArchiveTransientException transient ? (transient.RetryAfter ?? TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, test.RetryCount - 1)))) : TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, test.RetryCount - 1)))); test.Detail = "Cleanup is pending and will retry automatically. " + ex.Message; await Save(test); await Audit(test, "Group Archive Access Test Cleanup Retry"); return test; }
    }
    /// <summary>
    /// When restart is true, Prepared records from this same session are also treated as
    /// interrupted.
    /// </summary>
    public async Task SweepAsync(bool restart = false)
    {
        await _gate.WaitAsync();
        try
        {
            // Only open statuses are considered; NeedsReview and Completed are never touched by
            // the sweep.
            foreach (ArchiveAccessTestIndex item in Indexes().Where(x => x.Status is "Prepared" or "Active" or "CleanupPending"))
            {
                // Errors for one record are swallowed so the remaining records are still
                // processed.
                try
                {
                    var test = await Load(item.Id);
                    // A Prepared record whose POST outcome is unknown is flagged NeedsReview
                    // instead of being cleaned, and no audit entry is written.
                    if (test.Status == "Prepared" && (restart || test.OwnerSession != _session))
                    {
                        test.Status = "NeedsReview";
                        test.Detail = "WAT closed before membership creation was confirmed. Review the testing administrator's membership; no unconfirmed membership was removed.";
                        await Save(test);
                        continue;
                    }
                    // Cleanup runs when the test expired, belongs to another session or is already
                    // pending, but only for memberships this service created and only once
                    // NextAttemptAt has passed. For example, an Active test at minute 10 of a
                    // previous run is cleaned on the first sweep after restart.
                    if ((test.ExpiresAt <= DateTimeOffset.UtcNow || test.OwnerSession != _session || test.Status == "CleanupPending") && test.CreatedByTest && (test.NextAttemptAt == null || test.NextAttemptAt <= DateTimeOffset.UtcNow))
                        await Cleanup(test);
                }
                catch
                {
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }
    public void StartCleanup()
    {
        if (_worker != null)
        {
            return;
        }
        _worker = Task.Run(async () =>
        {
            // The first sweep passes restart=true; later sweeps pass false.
            bool startup = true;
            while (true)
            {
                try
                {
                    await SweepAsync(startup);
                    // The heartbeat keeps firing while any open record remains on disk.
                    if (NeedsRecovery(_folder))
                        _heartbeat();
                }
                catch
                {
                }
                startup = false;
                // Sweeps repeat every 30 seconds for the life of the process.
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        });
    }
    /// <summary>
    /// Reads only the index files, not the secret store, so it can run without loading the
    /// protected records.
    /// </summary>
    internal static bool NeedsRecovery(string folder) => Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.json").Any(path =>
    {
        try { string? status = JsonSerializer.Deserialize<ArchiveAccessTestIndex>(File.ReadAllText(path))?.Status; return status is "Prepared" or "Active" or "CleanupPending"; }
        catch { return false; }
    });
    /// <summary>
    /// Returns the document only when the call succeeded and produced a body; otherwise it disposes
    /// any body and throws with the given message.
    /// </summary>
    private static JsonDocument Require((JsonDocument?, AdministrativeOperationResult) response, string message)
    {
        if (response.Item2.Success && response.Item1 != null)
        {
            return response.Item1;
        }
        response.Item1?.Dispose();
        throw new InvalidOperationException(message);
    }
}

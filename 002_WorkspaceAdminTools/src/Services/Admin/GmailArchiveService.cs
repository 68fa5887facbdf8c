/*
 * Copies one user's Gmail mail into another user's mailbox under a root label, and previews what
 * such a copy would include. Public entry points pick a path from the organization's connector
 * type. The Gmail REST path sends requests through the injected _send delegate. The GAM path runs
 * GamCommandRunner and parses its CSV output. A resumable REST archive runs inside a per-call
 * ApiArchiveRun, which discovers message IDs page by page, then confirms messages left uncertain
 * by an earlier call, then copies a bounded batch, reporting each step through a caller-supplied
 * checkpoint callback. Results carry a flag that is set when a call stopped at a batch limit with
 * work left.
 */
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
namespace WorkspaceAdminTools.Services.Admin;
public sealed partial class GmailArchiveService
{
    /// <summary>
    /// Used for GAM discovery, export and count commands; the per-message import call passes no
    /// timeout and so gets the runner's default.
    /// </summary>
    private static readonly TimeSpan LongRunningGamTimeout = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Sends one Gmail REST request: organization, mailbox user, method, a relative path such as
    /// users/{user}/labels, OAuth scope and optional body. It returns the parsed JSON, which may be
    /// null, together with a success or error result.
    /// </summary>
    private readonly Func<OrganizationProfile, string, HttpMethod, string, string, object?, CancellationToken, Task<(JsonDocument?, AdministrativeOperationResult)>> _send;
    /// <summary>
    /// Wait function for confirmation and retry backoff. It defaults to Task.Delay, so waits honour
    /// the token passed in.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Time limit for one round of uncertain-message confirmation in a resumable run; 45 seconds
    /// unless given.
    /// </summary>
    private readonly TimeSpan _verificationBudget;
    private readonly GoogleGroupsMigrationApiClient _groupMigration;
    private readonly GamCommandRunner _gam = new();
    /// <summary>
    /// Each dependency falls back to a real default when null, so the parameterless form talks to
    /// Gmail and waits in real time.
    /// </summary>
    public GmailArchiveService(Func<OrganizationProfile, string, HttpMethod, string, string, object?, CancellationToken, Task<(JsonDocument?, AdministrativeOperationResult)>>? send = null, Func<TimeSpan, CancellationToken, Task>? delay = null, GoogleGroupsMigrationApiClient? groupMigration = null, TimeSpan? verificationBudget = null)
    {
        _verificationBudget = verificationBudget ?? TimeSpan.FromSeconds(45);
        _send = send ?? new GoogleGmailApiClient().SendAsync;
        _delay = delay ?? Task.Delay;
        _groupMigration = groupMigration ?? new GoogleGroupsMigrationApiClient();
    }
    /// <summary>
    /// A non-empty label selection forces the selected-label preview and requires the Google API
    /// connector. A null or empty selection falls through to the GAM or REST whole-mailbox preview.
    /// </summary>
    public async Task<GmailArchivePreview> PreviewAsync(OrganizationProfile o, string source, string root, CancellationToken ct = default, IReadOnlyList<GmailArchiveSourceLabel>? selectedLabels = null)
    {
        if (selectedLabels?.Count > 0)
        {
            if (o.ConnectorType != ConnectorType.GoogleApi) throw new InvalidOperationException("Selected-label archives require Google API.");
            return await PreviewSelectedAsync(o, source, root, selectedLabels, ct);
        }
        return o.ConnectorType == ConnectorType.Gam ? await PreviewGamAsync(o, source, root, ct) : await PreviewApiAsync(o, source, root, ct);
    }
    /// <summary>
    /// One-shot archive with no resume state. On the REST path it runs with parallelism 4, no
    /// checkpoints and no pause check.
    /// </summary>
    public async Task<GmailArchiveResult> ArchiveAsync(OrganizationProfile o, string source, string target, string root, IProgress<GmailArchiveProgress>? progress = null, CancellationToken ct = default) => o.ConnectorType == ConnectorType.Gam ? await ArchiveGamAsync(o, source, target, root, progress, ct) : await ArchiveApiAsync(o, source, target, root, progress, ct);
    private async Task<GmailArchivePreview> PreviewApiAsync(OrganizationProfile o, string source, string root, CancellationToken ct)
    {
        var lr = await _send(o, source, HttpMethod.Get, $"users/{E(source)}/labels", "https://www.googleapis.com/auth/gmail.readonly", null, ct);
        if (!lr.Item2.Success) throw new InvalidOperationException(lr.Item2.StandardError);
        var labels = new List<GmailArchiveLabel>();
        long total = 0;
        if (lr.Item1 is { } data && data.RootElement.TryGetProperty("labels", out var arr))
        {
            var discovered = arr.EnumerateArray().Select(x => (id: V(x, "id"), name: V(x, "name"), type: V(x, "type"))).Where(x => x.id.Length > 0).ToArray();
            foreach (var x in discovered)
            {
                // Keeps user labels plus INBOX and SENT and skips every other system label. Each
                // kept label costs one extra request, because its count is read from that label's
                // own details response.
                if (!x.type.Equals("USER", StringComparison.OrdinalIgnoreCase) && x.name is not ("INBOX" or "SENT")) continue;
                var count = 0L;
                var details = await _send(o, source, HttpMethod.Get, $"users/{E(source)}/labels/{E(x.id)}", "https://www.googleapis.com/auth/gmail.readonly", null, ct);
                if (!details.Item2.Success) throw new InvalidOperationException($"Unable to read Gmail label '{x.name}': {details.Item2.StandardError}");
                // A null document leaves the count at 0, and so does a messagesTotal that is
                // absent or not an integer, through L.
                if (details.Item1 is not null) { count = L(details.Item1.RootElement, "messagesTotal"); details.Item1.Dispose(); }
                labels.Add(new(MapLabel(root, x.name), count));
            }
        }
        lr.Item1?.Dispose();
        // The total comes from the profile's messagesTotal. A failed profile request leaves it at
        // 0 instead of throwing, unlike a failed label read above.
        if (total == 0)
        {
            var p = await _send(o, source, HttpMethod.Get, $"users/{E(source)}/profile", "https://www.googleapis.com/auth/gmail.readonly", null, ct);
            if (p.Item2.Success && p.Item1 is not null) total = L(p.Item1.RootElement, "messagesTotal");
            p.Item1?.Dispose();
        }
        // Largest labels first; ties are ordered by name.
        return new GmailArchivePreview(total, labels.OrderByDescending(x => x.MessagesTotal).ThenBy(x => x.Name).ToArray(), root);
    }

    /// <summary>
    /// System label names that the GAM paths drop when mapping labels, compared case-insensitively.
    /// ALL is filtered separately, because in GAM output it carries the whole-mailbox count.
    /// </summary>
    private static readonly HashSet<string> IgnoredSystem = new(StringComparer.OrdinalIgnoreCase) { "CHAT", "DRAFT", "SPAM", "TRASH", "UNREAD", "STARRED", "IMPORTANT", "CATEGORY_PERSONAL", "CATEGORY_SOCIAL", "CATEGORY_PROMOTIONS", "CATEGORY_UPDATES", "CATEGORY_FORUMS" };
    /// <summary>
    /// Dispatches like ArchiveAsync but carries the resume state, checkpoint callback, pause check
    /// and parallelism. Each call does a bounded amount of work and returns.
    /// </summary>
    public async Task<GmailArchiveResult> ArchiveResumableAsync(OrganizationProfile o, string source, string target, string root, GmailArchiveResumeState resume, Func<GmailArchiveCheckpoint, Task> checkpoint, IProgress<GmailArchiveProgress>? progress = null, int parallelism = 6, CancellationToken ct = default, Func<bool>? shouldPause = null)
    {
        // Specific Gmail Label IDs are API-only. Never expand them to a full mailbox copy.
        if (resume.SelectedLabels?.Count > 0 && o.ConnectorType == ConnectorType.Gam) throw new InvalidOperationException("Selected-label archives require Google API.");
        // Group history is read from resume.Group only by the REST run, so GAM organizations are
        // refused here.
        if (resume.GroupTarget.Length > 0 && o.ConnectorType == ConnectorType.Gam) throw new InvalidOperationException("Google Group history requires the Google API connector.");
        return o.ConnectorType == ConnectorType.Gam ? await ArchiveGamAsync(o, source, target, root, progress, ct, resume, checkpoint, shouldPause) : await ArchiveApiAsync(o, source, target, root, progress, ct, resume, checkpoint, parallelism, shouldPause);
    }
    /// <summary>
    /// Looks up the given pending IDs in the target through GmailArchiveRecoveryService using the
    /// same sender. Callers can then reconcile uncertain copies outside an archive run.
    /// </summary>
    public Task<IReadOnlyList<GmailArchiveRecoveryItem>> CheckPendingAsync(OrganizationProfile org, string source, string target, string root, IReadOnlyCollection<string> pending, CancellationToken ct = default) => new GmailArchiveRecoveryService(_send).CheckAsync(org, source, target, root, pending, ct);
    /// <summary>
    /// A fresh ApiArchiveRun per call keeps all discovery, copy and failure state local to that
    /// call; no run state lives on the service.
    /// </summary>
    private async Task<GmailArchiveResult> ArchiveApiAsync(OrganizationProfile o, string source, string target, string root, IProgress<GmailArchiveProgress>? progress, CancellationToken ct, GmailArchiveResumeState? resume = null, Func<GmailArchiveCheckpoint, Task>? checkpoint = null, int parallelism = 4, Func<bool>? shouldPause = null)
    {
        var run = new ApiArchiveRun(this, o, source, target, root, progress, ct, resume, checkpoint, shouldPause);
        return await run.RunAsync(parallelism);
    }

    private sealed partial class ApiArchiveRun
    {
        /// <summary>
        /// List visibility given to every label this run creates in the target.
        /// </summary>
        private const string labelV = "labelShow";
        private readonly GmailArchiveService service;
        private readonly OrganizationProfile o;
        private readonly string source;
        private readonly string target;
        private readonly string root;
        private readonly IProgress<GmailArchiveProgress>? progress;
        private readonly CancellationToken ct;
        private readonly GmailArchiveResumeState? resume;
        private readonly Func<GmailArchiveCheckpoint, Task>? checkpoint;
        private readonly Func<bool>? shouldPause;
        /// <summary>
        /// Serializes progress reports that come from the parallel copy workers.
        /// </summary>
        private readonly object progressLock = new();
        /// <summary>
        /// Labels the saved job is limited to; empty means the whole mailbox.
        /// </summary>
        private IReadOnlyList<GmailArchiveSourceLabel> selected = [];
        private HashSet<string> selectedIds = new(StringComparer.Ordinal);
        /// <summary>
        /// True when the resume state turns the mailbox copy off but names a Google Group target.
        /// In that case no mailbox labels are read or created.
        /// </summary>
        private bool groupOnly;
        /// <summary>
        /// Source labels keyed by ID, case-insensitively.
        /// </summary>
        private Dictionary<string, (string Id, string Name, string Type)> sourceLabels = new();
        /// <summary>
        /// Target label IDs by name, case-insensitive. LabelId adds each label it creates, so a
        /// name already seen is not created again.
        /// </summary>
        private Dictionary<string, string> targetByName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds every discovered message ID. An ID from it is still to copy only while it is
        /// absent from done, pending and terminalFailures.
        /// </summary>
        private HashSet<string> ids = new(StringComparer.Ordinal);
        private HashSet<string> done = new(StringComparer.Ordinal);
        private HashSet<string> pending = new(StringComparer.Ordinal);
        private HashSet<string> terminalFailures = new(StringComparer.Ordinal);
        /// <summary>
        /// Last pending ID whose confirmation result was saved, so the next round starts after it.
        /// </summary>
        private string lastChecked = "";
        private string rootId = "";
        private int copied;
        private int failed;
        private GmailArchivePausedException? authorizationFailure;
        private bool retryRequired;

        public ApiArchiveRun(GmailArchiveService service, OrganizationProfile o, string source, string target, string root, IProgress<GmailArchiveProgress>? progress, CancellationToken ct, GmailArchiveResumeState? resume, Func<GmailArchiveCheckpoint, Task>? checkpoint, Func<bool>? shouldPause)
        {
            this.service = service;
            this.o = o;
            this.source = source;
            this.target = target;
            this.root = root;
            this.progress = progress;
            this.ct = ct;
            this.resume = resume;
            this.checkpoint = checkpoint;
            this.shouldPause = shouldPause;
        }

        public async Task<GmailArchiveResult> RunAsync(int parallelism)
        {
            // With a null resume, discovery starts at the first page of the whole mailbox.
            selected = resume?.SelectedLabels ?? Array.Empty<GmailArchiveSourceLabel>();
            selectedIds = selected.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
            groupOnly = resume is { MailboxEnabled: false, GroupTarget.Length: > 0 };
            // Completed IDs come from the group's own progress when only group history is copied,
            // otherwise from the mailbox progress.
            IReadOnlyCollection<string>? donePreviously = groupOnly ? resume!.Group?.CompletedMessageIds : resume?.CompletedMessageIds;
            // Provisional count for the discovery phase. It is recomputed against the discovered
            // set once discovery ends.
            copied = donePreviously?.Count ?? 0;
            failed = 0;
            ids = new HashSet<string>(resume?.DiscoveredMessageIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            // A group-only job without a label selection needs no source labels, so the request is
            // skipped.
            sourceLabels = groupOnly && selected.Count == 0 ? new Dictionary<string, (string Id, string Name, string Type)>() : await ApiLabelsAsync(source);
            // A selected label that has vanished stops the job, instead of widening it to the
            // whole mailbox.
            if (selected.Any(x => !sourceLabels.ContainsKey(x.Id))) throw new GmailArchivePausedException("A selected source label no longer exists. The saved job was paused without broadening it to all mail.", false);
            var targetLabels = groupOnly ? new Dictionary<string, (string Id, string Name, string Type)>() : await ApiLabelsAsync(target);
            targetByName = targetLabels.Values.ToDictionary(x => x.Name, x => x.Id, StringComparer.OrdinalIgnoreCase);
            // Creates the root label in the target when it is absent and caches its ID.
            rootId = groupOnly ? "" : await ApiLabelId(root);
            // Pre-creates the mapped target label for every copied source label: user labels plus
            // INBOX and SENT, narrowed to the selection if there is one. With root "Archive",
            // source label "Clients/Acme" becomes "Archive/Clients/Acme".
            foreach (var label in sourceLabels.Values.Where(x => !groupOnly && (selected.Count == 0 || selectedIds.Contains(x.Id)) && (x.Type.Equals("user", StringComparison.OrdinalIgnoreCase) || x.Name is "INBOX" or "SENT")))
                _ = await ApiLabelId(MapLabel(root, label.Name));
            var pageToken = resume?.DiscoveryPageToken;
            var pagesSinceSave = 0;
            var labelIndex = resume?.DiscoveryLabelIndex ?? 0;
            // A labelIndex equal to selected.Count is allowed; it means every selected label has
            // already been paged.
            if (labelIndex < 0 || (selected.Count > 0 && labelIndex > selected.Count)) throw new InvalidOperationException("The selected-label discovery checkpoint is invalid.");
            // DiscoveryComplete is not updated inside the loop. The loop ends only through the
            // break, a pause or the ten-page batch return.
            while (resume?.DiscoveryComplete != true)
            {
                if (shouldPause?.Invoke() == true) return new(ids.Count, resume?.CompletedMessageIds.Count ?? 0, 0, "Paused before copying.", true, false);
                // Lists up to 500 message IDs per page, spam and trash included. With a selection,
                // only the current label's messages are listed.
                var response = await Api(HttpMethod.Get, source, $"users/{E(source)}/messages?includeSpamTrash=true&maxResults=500{(selected.Count == 0 ? "" : $"&labelIds={E(selected[labelIndex].Id)}")}{(pageToken is null ? "" : $"&pageToken={E(pageToken)}")}", "https://www.googleapis.com/auth/gmail.readonly", null, true);
                using (response.Item1)
                {
                    var data = response.Item1!.RootElement;
                    var batch = new List<string>();
                    // The set keeps one copy of an ID that appears under two labels. batch feeds
                    // only the checkpoint and holds what this page returned.
                    if (data.TryGetProperty("messages", out var messages)) foreach (var m in messages.EnumerateArray()) { var id = V(m, "id"); if (id.Length > 0) { ids.Add(id); batch.Add(id); } }
                    pageToken = data.TryGetProperty("nextPageToken", out var n) ? n.GetString() : null;
                    // Example with two selected labels where the first has three pages: labelIndex
                    // stays 0 through pages one and two and becomes 1 after page three. The null
                    // page token then starts the second label at its first page.
                    if (selected.Count > 0 && string.IsNullOrEmpty(pageToken)) labelIndex++;
                    // Every page is checkpointed with its new IDs, next page token and label
                    // index, so a later call resumes at the following page.
                    if (checkpoint is not null) await checkpoint(new("", false, null, false, batch, pageToken, true, false, "Mailbox", null, null, labelIndex));
                }
                // pagesSinceSave starts at 0 on each call, so one call discovers at most ten pages
                // before returning with the more-work flag set while pages or labels remain.
                if (++pagesSinceSave >= 10 && (!string.IsNullOrEmpty(pageToken) || selected.Count > 0 && labelIndex < selected.Count)) return new(ids.Count, copied, failed, "Discovery checkpoint saved; continuing in the next batch.", false, false, true);
                // Discovery ends once the current label has no next page and no selected label is
                // left.
                if (string.IsNullOrEmpty(pageToken) && !(selected.Count > 0 && labelIndex < selected.Count)) break;
            }
            // Drops an empty ID that could have come in through saved discovery state.
            ids.Remove("");
            done = new HashSet<string>(donePreviously ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Only completed IDs that belong to the current discovery count as copied.
            copied = ids.Count(done.Contains);
            authorizationFailure = null;
            retryRequired = false;
            terminalFailures = new HashSet<string>(groupOnly ? (IEnumerable<string>?)resume!.Group?.Failures.Keys ?? Array.Empty<string>() : resume?.FailedMessageIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            failed = terminalFailures.Count;
            pending = new HashSet<string>(groupOnly ? Array.Empty<string>() : resume?.PendingMessageIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            // An ID saved as both failed and pending is treated as pending, so it is confirmed
            // rather than reported as a failure.
            terminalFailures.ExceptWith(pending);
            failed = terminalFailures.Count;
            var hasUncopied = ids.Any(Uncopied);
            if (pending.Count > 0) retryRequired = true;
            var orderedPending = pending.OrderBy(id => id, StringComparer.Ordinal).ToArray();
            lastChecked = resume?.LastRecoveryMessageId ?? "";
            // Rotating window of at most three pending IDs. It starts after the last checked ID
            // and wraps to the start. With pending a, b, c, d, e and lastChecked "d" it gives e,
            // a, b; with lastChecked "" it gives a, b, c.
            var verificationBatch = orderedPending.Where(id => StringComparer.Ordinal.Compare(id, lastChecked) > 0).Concat(orderedPending.Where(id => StringComparer.Ordinal.Compare(id, lastChecked) <= 0)).Take(3).ToArray();
            // Confirmation runs only when no fresh message is left to copy. It runs under a linked
            // token that also cancels once the verification budget expires.
            if (!hasUncopied && verificationBatch.Length > 0)
            {
                using var verificationScope = CancellationTokenSource.CreateLinkedTokenSource(ct);
                verificationScope.CancelAfter(service._verificationBudget);
                foreach (var pendingId in verificationBatch)
                {
                    ct.ThrowIfCancellationRequested();
                    if (shouldPause?.Invoke() == true) return new(ids.Count, copied, failed, "Paused at a saved checkpoint.", true, false);
                    var copiedOnRetry = false;
                    try
                    {
                        if (await ConfirmUncertainAsync(pendingId, verificationScope.Token))
                        {
                            // Counted only when newly confirmed and part of this discovery.
                            if (done.Add(pendingId) && ids.Contains(pendingId)) copied++;
                            pending.Remove(pendingId);
                        }
                    }
                    catch (OperationCanceledException) when (verificationScope.IsCancellationRequested && !ct.IsCancellationRequested)
                    { copiedOnRetry = true; }
                    // Saves pendingId as the last checked ID whether or not it was confirmed, so
                    // the next round moves on to the following IDs.
                    if (checkpoint is not null) await checkpoint(new("", false, null, false, null, null, false, false, "Mailbox", null, null, null, pendingId));
                    if (copiedOnRetry) break;
                }
                retryRequired = pending.Count > 0;
            }
            ReportProgress("");
            // An ID released by ConfirmUncertainAsync after two failed checks is no longer
            // pending. It is therefore included here and copied again in this call.
            var toCopy = ids.Where(Uncopied).ToArray();
            // Hands at most 100 IDs per call to CopyOneAsync, with 1 to 6 concurrent workers. For
            // example, 250 uncopied IDs copy 100 now, and the result sets its more-work flag.
            await Parallel.ForEachAsync(toCopy.Take(100), new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(parallelism, 1, 6), CancellationToken = ct }, CopyOneAsync);
            // Thrown only after every worker has stopped, so the authorization pause surfaces
            // once.
            if (authorizationFailure is not null) throw authorizationFailure;
            return new(ids.Count, copied, failed, $"Discovered {ids.Count:N0}; copied {copied:N0}; failed / needs review {failed:N0}.", shouldPause?.Invoke() == true, retryRequired, toCopy.Length > 100);
        }

        private bool Uncopied(string id) => !done.Contains(id) && !pending.Contains(id) && !terminalFailures.Contains(id);

        /// <summary>
        /// Returns the cached target label ID, or creates the label under its full name and caches
        /// the ID returned. The match is case-insensitive, so "Archive/inbox" reuses an existing
        /// "Archive/Inbox".
        /// </summary>
        private async Task<string> LabelId(string name)
        {
            if (targetByName.TryGetValue(name, out var found)) return found;
            var c = await Api(HttpMethod.Post, target, $"users/{E(target)}/labels", "https://www.googleapis.com/auth/gmail.labels", new { name, labelListVisibility = labelV, messageListVisibility = "show" }, false);
            using (c.Item1) { found = V(c.Item1!.RootElement, "id"); }
            targetByName[name] = found;
            return found;
        }

        /// <summary>
        /// In selected-label runs, every parent path is created first. "Archive/Work/2023" creates
        /// "Archive", then "Archive/Work", then the full name; a slash at index 0 is skipped. Other
        /// runs create only the full name.
        /// </summary>
        private async Task<string> ApiLabelId(string name)
        {
            if (selected.Count > 0)
                for (var slash = name.IndexOf('/'); slash > 0; slash = name.IndexOf('/', slash + 1)) await LabelId(name[..slash]);
            return await LabelId(name);
        }

        private void ReportProgress(string id)
        {
            lock (progressLock) progress?.Report(new GmailArchiveProgress(copied, ids.Count, id, failed, null, groupOnly ? "Group" : "Mailbox"));
        }

        /// <summary>
        /// At most two confirmation checks run per message across calls. Numbering continues from
        /// the saved ConfirmationChecks count, so a message already checked once gets only check 2,
        /// and one checked twice skips straight to release.
        /// </summary>
        private async Task<bool> ConfirmUncertainAsync(string id, CancellationToken token)
        {
            for (var recoveryCheck = (resume?.ConfirmationChecks?.GetValueOrDefault(id) ?? 0) + 1; recoveryCheck <= 2; recoveryCheck++)
            {
                progress?.Report(new(copied, ids.Count, id, failed, $"Confirming uncertain email ({recoveryCheck}/2); only this message may be recopied.", "Mailbox"));
                // Waits 2 seconds before check 1 and 4 seconds before check 2, on the budget
                // token. An expired budget cancels the wait and ends the round in RunAsync.
                await service._delay(TimeSpan.FromSeconds(2 * recoveryCheck), token);
                var exact = false;
                try
                {
                    // Routes the lookup through this run's Api and accepts only a single result
                    // that reports an exact copy.
                    var recovery = await new GmailArchiveRecoveryService(RecoverySendAsync).CheckAsync(o, source, target, root, [id], token);
                    exact = recovery.Count == 1 && recovery[0].ExactCopyFound;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested && !ct.IsCancellationRequested) { }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TimeoutException or GmailArchiveTransientException) { }
                if (exact)
                {
                    // Records the message as completed.
                    if (checkpoint is not null) await checkpoint(new(id, true, null));
                    return true;
                }
                // Saves the failed check number, so a resumed call continues with the next check.
                if (checkpoint is not null) await checkpoint(new(id, false, $"Confirmation check {recoveryCheck}/2 did not establish a saved copy.", true, null, null, false, false, "Mailbox", null, null, null, null, null, recoveryCheck));
            }
            // After two unconfirmed checks, the message is saved as released with a
            // possible-duplicate note and removed from pending. Returning false leaves it eligible
            // for copying again.
            if (checkpoint is not null) await checkpoint(new(id, false, null, false, null, null, false, false, "Mailbox", null, null, null, null, null, null, true, "No confirmed copy after two checks. Only this uncertain message was released for another copy attempt; a duplicate is possible."));
            pending.Remove(id);
            return false;
        }

        /// <summary>
        /// Adapts Api to the recovery service's send signature. The organization argument is not
        /// passed on, and the final flag is always true.
        /// </summary>
        private Task<(JsonDocument?, AdministrativeOperationResult)> RecoverySendAsync(OrganizationProfile org, string user, HttpMethod method, string url, string scope, object? body, CancellationToken cancel) => Api(method, user, url, scope, body, true, cancel);

        /// <summary>
        /// Maps a user's labels by ID, case-insensitively, and skips entries without an ID. A
        /// response with no document throws.
        /// </summary>
        private async Task<Dictionary<string, (string Id, string Name, string Type)>> ApiLabelsAsync(string user)
        {
            var r = await Api(HttpMethod.Get, user, $"users/{E(user)}/labels", "https://www.googleapis.com/auth/gmail.readonly", null, true);
            using var data = r.Item1 ?? throw new InvalidOperationException("Gmail returned no label data.");
            var map = new Dictionary<string, (string Id, string Name, string Type)>(StringComparer.OrdinalIgnoreCase);
            if (data.RootElement.TryGetProperty("labels", out var arr)) foreach (var l in arr.EnumerateArray()) { var id = V(l, "id"); if (id.Length > 0) map[id] = (id, V(l, "name"), V(l, "type")); }
            return map;
        }

        /// <summary>
        /// Exponential backoff before retry attempt + 1 of 3: waits of 1, 2 and 4 seconds for
        /// attempts 0, 1 and 2.
        /// </summary>
        private async Task RetryDelayAsync(int attempt, CancellationToken token)
        {
            progress?.Report(new(copied, ids.Count, "", failed, $"Retrying Gmail request automatically ({attempt + 1}/3).", "Mailbox"));
            await service._delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), token);
        }
    }

    /// <summary>
    /// The ALL row supplies the total, taking the largest value if it repeats. Every other label
    /// not in IgnoredSystem becomes a mapped label. Columns are matched under several spellings,
    /// and an unparsable count reads as 0. Sorted by count only.
    /// </summary>
    private async Task<GmailArchivePreview> PreviewGamAsync(OrganizationProfile o, string source, string root, CancellationToken ct)
    {
        var r = await _gam.RunAsync(o, new[] { "user", source, "print", "messages", "includespamtrash", "showlabels", "countsonly", "positivecountsonly" }, ct, timeout: LongRunningGamTimeout);
        if (!r.Success) throw new InvalidOperationException(r.StandardError);
        var rows = ParseCsv(r.StandardOutput); var labels = new List<GmailArchiveLabel>(); long total = 0;
        foreach (var row in rows) { var name=Get(row,"label","Label","labels","Labels"); var c=Long(Get(row,"messages","Messages","count","Count")); if (name.Length==0) continue; if (name.Equals("ALL",StringComparison.OrdinalIgnoreCase)) total=Math.Max(total,c); if (!IgnoredSystem.Contains(name)&&!name.Equals("ALL",StringComparison.OrdinalIgnoreCase)) labels.Add(new(MapLabel(root,name),c)); }
        return new(total, labels.OrderByDescending(x=>x.MessagesTotal).ToArray(), root);
    }
    /// <summary>
    /// Works inside a unique temp directory, which is deleted in finally with any errors ignored.
    /// It lists every message with its pipe-delimited labels, exports all messages as
    /// Msg-&lt;id&gt;.eml files, then imports one file per message into the target.
    /// </summary>
    private async Task<GmailArchiveResult> ArchiveGamAsync(OrganizationProfile o, string source, string target, string root, IProgress<GmailArchiveProgress>? progress, CancellationToken ct, GmailArchiveResumeState? resume = null, Func<GmailArchiveCheckpoint, Task>? checkpoint = null, Func<bool>? shouldPause = null)
    {
        var temp=Path.Combine(Path.GetTempPath(),"wat-gmail-archive-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
        try
        {
            var discovery = await _gam.RunAsync(o, ["user", source, "print", "messages", "includespamtrash", "showlabels", "delimiter", "|"], ct, timeout: LongRunningGamTimeout);
            if (!discovery.Success) throw new InvalidOperationException(discovery.StandardError);
            var discoveryRows = ParseCsv(discovery.StandardOutput);
            var sourceMessages = discoveryRows.Select(row => (id: Get(row, "id", "ID"), labels: Get(row, "labels", "Labels"))).Where(x => x.id.Length > 0).ToArray();
            var exportSelection = await _gam.RunAsync(o, ["user", source, "export", "messages", "query", "in:anywhere", "includespamtrash", "targetfolder", temp, "targetname", "Msg-#id#.eml", "overwrite", "true"], ct, timeout: LongRunningGamTimeout);
            if (!exportSelection.Success) throw new InvalidOperationException(exportSelection.StandardError);
            // Only completed IDs are reused from resume. Saved failures, pending IDs and discovery
            // state are not read, so each call lists and exports the whole mailbox again.
            var done = new HashSet<string>(resume?.CompletedMessageIds ?? [], StringComparer.Ordinal);
            var copied = sourceMessages.Count(x => done.Contains(x.id));
            var failures = 0;
            foreach (var m in sourceMessages)
            {
                ct.ThrowIfCancellationRequested();
                if (shouldPause?.Invoke() == true) break;
                if (done.Contains(m.id)) continue;
                // Export names files by message ID, so the discovered ID locates its file. A
                // missing file is counted as a failure for that message alone.
                var eml = Path.Combine(temp, $"Msg-{m.id}.eml");
                try
                {
                    if (!File.Exists(eml)) throw new FileNotFoundException("Exported EML not found", eml);
                    var imported = new List<string> { "user", target, "import", "message", "emlfile", eml, "addlabel", root };
                    // Each message gets the root label plus one mapped label for each of its
                    // labels except ignored system labels and ALL. With root "Archive",
                    // "INBOX|Work" adds "Archive/Inbox" and "Archive/Work".
                    foreach (var label in m.labels.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) if (!IgnoredSystem.Contains(label) && !label.Equals("ALL", StringComparison.OrdinalIgnoreCase)) { imported.Add("addlabel"); imported.Add(MapLabel(root,label)); }
                    // Marked pending before the import, so an interrupted import leaves the
                    // message flagged as uncertain rather than uncopied.
                    if (checkpoint is not null) await checkpoint(new GmailArchiveCheckpoint(m.id, false, null, true));
                    var r = await _gam.RunAsync(o, imported, ct);
                    // A failed import stops the whole job rather than counting as a failure, since
                    // the target may already hold the message.
                    if (!r.Success) throw new GmailArchivePausedException("GAM copy stopped; reconcile the pending message before resuming. " + r.StandardError, true);
                    if (checkpoint is not null) await checkpoint(new GmailArchiveCheckpoint(m.id, true, null));
                    copied++;
                }
                catch (OperationCanceledException) { throw; }
                catch (GmailArchivePausedException) { throw; }
                catch (Exception ex) { if (checkpoint is not null) await checkpoint(new GmailArchiveCheckpoint(m.id, false, ex.Message)); failures++; }
                progress?.Report(new GmailArchiveProgress(copied, sourceMessages.Length, m.id, failures, null, "Mailbox"));
            }
            return new(sourceMessages.Length, copied, failures, $"Discovered {sourceMessages.Length:N0}; copied {copied:N0}; failed {failures:N0}.", shouldPause?.Invoke() == true);
        }
        finally { try { Directory.Delete(temp,true); }catch{} }
    }
    /// <summary>
    /// Places a source label under root. INBOX and SENT match case-insensitively, and other names
    /// lose outer slashes. With root "Archive", "inbox" maps to "Archive/Inbox" and "/Projects/A/"
    /// to "Archive/Projects/A".
    /// </summary>
    private static string MapLabel(string root,string name)=>root+"/"+(name.ToUpperInvariant() switch{ "INBOX"=>"Inbox","SENT"=>"Sent",_=>name.Trim('/')});
    /// <summary>
    /// Percent-encodes user IDs, label IDs and page tokens for use in paths and query strings.
    /// </summary>
    private static string E(string s)=>Uri.EscapeDataString(s);
    /// <summary>
    /// Returns "" when the property is absent; JSON values that are not strings come back as their
    /// raw text.
    /// </summary>
    private static string V(JsonElement x,string n)=>x.TryGetProperty(n,out var v)?v.ToString():"";
    private static long L(JsonElement x,string n)=>x.TryGetProperty(n,out var v)&&v.TryGetInt64(out var i)?i:0;
    private static long Long(string s)=>long.TryParse(s,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:0;
    /// <summary>
    /// Returns the value of the first column name present. Lookups ignore case because ParseCsv
    /// builds case-insensitive rows.
    /// </summary>
    private static string Get(Dictionary<string,string> r,params string[] names){foreach(var n in names) if(r.TryGetValue(n,out var v)) return v;return "";}
    /// <summary>
    /// The first non-empty line is the header, and fewer than two non-empty lines yield no rows.
    /// Cells beyond the header, or header names beyond the cells, are dropped. Lines are split
    /// before quotes are examined, so each physical line is one record.
    /// </summary>
    private static List<Dictionary<string,string>> ParseCsv(string text){var lines=text.Replace("\r\n","\n").Split('\n',StringSplitOptions.RemoveEmptyEntries);var rows=new List<Dictionary<string,string>>();if(lines.Length<2)return rows;var h=CsvLine(lines[0]);for(int i=1;i<lines.Length;i++){var c=CsvLine(lines[i]);var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);for(int j=0;j<h.Count&&j<c.Count;j++)d[h[j]]=c[j];rows.Add(d);}return rows;}
    /// <summary>
    /// Commas inside quotes stay in the field, and a doubled quote inside quotes becomes one quote.
    /// For example, a,"b,""c""" gives two fields: a, and b,"c".
    /// </summary>
    private static List<string> CsvLine(string line){var list=new List<string>();var sb=new StringBuilder();bool q=false;for(int i=0;i<line.Length;i++){char ch=line[i];if(ch=='"'){if(q&&i+1<line.Length&&line[i+1]=='"'){sb.Append('"');i++;}else q=!q;}else if(ch==','&&!q){list.Add(sb.ToString());sb.Clear();}else sb.Append(ch);}list.Add(sb.ToString());return list;}
    /// <summary>
    /// Returns user labels plus INBOX and SENT, matched by ID here, sorted by name
    /// case-insensitively. A response without a labels array gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<GmailArchiveSourceLabel>> ListSourceLabelsAsync(OrganizationProfile org, string source, CancellationToken ct = default)
    {
        if (org.ConnectorType != ConnectorType.GoogleApi) throw new InvalidOperationException("Detailed label selection requires Google API.");
        var response = await _send(org, source, HttpMethod.Get, $"users/{E(source)}/labels", "https://www.googleapis.com/auth/gmail.readonly", null, ct);
        using var data = response.Item1;
        if (!response.Item2.Success || data is null) throw new InvalidOperationException("Source labels could not be read. " + response.Item2.StandardError);
        if (!data.RootElement.TryGetProperty("labels", out var labels)) return [];
        return labels.EnumerateArray().Select(x => new { t = new GmailArchiveSourceLabel(V(x, "id"), V(x, "name")), type = V(x, "type") }).Where(x => x.type.Equals("user", StringComparison.OrdinalIgnoreCase) || x.t.Id is "INBOX" or "SENT").OrderBy(x => x.t.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.t).ToArray();
    }
    /// <summary>
    /// Pages each distinct selected label separately. The total counts each message once, while
    /// each label counts its own messages, so a message in two selected labels adds 1 to the total
    /// and 1 to each label. Names come from the current source labels, not from the selection.
    /// </summary>
    private async Task<GmailArchivePreview> PreviewSelectedAsync(OrganizationProfile org, string source, string root, IReadOnlyList<GmailArchiveSourceLabel> selected, CancellationToken ct)
    {
        var available = await ListSourceLabelsAsync(org, source, ct);
        if (selected.Any(label => !available.Any(x => x.Id == label.Id))) throw new InvalidOperationException("A selected source label no longer exists. Reload the labels and select again.");
        var ids = new HashSet<string>(StringComparer.Ordinal); var detected = new List<GmailArchiveLabel>();
        foreach (var label in selected.DistinctBy(x => x.Id))
        {
            string? page = null;
            var discovered = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                var response = await _send(org, source, HttpMethod.Get, $"users/{E(source)}/messages?includeSpamTrash=true&maxResults=500&labelIds={E(label.Id)}{(page is null ? "" : $"&pageToken={E(page)}")}", "https://www.googleapis.com/auth/gmail.readonly", null, ct);
                using (var data = response.Item1)
                {
                    if (!response.Item2.Success || data is null) throw new InvalidOperationException("Selected-label preview could not be completed. " + response.Item2.StandardError);
                    if (data.RootElement.TryGetProperty("messages", out var messages)) foreach (var m in messages.EnumerateArray()) { var id = V(m, "id"); if (id.Length > 0) { ids.Add(id); discovered.Add(id); } }
                    page = data.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
                }
            } while (!string.IsNullOrEmpty(page));
            detected.Add(new(MapLabel(root, available.First(x => x.Id == label.Id).Name), discovered.Count));
        }
        return new(ids.Count, detected, root);
    }
}

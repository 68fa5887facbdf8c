using System.Security.Cryptography;
using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Migrations;

namespace WorkspaceAdminTools.Services.Admin;

public sealed partial class GmailArchiveService
{
    private sealed partial class ApiArchiveRun
    {
        /// <summary>
        /// One Gmail request of this run. It returns only a successful reply with a body; 401 and 403
        /// pause the run, throttling, server errors and lost connections are retried up to three
        /// times when retry is allowed (reads) and then scheduled for a later attempt, and any other
        /// failure throws InvalidOperationException, which a copy records against its message.
        /// </summary>
        private async Task<(JsonDocument?, AdministrativeOperationResult)> Api(HttpMethod method, string user, string url, string scope, object? body, bool retry, CancellationToken token = default)
        {
            if (!token.CanBeCanceled) token = ct;
            for (var attempt = 0; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                var response = await service._send(o, user, method, url, scope, body, token);
                if (response.Item2.Success && response.Item1 is not null) return response;
                response.Item1?.Dispose();
                if (retry && attempt < 3 && IsTransient(response.Item2))
                {
                    await RetryDelayAsync(attempt, token);
                    continue;
                }
                Fail(response.Item2, "Gmail request");
            }
        }

        /// <summary>
        /// Copies one discovered message: into the destination mailbox under the archive label and
        /// its mapped labels, or, in a group pass, into the destination group's history. The
        /// message is saved as pending before the copy request, so a copy whose outcome is unknown
        /// is confirmed before it is ever sent again.
        /// </summary>
        private async ValueTask CopyOneAsync(string id, CancellationToken token)
        {
            if (authorizationFailure is not null || shouldPause?.Invoke() == true) return;
            try
            {
                var message = await Api(HttpMethod.Get, source, $"users/{E(source)}/messages/{E(id)}?format=raw", "https://www.googleapis.com/auth/gmail.readonly", null, true, token);
                string raw;
                string[] sourceLabelIds;
                long? internalDate;
                using (message.Item1)
                {
                    var data = message.Item1!.RootElement;
                    raw = V(data, "raw");
                    internalDate = long.TryParse(V(data, "internalDate"), out var date) ? date : null;
                    sourceLabelIds = data.TryGetProperty("labelIds", out var labels) ? labels.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
                }
                if (raw.Length == 0) throw new GmailArchiveMessageException("Gmail returned an empty message.");
                if (groupOnly) await CopyToGroupAsync(id, raw, internalDate, token);
                else
                {
                    var labelIds = new List<string> { rootId };
                    foreach (var labelId in sourceLabelIds)
                        if (sourceLabels.TryGetValue(labelId, out var label) && (selected.Count == 0 || selectedIds.Contains(label.Id)) && (label.Type.Equals("user", StringComparison.OrdinalIgnoreCase) || label.Name is "INBOX" or "SENT"))
                            labelIds.Add(await ApiLabelId(MapLabel(root, label.Name)));
                    if (checkpoint is not null) await checkpoint(new(id, false, null, true));
                    var imported = await Api(HttpMethod.Post, target, $"users/{E(target)}/messages/import?internalDateSource=dateHeader&neverMarkSpam=true", "https://www.googleapis.com/auth/gmail.insert", new { raw, labelIds = labelIds.Distinct(StringComparer.Ordinal).ToArray() }, false, token);
                    imported.Item1?.Dispose();
                    if (checkpoint is not null) await checkpoint(new(id, true, null));
                }
                lock (progressLock) { if (done.Add(id)) copied++; }
            }
            catch (GmailArchivePausedException error)
            {
                lock (progressLock) authorizationFailure ??= error;
            }
            catch (Exception error) when (error is GmailArchiveMessageException or InvalidOperationException)
            {
                lock (progressLock) { if (terminalFailures.Add(id)) failed++; }
                if (checkpoint is not null) await checkpoint(new(id, false, error.Message, false, null, null, false, false, groupOnly ? "Group" : "Mailbox"));
            }
            ReportProgress(id);
        }

        /// <summary>
        /// Imports the message into the destination group through a resumable upload. A message
        /// whose headers Groups would refuse is imported as a recovered item with the original
        /// attached unchanged. The session is saved before any bytes are sent; a saved session is
        /// reused only for the same bytes (length and SHA-256), so an interrupted import finishes
        /// instead of duplicating.
        /// </summary>
        private async Task CopyToGroupAsync(string id, string raw, long? internalDate, CancellationToken token)
        {
            var groupTarget = resume!.GroupTarget;
            var bytes = RecoveredArchiveMime.Prepare(Decode(raw), source, groupTarget, id, internalDate, out var recovery);
            var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
            GmailArchiveUpload upload;
            if (resume.Group?.Uploads.TryGetValue(id, out var saved) == true)
            {
                if (saved.Length != bytes.Length || !saved.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new GmailArchiveMessageException("The source message changed after its group import began. Review it before importing it again.");
                upload = saved;
            }
            else
            {
                var started = await service._groupMigration.StartUploadAsync(o, groupTarget, bytes, token);
                if (!started.Result.Success || started.Upload is null) Fail(started.Result, "Google Groups import");
                upload = started.Upload!;
                if (checkpoint is not null) await checkpoint(new(id, false, null, false, null, null, false, false, "Group", upload));
            }
            var result = await service._groupMigration.UploadAsync(o, groupTarget, upload, bytes, token);
            if (!result.Success) Fail(result, "Google Groups import");
            if (checkpoint is not null) await checkpoint(new(id, true, null, Destination: "Group", RecoveryDetails: recovery));
        }

        private static bool IsTransient(AdministrativeOperationResult result) => result.ExitCode < 0 || result.ExitCode == 429 || result.ExitCode >= 500;

        /// <summary>
        /// Turns a failed reply into the exception the job manager acts on: a pause for refused
        /// access, a scheduled retry for transient failures, and InvalidOperationException otherwise.
        /// </summary>
        private static void Fail(AdministrativeOperationResult result, string request)
        {
            if (result.ExitCode is 401 or 403) throw new GmailArchivePausedException($"Google refused archive access ({result.ExitCode}). {result.StandardError}");
            if (IsTransient(result)) throw new GmailArchiveTransientException($"{request} could not be completed. {result.StandardError}", result.RetryAfter);
            if (result.Success) throw new InvalidOperationException($"{request} returned no data.");
            throw new InvalidOperationException($"{request} failed (HTTP {result.ExitCode}). {result.StandardError}");
        }

        /// <summary>
        /// Gmail returns the message as base64url without padding.
        /// </summary>
        private static byte[] Decode(string raw)
        {
            var text = raw.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
        }
    }
}

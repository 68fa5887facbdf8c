/*
 * Builds a one-row-per-group inventory of a tenant's Google Groups, with their settings, direct
 * membership and a permission summary, and turns the rows into CSV text. RunAsync picks a source
 * from the organization's connector type. For the Google API it pages through the group list, then
 * reads each group's settings and members. Otherwise it runs GAM commands and parses their CSV
 * output. Both paths pass member records to the same AddMembers and AddPermissionSummary helpers,
 * so their rows share field names. ToCsv and ToDetailedCsv then render finished rows, with Escape
 * quoting every cell.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Creates a tenant-wide Google Groups settings/membership inventory for administrator export.
/// </summary>
public sealed class GroupReportService
{
    /// <summary>
    /// At most this many groups are processed at once. In the Google API path each group runs its
    /// settings read and its members read side by side, so up to eight requests can be outstanding.
    /// </summary>
    internal const int ConcurrentGroups = 4;
    /// <summary>
    /// Directory read delegate taking organization, relative path, OAuth scope and token;
    /// injectable so the paging and retry logic can run without the real client.
    /// </summary>
    private readonly Func<OrganizationProfile, string, string, CancellationToken, Task<(JsonDocument? Document, AdministrativeOperationResult Result)>> _directoryRead;
    /// <summary>
    /// Groups Settings read delegate taking organization, relative path and token.
    /// </summary>
    private readonly Func<OrganizationProfile, string, CancellationToken, Task<(JsonDocument? Document, AdministrativeOperationResult Result)>> _settingsRead;
    /// <summary>
    /// Built in the field initializer, so both constructors get a GAM runner even when test
    /// delegates are injected.
    /// </summary>
    private readonly GamCommandRunner _gam = new();
    /// <summary>
    /// Per-attempt limit used by ReadRequest. The internal constructor can override it; otherwise
    /// it is 30 seconds.
    /// </summary>
    private readonly TimeSpan _requestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Initializes the service with the application's read-only Google connectors.
    /// </summary>
    public GroupReportService()
    {
        // Each delegate captures its client, so one client instance serves every read for the life
        // of this service.
        var directory = new GoogleDirectoryApiClient();
        var settings = new GoogleGroupsSettingsApiClient();
        _directoryRead = (org, path, scope, token) => directory.SendAsync(
            org,
            HttpMethod.Get,
            path,
            scope,
            requiredPermission: OrganizationPermission.ViewReports,
            cancellationToken: token);
        // Unlike the directory delegate, this one names no required permission.
        _settingsRead = (org, path, token) => settings.SendAsync(org, HttpMethod.Get, path);
    }

    /// <summary>
    /// Lets callers supply both read delegates and a custom timeout. A null timeout falls back to
    /// 30 seconds.
    /// </summary>
    internal GroupReportService(
        Func<OrganizationProfile, string, string, CancellationToken, Task<(JsonDocument? Document, AdministrativeOperationResult Result)>> directory,
        Func<OrganizationProfile, string, CancellationToken, Task<(JsonDocument? Document, AdministrativeOperationResult Result)>> settings,
        TimeSpan? requestTimeout = null)
    {
        _directoryRead = directory;
        _settingsRead = settings;
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Enumerates every Google Group and each group's membership and returns one row per group, the
    /// way Google's own bulk Groups export does.
    /// </summary>
    public async Task<IReadOnlyList<GroupReportRow>> RunAsync(OrganizationProfile organization, CancellationToken cancellationToken = default, IProgress<GroupReportProgress>? progress = null)
    {
        // The guard is disposed when the method exits, so it spans the whole run, including the
        // cancellation path.
        using var authorization = OrganizationExecutionAuthorizationGuard.BeginReportRead();

        // Worker tasks add rows concurrently, so a thread-safe bag is used. Its order is
        // arbitrary, which is why results are sorted before returning.
        var rows = new ConcurrentBag<GroupReportRow>();
        // Declared outside the try so the cancellation handler can report how many groups were
        // expected.
        var total = 0;
        try
        {
            // The total is still unknown at this point, so both counts are zero.
            progress?.Report(new GroupReportProgress(0, 0, "Loading group directory…"));
            if (organization.ConnectorType == ConnectorType.GoogleApi)
            {
                // The path already carries a query string, which ReadPages relies on when it
                // appends "&pageToken=".
                var groups = await ReadPages(
                    organization,
                    "groups?customer=my_customer&maxResults=200",
                    "groups",
                    "https://www.googleapis.com/auth/admin.directory.group",
                    cancellationToken);
                total = groups.Count;
                var completed = 0;
                // The N0 format groups digits, so 1234 groups shows as "1,234" in cultures that
                // use comma separators.
                progress?.Report(new GroupReportProgress(0, groups.Count, $"Reading {groups.Count:N0} groups, up to {ConcurrentGroups} at a time…"));
                // Caller cancellation stops new groups from starting and reaches each worker
                // through the token.
                await Parallel.ForEachAsync(
                    groups,
                    new ParallelOptions { MaxDegreeOfParallelism = ConcurrentGroups, CancellationToken = cancellationToken },
                    async (group, token) =>
                {
                        var row = new GroupReportRow();
                        // Copies every top-level property of the group resource unprefixed, so the
                        // group's own fields such as email and name land in the row.
                        AddProperties(row.Fields, group, "");
                        var key = Uri.EscapeDataString(row.Email);

                        // A settings failure other than cancellation becomes a settingsStatus text
                        // instead of failing the whole report. Timeouts arrive here as
                        // TimeoutException.
                        async Task<Dictionary<string, string>> ReadSettingsAsync()
                        {
                            var fields = new Dictionary<string, string>();
                            try
                            {
                                // The document is disposed once its values have been copied as
                                // strings into the dictionary.
                                using var document = await ReadRequest(ct => _settingsRead(organization, $"groups/{key}", ct), token);
                                AddProperties(fields, document.RootElement, "settings.");
                                fields["settingsStatus"] = "Complete";
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                fields["settingsStatus"] = "Unavailable: " + ex.Message;
                            }
                            return fields;
                        }

                        // Members are read into a separate row, and any failure is recorded as
                        // membersStatus. An empty group is still reported as complete with zero
                        // members.
                        async Task<GroupReportRow> ReadMembersAsync()
                        {
                            var result = new GroupReportRow();
                            try
                            {
                                // Request direct members only; derived membership is not expanded.
                                var members = await ReadPages(organization, $"groups/{key}/members?maxResults=200&includeDerivedMembership=false", "members", "https://www.googleapis.com/auth/admin.directory.group.member", token);
                                // Direct members only are recorded; derived membership is not
                                // expanded.
                                AddMembers(result, members);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                result.Fields["membersStatus"] = "Unavailable: " + ex.Message;
                            }
                            return result;
                        }

                        // Both reads start before either is awaited, so they overlap for each
                        // group.
                        var settingsTask = ReadSettingsAsync();
                        var membersTask = ReadMembersAsync();
                        // Waiting on both first ensures neither task is left running if the other
                        // throws cancellation.
                        await Task.WhenAll(settingsTask, membersTask);
                        // Settings keys carry a "settings." prefix and do not clash with group
                        // fields. Member fields are merged after them and overwrite any same-named
                        // key.
                        foreach (var field in await settingsTask) row.Fields[field.Key] = field.Value;
                        var memberRow = await membersTask;
                        foreach (var field in memberRow.Fields) row.Fields[field.Key] = field.Value;
                        // Runs only after the settings have been merged, because it reads the
                        // "settings." keys.
                        AddPermissionSummary(row);
                        rows.Add(row);
                        // Interlocked gives each finished group a distinct count. Reports may
                        // still arrive out of order across threads.
                        progress?.Report(new GroupReportProgress(Interlocked.Increment(ref completed), groups.Count, row.Email, row));
                    });
            }
            else
            {
                // The first attempt asks GAM for every group field plus settings in one CSV.
                var exportResult = await _gam.RunAsync(organization, ["print", "groups", "allfields", "settings"], cancellationToken);
                var settingsStatus = "Returned by GAM (see exported fields)";
                if (!exportResult.Success)
                {
                    // If the full export fails, its error is kept as the settings status for every
                    // row, and a narrower field list is tried.
                    settingsStatus = "Unavailable: " + exportResult.StandardError;
                    exportResult = await _gam.RunAsync(organization, ["print", "groups", "fields", "email,name,id,description,aliases,directmemberscount,admincreated"], cancellationToken);
                }
                // Only a failure of both GAM exports aborts the report.
                if (!exportResult.Success) throw new InvalidOperationException(exportResult.StandardError);
                // ToArray forces the lazy parser inside this try, so malformed CSV raises
                // FormatException here. Rows without an email column are dropped.
                var groups = ParseCsv(exportResult.StandardOutput).Where(fields => fields.ContainsKey("email")).ToArray();
                total = groups.Length;
                var completed = 0;
                progress?.Report(new GroupReportProgress(0, groups.Length, "Reading group memberships…"));
                await Parallel.ForEachAsync(groups, new ParallelOptions { MaxDegreeOfParallelism = ConcurrentGroups, CancellationToken = cancellationToken }, async (fields, token) =>
                {
                    var row = new GroupReportRow();
                    foreach (var field in fields) row.Fields[field.Key] = field.Value;
                    // All GAM rows share one settings status, because settings came from the
                    // single bulk export.
                    row.Fields["settingsStatus"] = settingsStatus;
                    try
                    {
                        // Each group's members come from a separate GAM call. A failed call
                        // becomes membersStatus through the catch below.
                        var membersResult = await _gam.RunAsync(organization, ["print", "group-members", "group", row.Email], token);
                        if (!membersResult.Success) throw new InvalidOperationException(membersResult.StandardError);
                        // Each parsed CSV row is serialized to a JsonElement so AddMembers can
                        // treat GAM and API members alike. ToList also runs the parser inside this
                        // try.
                        AddMembers(row, ParseCsv(membersResult.StandardOutput)
                            .Select(member => JsonSerializer.SerializeToElement(member))
                            .ToList());
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        row.Fields["membersStatus"] = "Unavailable: " + ex.Message;
                    }
                    AddPermissionSummary(row);
                    rows.Add(row);
                    progress?.Report(new GroupReportProgress(Interlocked.Increment(ref completed), groups.Length, row.Email, row));
                });
            }
            // Sorting ignores case, so "alpha@x" and "Alpha@x" sort together regardless of
            // completion order.
            return rows.OrderBy(row => row.Email, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only caller cancellation lands here. Rows already finished are returned sorted
            // inside the exception, along with the expected total.
            throw new GroupReportCanceledException(rows.OrderBy(row => row.Email, StringComparer.OrdinalIgnoreCase).ToArray(), total, cancellationToken);
        }
    }

    /// <summary>
    /// Runs one read with a per-attempt timeout and retries throttling and server errors. It
    /// returns an owned document that the caller must dispose.
    /// </summary>
    private async Task<JsonDocument> ReadRequest(Func<CancellationToken, Task<(JsonDocument? Document, AdministrativeOperationResult Result)>> read, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            // A fresh linked source per attempt means the timeout restarts for each retry, while
            // caller cancellation still flows through.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(_requestTimeout);
            (JsonDocument? Document, AdministrativeOperationResult Result) response;
            // A cancellation that did not come from the caller can only be the timeout, so it is
            // rethrown as TimeoutException and not treated as cancellation.
            try { response = await read(timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException($"Request timed out after {_requestTimeout.TotalSeconds:0.#} seconds."); }
            // A read can finish just as the caller cancels, so its document is disposed before
            // cancellation is thrown.
            if (token.IsCancellationRequested) { response.Document?.Dispose(); token.ThrowIfCancellationRequested(); }
            // Success requires both a success result and a document. A success with no document
            // falls through to the error below.
            if (response.Result.Success && response.Document is not null) return response.Document;
            response.Document?.Dispose();
            // Codes 429 and 500 or above get two retries, delayed 2 << 0 = 2 and then 2 << 1 = 4
            // seconds. A third failure (attempt 2) throws.
            if (attempt < 2 && (response.Result.ExitCode == 429 || response.Result.ExitCode >= 500)) { await Task.Delay(TimeSpan.FromSeconds(2 << attempt), token); continue; }
            // A blank error text is replaced with a fixed message so the status cell is never
            // empty.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Result.StandardError) ? "Google returned no report data." : response.Result.StandardError);
        }
    }

    /// <summary>
    /// Follows nextPageToken until none is returned, collecting the named array from each page.
    /// </summary>
    private async Task<List<JsonElement>> ReadPages(OrganizationProfile org, string path, string collection, string scope, CancellationToken token)
    {
        var items = new List<JsonElement>();
        // Tracks tokens already used, so a server that repeats a token cannot loop this method
        // forever.
        var seen = new HashSet<string>();
        string? nextPage = null;
        do
        {
            // Assumes path already contains "?". The token is URL-escaped before being appended.
            var requestPath = path + (nextPage is null ? "" : "&pageToken=" + Uri.EscapeDataString(nextPage));
            using var doc = await ReadRequest(ct => _directoryRead(org, requestPath, scope, ct), token);
            var root = doc.RootElement;
            // Elements are cloned because each page's document is disposed when the loop iterates.
            // A page without the collection property adds nothing.
            if (root.TryGetProperty(collection, out var values)) items.AddRange(values.EnumerateArray().Select(value => value.Clone()));
            // A null, missing or empty token ends the loop.
            nextPage = root.TryGetProperty("nextPageToken", out var page) ? page.GetString() : null;
            if (!string.IsNullOrEmpty(nextPage) && !seen.Add(nextPage)) throw new InvalidOperationException("Google returned a repeated pagination token; report is incomplete.");
        } while (!string.IsNullOrEmpty(nextPage));
        return items;
    }

    /// <summary>
    /// Writes fixed display columns for a set of group policies, filled from the settings fields.
    /// </summary>
    internal static void AddPermissionSummary(GroupReportRow row)
    {
        var friendlyNames = new (string Display, string Api)[]
        {
            ("Who can post", "whoCanPostMessage"),
            ("Who can view conversations", "whoCanViewGroup"),
            ("Who can view members", "whoCanViewMembership"),
            ("Who can join", "whoCanJoin"),
            ("Who can moderate members", "whoCanModerateMembers"),
            ("Who can moderate content", "whoCanModerateContent"),
            ("External members allowed", "allowExternalMembers"),
            ("Message moderation", "messageModerationLevel")
        };
        foreach (var setting in friendlyNames)
        {
            // The "settings."-prefixed key, set in the API path, wins. Otherwise the unprefixed
            // key from GAM's CSV is used; blank or missing values become "Not available".
            var value = row.Fields.GetValueOrDefault("settings." + setting.Api, row.Fields.GetValueOrDefault(setting.Api, ""));
            row.Fields[setting.Display] = string.IsNullOrWhiteSpace(value) ? "Not available" : value;
        }
        // The same explanatory text is stored on every row.
        row.Fields["Permission details"] = "Group policies and direct member roles. Individual overrides and custom roles are included only if returned by the configured API; these are not effective permissions for every person.";
    }

    /// <summary>
    /// String values are stored without quotes. Other kinds keep their raw JSON text, so true stays
    /// "true" and an array stays as JSON. A later property with the same key overwrites an earlier
    /// one.
    /// </summary>
    private static void AddProperties(Dictionary<string, string> fields, JsonElement resource, string prefix)
    {
        foreach (var property in resource.EnumerateObject())
            fields[prefix + property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? "" : property.Value.GetRawText();
    }

    /// <summary>
    /// Records direct-member fields on the row and sets membersStatus to complete, overwriting any
    /// earlier status.
    /// </summary>
    private static void AddMembers(GroupReportRow row, List<JsonElement> members)
    {
        // Only direct members are recorded; derived membership is not summarized.
        row.Fields["membersStatus"] = "Complete (direct membership)";
        // Invariant culture keeps counts free of digit grouping, for example "1200".
        row.Fields["exportedMemberCount"] = members.Count.ToString(CultureInfo.InvariantCulture);
        row.Fields["membersJson"] = JsonSerializer.Serialize(members);
        // The first property named "email" in any case is used. Members without one are skipped,
        // and duplicates are removed ignoring case.
        row.Fields["directMemberEmails"] = string.Join("; ", members.Select(member => member.EnumerateObject()
            .Where(property => property.Name.Equals("email", StringComparison.OrdinalIgnoreCase))
            .Select(property => property.Value.ToString())
            .FirstOrDefault()).Where(email => !string.IsNullOrWhiteSpace(email)).Distinct(StringComparer.OrdinalIgnoreCase));
        // Counts only these three roles. A member with no role property, or another role, adds to
        // none of them.
        foreach (var role in new[] { "OWNER", "MANAGER", "MEMBER" })
        {
            // Role names match ignoring case, so "owner" and "OWNER" both count as OWNER.
            var matches = members.Where(member => member.EnumerateObject().Any(property => property.Name.Equals("role", StringComparison.OrdinalIgnoreCase)
                && property.Value.ToString().Equals(role, StringComparison.OrdinalIgnoreCase))).ToArray();
            // Keys become ownerCount, managerCount and memberCount, with matching ownerEmails,
            // managerEmails and memberEmails.
            row.Fields[role.ToLowerInvariant() + "Count"] = matches.Length.ToString(CultureInfo.InvariantCulture);
            row.Fields[role.ToLowerInvariant() + "Emails"] = string.Join("; ", matches.Select(member => member.EnumerateObject()
                .Where(property => property.Name.Equals("email", StringComparison.OrdinalIgnoreCase))
                .Select(property => property.Value.ToString()).FirstOrDefault() ?? ""));
        }
    }

    /// <summary>Converts report rows to CSV using the administrator's currently visible columns.</summary>
    public static string ToCsv(IEnumerable<GroupReportRow> source, IEnumerable<string>? visibleColumns = null)
    {
        // Materialized once, because the rows are scanned several times below.
        var rows = source.ToArray();
        visibleColumns ??= ReadableColumns.Select(column => column.Header);
        // Repeated headers collapse to one column, and the first occurrence keeps its place.
        var requested = visibleColumns.Distinct().ToArray();
        if (requested.Length == 0) throw new InvalidOperationException("Choose at least one visible column before copying or exporting the report.");
        // Headers must match a ReadableColumns entry exactly. A miss yields the default tuple,
        // whose null Value is checked next.
        var columns = requested
            .Select(header => ReadableColumns.FirstOrDefault(column => column.Header == header))
            .ToList();
        if (columns.Any(column => column.Value == null)) throw new ArgumentException("An unknown Groups report column was requested.", nameof(visibleColumns));

        // Split the membership column so no cell exceeds Excel's 32,767-character limit.
        var membershipIndex = columns.FindIndex(column => column.Header == "Direct members (email)");
        // Splitting happens only when the membership column is visible and some row's list exceeds
        // 30000 characters, leaving room under the spreadsheet cell limit.
        if (membershipIndex >= 0 && rows.Any(row => row.DirectMemberEmails.Length > 30000))
        {
            // The widest row sets the number of columns. For example, 65000 characters of emails
            // gives three parts, so two continuation columns are added.
            var membershipParts = rows.Max(row => SplitEmailList(row.DirectMemberEmails).Count);
            // SplitEmailList always returns at least one part, so index 0 is safe for rows with
            // short or empty lists.
            columns[membershipIndex] = ("Direct members (email)", row => SplitEmailList(row.DirectMemberEmails)[0]);
            for (var part = 1; part < membershipParts; part++)
            {
                var partIndex = part;
                // partIndex is copied so each lambda keeps its own index. Rows with fewer parts
                // get empty cells.
                columns.Insert(membershipIndex + part, ($"Direct members (email, continued {part + 1})", row => SplitEmailList(row.DirectMemberEmails).ElementAtOrDefault(partIndex) ?? ""));
            }
        }
        // Added only when some row has an unavailable status. It joins the settings and membership
        // messages, omitting whichever one is fine.
        if (rows.Any(row => row.SettingsStatus.StartsWith("Unavailable") || row.MembersStatus.StartsWith("Unavailable"))) columns.Add(("Unavailable details", row => string.Join("; ", new[] { row.SettingsStatus.StartsWith("Unavailable") ? "Group settings: " + row.SettingsStatus : "", row.MembersStatus.StartsWith("Unavailable") ? "Membership: " + row.MembersStatus : "" }.Where(value => value.Length > 0))));
        // Appears only when some row's "Report status" field mentions "partial", ignoring case.
        if (rows.Any(row => row.Fields.GetValueOrDefault("Report status", "").Contains("partial", StringComparison.OrdinalIgnoreCase))) columns.Add(("Report status", row => row.Fields.GetValueOrDefault("Report status", "")));
        var csv = new StringBuilder();
        // Rows end with CRLF, and every cell, headers included, goes through Escape.
        csv.Append(string.Join(',', columns.Select(column => Escape(column.Header)))).Append("\r\n");
        foreach (var row in rows)
            csv.Append(string.Join(',', columns.Select(column => Escape(column.Value(row))))).Append("\r\n");
        return csv.ToString();
    }

    /// <summary>
    /// Rebuilds the "; "-joined list into chunks of at most 30000 characters, breaking only between
    /// emails.
    /// </summary>
    private static IReadOnlyList<string> SplitEmailList(string emails)
    {
        const int maxCellLength = 30000;
        var parts = new List<string>();
        var current = new StringBuilder();
        foreach (var email in emails.Split("; "))
        {
            // For example, a chunk of 29990 characters plus the separator and a 9-character email
            // gives 30001, so a new chunk starts. A single email longer than the limit still forms
            // its own oversized chunk.
            if (current.Length > 0 && current.Length + 2 + email.Length > maxCellLength)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) current.Append("; ");
            current.Append(email);
        }
        // The last chunk is always added, so an empty input yields one empty part.
        parts.Add(current.ToString());
        return parts;
    }

    /// <summary>Converts report rows to CSV, including every exported setting and membership field.</summary>
    public static string ToDetailedCsv(IEnumerable<GroupReportRow> source)
    {
        // Every field of every row is exported, unlike ToCsv's fixed column set.
        var rows = source.ToArray();
        // Keep stable field names even if a different GAM version omits a column.
        var defaultHeaders = new[] { "email", "name", "id", "description", "aliases", "nonEditableAliases", "directMembersCount", "Who can post", "Who can view conversations", "Who can view members", "Who can join", "Who can moderate members", "Who can moderate content", "External members allowed", "Message moderation", "settingsStatus", "membersStatus", "exportedMemberCount", "ownerCount", "ownerEmails", "managerCount", "managerEmails", "memberCount", "memberEmails", "membersJson" };
        // Known headers come first in fixed order. Any other key found in any row follows,
        // deduplicated ignoring case and sorted ordinally. Missing values become empty cells.
        var headers = defaultHeaders.Concat(rows.SelectMany(row => row.Fields.Keys).Except(defaultHeaders, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(key => key, StringComparer.Ordinal)).ToArray();
        var csv = new StringBuilder();
        csv.Append(string.Join(',', headers.Select(Escape))).Append("\r\n");
        foreach (var row in rows)
            csv.Append(string.Join(',', headers.Select(header => Escape(row.Fields.GetValueOrDefault(header, ""))))).Append("\r\n");
        return csv.ToString();
    }

    /// <summary>
    /// Quotes every value and doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value)
    {
        // Values that begin, after leading whitespace, with =, +, - or @, or that start with a tab
        // or carriage return, get a leading apostrophe so spreadsheet programs show them as text
        // and do not evaluate them as formulas.
        if (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+') || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@') ||
            value.StartsWith('\t') || value.StartsWith('\r'))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Parses CSV text whose first row is the header and returns one case-insensitive dictionary
    /// per data row. As an iterator, it runs and throws only when enumerated.
    /// </summary>
    internal static IEnumerable<Dictionary<string, string>> ParseCsv(string csv)
    {
        var rows = new List<string[]>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var current = csv[i];
            if (current == '"')
            {
                // Inside quotes, "" yields one literal quote. Any other quote toggles quoted mode
                // and is not kept.
                if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = !quoted;
                continue;
            }
            // An unquoted comma ends a field, and an unquoted CR or LF also ends the row. Commas
            // and line breaks inside quotes stay part of the field.
            if (!quoted && (current == ',' || current == '\r' || current == '\n'))
            {
                fields.Add(field.ToString());
                field.Clear();
                if (current == ',') continue;
                rows.Add(fields.ToArray());
                fields.Clear();
                // A CRLF pair counts as one row break, not as a break followed by an empty row.
                if (current == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                continue;
            }
            field.Append(current);
        }
        // An unclosed quote at the end of input means the output was cut short.
        if (quoted) throw new FormatException("GAM returned incomplete CSV.");
        // Keeps a final row that has no trailing newline. Input ending in a newline adds nothing
        // extra here.
        if (field.Length > 0 || fields.Count > 0) { fields.Add(field.ToString()); rows.Add(fields.ToArray()); }
        if (rows.Count == 0) yield break;
        // A leading byte order mark is stripped from header names so the first column still
        // matches keys such as "email".
        var headers = rows[0].Select(header => header.TrimStart('\uFEFF')).ToArray();
        // Rows where every cell is empty, such as a blank line parsed as [""], are skipped.
        foreach (var row in rows.Skip(1).Where(row => !row.All(string.IsNullOrEmpty)))
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Short rows are padded with "" and extra cells are dropped. For example, header
            // "email,name" and row "a@x" give {email: a@x, name: ""}.
            for (var i = 0; i < headers.Length; i++) result[headers[i]] = i < row.Length ? row[i] : "";
            yield return result;
        }
    }

    /// <summary>
    /// Column headers paired with their row accessors. The array order sets ToCsv's default column
    /// order, and headers are matched exactly.
    /// </summary>
    private static readonly (string Header, Func<GroupReportRow, string> Value)[] ReadableColumns =
    {
        ("Group name", row => row.Name),
        ("Group email", row => row.Email),
        ("Who can post", row => row.WhoCanPost),
        ("Who can read conversations", row => row.WhoCanViewConversations),
        ("Who can see members", row => row.WhoCanViewMembers),
        ("Who can join", row => row.WhoCanJoin),
        ("External members allowed", row => row.ExternalMembersAllowed),
        ("Who can manage membership", row => row.WhoCanManageMembership),
        ("Direct member count", row => row.DirectMembersCount),
        ("Owners (email)", row => row.Owners),
        ("Managers (email)", row => row.Managers),
        ("Direct members (email)", row => row.DirectMemberEmails)
    };
}

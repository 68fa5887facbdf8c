/*
 * Runs Google Workspace Drive administration (files, folders, sharing permissions, Limited Access,
 * trashing and Shared Drives) for one organization per call. It goes through one of three back
 * ends: simulated in-memory state while DemoIsolationGate is active, the Drive REST API through
 * GoogleDriveApiClient when the profile's connector is GoogleApi, or GAM command lines through
 * GamCommandRunner. GAM output is parsed into rows by Rows and Split, or scanned as JSON by
 * ParseFileLookupJson. Many public methods first ask the sensitive-user guard about the acting
 * user, and permission changes also ask about a target user address. Writes are then recorded
 * through AdministrativeHistoryService. Folder walks build breadth-first queues on top of
 * ListFolderChildrenCoreAsync, and each API JSON document is disposed once its values are read.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Holds no per-organization state: the OrganizationProfile passed to each call selects the
/// connector, so the same instance can work with several organizations in turn.
/// </summary>
public sealed class DriveAdminService
{
    /// <summary>
    /// These three helpers are created per service instance and used by every call on it; they are
    /// the only instance state the class has.
    /// </summary>
    private readonly GoogleDriveApiClient _api = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();


    /// <summary>
    /// Returns the matching files together with the connector's result, so a caller can report a
    /// failure even when the list is empty. Neither connector branch adds a parent or folder
    /// condition, so results are not limited to one folder.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceDriveFile> Files, AdministrativeOperationResult Result)>
        ListFilesAsync(
            OrganizationProfile o,
            string user,
            string search,
            bool includeTrashed = false)
    {
        // In demo mode the guard and the connectors are never reached. Only simulated items
        // outside any Shared Drive are kept, and the name filter is a case-insensitive substring
        // match on the trimmed search.
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable(false);
            var demoFiles = DemoModeRuntime.ForOrganization(o.Domain).DriveItems
                .Where(x => string.IsNullOrWhiteSpace(x.SharedDriveId)
                    && (includeTrashed || !x.Trashed)
                    && (string.IsNullOrWhiteSpace(search) || x.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Select(x => new WorkspaceDriveFile(x.Id, x.Name, x.MimeType, x.Owner, x.Modified, x.WebLink, x.Trashed))
                .ToArray();
            return (demoFiles, DemoResult(o, "List Drive files"));
        }

        // This runs before both connector branches, so a protected user produces an exception
        // rather than a failed result. It uses the default DriveFilesView restriction.
        await ThrowIfProtectedMyDriveAsync(o, user);

        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // Worked cases with search "Q3 plan": if includeTrashed is false the query is "trashed
            // = false and name contains 'Q3 plan'"; if it is true the query is "name contains 'Q3
            // plan'". If includeTrashed is true and the search is blank, the query is empty and no
            // q parameter is sent. search is trimmed here without a null check, so it must not be
            // null.
            var query = (includeTrashed ? ""
                                        : "trashed = false")
                      + (search.Trim().Length > 0
                            ? (includeTrashed ? ""
                                              : " and ")
                              + "name contains '" +
                              EscapeSearch(search.Trim()) + "'"
                            : "");
            // A single request for at most 250 items, newest modification first. The fields list
            // does not ask for nextPageToken and there is no loop, so only the first page comes
            // back.
            var res = await _api.SendAsync(
                o,
                user,
                HttpMethod.Get,
                "files?pageSize=250"
                + (query.Length > 0 ? "&q=" + Uri.EscapeDataString(query)
                                    : "")
                + "&fields=files(id,name,mimeType,owners(emailAddress),"
                + "modifiedTime,webViewLink,trashed)&orderBy=modifiedTime desc");
            // A missing document, or one without a files property, gives an empty array; the
            // status still travels in res.Result.
            var files = res.Doc is not null &&
                                        res.Doc.RootElement.TryGetProperty(
                                            "files", out var items)
                            ? items.EnumerateArray()
                                   .Select(File)
                                   .ToArray()
                            : [];
            // Disposed only after File has copied every value into strings, because JsonElement
            // values are tied to the live document.
            res.Doc?.Dispose();
            return (files, res.Result);
        }

        // The GAM request adds no trashed condition; trashed rows are removed after parsing
        // instead (see the Where below).
        var args = new List<string>
        {
            "user",
            user,
            "print",
            "filelist",
            "fields",
            "id,name,mimetype,owners.emailaddress,modifiedtime,"
            + "webviewlink,trashed"
        };
        // A blank search adds no query operands, so GAM lists every file of the user.
        if (search.Trim().Length > 0)
        {
            args.Add("query");
            args.Add("name contains '" +
                     EscapeSearch(search.Trim()) + "'");
        }

        var gam = await _gam.RunAsync(o, args);
        // Rows keys are case-insensitive, so "mimeType" matches a "mimetype" header. The owner
        // tries three header spellings because G returns the first key present. Rows with an empty
        // id are dropped, and a failed run yields an empty list.
        var gamFiles  = gam.Success
            ? Rows(gam.StandardOutput)
                  .Select(x => new WorkspaceDriveFile(
                              G(x, "id"),
                              G(x, "name"),
                              G(x, "mimeType"),
                              G(x, "owners.0.emailAddress",
                                   "owners.emailAddress",
                                   "owner"),
                              G(x, "modifiedTime"),
                              G(x, "webViewLink"),
                              G(x, "trashed").Equals(
                                  "true",
                                  StringComparison.OrdinalIgnoreCase)))
                  .Where(f => f.Id.Length > 0
                              && (includeTrashed || !f.Trashed)).ToArray()
            : [];
        return (gamFiles, gam);
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: O'Brien\x becomes O\'Brien\\x.
    /// </summary>
    public static string EscapeSearch(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'");

    public static string ParseFileId(string input)
    {
        // Null becomes an empty string, which then fails the final pattern and throws instead of
        // raising a null reference error.
        var value = (input ?? "").Trim();
        if (Uri.TryCreate(value,
                          UriKind.Absolute,
                          out var uri))
        {
            // && binds tighter than ||, so this rejects any non-https link, and also any https
            // link whose host is neither of the two Google hosts.
            if (uri.Scheme != "https" ||
                uri.Host != "drive.google.com" &&
                uri.Host != "docs.google.com")
            {
                throw new ArgumentException(
                    "Use a Google Drive link or the full file ID.");
            }

            // Captures the path segment after "/d/" or "/folders/", ending at the next slash or at
            // the end of the path.
            var match = Regex.Match(
                uri.AbsolutePath,
                @"/(?:d|folders)/([A-Za-z0-9_-]+)(?:/|$)");
            if (match.Success)
            {
                value = match.Groups[1].Value;
            }
            else
            {
                // Fallback for links such as ".../open?id=AbC123_-xyz9": the query is split on
                // '&', each pair only at its first '=', and the first pair whose name is exactly
                // "id" (ordinal, case-sensitive) is used.
                var id = uri.Query.TrimStart('?')
                             .Split('&')
                             .Select(part => part.Split('=', 2))
                             .FirstOrDefault(part => part.Length == 2 &&
                                                   part[0] == "id");
                // No id pair leaves an empty value, which the final check rejects with an
                // exception.
                value = id == null ? ""
                                   : Uri.UnescapeDataString(id[1]);
            }
        }
        // This check runs for both pasted IDs and extracted ones: 10 to 200 characters, each a
        // letter, digit, underscore or hyphen.
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_-]{10,200}$"))
        {
            throw new ArgumentException(
                "Paste the full file ID or Google Drive link; shortened IDs cannot be used.");
        }
        return value;
    }

    /// <summary>
    /// Scans any JSON shape for an object whose "id" equals fileId and that has a "name" property.
    /// This lets one parser handle the API's single file object and GAM's JSON output wherever the
    /// object sits. Every match has the same Id, so after DistinctBy the result holds zero items or
    /// one.
    /// </summary>
    public static WorkspaceDriveBrowserItem[] ParseFileLookupJson(
        string json,
        string fileId)
    {
        // JsonDocument.Parse throws JsonException when the text is not valid JSON, so non-JSON GAM
        // output surfaces as an exception, not as an empty result.
        using var doc = JsonDocument.Parse(json);
        var found = new List<WorkspaceDriveBrowserItem>();
        FindFile(doc.RootElement);
        return found.DistinctBy(item => item.Id).ToArray();

        // Depth-first recursion through arrays and object property values. Scalars end the search
        // on their branch.
        void FindFile(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    FindFile(item);
                }

                return;
            }

            // Required because JsonElement.TryGetProperty throws on any element that is not an
            // object.
            if (element.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // V returns "" for a missing id, so ordinal equality only succeeds on a real match.
            // Once an object matches, its children are not searched.
            if (V(element, "id") == fileId &&
                element.TryGetProperty("name", out _))
            {
                var file = File(element);
                // The lookup never requests permission or Limited Access fields, so both display
                // columns are set to "Unknown".
                found.Add(new WorkspaceDriveBrowserItem(
                    file.Id, file.Name, file.MimeType, file.Owner,
                    file.Modified, file.WebLink, file.Trashed,
                    "Unknown", "Unknown"));
                return;
            }

            foreach (var property in element.EnumerateObject())
            {
                FindFile(property.Value);
            }
        }
    }

    /// <summary>
    /// Resolves a pasted link or ID to at most one file's metadata. The guard runs before
    /// ParseFileId, so for a protected user the guard's exception comes first, even when the input
    /// is also invalid.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceDriveBrowserItem> Files,
                      AdministrativeOperationResult Result)> FindFileAsync(
        OrganizationProfile o,
        string user,
        string input,
        CancellationToken cancellationToken = default)
    {
        await ThrowIfProtectedMyDriveAsync(
            o,
            user,
            SensitiveUserRestriction.DriveFilesView);
        var id = ParseFileId(input);
        var files = Array.Empty<WorkspaceDriveBrowserItem>();
        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // supportsAllDrives lets Shared Drive files resolve as well as My Drive files. The
            // field list is percent-encoded with E because it contains parentheses and commas. The
            // call requires the DriveFilesView permission.
            var res = await _api.SendAsync(
                o, user, HttpMethod.Get,
                "files/" + E(id) +
                "?supportsAllDrives=true&fields=" +
                E("id,name,mimeType,owners(emailAddress),modifiedTime,"
                  + "webViewLink,trashed"),
                null, cancellationToken,
                OrganizationPermission.DriveFilesView);
            result = res.Result;
            if (res.Doc is not null)
            {
                // The using block disposes the document even if parsing throws. GetRawText turns
                // the root back into text so the same parser can serve both connectors.
                using (res.Doc)
                {
                    files = ParseFileLookupJson(
                        res.Doc.RootElement.GetRawText(), id);
                }
            }
        }
        else
        {
            result = await _gam.RunAsync(
                o,
                [
                    "user", user, "show", "fileinfo", id,
                    "fields", "id,name,mimetype,owners.emailaddress,modifiedtime,webviewlink,trashed",
                    "formatjson"
                ],
                cancellationToken,
                OrganizationPermission.DriveFilesView);
            if (result.Success)
            {
                // GAM output is only parsed on success, so a failed run leaves files empty and
                // keeps the runner's own error.
                files = ParseFileLookupJson(result.StandardOutput, id);
            }
        }

        // A successful call that yields no matching object is turned into a failure with an
        // explanation. A successful result therefore always comes with the one matching item.
        if (result.Success && files.Length == 0)
        {
            result = result with
            {
                Success = false,
                StandardError = "The connector did not return metadata for this file ID."
            };
        }

        return (files, result);
    }

    /// <summary>
    /// Public entry for folder browsing. The guard is consulted only for My Drive folders
    /// (isMyDrive true), so Shared Drive folders are listed without it. The demo branch skips the
    /// guard entirely.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceDriveBrowserItem> Files, AdministrativeOperationResult Result)>
        ListFolderChildrenAsync(
            OrganizationProfile o,
            string user,
            string parentId,
            string? sharedDriveId = null,
            bool includeTrashed = false,
            bool isMyDrive = false,
            CancellationToken cancellationToken = default)
    {
        if (DemoIsolationGate.IsActive)
        {
            return await ListFolderChildrenCoreAsync(o, user, parentId, sharedDriveId, includeTrashed, cancellationToken);
        }
        if (isMyDrive)
        {
            await ThrowIfProtectedMyDriveAsync(
                o,
                user,
                SensitiveUserRestriction.DriveFilesView);
        }
        return await ListFolderChildrenCoreAsync(
            o,
            user,
            parentId,
            sharedDriveId,
            includeTrashed,
            cancellationToken);
    }

    /// <summary>
    /// Does the listing work without any guard check; callers do that when needed.
    /// requiredPermission is passed unchanged to each connector call, which lets the recursive
    /// Limited Access removal list under DriveLimitedAccessChange instead of the connector's
    /// default.
    /// </summary>
    private async Task<(IReadOnlyList<WorkspaceDriveBrowserItem> Files, AdministrativeOperationResult Result)>
        ListFolderChildrenCoreAsync(
            OrganizationProfile o,
            string user,
            string parentId,
            string? sharedDriveId,
            bool includeTrashed,
            CancellationToken cancellationToken = default,
            OrganizationPermission? requiredPermission = null)
    {
        // Demo listing matches ParentId exactly. A blank sharedDriveId keeps only items outside
        // Shared Drives; otherwise only items of that drive are kept. Folders come first, then
        // names in case-insensitive order.
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable(false);
            var demoItems = DemoModeRuntime.ForOrganization(o.Domain).DriveItems
                .Where(item => string.Equals(item.ParentId, parentId, StringComparison.Ordinal)
                    && (string.IsNullOrWhiteSpace(sharedDriveId) ? string.IsNullOrWhiteSpace(item.SharedDriveId) : string.Equals(item.SharedDriveId, sharedDriveId, StringComparison.Ordinal))
                    && (includeTrashed || !item.Trashed))
                .OrderByDescending(item => item.MimeType == "application/vnd.google-apps.folder")
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(item =>
                {
                    // Simulated items still respect the active user's view permissions: a column
                    // the user may not see is shown as "Hidden", as on the API path.
                    var browserItem = item.ToBrowser();
                    return browserItem with
                    {
                        RestrictedDisplay = OrganizationPermissionService.HasActivePermission(OrganizationPermission.DrivePermissionsView) ? browserItem.RestrictedDisplay : "Hidden",
                        LimitedAccessDisplay = OrganizationPermissionService.HasActivePermission(OrganizationPermission.DriveLimitedAccessView) ? browserItem.LimitedAccessDisplay : "Hidden"
                    };
                })
                .ToArray();
            return (demoItems, DemoResult(o, "List Drive folder"));
        }

        // The same query string serves both connectors. Only single quotes in the parent ID are
        // backslash-escaped. Example: parent "abc" with trashed excluded gives "'abc' in parents
        // and trashed = false".
        var query = $"'{parentId.Replace("'", "\\'")}' in parents" +
                    (includeTrashed ? ""
                                    : " and trashed = false");
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // The extra fields depend on the active user's permissions. Each piece starts with a
            // comma because it is spliced into the files(...) list. With both permissions the list
            // ends
            // "...,trashed,inheritedPermissionsDisabled,permissions(type,domain,emailAddress,role)".
            var includePermissionState = OrganizationPermissionService.HasActivePermission(
                OrganizationPermission.DrivePermissionsView);
            var includeLimitedState = OrganizationPermissionService.HasActivePermission(
                OrganizationPermission.DriveLimitedAccessView);
            var fields = (includeLimitedState ? ",inheritedPermissionsDisabled" : "")
                         + (includePermissionState ? ",permissions(type,domain,emailAddress,role)" : "");
            // A shared-drive ID switches the query to that drive's corpus. Without one, items from
            // all drives are still included, or children of a shared-drive folder reached without
            // its drive ID (as in the recursive Limited Access removal) would not be returned.
            var driveScope = string.IsNullOrWhiteSpace(sharedDriveId)
                ? "&includeItemsFromAllDrives=true&supportsAllDrives=true"
                : "&corpora=drive&driveId=" + E(sharedDriveId) + "&includeItemsFromAllDrives=true&supportsAllDrives=true";
            // Pages are collected until a page fails or no token remains. On failure, the items
            // from earlier pages are still returned, together with the failing result.
            var collected = new List<WorkspaceDriveBrowserItem>();
            AdministrativeOperationResult lastResult;
            var pageToken = "";
            do
            {
            // Each page asks for up to 250 children and for nextPageToken. The token from the
            // previous page is percent-encoded before it is appended.
            var res = await _api.SendAsync(
                o, user, HttpMethod.Get,
                $"files?pageSize=250&q={E(query)}&fields=nextPageToken,files(id,name,mimeType,owners(emailAddress),modifiedTime,webViewLink,trashed{fields})&orderBy=folder,name{driveScope}"
                + (pageToken.Length > 0 ? "&pageToken=" + E(pageToken) : ""),
                null, cancellationToken, requiredPermission);
            var items = res.Doc is not null && res.Doc.RootElement.TryGetProperty("files", out var files)
                ? files.EnumerateArray()
                       .Select(file =>
                       {
                           var record = File(file);
                           // "No" (not restricted) when any permission has type anyone or domain.
                           // "Yes" when there is none, including when the permissions array is
                           // absent. "Hidden" when the user may not view permissions.
                           var permissionState = includePermissionState
                               ? (file.TryGetProperty("permissions", out var permissions) && permissions.ValueKind == JsonValueKind.Array && permissions.EnumerateArray().Any(permission =>
                                       { var type = V(permission, "type"); return string.Equals(type, "anyone", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "domain", StringComparison.OrdinalIgnoreCase);
                                       })
                                     ? "No" : "Yes")
                               : "Hidden";
                           // Limited Access only applies to folders: non-folders show "N/A". A
                           // folder shows "On" only when inheritedPermissionsDisabled is literally
                           // true; missing or false gives "Off".
                           var limitedState = !includeLimitedState
                               ? "Hidden"
                               : !string.Equals(record.MimeType, "application/vnd.google-apps.folder", StringComparison.OrdinalIgnoreCase)
                                   ? "N/A"
                                   : file.TryGetProperty("inheritedPermissionsDisabled", out var inheritedPermissionsDisabled) && inheritedPermissionsDisabled.ValueKind == JsonValueKind.True
                                       ? "On" : "Off";
                           return new WorkspaceDriveBrowserItem(
                               record.Id, record.Name, record.MimeType, record.Owner,
                               record.Modified, record.WebLink, record.Trashed, permissionState, limitedState);
                       })
                       .OrderByDescending(f => f.IsFolder)
                       .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                       .ToArray()
                : [];
            // The token is read before the document is disposed. V returns "" when nextPageToken
            // is absent, and that ends the loop.
            pageToken = res.Doc is null ? "" : V(res.Doc.RootElement, "nextPageToken");
            res.Doc?.Dispose();
            collected.AddRange(items);
            lastResult = res.Result;
            } while (lastResult.Success && pageToken.Length > 0);
            // Sorted again across all pages, because each page's sort only orders items within
            // that page.
            return (collected.OrderByDescending(f => f.IsFolder)
                             .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                             .ToArray(), lastResult);
        }

        // GAM path: the same parent query, plus a Shared Drive selector when an ID is given. GAM
        // receives arguments as separate list entries.
        var gamArgs = new List<string>
        {
            "user", user, "print", "filelist"
        };
        if (!string.IsNullOrWhiteSpace(sharedDriveId))
        {
            // GAM's documented child-listing syntax is `select shareddriveid ...` before the file-list operands.
            gamArgs.Add("select");
            gamArgs.Add("shareddriveid");
            gamArgs.Add(sharedDriveId);
        }
        gamArgs.Add("query");
        gamArgs.Add(query);
        gamArgs.Add("fields");
        gamArgs.Add("id,name,mimetype,owners.emailaddress,modifiedtime,webviewlink,trashed");
        var gam = await _gam.RunAsync(
            o,
            gamArgs,
            cancellationToken,
            requiredPermission);
        // GAM rows get "Unavailable" for both access columns because no permission fields are
        // requested. Trashed rows are filtered again after parsing, and rows without an id are
        // dropped.
        var gamItems = gam.Success
            ? Rows(gam.StandardOutput)
                .Select(x => new WorkspaceDriveFile(
                    G(x, "id"), G(x, "name"), G(x, "mimeType"),
                    G(x, "owners.0.emailAddress",
                        "owners.emailAddress",
                        "owner"),
                    G(x, "modifiedTime"), G(x, "webViewLink"),
                    G(x, "trashed").Equals(
                        "true", StringComparison.OrdinalIgnoreCase)))
                .Where(x => x.Id.Length > 0 && (includeTrashed || !x.Trashed))
                .Select(x => new WorkspaceDriveBrowserItem(
                    x.Id, x.Name, x.MimeType, x.Owner, x.Modified,
                    x.WebLink, x.Trashed, "Unavailable", "Unavailable"))
                .OrderByDescending(x => x.IsFolder)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : [];
        return (gamItems, gam);
    }

    /// <summary>
    /// Searches names below rootFolderId breadth-first, one folder listing per step, and reports
    /// progress after each folder. The root itself is never tested, only the items listed under it.
    /// A listing failure stops the walk and returns the matches found so far with that failure.
    /// Truncated is true when a cap is hit.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceDriveBrowserItem> Files, AdministrativeOperationResult Result, bool Truncated)>
        SearchDescendantsAsync(
            OrganizationProfile o,
            string user,
            string rootFolderId,
            string? sharedDriveId,
            string search,
            bool includeTrashed = false,
            bool isMyDrive = false,
            Func<DriveSearchProgress, CancellationToken, Task>? progress = null,
            CancellationToken cancellationToken = default)
    {
        // Null is treated as empty. Fewer than two characters after trimming throws before any
        // guard or connector call.
        var query = (search ?? string.Empty).Trim();
        if (query.Length < 2)
        {
            throw new ArgumentException("Enter at least two characters to search file and folder names.", nameof(search));
        }
        // The guard is skipped in demo mode and for Shared Drive searches.
        if (isMyDrive && !DemoIsolationGate.IsActive)
        {
            await ThrowIfProtectedMyDriveAsync(
                o,
                user,
                SensitiveUserRestriction.DriveFilesView);
        }

        // Search is seeded at the folder selected in the tree, then expands only descendants. Breadth-first ordering
        // makes it cheap to preserve a clear practical limit against very large or cyclic Drive trees.
        var queue = new Queue<string>();
        // The root is queued like any other folder, so the first step lists the root's direct
        // children.
        queue.Enqueue(rootFolderId);
        // Each folder is listed at most once, even when it is reached through more than one path
        // or queued more than once.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var matches = new List<WorkspaceDriveBrowserItem>();
        // Keeps an item that appears under several listed folders from being reported twice.
        var matchingDriveItemIds = new HashSet<string>(StringComparer.Ordinal);
        var truncated = false;
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The caps are checked before each dequeue. Example: after 2,000 folders have been
            // listed with entries still queued, the loop stops and truncated is true. If the queue
            // empties exactly at a cap, the loop ends without truncation.
            if (visited.Count >= 2000 || matches.Count >= 5000) { truncated = true; break; }
            var folderId = queue.Dequeue();
            // A repeated folder ID is discarded without counting toward the 2,000-folder cap.
            if (!visited.Add(folderId)) { continue; }
            // Uses the core listing, so the guard is not re-run per folder and no special
            // permission is required. Trashed items follow includeTrashed.
            var children = await ListFolderChildrenCoreAsync(o, user, folderId, sharedDriveId, includeTrashed, cancellationToken);
            if (!children.Result.Success)
            {
                return (matches, children.Result, truncated);
            }
            var newMatches = new List<WorkspaceDriveBrowserItem>();
            foreach (var item in children.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A match is a case-insensitive substring of the name. HashSet.Add returning false
                // filters out IDs already reported.
                if (item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && matchingDriveItemIds.Add(item.Id))
                {
                    matches.Add(item);
                    newMatches.Add(item);
                }
                // Every folder is queued whether or not its own name matches, so matches deeper
                // inside non-matching folders are still found.
                if (item.IsFolder) { queue.Enqueue(item.Id); }
                // Stops scanning this folder's children at 5,000 matches. Progress for this folder
                // is still reported, and the next outer check ends the walk.
                if (matches.Count >= 5000) { truncated = true; break; }
            }
            if (progress is not null)
            {
                // NewMatches only holds this folder's new hits. FoldersScanned counts the current
                // folder too, and FoldersPending is the raw queue length, which can include IDs
                // that will later be skipped as already visited.
                await progress(new DriveSearchProgress(newMatches, visited.Count, queue.Count), cancellationToken);
            }
        }
        // Success here is built locally rather than taken from a connector. Example message:
        // "Searched 12 folder(s) and found 3 matching item(s)." The cap notice is appended only
        // when truncated.
        var result = new AdministrativeOperationResult(
            true,
            0,
            $"Searched {visited.Count:N0} folder(s) and found {matches.Count:N0} matching item(s)."
            + (truncated ? " Results were capped for safety." : ""),
            "",
            "Search current Drive folder and descendants",
            o.ConnectorType == ConnectorType.GoogleApi ? "Google API" : "GAM");
        // The final list is grouped by Id, keeping the first item of each group, then sorted with
        // folders first and names in case-insensitive order.
        return (
            matches.GroupBy(item => item.Id, StringComparer.Ordinal).Select(group => group.First())
                .OrderByDescending(item => item.IsFolder)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            result,
            truncated);
    }

    /// <summary>
    /// Progress snapshot passed to the optional callback after each folder is scanned.
    /// </summary>
    public sealed record DriveSearchProgress(
        IReadOnlyList<WorkspaceDriveBrowserItem> NewMatches,
        int FoldersScanned,
        int FoldersPending);

    /// <summary>
    /// Returns null when the demo item is missing, for GAM organizations, and when the API call
    /// fails. Otherwise it returns the Limited Access flag and whether it can be turned on or off.
    /// Demo state always reports both capabilities as available.
    /// </summary>
    public async Task<DriveItemAccessState?> GetItemAccessStateAsync(
        OrganizationProfile o,
        string user,
        string fileId,
        bool isMyDrive = true)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable(false);
            var item = DemoModeRuntime.ForOrganization(o.Domain).DriveItems.FirstOrDefault(x => x.Id == fileId);
            return item == null ? null : new DriveItemAccessState(item.Id, item.Name, item.MimeType == "application/vnd.google-apps.folder", item.LimitedAccess, true, true);
        }
        // For My Drive items the guard uses the Limited Access view restriction, not the file view
        // one.
        if (isMyDrive)
        {
            await ThrowIfProtectedMyDriveAsync(
                o,
                user,
                SensitiveUserRestriction.DriveLimitedAccessView);
        }
        // GAM cannot report this state, so null is returned without any call; callers see the same
        // value as for a failed request.
        if (o.ConnectorType != ConnectorType.GoogleApi)
        {
            return null;
        }

        // The request is not cancellable (CancellationToken.None) and requires
        // DriveLimitedAccessView. The capabilities sub-fields say whether the acting user may
        // change the flag.
        var r = await _api.SendAsync(
            o,
            user,
            HttpMethod.Get,
            "files/" + E(fileId) + "?supportsAllDrives=true&fields=id,name,mimeType,inheritedPermissionsDisabled,capabilities(canDisableInheritedPermissions,canEnableInheritedPermissions)",
            null,
            CancellationToken.None,
            OrganizationPermission.DriveLimitedAccessView);
        // The document may exist even on failure, so it is disposed before returning null.
        if (!r.Result.Success || r.Doc is null)
        {
            r.Doc?.Dispose();
            return null;
        }

        var root = r.Doc.RootElement;
        // inherited is true only when inheritedPermissionsDisabled is JSON true, meaning Limited
        // Access is on; a missing property means off.
        var inherited = root.TryGetProperty("inheritedPermissionsDisabled", out var disabled)
                        && disabled.ValueKind == JsonValueKind.True;

        var canDisable = false;
        var canEnable = false;
        // If capabilities is absent, both flags stay false, so the item is reported as
        // unchangeable.
        if (root.TryGetProperty("capabilities", out var capabilities))
        {
            canDisable = capabilities.TryGetProperty("canDisableInheritedPermissions", out var disableableElement)
                           && disableableElement.ValueKind == JsonValueKind.True;
            canEnable = capabilities.TryGetProperty("canEnableInheritedPermissions", out var enableableElement)
                          && enableableElement.ValueKind == JsonValueKind.True;
        }

        var state = new DriveItemAccessState(
            V(root, "id"),
            V(root, "name"),
            string.Equals(V(root, "mimeType"), "application/vnd.google-apps.folder", StringComparison.OrdinalIgnoreCase),
            inherited,
            canDisable,
            canEnable);
        // Safe to dispose here because V has already copied every needed value into strings.
        r.Doc.Dispose();
        return state;
    }

    /// <summary>
    /// Turns Limited Access on or off for one folder by PATCHing inheritedPermissionsDisabled. The
    /// history target is auditTargetName when it is given, otherwise folderId.
    /// </summary>
    public async Task<AdministrativeOperationResult> SetLimitedAccessAsync(OrganizationProfile o, string user, string folderId, bool enabled, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var item = DemoModeRuntime.ForOrganization(o.Domain).DriveItems.FirstOrDefault(a => a.Id == folderId);
            if (item == null)
            {
                return DemoFailure(o, "Set Limited Access", "The simulated folder was not found.");
            }
            item.LimitedAccess = enabled;
            RecordDemo(o, enabled ? "Enable Drive Limited Access" : "Disable Drive Limited Access", item.Name, user);
            return DemoResult(o, "Set Limited Access");
        }

        // Unlike most other methods here, the guard runs for every call, whether or not the folder
        // is in My Drive.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            o,
            user,
            SensitiveUserRestriction.DriveLimitedAccessChange);
        if (o.ConnectorType != ConnectorType.GoogleApi)
        {
            // Returned without a connector call and without a history record.
            return new AdministrativeOperationResult(false, 1, "", "Limited Access is unavailable for GAM organizations.", $"Set Limited Access={enabled} for {folderId}", "GAM");
        }
        // PATCH is created by name because HttpMethod exposes it differently across target
        // frameworks. The call requires DriveLimitedAccessChange.
        var r = await _api.SendAsync(
            o,
            user,
            new HttpMethod("PATCH"),
            "files/" + E(folderId) + "?supportsAllDrives=true",
            new { inheritedPermissionsDisabled = enabled },
            CancellationToken.None,
            OrganizationPermission.DriveLimitedAccessChange);
        r.Doc?.Dispose();
        // Recorded whether the change succeeded or failed, with the connector's result attached.
        await _history.RecordAsync(enabled ? "Enable Drive Limited Access" : "Disable Drive Limited Access", o, AuditTarget(folderId, auditTargetName), user, r.Result);
        return r.Result;
    }

    /// <summary>
    /// Applies one Limited Access value to several folders in sequence. Each folder is recorded in
    /// history by SetLimitedAccessAsync. A guard exception is not caught, so it ends the batch
    /// early.
    /// </summary>
    public async Task<DriveBatchOperationResult> SetLimitedAccessForSelectedFoldersAsync(OrganizationProfile o, string user, IEnumerable<string> folderIds, bool enabled)
    {
        if (o.ConnectorType != ConnectorType.GoogleApi)
        {
            return new DriveBatchOperationResult(false, 0, 0, "Limited Access is unavailable for GAM organizations.");
        }
        // Blank and repeated IDs are dropped first. Example: ["a", "a", " ", "b"] becomes ["a",
        // "b"]. If "b" fails, the message is "Updated 1 of 2 selected folder(s); 1 failed."
        var ids = folderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        var failed = 0;
        foreach (var id in ids)
        {
            if (!(await SetLimitedAccessAsync(o, user, id, enabled)).Success)
            {
                failed++;
            }
        }
        return new DriveBatchOperationResult(failed == 0, ids.Length, failed, failed == 0 ? $"Updated Limited Access on {ids.Length:N0} selected folder(s)." : $"Updated {ids.Length - failed:N0} of {ids.Length:N0} selected folder(s); {failed:N0} failed.");
    }

    /// <summary>
    /// Walks breadth-first from the given roots. For each folder it lists the child folders, then
    /// disables Limited Access on that folder, so descendants are reached even when the folder's
    /// own update fails. processed counts folders attempted; failed counts failed listings plus
    /// failed updates, so it can be larger than processed.
    /// </summary>
    public async Task<DriveBatchOperationResult> RemoveLimitedAccessRecursivelyAsync(OrganizationProfile o, string user, IEnumerable<string> rootFolderIds)
    {
        if (o.ConnectorType != ConnectorType.GoogleApi)
        {
            return new DriveBatchOperationResult(false, 0, 0, "Limited Access is unavailable for GAM organizations.");
        }
        // Roots are cleaned the same way as in the batch method: blanks removed, repeated IDs kept
        // once.
        var queue = new Queue<string>(rootFolderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal));
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var processed = 0;
        var failed = 0;
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!visited.Add(id))
            {
                continue;
            }
            // No sharedDriveId is passed; the API listing still covers all drives, as explained in
            // ListFolderChildrenCoreAsync. The listing requires DriveLimitedAccessChange, and
            // trashed children are not followed.
            var children = await ListFolderChildrenCoreAsync(o, user, id, null, false, CancellationToken.None, OrganizationPermission.DriveLimitedAccessChange);
            if (children.Result.Success)
            {
                foreach (var folder in children.Files.Where(item => item.IsFolder))
                {
                    queue.Enqueue(folder.Id);
                }
            }
            else
            {
                // If the listing fails, this folder's children are not queued, but the folder's
                // own update is still attempted below.
                failed++;
            }
            // No display name is passed, so the history target for each folder is its ID. Example:
            // three folders, one listing failure and one update failure give "Processed 3
            // folder(s); 2 operation(s) failed."
            var result = await SetLimitedAccessAsync(o, user, id, false);
            processed++;
            if (!result.Success)
            {
                failed++;
            }
        }
        return new DriveBatchOperationResult(failed == 0, processed, failed, failed == 0 ? $"Removed Limited Access from {processed:N0} folder(s), including descendants." : $"Processed {processed:N0} folder(s); {failed:N0} operation(s) failed.");
    }

    /// <summary>
    /// Lists sharing entries for a file or folder. The guard uses the permissions-view restriction
    /// only for My Drive items. On the API path, a blank emailAddress falls back to the domain, so
    /// Email holds the domain for domain-wide entries.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceDrivePermission> Permissions, AdministrativeOperationResult Result)>
        ListPermissionsAsync(
            OrganizationProfile o,
            string user,
            string id,
            bool isMyDrive = true)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable(false);
            WorkspaceDrivePermission[] demoPermissions = DemoModeRuntime.ForOrganization(o.Domain).DrivePermissions.TryGetValue(id, out var list)
                ? list.ToArray()
                : Array.Empty<WorkspaceDrivePermission>();
            return (demoPermissions, DemoResult(o, "List Drive permissions"));
        }
        if (isMyDrive)
        {
            await ThrowIfProtectedMyDriveAsync(
                o,
                user,
                SensitiveUserRestriction.DrivePermissionsView);
        }
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var r = await _api.SendAsync(
                o,
                user,
                HttpMethod.Get,
                "files/" + E(id) + "/permissions?fields=permissions(id,type,emailAddress,domain,role,displayName)&supportsAllDrives=true");
            // Comparing with true treats a null document the same as a missing permissions
            // property: the result is an empty array.
            var permissions = r.Doc?.RootElement.TryGetProperty(
                                  "permissions",
                                  out var p) == true
                                  ? p.EnumerateArray()
                                     .Select(p => new WorkspaceDrivePermission(
                                                 V(p, "id"),
                                                 V(p, "type"),
                                                 string.IsNullOrWhiteSpace(V(p, "emailAddress"))
                                                     ? V(p, "domain")
                                                     : V(p, "emailAddress"),
                                                 V(p, "role"),
                                                 V(p, "displayName"))).ToArray()
                                  : [];
            r.Doc?.Dispose();
            return (permissions, r.Result);
        }

        // GAM prints one row per permission (oneitemperrow), which is what the CSV parser below
        // expects.
        var gam = await _gam.RunAsync(
            o,
            [
                "user", user, "print",
                "drivefileacls", id, "oneitemperrow",
                "fields",
                "id,type,emailaddress,role,displayname"
            ]);
        var gamPermissions = gam.Success
                            ? ParseGamDrivePermissionsCsv(
                                  gam.StandardOutput)
                            : [];
        return (gamPermissions, gam);
    }

    /// <summary>
    /// Each field tries several header spellings in order and takes the first one present. Email
    /// falls back to the domain columns. A row is dropped only when id, type, email and role are
    /// all blank; a display name alone does not keep it.
    /// </summary>
    private static WorkspaceDrivePermission[] ParseGamDrivePermissionsCsv(
        string output) =>
        Rows(output)
            .Select(x => new WorkspaceDrivePermission(
                G(x, "permission.id", "id"),
                G(x, "permission.type", "type"),
                G(x, "permission.emailAddress",
                    "permission.emailaddress",
                    "emailAddress", "emailaddress",
                    "permission.domain", "domain"),
                G(x, "permission.role", "role"),
                G(x, "permission.displayName",
                    "permission.displayname",
                    "displayName", "displayname")))
            .Where(permission =>
                       !string.IsNullOrWhiteSpace(permission.Id) ||
                       !string.IsNullOrWhiteSpace(permission.Type) ||
                       !string.IsNullOrWhiteSpace(permission.Email) ||
                       !string.IsNullOrWhiteSpace(permission.Role))
            .ToArray();

    /// <summary>
    /// Parses GAM's indented text listing. A line with exactly four leading spaces that ends in ")"
    /// and contains "/" starts a new permission. Six-space "name: value" lines fill its fields, and
    /// deeper lines are ignored. Example: "    Editors (abc/def)" starts an entry named "Editors",
    /// and "      role: writer" then sets its role.
    /// </summary>
    private static WorkspaceDrivePermission[] ParseGamDrivePermissions(
        string output)
    {
        var permissions = new List<WorkspaceDrivePermission>();
        var id = "";
        var type = "";
        var email = "";
        var role = "";
        var displayName = "";
        var inPermission = false;

        // Flushes the entry being built, if it has any of id, type, email or role, then resets all
        // fields. It runs at each new header and once at the end.
        void AddCurrent()
        {
            if (!inPermission)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(id) ||
                !string.IsNullOrWhiteSpace(type) ||
                !string.IsNullOrWhiteSpace(email) ||
                !string.IsNullOrWhiteSpace(role))
            {
                permissions.Add(new WorkspaceDrivePermission(
                                    id, type, email, role, displayName));
            }
            id = "";
            type = "";
            email = "";
            role = "";
            displayName = "";
            inPermission = false;
        }

        foreach (var line in output
                            .Replace("\r\n", "\n")
                            .Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var trimmed = line.Trim();
            // The second StartsWith excludes six-space lines, so field lines are never mistaken
            // for headers.
            if (line.StartsWith("    ", StringComparison.Ordinal) &&
                !line.StartsWith("      ", StringComparison.Ordinal) &&
                trimmed.EndsWith(")", StringComparison.Ordinal) &&
                trimmed.Contains('/'))
            {
                AddCurrent();
                var nameEnd = trimmed.LastIndexOf(
                    " (", StringComparison.Ordinal);
                // The display name is everything before the last " (". Without one, the whole
                // trimmed line is used.
                displayName = nameEnd > 0
                                  ? trimmed[..nameEnd].Trim()
                                  : trimmed;
                inPermission = true;
                continue;
            }

            // Only lines indented by six or seven spaces, inside an entry, are read as fields.
            if (!inPermission ||
                !line.StartsWith("      ", StringComparison.Ordinal) ||
                line.StartsWith("        ", StringComparison.Ordinal))
            {
                continue;
            }

            // Split at the first colon only, so values that contain colons are kept whole.
            var separator = trimmed.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }
            var name = trimmed[..separator].Trim();
            var value = trimmed[(separator + 1)..].Trim();
            switch (name.ToLowerInvariant())
            {
                case "id":
                    id = value;
                    break;
                case "role":
                    role = value;
                    break;
                case "type":
                    type = value;
                    break;
                case "emailaddress":
                    email = value;
                    break;
                // The domain fills Email only while no emailAddress has been seen; an emailAddress
                // line that comes later overwrites it.
                case "domain" when string.IsNullOrWhiteSpace(email):
                    email = value;
                    break;
            }
        }

        AddCurrent();
        return permissions.ToArray();
    }

    /// <summary>
    /// Grants a permission, or transfers ownership when transfer is true. For My Drive items the
    /// acting user is checked. For user-type grants the target address is also checked: against the
    /// permissions-change restriction in My Drive, and against Shared Drive membership change
    /// otherwise. Group, domain and anyone grants are not checked by address.
    /// </summary>
    public async Task<AdministrativeOperationResult> AddPermissionAsync(OrganizationProfile o, string user, string id, string type, string email, string role, bool transfer, bool isMyDrive = true, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoModeRuntime.ForOrganization(o.Domain);
            if (!state.DrivePermissions.TryGetValue(id, out var permissions))
            {
                permissions = new List<WorkspaceDrivePermission>();
                state.DrivePermissions[id] = permissions;
            }
            // Demo mode replaces an existing grant with the same type and address
            // (case-insensitive), so adding the same grant again only changes its role.
            permissions.RemoveAll(x => x.Type.Equals(type, StringComparison.OrdinalIgnoreCase) && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            permissions.Add(new WorkspaceDrivePermission("DEMO-PERM-" + Guid.NewGuid().ToString("N").Substring(0, 8), type, email, role, email));
            RecordDemo(o, transfer ? "Transfer Drive File Ownership" : "Add Drive Permission", AuditTarget(id, auditTargetName), email);
            return DemoResult(o, "Add Drive permission");
        }

        var guard = SensitiveUserProtectionGuard.CreateConfigured();
        if (isMyDrive)
        {
            await guard.ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.DrivePermissionsChange);
        }
        if (isMyDrive
            && string.Equals(type, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(email))
        {
            await guard.ThrowIfProtectedAsync(
                o,
                email,
                SensitiveUserRestriction.DrivePermissionsChange);
        }
        if (!isMyDrive
            && string.Equals(type, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(email))
        {
            await guard.ThrowIfProtectedAsync(
                o,
                email,
                SensitiveUserRestriction.SharedDriveMembershipChange);
        }

        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // Notification e-mail is requested only for user and group grants; domain and anyone
            // grants have no recipient.
            var notifyPrincipal = string.Equals(type, "user", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(type, "group", StringComparison.OrdinalIgnoreCase);
            // Example: a user grant with transfer gives
            // "supportsAllDrives=true&sendNotificationEmail=true&transferOwnership=true".
            var query = "supportsAllDrives=true" +
                        (notifyPrincipal ? "&sendNotificationEmail=true" : "") +
                        (transfer ? "&transferOwnership=true" : "");
            var r = await _api.SendAsync(
                o,
                user,
                HttpMethod.Post,
                "files/" + E(id) + "/permissions?" + query,
                GooglePermissionPayload(type, email, role));
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            var gamArguments = GamAddPermissionArguments(user, id, type, email, role, transfer);
            result = await _gam.RunAsync(o, gamArguments);
        }
        // Recorded for success and failure. The grantee's address is the detail, and the action
        // name tells transfers apart from plain grants.
        await _history.RecordAsync(transfer ? "Transfer Drive File Ownership" : "Add Drive Permission", o, AuditTarget(id, auditTargetName), email, result);
        return result;
    }

    /// <summary>
    /// Builds the permissions.create body. Domain grants put the value under "domain"; user and
    /// group grants put it under "emailAddress"; any other type, such as anyone, carries only type
    /// and role, and the value is ignored.
    /// </summary>
    private static Dictionary<string, string> GooglePermissionPayload(string type, string value, string role)
    {
        Dictionary<string, string> body = new(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = type,
            ["role"] = role
        };
        if (string.Equals(type, "domain", StringComparison.OrdinalIgnoreCase))
        {
            body["domain"] = value;
        }
        else if (string.Equals(type, "user", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(type, "group", StringComparison.OrdinalIgnoreCase))
        {
            body["emailAddress"] = value;
        }
        return body;
    }

    /// <summary>
    /// Example: user "u", file "F", type "user", value "a@x", role "reader" gives "user u add
    /// drivefileacl F user a@x role reader sendemail". For anyone grants the value is omitted, and
    /// only user grants get sendemail.
    /// </summary>
    private static string[] GamAddPermissionArguments(string user, string fileId, string type, string value, string role, bool transfer)
    {
        var arguments = new List<string> { "user", user, "add", "drivefileacl", fileId, type };
        if (!string.Equals(type, "anyone", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add(value);
        }
        arguments.Add("role");
        arguments.Add(role);
        if (string.Equals(type, "user", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add("sendemail");
        }
        if (transfer)
        {
            arguments.Add("transferownership");
        }
        return arguments.ToArray();
    }

    /// <summary>
    /// GAM target for an existing permission. "id:" plus the permission ID is preferred. Without an
    /// ID, anyone entries use the keyword, and every other entry uses Email, which may hold a
    /// domain after parsing.
    /// </summary>
    private static string GamPermissionSelector(WorkspaceDrivePermission permission)
    {
        if (!string.IsNullOrWhiteSpace(permission.Id))
        {
            return "id:" + permission.Id;
        }
        return string.Equals(permission.Type, "anyone",
                             StringComparison.OrdinalIgnoreCase)
                   ? "anyone"
                   : permission.Email;
    }

    /// <summary>
    /// Removes one permission entry, using the same guard rules as AddPermissionAsync. The API
    /// deletes by permission ID, and GAM by the selector above. Demo mode removes entries with a
    /// matching Id and records the removal even if none matched.
    /// </summary>
    public async Task<AdministrativeOperationResult> RemovePermissionAsync(OrganizationProfile o, string user, string fileId, WorkspaceDrivePermission p, bool isMyDrive = true, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            if (DemoModeRuntime.ForOrganization(o.Domain).DrivePermissions.TryGetValue(fileId, out var permissions))
            {
                permissions.RemoveAll(x => x.Id == p.Id);
            }
            RecordDemo(o, "Remove Drive Permission", AuditTarget(fileId, auditTargetName), p.Email);
            return DemoResult(o, "Remove Drive permission");
        }

        var guard = SensitiveUserProtectionGuard.CreateConfigured();
        if (isMyDrive)
        {
            await guard.ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.DrivePermissionsChange);
        }
        if (isMyDrive
            && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(p.Email))
        {
            await guard.ThrowIfProtectedAsync(
                o,
                p.Email,
                SensitiveUserRestriction.DrivePermissionsChange);
        }
        if (!isMyDrive
            && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(p.Email))
        {
            await guard.ThrowIfProtectedAsync(
                o,
                p.Email,
                SensitiveUserRestriction.SharedDriveMembershipChange);
        }

        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var r = await _api.SendAsync(
                o,
                user,
                HttpMethod.Delete,
                $"files/{E(fileId)}/permissions/{E(p.Id)}?supportsAllDrives=true");
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(
                o,
                [
                    "user", user, "delete",
                    "drivefileacl", fileId,
                    GamPermissionSelector(p)
                ]);
        }
        await _history.RecordAsync("Remove Drive Permission", o, AuditTarget(fileId, auditTargetName), p.Email, result);
        return result;
    }

    /// <summary>
    /// Changes only the role of an existing permission, using the same guard rules as add and
    /// remove. The history detail has the form "address=role", for example "a@x=writer".
    /// </summary>
    public async Task<AdministrativeOperationResult> UpdatePermissionAsync(OrganizationProfile o, string user, string fileId, WorkspaceDrivePermission p, string role, bool isMyDrive = true, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            if (DemoModeRuntime.ForOrganization(o.Domain).DrivePermissions.TryGetValue(fileId, out var permissions))
            {
                int index = permissions.FindIndex(x => x.Id == p.Id);
                if (index >= 0)
                {
                    // Records are replaced with a copy because `with` produces a new record
                    // instead of changing the old one.
                    permissions[index] = p with { Role = role };
                }
            }
            RecordDemo(o, "Update Drive Permission", AuditTarget(fileId, auditTargetName), p.Email + "=" + role);
            return DemoResult(o, "Update Drive permission");
        }

        var guard = SensitiveUserProtectionGuard.CreateConfigured();
        if (isMyDrive)
        {
            await guard.ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.DrivePermissionsChange);
        }
        if (isMyDrive
            && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(p.Email))
        {
            await guard.ThrowIfProtectedAsync(
                o,
                p.Email,
                SensitiveUserRestriction.DrivePermissionsChange);
        }
        if (!isMyDrive
            && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(p.Email))
        {
            await guard.ThrowIfProtectedAsync(
                o,
                p.Email,
                SensitiveUserRestriction.SharedDriveMembershipChange);
        }

        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var r = await _api.SendAsync(
                o,
                user,
                new HttpMethod("PATCH"),
                $"files/{E(fileId)}/permissions/{E(p.Id)}?supportsAllDrives=true",
                new { role });
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(
                o,
                [
                    "user", user, "update",
                    "drivefileacl", fileId,
                    GamPermissionSelector(p),
                    "role", role
                ]);
        }
        await _history.RecordAsync("Update Drive Permission", o, AuditTarget(fileId, auditTargetName), p.Email + "=" + role, result);
        return result;
    }

    /// <summary>
    /// Same listing as ListPermissionsAsync, without demo handling or guard. Each connector call is
    /// made under DriveRestrictSharing instead of the default permission, for use only inside
    /// SetRestrictedAsync.
    /// </summary>
    private async Task<(IReadOnlyList<WorkspaceDrivePermission> Permissions, AdministrativeOperationResult Result)> ListPermissionsForRestrictionAsync(OrganizationProfile organization, string user, string fileId)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, user, HttpMethod.Get,
                $"files/{E(fileId)}/permissions?fields=permissions(id,type,emailAddress,domain,role,displayName)&supportsAllDrives=true",
                null, CancellationToken.None, OrganizationPermission.DriveRestrictSharing);
            var permissions = response.Doc is not null && response.Doc.RootElement.TryGetProperty("permissions", out var items)
                ? items.EnumerateArray()
                       .Select(permission => new WorkspaceDrivePermission(
                                   V(permission, "id"),
                                   V(permission, "type"),
                                   string.IsNullOrWhiteSpace(V(permission, "emailAddress"))
                                       ? V(permission, "domain")
                                       : V(permission, "emailAddress"),
                                   V(permission, "role"),
                                   V(permission, "displayName"))).ToArray()
                : [];
            response.Doc?.Dispose();
            return (permissions, response.Result);
        }
        var gam = await _gam.RunAsync(organization, ["user", user, "print", "drivefileacls", fileId, "oneitemperrow", "fields", "id,type,emailaddress,role,displayname"],
            CancellationToken.None, OrganizationPermission.DriveRestrictSharing);
        var gamPermissions = gam.Success
                            ? ParseGamDrivePermissionsCsv(gam.StandardOutput)
                            : [];
        return (gamPermissions, gam);
    }

    /// <summary>
    /// Deletes one entry under DriveRestrictSharing, matching the listing above. It writes no
    /// history; SetRestrictedAsync records one entry for the whole operation.
    /// </summary>
    private async Task<AdministrativeOperationResult> RemovePermissionForRestrictionAsync(OrganizationProfile organization, string user, string fileId, WorkspaceDrivePermission permission)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(
                organization,
                user,
                HttpMethod.Delete,
                $"files/{E(fileId)}/permissions/{E(permission.Id)}?supportsAllDrives=true",
                null,
                CancellationToken.None,
                OrganizationPermission.DriveRestrictSharing);
            response.Doc?.Dispose();
            return response.Result;
        }

        return await _gam.RunAsync(
            organization,
            ["user", user, "delete", "drivefileacl", fileId, GamPermissionSelector(permission)],
            CancellationToken.None,
            OrganizationPermission.DriveRestrictSharing);
    }

    /// <summary>
    /// Removes every anyone and domain permission from one item and leaves user and group entries
    /// alone. If the listing fails, that result is returned with no history record. Individual
    /// removal failures do not stop the loop; they are collected into one partial-failure result.
    /// </summary>
    public async Task<AdministrativeOperationResult> SetRestrictedAsync(OrganizationProfile o, string user, string fileId, bool isMyDrive = true, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoModeRuntime.ForOrganization(o.Domain);
            var item = state.DriveItems.FirstOrDefault(x => x.Id == fileId);
            if (item == null)
            {
                return DemoFailure(o, "Restrict Drive sharing", "The simulated item was not found.");
            }
            // Demo mode also sets the item's Restricted flag, which the real path has no separate
            // field for.
            item.Restricted = true;
            if (state.DrivePermissions.TryGetValue(fileId, out var permissions))
            {
                permissions.RemoveAll(p => p.Type.Equals("anyone", StringComparison.OrdinalIgnoreCase) || p.Type.Equals("domain", StringComparison.OrdinalIgnoreCase));
            }
            RecordDemo(o, "Restrict Drive Sharing", item.Name, user);
            return DemoResult(o, "Restrict Drive sharing");
        }

        if (isMyDrive)
        {
            await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.DriveRestrictSharing);
        }
        var current = await ListPermissionsForRestrictionAsync(o, user, fileId);
        if (!current.Result.Success)
        {
            return current.Result;
        }
        var removable = current.Permissions
            .Where(p => string.Equals(p.Type, "anyone", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(p.Type, "domain", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var failures = new List<string>();
        foreach (var permission in removable)
        {
            var removed = await RemovePermissionForRestrictionAsync(o, user, fileId, permission);
            if (!removed.Success)
            {
                // Failures are labelled by address or domain, or by type when that is blank.
                // Example: a failed removal of domain "example.com" gives "Failed to remove:
                // example.com".
                failures.Add(string.IsNullOrWhiteSpace(permission.Email) ? permission.Type : permission.Email);
            }
        }
        var variant = o.ConnectorType == ConnectorType.GoogleApi ? "Google API" : "GAM";
        var auditAction = "Restrict Drive sharing for file " + fileId;
        // An item with nothing to remove still succeeds, with "Removed 0 public/domain
        // permission(s)."
        var result = failures.Count == 0
            ? new AdministrativeOperationResult(true, 0,
                $"Restricted sharing applied. Removed {removable.Length:N0} public/domain permission(s).",
                "", auditAction, variant)
            : new AdministrativeOperationResult(false, 1, "",
                "Restricted sharing was only partially applied. Failed to remove: " + string.Join(", ", failures),
                auditAction, variant);
        await _history.RecordAsync("Restrict Drive Sharing", o, AuditTarget(fileId, auditTargetName), user, result);
        return result;
    }

    /// <summary>
    /// Moves an item to the trash or restores it. For My Drive items the guard uses the
    /// files-change restriction. Demo mode fails when the item is not found, and the real path
    /// records history either way.
    /// </summary>
    public async Task<AdministrativeOperationResult> SetTrashedAsync(OrganizationProfile o, string user, string fileId, bool trashed, bool isMyDrive = true, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var item = DemoModeRuntime.ForOrganization(o.Domain).DriveItems.FirstOrDefault(x => x.Id == fileId);
            if (item == null)
            {
                return DemoFailure(o, "Update Drive item", "The simulated item was not found.");
            }
            item.Trashed = trashed;
            RecordDemo(o, trashed ? "Trash Drive File" : "Restore Drive File", item.Name, user);
            return DemoResult(o, trashed ? "Trash Drive item" : "Restore Drive item");
        }

        if (isMyDrive)
        {
            await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.DriveFilesChange);
        }
        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // An anonymous object with one property becomes the PATCH body { trashed: true/false
            // }.
            var r = await _api.SendAsync(o, user, new HttpMethod("PATCH"), "files/" + E(fileId) + "?supportsAllDrives=true", new { trashed });
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(o, ["user", user, "update", "drivefile", fileId, "trashed", trashed ? "true" : "false"]);
        }
        await _history.RecordAsync(trashed ? "Trash Drive File" : "Restore Drive File", o, AuditTarget(fileId, auditTargetName), user, result);
        return result;
    }

    /// <summary>
    /// Lists Shared Drives whose names contain search. On the API path the search runs on the
    /// server and results come 100 per page; on the GAM path all drives are fetched and filtered
    /// locally, case-insensitively.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceSharedDrive> Drives, AdministrativeOperationResult Result)> ListSharedDrivesAsync(OrganizationProfile o, string userFilter, string search)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable(false);
            var demoDrives = DemoModeRuntime.ForOrganization(o.Domain).SharedDrives
                .Where(item => string.IsNullOrWhiteSpace(search) || item.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return (demoDrives, DemoResult(o, "List Shared Drives"));
        }

        var requestedUser = userFilter.Trim();
        var requestedSearch = search.Trim();
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // All-drive enumeration is an admin operation. Honor a typed principal, otherwise default to the
            // connector's configured administrator and request domain-admin access explicitly.
            var adminAccount = string.IsNullOrWhiteSpace(requestedUser)
                ? o.GoogleApi.AdministratorEmail.Trim()
                : requestedUser;
            // Neither a typed user nor a configured administrator is available, so a failure (exit
            // code -1) is returned without a call.
            if (string.IsNullOrWhiteSpace(adminAccount))
            {
                return ([], new AdministrativeOperationResult(false, -1, "", "An API administrator email is required to search all Shared Drives.", "List Shared Drives", "Google API"));
            }
            // Only single quotes are escaped here. Example: "Finance" becomes "&q=" followed by
            // the encoded "name contains 'Finance'".
            var filter = requestedSearch.Length > 0
                ? "&q=" + E("name contains '" +
                             requestedSearch.Replace("'", "\\'") + "'")
                : "";
            // Domain-admin access is requested only when the configured administrator is used;
            // with a typed user the request runs as that principal.
            var useDomainAdminAccess = string.IsNullOrWhiteSpace(requestedUser)
                ? "&useDomainAdminAccess=true"
                : "";
            var collected = new List<WorkspaceSharedDrive>();
            AdministrativeOperationResult lastResult;
            var pageToken = "";
            do
            {
            var r = await _api.SendAsync(
                o,
                adminAccount,
                HttpMethod.Get,
                "drives?pageSize=100&fields=nextPageToken,drives(id,name,createdTime,hidden)"
                + filter
                + useDomainAdminAccess
                + (pageToken.Length > 0 ? "&pageToken=" + E(pageToken) : ""));
            // V turns JSON booleans into text, so Hidden holds "True" or "False", while demo
            // drives use "false".
            var drives = r.Doc?.RootElement.TryGetProperty("drives", out var items) == true
                ? items.EnumerateArray().Select(d => new WorkspaceSharedDrive(
                    V(d, "id"), V(d, "name"), V(d, "createdTime"),
                    V(d, "hidden"))).ToArray()
                : [];
            // Same paging rule as the folder listing: stop on failure or when no token remains,
            // and keep the pages already collected.
            pageToken = r.Doc is null ? "" : V(r.Doc.RootElement, "nextPageToken");
            r.Doc?.Dispose();
            collected.AddRange(drives);
            lastResult = r.Result;
            } while (lastResult.Success && pageToken.Length > 0);
            return (collected, lastResult);
        }

        // Without a typed user the command starts at "print", so GAM runs under its own configured
        // account.
        var args = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedUser))
        {
            args.Add("user");
            args.Add(requestedUser);
        }
        args.Add("print");
        args.Add("shareddrives");
        args.Add("fields");
        args.Add("id,name,createdtime,hidden");
        var gam = await _gam.RunAsync(o, args);
        var gamDrives = gam.Success
            ? Rows(gam.StandardOutput)
                .Select(x => new WorkspaceSharedDrive(
                    G(x, "id"),
                    G(x, "name"),
                    G(x, "createdTime"),
                    G(x, "hidden")))
                .Where(x => x.Id.Length > 0
                            && (requestedSearch.Length == 0
                                || x.Name.Contains(requestedSearch,
                                                  StringComparison.OrdinalIgnoreCase)))
                .ToArray()
            : [];
        return (gamDrives, gam);
    }

    /// <summary>
    /// Creates a Shared Drive under the acting user. Each API call sends a new requestId GUID, so
    /// repeated calls are never treated as the same create. History uses the drive name as its
    /// target.
    /// </summary>
    public async Task<AdministrativeOperationResult> CreateSharedDriveAsync(OrganizationProfile o, string user, string name)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            DemoModeRuntime.ForOrganization(o.Domain).SharedDrives.Add(new WorkspaceSharedDrive("DEMO-SD-" + Guid.NewGuid().ToString("N").Substring(0, 8), name, DateTimeOffset.Now.ToString("O"), "false"));
            RecordDemo(o, "Create Shared Drive", name, user);
            return DemoResult(o, "Create Shared Drive");
        }

        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var r = await _api.SendAsync(o, user, HttpMethod.Post, $"drives?requestId={Guid.NewGuid()}", new { name });
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(o, ["user", user, "create", "shareddrive", name]);
        }
        await _history.RecordAsync("Create Shared Drive", o, name, user, result);
        return result;
    }

    /// <summary>
    /// The file PATCH sends supportsAllDrives, like the other file updates here. The
    /// audit records the old name as the target and the new name as the detail.
    /// </summary>
    public async Task<AdministrativeOperationResult> RenameItemAsync(OrganizationProfile o, string user, string id, string name, string currentName = "")
    {
        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // Same PATCH form as trashing, with { name } as the body.
            var r = await _api.SendAsync(o, user, new HttpMethod("PATCH"), "files/" + E(id) + "?supportsAllDrives=true", new { name });
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(o, ["user", user, "update", "drivefile", id, "name", name]);
        }
        await _history.RecordAsync("Rename Drive Item", o, AuditTarget(id, currentName), name, result);
        return result;
    }

    /// <summary>
    /// Renames a Shared Drive through drives/{id} rather than files/{id}. Demo mode replaces the
    /// stored record with a renamed copy, and its history target is currentName when given,
    /// otherwise the ID.
    /// </summary>
    public async Task<AdministrativeOperationResult> RenameSharedDriveAsync(OrganizationProfile o, string user, string id, string name, string currentName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoModeRuntime.ForOrganization(o.Domain);
            int index = state.SharedDrives.FindIndex(x => x.Id == id);
            if (index < 0)
            {
                return DemoFailure(o, "Rename Shared Drive", "The simulated Shared Drive was not found.");
            }
            state.SharedDrives[index] = state.SharedDrives[index] with { Name = name };
            RecordDemo(o, "Rename Shared Drive", string.IsNullOrWhiteSpace(currentName) ? id : currentName, name);
            return DemoResult(o, "Rename Shared Drive");
        }

        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var r = await _api.SendAsync(o, user, new HttpMethod("PATCH"), "drives/" + E(id), new { name });
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(o, ["user", user, "update", "shareddrive", id, "name", name]);
        }
        await _history.RecordAsync("Rename Shared Drive", o, AuditTarget(id, currentName), name, result);
        return result;
    }

    /// <summary>
    /// Deletes a Shared Drive by ID. Demo mode also removes every simulated item that belonged to
    /// it; on the real path the connector decides what happens to contents.
    /// </summary>
    public async Task<AdministrativeOperationResult> DeleteSharedDriveAsync(OrganizationProfile o, string user, string id, string auditTargetName = "")
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoModeRuntime.ForOrganization(o.Domain);
            state.SharedDrives.RemoveAll(x => x.Id == id);
            state.DriveItems.RemoveAll(x => x.SharedDriveId == id);
            RecordDemo(o, "Delete Shared Drive", AuditTarget(id, auditTargetName), user);
            return DemoResult(o, "Delete Shared Drive");
        }

        AdministrativeOperationResult result;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var r = await _api.SendAsync(o, user, HttpMethod.Delete, "drives/" + E(id));
            r.Doc?.Dispose();
            result = r.Result;
        }
        else
        {
            result = await _gam.RunAsync(o, ["user", user, "delete", "shareddrive", id]);
        }
        await _history.RecordAsync("Delete Shared Drive", o, AuditTarget(id, auditTargetName), user, result);
        return result;
    }

        /// <summary>
        /// Builds one browser row from an API file element using the same Restricted and Limited
        /// Access rules as the listing in ListFolderChildrenCoreAsync: "Hidden" when not permitted,
        /// "N/A" for non-folders.
        /// </summary>
        private static WorkspaceDriveBrowserItem BrowserItem(JsonElement file, bool includePermissionState, bool includeLimitedState)
        {
            var driveFile = File(file);
            bool shared = file.TryGetProperty("permissions", out var permissions)
                && permissions.ValueKind == JsonValueKind.Array
                && permissions.EnumerateArray().Any(permission =>
                {
                    string type = V(permission, "type");
                    return string.Equals(type, "anyone", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "domain", StringComparison.OrdinalIgnoreCase);
                });
            string restricted = !includePermissionState ? "Hidden" : shared ? "No" : "Yes";
            string limited;
            if (!includeLimitedState)
            {
                limited = "Hidden";
            }
            else if (!string.Equals(driveFile.MimeType, "application/vnd.google-apps.folder", StringComparison.OrdinalIgnoreCase))
            {
                limited = "N/A";
            }
            else
            {
                limited = file.TryGetProperty("inheritedPermissionsDisabled", out var disabled) && disabled.ValueKind == JsonValueKind.True ? "On" : "Off";
            }
            return new WorkspaceDriveBrowserItem(driveFile.Id, driveFile.Name, driveFile.MimeType, driveFile.Owner, driveFile.Modified, driveFile.WebLink, driveFile.Trashed, restricted, limited);
        }

        /// <summary>
        /// Successful simulated result, with exit code 0 and a connector label of "Simulated " plus
        /// the profile's display name.
        /// </summary>
        private static AdministrativeOperationResult DemoResult(OrganizationProfile organization, string operation)
        {
            return new AdministrativeOperationResult(true, 0, operation + " completed in isolated Demo state.", "", operation, "Simulated " + organization.ConnectorDisplayName);
        }

        /// <summary>
        /// Failed simulated result, with exit code 1 and the message placed in the error text.
        /// </summary>
        private static AdministrativeOperationResult DemoFailure(OrganizationProfile organization, string operation, string message)
        {
            return new AdministrativeOperationResult(false, 1, "", message, operation, "Simulated " + organization.ConnectorDisplayName);
        }

        /// <summary>
        /// Inserts at index 0 so the simulated history lists the newest entry first. Demo entries
        /// are always recorded as successful, with IDs of "DEMO-DRIVE-" plus ten upper-case hex
        /// characters.
        /// </summary>
        private static void RecordDemo(OrganizationProfile organization, string action, string target, string summary)
        {
            DemoModeRuntime.ForOrganization(organization.Domain).History.Insert(0, new AdministrativeHistoryRecord
            {
                EventId = "DEMO-DRIVE-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(),
                Timestamp = DateTimeOffset.Now,
                Organization = organization.DisplayName,
                ActorDisplayName = DemoModeRuntime.ActorDisplayName,
                ActorEmail = DemoModeRuntime.ActorEmail,
                Action = action,
                Target = target,
                Summary = summary,
                Connector = "Drive (simulated)",
                Success = true,
                ExitCode = 0
            });
        }

    /// <summary>
    /// Maps an API file element to a WorkspaceDriveFile. The owner is the first owners entry's
    /// emailAddress, or "" when owners is missing or empty. JsonElement.ToString renders JSON true
    /// as "True", which is why trashed is compared case-insensitively.
    /// </summary>
    private static WorkspaceDriveFile File(JsonElement x)
    {
        var owner = "";
        if (x.TryGetProperty("owners",
                             out var owners) == true &&
            owners.ValueKind == JsonValueKind.Array &&
            owners.GetArrayLength() > 0)
        {
            owner = V(owners[0], "emailAddress");
        }
        return new(
            V(x, "id"),
            V(x, "name"),
            V(x, "mimeType"),
            owner,
            V(x, "modifiedTime"),
            V(x, "webViewLink"),
            V(x, "trashed")
                .Equals("true",
                        StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Stringifies any property value; a missing property gives "". The element must be an object,
    /// or TryGetProperty throws.
    /// </summary>
    private static string V(JsonElement x, string n) =>
        x.TryGetProperty(n, out var v) ? v.ToString() : "";
    /// <summary>
    /// Percent-encodes one value for use as a URL path segment or query value.
    /// </summary>
    private static string E(string x) => Uri.EscapeDataString(x);

    /// <summary>
    /// The default restriction is DriveFilesView; callers pass a stricter one for permission or
    /// Limited Access reads. A protected user throws instead of producing a result.
    /// </summary>
    private static async Task ThrowIfProtectedMyDriveAsync(
        OrganizationProfile organization,
        string user,
        SensitiveUserRestriction restriction = SensitiveUserRestriction
            .DriveFilesView) =>
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            organization,
            user,
            restriction);

    /// <summary>
    /// A blank or null Shared Drive ID means the item is in My Drive.
    /// </summary>
    internal static bool IsMyDriveContext(string? sharedDriveId) =>
        string.IsNullOrWhiteSpace(sharedDriveId);

    /// <summary>
    /// History shows a readable name when one is supplied, after trimming, and falls back to the
    /// ID. Null and whitespace-only names both use the ID.
    /// </summary>
    private static string AuditTarget(string id, string displayName)
    {
        var name = displayName?.Trim() ?? "";
        return name.Length > 0 ? name : id;
    }

    /// <summary>
    /// Returns the value of the first key that exists, even if that value is empty. Example: with
    /// "owners.0.emailAddress" present but blank, "owner" is never consulted.
    /// </summary>
    private static string G(Dictionary<string, string> x, params string[] k)
    {
        foreach (var key in k)
        {
            if (x.TryGetValue(key, out var v))
            {
                return v;
            }
        }
        return "";
    }

    /// <summary>
    /// Treats the first non-empty line as the header row. Output with fewer than two non-empty
    /// lines yields nothing. A row with fewer values than headers lacks the remaining keys, and a
    /// repeated header keeps its last column. Keys and values are trimmed.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> Rows(string csv)
    {
        var lines = csv.Replace("\r\n", "\n")
                       .Split('\n',
                              StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
        {
            yield break;
        }

        var headers = Split(lines[0]);
        for (var i = 1; i < lines.Length; i++)
        {
            var values = Split(lines[i]);
            Dictionary<string, string> row = new(
                StringComparer.OrdinalIgnoreCase);
            for (var j = 0; j < headers.Length && j < values.Length; j++)
            {
                row[headers[j].Trim()] = values[j].Trim();
            }
            yield return row;
        }
    }

    /// <summary>
    /// Splits one CSV line on commas outside quotes. A doubled quote inside quotes becomes one
    /// quote character, and other quotes only toggle the quoted state. Example: a,"b,c","d""e"
    /// yields [a] [b,c] [d"e].
    /// </summary>
    private static string[] Split(string l)
    {
        var output = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < l.Length; i++)
        {
            var c = l[i];
            if (c == '"')
            {
                if (quoted && i + 1 < l.Length && l[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (c == ',' && !quoted)
            {
                output.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // Adds the last field, so an empty line yields one empty field and a trailing comma yields
        // an empty last field.
        output.Add(current.ToString());
        return output.ToArray();
    }
}

/*
 * Drive administration for one organization: listing a user's files, browsing folders, searching a
 * folder tree, reading and changing sharing permissions, switching Limited Access, trashing and
 * restoring items, and managing Shared Drives. When the demo isolation gate is active, the
 * operations read and change the in-memory demo state and write demo history instead of calling
 * out. Otherwise sensitive-user guards may throw before any call, and the organization's connector
 * type picks between Drive REST requests through the API client and GAM command lines, whose CSV
 * output Rows and Split parse. Writes that reach a connector are then recorded in administrative
 * history, whether they succeeded or not. The search and recursive Limited Access removal walk
 * folders breadth-first through ListFolderChildrenCoreAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin
{
    /// <summary>
    /// Stateless apart from its three helpers; every method takes the organization profile and the
    /// acting user, and returns the connector's result instead of throwing on a failed call.
    /// </summary>
    public sealed class DriveAdminService
    {
        /// <summary>
        /// Each service instance creates its own API client, GAM runner and history service;
        /// nothing is injected, so all calls through one instance share these objects.
        /// </summary>
        private readonly GoogleDriveApiClient _api = new GoogleDriveApiClient();
        private readonly GamCommandRunner _gam = new GamCommandRunner();
        private readonly AdministrativeHistoryService _history = new AdministrativeHistoryService();

        /// <summary>
        /// Passed to the search callback after each folder is listed. NewMatches holds only the
        /// items first matched in that folder, FoldersScanned is the visited count including that
        /// folder, and FoldersPending is the queue length, which can include folders already
        /// visited.
        /// </summary>
        public sealed record DriveSearchProgress(IReadOnlyList<WorkspaceDriveBrowserItem> NewMatches, int FoldersScanned, int FoldersPending);

        /// <summary>
        /// Lists one user's files. The demo path keeps only items with no Shared Drive id. The API
        /// path makes a single request of up to 250 items, newest modification first, and the GAM
        /// path filters trashed items after parsing.
        /// </summary>
        public async Task<(IReadOnlyList<WorkspaceDriveFile>, AdministrativeOperationResult)> ListFilesAsync(OrganizationProfile o, string user, string search, bool includeTrashed = false)
        {
            // Demo mode skips the sensitive-user guard and filters the simulated items by name,
            // ignoring case.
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

            // Throws before any connector call when the user is protected for Drive file viewing,
            // so a protected user yields an exception rather than an empty list.
            await ThrowIfProtectedMyDriveAsync(o, user, SensitiveUserRestriction.DriveFilesView);

            AdministrativeOperationResult result;
            WorkspaceDriveFile[] files;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                // Builds a Drive query string. For example, includeTrashed false and search "Q'4"
                // give "trashed = false and name contains 'Q\'4'"; includeTrashed true and a blank
                // search give "", and the q parameter is then left out of the URL.
                string query = (includeTrashed ? "" : "trashed = false")
                    + (search.Trim().Length > 0 ? (includeTrashed ? "" : " and ") + "name contains '" + search.Trim().Replace("'", "\\'") + "'" : "");
                var response = await _api.SendAsync(o, user, HttpMethod.Get,
                    "files?pageSize=250" + (query.Length > 0 ? "&q=" + E(query) : "") + "&fields=files(id,name,mimeType,owners(emailAddress),modifiedTime,webViewLink,trashed)&orderBy=modifiedTime desc",
                    null);
                result = response.Item2;
                // The document is null when the request failed, so a failure yields an empty array
                // alongside the failing result.
                files = response.Item1 != null && response.Item1.RootElement.TryGetProperty("files", out var items)
                    ? items.EnumerateArray().Select(File).ToArray()
                    : Array.Empty<WorkspaceDriveFile>();
                // The document is released only after File has copied every value into strings,
                // since JsonElement values depend on their document.
                response.Item1?.Dispose();
            }
            else
            {
                // GAM gets no trashed filter in its query; trashed rows and rows without an id are
                // removed after parsing instead.
                var args = new List<string> { "user", user, "print", "filelist", "fields", "id,name,mimetype,owners.emailaddress,modifiedtime,webviewlink,trashed" };
                if (search.Trim().Length > 0)
                {
                    args.Add("query");
                    args.Add("name contains '" + search.Trim().Replace("'", "\\'") + "'");
                }
                result = await _gam.RunAsync(o, args);
                // The owner column is looked up under three header spellings in turn, and the
                // first one present wins, even when its value is empty.
                files = result.Success
                    ? Rows(result.StandardOutput)
                        .Select(x => new WorkspaceDriveFile(G(x, "id"), G(x, "name"), G(x, "mimeType"), G(x, "owners.0.emailAddress", "owners.emailAddress", "owner"), G(x, "modifiedTime"), G(x, "webViewLink"), G(x, "trashed").Equals("true", StringComparison.OrdinalIgnoreCase)))
                        .Where(x => x.Id.Length > 0 && (includeTrashed || !x.Trashed))
                        .ToArray()
                    : Array.Empty<WorkspaceDriveFile>();
            }
            return (files, result);
        }

        /// <summary>
        /// Public folder listing: the My Drive guard runs only when isMyDrive is set and demo mode
        /// is off, so Shared Drive folders are listed without a sensitive-user check.
        /// </summary>
        public async Task<(IReadOnlyList<WorkspaceDriveBrowserItem>, AdministrativeOperationResult)> ListFolderChildrenAsync(OrganizationProfile o, string user, string parentId, string sharedDriveId = null, bool includeTrashed = false, bool isMyDrive = false, CancellationToken cancellationToken = default)
        {
            // Demo listing goes straight to the core method, which serves the simulated items.
            if (DemoIsolationGate.IsActive)
            {
                return await ListFolderChildrenCoreAsync(o, user, parentId, sharedDriveId, includeTrashed, cancellationToken);
            }
            if (isMyDrive)
            {
                await ThrowIfProtectedMyDriveAsync(o, user, SensitiveUserRestriction.DriveFilesView);
            }
            return await ListFolderChildrenCoreAsync(o, user, parentId, sharedDriveId, includeTrashed, cancellationToken);
        }

        /// <summary>
        /// Shared listing core used by the public listing, the descendant search and the recursive
        /// Limited Access removal. Every path returns folders first, then names ordered ignoring
        /// case. requiredPermission is only forwarded to the API client or GAM runner.
        /// </summary>
        private async Task<(IReadOnlyList<WorkspaceDriveBrowserItem>, AdministrativeOperationResult)> ListFolderChildrenCoreAsync(OrganizationProfile o, string user, string parentId, string sharedDriveId, bool includeTrashed, CancellationToken cancellationToken = default, OrganizationPermission? requiredPermission = null)
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOperationAvailable(false);
                // A demo item matches on its exact parent id; without a sharedDriveId only items
                // with no Shared Drive id count, otherwise the drive ids must be equal.
                var demoItems = DemoModeRuntime.ForOrganization(o.Domain).DriveItems
                    .Where(item => string.Equals(item.ParentId, parentId, StringComparison.Ordinal)
                        && (string.IsNullOrWhiteSpace(sharedDriveId) ? string.IsNullOrWhiteSpace(item.SharedDriveId) : string.Equals(item.SharedDriveId, sharedDriveId, StringComparison.Ordinal))
                        && (includeTrashed || !item.Trashed))
                    .OrderByDescending(item => item.MimeType == "application/vnd.google-apps.folder")
                    .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(item =>
                    {
                        // The restricted and Limited Access columns become "Hidden" when the
                        // active user lacks the matching view permission, as they do on the API
                        // path.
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

            // Parent query, for example parentId "abc" with includeTrashed false gives "'abc' in
            // parents and trashed = false"; a quote in the id is backslash-escaped.
            string query = "'" + parentId.Replace("'", "\\'") + "' in parents" + (includeTrashed ? "" : " and trashed = false");
            AdministrativeOperationResult result;
            WorkspaceDriveBrowserItem[] items;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                // The two view permissions decide which extra fields are requested. With both
                // granted the field list gains
                // ",inheritedPermissionsDisabled,permissions(type,domain,emailAddress,role)";
                // without them BrowserItem reports "Hidden".
                bool includePermissionState = OrganizationPermissionService.HasActivePermission(OrganizationPermission.DrivePermissionsView);
                bool includeLimitedState = OrganizationPermissionService.HasActivePermission(OrganizationPermission.DriveLimitedAccessView);
                string extraFields = (includeLimitedState ? ",inheritedPermissionsDisabled" : "") + (includePermissionState ? ",permissions(type,domain,emailAddress,role)" : "");
                // A Shared Drive listing has to name the drive and opt in to all-drives support,
                // or the API returns only My Drive items. Without a drive ID the listing still opts
                // in, so a Shared Drive folder reached without it (as in the recursive removal)
                // lists its children.
                string driveParameters = string.IsNullOrWhiteSpace(sharedDriveId) ? "&includeItemsFromAllDrives=true&supportsAllDrives=true" : "&corpora=drive&driveId=" + E(sharedDriveId) + "&includeItemsFromAllDrives=true&supportsAllDrives=true";
                var collected = new List<WorkspaceDriveBrowserItem>();
                // An empty token means the first page; the loop ends when a page fails or returns
                // no nextPageToken.
                string pageToken = "";
                do
                {
                    var response = await _api.SendAsync(o, user, HttpMethod.Get,
                        $"files?pageSize=250&q={E(query)}&fields=nextPageToken,files(id,name,mimeType,owners(emailAddress),modifiedTime,webViewLink,trashed{extraFields})&orderBy=folder,name{driveParameters}" + (pageToken.Length > 0 ? "&pageToken=" + E(pageToken) : ""),
                        null, cancellationToken, requiredPermission);
                    result = response.Item2;
                    // Reset before reading the response, so a missing document or a missing token
                    // ends the loop instead of repeating the last page.
                    pageToken = "";
                    if (response.Item1 != null)
                    {
                        var root = response.Item1.RootElement;
                        if (root.TryGetProperty("files", out var files))
                        {
                            collected.AddRange(files.EnumerateArray().Select(file => BrowserItem(file, includePermissionState, includeLimitedState)));
                        }
                        pageToken = V(root, "nextPageToken");
                    }
                    response.Item1?.Dispose();
                } while (result.Success && pageToken.Length > 0);
                // The merged pages are sorted once more locally, so the whole list, and not each
                // page alone, has folders first, then names ignoring case.
                items = collected
                    .OrderByDescending(f => f.IsFolder)
                    .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            else
            {
                // GAM listings request no permission fields, so both display columns are
                // "Unavailable" whatever the active user's permissions are.
                var args = new List<string> { "user", user, "print", "filelist" };
                // A Shared Drive id is passed as "select shareddriveid <id>" ahead of the query.
                if (!string.IsNullOrWhiteSpace(sharedDriveId))
                {
                    args.Add("select");
                    args.Add("shareddriveid");
                    args.Add(sharedDriveId);
                }
                args.Add("query");
                args.Add(query);
                args.Add("fields");
                args.Add("id,name,mimetype,owners.emailaddress,modifiedtime,webviewlink,trashed");
                result = await _gam.RunAsync(o, args, cancellationToken, requiredPermission);
                items = result.Success
                    ? Rows(result.StandardOutput)
                        .Select(x => new WorkspaceDriveBrowserItem(G(x, "id"), G(x, "name"), G(x, "mimeType"), G(x, "owners.0.emailAddress", "owners.emailAddress", "owner"), G(x, "modifiedTime"), G(x, "webViewLink"), G(x, "trashed").Equals("true", StringComparison.OrdinalIgnoreCase), "Unavailable", "Unavailable"))
                        .Where(x => x.Id.Length > 0 && (includeTrashed || !x.Trashed))
                        .OrderByDescending(x => x.IsFolder)
                        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                    : Array.Empty<WorkspaceDriveBrowserItem>();
            }
            return (items, result);
        }

        /// <summary>
        /// Turns one API file element into a browser row. Restricted is "No" when any permission
        /// has type anyone or domain, and "Yes" otherwise, including when the permissions array is
        /// missing. Limited Access is "Hidden", "N/A" for non-folders, or "On"/"Off" for folders.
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
            // For example, permissions [user, domain] with view permission give "No"; permissions
            // [user] give "Yes"; no view permission gives "Hidden" whatever the array holds.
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
                // Only a JSON true counts as On; a missing field, false or null reads as Off.
                limited = file.TryGetProperty("inheritedPermissionsDisabled", out var disabled) && disabled.ValueKind == JsonValueKind.True ? "On" : "Off";
            }
            return new WorkspaceDriveBrowserItem(driveFile.Id, driveFile.Name, driveFile.MimeType, driveFile.Owner, driveFile.Modified, driveFile.WebLink, driveFile.Trashed, restricted, limited);
        }

        /// <summary>
        /// Breadth-first name search below rootFolderId; the root's own name is never tested, only
        /// its descendants. It stops after 2000 listed folders or 5000 matches and sets the
        /// returned flag. A failed listing returns the matches so far, in the order found, with the
        /// failing result.
        /// </summary>
        public async Task<(IReadOnlyList<WorkspaceDriveBrowserItem>, AdministrativeOperationResult, bool)> SearchDescendantsAsync(OrganizationProfile o, string user, string rootFolderId, string sharedDriveId, string search, bool includeTrashed = false, bool isMyDrive = false, Func<DriveSearchProgress, CancellationToken, Task> progress = null, CancellationToken cancellationToken = default)
        {
            // A null search is treated as empty; for example " a " trims to "a" and throws
            // ArgumentException before any listing.
            string query = (search ?? string.Empty).Trim();
            if (query.Length < 2)
            {
                throw new ArgumentException("Enter at least two characters to search file and folder names.", nameof(search));
            }
            // The guard runs once for the whole walk, not per folder, because the walk uses the
            // core listing, which has no guard.
            if (isMyDrive && !DemoIsolationGate.IsActive)
            {
                await ThrowIfProtectedMyDriveAsync(o, user, SensitiveUserRestriction.DriveFilesView);
            }

            // The queue holds folder ids still to list; the root is listed first.
            var queue = new Queue<string>();
            queue.Enqueue(rootFolderId);
            // Folders reached twice are listed only once.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var matches = new List<WorkspaceDriveBrowserItem>();
            // Holds matched ids so that an item seen twice is reported once in both the final list
            // and the progress batches.
            var matchingIds = new HashSet<string>(StringComparer.Ordinal);
            bool truncated = false;
            while (queue.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked before each dequeue, so after 2000 folders have been listed the walk
                // ends even when folders are still queued.
                if (visited.Count >= 2000 || matches.Count >= 5000)
                {
                    truncated = true;
                    break;
                }
                string folderId = queue.Dequeue();
                if (!visited.Add(folderId))
                {
                    continue;
                }
                // Every level is listed with the same sharedDriveId as the root.
                var children = await ListFolderChildrenCoreAsync(o, user, folderId, sharedDriveId, includeTrashed, cancellationToken);
                if (!children.Item2.Success)
                {
                    return (matches, children.Item2, truncated);
                }
                var newMatches = new List<WorkspaceDriveBrowserItem>();
                foreach (var item in children.Item1)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Matching is a substring test that ignores case; for example "plan" matches
                    // "Q3 Plan.xlsx".
                    if (item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && matchingIds.Add(item.Id))
                    {
                        matches.Add(item);
                        newMatches.Add(item);
                    }
                    // Folders are queued whether or not their own name matched, so matching
                    // folders are both reported and searched.
                    if (item.IsFolder)
                    {
                        queue.Enqueue(item.Id);
                    }
                    // Stops scanning this folder at the match cap; the progress callback still
                    // runs for it, and the next loop pass exits on the cap.
                    if (matches.Count >= 5000)
                    {
                        truncated = true;
                        break;
                    }
                }
                if (progress != null)
                {
                    // The callback is awaited before the next folder is listed, so a slow callback
                    // slows the walk, and an exception it throws ends the search.
                    await progress(new DriveSearchProgress(newMatches, visited.Count, queue.Count), cancellationToken);
                }
            }

            // A synthetic successful result with exit code 0 summarizes the counts; the connector
            // label only reflects the organization's connector type.
            var result = new AdministrativeOperationResult(true, 0,
                $"Searched {visited.Count:N0} folder(s) and found {matches.Count:N0} matching item(s)." + (truncated ? " Results were capped for safety." : ""),
                "", "Search current Drive folder and descendants",
                o.ConnectorType == OrganizationConnectorType.GoogleApi ? "Google API" : "GAM");
            // Keeps the first item per id and sorts folders first, then names ignoring case, like
            // the listings.
            var ordered = matches
                .GroupBy(item => item.Id, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(item => item.IsFolder)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return (ordered, result, truncated);
        }

        /// <summary>
        /// Reads a single item's Limited Access state and what can be changed. It returns null for
        /// a demo id not found, for GAM organizations, and for a failed request. isMyDrive defaults
        /// to true, so the guard runs unless the caller says otherwise.
        /// </summary>
        public async Task<DriveItemAccessState> GetItemAccessStateAsync(OrganizationProfile o, string user, string fileId, bool isMyDrive = true)
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOperationAvailable(false);
                var item = DemoModeRuntime.ForOrganization(o.Domain).DriveItems.FirstOrDefault(x => x.Id == fileId);
                // Demo items report both capabilities as true, so a simulated folder can always be
                // toggled.
                return item == null ? null : new DriveItemAccessState(item.Id, item.Name, item.MimeType == "application/vnd.google-apps.folder", item.LimitedAccess, true, true);
            }
            if (isMyDrive)
            {
                await ThrowIfProtectedMyDriveAsync(o, user, SensitiveUserRestriction.DriveLimitedAccessView);
            }
            if (o.ConnectorType != OrganizationConnectorType.GoogleApi)
            {
                return null;
            }

            // supportsAllDrives lets the lookup reach Shared Drive items; the request names
            // DriveLimitedAccessView as its required permission.
            var response = await _api.SendAsync(o, user, HttpMethod.Get,
                "files/" + E(fileId) + "?supportsAllDrives=true&fields=id,name,mimeType,inheritedPermissionsDisabled,capabilities(canDisableInheritedPermissions,canEnableInheritedPermissions)",
                null, default, OrganizationPermission.DriveLimitedAccessView);
            // A failed call and a missing document are treated alike, and the document is released
            // before returning.
            if (!response.Item2.Success || response.Item1 == null)
            {
                response.Item1?.Dispose();
                return null;
            }
            var root = response.Item1.RootElement;
            // Only JSON true counts for each flag; missing fields or a missing capabilities object
            // give false.
            bool limitedAccess = root.TryGetProperty("inheritedPermissionsDisabled", out var disabled) && disabled.ValueKind == JsonValueKind.True;
            bool canDisable = false;
            bool canEnable = false;
            if (root.TryGetProperty("capabilities", out var capabilities))
            {
                canDisable = capabilities.TryGetProperty("canDisableInheritedPermissions", out var disableCapability) && disableCapability.ValueKind == JsonValueKind.True;
                canEnable = capabilities.TryGetProperty("canEnableInheritedPermissions", out var enableCapability) && enableCapability.ValueKind == JsonValueKind.True;
            }
            // The state is built before Dispose, because the JsonElement values become unusable
            // once their document is disposed.
            var state = new DriveItemAccessState(V(root, "id"), V(root, "name"), string.Equals(V(root, "mimeType"), "application/vnd.google-apps.folder", StringComparison.OrdinalIgnoreCase), limitedAccess, canDisable, canEnable);
            response.Item1.Dispose();
            return state;
        }

        /// <summary>
        /// Switches Limited Access on one folder. The sensitive-user guard always runs here, since
        /// there is no isMyDrive flag. GAM organizations get a failure result with exit code 1,
        /// before any request and without a history entry.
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
                // The demo path changes the shared simulated item in place, so later demo listings
                // and GetItemAccessStateAsync see the new value.
                item.LimitedAccess = enabled;
                RecordDemo(o, enabled ? "Enable Drive Limited Access" : "Disable Drive Limited Access", item.Name, user);
                return DemoResult(o, "Set Limited Access");
            }

            await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.DriveLimitedAccessChange, default);
            if (o.ConnectorType != OrganizationConnectorType.GoogleApi)
            {
                return new AdministrativeOperationResult(false, 1, "", "Limited Access is unavailable for GAM organizations.", $"Set Limited Access={enabled} for {folderId}", "GAM");
            }

            // PATCH with a one-property body carrying the flag, and DriveLimitedAccessChange named
            // as the required permission.
            var response = await _api.SendAsync(o, user, new HttpMethod("PATCH"),
                "files/" + E(folderId) + "?supportsAllDrives=true",
                new { inheritedPermissionsDisabled = enabled }, default, OrganizationPermission.DriveLimitedAccessChange);
            response.Item1?.Dispose();
            // The history entry is written with the result, success or not, and uses the display
            // name as target when one is given.
            await _history.RecordAsync(enabled ? "Enable Drive Limited Access" : "Disable Drive Limited Access", o, AuditTarget(folderId, auditTargetName), user, response.Item2);
            return response.Item2;
        }

        /// <summary>
        /// Applies one Limited Access value to many folders, one after another. Blank ids are
        /// dropped and duplicates merged. Each folder writes its own history entry, and a guard
        /// exception ends the loop. For example, 3 ids with 1 failure give "Updated 2 of 3 selected
        /// folder(s); 1 failed." and a false success flag.
        /// </summary>
        public async Task<DriveBatchOperationResult> SetLimitedAccessForSelectedFoldersAsync(OrganizationProfile o, string user, IEnumerable<string> folderIds, bool enabled)
        {
            // The connector check comes before any folder is touched, so no folder is changed for
            // GAM organizations.
            if (o.ConnectorType != OrganizationConnectorType.GoogleApi)
            {
                return new DriveBatchOperationResult(false, 0, 0, "Limited Access is unavailable for GAM organizations.");
            }
            string[] ids = folderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            int failed = 0;
            foreach (string id in ids)
            {
                if (!(await SetLimitedAccessAsync(o, user, id, enabled)).Success)
                {
                    failed++;
                }
            }
            return new DriveBatchOperationResult(failed == 0, ids.Length, failed,
                failed == 0
                    ? $"Updated Limited Access on {ids.Length:N0} selected folder(s)."
                    : $"Updated {ids.Length - failed:N0} of {ids.Length:N0} selected folder(s); {failed:N0} failed.");
        }

        /// <summary>
        /// Turns Limited Access off on each root folder and on every folder below it,
        /// breadth-first, with no limit on depth or count. Trashed folders are not listed, so their
        /// subtrees are skipped. The failure count counts operations: a folder whose listing and
        /// update both fail adds 1 to processed and 2 to failed.
        /// </summary>
        public async Task<DriveBatchOperationResult> RemoveLimitedAccessRecursivelyAsync(OrganizationProfile o, string user, IEnumerable<string> rootFolderIds)
        {
            if (o.ConnectorType != OrganizationConnectorType.GoogleApi)
            {
                return new DriveBatchOperationResult(false, 0, 0, "Limited Access is unavailable for GAM organizations.");
            }
            // The queue is seeded with the distinct, non-blank roots; visited keeps a folder
            // reached twice from being listed or updated twice.
            var queue = new Queue<string>(rootFolderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal));
            var visited = new HashSet<string>(StringComparer.Ordinal);
            int processed = 0;
            int failed = 0;
            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                if (!visited.Add(id))
                {
                    continue;
                }
                // A listing failure is counted, but the folder is still updated; only its children
                // go unvisited.
                var children = await ListFolderChildrenCoreAsync(o, user, id, null, false, default, OrganizationPermission.DriveLimitedAccessChange);
                if (children.Item2.Success)
                {
                    foreach (var folder in children.Item1.Where(item => item.IsFolder))
                    {
                        queue.Enqueue(folder.Id);
                    }
                }
                else
                {
                    failed++;
                }
                // No display name is passed, so these history entries name the folder by its id.
                var result = await SetLimitedAccessAsync(o, user, id, false);
                processed++;
                if (!result.Success)
                {
                    failed++;
                }
            }
            return new DriveBatchOperationResult(failed == 0, processed, failed,
                failed == 0
                    ? $"Removed Limited Access from {processed:N0} folder(s), including descendants."
                    : $"Processed {processed:N0} folder(s); {failed:N0} operation(s) failed.");
        }

        /// <summary>
        /// Lists the sharing permissions of one item. The demo path returns a copy of the simulated
        /// list, or an empty one when the id has none. The API path reads a single response; for
        /// domain grants, where emailAddress is blank, the domain is shown as the email.
        /// </summary>
        public async Task<(IReadOnlyList<WorkspaceDrivePermission>, AdministrativeOperationResult)> ListPermissionsAsync(OrganizationProfile o, string user, string id, bool isMyDrive = true)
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
                await ThrowIfProtectedMyDriveAsync(o, user, SensitiveUserRestriction.DrivePermissionsView);
            }

            AdministrativeOperationResult result;
            WorkspaceDrivePermission[] permissions;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, HttpMethod.Get,
                    "files/" + E(id) + "/permissions?fields=permissions(id,type,emailAddress,domain,role,displayName)&supportsAllDrives=true",
                    null);
                result = response.Item2;
                permissions = response.Item1 != null && response.Item1.RootElement.TryGetProperty("permissions", out var items)
                    ? items.EnumerateArray()
                        .Select(p => new WorkspaceDrivePermission(V(p, "id"), V(p, "type"), string.IsNullOrWhiteSpace(V(p, "emailAddress")) ? V(p, "domain") : V(p, "emailAddress"), V(p, "role"), V(p, "displayName")))
                        .ToArray()
                    : Array.Empty<WorkspaceDrivePermission>();
                response.Item1?.Dispose();
            }
            else
            {
                // oneitemperrow makes GAM print one CSV row per permission, and
                // ParseGamDrivePermissionsCsv reads those rows.
                result = await _gam.RunAsync(o, ["user", user, "print", "drivefileacls", id, "oneitemperrow", "fields", "id,type,emailaddress,role,displayname"]);
                permissions = result.Success ? ParseGamDrivePermissionsCsv(result.StandardOutput) : Array.Empty<WorkspaceDrivePermission>();
            }
            return (permissions, result);
        }

        /// <summary>
        /// Grants access on an item, or transfers ownership when transfer is set. The acting user
        /// is guarded only for My Drive items. A user-type grantee is guarded with
        /// DrivePermissionsChange on My Drive and SharedDriveMembershipChange otherwise. Group,
        /// domain and anyone grantees get no guard check.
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
                // The demo path replaces any existing grant with the same type and email, ignoring
                // case, so adding twice leaves one entry with the newer role.
                permissions.RemoveAll(x => x.Type.Equals(type, StringComparison.OrdinalIgnoreCase) && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                permissions.Add(new WorkspaceDrivePermission("DEMO-PERM-" + Guid.NewGuid().ToString("N").Substring(0, 8), type, email, role, email));
                RecordDemo(o, transfer ? "Transfer Drive File Ownership" : "Add Drive Permission", AuditTarget(id, auditTargetName), email);
                return DemoResult(o, "Add Drive permission");
            }

            var guard = SensitiveUserProtectionGuard.CreateConfigured();
            if (isMyDrive)
            {
                await guard.ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.DrivePermissionsChange, default);
            }
            if (isMyDrive && string.Equals(type, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(email))
            {
                await guard.ThrowIfProtectedAsync(o, email, SensitiveUserRestriction.DrivePermissionsChange, default);
            }
            if (!isMyDrive && string.Equals(type, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(email))
            {
                await guard.ThrowIfProtectedAsync(o, email, SensitiveUserRestriction.SharedDriveMembershipChange, default);
            }

            AdministrativeOperationResult result;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                // Notification email is requested only for user and group grants, since domain and
                // anyone grants have no single recipient.
                bool notify = string.Equals(type, "user", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "group", StringComparison.OrdinalIgnoreCase);
                // For example, type "user" with transfer set gives
                // "supportsAllDrives=true&sendNotificationEmail=true&transferOwnership=true".
                string parameters = "supportsAllDrives=true" + (notify ? "&sendNotificationEmail=true" : "") + (transfer ? "&transferOwnership=true" : "");
                var response = await _api.SendAsync(o, user, HttpMethod.Post, "files/" + E(id) + "/permissions?" + parameters, GooglePermissionPayload(type, email, role));
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, GamAddPermissionArguments(user, id, type, email, role, transfer));
            }
            // The history summary is the grantee value, which for a domain grant is the domain
            // name.
            await _history.RecordAsync(transfer ? "Transfer Drive File Ownership" : "Add Drive Permission", o, AuditTarget(id, auditTargetName), email, result);
            return result;
        }

        /// <summary>
        /// Builds the permission body. The value goes under "domain" for domain grants and under
        /// "emailAddress" for user and group grants; for any other type, such as anyone, the body
        /// holds only type and role.
        /// </summary>
        private static Dictionary<string, string> GooglePermissionPayload(string type, string value, string role)
        {
            var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "type", type }, { "role", role } };
            if (string.Equals(type, "domain", StringComparison.OrdinalIgnoreCase))
            {
                payload["domain"] = value;
            }
            else if (string.Equals(type, "user", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "group", StringComparison.OrdinalIgnoreCase))
            {
                payload["emailAddress"] = value;
            }
            return payload;
        }

        /// <summary>
        /// For example, ("u", "f", "anyone", "", "reader", false) gives "user u add drivefileacl f
        /// anyone role reader": anyone takes no value. Only user grants add sendemail, and transfer
        /// appends transferownership.
        /// </summary>
        private static string[] GamAddPermissionArguments(string user, string fileId, string type, string value, string role, bool transfer)
        {
            var args = new List<string> { "user", user, "add", "drivefileacl", fileId, type };
            if (!string.Equals(type, "anyone", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(value);
            }
            args.Add("role");
            args.Add(role);
            if (string.Equals(type, "user", StringComparison.OrdinalIgnoreCase))
            {
                args.Add("sendemail");
            }
            if (transfer)
            {
                args.Add("transferownership");
            }
            return args.ToArray();
        }

        /// <summary>
        /// GAM selects a permission by "id:&lt;id&gt;" when its id is known; without an id it uses
        /// "anyone" for anyone grants and the email or domain for the rest.
        /// </summary>
        private static string GamPermissionSelector(WorkspaceDrivePermission permission)
        {
            if (string.IsNullOrWhiteSpace(permission.Id))
            {
                return string.Equals(permission.Type, "anyone", StringComparison.OrdinalIgnoreCase) ? "anyone" : permission.Email;
            }
            return "id:" + permission.Id;
        }

        /// <summary>
        /// Deletes one permission. The guards follow the same rules as AddPermissionAsync. The API
        /// path deletes by p.Id, while GAM uses GamPermissionSelector and can work without an id.
        /// </summary>
        public async Task<AdministrativeOperationResult> RemovePermissionAsync(OrganizationProfile o, string user, string fileId, WorkspaceDrivePermission p, bool isMyDrive = true, string auditTargetName = "")
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                if (DemoModeRuntime.ForOrganization(o.Domain).DrivePermissions.TryGetValue(fileId, out var permissions))
                {
                    // The demo path removes by id and records history even when the file has no
                    // simulated permissions.
                    permissions.RemoveAll(x => x.Id == p.Id);
                }
                RecordDemo(o, "Remove Drive Permission", AuditTarget(fileId, auditTargetName), p.Email);
                return DemoResult(o, "Remove Drive permission");
            }

            var guard = SensitiveUserProtectionGuard.CreateConfigured();
            if (isMyDrive)
            {
                await guard.ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.DrivePermissionsChange, default);
            }
            if (isMyDrive && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Email))
            {
                await guard.ThrowIfProtectedAsync(o, p.Email, SensitiveUserRestriction.DrivePermissionsChange, default);
            }
            if (!isMyDrive && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Email))
            {
                await guard.ThrowIfProtectedAsync(o, p.Email, SensitiveUserRestriction.SharedDriveMembershipChange, default);
            }

            AdministrativeOperationResult result;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, HttpMethod.Delete, $"files/{E(fileId)}/permissions/{E(p.Id)}?supportsAllDrives=true", null);
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, ["user", user, "delete", "drivefileacl", fileId, GamPermissionSelector(p)]);
            }
            await _history.RecordAsync("Remove Drive Permission", o, AuditTarget(fileId, auditTargetName), p.Email, result);
            return result;
        }

        /// <summary>
        /// Changes the role of one permission, with the same guard rules as adding one; the history
        /// summary reads "email=role".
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
                        // The record is replaced with a copy carrying the new role, since a with
                        // expression leaves the original unchanged.
                        permissions[index] = p with { Role = role };
                    }
                }
                RecordDemo(o, "Update Drive Permission", AuditTarget(fileId, auditTargetName), p.Email + "=" + role);
                return DemoResult(o, "Update Drive permission");
            }

            var guard = SensitiveUserProtectionGuard.CreateConfigured();
            if (isMyDrive)
            {
                await guard.ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.DrivePermissionsChange, default);
            }
            if (isMyDrive && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Email))
            {
                await guard.ThrowIfProtectedAsync(o, p.Email, SensitiveUserRestriction.DrivePermissionsChange, default);
            }
            if (!isMyDrive && string.Equals(p.Type, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Email))
            {
                await guard.ThrowIfProtectedAsync(o, p.Email, SensitiveUserRestriction.SharedDriveMembershipChange, default);
            }

            AdministrativeOperationResult result;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, new HttpMethod("PATCH"), $"files/{E(fileId)}/permissions/{E(p.Id)}?supportsAllDrives=true", new { role });
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, ["user", user, "update", "drivefileacl", fileId, GamPermissionSelector(p), "role", role]);
            }
            await _history.RecordAsync("Update Drive Permission", o, AuditTarget(fileId, auditTargetName), p.Email + "=" + role, result);
            return result;
        }

        /// <summary>
        /// Removes every anyone and domain grant from an item. Each removal goes through
        /// RemovePermissionAsync, which runs its own guards and writes its own history entry, and
        /// then one summary entry is recorded. With nothing to remove the result is still a
        /// success: "Removed 0 public/domain permission(s)."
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
                // In the demo, the Restricted flag is set even when no simulated permission list
                // exists.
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
                await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.DriveRestrictSharing, default);
            }
            // Listing runs ListPermissionsAsync's own DrivePermissionsView guard on My Drive, so a
            // user allowed to restrict but not to view permissions still gets an exception.
            var current = await ListPermissionsAsync(o, user, fileId, isMyDrive);
            if (!current.Item2.Success)
            {
                // A failed listing returns without removing anything and without a summary history
                // entry.
                return current.Item2;
            }
            var removable = current.Item1
                .Where(p => string.Equals(p.Type, "anyone", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Type, "domain", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            var failures = new List<string>();
            foreach (var permission in removable)
            {
                // Removal failures don't stop the loop. Each failure is named by its email or, for
                // anyone grants, by its type; for example "Failed to remove: anyone, example.org".
                if (!(await RemovePermissionAsync(o, user, fileId, permission, isMyDrive)).Success)
                {
                    failures.Add(string.IsNullOrWhiteSpace(permission.Email) ? permission.Type : permission.Email);
                }
            }
            string connector = o.ConnectorType == OrganizationConnectorType.GoogleApi ? "Google API" : "GAM";
            string command = "Restrict Drive sharing for file " + fileId;
            var result = failures.Count == 0
                ? new AdministrativeOperationResult(true, 0, $"Restricted sharing applied. Removed {removable.Length:N0} public/domain permission(s).", "", command, connector)
                : new AdministrativeOperationResult(false, 1, "", "Restricted sharing was only partially applied. Failed to remove: " + string.Join(", ", failures), command, connector);
            await _history.RecordAsync("Restrict Drive Sharing", o, AuditTarget(fileId, auditTargetName), user, result);
            return result;
        }

        /// <summary>
        /// Moves an item to the trash or restores it, with the same guard and history pattern as
        /// the other item writes; GAM receives "true" or "false" as text.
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
                await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(o, user, SensitiveUserRestriction.DriveFilesChange, default);
            }
            AdministrativeOperationResult result;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, new HttpMethod("PATCH"), "files/" + E(fileId) + "?supportsAllDrives=true", new { trashed });
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, ["user", user, "update", "drivefile", fileId, "trashed", trashed ? "true" : "false"]);
            }
            await _history.RecordAsync(trashed ? "Trash Drive File" : "Restore Drive File", o, AuditTarget(fileId, auditTargetName), user, result);
            return result;
        }

        /// <summary>
        /// Lists Shared Drives. With a blank userFilter, the API path lists all of them as the
        /// configured administrator with domain admin access; otherwise it lists the drives visible
        /// to that user. Both strings are trimmed, so neither may be null.
        /// </summary>
        public async Task<(IReadOnlyList<WorkspaceSharedDrive>, AdministrativeOperationResult)> ListSharedDrivesAsync(OrganizationProfile o, string userFilter, string search)
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOperationAvailable(false);
                var demoDrives = DemoModeRuntime.ForOrganization(o.Domain).SharedDrives
                    .Where(item => string.IsNullOrWhiteSpace(search) || item.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                return (demoDrives, DemoResult(o, "List Shared Drives"));
            }

            string filter = userFilter.Trim();
            string requestedSearch = search.Trim();
            AdministrativeOperationResult result;
            WorkspaceSharedDrive[] drives;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                bool allDrives = string.IsNullOrWhiteSpace(filter);
                // The fallback administrator email is trimmed; when it is blank the call fails
                // with exit code -1 before any request.
                string actingUser = allDrives ? o.GoogleApi.AdministratorEmail.Trim() : filter;
                if (string.IsNullOrWhiteSpace(actingUser))
                {
                    result = new AdministrativeOperationResult(false, -1, "", "An API administrator email is required to search all Shared Drives.", "List Shared Drives", "Google API");
                    return (Array.Empty<WorkspaceSharedDrive>(), result);
                }
                // For example, search "Ops" gives q = name contains 'Ops', percent-encoded; a
                // blank search sends no q parameter.
                string queryParameter = requestedSearch.Length > 0 ? "&q=" + E("name contains '" + requestedSearch.Replace("'", "\\'") + "'") : "";
                string adminParameter = allDrives ? "&useDomainAdminAccess=true" : "";
                var collectedDrives = new List<WorkspaceSharedDrive>();
                string pageToken = "";
                do
                {
                    // Pages of 100 drives are requested until a page fails or has no
                    // nextPageToken; hidden comes back as text, such as "True".
                    var response = await _api.SendAsync(o, actingUser, HttpMethod.Get, "drives?pageSize=100&fields=nextPageToken,drives(id,name,createdTime,hidden)" + queryParameter + adminParameter + (pageToken.Length > 0 ? "&pageToken=" + E(pageToken) : ""), null);
                    result = response.Item2;
                    pageToken = "";
                    if (response.Item1 != null)
                    {
                        var root = response.Item1.RootElement;
                        if (root.TryGetProperty("drives", out var items))
                        {
                            collectedDrives.AddRange(items.EnumerateArray()
                                .Select(d => new WorkspaceSharedDrive(V(d, "id"), V(d, "name"), V(d, "createdTime"), V(d, "hidden"))));
                        }
                        pageToken = V(root, "nextPageToken");
                    }
                    response.Item1?.Dispose();
                } while (result.Success && pageToken.Length > 0);
                drives = collectedDrives.ToArray();
            }
            else
            {
                // GAM is given no name query, so the search is applied afterwards to the parsed
                // names, ignoring case; without a filter the command runs with no user.
                var args = new List<string>();
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    args.Add("user");
                    args.Add(filter);
                }
                args.Add("print");
                args.Add("shareddrives");
                args.Add("fields");
                args.Add("id,name,createdtime,hidden");
                result = await _gam.RunAsync(o, args);
                drives = result.Success
                    ? Rows(result.StandardOutput)
                        .Select(x => new WorkspaceSharedDrive(G(x, "id"), G(x, "name"), G(x, "createdTime"), G(x, "hidden")))
                        .Where(x => x.Id.Length > 0 && (requestedSearch.Length == 0 || x.Name.Contains(requestedSearch, StringComparison.OrdinalIgnoreCase)))
                        .ToArray()
                    : Array.Empty<WorkspaceSharedDrive>();
            }
            return (drives, result);
        }

        /// <summary>
        /// Creates a Shared Drive named as given. A new GUID per call is sent as the requestId the
        /// drives endpoint requires, so repeated calls are treated as separate requests.
        /// </summary>
        public async Task<AdministrativeOperationResult> CreateSharedDriveAsync(OrganizationProfile o, string user, string name)
        {
            if (DemoIsolationGate.IsActive)
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                // A simulated drive gets a random id prefix, the current time in round-trip "O"
                // format and hidden "false".
                DemoModeRuntime.ForOrganization(o.Domain).SharedDrives.Add(new WorkspaceSharedDrive("DEMO-SD-" + Guid.NewGuid().ToString("N").Substring(0, 8), name, DateTimeOffset.Now.ToString("O"), "false"));
                RecordDemo(o, "Create Shared Drive", name, user);
                return DemoResult(o, "Create Shared Drive");
            }

            AdministrativeOperationResult result;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, HttpMethod.Post, $"drives?requestId={Guid.NewGuid()}", new { name });
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, ["user", user, "create", "shareddrive", name]);
            }
            await _history.RecordAsync("Create Shared Drive", o, name, user, result);
            return result;
        }

        /// <summary>
        /// Renames a Shared Drive. History names the old name, or the id when currentName is blank,
        /// as the target, and the new name as the summary.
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
                // Simulated drives are records, so the list entry is replaced with a renamed copy.
                state.SharedDrives[index] = state.SharedDrives[index] with { Name = name };
                RecordDemo(o, "Rename Shared Drive", string.IsNullOrWhiteSpace(currentName) ? id : currentName, name);
                return DemoResult(o, "Rename Shared Drive");
            }

            AdministrativeOperationResult result;
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, new HttpMethod("PATCH"), "drives/" + E(id), new { name });
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, ["user", user, "update", "shareddrive", id, "name", name]);
            }
            await _history.RecordAsync("Rename Shared Drive", o, AuditTarget(id, currentName), name, result);
            return result;
        }

        /// <summary>
        /// Deletes a Shared Drive; the demo path also removes the simulated items in that drive and
        /// reports success even when no drive had that id.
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
            if (o.ConnectorType == OrganizationConnectorType.GoogleApi)
            {
                var response = await _api.SendAsync(o, user, HttpMethod.Delete, "drives/" + E(id), null);
                response.Item1?.Dispose();
                result = response.Item2;
            }
            else
            {
                result = await _gam.RunAsync(o, ["user", user, "delete", "shareddrive", id]);
            }
            await _history.RecordAsync("Delete Shared Drive", o, AuditTarget(id, auditTargetName), user, result);
            return result;
        }

        /// <summary>
        /// Reads GAM's one-row-per-permission CSV. Each column is tried with and without the
        /// "permission." prefix, and domain stands in for the email. Rows whose id, type, email and
        /// role are all blank are dropped, so a display name alone does not produce a permission.
        /// </summary>
        private static WorkspaceDrivePermission[] ParseGamDrivePermissionsCsv(string output)
        {
            return Rows(output)
                .Select(row => new WorkspaceDrivePermission(
                    G(row, "permission.id", "id"),
                    G(row, "permission.type", "type"),
                    G(row, "permission.emailAddress", "permission.emailaddress", "emailAddress", "emailaddress", "permission.domain", "domain"),
                    G(row, "permission.role", "role"),
                    G(row, "permission.displayName", "permission.displayname", "displayName", "displayname")))
                .Where(permission => !string.IsNullOrWhiteSpace(permission.Id) || !string.IsNullOrWhiteSpace(permission.Type) || !string.IsNullOrWhiteSpace(permission.Email) || !string.IsNullOrWhiteSpace(permission.Role))
                .ToArray();
        }

        private static WorkspaceDrivePermission[] ParseGamDrivePermissions(string output)
        {
            var permissions = new List<WorkspaceDrivePermission>();
            string id = "";
            string type = "";
            string email = "";
            string role = "";
            string displayName = "";
            bool inPermission = false;

            void AddCurrent()
            {
                if (!inPermission)
                {
                    return;
                }
                if (!string.IsNullOrWhiteSpace(id) || !string.IsNullOrWhiteSpace(type) || !string.IsNullOrWhiteSpace(email) || !string.IsNullOrWhiteSpace(role))
                {
                    permissions.Add(new WorkspaceDrivePermission(id, type, email, role, displayName));
                }
                id = "";
                type = "";
                email = "";
                role = "";
                displayName = "";
                inPermission = false;
            }

            foreach (string line in output.Replace("\r\n", "\n").Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                string trimmed = line.Trim();
                bool isHeader = line.StartsWith("    ", StringComparison.Ordinal)
                    && !line.StartsWith("      ", StringComparison.Ordinal)
                    && trimmed.EndsWith(")", StringComparison.Ordinal)
                    && trimmed.Contains('/');
                if (isHeader)
                {
                    AddCurrent();
                    int index = trimmed.LastIndexOf(" (", StringComparison.Ordinal);
                    displayName = index > 0 ? trimmed.Substring(0, index).Trim() : trimmed;
                    inPermission = true;
                }
                else if (inPermission && line.StartsWith("      ", StringComparison.Ordinal) && !line.StartsWith("        ", StringComparison.Ordinal))
                {
                    int colon = trimmed.IndexOf(':');
                    if (colon < 0)
                    {
                        continue;
                    }
                    string key = trimmed.Substring(0, colon).Trim();
                    string value = trimmed.Substring(colon + 1).Trim();
                    switch (key.ToLowerInvariant())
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
                        case "domain":
                            if (string.IsNullOrWhiteSpace(email))
                            {
                                email = value;
                            }
                            break;
                    }
                }
            }
            AddCurrent();
            return permissions.ToArray();
        }

        /// <summary>
        /// Converts an API file element. The owner is the first owner's email, or "" when there are
        /// none. The trashed text is compared ignoring case, since V turns a JSON true into "True".
        /// </summary>
        private static WorkspaceDriveFile File(JsonElement x)
        {
            string owner = "";
            if (x.TryGetProperty("owners", out var owners) && owners.ValueKind == JsonValueKind.Array && owners.GetArrayLength() > 0)
            {
                owner = V(owners[0], "emailAddress");
            }
            return new WorkspaceDriveFile(V(x, "id"), V(x, "name"), V(x, "mimeType"), owner, V(x, "modifiedTime"), V(x, "webViewLink"), V(x, "trashed").Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns "" for a missing property. Other values come back as text, such as strings
        /// as-is, JSON true as "True", and numbers as their raw text.
        /// </summary>
        private static string V(JsonElement x, string n)
        {
            return x.TryGetProperty(n, out var value) ? value.ToString() : "";
        }

        /// <summary>
        /// Percent-encodes a value for a URL; for example "'a' in parents" becomes
        /// "%27a%27%20in%20parents".
        /// </summary>
        private static string E(string x)
        {
            return Uri.EscapeDataString(x);
        }

        /// <summary>
        /// Tries each key in order and returns the first one present, even when its value is empty;
        /// for example keys ("owners.0.emailAddress", "owner") on a row with only "owner" return
        /// that column.
        /// </summary>
        private static string G(Dictionary<string, string> x, params string[] k)
        {
            foreach (string key in k)
            {
                if (x.TryGetValue(key, out var value))
                {
                    return value;
                }
            }
            return "";
        }

        /// <summary>
        /// Turns CSV text into one dictionary per data row, with the first line as header. Output
        /// with fewer than two non-empty lines yields nothing. Column names ignore case, extra
        /// values beyond the headers are dropped, and missing trailing columns are absent, so G
        /// returns "" for them. Rows are produced lazily.
        /// </summary>
        private static IEnumerable<Dictionary<string, string>> Rows(string csv)
        {
            string[] lines = csv.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2)
            {
                yield break;
            }
            string[] headers = Split(lines[0]);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = Split(lines[i]);
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < headers.Length && c < values.Length; c++)
                {
                    row[headers[c].Trim()] = values[c].Trim();
                }
                yield return row;
            }
        }

        /// <summary>
        /// Splits one CSV line, honoring quotes. A doubled quote inside a quoted field is a literal
        /// quote, so a,"b,""c""",d gives [a] [b,"c"] [d]. The last field is always added, so ""
        /// gives one empty field.
        /// </summary>
        private static string[] Split(string l)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < l.Length; i++)
            {
                char ch = l[i];
                if (ch == '"')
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
                else if (ch == ',' && !quoted)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }
            fields.Add(current.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Wraps the configured guard; it throws when the user is protected for the given
        /// restriction and returns otherwise.
        /// </summary>
        private static async Task ThrowIfProtectedMyDriveAsync(OrganizationProfile organization, string user, SensitiveUserRestriction restriction = SensitiveUserRestriction.DriveFilesView)
        {
            await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(organization, user, restriction, default);
        }

        /// <summary>
        /// A blank Shared Drive id means the item lives in a My Drive.
        /// </summary>
        internal static bool IsMyDriveContext(string sharedDriveId)
        {
            return string.IsNullOrWhiteSpace(sharedDriveId);
        }

        /// <summary>
        /// Prefers the trimmed display name and falls back to the id; for example ("F1", "  ")
        /// gives "F1" and ("F1", " Budget ") gives "Budget".
        /// </summary>
        private static string AuditTarget(string id, string displayName)
        {
            string name = displayName?.Trim() ?? "";
            return name.Length > 0 ? name : id;
        }

        /// <summary>
        /// Demo success result: exit code 0, and a connector label prefixed with "Simulated" so it
        /// is not mistaken for a real call.
        /// </summary>
        private static AdministrativeOperationResult DemoResult(OrganizationProfile organization, string operation)
        {
            return new AdministrativeOperationResult(true, 0, operation + " completed in isolated Demo state.", "", operation, "Simulated " + organization.ConnectorDisplayName);
        }

        /// <summary>
        /// Demo failure result: exit code 1, with the message carried as the error text and no
        /// output.
        /// </summary>
        private static AdministrativeOperationResult DemoFailure(OrganizationProfile organization, string operation, string message)
        {
            return new AdministrativeOperationResult(false, 1, "", message, operation, "Simulated " + organization.ConnectorDisplayName);
        }

        /// <summary>
        /// Inserts at index 0 so the newest demo entry comes first. Every entry is marked
        /// successful with exit code 0, and its event id is a random 10-character upper-case hex
        /// tail after "DEMO-DRIVE-".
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
    }
}

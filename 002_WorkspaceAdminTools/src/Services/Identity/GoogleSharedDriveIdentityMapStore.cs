/*
 * Keeps an organization's identity map as an append-only spreadsheet in a Google Shared Drive,
 * talking to the Drive and Sheets REST APIs directly over HTTP with a delegated access token. Each
 * public operation goes through WithAccessTokenAsync, which builds a service-account credential
 * impersonating the configured administrator and hands the token to a callback. The callback then
 * calls SendJsonAsync, which sends the request, turns failures into readable errors and parses the
 * JSON reply. Spreadsheets are found again by an appProperties tag holding the organization ID.
 * Reads fold duplicate rows into one entry per Kind and SourceKey, and writes only append new
 * rows, apart from the explicit row deletes.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Identity;

public sealed class GoogleSharedDriveIdentityMapStore
{
    /// <summary>
    /// Used as the tab title when a sheet is created or repaired. The A1 range strings below spell
    /// the title out literally, so they must match this value.
    /// </summary>
    private const string SheetName = "IdentityMap";
    private const string SpreadsheetMimeType = "application/vnd.google-apps.spreadsheet";
    /// <summary>
    /// Written into column A of every data row and the Drive appProperties. ReadAsync and
    /// DeleteEntriesAsync ignore any row whose first cell is not exactly this text.
    /// </summary>
    private const string StoreVersion = "WAT_IDENTITY_SHEET_V1";
    /// <summary>
    /// Static clients are shared by every instance. The base addresses end in a slash, so a
    /// relative path such as "drives?..." resolves under v3/ instead of replacing it. SendJsonAsync
    /// compares the client reference against these two fields to choose its error message.
    /// </summary>
    private static readonly HttpClient Drive = new() { BaseAddress = new Uri("https://www.googleapis.com/drive/v3/") };
    private static readonly HttpClient Sheets = new() { BaseAddress = new Uri("https://sheets.googleapis.com/v4/") };
    /// <summary>
    /// Only used to read the Aliases JSON array stored in column G.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Lists the Shared Drives visible to the impersonated administrator with domain admin access,
    /// for the user to pick a storage location. Only the single response page, requested with
    /// pageSize 100, is read.
    /// </summary>
    public async Task<IReadOnlyList<GoogleSharedDriveOption>> ListSharedDrivesAsync(
        OrganizationProfile organization,
        string subjectEmail,
        CancellationToken cancellationToken = default)
    {
        return await WithAccessTokenAsync(organization, subjectEmail, async token =>
        {
            using var document = await SendJsonAsync(
                Drive,
                token,
                HttpMethod.Get,
                "drives?pageSize=100&fields=drives(id,name,hidden)&useDomainAdminAccess=true",
                null,
                cancellationToken);
            // A reply without a "drives" property means there are none, so an empty list is
            // returned rather than an error.
            if (!document.RootElement.TryGetProperty("drives", out var values))
                return Array.Empty<GoogleSharedDriveOption>();
            // Hidden drives are dropped, a missing name becomes "Shared Drive", and entries with
            // an empty ID are removed. The rest are sorted by name ignoring case.
            return values.EnumerateArray()
                .Where(item => !item.TryGetProperty("hidden", out var hidden) || !hidden.GetBoolean())
                .Select(item => new GoogleSharedDriveOption(
                    item.GetProperty("id").GetString() ?? "",
                    item.GetProperty("name").GetString() ?? "Shared Drive"))
                .Where(item => item.Id.Length > 0)
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Searches every drive the administrator can reach for an identity map spreadsheet tagged with
    /// this organization's ID. It returns a ready configuration, or null when none exists.
    /// </summary>
    public async Task<GoogleIdentitySheetConfiguration?> DiscoverAsync(
        OrganizationProfile organization,
        string subjectEmail,
        CancellationToken cancellationToken = default)
    {
        return await WithAccessTokenAsync(organization, subjectEmail, async token =>
        {
            // The braces are doubled so the interpolated string emits the literal braces of the
            // Drive "appProperties has { ... }" query syntax. The whole query is then URL-escaped
            // as one value.
            var query = Uri.EscapeDataString(
                $"trashed = false and mimeType = '{SpreadsheetMimeType}' and " +
                $"appProperties has {{ key='watIdentityOrganizationId' and value='{organization.Id:D}' }}");
            var path = $"files?q={query}&corpora=allDrives&includeItemsFromAllDrives=true&supportsAllDrives=true&pageSize=10&fields=files(id,name,driveId,modifiedTime)";
            using var document = await SendJsonAsync(Drive, token, HttpMethod.Get, path, null, cancellationToken);
            if (!document.RootElement.TryGetProperty("files", out var files)) return null;
            // When several tagged files match, the one whose modifiedTime text sorts last
            // ordinally is chosen. A file without modifiedTime compares as an empty string and so
            // loses to any file that has one.
            var file = files.EnumerateArray()
                .OrderByDescending(item => item.TryGetProperty("modifiedTime", out var modified)
                    ? modified.GetString()
                    : "", StringComparer.Ordinal)
                .FirstOrDefault();
            // FirstOrDefault on a JsonElement sequence returns a default element whose ValueKind
            // is Undefined, which is how an empty "files" array is detected here.
            if (file.ValueKind == JsonValueKind.Undefined) return null;
            var driveId = file.TryGetProperty("driveId", out var driveElement)
                ? driveElement.GetString() ?? ""
                : "";
            // The drive name needs a second Drive call, because the file list only gives the drive
            // ID.
            var driveName = await ResolveDriveNameAsync(token, driveId, cancellationToken);
            return new GoogleIdentitySheetConfiguration
            {
                OrganizationId = organization.Id,
                SharedDriveId = driveId,
                SharedDriveName = driveName,
                SpreadsheetId = file.GetProperty("id").GetString() ?? "",
                SpreadsheetName = file.GetProperty("name").GetString() ?? "WAT Identity Map",
                SubjectEmail = subjectEmail,
                StorageMode = "GoogleSharedDriveSheet"
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the identity map for the chosen Shared Drive, creating and initializing it when none
    /// exists there. An existing file also goes through EnsureSpreadsheetLayoutAsync, so a file
    /// left half set up by an earlier failed run is completed instead of duplicated.
    /// </summary>
    public async Task<GoogleIdentitySheetConfiguration> FindOrCreateAsync(
        OrganizationProfile organization,
        string subjectEmail,
        GoogleSharedDriveOption sharedDrive,
        CancellationToken cancellationToken = default)
    {
        // The search is scoped to the selected drive, unlike DiscoverAsync, so a map in another
        // drive does not stop one being created here.
        var discovered = await DiscoverInDriveAsync(organization, subjectEmail, sharedDrive, cancellationToken);
        if (discovered is not null)
        {
            await EnsureSpreadsheetLayoutAsync(organization, discovered, cancellationToken);
            return discovered;
        }

        return await WithAccessTokenAsync(organization, subjectEmail, async token =>
        {
            // The display name is only a label. Later lookups go by the appProperties tag, not by
            // this name.
            var name = "Workspace Admin Tools Identity Map — " + organization.DisplayName;
            // The appProperties set here are what DiscoverAsync and DiscoverInDriveAsync query
            // for. Once this call succeeds, a later call can find the file again even if the
            // Sheets steps below fail.
            using var created = await SendJsonAsync(
                Drive,
                token,
                HttpMethod.Post,
                "files?supportsAllDrives=true&fields=id,name,driveId",
                new
                {
                    name,
                    mimeType = SpreadsheetMimeType,
                    parents = new[] { sharedDrive.Id },
                    appProperties = new Dictionary<string, string>
                    {
                        ["watIdentityStore"] = StoreVersion,
                        ["watIdentityOrganizationId"] = organization.Id.ToString("D")
                    }
                },
                cancellationToken);
            // A successful create without an "id" is turned into an explicit error rather than a
            // null spreadsheet ID.
            var spreadsheetId = created.RootElement.GetProperty("id").GetString()
                ?? throw new InvalidOperationException("Google did not return the Identity Map spreadsheet ID.");
            // The new file's first tab is read with retries, because the Sheets API may not serve
            // a spreadsheet just created through Drive.
            var sheetId = await GetFirstSheetIdAsync(token, spreadsheetId, cancellationToken);
            await SendNoContentAsync(Sheets, token, HttpMethod.Post, $"spreadsheets/{Uri.EscapeDataString(spreadsheetId)}:batchUpdate", new
            {
                requests = new object[]
                {
                    new
                    {
                        // A single batch renames the first tab, freezes the header row, hides
                        // gridlines and protects columns A to J. startRowIndex 0 with no end row
                        // covers every row, endColumnIndex 10 is exclusive so columns 0 to 9 are
                        // protected, and only the impersonated administrator may edit.
                        updateSheetProperties = new
                        {
                            properties = new { sheetId, title = SheetName, gridProperties = new { frozenRowCount = 1, hideGridlines = true } },
                            fields = "title,gridProperties.frozenRowCount,gridProperties.hideGridlines"
                        }
                    },
                    new
                    {
                        addProtectedRange = new
                        {
                            protectedRange = new
                            {
                                range = new { sheetId, startRowIndex = 0, startColumnIndex = 0, endColumnIndex = 10 },
                                description = "Managed by Workspace Admin Tools. Use WAT to update this append-only identity map.",
                                warningOnly = false,
                                editors = new { users = new[] { subjectEmail.Trim() } }
                            }
                        }
                    }
                }
            }, cancellationToken);
            // The header goes in last, into row 1. Every read and append works with rows from 2
            // down.
            await WriteHeaderAsync(token, spreadsheetId, organization.Id, cancellationToken);
            return new GoogleIdentitySheetConfiguration
            {
                OrganizationId = organization.Id,
                SharedDriveId = sharedDrive.Id,
                SharedDriveName = sharedDrive.Name,
                SpreadsheetId = spreadsheetId,
                SpreadsheetName = name,
                SubjectEmail = subjectEmail,
                StorageMode = "GoogleSharedDriveSheet"
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Loads every valid row under the header into a document for this organization. Repeated rows
    /// for the same Kind and SourceKey are merged, and the highest revision number seen is kept.
    /// </summary>
    public async Task<WatIdentityMapDocument> ReadAsync(
        OrganizationProfile organization,
        GoogleIdentitySheetConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        return await WithAccessTokenAsync(organization, configuration.SubjectEmail, async token =>
        {
            var range = Uri.EscapeDataString("IdentityMap!A2:J");
            // majorDimension=ROWS returns one array per sheet row, in sheet order. Later rows
            // therefore reach MergeEntry after earlier ones.
            using var document = await SendJsonAsync(Sheets, token, HttpMethod.Get,
                $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}/values/{range}?majorDimension=ROWS", null, cancellationToken);
            var result = new WatIdentityMapDocument { OrganizationId = organization.Id };
            // A sheet with only a header has no "values" property and yields an empty document
            // with revision left at its initial value.
            if (!document.RootElement.TryGetProperty("values", out var rows)) return result;
            foreach (var row in rows.EnumerateArray())
            {
                var values = row.EnumerateArray().Select(CellText).ToArray();
                // A row is skipped if it has fewer than nine cells, a different schema marker, an
                // unparsable or foreign organization ID, or a blank WatId, Kind or SourceKey.
                // Manual or foreign rows are thus ignored rather than failing the read.
                if (values.Length < 9 ||
                    !string.Equals(values[0], StoreVersion, StringComparison.Ordinal) ||
                    !Guid.TryParse(values[1], out var rowOrganizationId) ||
                    rowOrganizationId != organization.Id ||
                    string.IsNullOrWhiteSpace(values[2]) ||
                    string.IsNullOrWhiteSpace(values[3]) ||
                    string.IsNullOrWhiteSpace(values[4]))
                {
                    continue;
                }
                List<string> aliases;
                // Broken or non-array alias JSON in column G becomes an empty list instead of
                // rejecting the row.
                try { aliases = JsonSerializer.Deserialize<List<string>>(values[6], JsonOptions) ?? []; }
                catch { aliases = []; }
                var entry = new WatIdentityMapEntry
                {
                    WatId = values[2],
                    Kind = values[3],
                    SourceKey = values[4],
                    DisplayLabel = values[5],
                    Aliases = aliases,
                    CreatedUtc = ParseTimestamp(values[7]),
                    UpdatedUtc = ParseTimestamp(values[8])
                };
                MergeEntry(result, entry);
                // Column J is optional. When it is present and parses, the document revision
                // becomes the largest value over all rows, e.g. rows carrying 3, 7 and 5 give 7.
                if (values.Length > 9 && long.TryParse(values[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out var revision))
                    result.Revision = Math.Max(result.Revision, revision);
            }
            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Physically removes every row whose Kind and SourceKey match one of the given entries,
    /// including all repeated rows for that key, and returns how many rows were deleted.
    /// </summary>
    public async Task<int> DeleteEntriesAsync(
        OrganizationProfile organization,
        GoogleIdentitySheetConfiguration configuration,
        IReadOnlyCollection<WatIdentityMapEntry> entries,
        CancellationToken cancellationToken = default)
    {
        if (entries.Count == 0)
            return 0;

        // The tuple set compares Kind and SourceKey with default ordinal, case-sensitive string
        // equality.
        var keys = entries.Select(entry => (entry.Kind, entry.SourceKey)).ToHashSet();
        return await WithAccessTokenAsync(organization, configuration.SubjectEmail, async token =>
        {
            // Only columns A to E are needed to match a row: schema, organization, WatId, Kind and
            // SourceKey.
            var range = Uri.EscapeDataString("IdentityMap!A2:E");
            using var document = await SendJsonAsync(
                Sheets,
                token,
                HttpMethod.Get,
                $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}/values/{range}?majorDimension=ROWS",
                null,
                cancellationToken);
            if (!document.RootElement.TryGetProperty("values", out var values))
                return 0;

            var sheetId = await GetFirstSheetIdAsync(
                token,
                configuration.SpreadsheetId,
                cancellationToken);
            // Row numbers are zero-based sheet indexes. The read starts at A2, so the first
            // returned row (index 0) is sheet index 1, hence index + 1. Indexes are sorted
            // descending because the batch deletes in order. With matches at 3 and 7, deleting 7
            // first leaves 3 in place, while deleting 3 first would shift the old row 7 up to 6.
            var rowIndexes = values.EnumerateArray()
                .Select((row, index) => (Values: row.EnumerateArray().Select(CellText).ToArray(), Row: index + 1))
                .Where(item => item.Values.Length >= 5 &&
                    string.Equals(item.Values[0], StoreVersion, StringComparison.Ordinal) &&
                    Guid.TryParse(item.Values[1], out var rowOrganizationId) &&
                    rowOrganizationId == organization.Id &&
                    keys.Contains((item.Values[3], item.Values[4])))
                .Select(item => item.Row)
                .OrderByDescending(index => index)
                .ToArray();
            if (rowIndexes.Length == 0)
                return 0;

            // All deletions go in one batchUpdate request, one deleteDimension per row, each
            // removing the half-open range [index, index + 1).
            await SendNoContentAsync(Sheets, token, HttpMethod.Post,
                $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}:batchUpdate",
                new
                {
                    requests = rowIndexes.Select(index => new
                    {
                        deleteDimension = new
                        {
                            range = new
                            {
                                sheetId,
                                dimension = "ROWS",
                                startIndex = index,
                                endIndex = index + 1
                            }
                        }
                    }).ToArray()
                },
                cancellationToken);
            return rowIndexes.Length;
        }, cancellationToken);
    }

    /// <summary>
    /// Writes only entries that are new or differ from what the sheet already holds. Each one is
    /// appended as a fresh row instead of editing old rows, relying on ReadAsync's merge to
    /// collapse the history.
    /// </summary>
    public async Task AppendChangedEntriesAsync(
        OrganizationProfile organization,
        GoogleIdentitySheetConfiguration configuration,
        WatIdentityMapDocument current,
        WatIdentityMapDocument remote,
        CancellationToken cancellationToken = default)
    {
        var changed = current.Entries
            .Where(entry =>
            {
                // Matching uses Kind ignoring case and SourceKey exactly, the same key MergeEntry
                // uses. Equivalent then decides whether anything worth writing changed.
                var existing = remote.Entries.FirstOrDefault(candidate =>
                    string.Equals(candidate.Kind, entry.Kind, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(candidate.SourceKey, entry.SourceKey, StringComparison.Ordinal));
                return existing is null || !Equivalent(existing, entry);
            })
            .ToArray();
        if (changed.Length == 0) return;
        await WithAccessTokenAsync(organization, configuration.SubjectEmail, async token =>
        {
            // The column order here must match the header written by WriteHeaderAsync and the
            // indexes read in ReadAsync. Timestamps are written in round-trip "O" format in UTC,
            // and every appended row carries the current document revision.
            var rows = changed.Select(entry => new object[]
            {
                StoreVersion,
                organization.Id.ToString("D"),
                entry.WatId,
                entry.Kind,
                entry.SourceKey,
                entry.DisplayLabel,
                JsonSerializer.Serialize(entry.Aliases),
                entry.CreatedUtc.ToUniversalTime().ToString("O"),
                entry.UpdatedUtc.ToUniversalTime().ToString("O"),
                current.Revision.ToString(CultureInfo.InvariantCulture)
            }).ToArray();
            var range = Uri.EscapeDataString("IdentityMap!A:J");
            // RAW stores the text as typed, so the Sheets API does not parse it into numbers or
            // dates. INSERT_ROWS adds new rows after the table rather than overwriting cells below
            // it.
            await SendNoContentAsync(Sheets, token, HttpMethod.Post,
                $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}/values/{range}:append" +
                "?valueInputOption=RAW&insertDataOption=INSERT_ROWS",
                new { majorDimension = "ROWS", values = rows }, cancellationToken);
            // The value is discarded. It only satisfies the generic callback signature of
            // WithAccessTokenAsync.
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Gives the address read-only access to the spreadsheet file without a notification email.
    /// Nothing is sent if any permission for that address already exists, inherited or direct.
    /// </summary>
    public async Task GrantReaderAccessAsync(
        OrganizationProfile organization, GoogleIdentitySheetConfiguration configuration,
        string email, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        await WithAccessTokenAsync(organization, configuration.SubjectEmail, async token =>
        {
            var existing = await FindPermissionIdAsync(token, configuration.SpreadsheetId, email, false, cancellationToken);
            if (existing is not null) return true;
            await SendNoContentAsync(Drive, token, HttpMethod.Post,
                $"files/{Uri.EscapeDataString(configuration.SpreadsheetId)}/permissions?supportsAllDrives=true&sendNotificationEmail=false",
                new { type = "user", role = "reader", emailAddress = email.Trim() }, cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes only a permission granted on the file itself. Access the address gets through the
    /// Shared Drive is ignored here, so it stays in place.
    /// </summary>
    public async Task RemoveDirectAccessAsync(
        OrganizationProfile organization, GoogleIdentitySheetConfiguration configuration,
        string email, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        await WithAccessTokenAsync(organization, configuration.SubjectEmail, async token =>
        {
            var permissionId = await FindPermissionIdAsync(token, configuration.SpreadsheetId, email, true, cancellationToken);
            if (permissionId is null) return true;
            await SendNoContentAsync(Drive, token, HttpMethod.Delete,
                $"files/{Uri.EscapeDataString(configuration.SpreadsheetId)}/permissions/{Uri.EscapeDataString(permissionId)}?supportsAllDrives=true",
                null, cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Looks up the permission ID for an address by case-insensitive comparison against the file's
    /// permission list, reading only the returned page. With directOnly set, any permission marked
    /// inherited in one of its permissionDetails is passed over.
    /// </summary>
    private static async Task<string?> FindPermissionIdAsync(
        string token, string spreadsheetId, string email, bool directOnly, CancellationToken cancellationToken)
    {
        using var document = await SendJsonAsync(Drive, token, HttpMethod.Get,
            $"files/{Uri.EscapeDataString(spreadsheetId)}/permissions?supportsAllDrives=true&fields=permissions(id,emailAddress,permissionDetails(inherited))",
            null, cancellationToken);
        if (!document.RootElement.TryGetProperty("permissions", out var permissions)) return null;
        foreach (var permission in permissions.EnumerateArray())
        {
            var permissionEmail = permission.TryGetProperty("emailAddress", out var emailElement)
                ? emailElement.GetString() ?? "" : "";
            // A permission counts as inherited if at least one detail entry says inherited true;
            // permissions without details count as direct.
            var inherited = permission.TryGetProperty("permissionDetails", out var details) &&
                details.ValueKind == JsonValueKind.Array &&
                details.EnumerateArray().Any(item =>
                    item.TryGetProperty("inherited", out var value) && value.GetBoolean());
            if (directOnly && inherited) continue;
            if (string.Equals(permissionEmail, email.Trim(), StringComparison.OrdinalIgnoreCase))
                return permission.GetProperty("id").GetString();
        }
        return null;
    }

    /// <summary>
    /// Same tag query as DiscoverAsync but limited to one Shared Drive. The first file returned is
    /// taken, with no ordering applied. Drive ID and name come from the caller's selection rather
    /// than from the file.
    /// </summary>
    private async Task<GoogleIdentitySheetConfiguration?> DiscoverInDriveAsync(
        OrganizationProfile organization,
        string subjectEmail,
        GoogleSharedDriveOption sharedDrive,
        CancellationToken cancellationToken)
    {
        return await WithAccessTokenAsync(organization, subjectEmail, async token =>
        {
            var query = Uri.EscapeDataString(
                $"trashed = false and mimeType = '{SpreadsheetMimeType}' and " +
                $"appProperties has {{ key='watIdentityOrganizationId' and value='{organization.Id:D}' }}");
            var path = $"files?q={query}&corpora=drive&driveId={Uri.EscapeDataString(sharedDrive.Id)}" +
                       "&includeItemsFromAllDrives=true&supportsAllDrives=true&pageSize=10&fields=files(id,name,driveId)";
            using var document = await SendJsonAsync(Drive, token, HttpMethod.Get, path, null, cancellationToken);
            if (!document.RootElement.TryGetProperty("files", out var files)) return null;
            var file = files.EnumerateArray().FirstOrDefault();
            if (file.ValueKind == JsonValueKind.Undefined) return null;
            return new GoogleIdentitySheetConfiguration
            {
                OrganizationId = organization.Id,
                SharedDriveId = sharedDrive.Id,
                SharedDriveName = sharedDrive.Name,
                SpreadsheetId = file.GetProperty("id").GetString() ?? "",
                SpreadsheetName = file.GetProperty("name").GetString() ?? "WAT Identity Map",
                SubjectEmail = subjectEmail,
                StorageMode = "GoogleSharedDriveSheet"
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Overwrites row 1 with the ten column titles, A to J. It is safe to repeat, so the repair
    /// path calls it every time.
    /// </summary>
    private static async Task WriteHeaderAsync(string token, string spreadsheetId, Guid organizationId, CancellationToken cancellationToken)
    {
        var range = Uri.EscapeDataString("IdentityMap!A1:J1");
        await SendNoContentAsync(Sheets, token, HttpMethod.Put,
            $"spreadsheets/{Uri.EscapeDataString(spreadsheetId)}/values/{range}?valueInputOption=RAW",
            new
            {
                majorDimension = "ROWS",
                values = new object[][]
                {
                    ["Schema", "OrganizationId", "WatId", "Kind", "SourceKey", "DisplayLabel", "Aliases", "CreatedUtc", "UpdatedUtc", "Revision"]
                }
            }, cancellationToken);
    }

    /// <summary>
    /// Brings an existing file to the expected shape. It renames the first tab if no tab is titled
    /// IdentityMap yet, adds the editor protection unless one is found, and rewrites the header.
    /// This lets an interrupted creation be resumed.
    /// </summary>
    private async Task EnsureSpreadsheetLayoutAsync(
        OrganizationProfile organization,
        GoogleIdentitySheetConfiguration configuration,
        CancellationToken cancellationToken)
    {
        await WithAccessTokenAsync(organization, configuration.SubjectEmail, async token =>
        {
            using var spreadsheetDocument = await SendJsonAsync(
                Sheets,
                token,
                HttpMethod.Get,
                $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}?fields=sheets(properties(sheetId,title),protectedRanges(protectedRangeId,description))",
                null,
                cancellationToken);
            var sheets = spreadsheetDocument.RootElement.GetProperty("sheets")
                .EnumerateArray()
                .ToArray();
            var sheet = sheets.FirstOrDefault(item =>
                string.Equals(
                    item.GetProperty("properties").GetProperty("title").GetString(),
                    SheetName,
                    StringComparison.Ordinal));
            // With no IdentityMap tab, the first tab's ID is used, which is the same tab
            // FindOrCreateAsync renames on a new file.
            var sheetId = sheet.ValueKind == JsonValueKind.Undefined
                ? sheets.First().GetProperty("properties").GetProperty("sheetId").GetInt32()
                : sheet.GetProperty("properties").GetProperty("sheetId").GetInt32();
            if (sheet.ValueKind == JsonValueKind.Undefined)
            {
                await SendNoContentAsync(
                    Sheets,
                    token,
                    HttpMethod.Post,
                    $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}:batchUpdate",
                    new
                    {
                        requests = new object[]
                        {
                            new
                            {
                                updateSheetProperties = new
                                {
                                    properties = new
                                    {
                                        sheetId,
                                        title = SheetName,
                                        gridProperties = new
                                        {
                                            frozenRowCount = 1,
                                            hideGridlines = true
                                        }
                                    },
                                    fields = "title,gridProperties.frozenRowCount,gridProperties.hideGridlines"
                                }
                            }
                        }
                    },
                    cancellationToken);
            }
            // Existing protection is recognized only by the exact description text on any tab.
            // Changing that text in the create path without changing it here would add a second
            // protected range on every repair.
            var alreadyProtected = sheets.Any(item =>
                item.TryGetProperty("protectedRanges", out var ranges) &&
                ranges.EnumerateArray().Any(range =>
                    range.TryGetProperty("description", out var description) &&
                    string.Equals(
                        description.GetString(),
                        "Managed by Workspace Admin Tools. Use WAT to update this append-only identity map.",
                        StringComparison.Ordinal)));
            if (!alreadyProtected)
            {
                await SendNoContentAsync(
                    Sheets,
                    token,
                    HttpMethod.Post,
                    $"spreadsheets/{Uri.EscapeDataString(configuration.SpreadsheetId)}:batchUpdate",
                    new
                    {
                        requests = new object[]
                        {
                            new
                            {
                                addProtectedRange = new
                                {
                                    protectedRange = new
                                    {
                                        range = new
                                        {
                                            sheetId,
                                            startRowIndex = 0,
                                            startColumnIndex = 0,
                                            endColumnIndex = 10
                                        },
                                        description = "Managed by Workspace Admin Tools. Use WAT to update this append-only identity map.",
                                        warningOnly = false,
                                        editors = new
                                        {
                                            users = new[] { configuration.SubjectEmail.Trim() }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    cancellationToken);
            }
            // The header is written after the tab has been renamed, because the range addresses
            // the tab by the IdentityMap title.
            await WriteHeaderAsync(
                token,
                configuration.SpreadsheetId,
                organization.Id,
                cancellationToken);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the ID of the spreadsheet's first tab, retrying because a new file may not be ready
    /// in Sheets yet. Failed attempts 1, 2 and 3 wait 250, 500 and 750 ms before the next try. A
    /// failure on attempt 4 is not caught by the filter and propagates as is.
    /// </summary>
    private static async Task<int> GetFirstSheetIdAsync(string token, string spreadsheetId, CancellationToken cancellationToken)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            try
            {
                using var document = await SendJsonAsync(Sheets, token, HttpMethod.Get,
                    $"spreadsheets/{Uri.EscapeDataString(spreadsheetId)}?fields=sheets.properties.sheetId", null, cancellationToken);
                var sheet = document.RootElement.GetProperty("sheets").EnumerateArray().First();
                return sheet.GetProperty("properties").GetProperty("sheetId").GetInt32();
            }
            catch (Exception ex) when (attempt < 4)
            {
                last = ex;
                await Task.Delay(250 * attempt, cancellationToken);
            }
        }
        throw new InvalidOperationException("Google created the Identity Map file but its Sheet was not ready.", last);
    }

    /// <summary>
    /// Folds a row into the document. A new Kind and SourceKey pair adds the entry as is. For a
    /// repeat, the first entry keeps its WatId, any different WatId and new aliases join its alias
    /// list (ignoring case), and the label follows the row with the later UpdatedUtc. For example,
    /// rows with WatId A then B for one key end as WatId A with alias B.
    /// </summary>
    private static void MergeEntry(WatIdentityMapDocument map, WatIdentityMapEntry incoming)
    {
        var existing = map.Entries.FirstOrDefault(entry =>
            string.Equals(entry.Kind, incoming.Kind, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.SourceKey, incoming.SourceKey, StringComparison.Ordinal));
        if (existing is null)
        {
            map.Entries.Add(incoming);
            return;
        }
        if (!string.Equals(existing.WatId, incoming.WatId, StringComparison.OrdinalIgnoreCase) &&
            !existing.Aliases.Contains(incoming.WatId, StringComparer.OrdinalIgnoreCase))
            existing.Aliases.Add(incoming.WatId);
        foreach (var alias in incoming.Aliases.Where(alias => !existing.Aliases.Contains(alias, StringComparer.OrdinalIgnoreCase)))
            existing.Aliases.Add(alias);
        if (incoming.UpdatedUtc > existing.UpdatedUtc)
        {
            existing.DisplayLabel = incoming.DisplayLabel;
            existing.UpdatedUtc = incoming.UpdatedUtc;
        }
    }

    /// <summary>
    /// Timestamps, Kind and SourceKey are not compared, so a change in time alone never triggers an
    /// append. Aliases are compared as case-insensitive sorted sequences: order does not matter,
    /// but a repeated alias makes the lists differ.
    /// </summary>
    private static bool Equivalent(WatIdentityMapEntry left, WatIdentityMapEntry right) =>
        string.Equals(left.WatId, right.WatId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.DisplayLabel, right.DisplayLabel, StringComparison.Ordinal) &&
        left.Aliases.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(right.Aliases.OrderBy(value => value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// String cells give their text. Any other JSON kind, such as a number typed into the sheet by
    /// hand, gives its JSON text instead.
    /// </summary>
    private static string CellText(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();

    /// <summary>
    /// Text without an offset is read as UTC. Anything unparsable gives the current UTC time rather
    /// than failing the row.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToUniversalTime()
            : DateTimeOffset.UtcNow;

    /// <summary>
    /// Falls back to "Shared Drive" when there is no drive ID (a file outside a Shared Drive) or
    /// the reply has no name.
    /// </summary>
    private static async Task<string> ResolveDriveNameAsync(string token, string driveId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(driveId)) return "Shared Drive";
        using var document = await SendJsonAsync(Drive, token, HttpMethod.Get,
            $"drives/{Uri.EscapeDataString(driveId)}?fields=id,name&useDomainAdminAccess=true", null, cancellationToken);
        return document.RootElement.TryGetProperty("name", out var name)
            ? name.GetString() ?? "Shared Drive"
            : "Shared Drive";
    }

    /// <summary>
    /// Resolves the service-account key file for the organization's connector, impersonates
    /// subjectEmail with the Drive scope, and runs the action with the resulting bearer token. The
    /// managed configuration lease stays open until the action has finished and is disposed in
    /// finally, even when the action throws.
    /// </summary>
    private static async Task<T> WithAccessTokenAsync<T>(
        OrganizationProfile organization,
        string subjectEmail,
        Func<string, Task<T>> action,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(subjectEmail))
            throw new InvalidOperationException("Choose the Google administrator WAT should impersonate for Identity Map storage.");
        ManagedGamConfigurationLease? lease = null;
        try
        {
            string serviceAccountPath;
            // Google API connections take the key path from their own settings through the path
            // check. Any other connector type searches a GAM configuration directory, first
            // writing out a managed bundle when one is configured.
            if (organization.ConnectorType == Core.Connectors.ConnectorType.GoogleApi)
            {
                serviceAccountPath = SafeServiceAccountPathResolver.RequireSafe(organization.GoogleApi.ResolveServiceAccountPath("drive"));
            }
            else
            {
                var directory = organization.Gam.ConfigurationDirectory;
                if (!string.IsNullOrWhiteSpace(organization.Gam.ManagedConfigurationBundlePath))
                {
                    lease = await new ManagedGamConfigurationService(null).MaterializeAsync(organization.Gam.ManagedConfigurationBundlePath, cancellationToken);
                    directory = lease.DirectoryPath;
                }
                serviceAccountPath = FindGamServiceAccount(directory);
            }
            // CreateWithUser makes the token act as that administrator through domain-wide
            // delegation, so the Drive and Sheets calls run with the administrator's permissions.
            var credential = ManagedGoogleCredentialStore.Load(serviceAccountPath)
                .ToGoogleCredential()
                .CreateScoped("https://www.googleapis.com/auth/drive")
                .CreateWithUser(subjectEmail.Trim());
            string token;
            try
            {
                // Only an error whose message contains unauthorized_client is rewrapped with setup
                // guidance. Any other token failure propagates unchanged.
                token = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
            }
            catch (Exception ex) when (ex.Message.Contains("unauthorized_client", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Google would not authorize Drive access as {subjectEmail.Trim()}. " +
                    $"Use an active Google Workspace administrator for {organization.DisplayName}, then ensure this connection's " +
                    "service-account client ID has domain-wide delegation for the Drive scope. The Drive and Google Sheets APIs must also be enabled.",
                    ex);
            }
            return await action(token);
        }
        finally
        {
            if (lease is not null)
                await lease.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the first oauth2service.json found anywhere under the directory. If several exist,
    /// which one is found first depends on enumeration order.
    /// </summary>
    private static string FindGamServiceAccount(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            throw new InvalidOperationException("The GAM configuration is unavailable for Identity Map storage.");
        var oauth = Directory.EnumerateFiles(directory, "oauth2service.json", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException("GAM oauth2service.json was not found. Authorize GAM service-account Drive access first.");
        return oauth;
    }

    /// <summary>
    /// Sends one authorized request and returns the parsed JSON reply, which the caller must
    /// dispose. A body, when given, is serialized to JSON. An empty success reply parses as "{}",
    /// so callers can still probe it with TryGetProperty.
    /// </summary>
    private static async Task<JsonDocument> SendJsonAsync(
        HttpClient client,
        string token,
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        // These checks run in order, so a 404 from Sheets and the two 403 cases get their own
        // messages before the generic non-success error. A 404 from Drive falls through to the
        // generic one.
        if (response.StatusCode == HttpStatusCode.NotFound && client == Sheets)
            throw new InvalidOperationException(
                "The organization Identity Map Sheet could not be found or is no longer accessible. " +
                "WAT kept the encrypted local cache unchanged. An Owner can use Settings > Identity Map > Choose, migrate, or repair storage to restore access or recreate the Sheet from that cache.");
        // A 403 on a Drive POST under files, i.e. creating the spreadsheet, is reported as missing
        // content-manager rights on the Shared Drive.
        if (response.StatusCode == HttpStatusCode.Forbidden &&
            client == Drive &&
            method == HttpMethod.Post &&
            path.StartsWith("files", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "WAT can see the Shared Drive but cannot create the Identity Map there. Give the configured " +
                "Google Workspace administrator Content manager access to that Shared Drive, then try again. The encrypted local cache was not changed.");
        if (response.StatusCode == HttpStatusCode.Forbidden && client == Sheets)
            throw new InvalidOperationException(
                "Google Drive accepted the Identity Map file, but Google Sheets could not initialize or update it. " +
                "Enable the Google Sheets API in this connection's Google Cloud project and confirm the configured administrator has edit access, then try again. " +
                "WAT will safely resume the incomplete file instead of creating another one. " +
                SafeError(content));
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Google could not access the customer-owned Identity Map ({(int)response.StatusCode}). " +
                $"Enable the Drive and Sheets APIs and confirm the selected administrator can access the Shared Drive. {SafeError(content)}");
        // Only successful responses reach here. An empty body becomes "{}" and any other body must
        // be valid JSON or parsing throws.
        return string.IsNullOrWhiteSpace(content) ? JsonDocument.Parse("{}") : JsonDocument.Parse(content);
    }

    /// <summary>
    /// Runs the same status checks as SendJsonAsync and discards the parsed reply.
    /// </summary>
    private static async Task SendNoContentAsync(
        HttpClient client, string token, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var _ = await SendJsonAsync(client, token, method, path, body, cancellationToken);
    }

    /// <summary>
    /// Copies only the error.message text from a Google error reply into messages. Bodies that are
    /// empty, not JSON or shaped differently give an empty string, so the raw response is never
    /// echoed.
    /// </summary>
    private static string SafeError(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return "";
        try
        {
            using var document = JsonDocument.Parse(content);
            return document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message)
                ? message.GetString() ?? ""
                : "";
        }
        catch { return ""; }
    }
}

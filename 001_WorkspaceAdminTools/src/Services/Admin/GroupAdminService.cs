/*
 * Manages Google Workspace groups, their members, aliases and settings for one organization
 * profile. Each operation goes either to the Directory and Groups Settings REST clients or to the
 * command runner, chosen by the profile's connector type. Read methods return the parsed data
 * together with the operation result, and on failure give an empty array, a null group or default
 * settings instead. Member-changing writes first pass the sensitive-user guard; every write then
 * records its result with the history service, whether it succeeded or not. API responses arrive
 * as JsonDocuments that are disposed on every path, while command output is parsed as CSV or "key:
 * value" text by the private static helpers.
 */
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Models.Accounts;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class GroupAdminService
{
    /// <summary>
    /// Created with the service and shared by all its methods: _api serves directory calls,
    /// _settingsApi the Groups Settings calls, _gam the command path and _history the record of
    /// writes.
    /// </summary>
    private readonly GoogleDirectoryApiClient _api = new();
    private readonly GoogleGroupsSettingsApiClient _settingsApi = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();

    public async Task<(IReadOnlyList<WorkspaceGroup> Groups, AdministrativeOperationResult Result)> ListGroupsAsync(OrganizationProfile organization)
    {
        // Only the GoogleApi connector type takes the REST branch; any other value falls through
        // to the command runner below.
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            var all = new List<WorkspaceGroup>();
            string? pageToken = null;
            // Holds the result of the most recent page request. When a page fails, the loop breaks
            // and that failure becomes the result of the whole call, so groups from earlier pages
            // are discarded at the return.
            AdministrativeOperationResult? last = null;
            do
            {
                // The page token is escaped and appended only after the first page. For example,
                // the first request is "groups?customer=my_customer&maxResults=200" and the second
                // adds "&pageToken=" plus the escaped token.
                var path = "groups?customer=my_customer&maxResults=200" + (string.IsNullOrWhiteSpace(pageToken) ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
                var (document, result) = await _api.SendAsync(organization, HttpMethod.Get, path, "https://www.googleapis.com/auth/admin.directory.group");
                last = result;
                if (!result.Success || document is null)
                {
                    // A failed call may still carry a document; it is disposed here because the
                    // break skips the using block below.
                    document?.Dispose();
                    break;
                }
                using (document)
                {
                    var root = document.RootElement;
                    if (root.TryGetProperty("groups", out var groups))
                    {
                        all.AddRange(groups.EnumerateArray().Select(ParseGroup));
                    }
                    // An absent or null nextPageToken ends the loop through the while test.
                    pageToken = root.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
                }
            }
            while (!string.IsNullOrWhiteSpace(pageToken));
            var apiResult = last ?? new AdministrativeOperationResult(true, 0, "", "", "List Groups", "Google API");
            return (apiResult.Success ? all.DistinctBy(item => item.Email, StringComparer.OrdinalIgnoreCase).OrderBy(item => item.Email, StringComparer.OrdinalIgnoreCase).ToArray() : Array.Empty<WorkspaceGroup>(), apiResult);
        }

        // The command path is neither deduplicated nor sorted. ParseGroupsCsv keeps only rows
        // whose email contains '@'.
        var command = await _gam.RunAsync(organization, ["print", "groups", "fields", "email,name,description,directmemberscount"]);
        return (command.Success ? ParseGroupsCsv(command.StandardOutput) : Array.Empty<WorkspaceGroup>(), command);
    }

    public async Task<(WorkspaceGroup? Group, AdministrativeOperationResult Result)> GetGroupAsync(OrganizationProfile organization, string group)
    {
        WorkspaceGroup? item = null;
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // The group key is escaped as a single path segment, so characters such as '@' or '/'
            // cannot change the request path.
            var (document, apiResult) = await _api.SendAsync(organization, HttpMethod.Get, "groups/" + Uri.EscapeDataString(group), "https://www.googleapis.com/auth/admin.directory.group");
            result = apiResult;
            if (result.Success && document is not null)
            {
                item = ParseGroup(document.RootElement);
            }
            // Disposal comes after ParseGroup, which has already copied the needed values into the
            // WorkspaceGroup.
            document?.Dispose();
        }
        else
        {
            // The "info group" output is read as "Key: value" lines. Email falls back to the key
            // that was requested, and the member count and id stay 0 and "" because this output is
            // not searched for them.
            result = await _gam.RunAsync(organization, ["info", "group", group]);
            if (result.Success)
            {
                var values = ParseKeyValues(result.StandardOutput);
                var email = MapRaw(values, "Email", group);
                var name = MapRaw(values, "Name", "");
                var description = MapRaw(values, "Description", "");
                item = new WorkspaceGroup(email, name, description, 0, "");
            }
        }
        return (item, result);
    }

    public async Task<(IReadOnlyList<WorkspaceGroup> Groups, AdministrativeOperationResult Result)> ListGroupsForUserAsync(OrganizationProfile organization, string user)
    {
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // One request is sent and nextPageToken is not followed, so at most the first page of
            // groups is returned.
            var (document, result) = await _api.SendAsync(organization, HttpMethod.Get, "groups?userKey=" + Uri.EscapeDataString(user) + "&maxResults=200", "https://www.googleapis.com/auth/admin.directory.group");
            // A using statement accepts a null document and then disposes nothing.
            using (document)
            {
                // A successful response without a "groups" property, as for a user in no groups,
                // yields an empty array together with the successful result.
                return (result.Success && document is not null && document.RootElement.TryGetProperty("groups", out var groups)
                    ? groups.EnumerateArray().Select(ParseGroup).ToArray()
                    : Array.Empty<WorkspaceGroup>(), result);
            }
        }

        // Same four fields as ListGroupsAsync, filtered by the "member" argument, and parsed by
        // the same CSV helper.
        var command = await _gam.RunAsync(organization, ["print", "groups", "member", user, "fields", "email,name,description,directmemberscount"]);
        return (command.Success ? ParseGroupsCsv(command.StandardOutput) : Array.Empty<WorkspaceGroup>(), command);
    }

    public async Task<AdministrativeOperationResult> CreateGroupAsync(OrganizationProfile organization, string email, string name, string description)
    {
        // Create and update share ChangeGroupAsync; the flag selects the HTTP verb, the command
        // verb and the history label.
        return await ChangeGroupAsync(organization, create: true, email, name, description);
    }

    public async Task<AdministrativeOperationResult> UpdateGroupAsync(OrganizationProfile organization, string email, string name, string description)
    {
        return await ChangeGroupAsync(organization, create: false, email, name, description);
    }

    public async Task<AdministrativeOperationResult> DeleteGroupAsync(OrganizationProfile organization, string email)
    {
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            var (document, apiResult) = await _api.SendAsync(organization, HttpMethod.Delete, "groups/" + Uri.EscapeDataString(email), "https://www.googleapis.com/auth/admin.directory.group");
            // The response body is not needed, so it is disposed at once and only the result is
            // kept.
            document?.Dispose();
            result = apiResult;
        }
        else
            result = await _gam.RunAsync(organization, ["delete", "group", email]);
        // Recorded even when the delete failed; the group email is the target and there is no
        // secondary subject.
        await _history.RecordAsync("Delete Group", organization, email, null, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceGroupMember> Members, AdministrativeOperationResult Result)> ListMembersAsync(OrganizationProfile organization, string group)
    {
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            var all = new List<WorkspaceGroupMember>();
            string? pageToken = null;
            AdministrativeOperationResult? last = null;
            do
            {
                var path = "groups/" + Uri.EscapeDataString(group) + "/members?maxResults=200" + (string.IsNullOrWhiteSpace(pageToken) ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
                var (document, result) = await _api.SendAsync(organization, HttpMethod.Get, path, "https://www.googleapis.com/auth/admin.directory.group.member");
                last = result;
                if (!result.Success || document is null)
                {
                    document?.Dispose();
                    break;
                }
                using (document)
                {
                    var root = document.RootElement;
                    if (root.TryGetProperty("members", out var members))
                    {
                        // Each missing member field becomes "" through Value, so a partial record
                        // still produces a member.
                        all.AddRange(members.EnumerateArray().Select(item => new WorkspaceGroupMember(Value(item, "email"), Value(item, "role"), Value(item, "type"), Value(item, "status"), Value(item, "id"))));
                    }
                    pageToken = root.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
                }
            }
            while (!string.IsNullOrWhiteSpace(pageToken));
            // The do body runs at least once and assigns last on every pass, so last is never null
            // here.
            var apiResult = last!;
            // A failure on any page discards the members already collected and returns an empty
            // array with that failure.
            return (apiResult.Success ? all.ToArray() : Array.Empty<WorkspaceGroupMember>(), apiResult);
        }

        // The command output has no id column, so ParseMembersCsv sets each member id to "".
        var gamResult = await _gam.RunAsync(organization, ["print", "group-members", "group", group, "fields", "email,role,type,status"]);
        return (gamResult.Success ? ParseMembersCsv(gamResult.StandardOutput) : Array.Empty<WorkspaceGroupMember>(), gamResult);
    }

    public async Task<AdministrativeOperationResult> AddMemberAsync(OrganizationProfile organization, string group, string member, string role)
    {
        // If ThrowIfProtectedAsync throws, the exception leaves the method before any request is
        // sent or any history is written; the same guard order is used for removal and role
        // change.
        await SensitiveUserProtectionGuard.CreateConfigured()
            .ThrowIfProtectedAsync(organization, member, SensitiveUserRestriction.GroupMembershipChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // The role is sent exactly as given in the JSON body { email, role }.
            var (document, apiResult) = await _api.SendAsync(organization, HttpMethod.Post, "groups/" + Uri.EscapeDataString(group) + "/members", "https://www.googleapis.com/auth/admin.directory.group.member", new { email = member, role });
            document?.Dispose();
            result = apiResult;
        }
        else
            result = await _gam.RunAsync(organization, ["update", "group", group, "add", role.ToLowerInvariant(), member]);
        await _history.RecordAsync("Add Group Member", organization, group, member, result);
        return result;
    }

    public async Task<AdministrativeOperationResult> RemoveMemberAsync(OrganizationProfile organization, string group, string member)
    {
        await SensitiveUserProtectionGuard.CreateConfigured()
            .ThrowIfProtectedAsync(organization, member, SensitiveUserRestriction.GroupMembershipChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // Both the group and member keys are escaped separately as path segments.
            var (document, apiResult) = await _api.SendAsync(organization, HttpMethod.Delete, "groups/" + Uri.EscapeDataString(group) + "/members/" + Uri.EscapeDataString(member), "https://www.googleapis.com/auth/admin.directory.group.member");
            document?.Dispose();
            result = apiResult;
        }
        else
            result = await _gam.RunAsync(organization, ["update", "group", group, "remove", "user", member]);
        await _history.RecordAsync("Remove Group Member", organization, group, member, result);
        return result;
    }

    public async Task<AdministrativeOperationResult> UpdateMemberRoleAsync(OrganizationProfile organization, string group, string member, string role)
    {
        await SensitiveUserProtectionGuard.CreateConfigured()
            .ThrowIfProtectedAsync(organization, member, SensitiveUserRestriction.GroupMembershipChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // PUT sends the full member body to the member's own path, where AddMemberAsync POSTs
            // to the collection instead.
            var (document, apiResult) = await _api.SendAsync(organization, HttpMethod.Put, "groups/" + Uri.EscapeDataString(group) + "/members/" + Uri.EscapeDataString(member), "https://www.googleapis.com/auth/admin.directory.group.member", new { email = member, role });
            document?.Dispose();
            result = apiResult;
        }
        else
            result = await _gam.RunAsync(organization, ["update", "group", group, "update", role.ToLowerInvariant(), member]);
        await _history.RecordAsync("Update Group Member Role", organization, group, member, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceGroupAlias> Aliases, AdministrativeOperationResult Result)> ListAliasesAsync(OrganizationProfile organization, string group)
    {
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // A single request with no paging; a missing "aliases" property yields an empty array.
            var (document, result) = await _api.SendAsync(organization, HttpMethod.Get, "groups/" + Uri.EscapeDataString(group) + "/aliases", "https://www.googleapis.com/auth/admin.directory.group");
            using (document)
            {
                return (result.Success && document is not null && document.RootElement.TryGetProperty("aliases", out var aliases)
                    ? aliases.EnumerateArray().Select(x => new WorkspaceGroupAlias(Value(x, "alias"))).ToArray()
                    : Array.Empty<WorkspaceGroupAlias>(), result);
            }
        }

        var gam = await _gam.RunAsync(organization, ["info", "group", group]);
        return (gam.Success
            ? gam.StandardOutput.Replace("\r\n", "\n").Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("Alias:", StringComparison.OrdinalIgnoreCase)).Select(x => new WorkspaceGroupAlias(x[(x.IndexOf(':') + 1)..].Trim().Trim('<', '>'))).ToArray()
            : Array.Empty<WorkspaceGroupAlias>(), gam);
    }

    public async Task<AdministrativeOperationResult> ChangeAliasAsync(OrganizationProfile organization, string group, string alias, bool add)
    {
        AdministrativeOperationResult result;

        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // Adding POSTs { alias } to the aliases collection, while removing sends DELETE to the
            // alias's own escaped path with a null body.
            var (document, apiResult) = await _api.SendAsync(
                organization,
                add ? HttpMethod.Post : HttpMethod.Delete,
                add
                    ? "groups/" + Uri.EscapeDataString(group) + "/aliases"
                    : "groups/" + Uri.EscapeDataString(group) + "/aliases/" + Uri.EscapeDataString(alias),
                "https://www.googleapis.com/auth/admin.directory.group",
                add ? new { alias } : null);
            document?.Dispose();
            result = apiResult;
        }
        else
        {
            // Removal on the command path passes only the alias; the group is not part of that
            // command.
            result = await _gam.RunAsync(
                organization,
                add
                    ? ["create", "alias", alias, "group", group]
                    : ["delete", "alias", alias]);
        }

        // The history label depends on add, and the alias is recorded as the secondary subject.
        await _history.RecordAsync(add ? "Add Group Alias" : "Remove Group Alias", organization, group, alias, result);
        return result;
    }

    public async Task<(WorkspaceGroupSettings Settings, AdministrativeOperationResult Result)> GetSettingsAsync(
        OrganizationProfile organization,
        string group)
    {
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // Unlike _api, the settings client is called without a scope argument.
            var (document, result) = await _settingsApi.SendAsync(
                organization,
                HttpMethod.Get,
                "groups/" + Uri.EscapeDataString(group));

            if (!result.Success || document is null)
            {
                document?.Dispose();
                // Default settings come back together with the failing result, so callers must
                // check Result.Success before using the settings.
                return (new WorkspaceGroupSettings(), result);
            }

            try
            {
                // When parsing fails, a copy of the successful result is returned with Success set
                // to false and a parse message, so callers see a failure even though the request
                // itself succeeded. The with expression keeps the other fields.
                if (!TryParseSettingsJson(document.RootElement, out var settings, out var parseError))
                {
                    return (
                        new WorkspaceGroupSettings(),
                        result with
                        {
                            Success = false,
                            StandardError =
                                "Groups Settings API returned an incomplete settings resource. " + parseError
                        });
                }

                return (settings, result);
            }
            finally
            {
                // The finally block disposes the document on both return paths inside the try.
                document.Dispose();
            }
        }

        // Prints just this group with its settings columns; the output is one CSV header and one
        // data row.
        var gamResult = await _gam.RunAsync(
            organization,
            ["print", "groups", "group", group, "settings"]);

        if (!gamResult.Success)
            return (new WorkspaceGroupSettings(), gamResult);

        if (!TryParseGamSettingsCsv(
                gamResult.StandardOutput,
                out var gamSettings,
                out var gamError))
        {
            // As on the API path, a successful run whose output cannot be parsed is turned into a
            // failed result.
            return (
                new WorkspaceGroupSettings(),
                gamResult with
                {
                    Success = false,
                    StandardError = "GAM returned group settings in an unexpected format. " + gamError
                });
        }

        return (gamSettings, gamResult);
    }

    public async Task<AdministrativeOperationResult> UpdateSettingsAsync(
        OrganizationProfile organization,
        string group,
        WorkspaceGroupSettings settings)
    {
        AdministrativeOperationResult result;

        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            // PATCH sends only these five fields. allowExternalMembers is sent as the string
            // "true" or "false", not as a JSON boolean.
            var (document, apiResult) = await _settingsApi.SendAsync(
                organization,
                new HttpMethod("PATCH"),
                "groups/" + Uri.EscapeDataString(group),
                new
                {
                    whoCanJoin = settings.WhoCanJoin,
                    whoCanPostMessage = settings.WhoCanPostMessage,
                    whoCanViewGroup = settings.WhoCanViewGroup,
                    whoCanViewMembership = settings.WhoCanViewMembership,
                    allowExternalMembers = settings.AllowExternalMembers ? "true" : "false"
                });

            document?.Dispose();
            result = apiResult;
        }
        else
        {
            // Each option name is followed by its value; the boolean is again written as "true" or
            // "false".
            result = await _gam.RunAsync(
                organization,
                [
                    "update", "group", group,
                    "whocanjoin", settings.WhoCanJoin,
                    "whocanpostmessage", settings.WhoCanPostMessage,
                    "whocanviewgroup", settings.WhoCanViewGroup,
                    "whocanviewmembership", settings.WhoCanViewMembership,
                    "allowexternalmembers", settings.AllowExternalMembers ? "true" : "false"
                ]);
        }

        // Recorded whether or not the update succeeded; settings changes have no secondary
        // subject.
        await _history.RecordAsync(
            "Update Group Settings",
            organization,
            group,
            null,
            result);
        return result;
    }

    /// <summary>
    /// The four who-can fields must be present as non-blank JSON strings, or parsing fails.
    /// allowExternalMembers is optional: a JSON true or the string "true" in any case counts as
    /// true, and any other kind counts as false. If the field is absent, the default from new
    /// WorkspaceGroupSettings is kept.
    /// </summary>
    private static bool TryParseSettingsJson(
        JsonElement root,
        out WorkspaceGroupSettings settings,
        out string error)
    {
        // Both out values are set first, so every false return hands back default settings and a
        // message.
        settings = new WorkspaceGroupSettings();
        error = "";
        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "The response was not a JSON object.";
            return false;
        }
        // The || chain stops at the first missing field, and TryGetJsonString assigns its out
        // value on both paths, so all four locals are definitely assigned below.
        if (!TryGetJsonString(root, "whoCanJoin", out var whoCanJoin)
            || !TryGetJsonString(root, "whoCanPostMessage", out var whoCanPostMessage)
            || !TryGetJsonString(root, "whoCanViewGroup", out var whoCanViewGroup)
            || !TryGetJsonString(root, "whoCanViewMembership", out var whoCanViewMembership))
        {
            error = "One or more required settings fields were missing.";
            return false;
        }

        settings.WhoCanJoin = whoCanJoin;
        settings.WhoCanPostMessage = whoCanPostMessage;
        settings.WhoCanViewGroup = whoCanViewGroup;
        settings.WhoCanViewMembership = whoCanViewMembership;

        if (TryGetJsonProperty(root, "allowExternalMembers", out var allowExternal))
        {
            settings.AllowExternalMembers =
                allowExternal.ValueKind == JsonValueKind.True ||
                (allowExternal.ValueKind == JsonValueKind.String &&
                 string.Equals(
                     allowExternal.GetString(),
                     "true",
                     StringComparison.OrdinalIgnoreCase));
        }

        return true;
    }

    /// <summary>
    /// Only the header line and the first data row are read. A non-blank JSON-settings column takes
    /// priority over the individual columns and settles the result on its own.
    /// </summary>
    private static bool TryParseGamSettingsCsv(
        string output,
        out WorkspaceGroupSettings settings,
        out string error)
    {
        settings = new WorkspaceGroupSettings();
        error = "";

        if (string.IsNullOrWhiteSpace(output))
        {
            error = "No output was returned.";
            return false;
        }

        // RemoveEmptyEntries drops blank lines, so a trailing newline does not count as a data
        // row.
        var lines = output
            .Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        if (lines.Length < 2)
        {
            error = "The GAM settings result did not contain a header and data row.";
            return false;
        }

        var headers = ParseCsvLine(lines[0]);
        var values = ParseCsvLine(lines[1]);

        if (headers.Length == 0 || values.Length == 0)
        {
            error = "The GAM settings CSV could not be parsed.";
            return false;
        }

        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only as many columns as the shorter row are paired; with 5 headers and 4 values, the
        // fifth header is ignored.
        var count = Math.Min(headers.Length, values.Length);

        // If a header name repeats, the later value replaces the earlier one.
        for (var index = 0; index < count; index++)
            row[headers[index].Trim()] = values[index].Trim();

        // The lookup ignores case because the row dictionary uses OrdinalIgnoreCase.
        if (row.TryGetValue("JSON-settings", out var jsonSettings)
            && !string.IsNullOrWhiteSpace(jsonSettings))
        {
            try
            {
                using var document = JsonDocument.Parse(jsonSettings);

                // The JSON result is returned directly; if it fails, the individual columns are
                // not tried.
                return TryParseSettingsJson(
                    document.RootElement,
                    out settings,
                    out error);
            }
            catch (JsonException exception)
            {
                error = "JSON-settings could not be parsed: " + exception.Message;
                return false;
            }
        }

        if (!TryGetCsv(row, "whoCanJoin", out var whoCanJoin)
            || !TryGetCsv(row, "whoCanPostMessage", out var whoCanPostMessage)
            || !TryGetCsv(row, "whoCanViewGroup", out var whoCanViewGroup)
            || !TryGetCsv(row, "whoCanViewMembership", out var whoCanViewMembership))
        {
            error = "Required Groups Settings columns were not present.";
            return false;
        }

        settings.WhoCanJoin = whoCanJoin;
        settings.WhoCanPostMessage = whoCanPostMessage;
        settings.WhoCanViewGroup = whoCanViewGroup;
        settings.WhoCanViewMembership = whoCanViewMembership;

        // A blank or missing column leaves the default. Any value other than "true", ignoring
        // case, sets false.
        if (TryGetCsv(row, "allowExternalMembers", out var allowExternal))
        {
            settings.AllowExternalMembers = string.Equals(
                allowExternal,
                "true",
                StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Scans the row with a case-insensitive compare, and the first matching key decides. A blank
    /// value still comes out in value but returns false, so a blank column is treated as missing.
    /// </summary>
    private static bool TryGetCsv(
        IReadOnlyDictionary<string, string> row,
        string key,
        out string value)
    {
        foreach (var pair in row)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                continue;

            value = pair.Value;
            return !string.IsNullOrWhiteSpace(value);
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Splits one CSV line. A double quote toggles quoted mode and is not kept, a doubled quote
    /// inside quotes adds one literal quote, and commas inside quotes stay in the field. For
    /// example, a,"b,""c""",d gives a, b,"c" and d.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;

        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];

            if (character == '"')
            {
                if (inQuotes
                    && index + 1 < line.Length
                    && line[index + 1] == '"')
                {
                    field.Append('"');
                    index++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (character == ',' && !inQuotes)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(character);
            }
        }

        // The last field is always added, so "a," gives "a" and "", and an empty line gives one
        // empty field.
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// Only a non-blank JSON string counts; numbers, booleans and null return false with value "".
    /// </summary>
    private static bool TryGetJsonString(
        JsonElement root,
        string name,
        out string value)
    {
        if (TryGetJsonProperty(root, name, out var element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(element.GetString()))
        {
            value = element.GetString()!;
            return true;
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Finds a property by case-insensitive name and takes the first match. A non-object root
    /// returns false with a default element.
    /// </summary>
    private static bool TryGetJsonProperty(
        JsonElement root,
        string name,
        out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
            foreach (var property in root.EnumerateObject())
            {
                if (!string.Equals(
                        property.Name,
                        name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                value = property.Value;
                return true;
            }

        value = default;
        return false;
    }

    /// <summary>
    /// Create POSTs to the groups collection; update PATCHes groups/{email}. Both send the same {
    /// email, name, description } body, and the command path passes name and description as option
    /// pairs.
    /// </summary>
    private async Task<AdministrativeOperationResult> ChangeGroupAsync(OrganizationProfile organization, bool create, string email, string name, string description)
    {
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceConnectorType.GoogleApi)
        {
            var (document, apiResult) = await _api.SendAsync(organization, create ? HttpMethod.Post : new HttpMethod("PATCH"), create ? "groups" : "groups/" + Uri.EscapeDataString(email), "https://www.googleapis.com/auth/admin.directory.group", new { email, name, description });
            document?.Dispose();
            result = apiResult;
        }
        else
            result = await _gam.RunAsync(organization, create ? ["create", "group", email, "name", name, "description", description] : ["update", "group", email, "name", name, "description", description]);
        await _history.RecordAsync(create ? "Create Group" : "Update Group", organization, email, null, result);
        return result;
    }

    /// <summary>
    /// directMembersCount is read as a string and parsed, so "12" becomes 12; an absent or
    /// unparsable value gives 0.
    /// </summary>
    private static WorkspaceGroup ParseGroup(JsonElement item) => new(Value(item, "email"), Value(item, "name"), Value(item, "description"), item.TryGetProperty("directMembersCount", out var count) && int.TryParse(count.GetString(), out var parsed) ? parsed : 0, Value(item, "id"));

    /// <summary>
    /// Returns "" for a missing property and for a JSON null, because GetString returns null there.
    /// </summary>
    private static string Value(JsonElement item, string name) => item.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

    /// <summary>
    /// Rows whose email lacks '@' are dropped, and the id is "" because the command output has no
    /// id column.
    /// </summary>
    private static WorkspaceGroup[] ParseGroupsCsv(string csv) => ParseCsv(csv).Select(row => new WorkspaceGroup(Get(row, "email"), Get(row, "name"), Get(row, "description"), int.TryParse(Get(row, "directmemberscount"), out var count) ? count : 0, "")).Where(x => x.Email.Contains('@')).ToArray();

    private static WorkspaceGroupMember[] ParseMembersCsv(string csv) => ParseCsv(csv).Select(row => new WorkspaceGroupMember(Get(row, "email"), Get(row, "role"), Get(row, "type"), Get(row, "status"), "")).Where(x => x.Email.Contains('@')).ToArray();

    /// <summary>
    /// A missing column gives "", which also makes the '@' filter drop a row with no email column.
    /// </summary>
    private static string Get(Dictionary<string, string> row, string key) => row.TryGetValue(key, out var value) ? value : "";

    /// <summary>
    /// A lazy iterator: the first non-empty line is the header and each later line becomes a row.
    /// With fewer than two lines it yields nothing. Keys ignore case, so an "Email" header matches
    /// the "email" lookups.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> ParseCsv(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
            yield break;
        var headers = SplitCsv(lines[0]);
        for (var index = 1; index < lines.Length; index++)
        {
            var values = SplitCsv(lines[index]);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Columns beyond the shorter of the header and value lists are left out of the row.
            for (var column = 0; column < headers.Length && column < values.Length; column++) row[headers[column].Trim()] = values[column].Trim();
            yield return row;
        }
    }

    /// <summary>
    /// Follows the same quoting rules as ParseCsvLine: doubled quotes inside quotes become one
    /// quote, and commas inside quotes are kept.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var values = new List<string>();
        var inQuotes = false;
        var current = new System.Text.StringBuilder();
        for (var index = 0; index < line.Length; index++)
        {
            var ch = line[index];
            if (ch == '"')
            {
                if (inQuotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else inQuotes = !inQuotes;
            }
            else if (ch == ',' && !inQuotes) { values.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        values.Add(current.ToString());
        return values.ToArray();
    }

    private static Dictionary<string, string> ParseKeyValues(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.None))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                values[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return values;
    }

    /// <summary>
    /// Returns the stored value unchanged, or the fallback when the key is absent.
    /// </summary>
    private static string MapRaw(Dictionary<string, string> values, string key, string fallback) => values.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Turns spaces into underscores and upper-cases the result, so "All In Domain" becomes
    /// "ALL_IN_DOMAIN"; the fallback is returned as given.
    /// </summary>
    private static string Map(Dictionary<string, string> values, string key, string fallback) => values.TryGetValue(key, out var value) ? value.Replace(' ', '_').ToUpperInvariant() : fallback;
}

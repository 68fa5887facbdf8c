/*
 * Manages calendar administration for an organization: a user's calendars, their ACL entries and
 * events, and the organization's resource calendars. Each public method chooses a back end by
 * org.ConnectorType. With GoogleApi it calls Calendar or Directory REST paths through the API
 * clients and maps the JSON "items" array. Otherwise it runs GAM commands and parses their CSV
 * standard output through Rows, Split and G. Mutating methods record the outcome in administrative
 * history after the call, successful or not. ACL and event changes first pass the involved users
 * through the sensitive-user guard, which can throw before anything is sent or recorded.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Each instance creates its own calendar client, directory client, GAM runner and history service,
/// and every method below shares them.
/// </summary>
public sealed class CalendarAdminService
{
    private readonly GoogleCalendarApiClient _calendar = new();
    private readonly GoogleDirectoryApiClient _directory = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new(null, null);

    public async Task<(IReadOnlyList<WorkspaceCalendar> Calendars, AdministrativeOperationResult Command)>
        ListCalendarsAsync(OrganizationProfile org, string user)
    {
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // Only one page is requested, with maxResults=250, and no continuation is followed.
            var (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Get, "users/me/calendarList?maxResults=250");
            // The document may be null; a using block accepts null and simply skips disposal.
            using (doc)
            {
                // A null document or a root without "items" yields an empty list, while the
                // command result is still returned for the caller to inspect.
                var items = doc is not null && doc.RootElement.TryGetProperty("items", out var arr)
                    ? arr.EnumerateArray().Select(x => new WorkspaceCalendar(V(x,"id"),V(x,"summary"),V(x,"accessRole"),V(x,"timeZone"),B(x,"primary"))).ToArray()
                    : [];
                return (items, cmd);
            }
        }
        var result = await _gam.RunAsync(org, ["user", user, "print", "calendars"]);
        // G tries header aliases in order, so "id" wins over "calendarId" when both exist.
        // "primary" counts only when it equals "true" in any case. Rows with an empty id are
        // dropped.
        var data = result.Success
            ? Rows(result.StandardOutput).Select(x => new WorkspaceCalendar(G(x,"id","calendarId"),G(x,"summary","name"),G(x,"accessRole"),G(x,"timeZone"),G(x,"primary").Equals("true",StringComparison.OrdinalIgnoreCase))).Where(x=>x.Id.Length>0).ToArray()
            : [];
        return (data, result);
    }

    public async Task<(IReadOnlyList<WorkspaceCalendarAcl> Acl, AdministrativeOperationResult Command)>
        ListAclAsync(OrganizationProfile org, string user, string calendarId)
    {
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // E escapes the calendar id for the path, so an address containing '@' is sent as %40.
            var (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Get, $"calendars/{E(calendarId)}/acl?maxResults=250");
            using (doc)
            {
                // Scope type and value come from the nested "scope" object and are empty strings
                // when it is absent.
                var items = doc is not null && doc.RootElement.TryGetProperty("items", out var arr)
                    ? arr.EnumerateArray().Select(x => new WorkspaceCalendarAcl(V(x,"id"),x.TryGetProperty("scope", out var s)?V(s,"type"):"",x.TryGetProperty("scope", out s)?V(s,"value"):"",V(x,"role"))).ToArray()
                    : [];
                return (items, cmd);
            }
        }
        var result = await _gam.RunAsync(org, BuildGamListAclArguments(user, calendarId));
        // On GAM failure the list is empty, but the failed result is still returned.
        return (result.Success ? ParseAclCsv(result.StandardOutput) : [], result);
    }

    public async Task<AdministrativeOperationResult> SetAclAsync(
        OrganizationProfile org,
        string user,
        string calendarId,
        string type,
        string value,
        string role,
        string auditCalendarName = "")
    {
        // Normalizes the type, so " User " becomes "user". For "default" the value is forced empty
        // because that scope carries no value.
        var normalizedType = type.Trim().ToLowerInvariant();
        var normalizedValue = normalizedType == "default" ? "" : value.Trim();
        // The acting user is checked first. For a user scope the grantee is checked too, and a
        // throw here happens before any request or history record.
        var sensitiveGuard = SensitiveUserProtectionGuard.CreateConfigured();
        await sensitiveGuard.ThrowIfProtectedAsync(org, user, SensitiveUserRestriction.CalendarPermissionsChange);
        if (normalizedType == "user" && normalizedValue.Length > 0)
        {
            await sensitiveGuard.ThrowIfProtectedAsync(org, normalizedValue, SensitiveUserRestriction.CalendarPermissionsChange);
        }

        AdministrativeOperationResult result;
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            var body = new { scope = new { type = normalizedType, value = normalizedValue }, role };
            var (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Post, $"calendars/{E(calendarId)}/acl?sendNotifications=false", body);
            doc?.Dispose();
            result = cmd;
            // If the insert fails with exit code 409, the same body is sent again with PUT to the
            // existing rule's path. The rule id is built as type:value, so a group scope becomes
            // "group:" plus the value, and the default scope becomes just "default".
            if (!result.Success && result.ExitCode == 409)
            {
                var ruleId = normalizedType == "default" ? "default" : normalizedType + ":" + normalizedValue;
                (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Put, $"calendars/{E(calendarId)}/acl/{E(ruleId)}?sendNotifications=false", body);
                doc?.Dispose();
                result = cmd;
            }
        }
        else
        {
            // GAM's add syntax takes no value for the default scope, so the value argument is left
            // out there.
            var args = normalizedType == "default"
                ? new[] { "calendar", calendarId, "add", role, "default", "sendnotifications", "false" }
                : new[] { "calendar", calendarId, "add", role, normalizedType, normalizedValue, "sendnotifications", "false" };
            result = await _gam.RunAsync(org, args);
        }

        // The history detail has the form type:value=role, so granting reader to a user is
        // recorded as "user:" plus the value plus "=reader".
        await _history.RecordAsync("Add Calendar Permission", org,
            AuditTarget(calendarId, auditCalendarName), $"{normalizedType}:{normalizedValue}={role}", result);
        return result;
    }

    public async Task<AdministrativeOperationResult> DeleteAclAsync(
        OrganizationProfile org,
        string user,
        string calendarId,
        WorkspaceCalendarAcl acl,
        string auditCalendarName = "")
    {
        var sensitiveGuard = SensitiveUserProtectionGuard.CreateConfigured();
        await sensitiveGuard.ThrowIfProtectedAsync(org, user, SensitiveUserRestriction.CalendarPermissionsChange);
        // Unlike SetAclAsync, the scope type is compared case-insensitively, and a whitespace-only
        // value skips the grantee check.
        if (string.Equals(acl.ScopeType, "user", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(acl.ScopeValue))
        {
            await sensitiveGuard.ThrowIfProtectedAsync(org, acl.ScopeValue, SensitiveUserRestriction.CalendarPermissionsChange);
        }

        AdministrativeOperationResult result;
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // The API path deletes by the entry's Id, while the GAM path identifies the entry by
            // scope type and value instead.
            var (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Delete, $"calendars/{E(calendarId)}/acl/{E(acl.Id)}");
            doc?.Dispose();
            result = cmd;
        }
        else
        {
            result = await _gam.RunAsync(org, BuildGamDeleteAclArguments(calendarId, acl.ScopeType, acl.ScopeValue));
        }
        await _history.RecordAsync("Remove Calendar Permission", org, AuditTarget(calendarId, auditCalendarName), acl.ScopeType + ":" + acl.ScopeValue, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceCalendarResource> Resources, AdministrativeOperationResult Command)>
        ListResourcesAsync(OrganizationProfile org)
    {
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // The directory client is given the resource-calendar scope explicitly, and one page
            // of up to 500 resources is read.
            var (doc, cmd) = await _directory.SendAsync(org, HttpMethod.Get, "customer/my_customer/resources/calendars?maxResults=500", "https://www.googleapis.com/auth/admin.directory.resource.calendar");
            using (doc)
            {
                var items = doc is not null && doc.RootElement.TryGetProperty("items", out var arr)
                    ? arr.EnumerateArray().Select(Resource).ToArray() : [];
                return (items, cmd);
            }
        }
        // The GAM path passes the view permission that the runner is given for this command.
        var result = await _gam.RunAsync(org, ["print", "resources"], requiredPermission: OrganizationPermission.CalendarResourcesView);
        // A capacity that is missing or not an integer becomes 0, and rows without an email are
        // dropped.
        var rows = result.Success
            ? Rows(result.StandardOutput).Select(x => new WorkspaceCalendarResource(G(x,"resourceId","id"),G(x,"resourceEmail","email"),G(x,"resourceName","name"),G(x,"resourceDescription","description"),int.TryParse(G(x,"capacity"),out var c)?c:0,G(x,"buildingId"))).Where(x=>x.Email.Length>0).ToArray() : [];
        return (rows, result);
    }

    public async Task<AdministrativeOperationResult> SaveResourceAsync(OrganizationProfile org, WorkspaceCalendarResource resource, bool create)
    {
        AdministrativeOperationResult result;
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // The body carries BuildingId, but the GAM arguments below carry only id, name,
            // description and capacity.
            var body = new { resourceId = resource.Id, resourceName = resource.Name, resourceDescription = resource.Description, capacity = resource.Capacity, buildingId = resource.BuildingId };
            // Create posts to the collection, while update sends PATCH to the resource's own
            // escaped path.
            var (doc, cmd) = await _directory.SendAsync(org, create ? HttpMethod.Post : new HttpMethod("PATCH"), create ? "customer/my_customer/resources/calendars" : $"customer/my_customer/resources/calendars/{E(resource.Id)}", "https://www.googleapis.com/auth/admin.directory.resource.calendar", body);
            doc?.Dispose();
            result = cmd;
        }
        else
        {
            IReadOnlyList<string> args = create
                ? ["create", "resource", resource.Id, "name", resource.Name, "description", resource.Description, "capacity", resource.Capacity.ToString()]
                : ["update", "resource", resource.Id, "name", resource.Name, "description", resource.Description, "capacity", resource.Capacity.ToString()];
            result = await _gam.RunAsync(org, args, requiredPermission: OrganizationPermission.CalendarResourcesChange);
        }
        // The history detail falls back to the id when the resource has no email, as a new
        // resource may not.
        await _history.RecordAsync(create ? "Create Calendar Resource" : "Update Calendar Resource", org, AuditTarget(resource.Id, resource.Name), string.IsNullOrWhiteSpace(resource.Email) ? resource.Id : resource.Email, result);
        return result;
    }

    public async Task<AdministrativeOperationResult> DeleteResourceAsync(OrganizationProfile org, string id, string auditResourceName = "")
    {
        AdministrativeOperationResult result;
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            var (doc, cmd) = await _directory.SendAsync(org, HttpMethod.Delete, $"customer/my_customer/resources/calendars/{E(id)}", "https://www.googleapis.com/auth/admin.directory.resource.calendar");
            doc?.Dispose();
            result = cmd;
        }
        else
        {
            // The change permission is passed to the runner just as on create and update.
            result = await _gam.RunAsync(org, ["delete", "resource", id], requiredPermission: OrganizationPermission.CalendarResourcesChange);
        }
        await _history.RecordAsync("Delete Calendar Resource", org, AuditTarget(id, auditResourceName), id, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceCalendarEvent> Events, AdministrativeOperationResult Command)>
        ListEventsAsync(OrganizationProfile org, string user, string calendarId, DateTimeOffset from, DateTimeOffset to)
    {
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // Both bounds are converted to UTC, written in round-trip "O" format and escaped.
            // singleEvents=true asks for recurring events to be expanded into instances, and
            // orderBy=startTime depends on that. One page of up to 250 events is read.
            var path = $"calendars/{E(calendarId)}/events?singleEvents=true&orderBy=startTime&maxResults=250&timeMin={E(from.UtcDateTime.ToString("O"))}&timeMax={E(to.UtcDateTime.ToString("O"))}";
            var (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Get, path);
            using (doc)
            {
                var items = doc is not null && doc.RootElement.TryGetProperty("items", out var arr)
                    ? arr.EnumerateArray().Select(Event).ToArray() : [];
                return (items, cmd);
            }
        }
        // The GAM path passes the bounds in their own offsets without converting them to UTC.
        var result = await _gam.RunAsync(org, ["calendar", calendarId, "print", "events", "timeMin", from.ToString("O"), "timeMax", to.ToString("O")]);
        // Start and end go through Date, so an unparseable or missing value becomes null rather
        // than failing the row.
        var events = result.Success
            ? Rows(result.StandardOutput).Select(x => new WorkspaceCalendarEvent(G(x,"id","eventId"),G(x,"summary","subject"),Date(G(x,"start","startTime")),Date(G(x,"end","endTime")),G(x,"organizer","organizerEmail"),G(x,"status"))).Where(x=>x.Id.Length>0).ToArray()
            : [];
        return (events, result);
    }

    public async Task<AdministrativeOperationResult> DeleteEventAsync(OrganizationProfile org, string user, string calendarId, string eventId, string auditCalendarName = "", string auditEventSummary = "")
    {
        var sensitiveGuard = SensitiveUserProtectionGuard.CreateConfigured();
        // Only the calendar's owner is guarded for event deletion; attendees are not checked.
        await sensitiveGuard.ThrowIfProtectedAsync(org, user, SensitiveUserRestriction.CalendarEventsDelete);

        AdministrativeOperationResult result;
        if (org.ConnectorType == AdministrativeConnectorType.GoogleApi)
        {
            // sendUpdates=all asks the API to notify the event's guests of the cancellation.
            var (doc, cmd) = await _calendar.SendAsync(org, user, HttpMethod.Delete, $"calendars/{E(calendarId)}/events/{E(eventId)}?sendUpdates=all");
            doc?.Dispose();
            result = cmd;
        }
        else
            result = await _gam.RunAsync(org, ["calendar", calendarId, "deleteevent", eventId, "doit"]);
        // The history target is the event summary, falling back to the event id, and the detail
        // names the calendar by name or id.
        await _history.RecordAsync("Delete Calendar Event", org, AuditTarget(eventId, auditEventSummary), AuditTarget(calendarId, auditCalendarName), result);
        return result;
    }

    /// <summary>Uses the display name when one is given, otherwise falls back to the identifier.</summary>
    private static string AuditTarget(string id, string displayName)
        => string.IsNullOrWhiteSpace(displayName) ? id : displayName.Trim();

    /// <summary>
    /// Lists ACL entries as the given user, so the user's access to the calendar applies.
    /// </summary>
    private static string[] BuildGamListAclArguments(string user, string calendarId)
        => ["user", user, "print", "calendaracls", calendarId];

    /// <summary>GAM's ACL grammar omits the identifier for every public default entry.</summary>
    private static string[] BuildGamDeleteAclArguments(string calendarId, string scopeType, string scopeValue)
        => string.Equals(scopeType, "default", StringComparison.OrdinalIgnoreCase)
               ? ["calendar", calendarId, "delete", "default"]
               : ["calendar", calendarId, "delete", scopeType, scopeValue];

    /// <summary>
    /// Dotted headers such as "scope.type" are tried before plain ones. Rows with a blank role are
    /// skipped, which also drops blank or malformed lines.
    /// </summary>
    private static WorkspaceCalendarAcl[] ParseAclCsv(string csv)
        => Rows(csv).Select(row => new WorkspaceCalendarAcl(
                G(row, "id"),
                G(row, "scope.type", "type"),
                G(row, "scope.value", "value"),
                G(row, "role")))
            .Where(acl => !string.IsNullOrWhiteSpace(acl.Role))
            .ToArray();

    /// <summary>
    /// Capacity is 0 when the property is absent or does not fit an Int32.
    /// </summary>
    private static WorkspaceCalendarResource Resource(JsonElement x) => new(
        V(x,"resourceId"), V(x,"resourceEmail"), V(x,"resourceName"), V(x,"resourceDescription"),
        x.TryGetProperty("capacity", out var c) && c.TryGetInt32(out var cap) ? cap : 0, V(x,"buildingId"));

    /// <summary>
    /// The organizer is read from the nested "organizer" object's email and is empty when that
    /// object is missing.
    /// </summary>
    private static WorkspaceCalendarEvent Event(JsonElement x) => new(
        V(x,"id"), V(x,"summary"),
        Time(x, "start"),
        Time(x, "end"),
        x.TryGetProperty("organizer", out var o) ? V(o,"email") : "",
        V(x,"status"));

    /// <summary>
    /// Prefers "dateTime" and falls back to "date", the date-only form used for all-day events. A
    /// missing property gives null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement x, string p)
        => x.TryGetProperty(p, out var v)
           ? Date(V(v, "dateTime").Length > 0 ? V(v, "dateTime") : V(v, "date"))
           : null;

    /// <summary>
    /// Parsing uses the current culture. Empty or unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? Date(string value)
        => DateTimeOffset.TryParse(value, out var result) ? result : null;

    private static WorkspaceCalendarAcl[] ParseAcl(string json)
    {
        var result = new List<WorkspaceCalendarAcl>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("items", out var items))
                root = items;
            foreach (var x in root.ValueKind == JsonValueKind.Array ? (IEnumerable<JsonElement>)root.EnumerateArray() : new[] { root })
                AddAcl(result, x);
        }
        catch (JsonException)
        {
            foreach (var line in json.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    AddAcl(result, doc.RootElement);
                }
                catch (JsonException)
                {
                    // Human-readable GAM output is intentionally ignored.
                }
            }
        }
        return result.ToArray();
    }

    private static void AddAcl(List<WorkspaceCalendarAcl> results, JsonElement x)
    {
        var role = V(x,"role"); if (role.Length == 0) return;
        var type = V(x,"scope.type"); var value = V(x,"scope.value");
        if (type.Length == 0) type = V(x,"type"); if (value.Length == 0) value = V(x,"value");
        results.Add(new WorkspaceCalendarAcl(V(x,"id"), type, value, role));
    }

    /// <summary>
    /// A dotted path walks nested objects one part at a time, so "scope.type" reads scope and then
    /// type. If any step is missing or not an object, the result is "". String values come back
    /// unquoted, while numbers and booleans come back as their JSON text.
    /// </summary>
    private static string V(JsonElement x, string p)
    {
        if (p.Contains('.'))
        {
            foreach (var part in p.Split('.'))
                if (x.ValueKind != JsonValueKind.Object || !x.TryGetProperty(part, out x)) return "";
            return x.ToString();
        }
        return x.TryGetProperty(p, out var v) ? v.ToString() : "";
    }

    /// <summary>
    /// True only for the JSON literal true; the string "true" gives false.
    /// </summary>
    private static bool B(JsonElement x, string p) => x.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
    private static string E(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// The first key present wins even when its value is empty, so a blank "id" column hides a
    /// filled "calendarId".
    /// </summary>
    private static string G(Dictionary<string,string> row, params string[] keys)
    {
        foreach (var k in keys)
            if (row.TryGetValue(k, out var v)) return v;
        return "";
    }

    /// <summary>
    /// The first non-empty line is the header, and blank lines are removed. Fewer than two lines
    /// yields no rows. Keys are matched case-insensitively.
    /// </summary>
    private static IEnumerable<Dictionary<string,string>> Rows(string csv)
    {
        var lines = csv.Replace("\r\n","\n").Split('\n',StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2) yield break;
        var h = Split(lines[0]);
        for (var i=1;i<lines.Length;i++)
        {
            var p = Split(lines[i]); var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Columns pair up to the shorter of header and row, so extra fields are ignored and
            // missing ones stay absent. With a duplicated header name, the later column overwrites
            // the earlier one.
            for (var n=0;n<h.Length && n<p.Length;n++) d[h[n].Trim()] = p[n].Trim();
            yield return d;
        }
    }
    /// <summary>
    /// Splits one CSV line with quote handling. Commas inside quotes are kept, and a doubled quote
    /// inside quotes becomes one literal quote. For example, a,"b,c","d""e" gives a, b,c and d"e.
    /// </summary>
    private static string[] Split(string line)
    {
        var result=new List<string>(); var text=new StringBuilder(); var quoted=false;
        for(var i=0;i<line.Length;i++)
        {
            var c=line[i];
            if(c=='"'){if(quoted&&i+1<line.Length&&line[i+1]=='"'){text.Append('"');i++;}else quoted=!quoted;}
            else if(c==','&&!quoted){result.Add(text.ToString());text.Clear();}
            else text.Append(c);
        }
        // The last field is always added, so a trailing comma yields a final empty field and an
        // empty line yields one empty field.
        result.Add(text.ToString()); return result.ToArray();
    }
}

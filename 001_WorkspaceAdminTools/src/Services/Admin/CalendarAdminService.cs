/*
 * Lists and changes a Workspace organization's calendars, calendar permissions, calendar resources
 * and events. Each public method first asks Demo whether demo isolation is active; if so, it reads
 * or edits the in-memory state for the organization's domain and returns a simulated success.
 * Otherwise it sends the request to Google REST clients (the Calendar client acting as a user, or
 * the Directory client for resources) or to GAM, depending on org.ConnectorType. JSON replies go
 * through V and B and are disposed once projected, while GAM output is parsed as CSV by Rows,
 * Split and G. The write methods record their outcome in administrative history, and the
 * permission and event writes pass the sensitive-user guard first.
 */
using System.Text;
using System;
using System.Net.Http;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Calendar permissions, calendars, resources and event management through Google APIs or GAM.</summary>
public sealed class CalendarAdminService
{
    /// <summary>
    /// The service holds no state beyond these four collaborators, each created per service
    /// instance.
    /// </summary>
    private readonly GoogleCalendarApiClient _calendar = new();
    private readonly GoogleDirectoryApiClient _directory = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();

    public async Task<(IReadOnlyList<WorkspaceCalendar> Calendars, AdministrativeOperationResult Result)> ListCalendarsAsync(OrganizationProfile org, string user)
    {
        // In demo mode the calendar list is keyed by the trimmed user, so " a@x " and "a@x" find
        // the same entry; an unknown user gives an empty list.
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOperationAvailable(false); return (state.Calendars.TryGetValue(user.Trim(), out var list) ? list.ToArray() : Array.Empty<WorkspaceCalendar>(), DemoResult(org, "List calendars", "Calendars loaded.")); }
        JsonDocument? doc = null; AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            (doc, result) = await _calendar.SendAsync(org, user, HttpMethod.Get, "users/me/calendarList?maxResults=250");
            // A null document or a reply with no "items" gives an empty array, but the result is
            // still returned so the caller can see the failure.
            var items = doc?.RootElement.TryGetProperty("items", out var i) == true ? i.EnumerateArray().Select(x => new WorkspaceCalendar(V(x, "id"), V(x, "summary"), V(x, "accessRole"), V(x, "timeZone"), B(x, "primary"))).ToArray() : Array.Empty<WorkspaceCalendar>();
            // The tuple is built before Dispose because V copies every value out with ToString and
            // the array is materialized, so nothing still points into the disposed document.
            var response = (items, result); doc?.Dispose(); return response;
        }
        result = await _gam.RunAsync(org, new[] { "user", user, "print", "calendars" });
        // G tries several column names, for example "id" and then "calendarId". Rows with no id
        // are dropped, and "primary" is true only for the text "true" in any letter case.
        return (result.Success ? Rows(result.StandardOutput).Select(x => new WorkspaceCalendar(G(x, "id", "calendarId"), G(x, "summary", "name"), G(x, "accessRole"), G(x, "timeZone"), G(x, "primary").Equals("true", StringComparison.OrdinalIgnoreCase))).Where(x => x.Id.Length > 0).ToArray() : Array.Empty<WorkspaceCalendar>(), result);
    }

    public async Task<(IReadOnlyList<WorkspaceCalendarAcl> Acl, AdministrativeOperationResult Result)> ListAclAsync(OrganizationProfile org, string user, string calendarId)
    {
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOperationAvailable(false); return (state.CalendarAcls.TryGetValue(calendarId, out var list) ? list.ToArray() : Array.Empty<WorkspaceCalendarAcl>(), DemoResult(org, "List calendar permissions", "Calendar permissions loaded.")); }
        JsonDocument? doc = null; AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            (doc, result) = await _calendar.SendAsync(org, user, HttpMethod.Get, $"calendars/{Escape(calendarId)}/acl?maxResults=250");
            // A missing "scope" object leaves both the scope type and the scope value empty
            // instead of failing the whole list.
            var response = (doc?.RootElement.TryGetProperty("items", out var i) == true ? i.EnumerateArray().Select(x => new WorkspaceCalendarAcl(V(x, "id"), x.TryGetProperty("scope", out var s) ? V(s, "type") : "", x.TryGetProperty("scope", out s) ? V(s, "value") : "", V(x, "role"))).ToArray() : Array.Empty<WorkspaceCalendarAcl>(), result); doc?.Dispose(); return response;
        }
        result = await _gam.RunAsync(org, BuildGamListAclArguments(user, calendarId));
        // ParseAclCsv drops CSV rows with no role, so a header-only or malformed output gives an
        // empty list.
        return (result.Success ? ParseAclCsv(result.StandardOutput) : Array.Empty<WorkspaceCalendarAcl>(), result);
    }

    public async Task<AdministrativeOperationResult> SetAclAsync(OrganizationProfile org, string user, string calendarId, string type, string value, string role, string auditCalendarName = "")
    {
        // The type is trimmed and lowercased, and "default" clears the value. For example, type "
        // User " with value " a@x " becomes "user" and "a@x", and later rule id "user:a@x".
        var normalizedType = type.Trim().ToLowerInvariant(); var normalizedValue = normalizedType == "default" ? "" : value.Trim();
        // The demo branch is an upsert: any rule with the same id, compared case-insensitively, is
        // removed before the new one is added. The history detail has the form "type:value=role",
        // which gives "default:=role" for the default scope.
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOrganizationWriteAllowed(); if (!state.CalendarAcls.TryGetValue(calendarId, out var acl)) state.CalendarAcls[calendarId] = acl = new(); var id = normalizedType == "default" ? "default" : normalizedType + ":" + normalizedValue; acl.RemoveAll(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)); acl.Add(new(id, normalizedType, normalizedValue, role)); var r = DemoResult(org, "Add calendar permission", "Calendar permission added (simulated)."); await _history.RecordAsync("Add Calendar Permission", org, AuditTarget(calendarId, auditCalendarName), $"{normalizedType}:{normalizedValue}={role}", r); return r; }
        var guard = SensitiveUserProtectionGuard.CreateConfigured();
        // The calendar owner is checked before any request goes out.
        await guard.ThrowIfProtectedAsync(org, user, SensitiveUserRestriction.CalendarPermissionsChange);
        // When the grant targets a single user, that grantee is checked as well.
        if (normalizedType == "user" && normalizedValue.Length > 0) await guard.ThrowIfProtectedAsync(org, normalizedValue, SensitiveUserRestriction.CalendarPermissionsChange);
        AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            // The role is passed as given; only the scope is normalized.
            var body = new { scope = new { type = normalizedType, value = normalizedValue }, role };
            (var doc, result) = await _calendar.SendAsync(org, user, HttpMethod.Post, $"calendars/{Escape(calendarId)}/acl?sendNotifications=false", body); doc?.Dispose();
            // A 409 reported in ExitCode is taken to mean the rule already exists, so the same
            // body is sent again as a PUT on the rule id, and that PUT's result replaces the
            // first.
            if (!result.Success && result.ExitCode == 409)
            {
                // The rule id follows the same "type:value" or "default" form as the demo branch.
                // Escape keeps ':' and '@' inside one path segment.
                var ruleId = normalizedType == "default" ? "default" : normalizedType + ":" + normalizedValue;
                (doc, result) = await _calendar.SendAsync(org, user, HttpMethod.Put, $"calendars/{Escape(calendarId)}/acl/{Escape(ruleId)}?sendNotifications=false", body); doc?.Dispose();
            }
        }
        else result = await _gam.RunAsync(org, normalizedType == "default" ? new[] { "calendar", calendarId, "add", role, "default", "sendnotifications", "false" } : new[] { "calendar", calendarId, "add", role, normalizedType, normalizedValue, "sendnotifications", "false" });
        // History is written whether the call succeeded or failed, using the final result after
        // any retry.
        await _history.RecordAsync("Add Calendar Permission", org, AuditTarget(calendarId, auditCalendarName), $"{normalizedType}:{normalizedValue}={role}", result);
        return result;
    }

    public async Task<AdministrativeOperationResult> DeleteAclAsync(OrganizationProfile org, string user, string calendarId, WorkspaceCalendarAcl acl, string auditCalendarName = "")
    {
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOrganizationWriteAllowed(); if (state.CalendarAcls.TryGetValue(calendarId, out var list)) list.RemoveAll(item => item.Id.Equals(acl.Id, StringComparison.OrdinalIgnoreCase)); var r = DemoResult(org, "Remove calendar permission", "Calendar permission removed (simulated)."); await _history.RecordAsync("Remove Calendar Permission", org, AuditTarget(calendarId, auditCalendarName), acl.ScopeType + ":" + acl.ScopeValue, r); return r; }
        var guard = SensitiveUserProtectionGuard.CreateConfigured();
        await guard.ThrowIfProtectedAsync(org, user, SensitiveUserRestriction.CalendarPermissionsChange);
        // The grantee is checked only for user scopes. The type is compared case-insensitively
        // because the ACL can come from either connector's parser.
        if (string.Equals(acl.ScopeType, "user", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(acl.ScopeValue)) await guard.ThrowIfProtectedAsync(org, acl.ScopeValue, SensitiveUserRestriction.CalendarPermissionsChange);
        AdministrativeOperationResult result;
        // The API deletes by rule id, while the GAM branch deletes by scope type and value.
        if (org.ConnectorType == ConnectorType.GoogleApi) { var (d, r) = await _calendar.SendAsync(org, user, HttpMethod.Delete, $"calendars/{Escape(calendarId)}/acl/{Escape(acl.Id)}"); d?.Dispose(); result = r; }
        else result = await _gam.RunAsync(org, BuildGamDeleteAclArguments(calendarId, acl.ScopeType, acl.ScopeValue));
        await _history.RecordAsync("Remove Calendar Permission", org, AuditTarget(calendarId, auditCalendarName), acl.ScopeType + ":" + acl.ScopeValue, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceCalendarResource> Resources, AdministrativeOperationResult Result)> ListResourcesAsync(OrganizationProfile org)
    {
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOperationAvailable(false); return (state.CalendarResources.ToArray(), DemoResult(org, "List calendar resources", "Calendar resources loaded.")); }
        JsonDocument? doc = null; AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            (doc, result) = await _directory.SendAsync(org, HttpMethod.Get, "customer/my_customer/resources/calendars?maxResults=500", "https://www.googleapis.com/auth/admin.directory.resource.calendar");
            var response = (doc?.RootElement.TryGetProperty("items", out var i) == true ? i.EnumerateArray().Select(Resource).ToArray() : Array.Empty<WorkspaceCalendarResource>(), result); doc?.Dispose(); return response;
        }
        result = await _gam.RunAsync(org, new[] { "print", "resources" });
        // A capacity that cannot be parsed becomes 0. Rows without an email are dropped, unlike
        // the API path, which keeps every item.
        return (result.Success ? Rows(result.StandardOutput).Select(x => new WorkspaceCalendarResource(G(x, "resourceId", "id"), G(x, "resourceEmail", "email"), G(x, "resourceName", "name"), G(x, "resourceDescription", "description"), int.TryParse(G(x, "capacity"), out var c) ? c : 0, G(x, "buildingId"))).Where(x => x.Email.Length > 0).ToArray() : Array.Empty<WorkspaceCalendarResource>(), result);
    }

    public async Task<AdministrativeOperationResult> SaveResourceAsync(OrganizationProfile org, WorkspaceCalendarResource resource, bool create)
    {
        // The demo branch replaces any resource with the same id whatever create says. The history
        // detail prefers the email and falls back to the id.
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOrganizationWriteAllowed(); state.CalendarResources.RemoveAll(item => item.Id.Equals(resource.Id, StringComparison.OrdinalIgnoreCase)); state.CalendarResources.Add(resource); var r = DemoResult(org, create ? "Create calendar resource" : "Update calendar resource", "Calendar resource " + (create ? "created" : "updated") + " (simulated)."); await _history.RecordAsync(create ? "Create Calendar Resource" : "Update Calendar Resource", org, AuditTarget(resource.Id, resource.Name), string.IsNullOrWhiteSpace(resource.Email) ? resource.Id : resource.Email, r); return r; }
        AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            // The body carries the id, name, description, capacity and building id; the email is
            // not sent.
            var body = new { resourceId = resource.Id, resourceName = resource.Name, resourceDescription = resource.Description, capacity = resource.Capacity, buildingId = resource.BuildingId };
            (var d, result) = await _directory.SendAsync(org, create ? HttpMethod.Post : new HttpMethod("PATCH"), create ? "customer/my_customer/resources/calendars" : $"customer/my_customer/resources/calendars/{Escape(resource.Id)}", "https://www.googleapis.com/auth/admin.directory.resource.calendar", body); d?.Dispose();
        }
        else result = await _gam.RunAsync(org, create ? new[] { "create", "resource", resource.Id, "name", resource.Name, "description", resource.Description, "capacity", resource.Capacity.ToString() } : new[] { "update", "resource", resource.Id, "name", resource.Name, "description", resource.Description, "capacity", resource.Capacity.ToString() });
        await _history.RecordAsync(create ? "Create Calendar Resource" : "Update Calendar Resource", org, AuditTarget(resource.Id, resource.Name), string.IsNullOrWhiteSpace(resource.Email) ? resource.Id : resource.Email, result);
        return result;
    }

    public async Task<AdministrativeOperationResult> DeleteResourceAsync(OrganizationProfile org, string id, string auditResourceName = "")
    {
        // Resource deletion has no sensitive-user check, in demo mode or live.
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOrganizationWriteAllowed(); state.CalendarResources.RemoveAll(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)); var demo = DemoResult(org, "Delete calendar resource", "Calendar resource deleted (simulated)."); await _history.RecordAsync("Delete Calendar Resource", org, AuditTarget(id, auditResourceName), id, demo); return demo; }
        AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi) { var (d, r) = await _directory.SendAsync(org, HttpMethod.Delete, $"customer/my_customer/resources/calendars/{Escape(id)}", "https://www.googleapis.com/auth/admin.directory.resource.calendar"); d?.Dispose(); result = r; }
        else result = await _gam.RunAsync(org, new[] { "delete", "resource", id });
        await _history.RecordAsync("Delete Calendar Resource", org, AuditTarget(id, auditResourceName), id, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceCalendarEvent> Events, AdministrativeOperationResult Result)> ListEventsAsync(OrganizationProfile org, string user, string calendarId, DateTimeOffset from, DateTimeOffset to)
    {
        // The demo filter keeps events that overlap the window, ends included. A missing start
        // counts as MinValue and a missing end as MaxValue, so such events always pass. For
        // example, an event from 10:00 to 11:00 and a window from 10:30 to 12:00 give 10:00 <=
        // 12:00 and 11:00 >= 10:30, so the event is kept.
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOperationAvailable(false); return (state.CalendarEvents.TryGetValue(calendarId, out var list) ? list.Where(item => (item.Start ?? DateTimeOffset.MinValue) <= to && (item.End ?? DateTimeOffset.MaxValue) >= from).ToArray() : Array.Empty<WorkspaceCalendarEvent>(), DemoResult(org, "List calendar events", "Calendar events loaded.")); }
        JsonDocument? doc = null; AdministrativeOperationResult result;
        if (org.ConnectorType == ConnectorType.GoogleApi)
        {
            // singleEvents=true expands recurring events into instances, which orderBy=startTime
            // needs. Both bounds are converted to UTC round-trip text ending in "Z" and then
            // percent-encoded for the query.
            var path = $"calendars/{Escape(calendarId)}/events?singleEvents=true&orderBy=startTime&maxResults=250&timeMin={Escape(from.UtcDateTime.ToString("O"))}&timeMax={Escape(to.UtcDateTime.ToString("O"))}";
            (doc, result) = await _calendar.SendAsync(org, user, HttpMethod.Get, path);
            var response = (doc?.RootElement.TryGetProperty("items", out var i) == true ? i.EnumerateArray().Select(Event).ToArray() : Array.Empty<WorkspaceCalendarEvent>(), result); doc?.Dispose(); return response;
        }
        // GAM gets the bounds in round-trip form with their original offsets, not converted to
        // UTC.
        result = await _gam.RunAsync(org, new[] { "calendar", calendarId, "print", "events", "timeMin", from.ToString("O"), "timeMax", to.ToString("O") });
        // Start and end strings that cannot be parsed become null rather than failing the row;
        // rows with no id are dropped.
        return (result.Success ? Rows(result.StandardOutput).Select(x => new WorkspaceCalendarEvent(G(x, "id", "eventId"), G(x, "summary", "subject"), Date(G(x, "start", "startTime")), Date(G(x, "end", "endTime")), G(x, "organizer", "organizerEmail"), G(x, "status"))).Where(x => x.Id.Length > 0).ToArray() : Array.Empty<WorkspaceCalendarEvent>(), result);
    }

    public async Task<AdministrativeOperationResult> DeleteEventAsync(OrganizationProfile org, string user, string calendarId, string eventId, string auditCalendarName = "", string auditEventSummary = "")
    {
        // In demo mode and live, the history target is the event summary (or its id) and the
        // detail is the calendar name (or its id).
        if (Demo(org, out var state)) { DemoModeRuntime.EnsureOrganizationWriteAllowed(); if (state.CalendarEvents.TryGetValue(calendarId, out var list)) list.RemoveAll(item => item.Id.Equals(eventId, StringComparison.OrdinalIgnoreCase)); var r = DemoResult(org, "Delete calendar event", "Calendar event deleted and attendee updates simulated."); await _history.RecordAsync("Delete Calendar Event", org, AuditTarget(eventId, auditEventSummary), AuditTarget(calendarId, auditCalendarName), r); return r; }
        // The event check uses its own restriction, separate from the one for permission changes.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(org, user, SensitiveUserRestriction.CalendarEventsDelete);
        AdministrativeOperationResult result;
        // sendUpdates=all asks the service to notify attendees. The GAM branch passes "doit" to
        // carry out the delete.
        if (org.ConnectorType == ConnectorType.GoogleApi) { var (d, r) = await _calendar.SendAsync(org, user, HttpMethod.Delete, $"calendars/{Escape(calendarId)}/events/{Escape(eventId)}?sendUpdates=all"); d?.Dispose(); result = r; }
        else result = await _gam.RunAsync(org, new[] { "calendar", calendarId, "deleteevent", eventId, "doit" });
        await _history.RecordAsync("Delete Calendar Event", org, AuditTarget(eventId, auditEventSummary), AuditTarget(calendarId, auditCalendarName), result);
        return result;
    }

    /// <summary>
    /// A blank display name falls back to the raw id; any other name is trimmed.
    /// </summary>
    private static string AuditTarget(string id, string displayName) => string.IsNullOrWhiteSpace(displayName) ? id : displayName.Trim();
    /// <summary>
    /// Demo isolation is one global switch, and the state is looked up by the organization's
    /// domain. When the switch is off, state is null and callers do not touch it.
    /// </summary>
    private static bool Demo(OrganizationProfile org, out DemoOrganizationState state) { if (DemoIsolationGate.IsActive) { state = DemoModeRuntime.ForOrganization(org.Domain); return true; } state = null!; return false; }
    /// <summary>
    /// Simulated results always report success with exit code 0, and the source label follows the
    /// connector type.
    /// </summary>
    private static AdministrativeOperationResult DemoResult(OrganizationProfile org, string action, string message) => new(true, 0, message, "", "Simulated: " + action, org.ConnectorType == ConnectorType.GoogleApi ? "Demo Google API" : "Demo GAM");
    private static string[] BuildGamListAclArguments(string user, string calendarId) => new[] { "user", user, "print", "calendaracls", calendarId };
    /// <summary>
    /// The default scope has no value, so its delete command ends at "default".
    /// </summary>
    private static string[] BuildGamDeleteAclArguments(string calendarId, string scopeType, string scopeValue)
        => string.Equals(scopeType, "default", StringComparison.OrdinalIgnoreCase)
            ? new[] { "calendar", calendarId, "delete", "default" }
            : new[] { "calendar", calendarId, "delete", scopeType, scopeValue };

    /// <summary>
    /// Both column styles are accepted, "scope.type" or "type" and "scope.value" or "value". Rows
    /// with a blank role are discarded.
    /// </summary>
    private static WorkspaceCalendarAcl[] ParseAclCsv(string csv) => Rows(csv).Select(row => new WorkspaceCalendarAcl(G(row, "id"), G(row, "scope.type", "type"), G(row, "scope.value", "value"), G(row, "role"))).Where(acl => !string.IsNullOrWhiteSpace(acl.Role)).ToArray();
    /// <summary>
    /// A capacity that is missing or not an Int32 becomes 0.
    /// </summary>
    private static WorkspaceCalendarResource Resource(JsonElement x) => new(V(x, "resourceId"), V(x, "resourceEmail"), V(x, "resourceName"), V(x, "resourceDescription"), x.TryGetProperty("capacity", out var c) && c.TryGetInt32(out var n) ? n : 0, V(x, "buildingId"));
    /// <summary>
    /// The organizer comes from the nested "organizer.email"; without an organizer object it is
    /// empty.
    /// </summary>
    private static WorkspaceCalendarEvent Event(JsonElement x) => new(V(x, "id"), V(x, "summary"), Time(x, "start"), Time(x, "end"), x.TryGetProperty("organizer", out var o) ? V(o, "email") : "", V(x, "status"));
    /// <summary>
    /// Timed events carry "dateTime" and all-day events carry "date". A date-only string parses as
    /// midnight with the local offset, and a missing property gives null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement x, string p) => x.TryGetProperty(p, out var t) ? Date(V(t, "dateTime").Length > 0 ? V(t, "dateTime") : V(t, "date")) : null;
    /// <summary>
    /// Parsing uses the current culture; anything unparsable gives null.
    /// </summary>
    private static DateTimeOffset? Date(string value) => DateTimeOffset.TryParse(value, out var d) ? d : null;

    /// <summary>
    /// Accepts an object holding an "items" array, a bare array, or a single rule object.
    /// </summary>
    private static WorkspaceCalendarAcl[] ParseAcl(string json)
    {
        var results = new List<WorkspaceCalendarAcl>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("items", out var items)) root = items;
            foreach (var item in root.ValueKind == JsonValueKind.Array ? root.EnumerateArray() : (IEnumerable<JsonElement>)new[] { root }) AddAcl(results, item);
        }
        catch (JsonException)
        {
            // If the whole text is not valid JSON, each line is parsed as its own JSON object, and
            // lines that fail are skipped.
            foreach (var line in json.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                try { using var doc = JsonDocument.Parse(line); AddAcl(results, doc.RootElement); }
                catch (JsonException) { }
            }
        }
        return results.ToArray();
    }

    private static void AddAcl(List<WorkspaceCalendarAcl> results, JsonElement x)
    {
        // A rule without a role is ignored.
        var role = V(x, "role");
        if (role.Length == 0) return;
        // Nested scope fields are tried first, then flat "type" and "value" properties.
        var type = V(x, "scope.type");
        var value = V(x, "scope.value");
        if (type.Length == 0) type = V(x, "type");
        if (value.Length == 0) value = V(x, "value");
        results.Add(new WorkspaceCalendarAcl(V(x, "id"), type, value, role));
    }
    /// <summary>
    /// A dotted path such as "scope.type" is walked one property at a time. Any missing step, or a
    /// step that is not an object, gives "". A name without a dot needs x to be an object, because
    /// TryGetProperty throws on other value kinds.
    /// </summary>
    private static string V(JsonElement x, string p)
    {
        if (p.Contains('.'))
        {
            foreach (var part in p.Split('.')) { if (x.ValueKind != JsonValueKind.Object || !x.TryGetProperty(part, out x)) return ""; }
            // ToString gives a string's raw value, a number's raw text, and JSON text for an
            // object or array.
            return x.ToString();
        }
        return x.TryGetProperty(p, out var v) ? v.ToString() : "";
    }
    /// <summary>
    /// Only a JSON true counts; the string "true" gives false.
    /// </summary>
    private static bool B(JsonElement x, string p) => x.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Percent-encodes the whole value so that ids containing '@', ':', '/' or '#' stay within one
    /// URL path segment or query value.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
    private static string E(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// The first key that exists wins even when its value is empty. For example, a row with "id" =
    /// "" and "calendarId" = "c1" gives "" for G(row, "id", "calendarId").
    /// </summary>
    private static string G(Dictionary<string, string> row, params string[] keys) { foreach (var key in keys) if (row.TryGetValue(key, out var value)) return value; return ""; }
    private static IEnumerable<Dictionary<string, string>> Rows(string csv)
    {
        // Each physical line is one record, and blank lines are removed. With no data line after
        // the header, nothing is returned. Rows are produced lazily.
        var lines = csv.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries); if (lines.Length < 2) yield break; var headers = Split(lines[0]);
        // Keys are trimmed and matched case-insensitively. Values beyond the header count are
        // ignored, and missing trailing columns are absent, so G returns "" for them.
        for (var i = 1; i < lines.Length; i++) { var values = Split(lines[i]); var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); for (var j = 0; j < headers.Length && j < values.Length; j++) row[headers[j].Trim()] = values[j].Trim(); yield return row; }
    }
    /// <summary>
    /// Splits one CSV line and removes the quotes. A doubled quote inside quotes becomes one
    /// literal quote, and commas inside quotes are kept. For example, a,"b,c","d""e" gives a | b,c
    /// | d"e. There is always at least one field, and a trailing comma adds an empty last field.
    /// </summary>
    private static string[] Split(string line) { var list = new List<string>(); var sb = new StringBuilder(); var q = false; for (var i = 0; i < line.Length; i++) { var ch = line[i]; if (ch == '"') { if (q && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = !q; } else if (ch == ',' && !q) { list.Add(sb.ToString()); sb.Clear(); } else sb.Append(ch); } list.Add(sb.ToString()); return list.ToArray(); }
}

/*
 * Reads and changes one user's Gmail filters and POP/IMAP settings through one of two paths chosen
 * from the organization's connector type: REST calls through the Gmail API client, or argument
 * lists run by the GAM command runner. The filter methods and ApplyProtocolsAsync send GoogleApi
 * profiles to the API and every other profile to GAM, while GetProtocolsAsync sends only Gam
 * profiles to GAM and every other profile to the API. Each write first passes the sensitive-user
 * guard, then sends the change, then records the outcome in administrative history, including
 * failures. Filter JSON from either path goes through the same parsing helpers, so both paths
 * yield the same GmailFilter summaries.
 */
using System.Net.Http;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class GmailAdvancedSettingsService
{
    /// <summary>
    /// Each service instance builds its own API client, GAM runner and history writer, so calls on
    /// one instance share these three objects.
    /// </summary>
    private readonly GoogleGmailApiClient _api = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();

    /// <summary>
    /// The result returned is always the one from the path that ran, so callers can report its
    /// failure even when the filter list is empty.
    /// </summary>
    public async Task<(IReadOnlyList<GmailFilter> Filters,
        AdministrativeOperationResult Result)> ListFiltersAsync(
        OrganizationProfile o, string user)
    {
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var (doc, r) = await _api.SendAsync(
                o, user, HttpMethod.Get,
                $"users/{E(user)}/settings/filters",
                "https://www.googleapis.com/auth/gmail.settings.basic");
            // Filters are read only from a "filter" array, so a response that lacks it, or a null
            // document from a failed call, yields an empty list.
            GmailFilter[] items = doc is not null &&
                doc.RootElement.TryGetProperty("filter", out var f)
                ? [.. f.EnumerateArray().Select(ParseFilter)]
                : [];
            // The document can be disposed here because ParseFilter copies every value into
            // strings.
            doc?.Dispose();
            return (items, r);
        }
        var result = await _gam.RunAsync(o,
            ["user", user, "show", "filters", "formatjson"]);
        // GAM output is parsed only after success, and ParseGamFilters also returns an empty list
        // for output it cannot read.
        var filters = result.Success
            ? ParseGamFilters(result.StandardOutput)
            : [];
        return (filters, result);
    }

    public async Task<AdministrativeOperationResult> CreateFilterAsync(
        OrganizationProfile o, string user, string from, string to,
        string subject, string query, string action, string destination)
    {
        // If the guard throws, the exception propagates before anything is sent or recorded.
        await SensitiveUserProtectionGuard
            .CreateConfigured()
            .ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.GmailFiltersChange);
        // The API body carries all four criteria, empty strings included, whereas the GAM branch
        // below adds only the non-empty ones.
        object criteria = new
        {
            from,
            to,
            subject,
            query
        };
        // ActionBody turns the display action name into label changes, and any name it does not
        // know becomes "add IMPORTANT".
        object actionBody = ActionBody(action, destination);
        AdministrativeOperationResult r;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var (d, rr) = await _api.SendAsync(
                o, user, HttpMethod.Post,
                $"users/{E(user)}/settings/filters",
                "https://www.googleapis.com/auth/gmail.settings.basic",
                new { criteria, action = actionBody });
            d?.Dispose();
            r = rr;
        }
        else
        {
            var args = new List<string> { "user", user, "add", "filter" };
            // Length is read directly, so callers pass empty strings rather than null for criteria
            // they leave unused.
            if (from.Length > 0) args.AddRange(["from", from]);
            if (to.Length > 0) args.AddRange(["to", to]);
            if (subject.Length > 0) args.AddRange(["subject", subject]);
            if (query.Length > 0) args.AddRange(["query", query]);
            // The tool receives the action text lowercased without spaces, e.g. "Mark read" becomes
            // "markread"; only "Forward" also passes a destination.
            args.Add(action.ToLowerInvariant().Replace(" ", ""));
            // This is an exact, case-sensitive match, so "forward" still produces the lowercased
            // action word but no destination.
            if (action == "Forward") args.Add(destination);
            r = await _gam.RunAsync(o, args);
        }
        // The history detail joins action and destination, e.g. "Archive:" when there is no
        // destination; it is written whether or not the change succeeded.
        await _history.RecordAsync("Create Gmail Filter", o, user,
            action + ":" + destination, r);
        return r;
    }

    public async Task<AdministrativeOperationResult> DeleteFilterAsync(
        OrganizationProfile o, string user, string id)
    {
        await SensitiveUserProtectionGuard
            .CreateConfigured()
            .ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.GmailFiltersChange);
        AdministrativeOperationResult r;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            // The filter id is escaped like the user, so any reserved characters in it cannot
            // change the request path.
            var (d, rr) = await _api.SendAsync(
                o, user, HttpMethod.Delete,
                $"users/{E(user)}/settings/filters/{E(id)}",
                "https://www.googleapis.com/auth/gmail.settings.basic");
            d?.Dispose();
            r = rr;
        }
        else r = await _gam.RunAsync(o, ["user", user, "delete", "filter", id]);
        await _history.RecordAsync("Delete Gmail Filter", o, user, id, r);
        return r;
    }

    public async Task<(
        GmailProtocolSettings Settings,
        AdministrativeOperationResult Result)> GetProtocolsAsync(
        OrganizationProfile o, string user)
    {
        // On the GAM path IMAP is queried only after POP succeeds; a POP failure returns default
        // settings with POP's result.
        if (o.ConnectorType == ConnectorType.Gam)
        {
            var pop = await _gam.RunAsync(o,
                ["user", user, "show", "pop"]);
            if (!pop.Success)
                return (new GmailProtocolSettings(), pop);

            var imap = await _gam.RunAsync(o,
                ["user", user, "show", "imap"]);
            // IMAP output is parsed and IMAP's result returned without checking its success, so a
            // failed IMAP call shows up only in that result.
            return (ParseGamProtocols(
                pop.StandardOutput,
                imap.StandardOutput), imap);
        }
        // On the API path both requests are always made, and each settings group is filled only
        // from a document that came back.
        var p = await _api.SendAsync(o, user, HttpMethod.Get,
            $"users/{E(user)}/settings/pop",
            "https://www.googleapis.com/auth/gmail.settings.basic");
        var i = await _api.SendAsync(o, user, HttpMethod.Get,
            $"users/{E(user)}/settings/imap",
            "https://www.googleapis.com/auth/gmail.settings.basic");
        var s = new GmailProtocolSettings();
        if (p.Item1 is not null)
        {
            s.PopAccessWindow = V(p.Item1.RootElement, "accessWindow");
            s.PopDisposition = V(p.Item1.RootElement, "disposition");
        }
        if (i.Item1 is not null)
        {
            s.ImapEnabled = B(i.Item1.RootElement, "enabled");
            s.ImapAutoExpunge = B(i.Item1.RootElement, "autoExpunge");
            s.ImapExpungeBehavior = V(
                i.Item1.RootElement, "expungeBehavior");
        }
        p.Item1?.Dispose();
        i.Item1?.Dispose();
        // POP's result is returned if it failed, otherwise IMAP's, so a POP failure is reported
        // even when IMAP succeeded.
        return (s, p.Item2.Success ? i.Item2 : p.Item2);
    }

    public async Task<AdministrativeOperationResult> ApplyProtocolsAsync(
        OrganizationProfile o, string user, GmailProtocolSettings s)
    {
        await SensitiveUserProtectionGuard
            .CreateConfigured()
            .ThrowIfProtectedAsync(
                o,
                user,
                SensitiveUserRestriction.GmailProtocolsChange);
        AdministrativeOperationResult r;
        if (o.ConnectorType == ConnectorType.GoogleApi)
        {
            var body = new
            {
                accessWindow = s.PopAccessWindow,
                disposition = s.PopDisposition
            };
            // POP is written first, and IMAP only after POP succeeds; r holds the result of
            // whichever step ran last.
            var p = await _api.SendAsync(o, user, new HttpMethod("PUT"),
                $"users/{E(user)}/settings/pop",
                "https://www.googleapis.com/auth/gmail.settings.basic",
                body);
            p.Item1?.Dispose();
            if (!p.Item2.Success)
            {
                r = p.Item2;
            }
            else
            {
                var imapBody = new
                {
                    enabled = s.ImapEnabled,
                    autoExpunge = s.ImapAutoExpunge,
                    expungeBehavior = s.ImapExpungeBehavior
                };
                var i = await _api.SendAsync(o, user, new HttpMethod("PUT"),
                    $"users/{E(user)}/settings/imap",
                    "https://www.googleapis.com/auth/gmail.settings.basic",
                    imapBody);
                i.Item1?.Dispose();
                r = i.Item2;
            }
        }
        else
        {
            r = await _gam.RunAsync(
                o,
                GamPopArguments(user, s));
            if (r.Success)
                r = await _gam.RunAsync(
                    o,
                    GamImapArguments(user, s));
        }
        // No detail is recorded here, only the action name, user and result.
        await _history.RecordAsync(
            "Update Gmail POP IMAP", o, user, null, r);
        return r;
    }

    /// <summary>
    /// Maps the stored POP settings to GAM words: "disabled" in any case gives "pop off", "allMail"
    /// gives "allmail", and any other window gives "fromnowon". Example: allMail with markRead
    /// becomes user u pop on for allmail action markread.
    /// </summary>
    private static string[] GamPopArguments(
        string user,
        GmailProtocolSettings settings)
    {
        if (string.Equals(
            settings.PopAccessWindow,
            "disabled",
            StringComparison.OrdinalIgnoreCase))
        {
            return ["user", user, "pop", "off"];
        }

        var window = string.Equals(
            settings.PopAccessWindow,
            "allMail",
            StringComparison.OrdinalIgnoreCase)
            ? "allmail"
            : "fromnowon";
        // The disposition match is case-sensitive, and unknown values, including "leaveInInbox",
        // map to "keep".
        var disposition = settings.PopDisposition switch
        {
            "archive" => "archive",
            "trash" => "trash",
            "markRead" => "markread",
            _ => "keep"
        };
        return [
            "user",
            user,
            "pop",
            "on",
            "for",
            window,
            "action",
            disposition
        ];
    }

    /// <summary>
    /// Example: IMAP enabled, auto-expunge off and behavior "deleteForever" give user u imap on
    /// noautoexpunge expungebehavior deleteforever. When IMAP is disabled the command is just "imap
    /// off" and both other settings are ignored.
    /// </summary>
    private static string[] GamImapArguments(
        string user,
        GmailProtocolSettings settings)
    {
        var arguments = new List<string>
        {
            "user",
            user,
            "imap",
            settings.ImapEnabled ? "on" : "off"
        };
        if (settings.ImapEnabled && !settings.ImapAutoExpunge)
            arguments.Add("noautoexpunge");
        if (settings.ImapEnabled)
        {
            arguments.Add("expungebehavior");
            arguments.Add(
                settings.ImapExpungeBehavior.ToLowerInvariant());
        }
        return [.. arguments];
    }

    /// <summary>
    /// Recovers settings by searching the lowercased GAM text for keywords, with the first matching
    /// branch winning. POP text with no window keyword reads as disabled, and one with no
    /// disposition keyword reads as "leaveInInbox".
    /// </summary>
    private static GmailProtocolSettings ParseGamProtocols(
        string pop,
        string imap)
    {
        var popValue = pop.ToLowerInvariant();
        var imapValue = imap.ToLowerInvariant();
        return new GmailProtocolSettings
        {
            PopAccessWindow = popValue.Contains("allmail") ||
                popValue.Contains("all mail")
                ? "allMail"
                : popValue.Contains("fromnowon") ||
                    popValue.Contains("from now") ||
                    popValue.Contains("newmail")
                    ? "fromNowOn"
                    : "disabled",
            PopDisposition = popValue.Contains("markread") ||
                popValue.Contains("mark read")
                ? "markRead"
                : popValue.Contains("archive")
                    ? "archive"
                    : popValue.Contains("trash") ||
                        popValue.Contains("delete")
                        ? "trash"
                        : "leaveInInbox",
            ImapEnabled = (imapValue.Contains("enabled") ||
                imapValue.Contains("imap: on") ||
                imapValue.Contains("imap on")) &&
                !imapValue.Contains("disabled"),
            ImapAutoExpunge = !imapValue.Contains("noautoexpunge") &&
                !imapValue.Contains("auto expunge: false"),
            ImapExpungeBehavior = imapValue.Contains(
                "deleteforever") ||
                imapValue.Contains("delete forever")
                ? "deleteForever"
                : imapValue.Contains("trash")
                    ? "trash"
                    : "archive"
        };
    }

    /// <summary>
    /// Only "Forward" uses the destination; the others are fixed label changes, e.g. "Archive"
    /// removes INBOX.
    /// </summary>
    private static object ActionBody(string a, string d)
    {
        return a switch
        {
            "Archive" => new
            {
                removeLabelIds = new[] { "INBOX" }
            },
            "Mark read" => new
            {
                removeLabelIds = new[] { "UNREAD" }
            },
            "Trash" => new
            {
                addLabelIds = new[] { "TRASH" }
            },
            "Star" => new { addLabelIds = new[] { "STARRED" } },
            "Forward" => new { forward = d },
            _ => new { addLabelIds = new[] { "IMPORTANT" } }
        };
    }

    private static GmailFilter ParseFilter(JsonElement x)
    {
        string sum = x.TryGetProperty("criteria", out var c)
            ? string.Join("; ", new[]
                {
                    Pair("From", V(c, "from")),
                    Pair("To", V(c, "to")),
                    Pair("Subject", V(c, "subject")),
                    Pair("Query", V(c, "query"))
                }.Where(v => v.Length > 0))
            : "";
        string ac = x.TryGetProperty("action", out var act)
            ? FormatFilterAction(act)
            : "No action";
        return new GmailFilter(V(x, "id"), sum, ac);
    }

    /// <summary>
    /// Lists forwarding first, then added labels, then removed labels, joined by "; " with
    /// duplicate phrases removed. Example: addLabelIds ["Label_5"] and removeLabelIds ["INBOX"]
    /// give "Apply custom label (Label_5); Archive (skip Inbox)".
    /// </summary>
    private static string FormatFilterAction(JsonElement action)
    {
        var parts = new List<string>();
        if (action.TryGetProperty("forward", out var forward))
        {
            // ToString gives the text of a JSON string, or the raw JSON of any other kind of
            // value.
            var target = forward.ToString();
            if (target.Length > 0)
                parts.Add("Forward to " + target);
        }
        // Label lists that are not JSON arrays are skipped rather than enumerated.
        if (action.TryGetProperty("addLabelIds", out var added) &&
            added.ValueKind == JsonValueKind.Array)
        {
            foreach (var label in added.EnumerateArray())
            {
                var id = label.ToString();
                if (id.Length == 0) continue;
                parts.Add(id switch
                {
                    "TRASH" => "Move to Trash",
                    "STARRED" => "Star",
                    "IMPORTANT" => "Mark important",
                    "SPAM" => "Mark as spam",
                    _ when id.StartsWith(
                        "Label_",
                        StringComparison.OrdinalIgnoreCase)
                        => "Apply custom label (" + id + ")",
                    _ => "Apply label: " + id
                });
            }
        }
        if (action.TryGetProperty("removeLabelIds", out var removed) &&
            removed.ValueKind == JsonValueKind.Array)
        {
            foreach (var label in removed.EnumerateArray())
            {
                var id = label.ToString();
                if (id.Length == 0) continue;
                parts.Add(id switch
                {
                    "INBOX" => "Archive (skip Inbox)",
                    "UNREAD" => "Mark read",
                    "IMPORTANT" => "Never mark important",
                    "SPAM" => "Never send to spam",
                    _ when id.StartsWith(
                        "Label_",
                        StringComparison.OrdinalIgnoreCase)
                        => "Remove custom label (" + id + ")",
                    _ => "Remove label: " + id
                });
            }
        }
        // An action that yields no phrases, such as one with only empty ids, reads "No recognized
        // action".
        return parts.Count > 0
            ? string.Join("; ", parts.Distinct())
            : "No recognized action";
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object wrapping a "filter" array. The catch also
    /// covers errors thrown inside ParseFilter, such as an array item that is not an object, so any
    /// failure empties the whole list.
    /// </summary>
    private static GmailFilter[] ParseGamFilters(string output)
    {
        try
        {
            using var document = JsonDocument.Parse(output);
            JsonElement root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("filter", out var values))
            {
                root = values;
            }

            return root.ValueKind == JsonValueKind.Array
                ? [.. root.EnumerateArray().Select(ParseFilter)]
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns an empty string for an empty value so that ParseFilter's Length filter drops it.
    /// </summary>
    private static string Pair(string n, string v) =>
        v.Length > 0 ? n + ": " + v : "";

    /// <summary>
    /// A missing property reads as an empty string, which callers treat as "not set".
    /// </summary>
    private static string V(JsonElement x, string n) =>
        x.TryGetProperty(n, out var v)
            ? v.ToString()
            : "";

    /// <summary>
    /// Only a literal JSON true counts; a missing property, a string "true" or any other value
    /// reads as false.
    /// </summary>
    private static bool B(JsonElement x, string n) =>
        x.TryGetProperty(n, out var v) &&
        v.ValueKind == JsonValueKind.True;

    private static string E(string x) =>
        Uri.EscapeDataString(x);
}

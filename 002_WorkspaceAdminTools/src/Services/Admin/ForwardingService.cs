/*
 * Lists, registers, removes, turns on and turns off Gmail forwarding destinations for one mailbox.
 * Each call goes through either the Gmail API or the GAM command line, chosen by the
 * organization's connector type. Listing gathers three sources: registered forwarding addresses,
 * the account-wide auto-forwarding setting, and filters whose action forwards mail. BuildRows
 * merges these into one row per address with a delivery label, and EnableAsync and DisableAsync
 * list first and then pick their action from those label strings. Every change validates its
 * addresses, passes the sensitive-user guard before touching anything, and records its outcome in
 * administrative history.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Public methods take the organization and mailbox as arguments instead of storing them. The only
/// fields are the static patterns and the three helpers created with each instance.
/// </summary>
public sealed class ForwardingService
{
    /// <summary>
    /// Used to pull addresses out of free-form GAM text, so it is not anchored.
    /// </summary>
    private static readonly Regex EmailPattern = new(
        @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex GamForwardTargetPattern = new(
        @"(?im)^\s*(?:forwardTo|emailAddress)\s*[:=]\s*(?<email>[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex GamFilterForwardPattern = new(
        @"(?im)(?:\""forward\""\s*:\s*\""|forward(?:To)?\s*[:=]\s*)(?<email>[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Every branch below uses either the API client or the GAM runner. Which one runs is decided
    /// per call by whether ConnectorType is GoogleApi.
    /// </summary>
    private readonly GoogleGmailApiClient _api = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new(null, null);

    /// <summary>Lists registered Gmail forwarding addresses for an administered mailbox.</summary>
    public async Task<(IReadOnlyList<GmailForwardingAddress> Addresses, AdministrativeOperationResult Result)> ListAsync(OrganizationProfile organization, string user)
    {
        // A malformed mailbox throws ArgumentException instead of returning a failed result.
        // Listing skips the sensitive-user guard; only changes check it.
        Validate(user);
        // Any connector type other than GoogleApi is handled through GAM.
        return organization.ConnectorType == ConnectorType.GoogleApi
            ? await ListApiAsync(organization, user)
            : await ListGamAsync(organization, user);
    }

    /// <summary>Adds a registered Gmail forwarding destination.</summary>
    public Task<AdministrativeOperationResult> AddAsync(OrganizationProfile organization, string user, string address) =>
        ChangeRegistrationAsync(add: true, organization, user, address);

    /// <summary>Removes a registered Gmail forwarding destination.</summary>
    public Task<AdministrativeOperationResult> RemoveAsync(OrganizationProfile organization, string user, string address) =>
        ChangeRegistrationAsync(add: false, organization, user, address);

    /// <summary>Enables Gmail forwarding through an existing accepted destination.</summary>
    public async Task<AdministrativeOperationResult> EnableAsync(OrganizationProfile organization, string user, string address)
    {
        Validate(user);
        Validate(address);
        // The guard runs before any read or write. A protected mailbox therefore surfaces as an
        // exception with nothing changed and nothing recorded in history.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            organization,
            user,
            SensitiveUserRestriction.GmailForwardingChange);
        // A fresh listing is needed because the choice below depends on the current delivery
        // labels built by BuildRows.
        var (addresses, listResult) = await ListAsync(organization, user);
        // The listing can return partial rows together with a failed result. Any failure stops
        // here and is returned without a history entry.
        if (!listResult.Success) return listResult;

        var target = addresses.FirstOrDefault(item =>
            string.Equals(item.Email, address, StringComparison.OrdinalIgnoreCase));
        // Matching is case-insensitive. Local failures carry exit code -1 and are not recorded in
        // history.
        if (target is null) return LocalFailure("Enable Gmail forwarding", "The destination is not registered as a forwarding address. Add it first.");
        // GAM listings give every registered address the status "See GAM output" because no
        // verification status is parsed, so that value passes. With the API only "accepted"
        // passes; a "pending" status, for example, stops here.
        if (!target.Status.Equals("accepted", StringComparison.OrdinalIgnoreCase) &&
            !target.Status.Equals("See GAM output", StringComparison.OrdinalIgnoreCase))
        {
            return LocalFailure("Enable Gmail forwarding", $"The forwarding address is not accepted yet. Current verification status: {target.Status}.");
        }

        // Any other label means auto-forwarding, a filter, or both already deliver to this
        // address. Nothing is changed and no history entry is written.
        if (!target.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase))
            return LocalSuccess("Enable Gmail forwarding", $"{address} is already active.");

        // Global forwarding is used unless another destination already holds it; then a forward-all filter is created.
        var result = !addresses.Any(item => item.Delivery.Contains("Auto-forwarding", StringComparison.OrdinalIgnoreCase))
            ? await SetAutomaticForwardingAsync(organization, user, address, true)
            : await CreateForwardAllFilterAsync(organization, user, address);
        // History is recorded whether the change succeeded or failed.
        await _history.RecordAsync("Enable Gmail Forwarding", organization, user, address, result);
        return result;
    }

    /// <summary>Disables any active forwarding rule pointing to a registered destination.</summary>
    public async Task<AdministrativeOperationResult> DisableAsync(OrganizationProfile organization, string user, string address)
    {
        Validate(user);
        Validate(address);
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            organization,
            user,
            SensitiveUserRestriction.GmailForwardingChange);
        var (addresses, listResult) = await ListAsync(organization, user);
        if (!listResult.Success) return listResult;

        var target = addresses.FirstOrDefault(item =>
            string.Equals(item.Email, address, StringComparison.OrdinalIgnoreCase));
        // An address that is missing or only registered is reported as success, so repeating a
        // disable is harmless and writes no history.
        if (target is null || target.Delivery.Equals("Registered only", StringComparison.OrdinalIgnoreCase))
            return LocalSuccess("Disable Gmail forwarding", $"{address} is not currently active.");

        // This stays the result only when neither branch below runs.
        var result = LocalSuccess("Disable Gmail forwarding", "No active forwarding rule required removal.");
        // Contains rather than Equals, so the combined label "Auto-forwarding + filter" also
        // switches the account-wide setting off.
        if (target.Delivery.Contains("Auto-forwarding", StringComparison.OrdinalIgnoreCase))
        {
            result = await SetAutomaticForwardingAsync(organization, user, address, false);
            // A failed switch-off returns at once, before any filter is touched and without a
            // history entry.
            if (!result.Success) return result;
        }

        // Removes every filter whose forward action equals this address. Its result replaces the
        // auto-forwarding result.
        if (target.Delivery.Contains("Forward-all filter", StringComparison.OrdinalIgnoreCase))
            result = await DeleteForwardFiltersAsync(organization, user, address);

        await _history.RecordAsync("Disable Gmail Forwarding", organization, user, address, result);
        return result;
    }

    /// <summary>
    /// Issues three GETs in order: forwarding addresses, auto-forwarding, then filters. A failure
    /// at one step skips the later steps. The failure is returned together with whatever rows could
    /// be built from the earlier data.
    /// </summary>
    private async Task<(IReadOnlyList<GmailForwardingAddress> Addresses, AdministrativeOperationResult Result)> ListApiAsync(OrganizationProfile organization, string user)
    {
        // Escaped once and reused in every path, so reserved characters in the mailbox address are
        // percent-encoded in the URL.
        var escapedUser = Uri.EscapeDataString(user);
        var (addressDocument, addressResult) = await _api.SendAsync(
            organization, user, HttpMethod.Get, $"users/{escapedUser}/settings/forwardingAddresses",
            "https://www.googleapis.com/auth/gmail.settings.basic");
        if (!addressResult.Success)
        {
            // The using block below is never reached on this path, so the document is disposed
            // here.
            addressDocument?.Dispose();
            return ([], addressResult);
        }

        // Keyed case-insensitively, so casing variants of one address collapse into a single
        // entry, with the later status overwriting the earlier one.
        var registered = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (addressDocument)
        {
            if (addressDocument is not null && addressDocument.RootElement.TryGetProperty("forwardingAddresses", out var nodes))
                foreach (var node in nodes.EnumerateArray())
                {
                    // Entries without an email are skipped. A missing or null status becomes
                    // "Unknown".
                    var email = node.TryGetProperty("forwardingEmail", out var value) ? value.GetString() ?? "" : "";
                    if (email.Length == 0) continue;
                    var status = node.TryGetProperty("verificationStatus", out var state) ? state.GetString() ?? "Unknown" : "Unknown";
                    registered[email] = status;
                }
        }

        // The tuple is not deconstructed here: Item1 is the response document and Item2 the
        // operation result.
        var autoResult = await _api.SendAsync(
            organization, user, HttpMethod.Get, $"users/{escapedUser}/settings/autoForwarding",
            "https://www.googleapis.com/auth/gmail.settings.basic");
        string? automaticAddress = null;
        if (autoResult.Item2.Success && autoResult.Item1 is not null)
        {
            var root = autoResult.Item1.RootElement;
            // An address counts only when enabled is JSON true. If enabled is false,
            // automaticAddress stays null even when emailAddress is present.
            if (root.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True &&
                root.TryGetProperty("emailAddress", out var target))
            {
                automaticAddress = target.GetString();
            }
        }
        autoResult.Item1?.Dispose();
        // On failure the rows still list the registered addresses, none marked as auto or filter.
        // The failed result is returned so EnableAsync and DisableAsync stop.
        if (!autoResult.Item2.Success) return (BuildRows(registered, automaticAddress, []), autoResult.Item2);

        var (filterDocument, filterResult) = await _api.SendAsync(
            organization, user, HttpMethod.Get, $"users/{escapedUser}/settings/filters",
            "https://www.googleapis.com/auth/gmail.settings.basic");
        var filterTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (filterResult.Success && filterDocument is not null)
        {
            using (filterDocument)
            {
                // A response with no "filter" array means the mailbox has no filters, so the set
                // stays empty.
                if (filterDocument.RootElement.TryGetProperty("filter", out var filters))
                    foreach (var filterElement in filters.EnumerateArray())
                        if (filterElement.TryGetProperty("action", out var action) &&
                            action.TryGetProperty("forward", out var forward) &&
                            forward.GetString() is { Length: > 0 } target &&
                            !string.IsNullOrWhiteSpace(target))
                        {
                            // Filters forwarding to the same address collapse into one
                            // case-insensitive entry.
                            filterTargets.Add(target);
                        }
            }
        }
        else
            filterDocument?.Dispose();

        // When the filter request fails, rows still carry the auto-forwarding data but the failure
        // is returned. On success the address-list result stands for the whole listing.
        return (BuildRows(registered, automaticAddress, filterTargets),
            filterResult.Success ? addressResult : filterResult);
    }

    /// <summary>
    /// GAM text is scraped with EmailPattern instead of being parsed. No verification status is
    /// read, so every registered address is marked "See GAM output".
    /// </summary>
    private async Task<(IReadOnlyList<GmailForwardingAddress> Addresses, AdministrativeOperationResult Result)> ListGamAsync(OrganizationProfile organization, string user)
    {
        var registeredResult = await _gam.RunAsync(organization, ["user", user, "show", "forwardingaddresses"]);
        var registered = registeredResult.Success
            ? EmailPattern.Matches(registeredResult.StandardOutput)
                .Select(match => match.Value)
                .Where(email => !email.Equals(user, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(email => email, _ => "See GAM output", StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The dictionary built above is discarded on this path, and an empty list is returned with
        // the GAM failure.
        if (!registeredResult.Success)
            return ([], registeredResult);

        var automaticResult = await _gam.RunAsync(organization, ["user", user, "show", "forward"]);
        // Parsing happens only when the command succeeded; a failed command is returned with the
        // rows built from registrations alone.
        var automaticAddress = automaticResult.Success ? ParseGamAutomaticAddress(automaticResult.StandardOutput, user) : null;
        if (!automaticResult.Success)
            return (BuildRows(registered, null, []), automaticResult);

        // JSON output is requested, but ParseGamForwardTargets still falls back to regex scraping
        // if the text does not parse.
        var filterResult = await _gam.RunAsync(organization, ["user", user, "show", "filters", "formatjson"]);
        var filterTargets = filterResult.Success
            ? ParseGamForwardTargets(filterResult.StandardOutput)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Mirrors the API path: the filter failure is returned if there is one, otherwise the
        // registration result.
        return (BuildRows(registered, automaticAddress, filterTargets),
            filterResult.Success ? registeredResult : filterResult);
    }

    /// <summary>
    /// Adding POSTs a forwardingEmail body to the forwardingAddresses collection. Removing sends
    /// DELETE to the collection path with the escaped address appended. Both use the
    /// gmail.settings.sharing scope, while the reads use gmail.settings.basic.
    /// </summary>
    private async Task<AdministrativeOperationResult> ChangeRegistrationAsync(
        bool add,
        OrganizationProfile organization,
        string user,
        string address)
    {
        Validate(user);
        Validate(address);
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
            organization,
            user,
            SensitiveUserRestriction.GmailForwardingChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, apiResult) = await _api.SendAsync(
                organization,
                user,
                add ? HttpMethod.Post : HttpMethod.Delete,
                $"users/{Uri.EscapeDataString(user)}/settings/forwardingAddresses" + (add ? "" : $"/{Uri.EscapeDataString(address)}"),
                "https://www.googleapis.com/auth/gmail.settings.sharing",
                add ? new { forwardingEmail = address } : null);
            // The response body is not needed, only the result, so it is disposed straight away.
            document?.Dispose();
            result = apiResult;
        }
        else
        {
            result = await _gam.RunAsync(organization,
                add ? ["user", user, "add", "forwardingaddress", address] : ["user", user, "delete", "forwardingaddress", address]);
        }
        // Both outcomes are recorded, under a label that depends on the direction of the change.
        await _history.RecordAsync(add ? "Add Gmail Forwarding Address" : "Remove Gmail Forwarding Address", organization, user, address, result);
        return result;
    }

    private async Task<AdministrativeOperationResult> SetAutomaticForwardingAsync(
        OrganizationProfile organization,
        string user,
        string address,
        bool enabled)
    {
        // Turning on forwards to the address and keeps the original in the inbox (leaveInInbox for
        // the API, "keep" for GAM). Turning off sends only enabled=false, or "forward off".
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            // Typed as object because the two anonymous types differ. In the first branch, the
            // shorthand names a property "enabled" with the value true.
            object body = enabled
                ? new { enabled, emailAddress = address, disposition = "leaveInInbox" }
                : new { enabled = false };
            // Uses a PUT to the autoForwarding setting with the sharing scope.
            var (document, result) = await _api.SendAsync(
                organization,
                user,
                new HttpMethod("PUT"),
                $"users/{Uri.EscapeDataString(user)}/settings/autoForwarding",
                "https://www.googleapis.com/auth/gmail.settings.sharing",
                body);
            document?.Dispose();
            return result;
        }

        return await _gam.RunAsync(organization,
            enabled ? ["user", user, "forward", "on", "keep", address] : ["user", user, "forward", "off"]);
    }

    /// <summary>
    /// The criterion negatedQuery "in:sent" matches every message not in Sent, so all incoming mail
    /// goes to the address. GAM's nowords argument carries the same negated query.
    /// </summary>
    private async Task<AdministrativeOperationResult> CreateForwardAllFilterAsync(OrganizationProfile organization, string user, string address)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, result) = await _api.SendAsync(
                organization, user, HttpMethod.Post, $"users/{Uri.EscapeDataString(user)}/settings/filters",
                "https://www.googleapis.com/auth/gmail.settings.basic",
                new { criteria = new { negatedQuery = "in:sent" }, action = new { forward = address } });
            document?.Dispose();
            return result;
        }

        return await _gam.RunAsync(organization,
            ["user", user, "add", "filter", "nowords", "in:sent", "forward", address]);
    }

    /// <summary>
    /// Collects the ids of filters whose forward action equals the address, case-insensitively, and
    /// deletes them one at a time. The first failed delete is returned, leaving earlier deletions
    /// in place.
    /// </summary>
    private async Task<AdministrativeOperationResult> DeleteForwardFiltersAsync(OrganizationProfile organization, string user, string address)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, listResult) = await _api.SendAsync(
                organization, user, HttpMethod.Get, $"users/{Uri.EscapeDataString(user)}/settings/filters",
                "https://www.googleapis.com/auth/gmail.settings.basic");
            // The document is disposed here because the using block is skipped on failure.
            if (!listResult.Success)
            {
                document?.Dispose();
                return listResult;
            }

            var ids = new List<string>();
            using (document)
            {
                if (document is not null && document.RootElement.TryGetProperty("filter", out var filters))
                    foreach (var filterElement in filters.EnumerateArray())
                        if (filterElement.TryGetProperty("action", out var action) &&
                            action.TryGetProperty("forward", out var forward) &&
                            string.Equals(forward.GetString(), address, StringComparison.OrdinalIgnoreCase) &&
                            filterElement.TryGetProperty("id", out var id))
                        {
                            // Filters without a usable id are skipped because no delete path can
                            // be built for them.
                            var filterId = id.GetString();
                            if (!string.IsNullOrWhiteSpace(filterId))
                                ids.Add(filterId);
                        }
            }

            // Returned unchanged when no id matched, so a missing filter counts as success.
            var result = LocalSuccess("Delete Gmail forwarding filter", "No matching forwarding filter was found.");
            foreach (var id in ids)
            {
                var (deleteDocument, deleteResult) = await _api.SendAsync(
                    organization, user, HttpMethod.Delete,
                    $"users/{Uri.EscapeDataString(user)}/settings/filters/{Uri.EscapeDataString(id)}",
                    "https://www.googleapis.com/auth/gmail.settings.basic");
                deleteDocument?.Dispose();
                // Overwritten on each pass, so after the loop the result is the last successful
                // delete.
                result = deleteResult;
                if (!result.Success) return result;
            }
            return result;
        }

        // Ids come only from JSON output. Unparseable text yields no ids, and the local not-found
        // success is returned.
        var gamFilters = await _gam.RunAsync(organization, ["user", user, "show", "filters", "formatjson"]);
        if (!gamFilters.Success) return gamFilters;
        var filterIds = ParseGamForwardFilterIds(gamFilters.StandardOutput, address);
        var deleteResultLocal = LocalSuccess("Delete Gmail forwarding filter", "No matching forwarding filter was found.");
        foreach (var id in filterIds)
        {
            deleteResultLocal = await _gam.RunAsync(organization, ["user", user, "delete", "filter", id]);
            if (!deleteResultLocal.Success) return deleteResultLocal;
        }
        return deleteResultLocal;
    }

    private static GmailForwardingAddress[] BuildRows(
        IReadOnlyDictionary<string, string> registered,
        string? automaticAddress,
        IEnumerable<string> filterTargets)
    {
        // Blank targets are dropped so they never become rows.
        var filters = new HashSet<string>(filterTargets.Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
        return registered.Keys
            .Concat(filters)
            .Concat(string.IsNullOrWhiteSpace(automaticAddress) ? Array.Empty<string>() : new[] { automaticAddress })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Select(email =>
            {
                var hasAuto = !string.IsNullOrWhiteSpace(automaticAddress) &&
                    string.Equals(email, automaticAddress, StringComparison.OrdinalIgnoreCase);
                var hasFilter = filters.Contains(email);
                var delivery = hasAuto && hasFilter
                    ? "Auto-forwarding + filter"
                    : hasAuto
                        ? "Auto-forwarding"
                        : hasFilter ? "Forward-all filter" : "Registered only";
                // Addresses reached by a filter or by auto-forwarding but not registered get the
                // status "Unknown".
                return new GmailForwardingAddress(email,
                    registered.TryGetValue(email, out var status) ? status : "Unknown",
                    delivery);
            })
            .ToArray();
    }

    /// <summary>
    /// Any of the off markers anywhere in the text, including the bare word "disabled", means no
    /// auto-forwarding. Otherwise the anchored key pattern is tried first, then the first scraped
    /// address that is not the mailbox.
    /// </summary>
    private static string? ParseGamAutomaticAddress(string output, string user)
    {
        if (string.IsNullOrWhiteSpace(output) ||
            output.Contains("forwardingEnabled: False", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("enabled: False", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("disabled", StringComparison.OrdinalIgnoreCase)) return null;

        var direct = GamForwardTargetPattern.Match(output);
        if (direct.Success) return direct.Groups["email"].Value;
        return EmailPattern.Matches(output)
            .Select(match => match.Value)
            .FirstOrDefault(email => !email.Equals(user, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses the output as JSON first. JsonDocument.Parse throws before the loop adds anything, so
    /// the regex fallback starts from an empty set.
    /// </summary>
    private static HashSet<string> ParseGamForwardTargets(string output)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(output)) return targets;

        try
        {
            using var document = JsonDocument.Parse(output);
            foreach (var filterElement in EnumerateFilters(document.RootElement))
            {
                if (filterElement.TryGetProperty("action", out var action) &&
                    action.TryGetProperty("forward", out var forward))
                {
                    var value = forward.GetString();
                    if (!string.IsNullOrWhiteSpace(value)) targets.Add(value);
                }
            }
        }
        catch (JsonException)
        {
            foreach (Match match in GamFilterForwardPattern.Matches(output))
                targets.Add(match.Groups["email"].Value);
        }

        return targets;
    }

    /// <summary>
    /// Empty or non-JSON output raises JsonException and yields an empty list. Ids are never
    /// scraped from text.
    /// </summary>
    private static IReadOnlyList<string> ParseGamForwardFilterIds(string output, string address)
    {
        var ids = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(output);
            foreach (var filterElement in EnumerateFilters(document.RootElement))
            {
                if (filterElement.TryGetProperty("action", out var action) &&
                    action.TryGetProperty("forward", out var forward) &&
                    string.Equals(forward.GetString(), address, StringComparison.OrdinalIgnoreCase) &&
                    filterElement.TryGetProperty("id", out var id))
                {
                    var value = id.GetString();
                    if (!string.IsNullOrWhiteSpace(value)) ids.Add(value);
                }
            }
        }
        catch (JsonException) { /* No stable filter ID is available, so do not guess. */ }
        return ids;
    }

    /// <summary>
    /// Accepts either a bare array or an object holding a "filter" array. Any other shape yields no
    /// filters.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateFilters(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().ToArray();
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("filter", out var nested) &&
            nested.ValueKind == JsonValueKind.Array)
        {
            return nested.EnumerateArray().ToArray();
        }
        return [];
    }

    /// <summary>
    /// These results come from no API or GAM call. Success uses code 0 with the text as output;
    /// failure uses -1 with the text as the error.
    /// </summary>
    private static AdministrativeOperationResult LocalSuccess(string description, string message) =>
        new(true, 0, message, "", description, "WAT", null);

    private static AdministrativeOperationResult LocalFailure(string description, string error) =>
        new(false, -1, "", error, description, "WAT", null);

    /// <summary>
    /// Anchored with \A and \z, so the whole string must match, unlike the unanchored EmailPattern.
    /// A null address is tested as empty and rejected. "a@b" fails because a dot and a domain
    /// ending of at least two letters are required. An apostrophe is allowed in the local part.
    /// </summary>
    private static void Validate(string email)
    {
        if (!Regex.IsMatch(email ?? "", @"\A[A-Z0-9._%+'\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\z", RegexOptions.IgnoreCase))
            throw new ArgumentException("Enter a valid email address.");
    }
}

/*
 * Manages Google Workspace groups, their members, aliases and settings for one organization
 * profile. Each operation takes one of two branches by connector type: the Directory and Groups
 * Settings API clients, or the GAM command runner. Changes are written to administrative history,
 * and successful group or membership changes invalidate a static group-list cache keyed by
 * organization id. A separate flow builds private archive groups. It checks that the address is
 * free across users, groups, calendar resources and saved state, then creates, configures, assigns
 * an owner and verifies the group. It saves the stage to a local JSON file after each step so that
 * a later call resumes instead of starting over.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Mail;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Each instance creates its own API clients, GAM runner and history service, but the group-list
/// cache is static, so every instance shares it.
/// </summary>
public sealed class GroupAdminService
{
    /// <summary>
    /// Holds the last group list and its result per organization for 30 seconds. ListGroupsAsync
    /// fills it, and every successful change in this class clears the entry for that organization.
    /// </summary>
    private static readonly OrganizationDirectoryReadCache<(IReadOnlyList<WorkspaceGroup> Groups, AdministrativeOperationResult Result)> GroupCache = new(
        TimeSpan.FromSeconds(30));
    /// <summary>
    /// Path through which the archive methods reach the Directory API. The caller passes the OAuth
    /// scope for each call. The caller owns the returned JsonDocument and must dispose it, which
    /// every call site here does directly or through Require.
    /// </summary>
    public delegate Task<(JsonDocument? Response, AdministrativeOperationResult Result)> ArchiveDirectorySender(
        OrganizationProfile org,
        HttpMethod method,
        string path,
        string scope,
        object? body,
        CancellationToken ct);

    /// <summary>
    /// Counterpart of ArchiveDirectorySender for the Groups Settings API. It takes no scope
    /// argument.
    /// </summary>
    public delegate Task<(JsonDocument? Response, AdministrativeOperationResult Result)> ArchiveSettingsSender(
        OrganizationProfile org,
        HttpMethod method,
        string path,
        object? body,
        CancellationToken ct);

    /// <summary>
    /// Used directly by the non-archive methods, which bypass the archive delegates.
    /// </summary>
    private readonly GoogleDirectoryApiClient _api = new();
    private readonly GoogleGroupsSettingsApiClient _settingsApi = new();
    private readonly GamCommandRunner _gam = new();
    private readonly AdministrativeHistoryService _history = new();
    /// <summary>
    /// Every archive request goes through the two sender fields rather than _api or _settingsApi
    /// directly, so the constructor can replace them.
    /// </summary>
    private readonly ArchiveDirectorySender _archiveDirectory;
    private readonly ArchiveSettingsSender _archiveSettings;
    /// <summary>
    /// Wait between retries of settings and verification in CreateArchiveGroupAsync. It defaults to
    /// Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _archiveCreationDelay;
    /// <summary>
    /// Directory holding one saved-state JSON file per organization and archive address, named by
    /// CreationPath.
    /// </summary>
    private readonly string _archiveCreationFolder;
    /// <summary>
    /// Throws when the organization may not create archive groups. FindSavedArchiveGroupCreation,
    /// CheckArchiveAddressAsync and CreateArchiveGroupAsync call it before doing anything else.
    /// </summary>
    private readonly Action<OrganizationProfile> _authorizeCreation;
    private readonly Func<OrganizationProfile, string, Task> _archiveOwnerGuard;
    private readonly Func<OrganizationProfile, ArchiveGroupRequest, Task> _archiveAudit;

    /// <summary>
    /// Each null argument is replaced by a default that uses this instance's own clients, guard and
    /// history service.
    /// </summary>
    public GroupAdminService(ArchiveDirectorySender? directory = null,
        ArchiveSettingsSender? settings = null, string? creationFolder = null,
        Action<OrganizationProfile>? authorizeCreation = null,
        Func<OrganizationProfile, ArchiveGroupRequest, Task>? audit = null,
        Func<OrganizationProfile, string, Task>? ownerGuard = null,
        Func<TimeSpan, CancellationToken, Task>? creationDelay = null)
    {
        _archiveCreationDelay = creationDelay ?? Task.Delay;
        // The default guard throws for an owner protected from group-membership changes. It runs
        // before any saved state is read or any request is sent.
        _archiveOwnerGuard = ownerGuard ?? ((org, owner) =>
            SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(
                org, owner, SensitiveUserRestriction.GroupMembershipChange));
        // The default audit writes one history entry with a fixed success result of code 200.
        // CreateArchiveGroupAsync calls it only after the group reaches the Ready stage.
        _archiveAudit = audit ?? ((org, request) => _history.RecordAsync(
            "Create Archive Group", org, request.Email, request.Owner,
            new AdministrativeOperationResult(true, 200, "", "",
                "Create private archive group; owner assigned with delivery NONE", "Google API")));
        // The default Directory sender passes null in the slot where other callers of
        // _api.SendAsync pass a required permission, and forwards the cancellation token.
        _archiveDirectory = directory ?? ((org, method, path, scope, body, ct) =>
            _api.SendAsync(org, method, path, scope, body, null, ct));
        // The default settings sender discards the token, because the settings client call here
        // takes no cancellation argument.
        _archiveSettings = settings ?? ((org, method, path, body, ct) =>
            _settingsApi.SendAsync(org, method, path, body));
        _archiveCreationFolder = creationFolder ?? Path.Combine(
            LocalStoragePermissions.ApplicationDataDirectory, "archive-group-creation");
        // The default check requires all four permissions in turn. The first one that fails throws
        // UnauthorizedAccessException carrying the guard's violation text.
        _authorizeCreation = authorizeCreation ?? (org =>
        {
            foreach (OrganizationPermission permission in new[]
            {
                OrganizationPermission.PerformAdminActions,
                OrganizationPermission.GroupsChange,
                OrganizationPermission.GroupSettingsChange,
                OrganizationPermission.GroupMembershipChange
            })
            {
                string violation = OrganizationExecutionAuthorizationGuard.Validate(org, permission);
                if (violation is not null) throw new UnauthorizedAccessException(violation);
            }
        });
    }
    internal static bool ValidArchiveAddress(string email)
    {
        return Regex.IsMatch(email, @"^[A-Za-z0-9][A-Za-z0-9._+\-]*@[A-Za-z0-9][A-Za-z0-9.\-]*\.[A-Za-z]{2,}$")
            && MailAddress.TryCreate(email, out MailAddress? address)
            && address.Address == email;
    }

    private string CreationPath(OrganizationProfile org, string email)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
        return Path.Combine(_archiveCreationFolder,
            org.Id.ToString("N") + "-" + Convert.ToHexString(hash) + ".json");
    }

    /// <summary>
    /// Returns the saved archive creation for this organization and address. It returns null when
    /// the address is invalid or no file exists, and throws when the file's contents do not match
    /// the request.
    /// </summary>
    public ArchiveGroupCreation? FindSavedArchiveGroupCreation(OrganizationProfile org, string email)
    {
        _authorizeCreation(org);
        if (!ValidArchiveAddress(email)) return null;
        string path = CreationPath(org, email);
        if (!File.Exists(path)) return null;
        // A file containing JSON null deserializes to null, and the null-conditional check below
        // then treats it as a mismatch and throws.
        var state = JsonSerializer.Deserialize<ArchiveGroupCreation>(File.ReadAllText(path));
        // The stored organization id uses the hyphenated "D" format, unlike the "N" format in the
        // file name, so the comparison must format the id the same way it was saved.
        if (state?.OrganizationId != org.Id.ToString("D") ||
            !state.Request.Email.Equals(email, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The saved group creation belongs to a different organization or address.");
        }
        return state;
    }

    /// <summary>
    /// Escapes an address or page token for use in a URL path or query. For example, '@' becomes
    /// "%40".
    /// </summary>
    private static string E(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// Reads a property as text, returning "" when it is absent. It uses JsonElement.ToString
    /// rather than GetString, so non-string values such as booleans do not throw.
    /// </summary>
    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out JsonElement value) ? value.ToString() : "";

    /// <summary>
    /// Reports whether an archive address can be used. It checks in this order: format, verified
    /// domain, an existing user, an existing group, calendar resources, and a saved creation that
    /// still reserves the address. Any failure other than cancellation becomes an unavailable
    /// result with the error text, so callers only see exceptions for cancellation or
    /// authorization.
    /// </summary>
    public async Task<ArchiveAddressAvailability> CheckArchiveAddressAsync(OrganizationProfile org,
        string email, CancellationToken ct = default)
    {
        _authorizeCreation(org);
        if (!ValidArchiveAddress(email))
            return new ArchiveAddressAvailability(false, "Enter a valid group email address.");
        try
        {
            HashSet<string> domains = await AuthorizedDomains(org, ct);
            // The domain set compares case-insensitively, so "Example.COM" matches a verified
            // "example.com".
            if (!domains.Contains(email.Split('@')[1]))
                return new ArchiveAddressAvailability(false, "This domain is not verified for the selected Workspace tenant.");
            foreach ((string kind, string scope) in new[]
            {
                ("users", "https://www.googleapis.com/auth/admin.directory.user"),
                ("groups", "https://www.googleapis.com/auth/admin.directory.group")
            })
            {
                // A GET for the address under users and then groups. Success means something
                // already answers for the address, and only 404 counts as free.
                var existing = await _archiveDirectory(org, HttpMethod.Get, $"{kind}/{E(email)}", scope, null, ct);
                // Only the status matters here, so the body is released at once.
                existing.Response?.Dispose();
                if (existing.Result.Success)
                    return new ArchiveAddressAvailability(false, "This address is already in use, including an existing user or group alias.");
                // Any other status, such as 403 or 500, leaves availability unknown and is
                // reported as unavailable rather than free.
                if (existing.Result.ExitCode != 404)
                    return new ArchiveAddressAvailability(false, "Address availability could not be verified: " + existing.Result.StandardError);
            }
            // Walks every calendar-resource page, 500 at a time, because a resource email can hold
            // the same address. Require throws on a failed page, and the catch below turns that
            // into an unavailable result.
            string? pageToken = null;
            do
            {
                using JsonDocument page = Require(await _archiveDirectory(org, HttpMethod.Get,
                    "customer/my_customer/resources/calendars?maxResults=500" + (pageToken is null ? "" : "&pageToken=" + E(pageToken)),
                    "https://www.googleapis.com/auth/admin.directory.resource.calendar", null, ct),
                    "Calendar resource availability could not be verified.");
                if (page.RootElement.TryGetProperty("items", out JsonElement resources) &&
                    resources.EnumerateArray().Any(item => Text(item, "resourceEmail").Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return new ArchiveAddressAvailability(false, "This address belongs to a Workspace calendar resource.");
                // Text returns "" when nextPageToken is absent, which ends the loop.
                pageToken = Text(page.RootElement, "nextPageToken");
            }
            while (!string.IsNullOrEmpty(pageToken));
            string path = CreationPath(org, email);
            // A saved state reserves the address unless its stage is Failed. A file that
            // deserializes to null also counts as reserving it, because a null stage is not
            // "Failed".
            if (File.Exists(path))
            {
                var existing = JsonSerializer.Deserialize<ArchiveGroupCreation>(File.ReadAllText(path));
                if (existing?.Stage != "Failed")
                    return new ArchiveAddressAvailability(false, "A saved group creation operation already reserves this address. Resume its configuration instead.");
            }
            return new ArchiveAddressAvailability(true, "Address is available.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ArchiveAddressAvailability(false, "Address availability could not be verified: " + ex.Message);
        }
    }

    /// <summary>
    /// Collects every verified primary domain and verified domain alias of the customer into a
    /// case-insensitive set. The two are checked independently, so a verified alias is added even
    /// when its parent domain is unverified. Require throws if the domain list cannot be read.
    /// </summary>
    private async Task<HashSet<string>> AuthorizedDomains(OrganizationProfile org, CancellationToken ct)
    {
        var response = await _archiveDirectory(org, HttpMethod.Get, "customer/my_customer/domains",
            "https://www.googleapis.com/auth/admin.directory.domain.readonly", null, ct);
        using JsonDocument document = Require(response, "Verified Workspace domains could not be read.");
        HashSet<string> domains = new(StringComparer.OrdinalIgnoreCase);
        if (document.RootElement.TryGetProperty("domains", out JsonElement all))
        {
            foreach (JsonElement domain in all.EnumerateArray())
            {
                // Text gives the JSON text of the flag, and the case-insensitive comparison
                // accepts it whatever its casing.
                if (Text(domain, "verified").Equals("true", StringComparison.OrdinalIgnoreCase))
                    domains.Add(Text(domain, "domainName"));
                if (domain.TryGetProperty("domainAliases", out JsonElement aliases))
                    foreach (JsonElement secondary in aliases.EnumerateArray())
                        if (Text(secondary, "verified").Equals("true", StringComparison.OrdinalIgnoreCase))
                            domains.Add(Text(secondary, "domainAliasName"));
            }
        }
        return domains;
    }

    /// <summary>
    /// Creates the private destination group for an email archive, or resumes a saved creation of
    /// the same address: creation intent is saved before the group is created, then the group id,
    /// its private settings and its owner (with delivery NONE) are saved stage by stage. A failure
    /// after the group exists is returned in Detail with the saved stage, so configuration can be
    /// retried without creating another group.
    /// </summary>
    public async Task<ArchiveGroupCreation> CreateArchiveGroupAsync(OrganizationProfile org, ArchiveGroupRequest request,
        CancellationToken ct = default)
    {
        // Authorization, both address checks and the owner guard all run before any state is read
        // or written, so a rejected request leaves no file behind.
        _authorizeCreation(org);
        if (!ValidArchiveAddress(request.Email)) throw new InvalidOperationException("Enter a valid group email address.");
        if (!ValidArchiveAddress(request.Owner)) throw new InvalidOperationException("Choose a valid owner address.");
        await _archiveOwnerGuard(org, request.Owner);
        // A saved state that has not failed is resumed, and its stored request then drives every
        // remaining step, including name, description and owner. A Failed or missing state starts
        // fresh from the new request. FindSavedArchiveGroupCreation throws when the saved file
        // belongs to another organization or address.
        ArchiveGroupCreation state = FindSavedArchiveGroupCreation(org, request.Email) is { Stage: not "Failed" } saved
            ? saved
            : new ArchiveGroupCreation { OrganizationId = org.Id.ToString("D"), Request = request };
        // Availability is checked only before anything has been created. A resumed state past
        // Pending would fail the check, because its own saved file reserves the address.
        if (state.GroupId is null && state.Stage == "Pending")
        {
            ArchiveAddressAvailability availability = await CheckArchiveAddressAsync(org, request.Email, ct);
            if (!availability.Available) throw new InvalidOperationException(availability.Detail);
        }
        // The folder must exist with restricted permissions before the first SaveCreation writes
        // its temporary file into it.
        Directory.CreateDirectory(_archiveCreationFolder);
        LocalStoragePermissions.RestrictDirectory(_archiveCreationFolder);
        string path = CreationPath(org, request.Email);
        // From here on the saved request's address is used, so a resumed run acts on the group it
        // originally started.
        string email = state.Request.Email;
        try
        {
            if (state.GroupId is null)
            {
                // Creating without an id means the create request may already have run. If the GET
                // finds a group, its id is adopted; a 404 falls through to creating it; any other
                // failure throws through Require.
                if (state.Stage == "Creating")
                {
                    // A saved intent without an id means the app stopped around the create
                    // request, so an existing group at the address is taken as this one.
                    var existing = await _archiveDirectory(org, HttpMethod.Get, "groups/" + E(email),
                        "https://www.googleapis.com/auth/admin.directory.group", null, ct);
                    if (existing.Result.ExitCode == 404) existing.Response?.Dispose();
                    else using (JsonDocument found = Require(existing, "The saved group creation could not be checked.")) state.GroupId = Text(found.RootElement, "id");
                }
                if (state.GroupId is null)
                {
                    // The intent is saved as Creating before the POST. If the process stops after
                    // Google creates the group but before the id is saved, the next run finds the
                    // group through the GET above instead of creating a second one.
                    state.Stage = "Creating"; state.Detail = "Creating the private group…";
                    SaveCreation(path, state);
                    using JsonDocument created = Require(await _archiveDirectory(org, HttpMethod.Post, "groups",
                        "https://www.googleapis.com/auth/admin.directory.group",
                        new { email, name = state.Request.Name, description = state.Request.Description }, ct),
                        "The group could not be created.");
                    state.GroupId = Text(created.RootElement, "id");
                }
                // Text returns "" when the response has no id, so this check catches a create
                // response without one.
                if (string.IsNullOrEmpty(state.GroupId)) throw new InvalidOperationException("Google did not return the new group's id.");
                state.Stage = "Created"; state.Detail = "Group created. Applying private archive settings…";
                SaveCreation(path, state);
                // The group now exists, so the cached group list for this organization is dropped.
                InvalidateDirectoryCache(org.Id);
            }
            if (state.Stage == "Created")
            {
                // Groups Settings can answer 404 for a moment after creation, so the settings are
                // retried with a growing wait.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // Groups Settings takes these values as strings, and
                        // VerifyArchiveGroupAsync reads them back as strings with Text. The
                        // returned document is disposed at once because only success matters.
                        RequireSettings(await _archiveSettings(org, new HttpMethod("PATCH"), "groups/" + E(email), new
                        {
                            isArchived = "true",
                            archiveOnly = "false",
                            allowExternalMembers = "false",
                            whoCanJoin = "INVITED_CAN_JOIN",
                            whoCanViewGroup = "ALL_MEMBERS_CAN_VIEW",
                            whoCanViewMembership = "ALL_MANAGERS_CAN_VIEW",
                            whoCanPostMessage = "ALL_OWNERS_CAN_POST"
                        }, ct), "The group's private archive settings could not be applied.").Dispose();
                        break;
                    }
                    catch (ArchiveGroupNotReadyException) when (attempt < 6)
                    {
                        await _archiveCreationDelay(TimeSpan.FromSeconds(5 * attempt), ct);
                    }
                }
                state.Stage = "Configured"; state.Detail = "Private settings applied. Assigning the owner…";
                SaveCreation(path, state);
            }
            if (state.Stage == "Configured")
            {
                // The owner is added with delivery NONE so that archived mail is not forwarded to
                // the owner's inbox. A 404 here is not retried; it ends this attempt with the
                // stage left at Configured.
                var owner = await _archiveDirectory(org, HttpMethod.Post, "groups/" + E(email) + "/members",
                    "https://www.googleapis.com/auth/admin.directory.group.member",
                    new { email = state.Request.Owner, role = "OWNER", delivery_settings = "NONE" }, ct);
                // 409 means the owner was added by an earlier attempt of this creation.
                if (owner.Result.ExitCode == 409) owner.Response?.Dispose();
                else Require(owner, "The group owner could not be assigned.").Dispose();
                state.Stage = "Owner assigned"; state.Detail = "Owner assigned. Verifying the private group…";
                SaveCreation(path, state);
            }
            // Verification uses the same retry schedule as the settings step and passes the saved
            // group id. A group found at the address under a different id therefore fails instead
            // of being accepted.
            for (int attempt = 1; ; attempt++)
            {
                try { await VerifyArchiveGroupAsync(org, email, ct, state.GroupId!); break; }
                catch (ArchiveGroupNotReadyException) when (attempt < 6)
                {
                    await _archiveCreationDelay(TimeSpan.FromSeconds(5 * attempt), ct);
                }
            }
            // Ready is saved before the audit, so a failing audit still leaves the completed stage
            // on disk, and the catch below keeps it because the id is set.
            state.Stage = "Ready"; state.Detail = "Private archive group created and verified.";
            SaveCreation(path, state);
            InvalidateDirectoryCache(org.Id);
            await _archiveAudit(org, state.Request);
            return state;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Before the group exists the saved intent is released; afterwards the stage is kept
            // so the next attempt continues the configuration.
            if (state.GroupId is null) state.Stage = "Failed";
            // Detail carries the error text back to the caller. When a group exists, the stage is
            // returned rather than thrown, so the caller can show it and call again to resume.
            state.Detail = ex.Message;
            SaveCreation(path, state);
            if (state.GroupId is null) throw;
            return state;
        }
    }

    /// <summary>
    /// Accepts a group as an archive destination only if all of these hold: it exists under its
    /// primary address, has a non-empty id equal to expectedId when one is given, has readable
    /// settings, sits in a verified domain, has private settings, and has only internal user
    /// members. It returns the group id. It does not call the creation authorization check, so
    /// callers that need it must check it themselves.
    /// </summary>
    public async Task<string> VerifyArchiveGroupAsync(OrganizationProfile org, string email,
        CancellationToken ct = default, string expectedId = "")
    {
        if (!ValidArchiveAddress(email)) throw new InvalidOperationException("Select a valid Workspace group.");
        var response = await _archiveDirectory(org, HttpMethod.Get, "groups/" + E(email),
            "https://www.googleapis.com/auth/admin.directory.group", null, ct);
        using JsonDocument definition = Require(response, "The destination group could not be verified.");
        // Text never returns null, so the pattern always matches. A response without an email
        // field compares as "" and is rejected like an alias.
        if (Text(definition.RootElement, "email") is string primary && !primary.Equals(email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use the group's primary email address rather than an alias.");
        string groupId = Text(definition.RootElement, "id");
        // && binds tighter than ||, so this throws when the id is empty, or when an expected id is
        // given and differs. An expectedId of "" skips the identity comparison.
        if (groupId.Length == 0 || expectedId.Length > 0 && groupId != expectedId)
            throw new InvalidOperationException("The destination group identity changed. Verify the saved archive before resuming.");
        var settingsResponse = await _archiveSettings(org,
            HttpMethod.Get, "groups/" + E(email), null, ct);
        using JsonDocument document = RequireSettings(settingsResponse,
            "The destination group's history/privacy settings could not be verified.");
        HashSet<string> domains = await AuthorizedDomains(org, ct);
        if (!domains.Contains(email.Split('@')[1]))
            throw new InvalidOperationException("The group must belong to a verified Workspace domain.");
        JsonElement s = document.RootElement;
        // isArchived must be the string "true", archiveOnly may be anything but "true", external
        // members must be "false", and view access must be limited to members, owners or managers.
        // The value ALL_MEMBERS_CAN_VIEW that CreateArchiveGroupAsync sets passes this check.
        bool privateConfigured = Text(s, "isArchived") == "true" && Text(s, "archiveOnly") != "true" &&
            Text(s, "allowExternalMembers") == "false" && Text(s, "whoCanViewGroup") is "ALL_MEMBERS_CAN_VIEW" or "ALL_OWNERS_CAN_VIEW" or "ALL_MANAGERS_CAN_VIEW";
        if (!privateConfigured)
            throw new InvalidOperationException("The group must have private conversation history enabled, external membership disabled, and remain active for imports. Configure it in Groups settings first.");
        await VerifyMembers(org, email, domains, ct);
        return groupId;
    }

    /// <summary>
    /// Pages through members 200 at a time and throws on the first member that is not a USER or
    /// whose domain is not in the verified set. Nested groups and outside addresses therefore both
    /// fail the group, and an empty group passes.
    /// </summary>
    private async Task VerifyMembers(OrganizationProfile org, string email, HashSet<string> domains, CancellationToken ct)
    {
        string? pageToken = null;
        do
        {
            using JsonDocument page = Require(await _archiveDirectory(org, HttpMethod.Get,
                "groups/" + E(email) + "/members?maxResults=200" + (pageToken is null ? "" : "&pageToken=" + E(pageToken)),
                "https://www.googleapis.com/auth/admin.directory.group.member", null, ct),
                "Group membership could not be verified.");
            if (page.RootElement.TryGetProperty("members", out JsonElement members)) foreach (JsonElement member in members.EnumerateArray())
            {
                string address = Text(member, "email");
                // Last() takes the text after the final '@'. A member without '@' yields the whole
                // address, which fails the domain check.
                if (Text(member, "type") != "USER" || !domains.Contains(address.Split('@').Last()))
                    throw new InvalidOperationException("This group contains external or nested membership that WAT cannot verify as private. Review it in Groups management first.");
            }
            pageToken = Text(page.RootElement, "nextPageToken");
        }
        while (!string.IsNullOrEmpty(pageToken));
    }

    /// <summary>
    /// Marks a 404 as "not ready yet", which only the retry loops in CreateArchiveGroupAsync catch.
    /// Because it derives from InvalidOperationException, other handlers that catch that type still
    /// catch it.
    /// </summary>
    private sealed class ArchiveGroupNotReadyException : InvalidOperationException
    {
        public ArchiveGroupNotReadyException(string message) : base(message) { }
    }

    /// <summary>
    /// Like Require, but a 404 from Groups Settings gets its own guidance text. That matters
    /// because such a 404 can follow a group that Directory has just found.
    /// </summary>
    private static JsonDocument RequireSettings(
        (JsonDocument? Response, AdministrativeOperationResult Result) response, string message)
    {
        if (response.Result.ExitCode == 404)
        {
            response.Response?.Dispose();
            throw new ArchiveGroupNotReadyException(
                message +
                " Google Directory found the group, but Groups Settings returned 404 (not found). " +
                "Open the group in Google Groups and confirm its primary email address. If it was just created, " +
                "retry the check shortly. If the error persists, check Organization → API setup / scopes for the " +
                "Groups Settings API and Directory service account. Do not create another group.");
        }
        return Require(response, message);
    }

    /// <summary>
    /// Returns the document only on success with a body, and the caller then owns and must dispose
    /// it. Otherwise it disposes any body and throws by status: 404 is not-ready, negative codes
    /// and 429 or 5xx are transient with the RetryAfter hint, 401 or 403 pause the work, and
    /// anything else is InvalidOperationException. For example, a 503 becomes
    /// GmailArchiveTransientException, and a success without a body falls through to
    /// InvalidOperationException.
    /// </summary>
    private static JsonDocument Require((JsonDocument? Response, AdministrativeOperationResult Result) response, string message)
    {
        if (response.Result.Success && response.Response is not null) return response.Response;
        response.Response?.Dispose();
        if (response.Result.ExitCode == 404)
            throw new ArchiveGroupNotReadyException(
                message + " Google returned 404 (resource not found). Verify the selected organization and requested address before retrying.");
        if (response.Result.ExitCode < 0 || response.Result.ExitCode == 429 || response.Result.ExitCode >= 500)
            throw new GmailArchiveTransientException(message + " " + response.Result.StandardError, response.Result.RetryAfter);
        int statusCode = response.Result.ExitCode;
        if (statusCode is 401 or 403)
            throw new GmailArchivePausedException(message + " " + response.Result.StandardError, false);
        throw new InvalidOperationException(message + " " + response.Result.StandardError);
    }

    /// <summary>
    /// Writes the whole state to a ".tmp" file beside the target, restricts its permissions, and
    /// flushes it to disk before moving it over the target. A crash while writing therefore leaves
    /// the previous state file as it was. FileShare.None blocks any other open of the temporary
    /// file during the write.
    /// </summary>
    private static void SaveCreation(string path, ArchiveGroupCreation state)
    {
        string temporary = path + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            LocalStoragePermissions.RestrictFile(temporary);
            JsonSerializer.Serialize(stream, state);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Only the three view permissions are accepted. Authorization is checked both before and after
    /// the cache lookup, so a permission lost while the list was loading still blocks the result.
    /// Each group is copied with IsSelected cleared, so callers get fresh copies rather than the
    /// cached objects.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceGroup> Groups, AdministrativeOperationResult Result)> ListGroupsAsync(
        OrganizationProfile organization,
        OrganizationPermission requiredPermission = OrganizationPermission.GroupsView)
    {
        if (requiredPermission is not (OrganizationPermission.GroupsView or OrganizationPermission.GroupMembershipView or
            OrganizationPermission.GroupSettingsView))
            throw new ArgumentOutOfRangeException(nameof(requiredPermission));
        string? violation = OrganizationExecutionAuthorizationGuard.Validate(organization, requiredPermission);
        if (violation is not null) throw new UnauthorizedAccessException(violation);
        // The entry is keyed by organization and "groups". The predicate passed last tests
        // Result.Success, and the factory receives the profile the cache passes in rather than the
        // caller's.
        var cached = await GroupCache.GetAsync(organization, "groups", snapshot => ListGroupsUncachedAsync(snapshot, requiredPermission),
            default, value => value.Result.Success);
        violation = OrganizationExecutionAuthorizationGuard.Validate(organization, requiredPermission);
        if (violation is not null) throw new UnauthorizedAccessException(violation);
        return (cached.Groups.Select(group => group with { IsSelected = false }).ToArray(), cached.Result);
    }

    /// <summary>
    /// Drops one organization's cached group list. Every successful group or membership change in
    /// this class calls it.
    /// </summary>
    public static void InvalidateDirectoryCache(Guid organizationId) => GroupCache.Invalidate(organizationId);
    public static void ClearDirectoryCache() => GroupCache.Clear();

    /// <summary>
    /// For the API connector, it reads pages of 200 and stops at the first failed page. A failure
    /// discards every page already read and returns an empty list with that page's result. On
    /// success, duplicates by email are removed case-insensitively and the list is sorted by email.
    /// The GAM connector parses one CSV of groups instead.
    /// </summary>
    private async Task<(IReadOnlyList<WorkspaceGroup> Groups, AdministrativeOperationResult Result)> ListGroupsUncachedAsync(OrganizationProfile organization,
        OrganizationPermission requiredPermission)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var all = new List<WorkspaceGroup>();
            string? pageToken = null;
            AdministrativeOperationResult? result = null;
            do
            {
                string path = "groups?customer=my_customer&maxResults=200";
                if (!string.IsNullOrWhiteSpace(pageToken)) path += "&pageToken=" + Uri.EscapeDataString(pageToken);
                var page = await _api.SendAsync(organization, HttpMethod.Get, path,
                    "https://www.googleapis.com/auth/admin.directory.group", null, requiredPermission);
                result = page.Result;
                // The failed page's body is released before leaving the loop, because the later
                // disposal call is skipped by the break.
                if (!page.Result.Success) { page.Response?.Dispose(); break; }
                if (page.Response is not null)
                {
                    if (page.Response.RootElement.TryGetProperty("groups", out JsonElement groupItems))
                        all.AddRange(groupItems.EnumerateArray().Select(ParseGroup));
                    pageToken = page.Response.RootElement.TryGetProperty("nextPageToken", out JsonElement token)
                        ? token.GetString() : null;
                }
                else pageToken = null;
                page.Response?.Dispose();
            }
            while (!string.IsNullOrWhiteSpace(pageToken));
            AdministrativeOperationResult finalResult = result ?? new(true, 0, "", "", "List Groups", "Google API");
            WorkspaceGroup[] groups = finalResult.Success
                ? all.DistinctBy(item => item.Email, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(item => item.Email, StringComparer.OrdinalIgnoreCase).ToArray()
                : Array.Empty<WorkspaceGroup>();
            return (groups, finalResult);
        }

        // GAM reports member counts through the directmemberscount column, and ParseGroupsCsv
        // leaves the id empty because this output has none.
        var gamResult = await _gam.RunAsync(organization, new[] { "print", "groups", "fields", "email,name,description,directmemberscount" }, requiredPermission: requiredPermission);
        WorkspaceGroup[] gamGroups = gamResult.Success ? ParseGroupsCsv(gamResult.StandardOutput) : Array.Empty<WorkspaceGroup>();
        return (gamGroups, gamResult);
    }

    /// <summary>
    /// Reads one group. The GAM branch parses "Key: value" lines from "info group", takes only
    /// email, name and description, and leaves the member count at 0 and the id empty.
    /// </summary>
    public async Task<(WorkspaceGroup? Group, AdministrativeOperationResult Result)> GetGroupAsync(OrganizationProfile organization, string group)
    {
        WorkspaceGroup? parsed = null;
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, HttpMethod.Get, "groups/" + Uri.EscapeDataString(group), "https://www.googleapis.com/auth/admin.directory.group");
            result = response.Result;
            if (result.Success && response.Response is not null)
                parsed = ParseGroup(response.Response.RootElement);
            response.Response?.Dispose();
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] { "info", "group", group });
            if (result.Success)
            {
                var values = ParseKeyValues(result.StandardOutput);
                // Falls back to the requested group key when GAM output has no Email line.
                string email = MapRaw(values, "Email", group);
                string name = MapRaw(values, "Name", "");
                string description = MapRaw(values, "Description", "");
                parsed = new WorkspaceGroup(email, name, description, 0, "");
            }
        }
        return (parsed, result);
    }

    /// <summary>
    /// Lists the groups that contain a user, with 200 per page. A page token seen before throws,
    /// which stops an endless loop. A failed page returns an empty list, and results are
    /// de-duplicated but, unlike ListGroupsUncachedAsync, not sorted.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceGroup> Groups, AdministrativeOperationResult Result)> ListGroupsForUserAsync(OrganizationProfile organization, string user)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var all = new List<WorkspaceGroup>();
            string? pageToken = null;
            AdministrativeOperationResult result;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                string path = "groups?userKey=" + Uri.EscapeDataString(user) + "&maxResults=200" +
                    (string.IsNullOrEmpty(pageToken) ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
                var page = await _api.SendAsync(organization, HttpMethod.Get, path,
                    "https://www.googleapis.com/auth/admin.directory.group", null, OrganizationPermission.GroupMembershipView);
                using JsonDocument? response = page.Response;
                result = page.Result;
                if (!result.Success) break;
                if (response is not null && response.RootElement.TryGetProperty("groups", out JsonElement groups))
                    all.AddRange(groups.EnumerateArray().Select(ParseGroup));
                pageToken = response is not null
                    ? Value(response.RootElement, "nextPageToken") : null;
                if (!string.IsNullOrEmpty(pageToken) && !seen.Add(pageToken))
                    throw new InvalidOperationException("Directory repeated a group page token. Refresh to retry.");
            }
            while (!string.IsNullOrEmpty(pageToken));
            WorkspaceGroup[] groupsFromApi = result.Success
                ? all.DistinctBy(group => group.Email, StringComparer.OrdinalIgnoreCase).ToArray()
                : Array.Empty<WorkspaceGroup>();
            return (groupsFromApi, result);
        }

        var gam = await _gam.RunAsync(organization, new[] { "print", "groups", "member", user, "fields", "email,name,description,directmemberscount" }, requiredPermission: OrganizationPermission.GroupMembershipView);
        WorkspaceGroup[] groupsFromGam = gam.Success ? ParseGroupsCsv(gam.StandardOutput) : Array.Empty<WorkspaceGroup>();
        return (groupsFromGam, gam);
    }

    public async Task<AdministrativeOperationResult> CreateGroupAsync(OrganizationProfile organization, string email,
        string name, string description) =>
        await ChangeGroupAsync(organization, true, email, name, description);

    public async Task<AdministrativeOperationResult> UpdateGroupAsync(OrganizationProfile organization, string email,
        string name, string description) =>
        await ChangeGroupAsync(organization, false, email, name, description);

    /// <summary>
    /// Deletes a group by address. History is written whatever the outcome, while the cache is
    /// dropped only on success.
    /// </summary>
    public async Task<AdministrativeOperationResult> DeleteGroupAsync(OrganizationProfile organization, string email)
    {
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, HttpMethod.Delete,
                "groups/" + Uri.EscapeDataString(email), "https://www.googleapis.com/auth/admin.directory.group");
            response.Response?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] { "delete", "group", email });
        }
        if (result.Success) InvalidateDirectoryCache(organization.Id);
        await _history.RecordAsync("Delete Group", organization, email, null, result);
        return result;
    }

    /// <summary>
    /// Lists members with the same paging, repeated-token and de-duplication rules as
    /// ListGroupsForUserAsync. Members from GAM have an empty id, because the requested fields do
    /// not include it.
    /// </summary>
    public async Task<(IReadOnlyList<WorkspaceGroupMember> Members, AdministrativeOperationResult Result)> ListMembersAsync(OrganizationProfile organization, string group)
    {
        AdministrativeOperationResult result;
        IReadOnlyList<WorkspaceGroupMember> members;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var all = new List<WorkspaceGroupMember>();
            string? pageToken = null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                var page = await _api.SendAsync(organization, HttpMethod.Get,
                    "groups/" + Uri.EscapeDataString(group) + "/members?maxResults=200" +
                    (pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken)),
                    "https://www.googleapis.com/auth/admin.directory.group.member");
                using JsonDocument? response = page.Response;
                result = page.Result;
                if (!result.Success) break;
                if (response is not null && response.RootElement.TryGetProperty("members", out JsonElement items))
                    all.AddRange(items.EnumerateArray().Select(item => new WorkspaceGroupMember(
                        Value(item, "email"), Value(item, "role"), Value(item, "type"), Value(item, "status"), Value(item, "id"))));
                pageToken = response is null ? null : Value(response.RootElement, "nextPageToken");
                if (!string.IsNullOrEmpty(pageToken) && !seen.Add(pageToken))
                    throw new InvalidOperationException("Directory repeated a membership page token. Refresh to retry.");
            }
            while (!string.IsNullOrEmpty(pageToken));
            members = result.Success
                ? all.DistinctBy(item => item.Email, StringComparer.OrdinalIgnoreCase).ToArray()
                : Array.Empty<WorkspaceGroupMember>();
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] { "print", "group-members", "group", group, "fields", "email,role,type,status" });
            members = result.Success ? ParseMembersCsv(result.StandardOutput) : Array.Empty<WorkspaceGroupMember>();
        }
        return (members, result);
    }
    /// <summary>
    /// The protected-user guard runs first, so a protected member throws before any request or
    /// history entry. GAM takes the role as a lower-case word; for example, "MANAGER" becomes
    /// "manager".
    /// </summary>
    public async Task<AdministrativeOperationResult> AddMemberAsync(OrganizationProfile organization, string group, string member, string role)
    {
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(organization, member, SensitiveUserRestriction.GroupMembershipChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, HttpMethod.Post, "groups/" + Uri.EscapeDataString(group) + "/members", "https://www.googleapis.com/auth/admin.directory.group.member", new { email = member, role });
            response.Response?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] { "update", "group", group, "add", role.ToLowerInvariant(), member });
        }
        if (result.Success) InvalidateDirectoryCache(organization.Id);
        await _history.RecordAsync("Add Group Member", organization, group, member, result);
        return result;
    }

    /// <summary>
    /// Removes a member. The guard runs first, as it does for adding one.
    /// </summary>
    public async Task<AdministrativeOperationResult> RemoveMemberAsync(OrganizationProfile organization, string group, string member)
    {
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(organization, member, SensitiveUserRestriction.GroupMembershipChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, HttpMethod.Delete, "groups/" + Uri.EscapeDataString(group) + "/members/" + Uri.EscapeDataString(member), "https://www.googleapis.com/auth/admin.directory.group.member");
            response.Response?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] { "update", "group", group, "remove", "user", member });
        }
        if (result.Success) InvalidateDirectoryCache(organization.Id);
        await _history.RecordAsync("Remove Group Member", organization, group, member, result);
        return result;
    }

    /// <summary>
    /// Changes a member's role. The API branch sends a PUT with the member and role, and GAM uses
    /// "update" with the lower-cased role.
    /// </summary>
    public async Task<AdministrativeOperationResult> UpdateMemberRoleAsync(OrganizationProfile organization, string group, string member, string role)
    {
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(organization, member, SensitiveUserRestriction.GroupMembershipChange);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, HttpMethod.Put, "groups/" + Uri.EscapeDataString(group) + "/members/" + Uri.EscapeDataString(member), "https://www.googleapis.com/auth/admin.directory.group.member", new { email = member, role });
            response.Response?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] { "update", "group", group, "update", role.ToLowerInvariant(), member });
        }
        await _history.RecordAsync("Update Group Member Role", organization, group, member, result);
        return result;
    }

    public async Task<(IReadOnlyList<WorkspaceGroupAlias> Aliases, AdministrativeOperationResult Result)> ListAliasesAsync(OrganizationProfile organization, string group)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, HttpMethod.Get, "groups/" + Uri.EscapeDataString(group) + "/aliases", "https://www.googleapis.com/auth/admin.directory.group");
            using JsonDocument? document = response.Response;
            var result = response.Result;
            var aliases = document is not null && document.RootElement.TryGetProperty("aliases", out JsonElement items)
                ? items.EnumerateArray().Select(x => new WorkspaceGroupAlias(Value(x, "alias"))).ToArray()
                : Array.Empty<WorkspaceGroupAlias>();
            return (aliases, result);
        }
        var gam = await _gam.RunAsync(organization, new[] { "info", "group", group });
        var parsed = gam.Success
            ? gam.StandardOutput.Replace("\r\n", "\n").Split('\n')
                .Select(x => x.Trim()).Where(x => x.StartsWith("Alias:", StringComparison.OrdinalIgnoreCase))
                .Select(x => { var text = x[(x.IndexOf(':') + 1)..]; return new WorkspaceGroupAlias(text.Trim().Trim('<', '>')); }).ToArray()
            : Array.Empty<WorkspaceGroupAlias>();
        return (parsed, gam);
    }

    /// <summary>
    /// Adds or removes one alias. GAM's delete command names only the alias, and the group argument
    /// is used just for the history entry.
    /// </summary>
    public async Task<AdministrativeOperationResult> ChangeAliasAsync(OrganizationProfile organization, string group, string alias, bool add)
    {
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var command = add
                ? _api.SendAsync(organization, HttpMethod.Post, "groups/" + Uri.EscapeDataString(group) + "/aliases", "https://www.googleapis.com/auth/admin.directory.group", new { alias })
                : _api.SendAsync(organization, HttpMethod.Delete, "groups/" + Uri.EscapeDataString(group) + "/aliases/" + Uri.EscapeDataString(alias), "https://www.googleapis.com/auth/admin.directory.group");
            var response = await command;
            response.Response?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, add
                ? new[] { "create", "alias", alias, "group", group }
                : new[] { "delete", "alias", alias });
        }
        await _history.RecordAsync(add ? "Add Group Alias" : "Remove Group Alias", organization, group, alias, result);
        return result;
    }

    /// <summary>
    /// Reads the five settings this class edits. A failed call, or a body missing a required field,
    /// returns default settings. A parse failure turns the result into a failure with an
    /// explanatory StandardError through a with-expression, and the document is disposed in finally
    /// on both paths.
    /// </summary>
    public async Task<(WorkspaceGroupSettings Settings, AdministrativeOperationResult Result)> GetSettingsAsync(
        OrganizationProfile organization, string group)
    {
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _settingsApi.SendAsync(organization, HttpMethod.Get,
                "groups/" + Uri.EscapeDataString(group), null);
            AdministrativeOperationResult result = response.Result;
            if (!result.Success || response.Document is null)
            {
                response.Document?.Dispose();
                return (new WorkspaceGroupSettings(), result);
            }

            try
            {
                if (!TryParseSettingsJson(response.Document.RootElement, out WorkspaceGroupSettings parsedSettings, out string parseError))
                {
                    return (
                        new WorkspaceGroupSettings(),
                        result with
                        {
                            Success = false,
                            StandardError = "Groups Settings API returned an incomplete settings resource. " + parseError
                        });
                }

                return (parsedSettings, result);
            }
            finally
            {
                response.Document.Dispose();
            }
        }

        // GAM prints one CSV row of settings, which TryParseGamSettingsCsv reads.
        var gam = await _gam.RunAsync(organization, new[] { "print", "groups", "group", group, "settings" });
        if (!gam.Success)
            return (new WorkspaceGroupSettings(), gam);

        if (!TryParseGamSettingsCsv(gam.StandardOutput, out WorkspaceGroupSettings settings, out string gamParseError))
        {
            return (
                new WorkspaceGroupSettings(),
                gam with
                {
                    Success = false,
                    StandardError = "GAM returned group settings in an unexpected format. " + gamParseError
                });
        }

        return (settings, gam);
    }

    /// <summary>
    /// PATCH sends only these five fields, so other group settings are left as they are. The
    /// boolean is sent as "true" or "false" to match the string form the API uses. Success does not
    /// invalidate the group cache, because the cached group list holds none of these settings.
    /// </summary>
    public async Task<AdministrativeOperationResult> UpdateSettingsAsync(OrganizationProfile organization, string group,
        WorkspaceGroupSettings settings)
    {
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _settingsApi.SendAsync(organization, new HttpMethod("PATCH"), "groups/" + Uri.EscapeDataString(group),
                new
                {
                    whoCanJoin = settings.WhoCanJoin,
                    whoCanPostMessage = settings.WhoCanPostMessage,
                    whoCanViewGroup = settings.WhoCanViewGroup,
                    whoCanViewMembership = settings.WhoCanViewMembership,
                    allowExternalMembers = settings.AllowExternalMembers ? "true" : "false"
                });
            response.Document?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, new[] {
                "update", "group", group,
                "whocanjoin", settings.WhoCanJoin,
                "whocanpostmessage", settings.WhoCanPostMessage,
                "whocanviewgroup", settings.WhoCanViewGroup,
                "whocanviewmembership", settings.WhoCanViewMembership,
                "allowexternalmembers", settings.AllowExternalMembers ? "true" : "false" });
        }
        await _history.RecordAsync("Update Group Settings", organization, group, null, result);
        return result;
    }

    /// <summary>
    /// Requires the four who-can fields as non-blank strings, with property names matched
    /// case-insensitively. allowExternalMembers is optional: JSON true or the string "true" in any
    /// case sets it, and anything else or its absence leaves the default.
    /// </summary>
    private static bool TryParseSettingsJson(JsonElement root, out WorkspaceGroupSettings settings, out string error)
    {
        settings = new WorkspaceGroupSettings();
        error = "";

        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "The response was not a JSON object.";
            return false;
        }

        if (!TryGetJsonString(root, "whoCanJoin", out string whoCanJoin) ||
            !TryGetJsonString(root, "whoCanPostMessage", out string whoCanPostMessage) ||
            !TryGetJsonString(root, "whoCanViewGroup", out string whoCanViewGroup) ||
            !TryGetJsonString(root, "whoCanViewMembership", out string whoCanViewMembership))
        {
            error = "One or more required settings fields were missing.";
            return false;
        }

        settings.WhoCanJoin = whoCanJoin;
        settings.WhoCanPostMessage = whoCanPostMessage;
        settings.WhoCanViewGroup = whoCanViewGroup;
        settings.WhoCanViewMembership = whoCanViewMembership;

        if (TryGetJsonProperty(root, "allowExternalMembers", out JsonElement allowExternalMembersElement))
        {
            settings.AllowExternalMembers =
                allowExternalMembersElement.ValueKind == JsonValueKind.True ||
                (allowExternalMembersElement.ValueKind == JsonValueKind.String &&
                 string.Equals(allowExternalMembersElement.GetString(), "true", StringComparison.OrdinalIgnoreCase));
        }

        return true;
    }

    /// <summary>
    /// Reads only the header and the first data row. A non-blank JSON-settings column is parsed
    /// with the JSON rules and takes priority. Otherwise the four who-can columns must each be
    /// present and non-blank.
    /// </summary>
    private static bool TryParseGamSettingsCsv(string output, out WorkspaceGroupSettings settings, out string error)
    {
        settings = new WorkspaceGroupSettings();
        error = "";

        if (string.IsNullOrWhiteSpace(output))
        {
            error = "No output was returned.";
            return false;
        }

        string[] lines = output
            .Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        if (lines.Length < 2)
        {
            error = "The GAM settings result did not contain a header and data row.";
            return false;
        }

        string[] headers = ParseCsvLine(lines[0]);
        string[] values = ParseCsvLine(lines[1]);

        if (headers.Length == 0 || values.Length == 0)
        {
            error = "The GAM settings CSV could not be parsed.";
            return false;
        }

        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pairs headers with values only up to the shorter row, so a short or long data row cannot
        // index past either array.
        int count = Math.Min(headers.Length, values.Length);

        for (int i = 0; i < count; i++)
            row[headers[i].Trim()] = values[i].Trim();

        if (row.TryGetValue("JSON-settings", out string jsonSettings) &&
            !string.IsNullOrWhiteSpace(jsonSettings))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(jsonSettings);
                // When this column exists, the individual columns are never consulted, even if the
                // JSON turns out to be incomplete.
                return TryParseSettingsJson(doc.RootElement, out settings, out error);
            }
            catch (JsonException ex)
            {
                error = "JSON-settings could not be parsed: " + ex.Message;
                return false;
            }
        }

        if (!TryGetCsv(row, "whoCanJoin", out string whoCanJoin) ||
            !TryGetCsv(row, "whoCanPostMessage", out string whoCanPostMessage) ||
            !TryGetCsv(row, "whoCanViewGroup", out string whoCanViewGroup) ||
            !TryGetCsv(row, "whoCanViewMembership", out string whoCanViewMembership))
        {
            error = "Required Groups Settings columns were not present.";
            return false;
        }

        settings.WhoCanJoin = whoCanJoin;
        settings.WhoCanPostMessage = whoCanPostMessage;
        settings.WhoCanViewGroup = whoCanViewGroup;
        settings.WhoCanViewMembership = whoCanViewMembership;

        if (TryGetCsv(row, "allowExternalMembers", out string allowExternalMembers))
            settings.AllowExternalMembers = string.Equals(allowExternalMembers, "true", StringComparison.OrdinalIgnoreCase);

        return true;
    }

    /// <summary>
    /// Finds a column by case-insensitive name and treats a blank value the same as a missing
    /// column.
    /// </summary>
    private static bool TryGetCsv(IReadOnlyDictionary<string, string> row, string key, out string value)
    {
        foreach (KeyValuePair<string, string> pair in row)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return !string.IsNullOrWhiteSpace(value);
            }
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Splits one CSV line. Quotes toggle quoted mode, a doubled quote inside quotes adds one
    /// quote, and commas split only outside quotes. For example, a,"b,c","d""e" gives a, then b,c,
    /// then d"e. It works on one line at a time, because callers split the output on newlines
    /// first.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                values.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The final field is always added, so a line ending in a comma yields a trailing empty
        // field and an empty line yields one empty field.
        values.Add(current.ToString());
        return values.ToArray();
    }

    /// <summary>
    /// Succeeds only for a present, non-blank JSON string. Null, numbers and whitespace-only
    /// strings all report false with an empty value.
    /// </summary>
    private static bool TryGetJsonString(JsonElement root, string name, out string value)
    {
        if (TryGetJsonProperty(root, name, out JsonElement element) &&
            element.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(element.GetString()))
        {
            value = element.GetString()!;
            return true;
        }

        value = "";
        return false;
    }

    /// <summary>
    /// Finds a property by case-insensitive name, and the first match wins. Non-object roots report
    /// false.
    /// </summary>
    private static bool TryGetJsonProperty(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Creating sends a POST to "groups", and updating sends a PATCH to "groups/{email}". Both send
    /// email, name and description. GAM gets the matching create or update command with the same
    /// three values.
    /// </summary>
    private async Task<AdministrativeOperationResult> ChangeGroupAsync(OrganizationProfile organization, bool create,
        string email, string name, string description)
    {
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var response = await _api.SendAsync(organization, create ? HttpMethod.Post : new HttpMethod("PATCH"), create ? "groups" : "groups/" + Uri.EscapeDataString(email), "https://www.googleapis.com/auth/admin.directory.group", new { email, name, description });
            response.Response?.Dispose();
            result = response.Result;
        }
        else
        {
            result = await _gam.RunAsync(organization, create
                ? new[] { "create", "group", email, "name", name, "description", description }
                : new[] { "update", "group", email, "name", name, "description", description });
        }
        if (result.Success) InvalidateDirectoryCache(organization.Id);
        await _history.RecordAsync(create ? "Create Group" : "Update Group", organization, email, null, result);
        return result;
    }

    /// <summary>
    /// Reads directMembersCount through GetString and int.TryParse, so an absent or unparsable
    /// count becomes 0.
    /// </summary>
    private static WorkspaceGroup ParseGroup(JsonElement item)
    {
        int count = item.TryGetProperty("directMembersCount", out JsonElement max) && int.TryParse(max.GetString(), out int parsed) ? parsed : 0;
        return new WorkspaceGroup(Value(item, "email"), Value(item, "name"), Value(item, "description"), count, Value(item, "id"));
    }

    /// <summary>
    /// Returns "" when the property is absent or JSON null, and otherwise the string value.
    /// </summary>
    private static string Value(JsonElement item, string name)
        => item.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? "" : "";

    /// <summary>
    /// Builds groups from GAM CSV rows. Rows whose email lacks '@' are dropped, and the id stays
    /// empty because GAM output gives none.
    /// </summary>
    private static WorkspaceGroup[] ParseGroupsCsv(string csv)
    {
        return ParseCsv(csv).Select(row => new WorkspaceGroup(Get(row, "email"), Get(row, "name"), Get(row, "description"), int.TryParse(Get(row, "directmemberscount"), out int count) ? count : 0, ""))
            .Where(x => x.Email.Contains('@')).ToArray();
    }

    /// <summary>
    /// Builds members from GAM CSV rows the same way: no id, and rows without '@' are dropped.
    /// </summary>
    private static WorkspaceGroupMember[] ParseMembersCsv(string csv)
    {
        return ParseCsv(csv).Select(row => new WorkspaceGroupMember(Get(row, "email"), Get(row, "role"), Get(row, "type"), Get(row, "status"), ""))
            .Where(x => x.Email.Contains('@')).ToArray();
    }

    private static string Get(Dictionary<string, string> row, string key) => row.TryGetValue(key, out string? value) ? value : "";

    /// <summary>
    /// Lazily yields one case-insensitive dictionary per data row. Output with fewer than two
    /// non-empty lines yields nothing, and cells beyond the header count are ignored.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> ParseCsv(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2) yield break;
        string[] headers = SplitCsv(lines[0]);
        for (int index = 1; index < lines.Length; index++)
        {
            string[] cells = SplitCsv(lines[index]);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length && i < cells.Length; i++) row[headers[i].Trim()] = cells[i].Trim();
            yield return row;
        }
    }

    /// <summary>
    /// Splits one CSV line with the same quoting rules as ParseCsvLine.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var values = new List<string>();
        bool quoted = false;
        var current = new StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == ',' && !quoted) { values.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        values.Add(current.ToString());
        return values.ToArray();
    }

    /// <summary>
    /// Splits each line at its first colon, so "Description: a:b" keeps "a:b" as the value. Lines
    /// starting with a colon or lacking one are skipped, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValues(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            int idx = line.IndexOf(':');
            if (idx > 0) values[line[..idx].Trim()] = line[(idx + 1)..].Trim();
        }
        return values;
    }

    /// <summary>
    /// Returns the value exactly as GAM printed it, or the fallback when the key is absent.
    /// </summary>
    private static string MapRaw(Dictionary<string, string> values, string key, string fallback) =>
        values.TryGetValue(key, out string? value) ? value : fallback;

    /// <summary>
    /// Normalizes a value by replacing spaces with underscores and upper-casing it. For example,
    /// "All members" becomes "ALL_MEMBERS".
    /// </summary>
    private static string Map(Dictionary<string, string> values, string key, string fallback) =>
        values.TryGetValue(key, out string? value) ? value.Replace(' ', '_').ToUpperInvariant() : fallback;
}

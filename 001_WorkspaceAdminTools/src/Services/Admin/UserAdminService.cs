/*
 * Lists an organization's directory users after checking that the caller holds the required
 * permission for it. In demo mode the users come from in-memory demo data. Otherwise they come
 * from a cache that keeps each organization's list for two minutes. On a cache miss, concurrent
 * callers for the same organization share one load: either paged requests to the Google Directory
 * API, with each JSON user mapped to a DirectoryUser, or a connector built by ConnectorManager.
 * The cache and load tables are static, so every instance shares them, and the static invalidation
 * methods drop cached lists for all of them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;

using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class UserAdminService : IUserAdminService
{
    private readonly ConnectorManager _connectorManager;
    private readonly GoogleDirectoryApiClient _directoryApi;
    /// <summary>
    /// Entries count as fresh only while their age is strictly below this; a list loaded at
    /// 10:00:00 is reused at 10:01:59 but reloaded at 10:02:00.
    /// </summary>
    private static readonly TimeSpan UserCacheTtl = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Keyed by organization Id and shared by all instances, so a list loaded through one service
    /// object is served to every other.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, UserCacheEntry> UserCache = new();
    /// <summary>
    /// Holds the load currently running for each organization, so simultaneous misses await one
    /// task instead of each calling the directory.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Task<IReadOnlyList<DirectoryUser>>> UserLoads = new();

    /// <summary>
    /// Removes only a stored list; a load still in progress is untouched and writes its result into
    /// the cache when it finishes.
    /// </summary>
    public static void InvalidateCache(Guid organizationId)
        => UserCache.TryRemove(organizationId, out _);
    public static void InvalidateAllCaches()
        => UserCache.Clear();

    /// <summary>
    /// A null argument is replaced by a new default instance, so the parameterless form talks to
    /// the real connectors and Directory API.
    /// </summary>
    public UserAdminService(ConnectorManager? connectorManager = null, GoogleDirectoryApiClient? directoryApi = null)
    {
        _connectorManager = connectorManager ?? new ConnectorManager();
        _directoryApi = directoryApi ?? new GoogleDirectoryApiClient();
    }

    public async Task<IReadOnlyList<DirectoryUser>> GetUsersAsync(
        OrganizationProfile organization,
        OrganizationPermission? requiredPermission = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(organization);
        cancellationToken.ThrowIfCancellationRequested();

        // With no permission given, plain viewing rights are required.
        var permission = requiredPermission ?? OrganizationPermission.UsersView;
        // Validate returns null when allowed and a message otherwise; the check runs on every
        // call, including demo mode and cache hits.
        var authorizationFailure = OrganizationExecutionAuthorizationGuard.Validate(organization, permission);
        if (authorizationFailure is not null)
            throw new UnauthorizedAccessException(authorizationFailure);

        if (DemoIsolationGate.IsActive)
        {
            // Demo mode is started on first use. The requested domain's users are read without
            // switching the Demo's current organization, which stays the one chosen in the shell. A
            // blank domain falls back to "demo.example".
            if (!DemoModeRuntime.IsActive)
                DemoModeRuntime.Start(DemoIsolationGate.RequestedRole, string.IsNullOrWhiteSpace(organization.Domain) ? "demo.example" : organization.Domain);
            return DemoModeRuntime.ForOrganization(string.IsNullOrWhiteSpace(organization.Domain) ? "demo.example" : organization.Domain).Users.Select(user => user).ToArray();
        }

        return await GetCachedUsersAsync(organization, permission, cancellationToken);
    }

    private async Task<IReadOnlyList<DirectoryUser>> GetCachedUsersAsync(
        OrganizationProfile organization,
        OrganizationPermission requiredPermission,
        CancellationToken cancellationToken)
    {
        // A hit returns the very list instance stored earlier, without a new request.
        if (UserCache.TryGetValue(organization.Id, out var cached) && DateTimeOffset.UtcNow - cached.LoadedUtc < UserCacheTtl)
            return cached.Users;

        var timer = Stopwatch.StartNew();
        // The load takes no cancellation token, so one caller cancelling cannot stop a load other
        // callers are awaiting; the permission passed along is the one from whichever caller
        // created the task.
        var load = UserLoads.GetOrAdd(organization.Id, _ => LoadUsersUncachedAsync(organization, requiredPermission));
        // Removes the finished task whether it succeeded or failed, so a failed load is not handed
        // to later callers; the key-and-value overload deletes the entry only if it still holds
        // this same task.
        _ = load.ContinueWith(
            finished => UserLoads.TryRemove(new KeyValuePair<Guid, Task<IReadOnlyList<DirectoryUser>>>(organization.Id, finished)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            // WaitAsync ends only this caller's wait on cancellation, leaving the load running. A
            // failed load rethrows here, and then nothing is cached.
            var users = await load.WaitAsync(cancellationToken);
            UserCache[organization.Id] = new UserCacheEntry(DateTimeOffset.UtcNow, users);
            timer.Stop();
            return users;
        }
        finally
        {
            // Clears the in-flight entry once the load has completed, for the case where this
            // caller reaches here before the continuation has run.
            if (load.IsCompleted)
                UserLoads.TryRemove(organization.Id, out _);
        }
    }

    private async Task<IReadOnlyList<DirectoryUser>> LoadUsersUncachedAsync(
        OrganizationProfile organization,
        OrganizationPermission requiredPermission)
    {
        // Google API organizations are read directly; every other connector type goes through a
        // connector created for the organization.
        if (organization.ConnectorType == ConnectorType.GoogleApi)
            return await GetGoogleApiUsersAsync(organization, requiredPermission, CancellationToken.None);

        var connector = _connectorManager.CreateConnector(organization);
        return await connector.GetUsersAsync();
    }

    private async Task<IReadOnlyList<DirectoryUser>> GetGoogleApiUsersAsync(
        OrganizationProfile organization,
        OrganizationPermission requiredPermission,
        CancellationToken cancellationToken)
    {
        var users = new List<DirectoryUser>();
        string? pageToken = null;
        do
        {
            // Each request asks for up to 500 users, so 1,200 users take three requests returning
            // 500, 500 and 200.
            var path = "users?customer=my_customer&maxResults=500&projection=full&orderBy=email" +
                       (string.IsNullOrWhiteSpace(pageToken) ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            var (document, result) = await _directoryApi.SendAsync(
                organization,
                HttpMethod.Get,
                path,
                "https://www.googleapis.com/auth/admin.directory.user",
                null,
                requiredPermission,
                cancellationToken);
            using (document)
            {
                // A failed page aborts the whole listing, and users gathered from earlier pages
                // are discarded.
                if (!result.Success)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.StandardError) ? "Google Directory API could not load users." : result.StandardError);
                // A page without a users array adds nothing but does not stop paging.
                if (document is not null && document.RootElement.TryGetProperty("users", out var usersElement) && usersElement.ValueKind == JsonValueKind.Array)
                    users.AddRange(usersElement.EnumerateArray().Select(ParseUser));
                // Paging ends when nextPageToken is missing, blank or null.
                pageToken = document is not null && document.RootElement.TryGetProperty("nextPageToken", out var nextPageToken) ? nextPageToken.GetString() : null;
            }
        }
        while (!string.IsNullOrWhiteSpace(pageToken));
        return users;
    }

    /// <summary>
    /// Missing or wrongly typed fields become empty strings or nulls instead of throwing, so a
    /// partial user record still produces a DirectoryUser.
    /// </summary>
    private static DirectoryUser ParseUser(JsonElement user)
    {
        var organization = PreferredObject(user, "organizations", "primary", "work");
        var phone = PreferredObject(user, "phones", "primary", "work");
        var name = user.TryGetProperty("name", out var nameElement) ? nameElement : default;
        var firstName = Value(name, "givenName");
        var lastName = Value(name, "familyName");
        var fullName = Value(name, "fullName");
        // Built from the parts present: givenName "Ana" with a blank familyName gives "Ana".
        if (string.IsNullOrWhiteSpace(fullName))
            fullName = string.Join(" ", new[] { firstName, lastName }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Aliases merge editable and non-editable ones, drop duplicates ignoring case and sort
        // them. LastLogin is null when the time is absent or unparsable, Suspended is false when
        // the field is absent, and two-step enrollment stays null then.
        return new DirectoryUser
        {
            Id = Value(user, "id"),
            Email = Value(user, "primaryEmail"),
            FirstName = firstName,
            LastName = lastName,
            DisplayName = fullName,
            Department = organization is { } org ? Value(org, "department") : string.Empty,
            Title = organization is { } title ? Value(title, "title") : string.Empty,
            Phone = phone is { } value ? Value(value, "value") : string.Empty,
            OrganizationalUnit = Value(user, "orgUnitPath"),
            Aliases = StringArray(user, "aliases").Concat(StringArray(user, "nonEditableAliases"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            LastLogin = DateTimeOffset.TryParse(Value(user, "lastLoginTime"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var lastLogin) ? lastLogin : null,
            IsEnrolledInTwoStepVerification = NullableBoolean(user, "isEnrolledIn2Sv"),
            Suspended = NullableBoolean(user, "suspended") == true
        };
    }

    /// <summary>
    /// Picks the object whose primary flag is true, else the first whose type matches preferredType
    /// ignoring case, else the first object; non-object entries are ignored, and an empty array
    /// gives null.
    /// </summary>
    private static JsonElement? PreferredObject(JsonElement parent, string property, string primaryProperty, string preferredType)
    {
        if (!parent.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array)
            return null;
        var values = array.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.Object).ToArray();
        foreach (var value in values)
            if (NullableBoolean(value, primaryProperty) == true)
                return value;
        foreach (var value in values)
            if (string.Equals(Value(value, "type"), preferredType, StringComparison.OrdinalIgnoreCase))
                return value;
        return values.FirstOrDefault();
    }

    /// <summary>
    /// Also accepts a default element such as a missing name, returning an empty string because its
    /// kind is not Object.
    /// </summary>
    private static string Value(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Skips non-string and blank entries and yields an empty sequence when the property is missing
    /// or not an array.
    /// </summary>
    private static IEnumerable<string> StringArray(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString() ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// Only real JSON booleans count; a string such as "true" yields null.
    /// </summary>
    private static bool? NullableBoolean(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// LoadedUtc is when the load finished, and it is compared against UserCacheTtl.
    /// </summary>
    private sealed record UserCacheEntry(DateTimeOffset LoadedUtc, IReadOnlyList<DirectoryUser> Users);
}

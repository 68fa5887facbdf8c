/*
 * Limits which Google API requests a Gmail archive job may make. It keeps the approved
 * organization snapshot and the job's mailbox and group targets in an AsyncLocal Scope for the
 * current async flow. Capture checks the organization once and returns a per-job scope factory,
 * and EnterApprovedJob opens a scope directly. While a scope is active, Allows gates Gmail calls,
 * AllowsGroupRead and AllowsGroupMigration gate the target group, and AllowsDirectoryConversion
 * gates the follow-up user delete and group email change. With no active scope, every check
 * returns false.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Services.Authorization;

internal static class GmailArchiveExecutionAuthorization
{
    private static readonly AsyncLocal<Scope?> Current = new();

    /// <summary>
    /// Connectors other than GoogleApi get null. Otherwise the organization must be enabled and
    /// grant both GmailDelegationView and PerformAdminActions, or this throws. The clone pins the
    /// approved settings that later checks compare against.
    /// </summary>
    internal static Func<GmailArchiveJobState, IDisposable>? Capture(OrganizationProfile organization)
    {
        if (organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi)
        {
            return null;
        }
        if (!organization.IsEnabled || organization.DisabledForAll)
        {
            throw new UnauthorizedAccessException("This organization is disabled.");
        }
        foreach (var permission in new[] { OrganizationPermission.GmailDelegationView, OrganizationPermission.PerformAdminActions })
        {
            if (OrganizationExecutionAuthorizationGuard.Validate(organization, permission) is { } denied)
            {
                throw new UnauthorizedAccessException(denied);
            }
        }
        var approved = organization.Clone();
        return job => new Scope(approved, job);
    }

    internal static IDisposable EnterApprovedJob(OrganizationProfile organization, GmailArchiveJobState job) => new Scope(organization, job);

    internal static bool Allows(OrganizationProfile organization, string user, HttpMethod method, string path, string scope, object? body)
    {
        var state = Current.Value;
        // The live profile must still match the approved snapshot. The user must be non-blank, and
        // the path must contain no CR, LF or NUL.
        if (state is null || !state.Active || organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi || !organization.IsEnabled || organization.DisabledForAll || organization.Id != state.Organization.Id || !string.Equals(organization.Domain, state.Organization.Domain, StringComparison.OrdinalIgnoreCase) || !string.Equals(organization.GoogleApi.ResolveServiceAccountPath("gmail"), state.Organization.GoogleApi.ResolveServiceAccountPath("gmail"), StringComparison.Ordinal) || string.IsNullOrWhiteSpace(user) || path.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
        {
            return false;
        }
        // With an interactive session, permissions are checked again on every request, so losing
        // GmailDelegationView or PerformAdminActions mid-job denies all further calls.
        if (OrganizationExecutionAuthorizationGuard.HasInteractiveSession && (OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.GmailDelegationView) is not null || OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.PerformAdminActions) is not null))
        {
            return false;
        }
        var sourceAccess = string.Equals(user, state.Source, StringComparison.OrdinalIgnoreCase);
        var targetAccess = string.Equals(user, state.Target, StringComparison.OrdinalIgnoreCase);
        var prefix = "users/" + Uri.EscapeDataString(user) + "/";
        if ((!sourceAccess && !targetAccess) || !path.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        // The query string is dropped, and any .., percent sign or backslash is rejected, so the
        // route cannot be reshaped after the prefix check.
        var route = path[prefix.Length..].Split('?', 2)[0];
        if (route.Contains("..", StringComparison.Ordinal) || route.Contains('%') || route.Contains('\\'))
        {
            return false;
        }
        // Readonly GETs are allowed on either mailbox for labels, messages, profile, or a single
        // labels/{id} or messages/{id} item. For example, messages/abc passes but
        // messages/abc/attachments fails.
        if (method == HttpMethod.Get && scope == "https://www.googleapis.com/auth/gmail.readonly" && body is null)
        {
            return route is "labels" or "messages" or "profile" || SingleResource(route, "labels/") || SingleResource(route, "messages/");
        }
        // Every write must be a POST with a body to the target mailbox, so the source stays
        // read-only.
        if (!targetAccess || method != HttpMethod.Post || body is null)
        {
            return false;
        }
        if (route == "messages" && scope == "https://www.googleapis.com/auth/gmail.insert")
        {
            return true;
        }
        if (route != "labels" || scope != "https://www.googleapis.com/auth/gmail.labels")
        {
            return false;
        }
        // A label may be created only at the job root or beneath it. With root Archive, the names
        // Archive and Archive/Inbox pass, but ArchiveOld fails.
        var value = JsonSerializer.SerializeToElement(body);
        return value.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && (name.GetString() == state.Root || name.GetString()?.StartsWith(state.Root + "/", StringComparison.Ordinal) == true);
    }

    /// <summary>
    /// A read must first pass the full migration check for the target's archive URI. After that,
    /// only the group itself (bare or under groups/), its members list, or the customer domain list
    /// is allowed.
    /// </summary>
    internal static bool AllowsGroupRead(OrganizationProfile organization, HttpMethod method, string path)
    {
        var state = Current.Value;
        if (state is null || state.GroupTarget.Length == 0 || method != HttpMethod.Get)
        {
            return false;
        }
        var uri = new Uri("https://www.googleapis.com/upload/groups/v1/groups/" + Uri.EscapeDataString(state.GroupTarget) + "/archive");
        if (!AllowsGroupMigration(organization, uri))
        {
            return false;
        }
        var route = path.Split('?', 2)[0];
        var target = Uri.EscapeDataString(state.GroupTarget);
        return route == target || route == "groups/" + target || route == "groups/" + target + "/members" || route == "customer/my_customer/domains";
    }

    internal static bool AllowsGroupMigration(OrganizationProfile organization, Uri uri)
    {
        var state = Current.Value;
        // Here the domain, directory service account path and administrator email must equal the
        // snapshot exactly, using ordinal string comparison.
        if (state is null || !state.Active || state.GroupTarget.Length == 0 || organization.Id != state.Organization.Id || !organization.IsEnabled || organization.DisabledForAll || organization.Domain != state.Organization.Domain || organization.GoogleApi.ResolveServiceAccountPath("directory") != state.Organization.GoogleApi.ResolveServiceAccountPath("directory") || organization.GoogleApi.AdministratorEmail != state.Organization.GoogleApi.AdministratorEmail)
        {
            return false;
        }
        // An interactive session must still hold all five listed Gmail, admin and group view
        // permissions.
        if (OrganizationExecutionAuthorizationGuard.HasInteractiveSession && (OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.GmailDelegationView) is not null || OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.PerformAdminActions) is not null || OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.GroupsView) is not null || OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.GroupMembershipView) is not null || OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.GroupSettingsView) is not null))
        {
            return false;
        }
        // The migration client's session check decides whether the URI fits the target. Only its
        // UnauthorizedAccessException becomes false; other exceptions propagate.
        try
        {
            GoogleGroupsMigrationApiClient.ValidateSession(state.GroupTarget, uri.AbsoluteUri);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static bool AllowsDirectoryConversion(OrganizationProfile org, HttpMethod method, string path, string scope, object? body)
    {
        var state = Current.Value;
        // Conversion needs the ConvertAfterCompletion flag, both directory ids, and a passing
        // migration check for the same group target.
        if (state is null || !state.Active || !state.ConvertAfterCompletion || state.SourceDirectoryId.Length == 0 || state.GroupDirectoryId.Length == 0 || !AllowsGroupMigration(org, new("https://www.googleapis.com/upload/groups/v1/groups/" + Uri.EscapeDataString(state.GroupTarget) + "/archive")))
        {
            return false;
        }
        // Interactive sessions additionally need PerformAdminActions, UsersSuspend and
        // GroupsChange.
        if (OrganizationExecutionAuthorizationGuard.HasInteractiveSession && new[] { OrganizationPermission.PerformAdminActions, OrganizationPermission.UsersSuspend, OrganizationPermission.GroupsChange }.Any(permission => OrganizationExecutionAuthorizationGuard.Validate(org, permission) is not null))
        {
            return false;
        }
        // The source user record may only be read or deleted, without a body.
        if (scope == "https://www.googleapis.com/auth/admin.directory.user" && path == "users/" + Uri.EscapeDataString(state.SourceDirectoryId))
        {
            return body is null && (method == HttpMethod.Get || method == HttpMethod.Delete);
        }
        if (scope != "https://www.googleapis.com/auth/admin.directory.group" || path != "groups/" + Uri.EscapeDataString(state.GroupDirectoryId))
        {
            return false;
        }
        if (method == HttpMethod.Get)
        {
            return body is null;
        }
        // Apart from a bodiless GET, the group may only be PATCHed with an object whose sole
        // property is email, equal to the source address. Adding any other property fails.
        if (method != HttpMethod.Patch || body is null)
        {
            return false;
        }
        var value = JsonSerializer.SerializeToElement(body);
        return value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Count() == 1 && value.TryGetProperty("email", out var email) && email.GetString() == state.Source;
    }

    /// <summary>
    /// For example, labels/a passes, while labels/ and labels/a/b fail, because the id must be
    /// non-empty and contain no slash.
    /// </summary>
    private static bool SingleResource(string route, string prefix) => route.StartsWith(prefix, StringComparison.Ordinal) && route.Length > prefix.Length && !route[prefix.Length..].Contains('/');

    private sealed class Scope : IDisposable
    {
        private int _active = 1;
        /// <summary>
        /// This is read when the field initializer runs, before the constructor sets Current, so
        /// Dispose can restore the enclosing scope.
        /// </summary>
        private readonly Scope? _previous = Current.Value;
        public bool Active => Volatile.Read(ref _active) == 1;
        public OrganizationProfile Organization { get; }
        public string Source { get; }
        public string Target { get; }
        public string Root { get; }
        public string GroupTarget { get; }
        public bool ConvertAfterCompletion { get; }
        public string SourceDirectoryId { get; }
        public string GroupDirectoryId { get; }

        public Scope(OrganizationProfile organization, GmailArchiveJobState job)
        {
            // The job must carry this organization's id in D format and a source. Mailbox jobs
            // also need a target and a root, with the target different from the source; other jobs
            // need a group target. A failure throws before Current changes.
            if (job.OrganizationId != organization.Id.ToString("D") || string.IsNullOrWhiteSpace(job.Source) || job.MailboxEnabled && (string.IsNullOrWhiteSpace(job.Target) || string.IsNullOrWhiteSpace(job.Root) || job.Source.Equals(job.Target, StringComparison.OrdinalIgnoreCase)) || !job.MailboxEnabled && job.GroupTarget.Length == 0)
            {
                throw new UnauthorizedAccessException("The archive does not match its approved organization and mailboxes.");
            }
            ConvertAfterCompletion = job.ConvertAfterCompletion;
            SourceDirectoryId = job.SourceDirectoryId;
            GroupDirectoryId = job.GroupDirectoryId;
            Organization = organization;
            Source = job.Source;
            Target = job.Target;
            Root = job.Root;
            GroupTarget = job.GroupTarget;
            Current.Value = this;
        }

        public void Dispose()
        {
            // Only the first Dispose restores the previous scope; later calls do nothing.
            if (Interlocked.Exchange(ref _active, 0) == 0) return;
            Current.Value = _previous;
        }
    }
}

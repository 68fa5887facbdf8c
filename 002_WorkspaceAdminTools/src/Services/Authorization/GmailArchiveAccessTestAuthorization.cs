/*
 * Grants one narrow permission for the cleanup step of a Gmail archive access test, which removes
 * the tester from the test group. Enter validates the test record and pushes a Scope into an
 * AsyncLocal for the current async flow. While that scope is active, Allows approves only a GET or
 * DELETE on that exact group-member path, with the group-member scope, no body, and an
 * organization that still matches the captured snapshot. DeleteVersion hands back the stored
 * member etag for that DELETE. Disposing the scope restores the one it replaced.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.Services.Authorization;

internal static class GmailArchiveAccessTestAuthorization
{
    private const string GroupMemberScope = "https://www.googleapis.com/auth/admin.directory.group.member";
    private static readonly AsyncLocal<Scope?> Current = new();
    internal static bool IsActive => Current.Value?.Active ?? false;

    internal static IDisposable Enter(GmailArchiveAccessTest test, OrganizationProfile org)
    {
        // Only a test this tool created, in CleanupPending status, for this same organization,
        // with non-empty group, tester and etag values, qualifies. Anything else throws instead of
        // returning a scope that does nothing.
        if (!test.CreatedByTest || test.Status != "CleanupPending" || test.Organization.Id != org.Id || test.GroupId.Length == 0 || test.TesterId.Length == 0 || test.MemberEtag.Length == 0)
        {
            throw new UnauthorizedAccessException("The protected test cleanup approval is invalid.");
        }
        return new Scope(test, org);
    }

    internal static bool Allows(OrganizationProfile org, HttpMethod method, string path, string scope, object? body)
    {
        var state = Current.Value;
        // These checks compare against the org cloned at Enter. A profile whose domain, connector,
        // directory service account or admin email has changed since then no longer matches.
        if (state is null || !state.Active || body is not null || org.Id != state.Org.Id || !org.IsEnabled || org.DisabledForAll || org.Domain != state.Org.Domain || org.ConnectorType != Core.Connectors.ConnectorType.GoogleApi || org.GoogleApi.ResolveServiceAccountPath("directory") != state.Org.GoogleApi.ResolveServiceAccountPath("directory") || org.GoogleApi.AdministratorEmail != state.Org.GoogleApi.AdministratorEmail)
        {
            return false;
        }
        var expected = "groups/" + Uri.EscapeDataString(state.GroupId) + "/members/" + Uri.EscapeDataString(state.TesterId);
        return scope == GroupMemberScope && path == expected && (method == HttpMethod.Get || method == HttpMethod.Delete);
    }

    internal static string? DeleteVersion(OrganizationProfile org, string path) => Allows(org, HttpMethod.Delete, path, GroupMemberScope, null) ? Current.Value!.MemberEtag : null;

    private sealed class Scope : IDisposable
    {
        private int _active = 1;
        private readonly Scope? _prior;
        public bool Active => Volatile.Read(ref _active) == 1;
        public string GroupId { get; }
        public string TesterId { get; }
        public string MemberEtag { get; }
        public OrganizationProfile Org { get; }

        public Scope(GmailArchiveAccessTest test, OrganizationProfile org)
        {
            GroupId = test.GroupId;
            TesterId = test.TesterId;
            MemberEtag = test.MemberEtag;
            Org = org.Clone();
            _prior = Current.Value;
            Current.Value = this;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _active, 0);
            Current.Value = _prior;
        }
    }
}

/*
 * Runs prerequisite checks on an archive draft before it is queued and returns a group id, or an
 * empty string when no group check ran. For GAM connectors it only runs the gmailprofile command
 * for the source and, if mailbox archiving is on, the target. Otherwise the source and destination
 * checks run concurrently and the destination task's result is returned. Each outside call goes
 * through a delegate that the constructor defaults to a real client, so callers can substitute
 * their own. All checks share one 45-second budget linked to the caller's token.
 */
using System.Net.Http;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Prerequisite checks that run before an archive is queued.</summary>
internal sealed class GmailArchivePreflightService
{
    /// <summary>
    /// The returned document belongs to the caller; the result's Success and ExitCode decide
    /// whether it is used or an error is raised.
    /// </summary>
    internal delegate Task<(JsonDocument? Data, AdministrativeOperationResult Result)> Sender(
        OrganizationProfile org, string user, HttpMethod method, string path, string scope,
        object? body, CancellationToken ct);

    private readonly Sender _send;
    /// <summary>
    /// Takes organization, feature name, user and scope, and throws to reject the authorization.
    /// </summary>
    private readonly Func<OrganizationProfile, string, string, string, CancellationToken, Task> _authorization;
    /// <summary>
    /// Resolves a group email to the id that CheckAsync returns.
    /// </summary>
    private readonly Func<OrganizationProfile, string, CancellationToken, Task<string>> _group;
    /// <summary>
    /// Used only when the organization's connector is GAM.
    /// </summary>
    private readonly Func<OrganizationProfile, string, CancellationToken, Task> _gamProfile;
    private readonly Func<OrganizationProfile, string, CancellationToken, Task> _migrationAccess;

    public GmailArchivePreflightService(Sender? send = null,
        Func<OrganizationProfile, string, string, string, CancellationToken, Task>? authorization = null,
        Func<OrganizationProfile, string, CancellationToken, Task<string>>? group = null,
        Func<OrganizationProfile, string, CancellationToken, Task>? gamProfile = null,
        Func<OrganizationProfile, string, CancellationToken, Task>? migrationAccess = null)
    {
        _send = send ?? new GoogleGmailApiClient().SendAsync;
        _migrationAccess = migrationAccess ?? new GoogleGroupsMigrationApiClient().CheckAccessAsync;
        _authorization = authorization ?? CheckAuthorizationAsync;
        _group = group ?? ((org, email, ct) => new GroupAdminService().VerifyArchiveGroupAsync(org, email, ct));
        // The default runs "user <user> show gmailprofile" under the GmailDelegationView
        // permission with a 40-second limit, and turns a failed run into an exception carrying its
        // standard error.
        _gamProfile = gamProfile ?? (async (org, user, ct) =>
        {
            var result = await new GamCommandRunner().RunAsync(org,
                ["user", user, "show", "gmailprofile"], ct,
                OrganizationPermission.GmailDelegationView, TimeSpan.FromSeconds(40));
            if (!result.Success) throw new InvalidOperationException(
                $"Gmail access could not be checked for {user}. {result.StandardError}");
        });
    }

    public async Task<string> CheckAsync(OrganizationProfile org, GmailArchiveDraft draft, CancellationToken ct = default)
    {
        // Validation runs before the timer starts and outside the try, so its exceptions pass
        // through unchanged.
        draft.Validate(org);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // Either the caller's token or the 45-second timer cancels every check.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            if (org.ConnectorType == ConnectorType.Gam)
            {
                await _gamProfile(org, draft.Source, linked.Token);
                if (draft.MailboxEnabled) await _gamProfile(org, draft.Target, linked.Token);
                // The GAM path checks no labels, authorization or group, and returns an empty
                // group id.
                return "";
            }
            var source = CheckSourceAsync(org, draft, linked.Token);
            var destination = CheckDestinationAsync(org, draft, linked.Token);
            // Both tasks finish before any failure is rethrown, so neither check is left running;
            // the next await only reads an already completed result.
            await Task.WhenAll(source, destination);
            return await destination;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only the internal timer becomes a TimeoutException; cancellation by the caller
            // propagates as OperationCanceledException.
            throw new TimeoutException(
                "Quick archive checks timed out. Nothing was queued; the running archive was not changed. Try again.");
        }
    }

    /// <summary>
    /// Confirms the source identity, and reads labels only when the draft selected some.
    /// </summary>
    private async Task CheckSourceAsync(OrganizationProfile org, GmailArchiveDraft draft, CancellationToken ct)
    {
        await CheckProfileAsync(org, draft.Source, "Source mailbox", ct);
        if (draft.SelectedLabels.Count == 0) return;
        using var labels = await GetAsync(org, draft.Source, "labels",
            "https://www.googleapis.com/auth/gmail.readonly", "Source labels", ct);
        // Each selected label must match both the id and the name of one returned label. For
        // example, a selection of id Label_7 named "Clients" fails if that id now reads
        // "Customers". A response with no labels property also fails.
        if (!labels.RootElement.TryGetProperty("labels", out var found)
            || draft.SelectedLabels.Any(selected => !found.EnumerateArray().Any(label =>
                Text(label, "id") == selected.Id && Text(label, "name") == selected.Name)))
            throw new InvalidOperationException("A selected source label changed or no longer exists. Reload labels and select again.");
    }

    /// <summary>
    /// Checks the destination mailbox when enabled, then the group destination, and returns the
    /// group id or an empty string.
    /// </summary>
    private async Task<string> CheckDestinationAsync(OrganizationProfile org, GmailArchiveDraft draft, CancellationToken ct)
    {
        if (draft.MailboxEnabled)
        {
            await CheckProfileAsync(org, draft.Target, "Destination mailbox", ct);
            using var labels = await GetAsync(org, draft.Target, "labels",
                "https://www.googleapis.com/auth/gmail.labels", "Destination labels", ct);
            // The root label is compared case-insensitively with system labels only, so a root of
            // "inbox" is rejected against "INBOX". A missing labels property passes.
            if (labels.RootElement.TryGetProperty("labels", out var values) && values.EnumerateArray().Any(label =>
                Text(label, "type").Equals("system", StringComparison.OrdinalIgnoreCase) &&
                Text(label, "name").Equals(draft.Root, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Choose an archive label different from Gmail's built-in labels.");
            // The insert scope is checked last, after the profile and the labels have been read.
            await _authorization(org, "gmail-archive", draft.Target,
                "https://www.googleapis.com/auth/gmail.insert", ct);
        }
        // An empty group target means there is no group destination, so no group id is returned.
        if (draft.GroupTarget.Length == 0) return "";
        // Migration authorization is checked for the organization's administrator email, not for
        // the target user.
        await _authorization(org, "groups-migration", org.GoogleApi.AdministratorEmail,
            "https://www.googleapis.com/auth/apps.groups.migration", ct);
        var groupId = await _group(org, draft.GroupTarget, ct);
        // Runs only after the group lookup succeeds.
        await _migrationAccess(org, draft.GroupTarget, ct);
        return groupId;
    }

    /// <summary>
    /// The profile's emailAddress must equal the given user ignoring case, so an alias or a missing
    /// field fails.
    /// </summary>
    private async Task CheckProfileAsync(OrganizationProfile org, string user, string description, CancellationToken ct)
    {
        using var profile = await GetAsync(org, user, "profile",
            "https://www.googleapis.com/auth/gmail.readonly", description, ct);
        if (!Text(profile.RootElement, "emailAddress").Equals(user, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{description} identity could not be confirmed. Use its primary email address.");
    }

    /// <summary>
    /// The user is escaped as a single path segment. A 401 or 403 raises a permission error for the
    /// requested scope, and any other failure raises an error prefixed with the description.
    /// </summary>
    private async Task<JsonDocument> GetAsync(OrganizationProfile org, string user, string resource,
        string scope, string description, CancellationToken ct)
    {
        var (data, result) = await _send(org, user, HttpMethod.Get,
            $"users/{Uri.EscapeDataString(user)}/{resource}", scope, null, ct);
        if (result.Success && data is not null) return data;
        // On failure any partial document is disposed here, because it is never returned to the
        // caller.
        data?.Dispose();
        if (result.ExitCode is 401 or 403)
            throw new GmailArchivePermissionException("gmail-archive", scope, result.StandardError);
        throw new InvalidOperationException($"{description} check failed. {result.StandardError}");
    }

    /// <summary>
    /// The default authorization check turns a failed probe into a permission error that carries
    /// the probe's message.
    /// </summary>
    private static async Task CheckAuthorizationAsync(OrganizationProfile org, string feature,
        string user, string scope, CancellationToken ct)
    {
        var (ok, _, message) = await new GoogleApiProbeClient().CheckAuthorizationAsync(org, feature, user, scope, ct);
        if (!ok) throw new GmailArchivePermissionException(feature, scope, message);
    }

    /// <summary>
    /// Returns an empty string for a missing property, so comparisons fail rather than throw.
    /// </summary>
    private static string Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) ? value.ToString() : "";
}

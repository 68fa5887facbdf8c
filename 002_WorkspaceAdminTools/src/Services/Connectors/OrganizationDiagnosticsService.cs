/*
 * Runs a staged connection check against an organization's Google Workspace tenant and returns one
 * ConnectorDiagnosticResult per check, in run order. RunAsync first confirms that the configured
 * domain belongs to the tenant and stops there if it does not. It then reads directory users to
 * pick a test mailbox and branches on the connector type. The Google API branch probes delegated
 * scopes and REST endpoints through the probe client, while the other branch runs read-only GAM
 * commands. Most checks report through the optional progress callback twice: once with a null
 * result when they start and once with their result when they finish.
 */
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

public sealed class OrganizationDiagnosticsService
{
    /// <summary>
    /// Collaborators are created per instance rather than injected, so each diagnostics service
    /// owns its own probe client, GAM runner and user service.
    /// </summary>
    private readonly ConnectorManager _connectors = new();
    private readonly GoogleApiProbeClient _api = new();
    private readonly GamCommandRunner _gam = new();
    private readonly IUserAdminService _users = new UserAdminService();

    /// <summary>
    /// When each step completes, the list holds one item if the domain check fails, eight on the
    /// Google API branch and seven on the other branch, including when no test user exists.
    /// </summary>
    public async Task<IReadOnlyList<ConnectorDiagnosticResult>> RunAsync(
        OrganizationProfile organization,
        Action<string, ConnectorDiagnosticResult?>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The using declaration keeps this authorization scope open for the whole run and disposes
        // it on every return, including the early ones.
        using var authorization = OrganizationExecutionAuthorizationGuard.BeginConnectionDiagnostics();
        var results = new List<ConnectorDiagnosticResult>();

        ConnectorDiagnosticResult workspaceDomain = await VerifyWorkspaceDomainAsync(
            organization,
            progress,
            cancellationToken);
        results.Add(workspaceDomain);
        // Later checks depend on the tenant matching the domain, so a failed domain check returns
        // a list holding only that result.
        if (!workspaceDomain.Passed)
        {
            return results;
        }

        string? testUser = null;
        progress?.Invoke("Testing Directory Users…", null);
        try
        {
            // Any exception from the user read becomes a failed Directory Users result instead of
            // ending the run, and testUser then stays null.
            IReadOnlyList<DirectoryUser> users = await _users.GetUsersAsync(
                organization,
                OrganizationPermission.ViewConnectionDiagnostics);
            // The first returned user becomes the mailbox for per-user checks. An empty directory
            // still passes with "Read 0 user(s)." but leaves testUser null.
            testUser = users.FirstOrDefault()?.Email;
            results.Add(Pass("directory", "Directory Users", $"Read {users.Count:N0} user(s)."));
        }
        catch (Exception ex)
        {
            results.Add(Fail("directory", "Directory Users", ex.Message, DirectoryHelp(organization)));
        }
        // results[^1] is the Directory Users item just added on either the success or the failure
        // branch, so the message and the result passed always match.
        progress?.Invoke(
            $"Directory Users {ResultWord(results[^1])}.",
            results[^1]);

        // Sets the impersonation subject in order of precedence: the configured administrator
        // email, then the first directory user, then an empty string.
        string subject = string.IsNullOrWhiteSpace(organization.GoogleApi.AdministratorEmail)
            ? testUser ?? ""
            : organization.GoogleApi.AdministratorEmail;

        // On this branch each probe appends exactly one result, and the branch returns before
        // reaching the GAM checks below.
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            // Groups archive delegation is passed as optional, so its outcome is rewritten into a
            // non-required result by AddApiAuthorization.
            await AddApiAuthorization(
                results,
                organization,
                "groups-migration",
                "Groups archive delegation",
                subject,
                "https://www.googleapis.com/auth/apps.groups.migration",
                "For group archives, enable Groups Migration API "
                + "(groupsmigration.googleapis.com) and Groups Settings API in the "
                + "Directory service account project, then authorize apps.groups.migration "
                + "on that account’s numeric Client ID. This token-only test checks "
                + "delegation; API enablement and destination privacy are checked when "
                + "the archive starts. Mailbox-only jobs do not need this API.",
                progress,
                optional: true);
            // Gmail checks impersonate the test mailbox when one was found and fall back to the
            // subject otherwise. Calendar, Drive and Reports always use the subject.
            await AddApiAuthorization(
                results,
                organization,
                "gmail-delegation",
                "Gmail Delegation",
                testUser ?? subject,
                "https://www.googleapis.com/auth/gmail.settings.sharing",
                "Enable Gmail API and authorize https://www.googleapis.com/auth/gmail.settings.sharing in Domain-Wide Delegation.",
                progress);
            await AddApi(
                results,
                organization,
                "gmail-settings",
                "Gmail Settings",
                testUser ?? subject,
                "https://www.googleapis.com/auth/gmail.settings.basic",
                "https://gmail.googleapis.com/gmail/v1/users/" + Uri.EscapeDataString(testUser ?? subject) + "/settings/vacation",
                "Enable Gmail API and authorize gmail.settings.basic in Domain-Wide Delegation.",
                progress);
            await AddApi(
                results,
                organization,
                "calendar",
                "Calendar",
                subject,
                "https://www.googleapis.com/auth/calendar",
                "https://www.googleapis.com/calendar/v3/users/me/calendarList?maxResults=1",
                "Enable Calendar API and authorize https://www.googleapis.com/auth/calendar in Domain-Wide Delegation.",
                progress);
            await AddApi(
                results,
                organization,
                "drive",
                "Drive",
                subject,
                "https://www.googleapis.com/auth/drive",
                "https://www.googleapis.com/drive/v3/files?pageSize=1&fields=files(id)",
                "Enable Drive API and authorize https://www.googleapis.com/auth/drive in Domain-Wide Delegation.",
                progress);
            // The usage report is requested for the UTC date seven days before now, formatted
            // yyyy-MM-dd.
            await AddApi(
                results,
                organization,
                "reports",
                "Reports",
                subject,
                "https://www.googleapis.com/auth/admin.reports.usage.readonly",
                $"https://admin.googleapis.com/admin/reports/v1/usage/users/all/dates/{DateTime.UtcNow.AddDays(-7):yyyy-MM-dd}?maxResults=1",
                "Enable Admin SDK API, configure an administrator email, and authorize admin.reports.usage.readonly.",
                progress);
            return results;
        }

        // Four of the GAM checks target a specific mailbox. Without a directory user, all five
        // checks, Reports included, are recorded as failed without running GAM.
        if (string.IsNullOrWhiteSpace(testUser))
        {
            foreach (string name in new[] { "Gmail Delegation", "Gmail Settings", "Calendar", "Drive", "Reports" })
            {
                // Keys are derived from the display names so they equal the keys used by the GAM
                // checks below; for example, "Gmail Delegation" becomes "gmail-delegation".
                var failed = Fail(name.ToLowerInvariant().Replace(' ', '-'), name, "No test user was available.", "Fix the Directory Users diagnostic first.");
                results.Add(failed);
                progress?.Invoke($"{name} failed.", failed);
            }
            return results;
        }

        // The checks run one after another and each appends one result. A failure does not stop
        // the checks after it.
        await AddGam(results, organization, "gmail-delegation", "Gmail Delegation", ["user", testUser, "show", "delegates", "csv"], progress, cancellationToken);
        await AddGam(results, organization, "gmail-settings", "Gmail Settings", ["user", testUser, "show", "vacation", "compact"], progress, cancellationToken);
        await AddGam(results, organization, "calendar", "Calendar", ["user", testUser, "show", "calendars"], progress, cancellationToken);
        await AddGam(results, organization, "drive", "Drive", ["user", testUser, "print", "filelist", "maxfiles", "1"], progress, cancellationToken);
        // This extra notice is sent before AddGam's own start message because the reports command
        // can take minutes.
        progress?.Invoke("Testing Reports… GAM Reports may take 1–3 minutes.", null);
        await AddGam(results, organization, "reports", "Reports", ["report", "users", "maxresults", "1"], progress, cancellationToken);
        return results;
    }

    /// <summary>
    /// Compares the profile domain with the tenant's domain list, ignoring case, surrounding
    /// whitespace and one trailing dot on both sides, so " Example.com. " matches "example.com".
    /// </summary>
    private async Task<ConnectorDiagnosticResult> VerifyWorkspaceDomainAsync(
        OrganizationProfile organization,
        Action<string, ConnectorDiagnosticResult?>? progress,
        CancellationToken cancellationToken)
    {
        string expectedDomain = organization.Domain.Trim().TrimEnd('.');
        progress?.Invoke($"Verifying Workspace domain {expectedDomain}…", null);
        // An empty or whitespace-only domain fails before any remote call. The progress message
        // above has already been sent with the empty value.
        if (string.IsNullOrWhiteSpace(expectedDomain))
        {
            ConnectorDiagnosticResult result = Fail(
                "workspace-domain",
                "Workspace Domain",
                "No organization domain was provided.",
                "Go back and enter a Google Workspace primary or secondary domain.");
            progress?.Invoke("Workspace Domain failed.", result);
            return result;
        }

        // The Google API path uses the administrator email directly as the subject because no
        // directory user has been read yet.
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            (bool success, int statusCode, string message, string body) response = await _api.GetRawAsync(
                organization,
                "directory-domain",
                organization.GoogleApi.AdministratorEmail,
                "https://www.googleapis.com/auth/admin.directory.domain.readonly",
                "https://admin.googleapis.com/admin/directory/v1/customer/my_customer/domains");

            // A failed request keeps the probe's own message and points the user to the domain
            // read scope.
            if (!response.success)
            {
                ConnectorDiagnosticResult failure = Fail(
                    "workspace-domain",
                    "Workspace Domain",
                    response.message,
                    "Enable Admin SDK API and authorize https://www.googleapis.com/auth/admin.directory.domain.readonly in Domain-Wide Delegation.");
                progress?.Invoke("Workspace Domain failed.", failure);
                return failure;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(response.body);
                // A body without a "domains" array is handled like malformed JSON: the throw lands
                // in the catch below and produces a verification failure.
                if (!document.RootElement.TryGetProperty("domains", out JsonElement domains)
                    || domains.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidOperationException("Google did not return a valid Workspace domain list.");
                }
                // Entries that lack domainName or hold a null value never match. A single matching
                // entry is enough for the check to pass.
                bool found = domains.EnumerateArray().Any(domain =>
                    domain.TryGetProperty("domainName", out JsonElement name)
                    && string.Equals(name.GetString()?.Trim().TrimEnd('.'), expectedDomain, StringComparison.OrdinalIgnoreCase));
                ConnectorDiagnosticResult result = found
                    ? Pass("workspace-domain", "Workspace Domain", $"{expectedDomain} belongs to the authenticated Google Workspace tenant.")
                    : Fail(
                        "workspace-domain",
                        "Workspace Domain",
                        $"{expectedDomain} is not a primary or secondary domain in the authenticated Google Workspace tenant.",
                        "Go back and enter a primary or secondary domain belonging to this Google Workspace tenant.");
                progress?.Invoke($"Workspace Domain {ResultWord(result)}.", result);
                return result;
            }
            catch (Exception ex)
            {
                ConnectorDiagnosticResult failure = Fail(
                    "workspace-domain",
                    "Workspace Domain",
                    $"Workspace domain information could not be verified: {ex.Message}",
                    "Retry validation. If this continues, verify Admin SDK Directory access.");
                progress?.Invoke("Workspace Domain failed.", failure);
                return failure;
            }
        }

        // Non-API connectors list domains through GAM. Cancellation is only passed to the domain
        // check on this path.
        AdministrativeOperationResult command = await _gam.RunAsync(
            organization,
            ["print", "domains"],
            cancellationToken);
        if (!command.Success)
        {
            ConnectorDiagnosticResult failure = Fail(
                "workspace-domain",
                "Workspace Domain",
                command.StandardError,
                "Confirm GAM can read Google Workspace domain information.");
            progress?.Invoke("Workspace Domain failed.", failure);
            return failure;
        }

        // Standard output is split into tokens on CR, LF and commas. The domain passes if any
        // token equals it after trimming and dropping a trailing dot, so other columns simply fail
        // to match.
        bool gamDomainFound = command.StandardOutput
            .Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries)
            .Any(value => string.Equals(value.Trim().TrimEnd('.'), expectedDomain, StringComparison.OrdinalIgnoreCase));
        ConnectorDiagnosticResult gamResult = gamDomainFound
            ? Pass("workspace-domain", "Workspace Domain", $"{expectedDomain} belongs to the authenticated Google Workspace tenant.")
            : Fail(
                "workspace-domain",
                "Workspace Domain",
                $"{expectedDomain} was not found in the authenticated Google Workspace tenant.",
                "Enter a primary or secondary domain belonging to this Google Workspace tenant.");
        progress?.Invoke($"Workspace Domain {ResultWord(gamResult)}.", gamResult);
        return gamResult;
    }

    /// <summary>
    /// Calls the endpoint with the delegated scope and retries once after 750 ms only when the
    /// first call failed with HTTP 429 or a status of 500 or above. Other failures are final, and
    /// the failure text appends credential and delegation help to the action.
    /// </summary>
    private async Task AddApi(
        List<ConnectorDiagnosticResult> results,
        OrganizationProfile organization,
        string key,
        string name,
        string user,
        string scope,
        string url,
        string action,
        Action<string, ConnectorDiagnosticResult?>? progress)
    {
        progress?.Invoke($"Testing {name}…", null);
        var result = await _api.GetAsync(organization, key, user, scope, url);
        if (!result.Success && (result.StatusCode == 429 || result.StatusCode >= 500))
        {
            progress?.Invoke($"{name} failed temporarily; retrying (attempt 2 of 2)…", null);
            await Task.Delay(750);
            result = await _api.GetAsync(organization, key, user, scope, url);
        }
        var item = result.Success
            ? Pass(key, name, result.Message)
            : Fail(key, name, result.Message, action + "\nCredentials: https://developers.google.com/workspace/guides/create-credentials\nDomain-wide delegation: https://support.google.com/a/answer/162106");
        results.Add(item);
        progress?.Invoke($"{name} {ResultWord(item)}.", item);
    }

    /// <summary>
    /// Unlike AddApi, this scope authorization check has no retry. The failure action is extended
    /// with Client ID and propagation guidance.
    /// </summary>
    private async Task AddApiAuthorization(
        List<ConnectorDiagnosticResult> results,
        OrganizationProfile organization,
        string key,
        string name,
        string user,
        string scope,
        string action,
        Action<string, ConnectorDiagnosticResult?>? progress,
        bool optional = false)
    {
        progress?.Invoke($"Testing {name} authorization…", null);
        (bool Success, int StatusCode, string Message) result = await _api.CheckAuthorizationAsync(
            organization,
            key,
            user,
            scope);
        ConnectorDiagnosticResult item = result.Success
            ? Pass(key, name, result.Message)
            : Fail(key, name, result.Message, action + "\nConfirm the numeric OAuth Client ID belongs to the selected JSON. Changes can take time to propagate.\nDomain-wide delegation: https://admin.google.com/ac/owl/domainwidedelegation");
        // An optional result is rebuilt with IsRequired false. On success its status is Warning
        // rather than Passed, with a message saying API enablement is still unverified. Its
        // SuggestedAction is the bare action, without the appended guidance.
        if (optional)
        {
            item = new ConnectorDiagnosticResult
            {
                Key = key,
                Name = name,
                IsRequired = false,
                Status = result.Success
                    ? ConnectorDiagnosticStatus.Warning
                    : ConnectorDiagnosticStatus.Failed,
                Message = result.Success
                    ? "Delegation is ready. Groups Migration API enablement is verified on first import."
                    : result.Message,
                SuggestedAction = action,
                CompletedAt = DateTimeOffset.UtcNow
            };
        }
        results.Add(item);
        progress?.Invoke($"{name} {ResultWord(item)}.", item);
    }

    /// <summary>
    /// Runs one GAM command and retries it once after 750 ms, but only when standard error contains
    /// a marker recognized by IsTransientGamFailure. The delay observes cancellation.
    /// </summary>
    private async Task AddGam(
        List<ConnectorDiagnosticResult> results,
        OrganizationProfile organization,
        string key,
        string name,
        string[] args,
        Action<string, ConnectorDiagnosticResult?>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Invoke($"Testing {name}…", null);
        var result = await _gam.RunAsync(organization, args, cancellationToken);
        if (!result.Success && IsTransientGamFailure(result.StandardError))
        {
            progress?.Invoke($"{name} failed temporarily; retrying (attempt 2 of 2)…", null);
            await Task.Delay(750, cancellationToken);
            result = await _gam.RunAsync(organization, args, cancellationToken);
        }
        // The failure message is GAM's standard error. If it contains "Invalid argument", syntax
        // guidance is shown instead of OAuth guidance.
        var item = result.Success
            ? Pass(key, name, "GAM read test succeeded.")
            : Fail(key, name, result.StandardError, result.StandardError.Contains("Invalid argument", StringComparison.OrdinalIgnoreCase)
                ? "The installed GAM version rejected the diagnostic syntax. Update GAM or review the feature command documentation. This does not necessarily indicate an OAuth failure. https://github.com/GAM-team/GAM/wiki"
                : "Run GAM OAuth authorization/check and confirm the feature scope is authorized. https://github.com/GAM-team/GAM/wiki");
        results.Add(item);
        progress?.Invoke($"{name} {ResultWord(item)}.", item);
    }

    /// <summary>
    /// Pass and Fail build the same shape and differ only in Status and in Fail's SuggestedAction.
    /// Both stamp the local time.
    /// </summary>
    private static ConnectorDiagnosticResult Pass(string key, string name, string message) => new()
    {
        Key = key,
        Name = name,
        Description = $"Tests {name} read access.",
        Status = ConnectorDiagnosticStatus.Passed,
        Message = message,
        CompletedAt = DateTimeOffset.Now
    };

    private static ConnectorDiagnosticResult Fail(string key, string name, string message, string action) => new()
    {
        Key = key,
        Name = name,
        Description = $"Tests {name} read access.",
        Status = ConnectorDiagnosticStatus.Failed,
        Message = message,
        SuggestedAction = action,
        CompletedAt = DateTimeOffset.Now
    };

    /// <summary>
    /// Any connector type other than Gam, not only GoogleApi, receives the API credential guidance.
    /// </summary>
    private static string DirectoryHelp(OrganizationProfile organization)
        => organization.ConnectorType != ConnectorType.Gam
            ? "Configure valid Directory credentials and enable Admin SDK API. https://console.cloud.google.com/apis/library/admin.googleapis.com"
            : "Confirm GAM is installed and authorized for Admin SDK Directory access. https://github.com/GAM-team/GAM/wiki";

    private static string ResultWord(ConnectorDiagnosticResult result) => result.Passed ? "passed" : "failed";

    /// <summary>
    /// The markers are case-insensitive substring matches, so "Service Unavailable" anywhere in the
    /// error text counts as transient.
    /// </summary>
    private static bool IsTransientGamFailure(string error)
        => error.Contains("rateLimitExceeded", StringComparison.OrdinalIgnoreCase)
            || error.Contains("backendError", StringComparison.OrdinalIgnoreCase)
            || error.Contains("service unavailable", StringComparison.OrdinalIgnoreCase)
            || error.Contains("internal error", StringComparison.OrdinalIgnoreCase);
}

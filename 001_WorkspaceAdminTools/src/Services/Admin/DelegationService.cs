/*
 * Manages Gmail delegates for a user through one of three paths: an in-memory demo state when demo
 * mode is active, the Gmail settings API for Google API organizations, and the GAM command line
 * otherwise. The same branch order runs in the lookup and in the change methods, and both check
 * addresses before anything else runs. Add and remove share one change routine. Outside demo mode,
 * that routine checks the protected-user guard first and writes a history record after the change,
 * whichever connector handled it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class DelegationService : IDelegationService
{
    /// <summary>
    /// Unanchored, so it finds every address inside free-form GAM output. Unlike the validation
    /// pattern further down, it has no apostrophe.
    /// </summary>
    private static readonly Regex EmailPattern = new(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// These helpers are created once per service instance and reused by every call on it.
    /// </summary>
    private readonly GamCommandRunner _runner = new();
    private readonly AdministrativeHistoryService _history = new();
    private readonly GoogleGmailApiClient _api = new();

    public bool IsSupported(OrganizationProfile organization, out string reason)
    {
        // Demo mode needs no connector settings, so it reports support before either configuration
        // is read.
        if (DemoModeRuntime.IsActive) { reason = ""; return true; }
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            // A blank resolved path for "gmail" means there is no usable credential, so the
            // organization is unsupported.
            if (string.IsNullOrWhiteSpace(organization.GoogleApi.ResolveServiceAccountPath("gmail")))
            {
                reason = "Select a primary service-account JSON or Gmail-specific JSON in Organizations.";
                return false;
            }
            reason = "";
            return true;
        }

        if (string.IsNullOrWhiteSpace(organization.Gam.ExecutablePath))
        {
            reason = "Configure the GAM executable for this organization first.";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// The preview text matches the GAM arguments passed by the add and remove methods, so users
    /// see the command that would run.
    /// </summary>
    public string GetAddPreview(string user, string delegateEmail) => $"gam user {user} add delegate {delegateEmail}";
    public string GetRemovePreview(string user, string delegateEmail) => $"gam user {user} delete delegate {delegateEmail}";

    public async Task<(IReadOnlyList<GmailDelegate> Delegates, AdministrativeOperationResult Result)> GetDelegatesAsync(OrganizationProfile organization, string user, CancellationToken cancellationToken = default)
    {
        ValidateEmail(user, nameof(user));
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOperationAvailable(isMutation: false);
            // A user with no demo entry gets an empty list rather than an error.
            var delegates = DemoModeRuntime.ForOrganization(organization.Domain).GmailDelegates.TryGetValue(user, out var items) ? items.ToArray() : Array.Empty<GmailDelegate>();
            return (delegates, new AdministrativeOperationResult(true, 0, $"Found {delegates.Length} simulated delegate(s).", "", "Simulated Demo lookup", "Demo simulation"));
        }
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var (document, result) = await _api.SendAsync(organization, user, HttpMethod.Get, $"users/{Uri.EscapeDataString(user)}/settings/delegates", "https://www.googleapis.com/auth/gmail.settings.basic", null, cancellationToken);
            // The using also handles a null document, which has no delegates and gives the empty
            // array below.
            using var _ = document;
            var delegates = document is not null && document.RootElement.TryGetProperty("delegates", out var items)
                ? items.EnumerateArray().Select(item => new GmailDelegate(
                    item.GetProperty("delegateEmail").GetString() ?? "",
                    item.TryGetProperty("verificationStatus", out var status) ? status.GetString() ?? "Unknown" : "Unknown")).ToArray()
                : Array.Empty<GmailDelegate>();
            return (delegates, result);
        }

        // The output is not parsed as CSV. Any address in it is treated as a delegate except the
        // user's own.
        var gam = await _runner.RunAsync(organization, new[] { "user", user, "show", "delegates", "csv" }, cancellationToken);
        var parsed = gam.Success
            ? EmailPattern.Matches(gam.StandardOutput).Select(x => x.Value)
                .Where(x => !x.Equals(user, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(x => new GmailDelegate(x, "Accepted or pending"))
                .ToArray()
            : Array.Empty<GmailDelegate>();
        return (parsed, gam);
    }

    public Task<AdministrativeOperationResult> AddDelegateAsync(OrganizationProfile organization, string user, string delegateEmail, CancellationToken cancellationToken = default)
        => ExecuteChangeAsync("Add Gmail Delegate", organization, user, delegateEmail, ["user", user, "add", "delegate", delegateEmail], cancellationToken);

    public Task<AdministrativeOperationResult> RemoveDelegateAsync(OrganizationProfile organization, string user, string delegateEmail, CancellationToken cancellationToken = default)
        => ExecuteChangeAsync("Remove Gmail Delegate", organization, user, delegateEmail, ["user", user, "delete", "delegate", delegateEmail], cancellationToken);

    private async Task<AdministrativeOperationResult> ExecuteChangeAsync(string action, OrganizationProfile organization, string user, string delegateEmail, string[] arguments, CancellationToken cancellationToken)
    {
        ValidateEmail(user, nameof(user));
        ValidateEmail(delegateEmail, nameof(delegateEmail));
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var state = DemoModeRuntime.ForOrganization(organization.Domain);
            if (!state.GmailDelegates.TryGetValue(user, out var delegates)) state.GmailDelegates[user] = delegates = new();
            // The action label decides the operation, so it must begin with "Remove" for removals.
            var remove = action.StartsWith("Remove", StringComparison.Ordinal);
            // Removal deletes every case-insensitive match. Add skips an address that is already
            // present, so repeated adds leave one entry.
            if (remove) delegates.RemoveAll(item => item.Email.Equals(delegateEmail, StringComparison.OrdinalIgnoreCase));
            else if (!delegates.Any(item => item.Email.Equals(delegateEmail, StringComparison.OrdinalIgnoreCase))) delegates.Add(new(delegateEmail, "accepted"));
            return new AdministrativeOperationResult(true, 0, $"Gmail delegate {(remove ? "removed" : "added")} (simulated).", "", "Simulated Demo operation", "Demo simulation");
        }
        // This runs after the demo branch and before any connector call. A protected user
        // therefore stops the change before a request or a history record is made.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(organization, user, SensitiveUserRestriction.GmailDelegationChange, cancellationToken);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == ConnectorType.GoogleApi)
        {
            var remove = action.StartsWith("Remove", StringComparison.Ordinal);
            var path = $"users/{Uri.EscapeDataString(user)}/settings/delegates";
            if (remove) path += $"/{Uri.EscapeDataString(delegateEmail)}";
            // A removal targets the delegate's own URL with no body. An add posts { delegateEmail
            // } to the collection. Both use the sharing scope, while lookup uses the basic scope.
            var (document, apiResult) = await _api.SendAsync(organization, user, remove ? HttpMethod.Delete : HttpMethod.Post, path, "https://www.googleapis.com/auth/gmail.settings.sharing", remove ? null : new { delegateEmail }, cancellationToken);
            document?.Dispose();
            result = apiResult;
        }
        else
        {
            result = await _runner.RunAsync(organization, arguments, cancellationToken);
        }
        // The result is recorded as returned, whether it reports success or failure.
        await _history.RecordAsync(action, organization, user, delegateEmail, result);
        return result;
    }

    private static void ValidateEmail(string value, string parameter)
    {
        if (!Regex.IsMatch(value ?? "", @"\A[A-Z0-9._%+'\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\z", RegexOptions.IgnoreCase))
        {
            throw new ArgumentException("Enter a valid email address.", parameter);
        }
    }
}

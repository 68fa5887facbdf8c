/*
 * Lists, adds and removes Gmail delegates for a user. Each call goes either to the Gmail settings
 * API or to a GAM command, depending on the organization's connector type. IsSupported checks that
 * the chosen connector is configured. Reads go through GetDelegatesAsync and are not recorded.
 * Changes go through ExecuteChangeAsync, which validates both addresses, applies the
 * protected-user guard, performs the call and then writes the outcome to administrative history.
 * The preview methods only format GAM command text and run nothing.
 */
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Infrastructure.Utilities;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class DelegationService : IDelegationService {
    /// <summary>
    /// The pattern is unanchored, so it finds addresses anywhere in text, which lets
    /// GetDelegatesAsync pull every address out of GAM's CSV output.
    /// </summary>
    private static readonly Regex EmailPattern = new(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly GamCommandRunner _runner = new();
    private readonly AdministrativeHistoryService _history = new(null, null);
    private readonly GoogleGmailApiClient _api = new();
    /// <summary>
    /// On false, reason carries a message for the user. On true it is set to an empty string. API
    /// organizations need a service-account path resolved for "gmail", and others need a GAM
    /// executable path.
    /// </summary>
    public bool IsSupported(OrganizationProfile organization, out string reason) {
        var isApi = organization.ConnectorType == WorkspaceAdminTools.Models.Organizations.GoogleWorkspaceConnectorType.Api;
        if (isApi) {
            if (string.IsNullOrWhiteSpace(organization.GoogleApi.ResolveServiceAccountPath("gmail"))) { reason = "Select a primary service-account JSON or Gmail-specific JSON in Organizations."; return false; }
        } else {
            if (string.IsNullOrWhiteSpace(organization.Gam.ExecutablePath)) { reason = "Configure the GAM executable for this organization first."; return false; }
        }
        reason = ""; return true;
    }
    public string GetAddPreview(string user, string delegateEmail) => $"gam user {user} add delegate {delegateEmail}";
    public string GetRemovePreview(string user, string delegateEmail) => $"gam user {user} delete delegate {delegateEmail}";
    public async Task<(IReadOnlyList<GmailDelegate> Delegates, AdministrativeOperationResult Result)> GetDelegatesAsync(OrganizationProfile organization, string user, CancellationToken cancellationToken = default) {
        ValidateEmail(user, nameof(user));

        if (organization.ConnectorType == WorkspaceAdminTools.Models.Organizations.GoogleWorkspaceConnectorType.Api) {
            var response = await _api.SendAsync(organization, user, System.Net.Http.HttpMethod.Get, $"users/{Uri.EscapeDataString(user)}/settings/delegates", "https://www.googleapis.com/auth/gmail.settings.basic", cancellationToken: cancellationToken);
            using var document = response.Document;
            // A null document or a missing "delegates" property yields an empty list. A delegate
            // without verificationStatus gets "Unknown".
            var delegates = document?.RootElement.TryGetProperty("delegates", out var items) == true ? items.EnumerateArray().Select(item => new GmailDelegate(item.GetProperty("delegateEmail").GetString() ?? "", item.TryGetProperty("verificationStatus", out var status) ? status.GetString() ?? "Unknown" : "Unknown")).ToArray() : Array.Empty<GmailDelegate>();
            return (delegates, response.Result);
        }

        var arguments = new[] { "user", user, "show", "delegates", "csv" };
        var result = await _runner.RunAsync(organization, arguments, cancellationToken);
        var matches = result.Success
            ? EmailPattern.Matches(result.StandardOutput)
                .Select(x => x.Value)
                .Where(x => !x.Equals(user, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(x => new GmailDelegate(x, "Accepted or pending"))
                .ToArray()
            : [];
        return (matches, result);
    }
    /// <summary>
    /// The GAM argument array is used only for GAM organizations, while the API branch builds its
    /// own request.
    /// </summary>
    public Task<AdministrativeOperationResult> AddDelegateAsync(OrganizationProfile organization, string user, string delegateEmail, CancellationToken cancellationToken = default) =>
        ExecuteChangeAsync("Add Gmail Delegate", organization, user, delegateEmail, ["user", user, "add", "delegate", delegateEmail], cancellationToken);

    public Task<AdministrativeOperationResult> RemoveDelegateAsync(OrganizationProfile organization, string user, string delegateEmail, CancellationToken cancellationToken = default) =>
        ExecuteChangeAsync("Remove Gmail Delegate", organization, user, delegateEmail, ["user", user, "delete", "delegate", delegateEmail], cancellationToken);

    private async Task<AdministrativeOperationResult> ExecuteChangeAsync(string action, OrganizationProfile organization, string user, string delegateEmail, string[] arguments, CancellationToken cancellationToken) {
        ValidateEmail(user, nameof(user));
        ValidateEmail(delegateEmail, nameof(delegateEmail));
        // The guard runs before any change, so a protected user causes an exception and nothing is
        // sent or recorded.
        await SensitiveUserProtectionGuard.CreateConfigured().ThrowIfProtectedAsync(organization, user, cancellationToken);
        AdministrativeOperationResult result;
        if (organization.ConnectorType == WorkspaceAdminTools.Models.Organizations.GoogleWorkspaceConnectorType.Api) {
            var resource = $"users/{Uri.EscapeDataString(user)}/settings/delegates";
            // The action name chooses the request. "Remove…" sends DELETE to the delegate's own
            // resource with no body, and any other action sends POST to the collection with a
            // delegateEmail body.
            if (action.StartsWith("Remove", StringComparison.Ordinal))
                resource += $"/{Uri.EscapeDataString(delegateEmail)}";
            var response = await _api.SendAsync(organization, user, action.StartsWith("Remove", StringComparison.Ordinal) ? System.Net.Http.HttpMethod.Delete : System.Net.Http.HttpMethod.Post, resource, "https://www.googleapis.com/auth/gmail.settings.sharing", action.StartsWith("Remove", StringComparison.Ordinal) ? null : new { delegateEmail }, cancellationToken);
            // Only the result is needed, so the response document is released at once.
            response.Document?.Dispose();
            result = response.Result;
        } else {
            result = await _runner.RunAsync(organization, arguments, cancellationToken);
        }
        // History is written for both successful and failed results, but not when validation or
        // the guard throws.
        await _history.RecordAsync(action, organization, user, delegateEmail, result);
        return result;
    }
    /// <summary>
    /// Null is matched as an empty string, so it fails and raises ArgumentException naming the
    /// parameter.
    /// </summary>
    private static void ValidateEmail(string value, string parameter) { if (!EmailPattern.IsMatch(value ?? "")) throw new ArgumentException("Enter a valid email address.", parameter); }
}

/*
 * Claims pending lifecycle jobs for the organization from the audit API, runs each one against the
 * Google Admin APIs, and reports a status, outcome code and provider reference for every job that
 * has a lease. ExecutePendingAsync runs the loop and maps exceptions to outcomes. ExecuteAsync
 * checks permission, target domain and sensitive-user protection before it builds the request.
 * SendAsync gets a delegated token and sends the request over one shared HttpClient. A data
 * transfer takes two passes: the first submits it and returns Processing with the transfer id, and
 * later passes in state AwaitingProvider poll that id.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.CoreIntegration;

/// <summary>
/// Applies claimed lifecycle commands for the allow-listed Google operations. A command is only reported
/// as completed when Google accepts the call; sensitive-user protection is re-checked before any change.
/// </summary>
public sealed class CoreLifecycleGoogleExecutor
{
    /// <summary>
    /// Every call shares this client. Redirects are not followed, so a 3xx answer is not a success
    /// and SendAsync treats it as a rejection.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new("https://admin.googleapis.com/"),
        Timeout = TimeSpan.FromSeconds(90),
    };

    public async Task ExecutePendingAsync(
        OrganizationProfile organization, Identity.GoogleIdentityService identity, CancellationToken ct = default)
    {
        // If the cloud organization id is missing or is not a GUID, the run ends before any job is
        // claimed.
        var cloudOrg = OrganizationContextService.Instance.ResolveCloudOrganizationId(organization) ?? "";
        if (!Guid.TryParse(cloudOrg, out var org)) return;
        var client = new WorkspaceAuditApiClient(identity);
        foreach (var job in await client.ClaimCoreLifecycleExecutionsAsync(cloudOrg, ct))
        {
            // These defaults are reported whenever an exception escapes: RequiresAttention,
            // outcome-unknown, and the reference the job already had.
            var code = "wat-provider-outcome-unknown"; var reference = job.ProviderReference;
            var status = CoreExecutionStatus.RequiresAttention;
            try
            {
                // A job from another organization, or one without a lease, is refused here. A job
                // without a lease is then skipped below rather than reported.
                if (job.Execution.WatOrganizationId != org || job.ExecutorLeaseId is not { } lease) throw new UnauthorizedAccessException();
                // Only jobs not yet handed to Google are revalidated. Polling an AwaitingProvider
                // transfer skips this check.
                if (job.State != "AwaitingProvider")
                    job.Execution.Validate(job.Execution.OrganizationId, org, DateTimeOffset.UtcNow);
                (status, code, reference) = await ExecuteAsync(organization, job, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Security.SensitiveUserProtectedException) { code = "wat-sensitive-user-protected"; }
            catch (UnauthorizedAccessException) { code = "wat-executor-unauthorized"; }
            catch { }
            // A job without a lease id cannot be reported and is skipped; completion is
            // reported even for failed or refused jobs.
            if (job.ExecutorLeaseId is not { } leaseId) continue;
            // The status goes over the wire as its integer value.
            await client.CompleteCoreLifecycleExecutionAsync(cloudOrg, job.CommandId, leaseId, code, reference, (int)status, ct);
        }
    }

    private async Task<(CoreExecutionStatus Status, string Code, string? ProviderReference)> ExecuteAsync(
        OrganizationProfile org, CoreLifecycleJob job, CancellationToken ct)
    {
        using var payload = JsonDocument.Parse(job.Execution.PayloadJson);
        var p = payload.RootElement;
        // A missing property throws from GetProperty. The catch-all then reports it as
        // RequiresAttention with outcome-unknown.
        static string S(string name, JsonElement payload) => payload.GetProperty(name).GetString()!;
        var operation = job.Execution.Operation;
        // Suspend, session revocation and any other operation fall to the default, which requires
        // UsersSuspend.
        var permission = operation switch
        {
            CoreLifecycleOperation.CreateWorkspaceUserV1 => OrganizationPermission.ManageOrganization,
            CoreLifecycleOperation.AddWorkspaceGroupMembershipV1 or CoreLifecycleOperation.RemoveWorkspaceGroupMembershipV1 => OrganizationPermission.GroupMembershipChange,
            CoreLifecycleOperation.TransferWorkspaceDataV1 => OrganizationPermission.DriveFilesChange,
            _ => OrganizationPermission.UsersSuspend,
        };
        // Any non-null result from the guard counts as a refusal.
        if (ConnectorRequestGuard.ValidateGoogleApi(org, permission, "users") is not null) throw new UnauthorizedAccessException();
        // For transfers the subject is SourceEmail and the destination is DestinationEmail. For
        // every other operation both are PrimaryEmail.
        var email = operation == CoreLifecycleOperation.TransferWorkspaceDataV1 ? S("SourceEmail", p) : S("PrimaryEmail", p);
        var destinationEmail = operation == CoreLifecycleOperation.TransferWorkspaceDataV1 ? S("DestinationEmail", p) : email;
        // Each target must end with "@" plus the organization domain, compared without regard to
        // case. The subject and destination are checked, and the group address is checked too for
        // membership operations. A domain of " @example.com" trims to the suffix "@example.com".
        foreach (var value in new[] { email, destinationEmail, operation is CoreLifecycleOperation.AddWorkspaceGroupMembershipV1 or CoreLifecycleOperation.RemoveWorkspaceGroupMembershipV1 ? S("GroupEmail", p) : email })
            if (!value.EndsWith($"@{org.Domain.Trim().TrimStart('@')}", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("The operation target is outside this WAT organization domain.");
        var guard = SensitiveUserProtectionGuard.CreateConfigured();
        // The subject is checked with a restriction chosen by operation: DriveFilesChange for
        // transfers, GroupMembershipChange for membership changes, and 0 for the rest.
        await guard.ThrowIfProtectedAsync(
            org, email, operation == CoreLifecycleOperation.TransferWorkspaceDataV1 ? SensitiveUserRestriction.DriveFilesChange : operation is CoreLifecycleOperation.AddWorkspaceGroupMembershipV1 or CoreLifecycleOperation.RemoveWorkspaceGroupMembershipV1 ? SensitiveUserRestriction.GroupMembershipChange : 0, ct);
        // These are the defaults for the switch below: POST under the directory path with the
        // directory user scope and no body.
        var basePath = "admin/directory/v1/";
        var scope = "https://www.googleapis.com/auth/admin.directory.user";
        var method = HttpMethod.Post;
        object? body = null;
        if (operation == CoreLifecycleOperation.TransferWorkspaceDataV1)
        {
            // A transfer also needs CalendarPermissionsChange, and the destination account is
            // checked for protection as well.
            if (ConnectorRequestGuard.ValidateGoogleApi(org, OrganizationPermission.CalendarPermissionsChange, "users") is not null) throw new UnauthorizedAccessException();
            await guard.ThrowIfProtectedAsync(org, S("DestinationEmail", p), SensitiveUserRestriction.DriveFilesChange, ct);
            scope = "https://www.googleapis.com/auth/admin.datatransfer";
            // This is the second pass. The job was submitted earlier and its ProviderReference
            // holds the transfer id.
            if (job.State == "AwaitingProvider")
            {
                // Without an id there is nothing to poll. The exception is reported as
                // RequiresAttention with outcome-unknown.
                if (string.IsNullOrWhiteSpace(job.ProviderReference)) throw new InvalidOperationException();
                using var doc = await SendAsync(org, HttpMethod.Get, "admin/datatransfer/v1/transfers/" + Uri.EscapeDataString(job.ProviderReference), scope, null, ct);
                var status = doc.RootElement.GetProperty("overallTransferStatusCode").GetString() ?? "";
                // "completed" maps to Completed, and "failed" or "error" map to RequiresAttention.
                // Any other value, including an empty one, stays Processing so the job is polled
                // again.
                return status == "completed" ? (CoreExecutionStatus.Completed, "wat-transfer-completed", job.ProviderReference)
                    : status is "failed" or "error" ? (CoreExecutionStatus.RequiresAttention, "wat-transfer-failed", job.ProviderReference)
                    : (CoreExecutionStatus.Processing, "wat-transfer-pending", job.ProviderReference);
            }
            // Both accounts are looked up under the directory user scope to get the Google user
            // ids that the transfer body needs.
            using var user = await SendAsync(org, HttpMethod.Get, "admin/directory/v1/users/" + Uri.EscapeDataString(email), "https://www.googleapis.com/auth/admin.directory.user", null, ct);
            using var recipient = await SendAsync(org, HttpMethod.Get, "admin/directory/v1/users/" + Uri.EscapeDataString(S("DestinationEmail", p)), "https://www.googleapis.com/auth/admin.directory.user", null, ct);
            var products = p.GetProperty("Products").EnumerateArray().Select(p => p.GetString()!).ToArray();
            // A product named "Drive" gets the first application id with PRIVACY_LEVEL set to
            // PRIVATE and SHARED. Any other product name gets the second id with RELEASE_RESOURCES
            // set to TRUE.
            body = new
            {
                oldOwnerUserId = user.RootElement.GetProperty("id").GetString(),
                newOwnerUserId = recipient.RootElement.GetProperty("id").GetString(),
                applicationDataTransfers = products.Select(p => new
                {
                    applicationId = p == "Drive" ? "55656082996" : "435070579839",
                    applicationTransferParams = new[] { new { key = p == "Drive" ? "PRIVACY_LEVEL" : "RELEASE_RESOURCES", value = p == "Drive" ? new[] { "PRIVATE", "SHARED" } : new[] { "TRUE" } } },
                }).ToArray(),
            };
            using var transfer = await SendAsync(org, HttpMethod.Post, "admin/datatransfer/v1/transfers", scope, body, ct);
            // The transfer id returned as the reference is what a later AwaitingProvider pass
            // polls.
            return (CoreExecutionStatus.Processing, "wat-transfer-submitted", transfer.RootElement.GetProperty("id").GetString());
        }
        switch (operation)
        {
            case CoreLifecycleOperation.CreateWorkspaceUserV1:
                // DisplayName splits into at most two parts: "Ada Lovelace King" gives given "Ada"
                // and family "Lovelace King", while "Ada" alone fills both names. A blank name
                // leaves the array empty, and indexing it throws into the catch-all.
                var name = S("DisplayName", p).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                // 32 random bytes become 64 uppercase hex characters, and the "aA1!" suffix adds a
                // lowercase letter, a digit and a symbol. The user must change this password at
                // next sign-in, which the outcome code signals.
                body = new { primaryEmail = email, name = new { givenName = name[0], familyName = name.Length > 1 ? name[1] : name[0] }, password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) + "aA1!", changePasswordAtNextLogin = true };
                basePath += "users"; break;
            case CoreLifecycleOperation.SuspendWorkspaceUserV1:
                // A suspension that is not yet due throws and is reported as RequiresAttention
                // with outcome-unknown.
                if (p.GetProperty("EffectiveAt").GetDateTimeOffset() > DateTimeOffset.UtcNow) throw new InvalidOperationException("Not yet effective.");
                method = HttpMethod.Patch; basePath += "users/" + Uri.EscapeDataString(email); body = new { suspended = true }; break;
            case CoreLifecycleOperation.AddWorkspaceGroupMembershipV1:
                // Membership changes use the group member scope and add the subject with role
                // MEMBER.
                scope = "https://www.googleapis.com/auth/admin.directory.group.member"; basePath += "groups/" + Uri.EscapeDataString(S("GroupEmail", p)) + "/members"; body = new { email, role = "MEMBER" }; break;
            case CoreLifecycleOperation.RemoveWorkspaceGroupMembershipV1:
                // Removal is a DELETE on the member path and sends no body.
                scope = "https://www.googleapis.com/auth/admin.directory.group.member"; method = HttpMethod.Delete; basePath += "groups/" + Uri.EscapeDataString(S("GroupEmail", p)) + "/members/" + Uri.EscapeDataString(email); break;
            case CoreLifecycleOperation.RevokeWorkspaceSessionsV1:
                // Session revocation is a POST to signOut with no body under the user security
                // scope.
                scope = "https://www.googleapis.com/auth/admin.directory.user.security"; basePath += "users/" + Uri.EscapeDataString(email) + "/signOut"; break;
            default: throw new InvalidOperationException();
        }
        // The response content is not used. Reaching this line means Google returned success,
        // which is enough to report Completed.
        using var r = await SendAsync(org, method, basePath, scope, body, ct);
        return (CoreExecutionStatus.Completed, operation == CoreLifecycleOperation.CreateWorkspaceUserV1 ? "wat-user-created-reset-required" : "wat-operation-completed", null);
    }

    private static async Task<JsonDocument> SendAsync(OrganizationProfile org, HttpMethod method, string path, string scope, object? body, CancellationToken ct)
    {
        // The service account file is looked up under the "directory" key and must pass
        // RequireSafe before it is loaded.
        var serviceAccount = Security.SafeServiceAccountPathResolver.RequireSafe(org.GoogleApi.ResolveServiceAccountPath("directory"));
        if (string.IsNullOrWhiteSpace(org.GoogleApi.AdministratorEmail)) throw new UnauthorizedAccessException();
        // The credential is scoped to the single scope passed in and impersonates the configured
        // administrator. A new token is requested on every call.
        var credential = ManagedGoogleCredentialStore.Load(serviceAccount).ToGoogleCredential().CreateScoped(scope).CreateWithUser(org.GoogleApi.AdministratorEmail);
        var token = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync(null, ct);
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await Http.SendAsync(request, ct);
        // Any non-success status becomes the same exception with no detail from Google.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Google provider rejected the operation.");
        var text = await response.Content.ReadAsStringAsync(ct);
        // An empty body, as from DELETE or signOut, is parsed as "{}" so callers always receive a
        // document to dispose.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }
}

/*
 * Sends a heartbeat, then claims up to 20 pending Google group membership operations for the
 * organization under this machine's name. Each operation is applied through GroupAdminService, and
 * its success or error text is reported back to the server.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.CoreIntegration;

/// <summary>
/// Applies server-claimed Google group membership operations through the organization's Google Admin SDK
/// and reports each result back to the server.
/// </summary>
public sealed class ManagementGroupGoogleOperationExecutor
{
    private readonly GroupAdminService _groups = new(null!, null!, null!, null!, null!, null!, null!);

    public async Task ExecutePendingAsync(OrganizationProfile organization, GoogleIdentityService identity, CancellationToken ct = default)
    {
        var client = new WorkspaceAuditApiClient(identity);
        // The machine name identifies this executor in both the heartbeat and the claim.
        var executorId = Environment.MachineName;
        await client.HeartbeatManagementGroupGoogleExecutorAsync(organization.Id.ToString("D"), executorId, ct);
        var operations = await client.ClaimPendingManagementGroupGoogleOperationsAsync(organization.Id.ToString("D"), executorId, 20, ct);
        foreach (var operation in operations)
        {
            var ok = false; var error = "";
            try
            {
                // The member's WAT id must map to a Google account key. If it doesn't, the
                // operation fails with a message naming the id.
                var sourceKey = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, operation.MemberWatId, ct);
                if (string.IsNullOrWhiteSpace(sourceKey))
                    throw new InvalidOperationException($"WAT identity {operation.MemberWatId} cannot be resolved to a Google account.");
                // Action is compared to "Add" without regard to case. Any other value removes the
                // member.
                var r = string.Equals(operation.Action, "Add", StringComparison.OrdinalIgnoreCase)
                    ? await _groups.AddMemberAsync(organization, operation.GroupEmail, sourceKey, "MEMBER")
                    : await _groups.RemoveMemberAsync(organization, operation.GroupEmail, sourceKey);
                ok = r.Success;
                // The error text prefers StandardError and falls back to StandardOutput when
                // StandardError is blank.
                if (!ok) error = string.IsNullOrWhiteSpace(r.StandardError) ? r.StandardOutput : r.StandardError;
            }
            catch (Exception ex) { error = ex.Message; }
            // Every claimed operation is reported. An exception becomes a failure carrying its
            // message.
            await client.CompleteManagementGroupGoogleOperationAsync(organization.Id.ToString("D"), operation.Id, ok, error, ct);
        }
    }
}

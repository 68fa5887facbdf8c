/*
 * Maps a user's role and a key-revocation result to UI decisions and messages; only the Owner
 * role, compared case-insensitively, may manage keys.
 */
using System;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Policies;

public static class DeploymentKeyOutstandingUiPolicy
{
    public static bool CanManage(string role) => string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A revoke that succeeded without an audit record still reports success, with a warning
    /// appended.
    /// </summary>
    public static string RevokeResult(DeploymentKeyRevokeResult result) => result.Revoked
        ? result.AuditRecorded ? "Secure key link revoked." : "Secure key link revoked. Audit recording is temporarily unavailable."
        : "The secure key link could not be revoked.";
}

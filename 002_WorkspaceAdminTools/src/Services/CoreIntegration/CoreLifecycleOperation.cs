/*
 * Names six Workspace lifecycle operations, each carrying a V1 suffix.
 */
namespace WorkspaceAdminTools.Services.CoreIntegration;

public enum CoreLifecycleOperation
{
    CreateWorkspaceUserV1,
    SuspendWorkspaceUserV1,
    AddWorkspaceGroupMembershipV1,
    RemoveWorkspaceGroupMembershipV1,
    TransferWorkspaceDataV1,
    RevokeWorkspaceSessionsV1
}

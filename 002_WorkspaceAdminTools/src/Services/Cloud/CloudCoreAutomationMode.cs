/*
 * Lists three cloud core automation modes, one of which requires approval.
 */
namespace WorkspaceAdminTools.Services.Cloud;

public enum CloudCoreAutomationMode
{
    Off,
    Automatic,
    ApprovalRequired
}

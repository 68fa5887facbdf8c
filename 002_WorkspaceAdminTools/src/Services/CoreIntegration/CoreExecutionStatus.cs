/*
 * Lists the states a core execution can report, including one that needs attention.
 */
namespace WorkspaceAdminTools.Services.CoreIntegration;

public enum CoreExecutionStatus
{
    Processing,
    Completed,
    Failed,
    RequiresAttention
}

/*
 * Lists a feature check's states, including not yet tested and running.
 */
namespace WorkspaceAdminTools.Services.Organizations;

public enum FeatureAvailabilityStatus
{
    Passed,
    Failed,
    NotTested,
    Running
}

/*
 * Chooses between exporting configuration only or a complete encrypted deployment.
 */
namespace WorkspaceAdminTools.Services.Deployment;

public enum DeploymentExportMode
{
    ConfigurationOnly,
    CompleteEncryptedDeployment
}

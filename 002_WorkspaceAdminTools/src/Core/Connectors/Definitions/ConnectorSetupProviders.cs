/*
 * Names the stages of connector setup and lets a provider return its list of setup steps in order.
 */
namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public enum ConnectorSetupStepType
{
    Introduction,
    Instructions,
    Configuration,
    Authentication,
    Diagnostics,
    Review
}

public interface IConnectorSetupProvider
{
    IReadOnlyList<ConnectorSetupStep> GetSetupSteps();
}

/*
 * Describes one page of a connector setup wizard. Instructions are lines of text to show, and
 * SetupFieldKeys name the setup fields to display on that page by their Key.
 */
namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public sealed class ConnectorSetupStep
{
    public string Key { get; init; } = "";

    public string Title { get; init; } = "";

    public string Description { get; init; } = "";

    public ConnectorSetupStepType StepType { get; init; } =
        ConnectorSetupStepType.Instructions;

    public IReadOnlyList<string> Instructions { get; init; } = new List<string>();

    public IReadOnlyList<string> SetupFieldKeys { get; init; } = new List<string>();

    public bool IsRequired { get; init; } = true;

    public string HelpUrl { get; init; } = "";
}

/*
 * Describes the GAM connector: its type, display name, capability flags, the fields the user must
 * fill in, and a setup sequence of six steps. The steps run in order: introduction, installation
 * instructions, configuration, authorization check, diagnostics, and review. Only the
 * configuration step names fields. The names it lists match the Key values in SetupFields, which
 * is how a step is linked to the controls it shows. Capabilities and SetupFields are created once
 * per instance, while GetSetupSteps builds a new list on every call.
 */
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public sealed class GamConnectorDefinition : IConnectorDefinition, IConnectorSetupProvider
{
    public ConnectorType ConnectorType => ConnectorType.Gam;

    public string DisplayName => "GAM";

    public string Description => "Uses a local GAM installation and configuration to read Google Workspace users and manage shared contacts.";

    /// <summary>
    /// Each call returns a new list, so a caller may change its copy without affecting later calls.
    /// </summary>
    public IReadOnlyList<ConnectorSetupStep> GetSetupSteps()
    {
        var steps = new List<ConnectorSetupStep>();

        // The introduction and installation steps contain text only and list no field keys.
        steps.Add(new ConnectorSetupStep
        {
            Key = "gam-introduction",
            Title = "GAM",
            Description = "Configure a local GAM installation for this organization.",
            StepType = ConnectorSetupStepType.Introduction,
            Instructions = new[]
            {
                "Install a GAM version compatible with this operating system.",
                "Authorize GAM for the Google Workspace organization.",
                "Confirm that GAM can read users and shared contacts."
            }
        });

        steps.Add(new ConnectorSetupStep
        {
            Key = "gam-installation",
            Title = "Install and Authorize GAM",
            Description = "Prepare the GAM executable and configuration files.",
            StepType = ConnectorSetupStepType.Instructions,
            Instructions = new[]
            {
                "Install GAM on this computer.",
                "Create or select a GAM project.",
                "Authorize the required scopes with a Google Workspace administrator account.",
                "Confirm the organization configuration section or profile name."
            },
            HelpUrl = "https://github.com/GAM-team/GAM/wiki"
        });

        // These four keys must match the Key values in SetupFields exactly. If one is renamed in
        // only one place, the step will refer to a field that does not exist.
        steps.Add(new ConnectorSetupStep
        {
            Key = "gam-configuration",
            Title = "GAM Configuration",
            Description = "Select the executable and configuration details.",
            StepType = ConnectorSetupStepType.Configuration,
            SetupFieldKeys = new[]
            {
                "ExecutablePath",
                "ConfigurationDirectory",
                "Section",
                "AdditionalArguments"
            }
        });

        // This step has no instructions and no fields; its StepType alone tells the wizard to run
        // the authorization check.
        steps.Add(new ConnectorSetupStep
        {
            Key = "gam-authentication",
            Title = "Verify GAM Authorization",
            Description = "Confirm that the selected GAM configuration is authorized.",
            StepType = ConnectorSetupStepType.Authentication
        });

        // StepType alone selects the diagnostic checks listed in this step's description.
        steps.Add(new ConnectorSetupStep
        {
            Key = "gam-diagnostics",
            Title = "Test GAM",
            Description = "Verify the executable, configuration, user access, and shared-contact access.",
            StepType = ConnectorSetupStepType.Diagnostics
        });

        steps.Add(new ConnectorSetupStep
        {
            Key = "gam-review",
            Title = "Review GAM Setup",
            Description = "Review the organization and GAM configuration before continuing.",
            StepType = ConnectorSetupStepType.Review
        });

        return steps;
    }

    /// <summary>
    /// These flags match the Google API definition except that SupportsInteractiveAuthentication is
    /// false, so no interactive sign-in step is offered for GAM.
    /// </summary>
    public ConnectorCapabilities Capabilities { get; } = new()
    {
        CanReadUsers = true,
        CanReadSharedContacts = true,
        CanCreateSharedContacts = true,
        CanUpdateSharedContacts = true,
        CanDeleteSharedContacts = true,
        SupportsCalendarAcl = true,
        SupportsInteractiveAuthentication = false,
        SupportsCustomEndpoints = false,
        SupportsConnectionTesting = true,
        SupportsGmailDelegation = true,
        SupportsGmailVacation = true
    };

    /// <summary>
    /// Only ExecutablePath is required. The configuration folder, section and additional arguments
    /// are optional, and the arguments field is marked advanced.
    /// </summary>
    public IReadOnlyList<ConnectorSetupField> SetupFields { get; } = new List<ConnectorSetupField>
    {
        new()
        {
            // This key is also listed first in the configuration step's SetupFieldKeys.
            Key = "ExecutablePath",
            Label = "GAM executable",
            Description = "Select the GAM executable for this computer.",
            FieldType = ConnectorSetupFieldType.File,
            IsRequired = true
        },
        new()
        {
            Key = "ConfigurationDirectory",
            Label = "GAM configuration folder",
            Description = "Folder containing GAM authorization and configuration files.",
            FieldType = ConnectorSetupFieldType.Folder
        },
        new()
        {
            Key = "Section",
            Label = "GAM configuration section",
            Description = "Optional GAM section or configuration name.",
            FieldType = ConnectorSetupFieldType.Text
        },
        new()
        {
            Key = "AdditionalArguments",
            Label = "Additional GAM arguments",
            Description = "Optional arguments added to GAM commands.",
            FieldType = ConnectorSetupFieldType.Text,
            IsAdvanced = true
        }
    };
}

/*
 * Describes the Google Workspace API connector: its type, display name, capability flags, the
 * fields the user fills in, and a setup sequence of six steps. The steps run in order:
 * introduction, cloud project preparation, configuration, sign-in, diagnostics, and review. Steps
 * are linked to fields through the Key strings in SetupFieldKeys. Capabilities and SetupFields are
 * created once per instance, while GetSetupSteps builds a new list on every call.
 */
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public sealed class GoogleApiConnectorDefinition : IConnectorDefinition, IConnectorSetupProvider
{
    public ConnectorType ConnectorType => ConnectorType.GoogleApi;

    public string DisplayName => "Google Workspace API";

    public string Description => "Uses Google Workspace APIs and OAuth to read users and manage Domain Shared Contacts.";

    /// <summary>
    /// Each call builds new step objects, so callers receive a separate list every time.
    /// </summary>
    public IReadOnlyList<ConnectorSetupStep> GetSetupSteps()
    {
        var steps = new List<ConnectorSetupStep>();

        steps.Add(new ConnectorSetupStep
        {
            Key = "google-introduction",
            Title = "Google Workspace API",
            Description = "Configure OAuth credentials and Google Workspace access.",
            StepType = ConnectorSetupStepType.Introduction,
            Instructions = new[]
            {
                "Confirm the organization's primary domain.",
                "Use a Google Workspace administrator account.",
                "Prepare an OAuth desktop-client credentials JSON file."
            }
        });

        // This step is text only. Its instructions cover every API and delegation scope that the
        // connector's features depend on, so a new feature that needs another API must be added to
        // these lines as well.
        steps.Add(new ConnectorSetupStep
        {
            Key = "google-cloud-project",
            Title = "Google Cloud Project",
            Description = "Prepare the Google Cloud project used by WorkspaceAdminTools.",
            StepType = ConnectorSetupStepType.Instructions,
            Instructions = new[]
            {
                "Create or select a Google Cloud project.",
                "Enable the Admin SDK API.",
                "For email archives, enable Gmail API; for group destinations also enable Groups Migration API (groupsmigration.googleapis.com) and Groups Settings API (groupssettings.googleapis.com).",
                "Authorize apps.groups.migration on the Directory service account Client ID in Domain-Wide Delegation. Organization → API setup / scopes lists all required scopes and configured overrides.",
                "Enable the APIs required by the Domain Shared Contacts workflow.",
                "Configure the OAuth consent screen.",
                "Create an OAuth desktop application and download its JSON file."
            },
            HelpUrl = "https://console.cloud.google.com/apis/dashboard"
        });

        // Only CredentialsPath and TokenFolderName are listed here, so this step displays those
        // two fields. These keys must match the Key values in SetupFields.
        steps.Add(new ConnectorSetupStep
        {
            Key = "google-configuration",
            Title = "Google API Configuration",
            Description = "Select the OAuth credentials file and review advanced options.",
            StepType = ConnectorSetupStepType.Configuration,
            SetupFieldKeys = new[]
            {
                "CredentialsPath",
                "TokenFolderName"
            }
        });

        // StepType alone tells the wizard to start sign-in. Interactive sign-in is only available
        // because SupportsInteractiveAuthentication is true below.
        steps.Add(new ConnectorSetupStep
        {
            Key = "google-authentication",
            Title = "Authenticate Google Workspace",
            Description = "Sign in with an authorized Google Workspace administrator account.",
            StepType = ConnectorSetupStepType.Authentication
        });

        steps.Add(new ConnectorSetupStep
        {
            Key = "google-diagnostics",
            Title = "Test Google Workspace",
            Description = "Verify authentication, user access, shared contacts, and write permissions.",
            StepType = ConnectorSetupStepType.Diagnostics
        });

        steps.Add(new ConnectorSetupStep
        {
            Key = "google-review",
            Title = "Review Google Workspace Setup",
            Description = "Review the organization and connector configuration before continuing.",
            StepType = ConnectorSetupStepType.Review
        });

        return steps;
    }

    /// <summary>
    /// These flags match the GAM definition except that SupportsInteractiveAuthentication is true.
    /// </summary>
    public ConnectorCapabilities Capabilities { get; } = new()
    {
        CanReadUsers = true,
        CanReadSharedContacts = true,
        CanCreateSharedContacts = true,
        CanUpdateSharedContacts = true,
        CanDeleteSharedContacts = true,
        SupportsCalendarAcl = true,
        SupportsInteractiveAuthentication = true,
        SupportsCustomEndpoints = false,
        SupportsConnectionTesting = true,
        SupportsGmailDelegation = true,
        SupportsGmailVacation = true
    };

    /// <summary>
    /// The three keys match property names on ConnectorConfiguration.
    /// ServiceAccountCredentialPathResolver checks the calendar service-account path before the
    /// credentials path.
    /// </summary>
    public IReadOnlyList<ConnectorSetupField> SetupFields { get; } = new List<ConnectorSetupField>
    {
        new()
        {
            // This field is optional. Credentials can instead come from a service-account file
            // picked up by the resolver.
            Key = "CredentialsPath",
            Label = "Legacy OAuth credentials JSON",
            Description = "Select the OAuth desktop-client JSON file.",
            FieldType = ConnectorSetupFieldType.File,
            FilePattern = "*.json",
            IsRequired = false
        },
        new()
        {
            Key = "TokenFolderName",
            Label = "Token storage name",
            Description = "Optional unique token-cache folder for this organization.",
            FieldType = ConnectorSetupFieldType.Text
        },
        new()
        {
            Key = "CalendarServiceAccountPath",
            Label = "Calendar service-account JSON",
            Description = "Optional service account with Calendar and Calendar ACL scopes and domain-wide delegation.",
            FieldType = ConnectorSetupFieldType.File,
            FilePattern = "*.json",
            IsAdvanced = true
        }
    };
}

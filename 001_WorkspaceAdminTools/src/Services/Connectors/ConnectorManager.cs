/*
 * Hands out connector metadata and builds live organization connectors. Every definition lookup
 * goes through one private registry instance, and setup fields, setup steps and capabilities are
 * read from the definition that registry returns for a connector type. CreateConnector checks the
 * demo isolation gate first and returns a demo connector without validating. Otherwise it
 * validates the profile, turns it into a ConnectorConfiguration through
 * BuildConnectorConfiguration, and passes that to ConnectorFactory. Configuration building is
 * refused whenever the demo runtime is active.
 */
using System.Linq;
using WorkspaceAdminTools.Core.Configuration;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Definitions;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Connectors;

public sealed class ConnectorManager
{
    public IReadOnlyList<IConnectorDefinition> GetAvailableDefinitions()
    {
        return _registry.GetEnabled();
    }

    /// <summary>
    /// Projects each enabled definition into a ConnectorOption that carries only its type, display
    /// name and description, in the order the registry returns them.
    /// </summary>
    public IReadOnlyList<ConnectorOption> GetConnectorOptions()
    {
        return GetAvailableDefinitions()
            .Select(definition => new ConnectorOption
            {
                ConnectorType = definition.ConnectorType,
                DisplayName = definition.DisplayName,
                Description = definition.Description
            })
            .ToArray();
    }

    public IConnectorDefinition GetDefinition(ConnectorType connectorType)
    {
        return _registry.Get(connectorType);
    }

    public IReadOnlyList<string> Validate(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        return OrganizationProfileValidator.Validate(organization);
    }

    public IOrganizationConnector CreateConnector(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);

        // In the standalone demo the profile is never validated, so a demo connector is returned
        // even for an incomplete profile. The demo runtime is started only if it is not already
        // running, with the requested role and the profile domain, or demo.example when the domain
        // is blank. The connector is keyed by the domain, or by the organization Id when the
        // domain is blank.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            if (!WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Start(WorkspaceAdminTools.Services.Demo.DemoIsolationGate.RequestedRole, string.IsNullOrWhiteSpace(organization.Domain) ? "demo.example" : organization.Domain);
            return new WorkspaceAdminTools.Services.Demo.DemoOrganizationConnector(string.IsNullOrWhiteSpace(organization.Domain) ? organization.Id.ToString() : organization.Domain);
        }

        // All validation messages are joined one per line into a single exception, so nothing is
        // built from a profile with even one error.
        var validationErrors = Validate(organization);

        if (validationErrors.Count > 0)
        {
            throw new InvalidOperationException(
                string.Join(Environment.NewLine, validationErrors));
        }

        // If the demo runtime is active while the isolation gate is not,
        // BuildConnectorConfiguration throws here instead of building a real connector.
        return ConnectorFactory.Create(BuildConnectorConfiguration(organization));
    }

    public ConnectorConfiguration BuildConnectorConfiguration(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            throw new InvalidOperationException("Real connector configuration is disabled while Demo Mode is active.");
        }

        return organization.ConnectorType switch
        {
            ConnectorType.GoogleApi => BuildGoogleApiConfiguration(organization),
            ConnectorType.Gam => BuildGamConfiguration(organization),
            _ => throw new NotSupportedException(
                $"Connector type {organization.ConnectorType} " +
                $"is not supported.")
        };
    }

    public IReadOnlyList<ConnectorSetupField> GetSetupFields(
        ConnectorType connectorType,
        bool includeAdvanced = false)
    {
        var fields = GetDefinition(connectorType).SetupFields;

        // Advanced fields are dropped unless they are asked for. The final ToArray returns a new
        // array in both cases.
        if (!includeAdvanced)
        {
            fields = fields
                .Where(field => !field.IsAdvanced)
                .ToArray();
        }

        return fields.ToArray();
    }


    public IReadOnlyList<ConnectorSetupStep> GetSetupSteps(
        ConnectorType connectorType)
    {
        // A definition that does not implement IConnectorSetupProvider yields an empty list rather
        // than null.
        return GetDefinition(connectorType) is IConnectorSetupProvider setupProvider
            ? setupProvider.GetSetupSteps()
            : Array.Empty<ConnectorSetupStep>();
    }

    public ConnectorCapabilities GetCapabilities(ConnectorType connectorType)
    {
        return GetDefinition(connectorType).Capabilities;
    }

    private static ConnectorConfiguration BuildGoogleApiConfiguration(
        OrganizationProfile organization)
    {
        // The directory and calendar service-account paths are resolved separately from the same
        // Google API settings, using the keys "directory" and "calendar".
        return new ConnectorConfiguration
        {
            OrganizationId = organization.Id,
            Name = organization.Name,
            Domain = organization.Domain,
            ConnectorType = ConnectorType.GoogleApi,
            CredentialsPath = organization.GoogleApi.CredentialsPath,
            ServiceAccountPath = organization.GoogleApi.ResolveServiceAccountPath("directory"),
            AdministratorEmail = organization.GoogleApi.AdministratorEmail,
            GoogleTokenDirectory = organization.GoogleApi.TokenFolderName,
            CalendarServiceAccountPath = organization.GoogleApi.ResolveServiceAccountPath("calendar")
        };
    }

    public bool SupportsCalendarAcl(OrganizationProfile organization)
    {
        // Calendar ACL support needs the capability flag. For GoogleApi it also needs the resolved
        // calendar credential to be a service-account file. Other connector types pass on the flag
        // alone.
        var capabilities = GetCapabilities(organization.ConnectorType);

        if (!capabilities.SupportsCalendarAcl)
        {
            return false;
        }

        return organization.ConnectorType != ConnectorType.GoogleApi ||
               ServiceAccountCredentialPathResolver.IsServiceAccountFile(
                   organization.GoogleApi.ResolveServiceAccountPath("calendar"));
    }

    private static ConnectorConfiguration BuildGamConfiguration(
        OrganizationProfile organization)
    {
        // Only the GAM executable, section, configuration directory and managed bundle path are
        // copied, and the Google API credential fields stay unset.
        return new ConnectorConfiguration
        {
            OrganizationId = organization.Id,
            Name = organization.Name,
            Domain = organization.Domain,
            ConnectorType = ConnectorType.Gam,
            GamExecutable = organization.Gam.ExecutablePath,
            GamSection = organization.Gam.Section,
            GamConfigurationDirectory = organization.Gam.ConfigurationDirectory,
            GamManagedConfigurationBundlePath = organization.Gam.ManagedConfigurationBundlePath
        };
    }

    private readonly ConnectorDefinitionRegistry _registry = new();

}

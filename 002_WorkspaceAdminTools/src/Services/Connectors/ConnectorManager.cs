/*
 * Lists the enabled connector definitions and turns an organization profile into a working
 * connector. The option, setup-field, setup-step and capability lookups all read definitions from
 * one registry owned by the manager. CreateConnector runs in a fixed order: a null check, a
 * refusal while Demo Mode is active, validation of the profile, then BuildConnectorConfiguration
 * picks a builder by connector type and ConnectorFactory.Create makes the connector from the
 * result. Validation issues never reach the factory; they become one exception message instead.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net.Http;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Configuration;
using WorkspaceAdminTools.Models.Organizations;
using System.Text.Json;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Core.Connectors.Definitions;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Connectors;

public sealed class ConnectorManager
{
    /// <summary>
    /// Each ConnectorManager creates its own registry instance when it is constructed.
    /// </summary>
    private readonly ConnectorDefinitionRegistry _registry = new();

    public IReadOnlyList<IConnectorDefinition> GetAvailableDefinitions()
    {
        return _registry.GetEnabled();
    }

    /// <summary>
    /// Keeps only the type, display name and description of each enabled definition, and
    /// materializes them so callers get a fixed list rather than a query that runs again on each
    /// enumeration.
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

    /// <summary>
    /// GetSetupFields, GetSetupSteps and GetCapabilities all look up definitions through this
    /// method.
    /// </summary>
    public IConnectorDefinition GetDefinition(ConnectorType connectorType)
    {
        return _registry.Get(connectorType);
    }

    /// <summary>
    /// Null is rejected here before the validator sees it; an empty list means the profile passed.
    /// </summary>
    public IReadOnlyList<string> Validate(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        return OrganizationProfileValidator.Validate(organization);
    }

    public IOrganizationConnector CreateConnector(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // Demo Mode is checked before validation, so while it is active even an invalid profile
        // gets the Demo Mode error rather than its validation issues.
        if (DemoModeRuntime.IsActive)
            throw new InvalidOperationException("Real Google Workspace/GAM connectors are disabled while Demo Mode is active.");
        // Two issues, for example, produce one exception whose message holds both texts on
        // separate lines.
        IReadOnlyList<string> issues = Validate(organization);
        if (issues.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, issues));

        // BuildConnectorConfiguration repeats the null and Demo Mode checks, so callers that use
        // it directly get the same refusals.
        ConnectorConfiguration configuration = BuildConnectorConfiguration(organization);

        return ConnectorFactory.Create(configuration);
    }

    public ConnectorConfiguration BuildConnectorConfiguration(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        if (DemoModeRuntime.IsActive)
            throw new InvalidOperationException("Real connector configuration is disabled while Demo Mode is active.");

        // Only GoogleApi and Gam have builders here; any other ConnectorType value throws
        // NotSupportedException, even if the registry knows it.
        return organization.ConnectorType switch
        {
            ConnectorType.GoogleApi => BuildGoogleApiConfiguration(organization),
            ConnectorType.Gam => BuildGamConfiguration(organization),
            _ => throw new NotSupportedException($"Connector type {organization.ConnectorType} " +
                                                 "is not supported.")
        };
    }

    public IReadOnlyList<ConnectorSetupField> GetSetupFields(
        ConnectorType connectorType,
        bool includeAdvanced = false)
    {
        IEnumerable<ConnectorSetupField> fields =
            GetDefinition(connectorType).SetupFields;

        // Advanced fields are dropped unless includeAdvanced is true; the definition's field order
        // is kept either way.
        if (!includeAdvanced)
        {
            fields = fields.Where(field => !field.IsAdvanced);
        }

        return fields.ToArray();
    }

    public IReadOnlyList<ConnectorSetupStep> GetSetupSteps(ConnectorType connectorType)
    {
        // A definition that does not implement IConnectorSetupProvider yields an empty array, not
        // null.
        return GetDefinition(connectorType) is IConnectorSetupProvider provider
            ? provider.GetSetupSteps()
            : Array.Empty<ConnectorSetupStep>();
    }

    public ConnectorCapabilities GetCapabilities(ConnectorType connectorType)
    {
        return GetDefinition(connectorType).Capabilities;
    }

    /// <summary>
    /// The directory and calendar service account paths are resolved separately, with the keys
    /// "directory" and "calendar", so they can point to different files.
    /// </summary>
    private static ConnectorConfiguration BuildGoogleApiConfiguration(
        OrganizationProfile organization)
    {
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

    /// <summary>
    /// True only when the connector type's capabilities allow calendar ACLs and, for GoogleApi
    /// organizations alone, the resolved calendar service account path is a service account file. A
    /// GoogleApi profile whose capabilities allow ACLs but whose calendar path fails the file check
    /// gives false; a Gam profile skips the file check.
    /// </summary>
    public bool SupportsCalendarAcl(OrganizationProfile organization) => GetCapabilities(organization.ConnectorType).SupportsCalendarAcl
        && (organization.ConnectorType != ConnectorType.GoogleApi
            || ServiceAccountCredentialPathResolver.IsServiceAccountFile(
                organization.GoogleApi.ResolveServiceAccountPath("calendar")));


    /// <summary>
    /// Sets only the GAM executable, section, configuration directory and managed bundle path
    /// beyond the shared identity fields; the Google API fields are not set here.
    /// </summary>
    private static ConnectorConfiguration BuildGamConfiguration(
        OrganizationProfile organization)
    {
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
}

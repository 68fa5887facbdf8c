/*
 * Per-organization connector settings: which connector type to use, the domain, and the paths,
 * accounts and options that the Google API and GAM connectors read. String settings default to
 * empty rather than null. The two GAM configuration paths are the exception: they stay null when
 * unset and can only be assigned when the object is created.
 */
using System;
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Core.Configuration;

public sealed class ConnectorConfiguration
{
    public Guid OrganizationId { get; set; }

    public ConnectorType ConnectorType { get; set; }

    public string Name { get; set; } = "";

    public string Domain { get; set; } = "";

    public string CredentialsPath { get; set; } = "";

    public string ServiceAccountPath { get; set; } = "";

    public string AdministratorEmail { get; set; } = "";

    public string GoogleTokenDirectory { get; set; } = "";

    public string CalendarServiceAccountPath { get; set; } = "";

    public string GamExecutable { get; set; } = "";

    public string GamSection { get; set; } = "";

    /// <summary>
    /// New entries start enabled unless the configuration turns them off.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public string? GamConfigurationDirectory { get; init; }

    public string? GamManagedConfigurationBundlePath { get; init; }
}

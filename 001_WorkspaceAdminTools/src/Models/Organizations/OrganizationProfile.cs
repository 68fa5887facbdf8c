/*
 * Describes one organization and the settings for every connector it might use, not just the
 * selected one. The display properties below are computed from ConnectorType and the configured
 * paths each time they are read. A feature counts as "Supported" when the relevant path is not
 * blank; for a GAM profile that is the executable path, otherwise the Google API path chosen
 * through ResolveServiceAccountPath or the directory fallback chain. Clone builds fresh nested
 * settings objects so an edited copy leaves the original untouched. The smaller classes after it
 * hold the Google API, GAM and endpoint values.
 */
using System.Text.Json.Serialization;
using WorkspaceAdminTools.Core.Connectors;

namespace WorkspaceAdminTools.Models.Organizations;

public sealed class OrganizationProfile
{
    /// <summary>
    /// Each construction gets a new Guid; deserialization replaces it when the data has an Id, and
    /// Clone copies it, so a clone refers to the same organization.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public ConnectorType ConnectorType { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Not persisted, so after a reload it is back to "Unknown" until something sets it again.
    /// </summary>
    [JsonIgnore]
    public string LicenseStatusDisplay { get; set; } = "Unknown";
    public GoogleApiConnectorSettings GoogleApi { get; set; } = new();
    public GamConnectorSettings Gam { get; set; } = new();
    public CustomEndpointSettings Endpoints { get; set; } = new();
    /// <summary>
    /// Falls back to Domain when Name is null, empty or whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Domain : Name;
    /// <summary>
    /// Creates new GoogleApi, Gam and Endpoints instances instead of sharing references, so
    /// changing a nested setting on the copy does not affect this profile. Copying the string
    /// values is enough because strings are immutable.
    /// </summary>
    public OrganizationProfile Clone() => new()
    {
        Id = Id,
        Name = Name,
        Domain = Domain,
        ConnectorType = ConnectorType,
        IsEnabled = IsEnabled,
        LicenseStatusDisplay = LicenseStatusDisplay,
        GoogleApi = new()
        {
            CredentialsPath = GoogleApi.CredentialsPath,
            PrimaryServiceAccountPath = GoogleApi.PrimaryServiceAccountPath,
            AdministratorEmail = GoogleApi.AdministratorEmail,
            DirectoryServiceAccountPath = GoogleApi.DirectoryServiceAccountPath,
            GmailServiceAccountPath = GoogleApi.GmailServiceAccountPath,
            DriveServiceAccountPath = GoogleApi.DriveServiceAccountPath,
            ReportsServiceAccountPath = GoogleApi.ReportsServiceAccountPath,
            TokenFolderName = GoogleApi.TokenFolderName,
            CalendarServiceAccountPath = GoogleApi.CalendarServiceAccountPath,
            UseCustomEndpoints = GoogleApi.UseCustomEndpoints
        },
        Gam = new()
        {
            ExecutablePath = Gam.ExecutablePath,
            ConfigurationDirectory = Gam.ConfigurationDirectory,
            ManagedConfigurationBundlePath = Gam.ManagedConfigurationBundlePath,
            Section = Gam.Section,
            AdditionalArguments = Gam.AdditionalArguments
        },
        Endpoints = new()
        {
            UsersApiBaseUrl = Endpoints.UsersApiBaseUrl,
            SharedContactsBaseUrl = Endpoints.SharedContactsBaseUrl,
            OAuthAuthorizationUrl = Endpoints.OAuthAuthorizationUrl,
            OAuthTokenUrl = Endpoints.OAuthTokenUrl
        }
    };
    /// <summary>
    /// Any enum value besides the two named here is shown by its enum name.
    /// </summary>
    public string ConnectorDisplayName => ConnectorType switch
    {
        ConnectorType.GoogleApi => "Google API",
        ConnectorType.Gam => "GAM",
        _ => ConnectorType.ToString()
    };
    /// <summary>
    /// Depends only on the connector type and ignores configured paths, unlike
    /// CalendarSupportDisplay.
    /// </summary>
    public string CalendarCapabilityDisplay => ConnectorType is ConnectorType.GoogleApi or ConnectorType.Gam ? "Supported" : "Unsupported";
    /// <summary>
    /// A GAM profile checks only the executable path. Any other connector type checks directory,
    /// then primary, then credentials path. For example, blank directory and primary paths with
    /// credentials "c.json" give "Supported". ResolveServiceAccountPath("directory") stops at the
    /// primary path and would not reach "c.json".
    /// </summary>
    public string DirectorySupportDisplay => Support(ConnectorType == ConnectorType.Gam
        ? Gam.ExecutablePath
        : !string.IsNullOrWhiteSpace(GoogleApi.DirectoryServiceAccountPath)
            ? GoogleApi.DirectoryServiceAccountPath
            : !string.IsNullOrWhiteSpace(GoogleApi.PrimaryServiceAccountPath)
                ? GoogleApi.PrimaryServiceAccountPath
                : GoogleApi.CredentialsPath);
    /// <summary>
    /// The Google API branch uses the Gmail path, or the primary path when that is blank. The
    /// credentials path is never consulted, so with both blank this reads "Not supported".
    /// </summary>
    public string GmailSupportDisplay => Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("gmail"));
    public string CalendarSupportDisplay => Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("calendar"));
    public string DriveSupportDisplay => Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("drive"));
    public string ReportsSupportDisplay => Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("reports"));
    /// <summary>
    /// Null, empty or whitespace-only configuration means "Not supported".
    /// </summary>
    private static string Support(string configuration) => string.IsNullOrWhiteSpace(configuration) ? "Not supported" : "Supported";
}

public sealed class GoogleApiConnectorSettings
{
    public string CredentialsPath { get; set; } = string.Empty;
    public string PrimaryServiceAccountPath { get; set; } = string.Empty;
    public string AdministratorEmail { get; set; } = string.Empty;
    public string DirectoryServiceAccountPath { get; set; } = string.Empty;
    public string GmailServiceAccountPath { get; set; } = string.Empty;
    public string DriveServiceAccountPath { get; set; } = string.Empty;
    public string ReportsServiceAccountPath { get; set; } = string.Empty;
    public string TokenFolderName { get; set; } = string.Empty;
    public string CalendarServiceAccountPath { get; set; } = string.Empty;
    public bool UseCustomEndpoints { get; set; }
    /// <summary>
    /// The feature name is lowercased with invariant rules, so "Gmail" matches "gmail". An unknown
    /// name, or a blank feature-specific path, falls back to PrimaryServiceAccountPath, which may
    /// itself be empty. A null feature throws when ToLowerInvariant is called.
    /// </summary>
    public string ResolveServiceAccountPath(string feature) => feature.ToLowerInvariant() switch
    {
        "directory" when !string.IsNullOrWhiteSpace(DirectoryServiceAccountPath) => DirectoryServiceAccountPath,
        "gmail" when !string.IsNullOrWhiteSpace(GmailServiceAccountPath) => GmailServiceAccountPath,
        "calendar" when !string.IsNullOrWhiteSpace(CalendarServiceAccountPath) => CalendarServiceAccountPath,
        "drive" when !string.IsNullOrWhiteSpace(DriveServiceAccountPath) => DriveServiceAccountPath,
        "reports" when !string.IsNullOrWhiteSpace(ReportsServiceAccountPath) => ReportsServiceAccountPath,
        _ => PrimaryServiceAccountPath
    };
}

/// <summary>
/// Every member defaults to an empty string; none is checked here.
/// </summary>
public sealed class GamConnectorSettings
{
    public string ExecutablePath { get; set; } = string.Empty;
    public string ConfigurationDirectory { get; set; } = string.Empty;
    public string ManagedConfigurationBundlePath { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public string AdditionalArguments { get; set; } = string.Empty;
}

public sealed class CustomEndpointSettings
{
    /// <summary>
    /// New instances start with the public Google Admin Directory, contacts feed and OAuth
    /// endpoints; setters may replace any of them.
    /// </summary>
    public string UsersApiBaseUrl { get; set; } = "https://admin.googleapis.com/admin/directory/v1";
    public string SharedContactsBaseUrl { get; set; } = "https://www.google.com/m8/feeds/contacts";
    public string OAuthAuthorizationUrl { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public string OAuthTokenUrl { get; set; } = "https://oauth2.googleapis.com/token";
}

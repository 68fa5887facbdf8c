/*
 * Describes one configured organization and the settings of the connector that reaches it, either
 * Google API service accounts and OAuth endpoints or a GAM executable setup. Each profile owns one
 * instance of each settings class, and Clone copies them field by field so that a copy can be
 * edited without touching the original. Status fields marked JsonIgnore exist only at runtime.
 * Display properties turn the connector type and configured paths into per-feature support labels,
 * and ConnectorOption describes a connector type for selection.
 */
using System; 
using System.Text.Json.Serialization; 
using WorkspaceAdminTools.Core.Connectors; 

namespace WorkspaceAdminTools.Models.Organizations; 

/// <summary>
/// ToString returns DisplayName, so list controls that render items through ToString show the
/// friendly name.
/// </summary>
public sealed class ConnectorOption 
{ 
    public ConnectorType ConnectorType { get; init; } 
    public string DisplayName { get; init; } = string.Empty; 
    public string Description { get; init; } = string.Empty; 
    public override string ToString() => DisplayName; 
} 

public sealed class OrganizationProfile 
{ 
    /// <summary>
    /// Each new profile gets a fresh Guid; a stored Id replaces it on load, and Clone keeps it, so
    /// the original and the clone share one Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid(); 
    public string Name { get; set; } = string.Empty; 
    public string Domain { get; set; } = string.Empty; 
    public ConnectorType ConnectorType { get; set; } 
    public bool IsEnabled { get; set; } = true; 
    /// <summary>
    /// These four are not saved, so after loading they hold their defaults (false, null, empty,
    /// "Unknown"); Clone still copies them.
    /// </summary>
    [JsonIgnore] public bool DisabledForAll { get; set; } 
    [JsonIgnore] public DateTime? DisabledForAllUtc { get; set; } 
    [JsonIgnore] public string DisabledForAllByEmail { get; set; } = ""; 
    [JsonIgnore] public string LicenseStatusDisplay { get; set; } = "Unknown"; 
    public GoogleApiConnectorSettings GoogleApi { get; set; } = new(); 
    public GamConnectorSettings Gam { get; set; } = new(); 
    public CustomEndpointSettings Endpoints { get; set; } = new(); 

    /// <summary>
    /// Falls back to the domain when the name is blank.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Domain : Name; 

    /// <summary>
    /// The cloud record of this profile is the one whose primary domain (trimmed, without a leading
    /// '@') equals the profile's domain, ignoring case.
    /// </summary>
    public bool MatchesCloudIdentity(WorkspaceAdminTools.Services.Cloud.CloudOrganization cloud) =>
        string.Equals(cloud.PrimaryDomain.Trim().TrimStart('@'), Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every settings field is listed by hand. A property added to any of the three settings
    /// classes must also be added here, or clones silently drop it. SelectedScopes gets a new list,
    /// so scope edits on the clone leave the original alone.
    /// </summary>
    public OrganizationProfile Clone() => new() 
    { 
        Id = Id, Name = Name, Domain = Domain, ConnectorType = ConnectorType, IsEnabled = IsEnabled, DisabledForAll = DisabledForAll, DisabledForAllByEmail = DisabledForAllByEmail, DisabledForAllUtc = DisabledForAllUtc, LicenseStatusDisplay = LicenseStatusDisplay, 
        GoogleApi = new GoogleApiConnectorSettings { CredentialsPath = GoogleApi.CredentialsPath, PrimaryServiceAccountPath = GoogleApi.PrimaryServiceAccountPath, AdministratorEmail = GoogleApi.AdministratorEmail, DirectoryServiceAccountPath = GoogleApi.DirectoryServiceAccountPath, GmailServiceAccountPath = GoogleApi.GmailServiceAccountPath, DriveServiceAccountPath = GoogleApi.DriveServiceAccountPath, ReportsServiceAccountPath = GoogleApi.ReportsServiceAccountPath, TokenFolderName = GoogleApi.TokenFolderName, CalendarServiceAccountPath = GoogleApi.CalendarServiceAccountPath, UseCustomEndpoints = GoogleApi.UseCustomEndpoints, RequireWorkspaceAdminAudit = GoogleApi.RequireWorkspaceAdminAudit, WorkspaceAdminAuditPerformed = GoogleApi.WorkspaceAdminAuditPerformed, WorkspaceAdminAuditLastVerifiedUtc = GoogleApi.WorkspaceAdminAuditLastVerifiedUtc, WorkspaceAdminAuditGrantedReference = GoogleApi.WorkspaceAdminAuditGrantedReference, ScopeMode = GoogleApi.ScopeMode, SelectedScopes = [.. GoogleApi.SelectedScopes] }, 
        Gam = new GamConnectorSettings { ExecutablePath = Gam.ExecutablePath, ConfigurationDirectory = Gam.ConfigurationDirectory, ManagedConfigurationBundlePath = Gam.ManagedConfigurationBundlePath, Section = Gam.Section, AdditionalArguments = Gam.AdditionalArguments, ManagedConfigurationVersion = Gam.ManagedConfigurationVersion, ManagedConfigurationBundleHash = Gam.ManagedConfigurationBundleHash, ManagedConfigurationUpdatedUtc = Gam.ManagedConfigurationUpdatedUtc }, 
        Endpoints = new CustomEndpointSettings { UsersApiBaseUrl = Endpoints.UsersApiBaseUrl, SharedContactsBaseUrl = Endpoints.SharedContactsBaseUrl, OAuthAuthorizationUrl = Endpoints.OAuthAuthorizationUrl, OAuthTokenUrl = Endpoints.OAuthTokenUrl } 
    }; 

    /// <summary>
    /// Connector types other than the two named ones show their enum name.
    /// </summary>
    public string ConnectorDisplayName => ConnectorType switch { ConnectorType.GoogleApi => "Google API", ConnectorType.Gam => "GAM", _ => ConnectorType.ToString() }; 

    /// <summary>
    /// Depends only on the connector type, unlike CalendarSupportDisplay, which also needs a
    /// configured path.
    /// </summary>
    public string CalendarCapabilityDisplay => ConnectorType is ConnectorType.GoogleApi or ConnectorType.Gam ? "Supported" : "Unsupported"; 

    private static string Support(string? configuration) => 
        string.IsNullOrWhiteSpace(configuration) ? "Not supported" : "Supported"; 

    /// <summary>
    /// GAM depends only on its executable path. Any other type uses the first non-blank of the
    /// directory path, the primary path and the credentials path; ResolveServiceAccountPath has no
    /// credentials fallback. Example: with only CredentialsPath set, directory reads "Supported"
    /// while Gmail, calendar, drive and reports read "Not supported".
    /// </summary>
    public string DirectorySupportDisplay => 
        Support(
            ConnectorType == ConnectorType.Gam
                ? Gam.ExecutablePath
                : !string.IsNullOrWhiteSpace(GoogleApi.DirectoryServiceAccountPath)
                    ? GoogleApi.DirectoryServiceAccountPath
                    : !string.IsNullOrWhiteSpace(GoogleApi.PrimaryServiceAccountPath)
                        ? GoogleApi.PrimaryServiceAccountPath
                        : GoogleApi.CredentialsPath); 

    /// <summary>
    /// Every connector type other than GAM, not only Google API, is judged by the Google API paths.
    /// </summary>
    public string GmailSupportDisplay => 
        Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("gmail")); 

    public string CalendarSupportDisplay => 
        Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("calendar")); 

    public string DriveSupportDisplay => 
        Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("drive")); 

    public string ReportsSupportDisplay => 
        Support(ConnectorType == ConnectorType.Gam ? Gam.ExecutablePath : GoogleApi.ResolveServiceAccountPath("reports")); 
} 

/// <summary>
/// Google API connection settings: a credentials path, a primary service account with per-feature
/// overrides, administrator email, token folder, admin audit state and scope choice.
/// </summary>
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
    public bool RequireWorkspaceAdminAudit { get; set; }
    public bool WorkspaceAdminAuditPerformed { get; set; }
    public DateTimeOffset? WorkspaceAdminAuditLastVerifiedUtc { get; set; }
    public string WorkspaceAdminAuditGrantedReference { get; set; } = string.Empty;
    public string ScopeMode { get; set; } = string.Empty;
    public List<string> SelectedScopes { get; set; } = [];
    /// <summary>
    /// Lower-cases the feature name invariantly and returns that feature's own path when it is not
    /// blank. Otherwise it returns PrimaryServiceAccountPath, which may itself be empty. Unknown
    /// names also get the primary path. Example: "Gmail" with an empty Gmail path resolves to the
    /// primary path.
    /// </summary>
    public string ResolveServiceAccountPath(string feature) => 
        (feature.ToLowerInvariant()) switch 
        { 
            "directory" when !string.IsNullOrWhiteSpace(DirectoryServiceAccountPath) => DirectoryServiceAccountPath, 
            "gmail" when !string.IsNullOrWhiteSpace(GmailServiceAccountPath) => GmailServiceAccountPath, 
            "calendar" when !string.IsNullOrWhiteSpace(CalendarServiceAccountPath) => CalendarServiceAccountPath, 
            "drive" when !string.IsNullOrWhiteSpace(DriveServiceAccountPath) => DriveServiceAccountPath, 
            "reports" when !string.IsNullOrWhiteSpace(ReportsServiceAccountPath) => ReportsServiceAccountPath, 
            _ => PrimaryServiceAccountPath, 
        }; 
} 

/// <summary>
/// Plain GAM settings: the executable, configuration folder, managed configuration bundle with its
/// version, hash and update time, the section and extra arguments.
/// </summary>
public sealed class GamConnectorSettings { public string ExecutablePath { get; set; } = string.Empty; public string ConfigurationDirectory { get; set; } = string.Empty; public string ManagedConfigurationBundlePath { get; set; } = string.Empty; public string Section { get; set; } = string.Empty; public string AdditionalArguments { get; set; } = string.Empty; public string ManagedConfigurationVersion { get; set; } = string.Empty; public string ManagedConfigurationBundleHash { get; set; } = string.Empty; public DateTimeOffset? ManagedConfigurationUpdatedUtc { get; set; } } 
public sealed class CustomEndpointSettings 
{ 
    /// <summary>
    /// Defaults are Google's public endpoints; values stored in the configuration replace them on
    /// load.
    /// </summary>
    public string UsersApiBaseUrl { get; set; } = "https://admin.googleapis.com/admin/directory/v1"; 
    public string SharedContactsBaseUrl { get; set; } = "https://www.google.com/m8/feeds/contacts"; 
    public string OAuthAuthorizationUrl { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth"; 
    public string OAuthTokenUrl { get; set; } = "https://oauth2.googleapis.com/token"; 
}

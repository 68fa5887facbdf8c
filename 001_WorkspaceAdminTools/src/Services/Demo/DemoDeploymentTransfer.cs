/*
 * Data shapes for exporting and restoring a demo deployment. An export choice carries a mode, a
 * password and the chosen organization ids. The payload class has settable properties for flags,
 * organizations, maps keyed by Guid and string settings. A restore result reports what was
 * selected and how many maps and storage configurations came back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Demo;

internal sealed record DemoDeploymentExportChoice(
    string Mode,
    string Password,
    Guid[] OrganizationIds);

public sealed class DemoDeploymentPayload
{
    /// <summary>
    /// Every string, array and dictionary property starts as an empty value rather than null, so a
    /// new payload has no null members.
    /// </summary>
    public string Kind { get; set; } = "";
    public int Format { get; set; }
    public string Mode { get; set; } = "";
    public DateTimeOffset ExportedUtc { get; set; }
    public bool ContainsProductionCredentials { get; set; }
    public bool ContainsProductionData { get; set; }
    public DemoDeploymentOrganization[] Organizations { get; set; } = Array.Empty<DemoDeploymentOrganization>();
    public Dictionary<Guid, string> IdentityMaps { get; set; } = new();
    public Dictionary<Guid, string> IdentityStorage { get; set; } = new();
    public Dictionary<string, string> PortableSettings { get; set; } = new();
    public string SyntheticCredentialMaterial { get; set; } = "";
    public string[] CloudAuthoritativeExclusions { get; set; } = Array.Empty<string>();
}

public sealed record DemoDeploymentOrganization(Guid Id, string Name, string Domain);

public sealed record DemoDeploymentRestoreResult(
    bool ProfilesSelected,
    int IdentityMapsRestored,
    int StorageConfigurationsRestored,
    bool PasswordReentryRequired);

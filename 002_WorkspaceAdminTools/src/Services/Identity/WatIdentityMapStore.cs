/*
 * Defines the data shapes for an organization's identity map and its storage settings, with public
 * settable properties and non-null defaults. A map document holds an organization id, a revision
 * counter and a list of entries, and each entry carries an id, kind, source key, display label,
 * aliases, and creation and update times. Separate classes carry the counts from a merge and from
 * a boundary repair, a shared folder setting, and the deployment storage configuration for each
 * organization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Identity;

public sealed class WatIdentityMapDocument
{
    public Guid OrganizationId { get; set; }
    public long Revision { get; set; }
    public List<WatIdentityMapEntry> Entries { get; set; } = new();
}

public sealed class WatIdentityMapEntry
{
    public string WatId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string SourceKey { get; set; } = "";
    public string DisplayLabel { get; set; } = "";
    public List<string> Aliases { get; set; } = new();
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

public sealed class WatIdentityMergeResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public int AliasesAdded { get; set; }
}

public sealed class WatIdentityBoundaryRepairResult
{
    public int Moved { get; set; }
    public IReadOnlyList<string> DestinationOrganizations { get; set; } = Array.Empty<string>();
    public int SkippedUntilOwnerStorageIsConnected { get; set; }
}

public sealed class WatIdentitySharedSettings
{
    public string Folder { get; set; } = "";
}

public sealed class WatIdentityDeploymentStorageConfiguration
{
    public Guid OrganizationId { get; set; }
    public string StorageMode { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Password { get; set; } = "";
    public string SharedDriveId { get; set; } = "";
    public string SharedDriveName { get; set; } = "";
    public string SpreadsheetId { get; set; } = "";
    public string SpreadsheetName { get; set; } = "";
    public string SubjectEmail { get; set; } = "";
}

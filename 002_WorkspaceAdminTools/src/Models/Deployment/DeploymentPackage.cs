/*
 * Describes a deployment package. A manifest records its format, source platform and contents, and
 * three result types report the export, import and restore steps.
 */
namespace WorkspaceAdminTools.Models.Deployment;

public sealed class DeploymentPackageManifest
{
    public int FormatVersion { get; set; } = 1;
    public string ApplicationVersion { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAt takes the local time, with its offset, from when the object is constructed, unless
    /// it is set later.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public string SourceOperatingSystem { get; set; } = string.Empty;
    public string SourceArchitecture { get; set; } = string.Empty;
    public bool IncludesSecrets { get; set; } = true;
    public List<string> IncludedItems { get; set; } = [];
}

public sealed class DeploymentPackageExportResult
{
    /// <summary>
    /// Result types use init-only properties, so their values are fixed once the object is built.
    /// </summary>
    public string PackagePath { get; init; } = string.Empty;
    public long PackageSizeBytes { get; init; }
    public IReadOnlyList<string> IncludedFiles { get; init; } = [];
}

public sealed class DeploymentPackageImportResult
{
    public string ExtractionDirectory { get; init; } = string.Empty;
    /// <summary>
    /// Manifest starts as a new default instance, so it is not null unless null is assigned.
    /// </summary>
    public DeploymentPackageManifest Manifest { get; init; } = new();
    public IReadOnlyList<string> ExtractedFiles { get; init; } = [];
}

public sealed class DeploymentRestoreResult
{
    public string BackupDirectory { get; init; } = string.Empty;
    public string ApplicationDataDirectory { get; init; } = string.Empty;
    public string ImportedResourcesDirectory { get; init; } = string.Empty;
    public IReadOnlyList<string> RestoredItems { get; init; } = [];
}

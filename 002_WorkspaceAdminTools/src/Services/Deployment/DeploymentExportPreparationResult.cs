namespace WorkspaceAdminTools.Services.Deployment;

/// <summary>
/// Result of preparing a deployment export in a staging directory.
/// Disposing removes the staging directory.
/// </summary>
public sealed class DeploymentExportPreparationResult : IDisposable
{
    public string StagingDirectory { get; init; } = string.Empty;

    public DeploymentExportMode ExportMode { get; init; }

    public IReadOnlyList<string> IncludedItems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Only the complete encrypted mode counts as carrying credentials.
    /// </summary>
    public bool IncludesCredentials => ExportMode == DeploymentExportMode.CompleteEncryptedDeployment;

    public void Dispose()
    {
        try
        {
            // Deletes recursively; any failure is swallowed so disposing never throws, and the
            // directory may remain afterwards.
            if (Directory.Exists(StagingDirectory))
                Directory.Delete(StagingDirectory, true);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }
}

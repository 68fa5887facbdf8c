using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.Services.Connectors;

/// <summary>
/// Describes a GAM installation; when Found is false the string fields are empty and Sections is
/// empty, never null.
/// </summary>
public sealed record GamEnvironmentDiscoveryResult(
    bool Found,
    string ExecutablePath,
    string Version,
    string ConfigurationDirectory,
    IReadOnlyList<string> Sections,
    string SuggestedSection,
    string Status);

/// <summary>
/// Demo Mode removes every native GAM dependency. This service deliberately performs no filesystem,
/// PATH, process, credential, socket, registry, Google Cloud, or network access.
/// </summary>
public sealed class GamEnvironmentDiscoveryService
{
    /// <summary>
    /// The domain, preferredExecutables and cancellationToken arguments are ignored; the result
    /// depends only on whether Demo Mode is active, and the task is already completed.
    /// </summary>
    public Task<GamEnvironmentDiscoveryResult> DetectAsync(
        string? domain = null,
        IEnumerable<string>? preferredExecutables = null,
        CancellationToken cancellationToken = default) =>
        DemoModeRuntime.IsActive
            ? Task.FromResult(new GamEnvironmentDiscoveryResult(
                true,
                "/Demo/GAM/gam",
                "Demo GAM 7.00",
                "/Demo/GAM/config",
                new[] { "demo" },
                "demo",
                "Demo Mode — simulated GAM installation detected. No local executable was scanned."))
            : Task.FromResult(new GamEnvironmentDiscoveryResult(
                false,
                "",
                "",
                "",
                Array.Empty<string>(),
                "",
                "GAM discovery is permanently disabled in the standalone Demo."));

    /// <summary>
    /// The executable path is not inspected; outside Demo Mode this returns an empty string.
    /// </summary>
    public static string DetectConfigurationDirectory(string gamExecutablePath) =>
        DemoModeRuntime.IsActive ? "/Demo/GAM/config" : "";

    /// <summary>
    /// The directory is not read; outside Demo Mode this returns an empty list.
    /// </summary>
    public static IReadOnlyList<string> LoadSections(string configurationDirectory) =>
        DemoModeRuntime.IsActive ? new[] { "demo" } : Array.Empty<string>();
}

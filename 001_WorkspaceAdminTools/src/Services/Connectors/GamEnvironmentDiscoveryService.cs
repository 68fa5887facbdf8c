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
/// Demo Mode removes every native GAM dependency: there this service performs no filesystem, PATH,
/// process, credential, socket, registry, Google Cloud, or network access. Outside the Demo it looks
/// for the gam executable (the given paths, PATH, ~/bin/gam7), its configuration folder (GAMCFGDIR,
/// else the first folder near the executable or in the home and application-data folders that holds
/// gam.cfg) and the [sections] of that gam.cfg.
/// </summary>
public sealed class GamEnvironmentDiscoveryService
{
    /// <summary>
    /// In Demo Mode the arguments are ignored and the task is already completed. Otherwise the
    /// preferred executables are tried first; a section named like the domain is suggested, else the
    /// only section, else DEFAULT.
    /// </summary>
    public Task<GamEnvironmentDiscoveryResult> DetectAsync(
        string? domain = null,
        IEnumerable<string>? preferredExecutables = null,
        CancellationToken cancellationToken = default) =>
        !DemoModeRuntime.IsActive && !DemoIsolationGate.IsActive
            ? DetectInstalledAsync(domain, preferredExecutables, cancellationToken)
            : DemoModeRuntime.IsActive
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

    private static async Task<GamEnvironmentDiscoveryResult> DetectInstalledAsync(
        string? domain,
        IEnumerable<string>? preferredExecutables,
        CancellationToken cancellationToken)
    {
        var name = OperatingSystem.IsWindows() ? "gam.exe" : "gam";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var executable = (preferredExecutables ?? [])
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(folder => Path.Combine(folder, name)))
            .Append(Path.Combine(home, "bin", "gam7", name))
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
        if (executable is null)
            return new GamEnvironmentDiscoveryResult(false, "", "", "", Array.Empty<string>(), "",
                "GAM was not found on PATH or in ~/bin/gam7. Install GAM7 or choose its executable.");

        executable = Path.GetFullPath(executable);
        var configurationDirectory = DetectConfigurationDirectory(executable);
        var sections = LoadSections(configurationDirectory);
        var suggested = sections.FirstOrDefault(section => string.Equals(section, domain?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? (sections.Count == 1 ? sections[0] : sections.FirstOrDefault(section => string.Equals(section, "DEFAULT", StringComparison.OrdinalIgnoreCase)))
            ?? "";
        var version = await ReadVersionAsync(executable, configurationDirectory, cancellationToken);
        return new GamEnvironmentDiscoveryResult(true, executable, version, configurationDirectory, sections, suggested,
            $"GAM found: {executable}" + (version.Length > 0 ? $" ({version})." : "."));
    }

    /// <summary>
    /// The first line "gam version" prints, or "" when it does not answer within 30 seconds.
    /// </summary>
    private static async Task<string> ReadVersionAsync(string executable, string configurationDirectory, CancellationToken cancellationToken)
    {
        var start = new System.Diagnostics.ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.ArgumentList.Add("version");
        if (configurationDirectory.Length > 0) start.Environment["GAMCFGDIR"] = configurationDirectory;
        try
        {
            using var process = System.Diagnostics.Process.Start(start);
            if (process is null) return "";
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                await process.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                cancellationToken.ThrowIfCancellationRequested();
                return "";
            }

            return (await output).Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// In Demo Mode the executable path is not inspected. Otherwise GAMCFGDIR when it is set, else
    /// the first folder holding gam.cfg: the executable's folder and up to four parents (each with its
    /// .gam, gam and config subfolders), then ~/.gam, ~/GAM, ~/gam and the application-data GAM
    /// folders; "" when none holds it.
    /// </summary>
    public static string DetectConfigurationDirectory(string gamExecutablePath)
    {
        if (DemoModeRuntime.IsActive) return "/Demo/GAM/config";
        if (DemoIsolationGate.IsActive) return "";

        var configured = Environment.GetEnvironmentVariable("GAMCFGDIR");
        if (!string.IsNullOrWhiteSpace(configured))
            return File.Exists(Path.Combine(configured, "gam.cfg")) ? Path.GetFullPath(configured) : "";

        var candidates = new List<string>();
        var executableDirectory = string.IsNullOrWhiteSpace(gamExecutablePath) ? null : Path.GetDirectoryName(gamExecutablePath);
        var current = string.IsNullOrWhiteSpace(executableDirectory) ? null : new DirectoryInfo(executableDirectory);
        for (var depth = 0; current is not null && depth < 5; depth++, current = current.Parent)
        {
            candidates.AddRange([current.FullName, Path.Combine(current.FullName, ".gam"), Path.Combine(current.FullName, "gam"), Path.Combine(current.FullName, "config")]);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        candidates.AddRange([
            Path.Combine(home, ".gam"), Path.Combine(home, "GAM"), Path.Combine(home, "gam"),
            Path.Combine(roamingAppData, "GAM"), Path.Combine(roamingAppData, "gam"),
            Path.Combine(localAppData, "GAM"), Path.Combine(localAppData, "gam")]);
        return candidates.FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "gam.cfg"))) ?? "";
    }

    /// <summary>
    /// In Demo Mode the directory is not read. Otherwise the [section] headers of its gam.cfg,
    /// trimmed, once each (ignoring case) and sorted; empty when there is no gam.cfg.
    /// </summary>
    public static IReadOnlyList<string> LoadSections(string configurationDirectory)
    {
        if (DemoModeRuntime.IsActive) return new[] { "demo" };
        var file = string.IsNullOrWhiteSpace(configurationDirectory) ? "" : Path.Combine(configurationDirectory, "gam.cfg");
        if (DemoIsolationGate.IsActive || !File.Exists(file)) return Array.Empty<string>();
        return File.ReadLines(file)
            .Select(line => line.Trim())
            .Where(line => line.Length > 2 && line.StartsWith('[') && line.EndsWith(']'))
            .Select(line => line[1..^1].Trim())
            .Where(section => section.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}

/*
 * Starts the standalone Demo as a separate process after the user confirms. It tries two locations
 * under the app's base directory and starts the first executable that exists. If neither exists,
 * it offers to open a downloads page. It returns true only when a process was started, and it
 * refuses to run while the demo isolation gate is active.
 */
using System.Diagnostics;

namespace WorkspaceAdminTools.Services.Demo;

public static class IndependentDemoLauncher
{
    private const string OfficialDownloadsUrl = "https://downloads.example/workspace-updates/releases";

    public static async Task<bool> LaunchAsync()
    {
        // Inside the standalone Demo the launch always faults instead of starting another executable.
        if (DemoIsolationGate.IsActive)
            throw new InvalidOperationException("Demo Mode is already active. The standalone Demo cannot launch another executable.");

        // Confirmation is asked before any file lookup, so declining returns false without
        // touching the disk.
        var confirmed = await DialogService.ConfirmAsync(
            "Launch Demo?",
            "Workspace Admin Tools Demo runs as a separate application and may take up to a minute to open. No real Google Workspace changes are made.",
            "Launch Demo");
        if (!confirmed) return false;

        // Only the Windows build has the .exe suffix.
        var executableName = OperatingSystem.IsWindows()
            ? "WorkspaceAdminTools.Demo.exe"
            : "WorkspaceAdminTools.Demo";
        var appDirectory = AppContext.BaseDirectory;
        // The order matters: the Demo subfolder is tried first, then Resources/Demo one directory
        // above the base directory.
        var candidates = new[]
        {
            Path.Combine(appDirectory, "Demo", executableName),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "Resources", "Demo", executableName))
        };

        foreach (var candidate in candidates)
        {
            if (TryLaunchExecutable(candidate)) return true;
        }

        var download = await DialogService.ConfirmAsync(
            "Demo is not installed",
            "The standalone Demo executable was not found. Open the official Workspace Admin Tools GitHub releases page to download the matching Demo for this computer?",
            "Open downloads");
        // UseShellExecute is needed so the operating system opens the address with its default
        // handler. Either way the method returns false, because no Demo was started.
        if (download)
            Process.Start(new ProcessStartInfo(OfficialDownloadsUrl) { UseShellExecute = true });
        return false;
    }

    private static bool TryLaunchExecutable(string candidate)
    {
        // Only existence is checked here. Any exception from Process.Start propagates to the
        // caller.
        if (!File.Exists(candidate)) return false;
        // The working directory is the executable's own folder, so the Demo resolves relative
        // files there.
        Process.Start(new ProcessStartInfo(candidate)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory
        });
        return true;
    }
}

using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;

namespace WorkspaceAdminTools.Services.Updates;

/// <summary>
/// Starts a downloaded, verified update package (the Windows setup program, or the macOS disk
/// image) and closes Workspace Admin Tools so the installer can replace it.
/// </summary>
public static class InAppUpdateCoordinator
{
    public static Task BeginInstallAndRestartAsync(string downloadedPath)
    {
        if (string.IsNullOrWhiteSpace(downloadedPath) || !File.Exists(downloadedPath))
            throw new FileNotFoundException("The downloaded update package was not found.", downloadedPath);
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("In-app updates are published for Windows and macOS only.");

        _ = Process.Start(new ProcessStartInfo(downloadedPath) { UseShellExecute = true })
            ?? throw new InvalidOperationException("The update installer could not be started.");
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        return Task.CompletedTask;
    }
}

/*
 * Process entry point: it registers a logger for unhandled exceptions on the current domain. It
 * then either runs the watchdog mode without building any UI and exits with its result, or starts
 * the Avalonia app under the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Threading;
using System;
using System.Linq;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Logging;

namespace WorkspaceAdminTools;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            ApplicationLog.Error(
                "Unhandled application exception.",
                error.ExceptionObject as Exception);

        // The flag must match exactly and case-sensitively, at any position among the arguments;
        // the exit code is whatever Observe returns.
        if (args.Contains("--gmail-archive-watchdog", StringComparer.Ordinal))
        {
            Environment.ExitCode = GmailArchiveMacWatchdog.Observe();
            return;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseManagedMacRenderTimer()
            .WithInterFont()
            .LogToTrace();
    }
}

/*
 * Appends timestamped, redacted lines to a per-user log file under the application-data folder,
 * filtered by a three-tier verbosity level chosen through Configure. Error, Information and
 * Detailed each pass Write the lowest level at which their messages appear, and ShouldWrite ranks
 * both levels to decide. A single lock serializes appends, and on non-Windows systems the folder
 * and file are set to owner-only permissions on every write. Any failure while writing is
 * swallowed.
 */
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Logging;

public static class ApplicationLog
{
    private static readonly object Gate = new();
    private static string _level = "Standard";

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WorkspaceAdminTools",
        "workspace-admin-tools.log");

    public static void Configure(string level)
    {
        // Unrecognized names fall back to Standard; for example, "Verbose" becomes Standard.
        _level = level is "Errors only" or "Detailed" ? level : "Standard";
        // This confirmation needs Standard or higher, so it is not written when the level is
        // "Errors only".
        Write("INFO", $"Logging level set to {_level}.", "Standard");
    }

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} {exception}", "Errors only");

    public static void Information(string message) => Write("INFO", message, "Standard");

    public static void Detailed(string message) => Write("DETAIL", message, "Detailed");

    private static void Write(string category, string message, string minimumLevel)
    {
        if (!ShouldWrite(minimumLevel)) return;
        try
        {
            lock (Gate)
            {
                var directory = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                    RestrictDirectory(directory);
                }

                File.AppendAllText(
                    LogFilePath,
                    $"{DateTimeOffset.Now:O} [{category}] {SensitiveDataSanitizer.Redact(message)}{Environment.NewLine}");
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(
                        LogFilePath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
        }
        catch
        {
            // Diagnostics must never mask the authorization or cloud failure being recorded.
        }
    }

    private static bool ShouldWrite(string minimumLevel)
    {
        // Ranks are "Errors only" = 0, Detailed = 2, and anything else = 1. Under Standard (1),
        // Detailed messages (2) are dropped, while Error (0) and Information (1) messages pass.
        var active = _level == "Errors only" ? 0 : _level == "Detailed" ? 2 : 1;
        var required = minimumLevel == "Errors only" ? 0 : minimumLevel == "Detailed" ? 2 : 1;
        return active >= required;
    }

    private static void RestrictDirectory(string directory)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(
                directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}

namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Owner-only permissions for the application's local data: 700 for folders, 600 for files. Unix
/// modes do not apply on Windows, where the user profile's ACLs are kept.
/// </summary>
public static class LocalStoragePermissions
{
    public static string ApplicationDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WorkspaceAdminTools");

    /// <summary>Creates the folder when it is missing, then limits it to its owner.</summary>
    public static void RestrictDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static void RestrictFile(string file)
    {
        if (OperatingSystem.IsWindows() || !File.Exists(file))
        {
            return;
        }

        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Restricts the application data folder and everything already in it. An entry that cannot
    /// be changed is skipped so the others are still restricted.
    /// </summary>
    public static void HardenKnownApplicationData()
    {
        var root = ApplicationDataDirectory;
        RestrictDirectory(root);
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories))
        {
            try { RestrictDirectory(directory); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            try { RestrictFile(file); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}

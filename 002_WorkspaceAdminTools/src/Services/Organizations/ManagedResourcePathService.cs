using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>
/// Resources Workspace Admin Tools keeps for organizations (protected keys, restored resources,
/// managed GAM configurations) live under the application data folder; a path there is "managed".
/// </summary>
public static class ManagedResourcePathService
{
    public static string GetManagedRoot() => LocalStoragePermissions.ApplicationDataDirectory;

    /// <summary>
    /// The separator is appended before comparing so a sibling folder whose name merely starts
    /// with the root's name does not count.
    /// </summary>
    public static bool IsManagedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = Path.GetFullPath(GetManagedRoot()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}

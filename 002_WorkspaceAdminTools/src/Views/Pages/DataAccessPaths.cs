namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// Folders where Workspace Admin Tools keeps the data it manages for organizations.
/// </summary>
internal static class DataAccessPaths
{
    public static string GetManagedGamConfigurationsDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools",
            "ManagedGamConfigurations");
}

/*
 * Holds the application's preference values as a mutable settings object whose defaults switch
 * every boolean option on, set a 12-hour update interval and use "Standard" logging.
 */
namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed class ApplicationSettings
{
    /// <summary>
    /// The text settings start empty rather than null, so they can be read without null checks
    /// unless null is later assigned.
    /// </summary>
    public string ApplicationName { get; set; } = string.Empty;
    public string DefaultExportFolder { get; set; } = string.Empty;
    public bool RefreshContactsWhenOpened { get; set; } = true;
    public bool ClearComparisonWhenLeaving { get; set; } = true;
    public bool ShowNoChangeResults { get; set; } = true;
    public bool RememberVisibleColumns { get; set; } = true;
    public bool ShowResourceCalendars { get; set; } = true;
    public bool IsNavigationSidebarVisible { get; set; } = true;
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public bool DownloadUpdatesAutomatically { get; set; } = true;
    public int UpdateCheckIntervalHours { get; set; } = 12;
    public string LoggingLevel { get; set; } = "Standard";
}

/*
 * Holds the application's user preferences as plain settable properties with defaults; most
 * switches start on, updates are checked every 12 hours, and logging starts at "Standard".
 */
namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed class ApplicationSettings
{
    public string ApplicationName { get; set; } = string.Empty;
    public string DefaultExportFolder { get; set; } = string.Empty;
    public bool RefreshContactsWhenOpened { get; set; } = true;
    public bool ClearComparisonWhenLeaving { get; set; } = true;
    public bool ShowNoChangeResults { get; set; } = true;
    public bool RememberVisibleColumns { get; set; } = true;
    public bool ShowResourceCalendars { get; set; } = true;
    public bool IsNavigationSidebarVisible { get; set; } = true;
    /// <summary>
    /// Keeps the bool default of false, unlike the other switches, so beta updates are opt-in.
    /// </summary>
    public bool ReceiveBetaUpdates { get; set; }
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public bool DownloadUpdatesAutomatically { get; set; } = true;
    public int UpdateCheckIntervalHours { get; set; } = 12;
    public string LoggingLevel { get; set; } = "Standard";
}

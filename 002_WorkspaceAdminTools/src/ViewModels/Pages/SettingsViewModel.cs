/*
 * Backs the Settings page. It holds application preferences as observable properties, reads them
 * from a JSON file in the user's application-data folder and writes them back, and runs update
 * checks, log clearing and audit-ledger verification. Construction does no authenticated work. The
 * first call to EnsureInitialLoadAsync or RefreshOrganizationsAsync starts LoadAsync exactly once,
 * which refreshes the enabled organizations and then applies the saved file. Save,
 * SaveSilentlyAsync, reset and first-launch setup all go through SaveCore, which validates the
 * values, writes the file, reconfigures logging and hands the update preferences to the update
 * service. When the demo gate is active, paths are virtual and no settings file is read or
 * written.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly OrganizationProfileService _organizationService = new();
    /// <summary>
    /// Shared singleton, so the organizations refreshed here come from the same context other pages
    /// use.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// Used both to write and to read the settings file. WriteIndented affects only writing.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Holds the single LoadAsync run once it has started. It stays null until Settings asks for
    /// authenticated data.
    /// </summary>
    private Task? _initialLoadTask;

    /// <summary>
    /// Filled only by LoadOrganizationDefaultsAsync, and holds only the enabled organizations.
    /// </summary>
    public ObservableCollection<OrganizationProfile> Organizations { get; } = new();

    /// <summary>
    /// SaveCore refuses any LoggingLevel not in this list, so these strings must match exactly what
    /// is stored and passed to ApplicationLog.Configure.
    /// </summary>
    public ObservableCollection<string> LoggingOptions { get; } = new()
    {
        "Errors only",
        "Standard",
        "Detailed"
    };

    [ObservableProperty]
    private OrganizationProfile? _defaultSourceOrganization;

    [ObservableProperty]
    private OrganizationProfile? _defaultDestinationOrganization;

    [ObservableProperty]
    private bool _canManageGoogleKeys;

    /// <summary>
    /// Declared as a partial property. Its generated setter calls OnApplicationNameChanged, which
    /// keeps HeaderApplicationTitle in step.
    /// </summary>
    [ObservableProperty]
    public partial string ApplicationName { get; set; } = "WorkspaceAdminTools";

    [ObservableProperty]
    private string _defaultExportFolder = string.Empty;

    [ObservableProperty]
    private bool _refreshContactsWhenOpened = true;

    [ObservableProperty]
    private bool _clearComparisonWhenLeaving = true;

    [ObservableProperty]
    private bool _showNoChangeResults = true;

    [ObservableProperty]
    private bool _rememberVisibleColumns = true;

    [ObservableProperty]
    private bool _showResourceCalendars = true;

    [ObservableProperty]
    private bool _isNavigationSidebarVisible = true;

    [ObservableProperty]
    private bool _checkForUpdatesAutomatically = true;

    [ObservableProperty]
    private bool _downloadUpdatesAutomatically = true;

    [ObservableProperty]
    private bool _receiveBetaUpdates;

    /// <summary>
    /// Not clamped when set. SaveCore and LoadAsync clamp it to 1–168 hours, which is one hour to
    /// one week.
    /// </summary>
    [ObservableProperty]
    private int _updateCheckIntervalHours = 12;

    [ObservableProperty]
    private string _updateStatus = $"Installed version: {WorkspaceAdminTools.Services.Updates.GitHubUpdateService.CurrentVersion}";

    [ObservableProperty]
    private bool _isCheckingForUpdates;

    [ObservableProperty]
    private string _loggingLevel = "Standard";

    [ObservableProperty]
    private string _credentialOrganizationName = "No organization selected";

    [ObservableProperty]
    private string _statusText = "Settings are saved locally on this computer.";

    protected override bool UsesOrganizationScope => true;

    internal event EventHandler? OrganizationDetailsInvalidated;

    /// <summary>
    /// Clears the credential-related display state and raises OrganizationDetailsInvalidated so
    /// subscribers drop any organization details they show.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        CanManageGoogleKeys = false;
        CredentialOrganizationName = "No organization selected";
        OrganizationDetailsInvalidated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Supplied by the host view. The UseRecoveryCode command does nothing when it is null.
    /// </summary>
    public Func<Task>? UseRecoveryCodeAction { get; set; }

    public System.Windows.Input.ICommand? ProtectGoogleKeysAction { get; set; }
    public System.Windows.Input.ICommand? ReviewOriginalGoogleKeysAction { get; set; }
    public System.Windows.Input.ICommand? DisconnectGoogleAction { get; set; }

    /// <summary>
    /// Raised after a successful save, after a demo save, and after saved values are applied on
    /// load, so listeners can re-read the properties.
    /// </summary>
    public event EventHandler? SettingsSaved;

    /// <summary>
    /// Builds the title from the first word of the name after removing a trailing "Workspace Admin
    /// Tools" (case-insensitive). For example, "Contoso Corp Workspace Admin Tools" becomes
    /// "Contoso Corp", whose first word gives "Contoso Workspace Admin Tools". A name that is blank
    /// or only the suffix falls back to "Workspace Admin Tools".
    /// </summary>
    public string HeaderApplicationTitle
    {
        get
        {
            var appName = ApplicationName?.Trim() ?? string.Empty;

            const string defaultSuffix = "Workspace Admin Tools";

            if (appName.EndsWith(defaultSuffix, StringComparison.OrdinalIgnoreCase))
            {
                appName = appName[..^defaultSuffix.Length].Trim();
            }

            // A null separator array makes Split break on any whitespace. RemoveEmptyEntries drops
            // the gaps that repeated spaces would leave.
            var organizationPrefix = appName
                .Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(organizationPrefix))
            {
                return $"{organizationPrefix} Workspace Admin Tools";
            }

            return "Workspace Admin Tools";
        }
    }

    public string SettingsFilePath { get; }
    /// <summary>
    /// In demo mode this is a virtual path, so ClearApplicationLog touches the real log only
    /// outside the demo.
    /// </summary>
    public string ApplicationLogPath => Services.Demo.DemoIsolationGate.IsActive
        ? "/Demo Storage/logs/workspace-admin-tools-demo.log"
        : ApplicationLog.LogFilePath;
    public string HistoryDatabasePath { get; }
    public string NeverSyncFilePath { get; }

    public SettingsViewModel()
    {
        // The demo flag is read once here to choose between virtual paths and real ones under the
        // application-data folder. Only real mode creates the directory on disk.
        var isDemo = Services.Demo.DemoIsolationGate.IsActive;
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools");

        if (!isDemo) Directory.CreateDirectory(directory);

        SettingsFilePath = isDemo ? "/Demo Storage/settings/settings.json" : Path.Combine(directory, "settings.json");
        HistoryDatabasePath = isDemo ? "/Demo Storage/history/history.db" : Path.Combine(directory, "history.db");
        NeverSyncFilePath = isDemo ? "/Demo Storage/policies/never-sync.json" : Path.Combine(directory, "never-sync.json");

        // This is only the starting value. LoadAsync replaces it with a saved folder when the file
        // holds a non-blank one.
        DefaultExportFolder = isDemo
            ? "/Demo Exports"
            : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "WorkspaceAdminTools Exports");

        if (isDemo) ApplicationName = Services.Demo.DemoExperienceCoordinator.ApplicationName;

        // Settings intentionally start offline. Authenticated organization
        // metadata, credential status, and sync-scope configuration are loaded
        // only after the administrator explicitly requests them from Settings.
        _initialLoadTask = null;
    }

    [RelayCommand]
    private Task Save() => SaveCore(showNotification: true);

    [RelayCommand]
    private Task UseRecoveryCode() =>
        UseRecoveryCodeAction?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Same path as Save but without the success toast. Validation messages and errors still appear
    /// through StatusText and the dialog.
    /// </summary>
    public Task SaveSilentlyAsync() => SaveCore(showNotification: false);

    private async Task SaveCore(bool showNotification)
    {
        try
        {
            // Validation happens before any write. A failing check only sets StatusText and
            // returns, leaving the file untouched. In demo mode an empty name is allowed.
            if (!Services.Demo.DemoIsolationGate.IsActive && string.IsNullOrWhiteSpace(ApplicationName))
            {
                StatusText = "Enter an application name.";

                return;
            }

            if (!LoggingOptions.Contains(LoggingLevel))
            {
                StatusText = "Select a valid logging level.";
                return;
            }

            // Demo saves only push the name to the in-memory coordinator and notify listeners.
            // Nothing is serialized, and the update service is not started.
            if (Services.Demo.DemoIsolationGate.IsActive)
            {
                Services.Demo.DemoExperienceCoordinator.SetApplicationName(ApplicationName);
                OnPropertyChanged(nameof(HeaderApplicationTitle));
                SettingsSaved?.Invoke(this, EventArgs.Empty);

                StatusText = $"Demo settings saved at {DateTime.Now:h:mm tt}. No file was written.";
                if (showNotification)
                {
                    Services.Notifications.NotificationService.ShowSuccess(
                        "Demo settings saved",
                        "The simulated settings were updated in memory. No computer or cloud data was changed.");
                }

                return;
            }

            // The folder is created again here because it could have been removed since the
            // constructor ran.
            var currentDirectory = Path.GetDirectoryName(SettingsFilePath);
            if (!string.IsNullOrWhiteSpace(currentDirectory))
                Directory.CreateDirectory(currentDirectory);

            // The snapshot is trimmed and clamped before writing. For example, an interval of 0 is
            // stored as 1 and 500 as 168. The view model property itself keeps the unclamped
            // value.
            var settings = new ApplicationSettings
            {
                ApplicationName = ApplicationName.Trim(),
                DefaultExportFolder = DefaultExportFolder.Trim(),
                RefreshContactsWhenOpened = RefreshContactsWhenOpened,
                ClearComparisonWhenLeaving = ClearComparisonWhenLeaving,
                ShowNoChangeResults = ShowNoChangeResults,
                RememberVisibleColumns = RememberVisibleColumns,
                ShowResourceCalendars = ShowResourceCalendars,
                IsNavigationSidebarVisible = IsNavigationSidebarVisible,
                CheckForUpdatesAutomatically = CheckForUpdatesAutomatically,
                DownloadUpdatesAutomatically = DownloadUpdatesAutomatically,
                ReceiveBetaUpdates = ReceiveBetaUpdates,
                UpdateCheckIntervalHours = Math.Clamp(UpdateCheckIntervalHours, 1, 168),
                LoggingLevel = LoggingLevel
            };

            // Write to a temporary file first, then atomically replace. This
            // reduces the chance of a partially written settings file if the
            // computer shuts down during a save.
            var temporaryPath = SettingsFilePath + ".new";

            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    settings,
                    _jsonOptions);
            }

            // Overwrites the previous settings file in a single move, so a reader sees either the
            // old file or the complete new one.
            File.Move(temporaryPath, SettingsFilePath, overwrite: true);
            // Permissions are tightened after the move, because the moved file is the one that now
            // sits at SettingsFilePath.
            RestrictSettingsPermissions();
            ApplicationLog.Configure(LoggingLevel);

            RefreshHeaderTitles();
            SettingsSaved?.Invoke(this, EventArgs.Empty);
            // Called on every successful save, so changes to the interval, auto-download or
            // channel take effect without waiting for a restart.
            WorkspaceAdminTools.Services.Updates.GitHubUpdateService.Instance.Start(
    CheckForUpdatesAutomatically,
    DownloadUpdatesAutomatically,
    UpdateCheckIntervalHours,
    ReceiveBetaUpdates ? WorkspaceAdminTools.Services.Updates.UpdateChannel.Beta : WorkspaceAdminTools.Services.Updates.UpdateChannel.Stable);
            if (showNotification)
                NotificationService.ShowSuccess("Settings saved", "Your changes were saved successfully.");
            StatusText = $"Settings saved successfully at {DateTime.Now:h:mm tt}.";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to save settings.";
            await DialogService.ShowAsync("Settings Error", exception.Message);
        }
    }

    [RelayCommand]
    private async Task ResetDefaults()
    {
        // Nothing changes unless the user confirms.
        var confirmed = await DialogService.ConfirmAsync(
            "Reset Settings?",
            "Are you sure you want to restore all application preferences to their defaults?",
            "Reset");

        if (!confirmed)
            return;

        DefaultExportFolder = Services.Demo.DemoIsolationGate.IsActive
            ? "/Demo Exports"
            : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "WorkspaceAdminTools Exports");

        RefreshContactsWhenOpened = true;
        ClearComparisonWhenLeaving = true;
        ShowNoChangeResults = true;
        RememberVisibleColumns = true;
        ShowResourceCalendars = true;
        IsNavigationSidebarVisible = true;
        CheckForUpdatesAutomatically = true;
        DownloadUpdatesAutomatically = true;
        ReceiveBetaUpdates = false;
        UpdateCheckIntervalHours = 12;
        LoggingLevel = "Standard";
        // In demo mode the name is reset to empty, which SaveCore accepts there and hands to the
        // demo coordinator.
        ApplicationName = Services.Demo.DemoIsolationGate.IsActive
            ? string.Empty
            : "WorkspaceAdminTools";

        // Goes through the normal save, including its toast. The status line is then replaced with
        // the reset message once the save returns.
        await Save();
        StatusText = "Default settings restored.";
    }

    [RelayCommand]
    private void ResetColumnPreferences()
    {
        // Takes effect only when result pages are reopened, as the status text tells the user.
        WorkspaceAdminTools.Services.Configuration.ColumnPreferenceService.Reset();
        StatusText = "Column preferences reset. Reopen result pages to restore default columns.";
        NotificationService.ShowSuccess(
            "Columns reset",
            "Default result columns will be used when pages are reopened.");
    }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // Demo mode never contacts the update service. It only reports that updates are disabled.
        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            UpdateStatus = "Software updates are disabled in the standalone Demo. Demo packages are updated separately from production WAT.";
            await DialogService.ShowAsync("Demo Mode", UpdateStatus);
            return;
        }

        // Prevents a second click from starting an overlapping check. The finally block clears the
        // flag whatever the outcome.
        if (IsCheckingForUpdates) return;
        try
        {
            IsCheckingForUpdates = true;
            // The channel is set from the checkbox before checking, so an unsaved Beta/Stable
            // choice still applies to this manual check.
            WorkspaceAdminTools.Services.Updates.GitHubUpdateService.Instance.SetChannel(
                ReceiveBetaUpdates ? WorkspaceAdminTools.Services.Updates.UpdateChannel.Beta : WorkspaceAdminTools.Services.Updates.UpdateChannel.Stable);
            UpdateStatus = "Checking " + (ReceiveBetaUpdates ? "Beta" : "Stable") + " updates…";
            var result = await WorkspaceAdminTools.Services.Updates.GitHubUpdateService.Instance
                .CheckAsync(force: true);
            UpdateStatus = result.Message;

            // There are three outcomes. With no update, the message is shown. With an update that
            // was not downloaded, the release link is shown for a manual download. With a
            // downloaded package, the user is asked whether to install and restart.
            if (!result.UpdateAvailable)
            {
                await DialogService.ShowAsync("Software Update", result.Message);
                return;
            }

            if (result.DownloadedPath is null)
            {
                await DialogService.ShowAsync(
                    "Update Available",
                    result.Message + "\n\nOpen the GitHub Releases page to download the appropriate package:\n" + result.ReleaseUrl);
                return;
            }

            var install = await DialogService.ConfirmAsync(
                "Update Ready",
                "Workspace Admin Tools " + result.LatestVersion + " is downloaded and verified.\n\nRestart WAT and install this update now?",
                "Restart and Update");

            if (install)
                await WorkspaceAdminTools.Services.Updates.InAppUpdateCoordinator
                    .BeginInstallAndRestartAsync(result.DownloadedPath);
        }
        catch (Exception ex)
        {
            UpdateStatus = "Update could not start. Your current application is unchanged.";
            await DialogService.ShowAsync("Software Update", ex.Message);
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    [RelayCommand]
    private async Task ClearApplicationLog()
    {
        var confirmed = await DialogService.ConfirmAsync(
            "Clear Application Log?",
            "Remove the local diagnostic log? Administrative history and the audit ledger will not be changed.",
            "Clear Log");

        if (!confirmed) return;

        try
        {
            // Truncates the log to zero length rather than deleting it, so the file stays where
            // ApplicationLog writes. If the file is missing, nothing happens.
            if (File.Exists(ApplicationLogPath))
                File.WriteAllText(ApplicationLogPath, string.Empty);

            StatusText = "Application log cleared. Administrative history was preserved.";
            NotificationService.ShowSuccess("Log cleared", "The diagnostic application log was cleared.");
        }
        catch (Exception exception)
        {
            await DialogService.ShowAsync("Could not Clear Log", exception.Message);
        }
    }

    [RelayCommand]
    private async Task VerifyAuditLedger()
    {
        // The result drives both the status line and the dialog title, which depends on IsValid.
        var result = await new WorkspaceAdminTools.Services.History.CommandAuditLedger(null, null).VerifyAsync();
        StatusText = result.Message;
        await DialogService.ShowAsync(result.IsValid ? "Audit Ledger Verified" : "Audit Ledger Warning", result.Message);
    }

    [RelayCommand]
    private void ExportDeploymentPackage()
    {
        StatusText = "Encrypted deployment export is ready for the next build phase.";
    }

    /// <summary>
    /// Starts the first protected organization request once and reuses that
    /// same task for later Settings commands.  This prevents a click from
    /// launching a second browser consent flow while credential discovery is
    /// still in progress.
    /// </summary>
    private Task GetOrStartAuthenticatedLoadAsync() =>
        _initialLoadTask ??= LoadAsync();

    /// <summary>
    /// Loads authenticated organization and credential state when Settings is
    /// opened. Application launch never calls this method.
    /// </summary>
    public async Task EnsureInitialLoadAsync()
    {
        // Only the first call does the load. Later calls await the same completed task and just
        // refresh the header.
        await GetOrStartAuthenticatedLoadAsync();
        RefreshHeaderTitles();
    }

    /// <summary>
    /// Refreshes managed organizations when an administrator explicitly chooses
    /// to connect/update Google access.
    /// </summary>
    public async Task RefreshOrganizationsAsync()
    {
        // After the one-time load, the organization list is refreshed again on every call, so
        // reconnecting access picks up changes.
        await GetOrStartAuthenticatedLoadAsync();
        await LoadOrganizationDefaultsAsync();
        RefreshHeaderTitles();
    }

    /// <summary>
    /// Saves the current values as they are, showing the usual success toast.
    /// </summary>
    public Task ApplyFirstLaunchSetupAsync() => Save();

    public async Task ApplyFirstLaunchSetupAsync(string applicationName)
    {
        if (string.IsNullOrWhiteSpace(applicationName))
        {
            // Rejects a blank name before anything is assigned, so the current name and the file
            // stay unchanged.
            throw new ArgumentException("An application name is required.", nameof(applicationName));
        }

        ApplicationName = applicationName.Trim();
        await Save();
    }


    private async Task LoadOrganizationDefaultsAsync()
    {
        // Awaited before Clear. If RefreshAsync throws, the existing list stays as it was.
        var context = await _organizationContext.RefreshAsync();
        Organizations.Clear();
        foreach (var organization in context.EnabledOrganizations)
            Organizations.Add(organization);
    }

    /// <summary>
    /// Catches every exception, so the cached task from GetOrStartAuthenticatedLoadAsync always
    /// completes without fault. A failed load is therefore not retried by later calls.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Organizations are refreshed before the settings file is read; a failure here is
            // logged and the saved preferences are still applied.
            try
            {
                await LoadOrganizationDefaultsAsync();
            }
            catch (Exception organizationException)
            {
                ApplicationLog.Error("Unable to refresh organizations.", organizationException);
            }

            // Demo mode applies the coordinator's name and switches automatic updates off without
            // opening any file. The update service is not started.
            if (Services.Demo.DemoIsolationGate.IsActive)
            {
                ApplicationName = Services.Demo.DemoExperienceCoordinator.ApplicationName;
                CheckForUpdatesAutomatically = false;
                DownloadUpdatesAutomatically = false;
                UpdateStatus = "Software updates are disabled in the standalone Demo.";
                StatusText = "Demo settings loaded from isolated in-memory state.";
                SettingsSaved?.Invoke(this, EventArgs.Empty);
                return;
            }

            // With no file, the constructor defaults stay in place and only the name is set.
            // Logging and the update service are not configured on this path.
            if (!File.Exists(SettingsFilePath))
            {
                UseDefaultApplicationName();
                StatusText = "Using default settings.";
                return;
            }

            await using var stream = File.OpenRead(SettingsFilePath);
            var settings = await JsonSerializer.DeserializeAsync<ApplicationSettings>(
                stream,
                _jsonOptions);

            // Deserialize returns null for a file whose JSON content is the literal null, which is
            // treated the same as a missing file.
            if (settings is null)
            {
                UseDefaultApplicationName();
                StatusText = "Using default settings.";
                return;
            }

            ApplicationName =
                string.IsNullOrWhiteSpace(settings.ApplicationName)
                    ? "WorkspaceAdminTools"
                    : settings.ApplicationName.Trim();

            // A blank saved folder keeps the default folder that the constructor set.
            if (!string.IsNullOrWhiteSpace(settings.DefaultExportFolder))
                DefaultExportFolder = settings.DefaultExportFolder;

            RefreshContactsWhenOpened = settings.RefreshContactsWhenOpened;
            ClearComparisonWhenLeaving = settings.ClearComparisonWhenLeaving;
            ShowNoChangeResults = settings.ShowNoChangeResults;
            RememberVisibleColumns = settings.RememberVisibleColumns;
            ShowResourceCalendars = settings.ShowResourceCalendars;
            IsNavigationSidebarVisible = settings.IsNavigationSidebarVisible;
            CheckForUpdatesAutomatically = settings.CheckForUpdatesAutomatically;
            DownloadUpdatesAutomatically = settings.DownloadUpdatesAutomatically;
            ReceiveBetaUpdates = settings.ReceiveBetaUpdates;
            // Clamped again because the file may have been edited by hand. For example, a saved 0
            // becomes 1.
            UpdateCheckIntervalHours = Math.Clamp(settings.UpdateCheckIntervalHours, 1, 168);
            // Only blank values fall back to "Standard". Any other stored string is applied as it
            // is.
            LoggingLevel = string.IsNullOrWhiteSpace(settings.LoggingLevel)
                ? "Standard"
                : settings.LoggingLevel;

            ApplicationLog.Configure(LoggingLevel);

            StatusText = "Settings loaded.";
            SettingsSaved?.Invoke(this, EventArgs.Empty);
            // Passes the loaded update preferences to the update service, with the channel chosen
            // by the beta flag.
            WorkspaceAdminTools.Services.Updates.GitHubUpdateService.Instance.Start(
    CheckForUpdatesAutomatically,
    DownloadUpdatesAutomatically,
    UpdateCheckIntervalHours,
    ReceiveBetaUpdates ? WorkspaceAdminTools.Services.Updates.UpdateChannel.Beta : WorkspaceAdminTools.Services.Updates.UpdateChannel.Stable);
        }
        catch (Exception exception)
        {
            ApplicationLog.Error("Unable to load application settings.", exception);
            StatusText = "Unable to load saved settings.";
            await DialogService.ShowAsync("Settings Error", exception.Message);
        }
    }

    /// <summary>
    /// HeaderApplicationTitle is computed, so it needs its own change notification whenever the
    /// name changes.
    /// </summary>
    partial void OnApplicationNameChanged(string value)
    {
        OnPropertyChanged(nameof(HeaderApplicationTitle));
    }

    /// <summary>
    /// Used after loads and saves so the header re-reads the title even when ApplicationName kept
    /// the same value.
    /// </summary>
    private void RefreshHeaderTitles()
    {
        OnPropertyChanged(nameof(HeaderApplicationTitle));
    }

    private void UseDefaultApplicationName()
    {
        ApplicationName = Services.Demo.DemoIsolationGate.IsActive
            ? Services.Demo.DemoExperienceCoordinator.ApplicationName
            : "WorkspaceAdminTools";
    }

    /// <summary>
    /// Limits the settings folder to owner read/write/execute and the file to owner read/write on
    /// non-Windows systems. Windows is skipped because Unix file modes are not supported there.
    /// </summary>
    private void RestrictSettingsPermissions()
    {
        if (OperatingSystem.IsWindows())
            return;

        try
        {
            // The path always has a parent folder, because it was built with Path.Combine under
            // the application-data directory.
            File.SetUnixFileMode(
                Path.GetDirectoryName(SettingsFilePath)!,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            File.SetUnixFileMode(
                SettingsFilePath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // File permission hardening is best effort and may be governed by
            // the local operating system or filesystem.
        }
    }
}

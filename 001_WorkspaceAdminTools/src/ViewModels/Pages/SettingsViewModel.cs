using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Updates;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly OrganizationProfileService _organizationService = new();
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    private Task? _initialLoadTask;

    public ObservableCollection<OrganizationProfile> Organizations { get; } = new();

    public ObservableCollection<string> LoggingOptions { get; } = new()
    {
        "Errors only",
        "Standard",
        "Detailed"
    };

    [ObservableProperty]
    public partial OrganizationProfile? DefaultSourceOrganization { get; set; }

    [ObservableProperty]
    public partial OrganizationProfile? DefaultDestinationOrganization { get; set; }

    [ObservableProperty]
    public partial string ApplicationName { get; set; } = "WorkspaceAdminTools";

    /// <summary>
    /// Takes the first word of the trimmed name as a prefix, after dropping a trailing "Workspace
    /// Admin Tools" in any case. For example, "Contoso Workspace Admin Tools" and "Contoso Ltd"
    /// both give "Contoso Workspace Admin Tools", while an empty or whitespace name gives
    /// "Workspace Admin Tools".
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

            // A null separator array splits on any whitespace, and RemoveEmptyEntries skips runs
            // of spaces, so FirstOrDefault returns null only when nothing is left.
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

    [ObservableProperty]
    public partial string DefaultExportFolder { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool RefreshContactsWhenOpened { get; set; } = true;

    [ObservableProperty]
    public partial bool ClearComparisonWhenLeaving { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowNoChangeResults { get; set; } = true;

    [ObservableProperty]
    public partial bool RememberVisibleColumns { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowResourceCalendars { get; set; } = true;

    [ObservableProperty]
    public partial bool IsNavigationSidebarVisible { get; set; } = true;

    [ObservableProperty]
    public partial bool CheckForUpdatesAutomatically { get; set; } = true;

    [ObservableProperty]
    public partial bool DownloadUpdatesAutomatically { get; set; } = true;

    [ObservableProperty]
    public partial int UpdateCheckIntervalHours { get; set; } = 12;

    [ObservableProperty]
    public partial string UpdateStatus { get; set; } = $"Installed version: {GitHubUpdateService.CurrentVersion}";

    [ObservableProperty]
    public partial bool IsCheckingForUpdates { get; set; }

    [ObservableProperty]
    public partial string LoggingLevel { get; set; } = "Standard";

    [ObservableProperty]
    public partial string StatusText { get; set; } =
        "Settings are saved locally on this computer.";

    public string SettingsFilePath { get; }

    public string HistoryDatabasePath { get; }

    public string NeverSyncFilePath { get; }

    public string ApplicationLogPath => Services.Demo.DemoIsolationGate.IsActive
        ? "/Demo Storage/logs/workspace-admin-tools-demo.log"
        : ApplicationLog.LogFilePath;

    public Func<Task>? UseRecoveryCodeAction { get; set; }

    public event EventHandler? SettingsSaved;

    public SettingsViewModel()
    {
        var isDemo = Services.Demo.DemoIsolationGate.IsActive;
        var settingsDirectory = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "WorkspaceAdminTools");

        // In demo mode nothing is created on disk; every path below is a display-only location
        // under "/Demo Storage".
        if (!isDemo) Directory.CreateDirectory(settingsDirectory);

        SettingsFilePath = isDemo
            ? "/Demo Storage/settings/settings.json"
            : Path.Combine(settingsDirectory, "settings.json");

        HistoryDatabasePath = isDemo
            ? "/Demo Storage/history/history.db"
            : Path.Combine(settingsDirectory, "history.db");

        NeverSyncFilePath = isDemo
            ? "/Demo Storage/policies/never-sync.json"
            : Path.Combine(settingsDirectory, "never-sync.json");

        DefaultExportFolder = isDemo
            ? "/Demo Exports"
            : Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory),
                "WorkspaceAdminTools Exports");

        if (isDemo) ApplicationName = Services.Demo.DemoExperienceCoordinator.ApplicationName;
        _initialLoadTask = null;
    }

    [RelayCommand]
    private Task Save() => SaveCore(showNotification: true);

    [RelayCommand]
    private Task UseRecoveryCode()
    {
        return UseRecoveryCodeAction?.Invoke() ?? Task.CompletedTask;
    }

    public Task SaveSilentlyAsync() => SaveCore(showNotification: false);

    /// <summary>
    /// Validation runs before anything else, so an invalid name or logging level returns without
    /// writing the file, reconfiguring the log or raising SettingsSaved. In demo mode the name may
    /// be empty, because reset clears it there.
    /// </summary>
    private async Task SaveCore(bool showNotification)
    {
        try
        {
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

            // Demo mode updates only the in-memory name and raises SettingsSaved; it never touches
            // the disk, the log configuration or the update service.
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

            var settingsDirectory = Path.GetDirectoryName(SettingsFilePath);

            if (!string.IsNullOrWhiteSpace(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
            }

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
                UpdateCheckIntervalHours = Math.Clamp(UpdateCheckIntervalHours, 1, 168),
                LoggingLevel = LoggingLevel
            };

            // Writing to a sibling ".new" file and then moving it over the real one means a
            // failure during serialization leaves the previous settings.json intact rather than a
            // truncated file.
            var temporaryPath =
                SettingsFilePath + ".new";

            await using (var stream =
                File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    settings,
                    _jsonOptions);
            }

            // The move happens only after the stream is disposed, so the whole JSON has been
            // written out before it replaces the existing file; overwrite: true is needed because
            // settings.json normally already exists.
            File.Move(
                temporaryPath,
                SettingsFilePath,
                overwrite: true);

            // Permissions are tightened after the move, because the move replaces the file and the
            // mode has to apply to the file now at SettingsFilePath.
            RestrictSettingsPermissions();

            // Log configuration, the header refresh, the SettingsSaved event and the
            // update-service restart only run once the file has been written successfully, so a
            // failed write leaves them unchanged.
            ApplicationLog.Configure(LoggingLevel);
            OnPropertyChanged(nameof(HeaderApplicationTitle));
            SettingsSaved?.Invoke(this, EventArgs.Empty);
            GitHubUpdateService.Instance.Start(CheckForUpdatesAutomatically, DownloadUpdatesAutomatically, UpdateCheckIntervalHours);
            if (showNotification)
            {
                NotificationService.ShowSuccess("Settings saved", "Your changes were saved successfully.");
            }
            StatusText =
                $"Settings saved successfully at " +
                $"{DateTime.Now:h:mm tt}.";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to save settings.";

            await DialogService.ShowAsync(
                "Settings Error",
                exception.Message);
        }
    }

    [RelayCommand]
    private async Task ResetDefaults()
    {
        if (!await DialogService.ConfirmAsync(
                "Reset Settings?",
                "Are you sure you want to restore all application preferences to their defaults?",
                "Reset"))
        {
            return;
        }

        DefaultExportFolder = Services.Demo.DemoIsolationGate.IsActive
            ? "/Demo Exports"
            : Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory),
            "WorkspaceAdminTools Exports");

        RefreshContactsWhenOpened = true;
        ClearComparisonWhenLeaving = true;
        ShowNoChangeResults = true;
        RememberVisibleColumns = true;
        ShowResourceCalendars = true;
        IsNavigationSidebarVisible = true;
        CheckForUpdatesAutomatically = true;
        DownloadUpdatesAutomatically = true;
        UpdateCheckIntervalHours = 12;
        LoggingLevel = "Standard";
        ApplicationName = Services.Demo.DemoIsolationGate.IsActive
            ? string.Empty
            : "WorkspaceAdminTools";

        // Reset goes through the same save path, so the restored defaults are persisted and
        // applied at once. If validation rejects them, the status message below still overwrites
        // the validation message.
        await Save();

        StatusText = "Default settings restored.";
    }

    [RelayCommand]
    private void ResetColumnPreferences()
    {
        ColumnPreferenceService.Reset();
        StatusText = "Column preferences reset. Reopen result pages to restore default columns.";
        NotificationService.ShowSuccess("Columns reset", "Default result columns will be used when pages are reopened.");
    }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            UpdateStatus = "Software updates are disabled in the standalone Demo. Demo packages are updated separately from production WAT.";
            await DialogService.ShowAsync("Demo Mode", UpdateStatus);
            return;
        }

        // Guards against a second check starting while one is running; the finally block clears
        // the flag on every exit, including the early returns.
        if (IsCheckingForUpdates) return;
        try
        {
            IsCheckingForUpdates = true;
            UpdateStatus = "Checking GitHub Releases…";
            var result = await GitHubUpdateService.Instance.CheckAsync(true);
            UpdateStatus = result.Message;

            if (!result.UpdateAvailable)
            {
                await DialogService.ShowAsync("Software Update", result.Message);
                return;
            }
            // An update with no downloaded package can only be offered as a link to the release
            // page; an installer can only be opened when a local path exists.
            if (result.DownloadedPath is null)
            {
                await DialogService.ShowAsync("Update Available", $"{result.Message}\n\nOpen the GitHub Releases page to download the appropriate package:\n{result.ReleaseUrl}");
                return;
            }
            if (await DialogService.ConfirmAsync("Update Ready to Install", GitHubUpdateService.InstallationInstructions(result.DownloadedPath, result.LatestVersion), "Open Installer"))
                GitHubUpdateService.OpenInstallerLocation(result.DownloadedPath);
        }
        finally { IsCheckingForUpdates = false; }
    }

    [RelayCommand]
    private async Task ClearApplicationLog()
    {
        if (!await DialogService.ConfirmAsync("Clear Application Log?", "Remove the local diagnostic log? Administrative history and the audit ledger will not be changed.", "Clear Log"))
        {
            return;
        }
        try
        {
            // The log is truncated to empty rather than deleted, so the path stays the same for
            // the logger. A missing file counts as already cleared.
            if (File.Exists(ApplicationLogPath))
                File.WriteAllText(ApplicationLogPath, string.Empty);
            StatusText = "Application log cleared. Administrative history was preserved.";
            NotificationService.ShowSuccess("Log cleared", "The diagnostic application log was cleared.");
        }
        catch (Exception exception) { await DialogService.ShowAsync("Could not Clear Log", exception.Message); }
    }

    [RelayCommand]
    private async Task VerifyAuditLedger()
    {
        var result = await new CommandAuditLedger(null, null).VerifyAsync();
        StatusText = result.Message;
        await DialogService.ShowAsync(result.IsValid ? "Audit Ledger Verified" : "Audit Ledger Warning", result.Message);
    }

    [RelayCommand]
    private void ExportDeploymentPackage()
    {
        StatusText =
            "Encrypted deployment export is ready for the next build phase.";
    }

    /// <summary>
    /// The first caller starts LoadAsync and stores its task; later callers await that same task,
    /// so settings and organizations load once per view model even when several pages ask for them
    /// at the same time.
    /// </summary>
    private Task GetOrStartAuthenticatedLoadAsync()
    {
        return _initialLoadTask ?? (_initialLoadTask = LoadAsync());
    }

    public async Task EnsureInitialLoadAsync()
    {
        await GetOrStartAuthenticatedLoadAsync();
        RefreshHeaderTitles();
    }

    /// <summary>
    /// Waits for the one-time initial load first, then always reloads the organization list, so
    /// calling this refreshes the organizations even when the initial load has already finished.
    /// </summary>
    public async Task RefreshOrganizationsAsync()
    {
        await GetOrStartAuthenticatedLoadAsync();
        await LoadOrganizationDefaultsAsync();
        RefreshHeaderTitles();
    }

    public async Task ApplyFirstLaunchSetupAsync(string applicationName)
    {
        if (string.IsNullOrWhiteSpace(applicationName))
        {
            throw new ArgumentException("An application name is required.", nameof(applicationName));
        }

        ApplicationName = applicationName.Trim();
        await Save();
    }

    private async Task LoadOrganizationDefaultsAsync()
    {
        var snapshot = await _organizationContext.RefreshAsync();
        Organizations.Clear();
        foreach (var organization in snapshot.EnabledOrganizations)
        {
            Organizations.Add(organization);
        }
    }

    /// <summary>
    /// Organizations are loaded before the settings file, so the list is filled even if reading or
    /// parsing settings.json later throws.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // A failed organization refresh is logged and the saved preferences are still applied.
            try
            {
                await LoadOrganizationDefaultsAsync();
            }
            catch (Exception organizationException)
            {
                ApplicationLog.Error("Unable to refresh organizations.", organizationException);
            }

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

            // A missing file and a file that deserializes to null (JSON "null") both fall back to
            // the defaults without raising SettingsSaved or starting the update service.
            if (!File.Exists(SettingsFilePath))
            {
                UseDefaultApplicationName();
                StatusText = "Using default settings.";

                return;
            }

            await using var stream =
                File.OpenRead(SettingsFilePath);

            var settings =
                await JsonSerializer
                    .DeserializeAsync<ApplicationSettings>(
                        stream,
                        _jsonOptions);

            if (settings is null)
            {
                UseDefaultApplicationName();
                StatusText = "Using default settings.";

                return;
            }

            // A blank stored name is replaced by the default, so a hand-edited file cannot leave
            // the header without a name.
            ApplicationName =
                string.IsNullOrWhiteSpace(settings.ApplicationName)
                    ? "WorkspaceAdminTools"
                    : settings.ApplicationName.Trim();

            // A blank export folder keeps the per-machine default worked out in the constructor
            // instead of clearing it.
            if (!string.IsNullOrWhiteSpace(settings.DefaultExportFolder))
            {
                DefaultExportFolder = settings.DefaultExportFolder;
            }

            RefreshContactsWhenOpened = settings.RefreshContactsWhenOpened;
            ClearComparisonWhenLeaving = settings.ClearComparisonWhenLeaving;
            ShowNoChangeResults = settings.ShowNoChangeResults;
            RememberVisibleColumns = settings.RememberVisibleColumns;
            ShowResourceCalendars = settings.ShowResourceCalendars;
            IsNavigationSidebarVisible = settings.IsNavigationSidebarVisible;
            CheckForUpdatesAutomatically = settings.CheckForUpdatesAutomatically;
            DownloadUpdatesAutomatically = settings.DownloadUpdatesAutomatically;
            UpdateCheckIntervalHours = Math.Clamp(settings.UpdateCheckIntervalHours, 1, 168);
            // The stored level is not checked against LoggingOptions here. An unknown value is
            // still passed to ApplicationLog.Configure, and the next save will reject it until
            // another option is chosen.
            LoggingLevel = string.IsNullOrWhiteSpace(settings.LoggingLevel) ? "Standard" : settings.LoggingLevel;
            ApplicationLog.Configure(LoggingLevel);

            StatusText = "Settings loaded.";
            SettingsSaved?.Invoke(this, EventArgs.Empty);
            // Demo mode has already returned earlier, so in practice only the update-service
            // branch runs here.
            if (!Services.Demo.DemoIsolationGate.IsActive)
            {
                GitHubUpdateService.Instance.Start(CheckForUpdatesAutomatically, DownloadUpdatesAutomatically, UpdateCheckIntervalHours);
            }
            else
            {
                CheckForUpdatesAutomatically = false;
                DownloadUpdatesAutomatically = false;
                UpdateStatus = "Software updates are disabled in the standalone Demo.";
            }
        }
        catch (Exception exception)
        {
            ApplicationLog.Error("Unable to load application settings.", exception);
            StatusText = "Unable to load saved settings.";

            await DialogService.ShowAsync(
                "Settings Error",
                exception.Message);
        }
    }

    /// <summary>
    /// HeaderApplicationTitle is computed from ApplicationName, so it has to be raised by hand
    /// whenever the name changes.
    /// </summary>
    partial void OnApplicationNameChanged(string value)
    {
        OnPropertyChanged(nameof(HeaderApplicationTitle));
    }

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

    private void RestrictSettingsPermissions()
    {
        // Unix file modes are not applied on Windows, so this returns early there. On other
        // systems the folder becomes owner-only (rwx) and the file owner read/write; any failure
        // is ignored so that saving still succeeds.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            File.SetUnixFileMode(Path.GetDirectoryName(SettingsFilePath)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(SettingsFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }
}

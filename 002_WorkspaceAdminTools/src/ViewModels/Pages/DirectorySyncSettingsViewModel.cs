using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Directory Sync default settings view model.
/// </summary>
public sealed partial class DirectorySyncSettingsViewModel : ViewModelBase
{
    private readonly SettingsViewModel _settings;
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;

    /// <summary>
    /// Creates a new instance of the <see cref="DirectorySyncSettingsViewModel"/> class.
    /// </summary>
    public DirectorySyncSettingsViewModel(SettingsViewModel settings)
    {
        // The settings view model is required because every load and save reads or writes through
        // it.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Gets the available organizations.
    /// </summary>
    public ObservableCollection<OrganizationProfile> Organizations { get; } = [];

    /// <summary>
    /// Gets or sets the default source organization.
    /// </summary>
    [ObservableProperty] private OrganizationProfile? _defaultSourceOrganization;

    /// <summary>
    /// Gets or sets the default destination organization.
    /// </summary>
    [ObservableProperty] private OrganizationProfile? _defaultDestinationOrganization;

    /// <summary>
    /// Gets or sets the default export folder.
    /// </summary>
    [ObservableProperty] private string _defaultExportFolder = string.Empty;

    /// <summary>
    /// Gets or sets whether contacts should refresh when the workflow opens.
    /// </summary>
    [ObservableProperty] private bool _refreshContactsWhenOpened = true;

    /// <summary>
    /// Gets or sets whether comparison output should clear when leaving the workflow.
    /// </summary>
    [ObservableProperty] private bool _clearComparisonWhenLeaving = true;

    /// <summary>
    /// Gets or sets whether no-change results should be shown.
    /// </summary>
    [ObservableProperty] private bool _showNoChangeResults = true;

    /// <summary>
    /// Gets or sets whether column visibility should be remembered.
    /// </summary>
    [ObservableProperty] private bool _rememberVisibleColumns = true;

    /// <summary>
    /// Gets or sets the status text.
    /// </summary>
    [ObservableProperty] private string _statusText = "Directory Sync settings use the WAT settings and organization store.";

    /// <summary>
    /// Refreshes organizations and settings.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Settings organizations are refreshed first so the context refresh and the values read
        // below reflect the same reload.
        await _settings.RefreshOrganizationsAsync();
        var context = await _context.RefreshAsync();

        // The collection is cleared and refilled in place rather than replaced, because the
        // property is get-only and bound views keep this instance.
        Organizations.Clear();
        foreach (var item in context.DirectorySyncOrganizations)
        {
            Organizations.Add(item);
        }

        // Defaults are matched by Id against the freshly loaded list so the selected items are the
        // same instances the picker holds; a stored default missing from the list, or none stored,
        // leaves the selection null.
        DefaultSourceOrganization = context.DirectorySyncOrganizations.FirstOrDefault(item => item.Id == context.DefaultSourceOrganization?.Id);
        DefaultDestinationOrganization = context.DirectorySyncOrganizations.FirstOrDefault(item => item.Id == context.DefaultDestinationOrganization?.Id);

        DefaultExportFolder = _settings.DefaultExportFolder;
        RefreshContactsWhenOpened = _settings.RefreshContactsWhenOpened;
        ClearComparisonWhenLeaving = _settings.ClearComparisonWhenLeaving;
        ShowNoChangeResults = _settings.ShowNoChangeResults;
        RememberVisibleColumns = _settings.RememberVisibleColumns;
        StatusText = "Directory Sync settings loaded.";
    }

    /// <summary>
    /// Saves Directory Sync settings.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Both defaults are required; saving stops with a dialog and nothing is written when
        // either is missing.
        if (DefaultSourceOrganization is null || DefaultDestinationOrganization is null)
        {
            await DialogService.ShowAsync("Directory Sync Settings", "Choose both a default source and destination organization.");
            return;
        }

        // Comparison is by Id, not by reference, so two distinct profile objects for the same
        // organization are still rejected.
        if (DefaultSourceOrganization.Id == DefaultDestinationOrganization.Id)
        {
            await DialogService.ShowAsync("Directory Sync Settings", "Source and destination must be different organizations.");
            return;
        }

        // The organization store is updated before the settings object, so a failure here leaves
        // both settings unchanged.
        await _context.SetDefaultsAsync(DefaultSourceOrganization, DefaultDestinationOrganization);

        _settings.DefaultSourceOrganization = DefaultSourceOrganization;
        _settings.DefaultDestinationOrganization = DefaultDestinationOrganization;
        // Whitespace around the folder is dropped before saving; a null folder is stored as an
        // empty string.
        _settings.DefaultExportFolder = DefaultExportFolder?.Trim() ?? string.Empty;
        _settings.RefreshContactsWhenOpened = RefreshContactsWhenOpened;
        _settings.ClearComparisonWhenLeaving = ClearComparisonWhenLeaving;
        _settings.ShowNoChangeResults = ShowNoChangeResults;
        _settings.RememberVisibleColumns = RememberVisibleColumns;
        await _settings.SaveSilentlyAsync();

        // The time uses the local clock in a 12-hour format, for example "3:05 PM".
        StatusText = $"Directory Sync settings saved at {DateTime.Now:h:mm tt}.";
        NotificationService.ShowSuccess("Directory Sync settings saved", "Directory Sync preferences were saved in WAT.");
    }

    /// <summary>
    /// Restores the default export folder.
    /// </summary>
    [RelayCommand]
    private void UseDefaultExportFolder()
    {
        // Builds a fixed folder name under the current user's desktop; the folder is not created
        // here.
        DefaultExportFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "WorkspaceAdminTools Directory Sync Exports");
    }
}

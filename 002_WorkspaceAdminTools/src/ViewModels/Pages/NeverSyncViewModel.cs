/*
 * Shows and edits a shared list of excluded email addresses, held in Entries and loaded and saved
 * through NeverSyncService. The list reloads at construction, on the Refresh command, after a
 * failed save, and whenever NeverSyncService raises Changed. Adding or removing changes Entries
 * locally, and then the whole collection is saved. StatusText reports the count and the resolved
 * organizations, or the kind of failure.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.NeverSync;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class NeverSyncViewModel : ViewModelBase
{
    public ObservableCollection<NeverSyncEntry> Entries { get; } = new();

    [ObservableProperty]
    private NeverSyncEntry? _selectedEntry;

    [ObservableProperty]
    private string _newEmail = string.Empty;

    [ObservableProperty]
    private string _newReason = string.Empty;

    [ObservableProperty]
    private string _statusText = "Loading exclusions...";

    private readonly NeverSyncService _service = new();
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;

    public NeverSyncViewModel()
    {
        // The event is static, so a save through any NeverSyncService instance reloads this list;
        // the first load is started without being awaited.
        NeverSyncService.Changed += OnNeverSyncChanged;
        _ = RefreshAsync();
    }

    private void OnNeverSyncChanged(object? sender, EventArgs e)
    {
        // The reload is posted to the Avalonia UI thread because Entries and StatusText are bound
        // to the view.
        Dispatcher.UIThread.Post(async () => await RefreshAsync());
    }

    public async Task RefreshAsync(bool showErrors = false)
    {
        try
        {
            // The list is emptied before the load is awaited, so it is blank while loading, and
            // every failure path below clears it again.
            Entries.Clear();

            foreach (var entry in await _service.LoadAsync())
            {
                Entries.Add(entry);
            }

            var organizationNames = _service.GetResolvedOrganizationNames();
            // For example, 3 entries and one organization named Acme give "3 excluded addresses ·
            // Acme."; with two or more organizations only the count is named.
            var organizationText = organizationNames.Count switch
            {
                0 => string.Empty,
                1 => $" · {organizationNames[0]}",
                _ => $" · Shared across {organizationNames.Count} Directory Sync organizations"
            };

            StatusText = $"{Entries.Count:N0} excluded addresses{organizationText}.";
        }
        catch (Exception ex) when (
            ex is Services.Cloud.CloudAccessDeniedException ||
            ex is UnauthorizedAccessException ||
            ex.Message.Contains("permissions for this organization have changed", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase))
        {
            // Access problems are recognised by exception type or message text and get a fixed
            // status line with no dialog, even when showErrors is true.
            Entries.Clear();
            StatusText = "Unable to access the shared Never Sync list.";
        }
        catch (Exception ex)
        {
            Entries.Clear();

            if (ex.Message.Contains("No authorized Directory Sync organizations are available", StringComparison.OrdinalIgnoreCase))
            {
                StatusText = "Waiting for Directory Sync organizations...";
                return;
            }

            StatusText = "Unable to load exclusions.";

            // Only the Refresh command passes true; the other reloads report errors in the status
            // line alone.
            if (showErrors)
            {
                await DialogService.ShowAsync("Never Sync List Error", ex.Message);
            }
        }
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await RefreshAsync(showErrors: true);
    }

    [RelayCommand]
    private async Task AddEntry()
    {
        var email = NewEmail.Trim();

        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            await DialogService.ShowAsync("Invalid Email", "Enter a valid email address.");
            return;
        }

        // Duplicates are checked case-insensitively against the entries now loaded.
        if (Entries.Any(entry =>
                string.Equals(entry.Email, email, StringComparison.OrdinalIgnoreCase)))
        {
            await DialogService.ShowAsync(
                "Already Excluded",
                $"{email} is already on the Never Sync list.");

            return;
        }

        // The whole collection is saved after adding, so the new entry appears locally before the
        // save completes; the input boxes are cleared only once the save succeeds.
        Entries.Add(new NeverSyncEntry
        {
            Email = email,
            Reason = NewReason.Trim(),
            AddedAt = DateTimeOffset.Now
        });

        if (!await SaveEntriesAsync())
            return;

        NewEmail = string.Empty;
        NewReason = string.Empty;
    }

    [RelayCommand]
    private async Task RemoveSelected()
    {
        if (SelectedEntry == null)
        {
            await DialogService.ShowAsync(
                "Nothing Selected",
                "Select an address to remove.");

            return;
        }

        // If the save fails, SaveEntriesAsync reloads the list and the removed address reappears.
        Entries.Remove(SelectedEntry);
        SelectedEntry = null;

        await SaveEntriesAsync();
    }

    /// <summary>
    /// A failed save is reported and the list is reloaded, so it shows what the shared list holds
    /// rather than the unsaved local change.
    /// </summary>
    private async Task<bool> SaveEntriesAsync()
    {
        try
        {
            await _service.SaveAsync(Entries);
            return true;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Never Sync List Error", ex.Message);
            // Called without showErrors, so if this reload also fails, only the status line
            // reports it.
            await RefreshAsync();
            return false;
        }
    }
}

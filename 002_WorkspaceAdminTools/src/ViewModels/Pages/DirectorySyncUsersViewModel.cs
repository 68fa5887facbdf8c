/*
 * Lists the directory users of one chosen organization and lets an administrator filter them,
 * check them, and add them to or remove them from the Never Sync list, one at a time or in bulk.
 * RefreshUsers loads users through a connector for the selected organization and reads the saved
 * Never Sync emails. It also fetches shared contacts from every other directory-sync organization
 * to mark who is synced, then stores the results in _allUsers. ApplyFilter rebuilds FilteredUsers
 * from _allUsers whenever a filter, department choice or Never Sync flag changes. CheckedCount
 * decides whether the single-user or bulk panel applies, and changing the organization discards
 * everything loaded until the next refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.NeverSync;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class DirectorySyncUsersViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context whose Current snapshot supplies both the organization choices and the
    /// destinations checked during a refresh.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// Builds a connector for the source organization and one for each destination organization on
    /// every refresh.
    /// </summary>
    private readonly DirectorySyncConnectorManager _connectorManager = new();
    private readonly ConfigurationService _configurationService = new();

    /// <summary>
    /// Loads and saves the Never Sync list; its static Changed event is handled separately in the
    /// constructor.
    /// </summary>
    private readonly NeverSyncService _neverSyncService = new();
    /// <summary>
    /// Every loaded user, whatever the filters. Check state and bulk actions read from here, so
    /// checked users hidden by a filter still count and are still acted on.
    /// </summary>
    private readonly List<SelectableUser> _allUsers = new();
    public ObservableCollection<string> OrganizationOptions { get; } = new();
    public ObservableCollection<DepartmentFilterOption> DepartmentOptions { get; } = new();
    /// <summary>
    /// These strings are matched literally by the switch expressions in ApplyFilter and reset by
    /// ClearFilters, so a change to any text must be made in all three places.
    /// </summary>
    public ObservableCollection<string> NeverSyncFilterOptions { get; } =
    [
        "All Never Sync states",
        "Never Sync only",
        "Eligible to sync only"
    ];

    /// <summary>
    /// "Not synced only" excludes users whose status could not be verified. A synced user with a
    /// failed destination matches both "Synced only" and "Unable to verify only".
    /// </summary>
    public ObservableCollection<string> SyncStatusOptions { get; } =
    [
        "All sync statuses",
        "Synced only",
        "Not synced only",
        "Unable to verify only"
    ];

    public ObservableCollection<string> AccountStatusOptions { get; } =
    [
        "All accounts",
        "Active only",
        "Suspended only"
    ];

    /// <summary>
    /// Holds the same SelectableUser instances as _allUsers, so checking a row here changes the
    /// master list too.
    /// </summary>
    public ObservableCollection<SelectableUser> FilteredUsers { get; } = new();

    /// <summary>
    /// Display name, not an id. ResolveSelectedOrganization matches it case-insensitively, and any
    /// real change clears the loaded users through OnSelectedOrganizationChanged.
    /// </summary>
    [ObservableProperty]
    private string _selectedOrganization = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedAccountStatus = "All accounts";

    [ObservableProperty]
    private string _selectedNeverSyncFilter = "All Never Sync states";

    [ObservableProperty]
    private string _selectedSyncStatus = "All sync statuses";

    [ObservableProperty]
    private string _statusText = "Select an organization and click Refresh users.";

    /// <summary>
    /// Set by the grid binding, by UpdateCheckedCount when exactly one user is checked, and
    /// restored by ApplyFilter after it refills the list.
    /// </summary>
    [ObservableProperty]
    private SelectableUser? _selectedUser;

    /// <summary>
    /// Blocks a second RefreshUsers from starting while one is still awaiting remote calls.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Counted over _allUsers by UpdateCheckedCount; OnCheckedCountChanged re-raises every property
    /// derived from it.
    /// </summary>
    [ObservableProperty]
    private int _checkedCount;

    /// <summary>
    /// Used as the reason for every entry created by a bulk add, and emptied after each bulk action
    /// or ClearChecks.
    /// </summary>
    [ObservableProperty]
    private string _bulkReason = string.Empty;

    /// <summary>
    /// One checked user still counts as a single selection. With 1 checked, HasBulkSelection is
    /// false and ShowUserDetails is true; with 2, the values swap.
    /// </summary>
    public bool HasBulkSelection => CheckedCount >= 2;

    public bool ShowUserDetails => CheckedCount < 2;

    public bool HasSelectedUser => SelectedUser is not null;

    public bool CanViewUserDetails => SelectedUser is not null && !HasBulkSelection;
    public bool HasSelectedUserDetails => ShowUserDetails && SelectedUser is not null;

    public bool ShowEmptyUserDetails => ShowUserDetails && SelectedUser is null;

    /// <summary>
    /// Scans _allUsers on every read. With 3 checked users of whom 2 are Never Sync, it returns
    /// false, so the labels offer "Add". ApplyCheckedNeverSync takes its remove branch under the
    /// same test, so the label matches the action.
    /// </summary>
    public bool AllCheckedAreNeverSync
    {
        get
        {
            List<SelectableUser> selected = _allUsers.Where(user => user.IsChecked).ToList();

            return selected.Count >= 2 &&
                   selected.All(user => user.IsNeverSync);
        }
    }

    public string BulkNeverSyncHeading => AllCheckedAreNeverSync
        ? "Remove from Never Sync"
        : "Add to Never Sync";

    public string BulkNeverSyncButtonText => AllCheckedAreNeverSync
        ? "Remove checked users"
        : "Add checked users";

    /// <summary>
    /// With no selected user, the null-conditional yields null, which is not true, so the text
    /// falls back to "Add to Never Sync".
    /// </summary>
    public string SingleNeverSyncButtonText =>
        SelectedUser?.IsNeverSync == true
            ? "Remove from Never Sync"
            : "Add to Never Sync";

    /// <summary>
    /// Two or more chosen departments collapse to a count; for example, Sales, Legal and IT read "3
    /// departments".
    /// </summary>
    public string DepartmentFilterSummary
    {
        get
        {
            List<string> selectedDepartments = DepartmentOptions
                .Where(option => option.IsSelected)
                .Select(option => option.Name)
                .ToList();

            return selectedDepartments.Count switch
            {
                0 => "All departments",
                1 => selectedDepartments[0],
                _ => $"{selectedDepartments.Count} departments"
            };
        }
    }
    /// <summary>
    /// Both handlers post their work to the Avalonia UI thread because it changes bound collections
    /// and properties.
    /// </summary>
    public DirectorySyncUsersViewModel()
    {
        NeverSyncService.Changed += OnNeverSyncChanged;
        _organizationContext.ContextChanged += (_, eventArgs) =>
            Dispatcher.UIThread.Post(() => ApplyOrganizationOptions(eventArgs.Snapshot));
    }

    /// <summary>
    /// After the flags are reloaded, the computed labels are raised by hand. They depend on each
    /// user's IsNeverSync, which this view model does not otherwise observe.
    /// </summary>
    private void OnNeverSyncChanged(
        object? sender,
        EventArgs e)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await RefreshNeverSyncFlagsAsync();
            OnPropertyChanged(nameof(SingleNeverSyncButtonText));
            OnPropertyChanged(nameof(AllCheckedAreNeverSync));
            OnPropertyChanged(nameof(BulkNeverSyncHeading));
            OnPropertyChanged(nameof(BulkNeverSyncButtonText));
        });
    }

    /// <summary>
    /// Handed to every DepartmentFilterOption as its callback, so toggling one department refreshes
    /// the summary and the filtered list.
    /// </summary>
    private void OnDepartmentSelectionChanged()
    {
        OnPropertyChanged(nameof(DepartmentFilterSummary));
        ApplyFilter();
    }
    /// <summary>
    /// Handed to every SelectableUser as its callback. When exactly one user is checked, that user
    /// becomes SelectedUser so the details panel shows them; with 0 or 2+ checked, SelectedUser is
    /// left unchanged.
    /// </summary>
    private void UpdateCheckedCount()
    {
        List<SelectableUser> checkedUsers = _allUsers
            .Where(user => user.IsChecked)
            .ToList();

        CheckedCount = checkedUsers.Count;

        if (checkedUsers.Count == 1)
        {
            SelectedUser = checkedUsers[0];
        }
    }

    /// <summary>
    /// Captures the chosen department names before the options are rebuilt, so choices survive a
    /// reload when the department still exists, compared case-insensitively.
    /// </summary>
    private void RefreshDepartmentOptions()
    {
        HashSet<string> selectedDepartments = DepartmentOptions
            .Where(option => option.IsSelected)
            .Select(option => option.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Names are trimmed, blanks are dropped and case-insensitive duplicates keep their first
        // spelling. For example, "Sales", " sales " and "" produce a single "Sales" option.
        List<string> departments = _allUsers
            .Select(user => user.Department?.Trim() ?? string.Empty)
            .Where(department => !string.IsNullOrWhiteSpace(department))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(department => department)
            .ToList();

        // Options are replaced with new objects, so any reference to an old option stops affecting
        // the filter.
        DepartmentOptions.Clear();

        foreach (string department in departments)
        {
            DepartmentOptions.Add(new DepartmentFilterOption(department, OnDepartmentSelectionChanged)
            {
                IsSelected = selectedDepartments.Contains(department)
            });
        }

        OnPropertyChanged(nameof(DepartmentFilterSummary));
    }
    /// <summary>
    /// Updates the flags on the loaded objects in place rather than reloading users, then refilters
    /// because the Never Sync filter reads those flags.
    /// </summary>
    private async Task RefreshNeverSyncFlagsAsync()
    {
        HashSet<string> neverSyncEmails =
            await _neverSyncService.LoadEmailSetAsync();

        foreach (SelectableUser user in _allUsers)
        {
            user.IsNeverSync = neverSyncEmails.Contains(user.Email);
        }

        ApplyFilter();
    }

    private async Task RefreshOrganizationOptionsAsync()
    {
        OrganizationContextSnapshot context = await _organizationContext.RefreshAsync();
        ApplyOrganizationOptions(context);
    }

    /// <summary>
    /// Keeps the current choice when the new list still contains that exact name, so loaded users
    /// are not cleared. Otherwise it falls back to the default source organization, then the first
    /// name alphabetically, then empty. Assigning an unchanged value does not raise
    /// OnSelectedOrganizationChanged.
    /// </summary>
    private void ApplyOrganizationOptions(OrganizationContextSnapshot context)
    {
        string previousSelection = SelectedOrganization;
        OrganizationOptions.Clear();

        foreach (OrganizationProfile organization in context.DirectorySyncOrganizations.OrderBy(item => item.DisplayName))
        {
            OrganizationOptions.Add(organization.DisplayName);
        }

        if (!string.IsNullOrWhiteSpace(previousSelection) && OrganizationOptions.Contains(previousSelection))
        {
            SelectedOrganization = previousSelection;
            return;
        }

        OrganizationProfile? sourceOrganization = context.DirectorySyncOrganizations
            .FirstOrDefault(item => item.Id == context.DefaultSourceOrganization?.Id);
        SelectedOrganization = sourceOrganization?.DisplayName ?? OrganizationOptions.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Trims the selection and looks it up case-insensitively in the current snapshot; it returns
    /// null when the selection is blank or no longer matches any organization.
    /// </summary>
    private OrganizationProfile? ResolveSelectedOrganization()
    {
        string selected = SelectedOrganization?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(selected))
        {
            return null;
        }

        return _organizationContext.Current.DirectorySyncOrganizations.FirstOrDefault(item =>
            string.Equals(item.DisplayName, selected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs the whole load: resolve the source, read its users and the Never Sync emails, probe
    /// every destination, then rebuild _allUsers, departments, the filter and the checked count.
    /// Any exception is reported in a dialog, and IsBusy is always released in finally.
    /// </summary>
    [RelayCommand]
    public async Task RefreshUsers()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;

            // An empty context means no organizations have been loaded yet, so they are fetched
            // before a selection is resolved.
            if (_organizationContext.Current.DirectorySyncOrganizations.Count == 0)
            {
                await RefreshOrganizationOptionsAsync();
            }

            OrganizationProfile? organization = ResolveSelectedOrganization();
            // Returning here still passes through finally, so IsBusy is reset.
            if (organization is null)
            {
                StatusText = "Select an organization.";
                await DialogService.ShowAsync(
                    "Organization Required",
                    "Select an enabled organization before refreshing users.");
                return;
            }

            StatusText = $"Loading {organization.DisplayName} users...";

            Core.Connectors.IOrganizationConnector connector = await _connectorManager.CreateConnectorAsync(organization);
            IReadOnlyList<DirectoryUser> users = await connector.GetUsersAsync();

            HashSet<string> neverSyncEmails =
                await _neverSyncService.LoadEmailSetAsync();

            var syncedDestinations = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            int destinationChecks = 0;
            int successfulDestinationChecks = 0;
            var failedDestinationNames = new List<string>();
            // Every directory-sync organization other than the source is treated as a destination.
            // A failure in one is caught so the remaining destinations are still checked.
            foreach (OrganizationProfile destination in _organizationContext.Current.DirectorySyncOrganizations.Where(item => item.Id != organization.Id))
            {
                destinationChecks++;

                try
                {
                    Core.Connectors.IOrganizationConnector destinationConnector = await _connectorManager.CreateConnectorAsync(destination);
                    IReadOnlyList<SharedContact> destinationContacts = await destinationConnector.GetSharedContactsAsync();
                    // Counted only after the contacts have been fetched, so a connector or fetch
                    // failure leaves the count short and marks verification as failed.
                    successfulDestinationChecks++;

                    foreach (SharedContact contact in destinationContacts)
                    {
                        if (string.IsNullOrWhiteSpace(contact.Email))
                        {
                            continue;
                        }

                        string email = contact.Email.Trim();
                        if (!syncedDestinations.TryGetValue(
                            email,
                            out List<string>? destinationNames))
                        {
                            destinationNames = new List<string>();
                            syncedDestinations[email] = destinationNames;
                        }

                        // A name is appended for every matching contact, so a destination holding
                        // the same email twice appears twice; the later Distinct removes the
                        // repeat.
                        destinationNames.Add(destination.DisplayName);
                    }
                }
                catch
                {
                    // The failure is recorded by name only; the exception itself is discarded and
                    // does not stop the refresh.
                    failedDestinationNames.Add(destination.DisplayName);
                }
            }

            // The old list is replaced only after every remote call has finished. If loading the
            // source users throws, the previous users stay.
            _allUsers.Clear();

            foreach (DirectoryUser user in users)
            {
                // SyncStatusVerificationFailed has the same value for every user: it is true
                // whenever any destination check failed, even for users found elsewhere.
                var selectableUser = new SelectableUser(user, UpdateCheckedCount)
                {
                    IsNeverSync = neverSyncEmails.Contains(user.Email),
                    IsSynced = syncedDestinations.TryGetValue(user.Email, out List<string>? destinations)
                        && destinations.Count > 0,
                    SyncStatusVerificationFailed = destinationChecks > 0
                        && successfulDestinationChecks < destinationChecks
                };

                string syncedToNames = selectableUser.IsSynced
                    ? string.Join(", ", syncedDestinations[user.Email]
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name))
                    : string.Empty;
                string failedToNames = string.Join(", ", failedDestinationNames
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name));
                // For example, a user synced to B and C with D failing reads "Synced to B, C;
                // unable to verify D". With no other organizations the text is "No destination
                // configured"; otherwise an unmatched user reads "Not synced".
                selectableUser.SyncStatus = selectableUser.IsSynced
                    ? string.IsNullOrWhiteSpace(failedToNames)
                        ? $"Synced to {syncedToNames}"
                        : $"Synced to {syncedToNames}; unable to verify {failedToNames}"
                    : selectableUser.SyncStatusVerificationFailed
                        ? $"Unable to verify {failedToNames}"
                        : destinationChecks == 0
                            ? "No destination configured"
                            : "Not synced";

                _allUsers.Add(selectableUser);
            }

            // Departments are rebuilt before filtering because ApplyFilter reads
            // DepartmentOptions. UpdateCheckedCount runs last so the count reflects the new,
            // unchecked objects.
            RefreshDepartmentOptions();
            ApplyFilter();
            UpdateCheckedCount();

            // Overwrites the "Showing" text that ApplyFilter has just set.
            StatusText =
                $"Loaded {_allUsers.Count:N0} {organization.DisplayName} users.";
        }
        catch (Exception exception)
        {
            // Reached for any failure in the source connector, the user fetch or the Never Sync
            // load; failures from destinations never get here.
            StatusText = "User loading failed.";

            await DialogService.ShowAsync(
                "Unable to Load Users",
                exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleSelectedNeverSync()
    {
        // Captured in a local because the awaits and ApplyFilter below can change or clear
        // SelectedUser.
        SelectableUser? selectedUser = SelectedUser;

        if (selectedUser is null)
        {
            await DialogService.ShowAsync(
                "No User Selected",
                "Select a user first.");

            return;
        }

        // The saved list is reloaded instead of trusting the user's IsNeverSync flag, and the
        // user's email is matched case-insensitively.
        IReadOnlyList<NeverSyncEntry> currentEntries =
            await _neverSyncService.LoadAsync();

        var entries = currentEntries.ToList();

        NeverSyncEntry? existingEntry = entries.FirstOrDefault(entry =>
            string.Equals(
                entry.Email,
                selectedUser.Email,
                StringComparison.OrdinalIgnoreCase));

        if (existingEntry is not null)
        {
            bool confirmRemove = await DialogService.ConfirmAsync(
                "Remove from Never Sync?",
                $"Are you sure you want to remove {selectedUser.DisplayName} " +
                $"({selectedUser.Email}) from the Never Sync list?",
                "Remove");

            if (!confirmRemove)
            {
                return;
            }

            // Removes only the first matching entry object.
            entries.Remove(existingEntry);
            await _neverSyncService.SaveAsync(entries);

            selectedUser.IsNeverSync = false;
            // Raised by hand because changing a user's flag does not notify this view model.
            OnPropertyChanged(nameof(SingleNeverSyncButtonText));

            // Under a Never Sync filter, the user may drop out of the list here, and SelectedUser
            // then becomes null.
            ApplyFilter();

            await DialogService.ShowAsync(
                "Removed from Never Sync",
                $"{selectedUser.Email} is now eligible for synchronization.");

            return;
        }

        // A null reason means the prompt was cancelled, so nothing is saved.
        string? reason = await DialogService.PromptForNeverSyncReasonAsync(1);

        if (reason is null)
        {
            return;
        }

        bool confirmAdd = await DialogService.ConfirmAsync(
            "Add to Never Sync?",
            $"Are you sure you want to exclude {selectedUser.DisplayName} " +
            $"({selectedUser.Email}) from synchronization?",
            "Add");

        if (!confirmAdd)
        {
            return;
        }

        entries.Add(new NeverSyncEntry
        {
            Email = selectedUser.Email,
            Reason = reason.Trim(),
            AddedAt = DateTimeOffset.Now
        });

        await _neverSyncService.SaveAsync(entries);

        selectedUser.IsNeverSync = true;
        OnPropertyChanged(nameof(SingleNeverSyncButtonText));

        ApplyFilter();

        await DialogService.ShowAsync(
            "Added to Never Sync",
            $"{selectedUser.Email} will be excluded from synchronization.");
    }
    /// <summary>
    /// Needs at least two checked users, taken from _allUsers so users hidden by a filter are
    /// included. If all are Never Sync they are removed; otherwise only those not yet flagged are
    /// added.
    /// </summary>
    [RelayCommand]
    private async Task ApplyCheckedNeverSync()
    {
        List<SelectableUser> selected = _allUsers
            .Where(user => user.IsChecked)
            .ToList();

        if (selected.Count < 2)
        {
            await DialogService.ShowAsync(
                "Select Multiple Users",
                "Check at least two users for a bulk update.");

            return;
        }

        IReadOnlyList<NeverSyncEntry> currentEntries =
            await _neverSyncService.LoadAsync();

        var entries = currentEntries.ToList();

        bool allSelectedAreNeverSync =
            selected.All(user => user.IsNeverSync);

        if (allSelectedAreNeverSync)
        {
            bool confirmRemove = await DialogService.ConfirmAsync(
                "Remove Checked Users?",
                $"Are you sure you want to remove all {selected.Count:N0} " +
                $"checked users from the Never Sync list?",
                "Remove");

            if (!confirmRemove)
            {
                return;
            }

            // Entries are removed by email, case-insensitively. The reported count is list entries
            // removed, so 3 checked users with 2 saved matches report "Removed 2".
            HashSet<string> selectedEmails = selected
                .Select(user => user.Email)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            int before = entries.Count;

            entries.RemoveAll(entry =>
                selectedEmails.Contains(entry.Email));

            int removed = before - entries.Count;

            await _neverSyncService.SaveAsync(entries);

            foreach (SelectableUser user in selected)
            {
                user.IsNeverSync = false;
                user.IsChecked = false;
            }

            BulkReason = string.Empty;

            // Called explicitly after unchecking so the bulk labels and panels update even when
            // the unchecked users are no longer listed.
            UpdateCheckedCount();
            ApplyFilter();

            await DialogService.ShowAsync(
                "Never Sync Updated",
                $"Removed {removed:N0} user(s) from Never Sync.");

            return;
        }

        List<SelectableUser> usersToAdd = selected
            .Where(user => !user.IsNeverSync)
            .ToList();

        if (usersToAdd.Count == 0)
        {
            await DialogService.ShowAsync(
                "No Changes",
                "All checked users are already on the Never Sync list.");

            return;
        }

        bool confirmAdd = await DialogService.ConfirmAsync(
            "Add Checked Users?",
            $"Are you sure you want to add {usersToAdd.Count:N0} checked " +
            $"user(s) to the Never Sync list?",
            "Add");

        if (!confirmAdd)
        {
            return;
        }

        // Built from the saved list, so an email already stored is not added again. Adding each
        // new email to the set also stops two checked users sharing an email from creating two
        // entries.
        HashSet<string> existingEmails = entries
            .Select(entry => entry.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int added = 0;

        foreach (SelectableUser user in usersToAdd)
        {
            // Skipped users do not count. For example, 4 users to add, one with a blank email and
            // one already saved, report "Added 2".
            if (string.IsNullOrWhiteSpace(user.Email))
            {
                continue;
            }

            if (existingEmails.Contains(user.Email))
            {
                continue;
            }

            entries.Add(new NeverSyncEntry
            {
                Email = user.Email,
                Reason = BulkReason.Trim(),
                AddedAt = DateTimeOffset.Now
            });

            existingEmails.Add(user.Email);
            user.IsNeverSync = true;
            user.IsChecked = false;

            added++;
        }

        await _neverSyncService.SaveAsync(entries);

        // Unchecks every selected user, including those that were skipped or were already Never
        // Sync.
        foreach (SelectableUser user in selected)
        {
            user.IsChecked = false;
        }

        BulkReason = string.Empty;

        UpdateCheckedCount();
        ApplyFilter();

        await DialogService.ShowAsync(
            "Never Sync Updated",
            $"Added {added:N0} user(s) to Never Sync.");
    }


    /// <summary>
    /// Checks only the rows now shown; users hidden by filters keep their current check state.
    /// </summary>
    [RelayCommand]
    private void SelectAllVisible()
    {
        foreach (SelectableUser user in FilteredUsers)
        {
            user.IsChecked = true;
        }

        UpdateCheckedCount();
    }

    /// <summary>
    /// Clears checks on every loaded user, visible or not, and empties the bulk reason.
    /// </summary>
    [RelayCommand]
    private void ClearChecks()
    {
        foreach (SelectableUser user in _allUsers)
        {
            user.IsChecked = false;
        }

        BulkReason = string.Empty;

        UpdateCheckedCount();
    }

    /// <summary>
    /// No chosen department means no department filter, so users with a blank department are shown
    /// again.
    /// </summary>
    [RelayCommand]
    private void ClearDepartmentFilters()
    {
        foreach (DepartmentFilterOption option in DepartmentOptions)
        {
            option.IsSelected = false;
        }

        OnPropertyChanged(nameof(DepartmentFilterSummary));
        ApplyFilter();
    }

    /// <summary>
    /// Choosing every department still hides users with a blank department, because no option
    /// exists for them.
    /// </summary>
    [RelayCommand]
    private void SelectAllDepartments()
    {
        foreach (DepartmentFilterOption option in DepartmentOptions)
        {
            option.IsSelected = true;
        }

        OnPropertyChanged(nameof(DepartmentFilterSummary));
        ApplyFilter();
    }

    /// <summary>
    /// Each changed assignment reapplies the filter through its changed hook; the last call also
    /// applies the emptied department choices.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        SelectedAccountStatus = "All accounts";
        SelectedNeverSyncFilter = "All Never Sync states";
        SelectedSyncStatus = "All sync statuses";

        foreach (DepartmentFilterOption option in DepartmentOptions)
        {
            option.IsSelected = false;
        }

        OnPropertyChanged(nameof(DepartmentFilterSummary));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Clearing the list clears the grid's selection and, through its binding, SelectedUser.
        // The user is selected again after the refill when still listed, so an open details dialog
        // keeps showing them.
        SelectableUser? selectedUser = SelectedUser;
        FilteredUsers.Clear();

        // The filters below stack up lazily and run once, when the foreach fills FilteredUsers.
        IEnumerable<SelectableUser> users = _allUsers;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.Trim();

            // Substring match on seven fields, ignoring case; for example, "ann" matches "Joanna".
            users = users.Where(item =>
                item.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.LastName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Department.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Phone.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Any value other than the listed options leaves the sequence unfiltered.
        users = SelectedAccountStatus switch
        {
            "Active only" => users.Where(user => !user.Suspended),
            "Suspended only" => users.Where(user => user.Suspended),
            _ => users
        };

        users = SelectedNeverSyncFilter switch
        {
            "Never Sync only" => users.Where(user => user.IsNeverSync),
            "Eligible to sync only" => users.Where(user => !user.IsNeverSync),
            _ => users
        };

        users = SelectedSyncStatus switch
        {
            "Synced only" => users.Where(user => user.IsSynced),
            "Not synced only" => users.Where(user => !user.IsSynced && !user.SyncStatusVerificationFailed),
            "Unable to verify only" => users.Where(user => user.SyncStatusVerificationFailed),
            _ => users
        };

        HashSet<string> selectedDepartments = DepartmentOptions
            .Where(option => option.IsSelected)
            .Select(option => option.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (selectedDepartments.Count > 0)
        {
            // Compares each user's Department as stored, case-insensitively, against the trimmed
            // option names.
            users = users.Where(user => selectedDepartments.Contains(user.Department));
        }

        foreach (SelectableUser user in users)
        {
            FilteredUsers.Add(user);
        }

        // Matches by reference, so a previously selected user who no longer passes the filters
        // leaves SelectedUser null.
        SelectedUser = FilteredUsers.FirstOrDefault(user => user == selectedUser);

        // Before any users are loaded, the guidance text in StatusText is left in place.
        if (_allUsers.Count > 0)
        {
            StatusText =
                $"Showing {FilteredUsers.Count:N0} of " +
                $"{_allUsers.Count:N0} {SelectedOrganization} users.";
        }
    }

    /// <summary>
    /// Everything loaded belongs to the old organization and is discarded, including department
    /// choices, so the user must refresh to see the new organization.
    /// </summary>
    partial void OnSelectedOrganizationChanged(string value)
    {
        _allUsers.Clear();
        FilteredUsers.Clear();
        DepartmentOptions.Clear();
        SelectedUser = null;
        CheckedCount = 0;
        BulkReason = string.Empty;
        OnPropertyChanged(nameof(DepartmentFilterSummary));
        StatusText = $"Click Refresh users to load {value}.";
    }

    /// <summary>
    /// Each filter change rebuilds FilteredUsers at once.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedAccountStatusChanged(string value) => ApplyFilter();
    partial void OnSelectedNeverSyncFilterChanged(string value) => ApplyFilter();
    partial void OnSelectedSyncStatusChanged(string value) => ApplyFilter();

    /// <summary>
    /// These computed properties read SelectedUser, so each change to it re-raises them for the
    /// bindings.
    /// </summary>
    partial void OnSelectedUserChanged(SelectableUser? value)
    {
        OnPropertyChanged(nameof(SingleNeverSyncButtonText));
        OnPropertyChanged(nameof(HasSelectedUser));
        OnPropertyChanged(nameof(CanViewUserDetails));
        OnPropertyChanged(nameof(HasSelectedUserDetails));
        OnPropertyChanged(nameof(ShowEmptyUserDetails));
    }

    /// <summary>
    /// Every property below reads CheckedCount or the checked users, so each new count re-raises
    /// them.
    /// </summary>
    partial void OnCheckedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasBulkSelection));
        OnPropertyChanged(nameof(ShowUserDetails));
        OnPropertyChanged(nameof(AllCheckedAreNeverSync));
        OnPropertyChanged(nameof(BulkNeverSyncHeading));
        OnPropertyChanged(nameof(BulkNeverSyncButtonText));
        OnPropertyChanged(nameof(HasSelectedUserDetails));
        OnPropertyChanged(nameof(ShowEmptyUserDetails));
        OnPropertyChanged(nameof(CanViewUserDetails));
    }
}

/*
 * Backs the users page: it loads the active organization's directory users, or the demo data set,
 * into one master list and builds two views from it. The filtered view comes from the search box
 * and drop-down filters; the unassigned view holds accounts with no management group and no
 * account classification. The host wires in delegate properties to load and save management
 * groups, generic IDs, freelancers and governance settings, so any feature whose delegate is null
 * is skipped. IsBusy is shared by loads and actions and blocks a second load from starting. An
 * organization change clears cached state and sets _reloadPending, and OnIsBusyChanged replays
 * that reload once the current work ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class UsersViewModel : ViewModelBase
{
    /// <summary>
    /// Shared organization context; its ContextChanged event resets this page, and its Current
    /// snapshot supplies the active organization for every load and action.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly IUserAdminService _userAdminService = new UserAdminService(null, null);
    private readonly BulkAdminService _bulkAdminService = new();
    /// <summary>
    /// Master list of every loaded user. FilteredUsers and UnassignedUsers hold these same
    /// instances, so a change to one user object, such as checking or suspending it, shows in every
    /// list that contains it.
    /// </summary>
    private readonly List<Models.UI.SelectableUser> _allUsers = new();
    private readonly FeatureAvailabilityService _availability = new();
    /// <summary>
    /// MinValue makes the first EnsureUsersLoadedAsync call see an expired snapshot and load.
    /// </summary>
    private DateTimeOffset _lastLoadedUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Organization whose users are in _allUsers, or null when the list does not belong to the
    /// current organization.
    /// </summary>
    private Guid? _loadedOrganizationId;
    /// <summary>
    /// Set when an organization change asks for a reload; OnIsBusyChanged consumes it, and
    /// LoadUsersAsync clears it when a load actually starts.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// For example, EnsureUsersLoadedAsync called 1 minute 59 seconds after a load reuses the list,
    /// and called 2 minutes after it reloads.
    /// </summary>
    private static readonly TimeSpan PageUserSnapshotTtl = TimeSpan.FromMinutes(2);

    public ObservableCollection<Models.UI.SelectableUser> FilteredUsers { get; } = new();
    /// <summary>
    /// ApplyFilter matches these exact strings in its switch, so renaming an option means changing
    /// both places.
    /// </summary>
    public ObservableCollection<string> AccountStatusOptions { get; } = new()
    {
        "All accounts",
        "Active only",
        "Suspended only"
    };

    /// <summary>
    /// Matched literally by ApplyFilter against the nullable 2-Step flag: Enrolled is true, Not
    /// enrolled is false, Unavailable is null.
    /// </summary>
    public ObservableCollection<string> TwoStepOptions { get; } = new()
    {
        "All 2-Step states",
        "Enrolled only",
        "Not enrolled only",
        "Unavailable only"
    };

    /// <summary>
    /// Rebuilt on each load by RefreshDepartmentOptions; the first entry is always the "All
    /// departments" sentinel.
    /// </summary>
    public ObservableCollection<string> DepartmentOptions { get; } = new();
    /// <summary>
    /// Move targets sorted by display name. The same loaded units also set each user's
    /// ManagementGroupName.
    /// </summary>
    public ObservableCollection<CloudOrganizationalUnitGovernance> OrganizationalUnitOptions { get; } = new();
    /// <summary>
    /// Active users who are neither a generic ID nor a freelancer and whose ManagementGroupName is
    /// "Not assigned"; filled by ApplyAccountClassification.
    /// </summary>
    public ObservableCollection<Models.UI.SelectableUser> UnassignedUsers { get; } = new();

    [ObservableProperty]
    private string _organizationName = "No organization selected";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _selectedAccountStatus = "All accounts";

    [ObservableProperty]
    private string _selectedTwoStepStatus = "All 2-Step states";

    /// <summary>
    /// "All departments" is a sentinel that ApplyFilter skips and that RefreshDepartmentOptions
    /// falls back to.
    /// </summary>
    [ObservableProperty]
    private string _selectedDepartment = "All departments";

    [ObservableProperty]
    private string _statusText = "Select an organization to load users.";

    [ObservableProperty]
    private Models.UI.SelectableUser? _selectedUser;

    [ObservableProperty]
    private CloudOrganizationalUnitGovernance? _selectedTargetOrganizationalUnit;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _setupMode;

    /// <summary>
    /// Starts collapsed and is replaced by the per-organization saved preference when an
    /// organization is active.
    /// </summary>
    [ObservableProperty]
    private bool _isUnassignedCardCollapsed = true;

    [ObservableProperty]
    private bool _showManagementGroupPicker;

    [ObservableProperty]
    private Models.UI.SelectableUser? _selectedUnassignedUser;

    /// <summary>
    /// Case-insensitive email sets of classified accounts. They are replaced as a whole on each
    /// refresh, and their members are hidden from FilteredUsers and never counted as unassigned.
    /// </summary>
    private HashSet<string> _genericIdEmails = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _freelancerEmails = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Host-supplied callbacks. When one is null, the commands that depend on it return early or
    /// skip that step.
    /// </summary>
    public Func<Models.UI.SelectableUser, Task>? AddSensitiveUserAction { get; set; }
    public Func<Task<IReadOnlyList<CloudOrganizationalUnitGovernance>>>? LoadOrganizationalUnitsAction { get; set; }
    public Func<CloudOrganizationalUnitGovernance, IReadOnlyList<string>, Task>? AssignManagementGroupUsersAction { get; set; }
    public Func<Task<IReadOnlyList<CloudGenericIdGovernance>>>? LoadGenericIdsAction { get; set; }
    public Func<Task<IReadOnlyList<CloudFreelancerGovernance>>>? LoadFreelancersAction { get; set; }
    public Func<Task<CloudAccountGovernanceSettings>>? LoadAccountGovernanceSettingsAction { get; set; }
    public Func<CloudAccountGovernanceSettings, Task>? SaveAccountGovernanceSettingsAction { get; set; }
    public Action<string, string, string>? StartGenericIdSetupAction { get; set; }
    public Action<string, string, string>? StartFreelancerSetupAction { get; set; }
    public Action<string, string>? OpenUserToolAction { get; set; }

    /// <summary>
    /// The card is hidden in setup mode even when unassigned accounts exist.
    /// </summary>
    public bool ShowUnassignedCard => !SetupMode && UnassignedUsers.Count > 0;
    public bool ShowUnassignedCardDetails => ShowUnassignedCard && !IsUnassignedCardCollapsed;
    public string UnassignedCardToggleLabel => IsUnassignedCardCollapsed ? "Show details" : "Hide details";
    /// <summary>
    /// For example, a count of 1 gives "1 account needs classification" and a count of 1234 gives
    /// "1,234 accounts need classification", with the group separator taken from the current
    /// culture.
    /// </summary>
    public string UnassignedSummary => UnassignedUsers.Count == 1
        ? "1 account needs classification"
        : $"{UnassignedUsers.Count:N0} accounts need classification";
    public bool CanClassifySelectedUnassigned => SelectedUnassignedUser != null && !IsBusy;
    public bool HasCheckedUsers => CheckedUserCount > 0;
    /// <summary>
    /// Counts checked users across _allUsers rather than FilteredUsers, so users checked and then
    /// hidden by a filter are still counted and still acted on by the bulk commands.
    /// </summary>
    public int CheckedUserCount => _allUsers.Count(x => x.IsChecked);
    public string CheckedUserSummary => CheckedUserCount == 0 ? "No users selected" : $"{CheckedUserCount:N0} selected";
    /// <summary>
    /// Computed on each read with no automatic change notification; NotifyBulkSelectionState raises
    /// it whenever its inputs change.
    /// </summary>
    public bool CanBulkMoveToOu => HasCheckedUsers && SelectedTargetOrganizationalUnit != null && AssignManagementGroupUsersAction != null && !IsBusy;
    public bool CanBulkAddSensitiveUsers => HasCheckedUsers && !IsBusy;
    public bool HasSelectedUser => SelectedUser != null;
    public bool CanAddSelectedSensitiveUser => SelectedUser != null && !IsBusy;
    /// <summary>
    /// The permission is checked on every read, so bindings see a change only when this property is
    /// raised again.
    /// </summary>
    public bool CanChangeSelectedAccountStatus => SelectedUser != null && !IsBusy && OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersSuspend);
    public bool CanOpenGmailDelegation => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailDelegationView);
    public bool CanOpenGmailVacation => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailVacationView);
    public bool CanOpenGmailForwarding => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailForwardingView);
    public bool CanOpenGmailSendAs => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailSendAsView);
    public bool CanOpenGmailSignature => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailSignatureView);
    public bool CanOpenGmailFilters => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailFiltersView);
    public bool CanOpenGmailProtocols => OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailProtocolsView);
    public bool CanOpenCalendarPermissions => OrganizationPermissionService.HasActivePermission(OrganizationPermission.CalendarPermissionsView);
    public bool CanOpenCalendarEvents => OrganizationPermissionService.HasActivePermission(OrganizationPermission.CalendarEventsView);
    public bool CanOpenDrive => OrganizationPermissionService.HasActivePermission(OrganizationPermission.DriveFilesView);
    public bool CanOpenReports => OrganizationPermissionService.HasActivePermission(OrganizationPermission.ViewReports);
    public bool CanOpenHistory => OrganizationPermissionService.HasActivePermission(OrganizationPermission.ViewAudit);

    public UsersViewModel()
    {
        DepartmentOptions.Add("All departments");
        // The reset is posted to the Avalonia UI thread because it clears collections and
        // properties that are bound to the view.
        _organizationContext.ContextChanged += (_, e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            OrganizationName = e.Snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
            // With no active organization the card stays collapsed; otherwise the saved preference
            // for that organization is used.
            IsUnassignedCardCollapsed = e.Snapshot.ActiveOrganization == null
                || UnassignedCardPreferenceService.GetCollapsed(e.Snapshot.ActiveOrganization.Id);
            _allUsers.Clear();
            FilteredUsers.Clear();
            OrganizationalUnitOptions.Clear();
            SelectedUser = null;
            // Clearing the loaded id and timestamp makes the next EnsureUsersLoadedAsync call
            // reload instead of reusing the old organization's users.
            _loadedOrganizationId = null;
            _lastLoadedUtc = DateTimeOffset.MinValue;
            if (OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersView))
            {
                // The flag is set before the call because RefreshUsers returns at once while
                // IsBusy is true; OnIsBusyChanged then replays it after the busy work ends.
                _reloadPending = true;
                _ = RefreshUsers();
            }
        });
        // The constructor only reflects the current organization and starts no load; users arrive
        // through EnsureUsersLoadedAsync, RefreshUsers or a context change.
        OrganizationName = _organizationContext.Current.ActiveOrganization?.DisplayName ?? "No organization selected";
        if (_organizationContext.Current.ActiveOrganization != null)
        {
            IsUnassignedCardCollapsed = UnassignedCardPreferenceService.GetCollapsed(_organizationContext.Current.ActiveOrganization.Id);
        }
    }

    /// <summary>
    /// Passes the tool name and the selected user's email to the host; it does nothing without a
    /// selection or a host action.
    /// </summary>
    public void OpenSelectedUserTool(string tool)
    {
        if (SelectedUser == null) return;
        OpenUserToolAction?.Invoke(tool, SelectedUser.Email);
    }

    [RelayCommand]
    private async Task ToggleSelectedAccountStatus()
    {
        var selected = SelectedUser;
        var organization = _organizationContext.Current.ActiveOrganization;
        // The command re-checks selection, organization and permission itself rather than relying
        // on the bound CanExecute state.
        if (selected == null || organization == null || !CanChangeSelectedAccountStatus) return;
        // The action is the inverse of the current state: an active user gives suspend = true and
        // the "Suspend User?" prompt, and a suspended user gives the restore prompt.
        var suspend = !selected.Suspended;
        if (!await DialogService.ConfirmHighImpactAsync(
            suspend ? "Suspend User?" : "Restore User?",
            organization.DisplayName,
            selected.Email,
            suspend
                ? "Suspends this Google Workspace account. The user will not be able to sign in until restored."
                : "Restores sign-in access to this suspended Google Workspace account.",
            suspend ? "Suspend" : "Restore")) return;

        // Cancelling the confirmation returns before this point, so IsBusy is never set for a
        // declined change.
        try
        {
            IsBusy = true;
            var result = await _bulkAdminService.SetSuspendedAsync(organization, selected.Email, suspend);
            // A failed result shows its StandardError text and leaves the local user unchanged.
            if (!result.Success)
            {
                await DialogService.ShowAsync(suspend ? "Suspend Failed" : "Restore Failed", result.StandardError);
                return;
            }
            // The local model changes only after the service reports success, so the grid matches
            // the directory.
            selected.SetSuspended(suspend);
            OnPropertyChanged(nameof(CanChangeSelectedAccountStatus));
            Services.Notifications.NotificationService.ShowSuccess(suspend ? "User suspended" : "User restored", selected.Email);
        }
        catch (Exception exception)
        {
            await DialogService.ShowAsync(suspend ? "Suspend Failed" : "Restore Failed", exception.Message);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanChangeSelectedAccountStatus));
        }
    }

    [RelayCommand]
    public Task RefreshUsers() => LoadUsersAsync(forceRefresh: true);

    public Task EnsureUsersLoadedAsync()
    {
        var organization = _organizationContext.Current.ActiveOrganization;
        // All four conditions must hold to skip the load: same organization, a non-empty list and
        // an age under the TTL. An empty result therefore reloads on every call.
        if (organization != null
            && _loadedOrganizationId == organization.Id
            && _allUsers.Count > 0
            && DateTimeOffset.UtcNow - _lastLoadedUtc < PageUserSnapshotTtl)
        {
            return Task.CompletedTask;
        }

        return LoadUsersAsync(forceRefresh: false);
    }

    private async Task LoadUsersAsync(bool forceRefresh)
    {
        // Only one load runs at a time. A call made while IsBusy is set returns at once and does
        // not queue, so a forced refresh during another operation is dropped, except a reload
        // requested by an organization change, which runs once the page is no longer busy.
        if (IsBusy) return;
        // Cleared only after the busy check passes, so a reload requested during another operation
        // survives until a load really begins.
        _reloadPending = false;
        // Demo data skips the permission and availability checks and never sets
        // _loadedOrganizationId or _lastLoadedUtc, so EnsureUsersLoadedAsync does not treat demo
        // users as cached.
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                IsBusy = true;
                var demo = DemoModeRuntime.Current;
                OrganizationName = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
                _allUsers.Clear();
                _allUsers.AddRange(demo.Users.Select(user => new Models.UI.SelectableUser(user, NotifyBulkSelectionState)));
                OrganizationalUnitOptions.Clear();
                foreach (var group in demo.ManagementGroups.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)) OrganizationalUnitOptions.Add(group);
                foreach (var user in _allUsers)
                {
                    // The first group that lists the email wins, compared case-insensitively. A
                    // user in no group gets "Not assigned", which ApplyAccountClassification
                    // depends on.
                    var group = demo.ManagementGroups.FirstOrDefault(x => x.MemberEmails.Contains(user.Email, StringComparer.OrdinalIgnoreCase));
                    user.ManagementGroupName = group?.DisplayName ?? "Not assigned";
                }
                _genericIdEmails = demo.GenericIds.Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _freelancerEmails = demo.Freelancers.Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Departments are rebuilt first. Classification then fills UnassignedUsers and
                // runs ApplyFilter, and the last ApplyFilter repeats the filtering.
                RefreshDepartmentOptions(); ApplyAccountClassification(); ApplyFilter();
                StatusText = $"Loaded {_allUsers.Count:N0} demo users.";
            }
            finally { IsBusy = false; }
            return;
        }
        try
        {
            IsBusy = true;
            // The context is refreshed from its source only when no enabled organizations are
            // known yet; otherwise the current snapshot is reused.
            var context = _organizationContext.Current.EnabledOrganizations.Count == 0
                ? await _organizationContext.RefreshAsync()
                : _organizationContext.Current;

            var organization = context.ActiveOrganization;
            if (organization == null)
            {
                OrganizationName = "No organization selected";
                StatusText = "Add or select an enabled organization before loading users.";
                return;
            }

            OrganizationName = organization.DisplayName;

            // Without view permission the status is blanked and the current lists are left as they
            // are.
            if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersView))
            {
                StatusText = string.Empty;
                return;
            }

            var availability = _availability.Get(organization, "directory", "Directory users", requireAuthentication: true);
            if (!availability.CanUse)
            {
                StatusText = availability.Message;
                return;
            }

            StatusText = $"Loading {organization.DisplayName} users…";
            // Yields so the loading status can reach the screen before the fetch begins.
            await Task.Yield();

            var connectorTimer = System.Diagnostics.Stopwatch.StartNew();
            // Only forced refreshes drop the service cache, so EnsureUsersLoadedAsync may be
            // served from it.
            if (forceRefresh) UserAdminService.InvalidateCache(organization.Id);
            var users = await _userAdminService.GetUsersAsync(organization, OrganizationPermission.UsersView);
            connectorTimer.Stop();

            var renderTimer = System.Diagnostics.Stopwatch.StartNew();
            _allUsers.Clear();
            _allUsers.AddRange(users.Select(user => new Models.UI.SelectableUser(user, NotifyBulkSelectionState)));
            // Management group names must be set before classification, because the unassigned
            // rule reads ManagementGroupName.
            await RefreshOrganizationalUnitOptionsAsync();
            await RefreshAccountClassificationAsync();
            RefreshDepartmentOptions();
            ApplyFilter();
            // The cache markers are written only after every step succeeds.
            _loadedOrganizationId = organization.Id;
            _lastLoadedUtc = DateTimeOffset.UtcNow;
            renderTimer.Stop();
            // For example, a 1.24 s fetch and 0.31 s of list building give "Source 1.2s · UI
            // 0.3s".
            var timing = $"Source {connectorTimer.Elapsed.TotalSeconds:0.0}s · UI {renderTimer.Elapsed.TotalSeconds:0.0}s";
            StatusText = availability.Verified
                ? $"Loaded {_allUsers.Count:N0} {organization.DisplayName} users. Connection verified. {timing}"
                : $"Loaded {_allUsers.Count:N0} users. Directory is configured but not verified. {timing}";
        }
        catch (Exception exception) when (exception is WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException
                                                  || exception is UnauthorizedAccessException
                                                  || exception.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase)
                                                  || exception.Message.Contains("permissions for this organization have changed", StringComparison.OrdinalIgnoreCase))
        {
            _allUsers.Clear();
            FilteredUsers.Clear();
            OrganizationalUnitOptions.Clear();
            StatusText = "Employees could not be loaded with your current permissions.";
        }
        catch (Exception exception)
        {
            // Any other failure leaves the previous lists in place and reports the message in a
            // dialog.
            StatusText = "User loading failed.";

            await DialogService.ShowAsync(
                "Unable to Load Users",
                $"Could not load users for {OrganizationName}.\n\n{exception.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddSelectedSensitiveUserAsync()
    {
        if (SelectedUser == null || AddSensitiveUserAction == null)
        {
            return;
        }

        await AddSensitiveUserAction(SelectedUser);
    }

    /// <summary>
    /// Raises every computed bulk-selection property. It is handed to each SelectableUser and also
    /// called after selection, busy or target changes.
    /// </summary>
    private void NotifyBulkSelectionState()
    {
        OnPropertyChanged(nameof(CheckedUserCount));
        OnPropertyChanged(nameof(HasCheckedUsers));
        OnPropertyChanged(nameof(CheckedUserSummary));
        OnPropertyChanged(nameof(HasCheckedUsers));
        OnPropertyChanged(nameof(CanBulkMoveToOu));
        OnPropertyChanged(nameof(CanBulkAddSensitiveUsers));
    }

    /// <summary>
    /// Options are cleared first. If the action is missing or fails, the list stays empty and users
    /// keep whatever ManagementGroupName they already had.
    /// </summary>
    private async Task RefreshOrganizationalUnitOptionsAsync()
    {
        OrganizationalUnitOptions.Clear();
        if (LoadOrganizationalUnitsAction == null)
        {
            return;
        }

        try
        {
            var units = await LoadOrganizationalUnitsAction();
            foreach (var unit in units.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                OrganizationalUnitOptions.Add(unit);
            }

            foreach (var user in _allUsers)
            {
                // First unit whose member list contains the email, compared case-insensitively; a
                // user in no unit is marked "Not assigned".
                var unit = units.FirstOrDefault(x => x.MemberEmails.Contains(user.Email, StringComparer.OrdinalIgnoreCase));
                user.ManagementGroupName = unit?.DisplayName ?? "Not assigned";
            }
        }
        catch
        {
            // The page can still operate without move targets if OU governance is unavailable.
        }
    }

    [RelayCommand]
    private void SelectAllFilteredUsers()
    {
        // Only users that pass the current filters are checked, and users already checked but
        // hidden stay checked.
        foreach (var user in FilteredUsers)
        {
            user.IsChecked = true;
        }

        NotifyBulkSelectionState();
    }

    [RelayCommand]
    private void ClearUserSelection()
    {
        // Unchecks every loaded user, including users hidden by filters.
        foreach (var user in _allUsers)
        {
            user.IsChecked = false;
        }

        NotifyBulkSelectionState();
    }

    [RelayCommand]
    private async Task AddCheckedSensitiveUsersAsync()
    {
        if (AddSensitiveUserAction == null || !CanBulkAddSensitiveUsers)
        {
            return;
        }

        // The checked set is copied before any await so that later checkbox changes do not alter
        // the batch.
        var selected = _allUsers.Where(x => x.IsChecked).ToArray();
        try
        {
            IsBusy = true;
            NotifyBulkSelectionState();
            var completed = 0;
            // Users are added one at a time. An exception stops the loop and skips the success
            // notice, but the finally block still clears IsBusy.
            foreach (var user in selected)
            {
                await AddSensitiveUserAction(user);
                completed++;
            }

            Services.Notifications.NotificationService.ShowSuccess("Sensitive Users updated", $"Added {completed:N0} selected users.");
        }
        finally
        {
            IsBusy = false;
            NotifyBulkSelectionState();
        }
    }

    [RelayCommand]
    private async Task MoveCheckedUsersToOuAsync()
    {
        var target = SelectedTargetOrganizationalUnit;
        if (target == null || AssignManagementGroupUsersAction == null || !CanBulkMoveToOu)
        {
            return;
        }

        var selected = _allUsers.Where(x => x.IsChecked).ToArray();
        try
        {
            IsBusy = true;
            NotifyBulkSelectionState();
            // One call carries every checked email. Local group names change only after it returns
            // without an exception.
            await AssignManagementGroupUsersAction(target, selected.Select(x => x.Email).ToArray());
            foreach (var user in selected)
            {
                user.ManagementGroupName = target.DisplayName;
            }

            Services.Notifications.NotificationService.ShowSuccess(
                "Management Group assigned",
                $"Assigned {selected.Length:N0} users to {target.DisplayName}.");
        }
        catch (Exception exception)
        {
            await DialogService.ShowAsync("Management Group Assignment Failed", exception.Message);
        }
        finally
        {
            IsBusy = false;
            NotifyBulkSelectionState();
        }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each setter runs ApplyFilter through its change hook, but a setter given an unchanged
        // value raises nothing, so the explicit call guarantees a refresh.
        SearchText = string.Empty;
        SelectedAccountStatus = "All accounts";
        SelectedTwoStepStatus = "All 2-Step states";
        SelectedDepartment = "All departments";
        ApplyFilter();
    }

    private void RefreshDepartmentOptions()
    {
        DepartmentOptions.Clear();
        DepartmentOptions.Add("All departments");

        // Departments are trimmed, blanks are dropped and case-insensitive duplicates are merged,
        // keeping the first spelling. For example, " Sales", "sales" and "" give one entry,
        // "Sales".
        foreach (var department in _allUsers
                     .Select(x => x.User.Department?.Trim() ?? string.Empty)
                     .Where(x => x.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x))
        {
            DepartmentOptions.Add(department);
        }

        // ObservableCollection.Contains compares case-sensitively here. A selection no longer
        // offered falls back to the sentinel, and that setter re-runs ApplyFilter.
        if (!DepartmentOptions.Contains(SelectedDepartment))
        {
            SelectedDepartment = "All departments";
        }
    }

    private void ApplyFilter()
    {
        // Builds the visible list in stages: classified accounts are always removed, then search,
        // status, 2-Step and department filters narrow the result, and it is sorted by display
        // name.
        var query = SearchText.Trim();

        IEnumerable<Models.UI.SelectableUser> filtered = _allUsers;

        filtered = filtered.Where(user => !_genericIdEmails.Contains(user.Email) && !_freelancerEmails.Contains(user.Email));

        if (query.Length > 0)
        {
            // The query matches if any one of the five fields contains it, ignoring case. For
            // example, "ops" matches a user whose title is "DevOps Lead".
            filtered = filtered.Where(user =>
                new[]
                {
                    user.DisplayName,
                    user.Email,
                    user.OrganizationalUnit,
                    user.Department,
                    user.Title
                }.Any(value => value.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // Any value other than the two named options, including "All accounts", leaves the
        // sequence unfiltered.
        filtered = SelectedAccountStatus switch
        {
            "Active only" => filtered.Where(x => !x.Suspended),
            "Suspended only" => filtered.Where(x => x.Suspended),
            _ => filtered
        };

        filtered = SelectedTwoStepStatus switch
        {
            "Enrolled only" => filtered.Where(x => x.User.IsEnrolledInTwoStepVerification == true),
            "Not enrolled only" => filtered.Where(x => x.User.IsEnrolledInTwoStepVerification == false),
            "Unavailable only" => filtered.Where(x => x.User.IsEnrolledInTwoStepVerification == null),
            _ => filtered
        };

        if (SelectedDepartment != "All departments")
        {
            filtered = filtered.Where(x =>
                string.Equals(
                    x.User.Department,
                    SelectedDepartment,
                    StringComparison.OrdinalIgnoreCase));
        }

        FilteredUsers.Clear();

        // The filter runs lazily, here, while FilteredUsers is being rebuilt.
        foreach (var user in filtered.OrderBy(x => x.DisplayName))
        {
            FilteredUsers.Add(user);
        }

        // A selected user hidden by the new filter is deselected, which also updates the
        // selection-dependent flags.
        if (SelectedUser != null && !FilteredUsers.Contains(SelectedUser))
        {
            SelectedUser = null;
        }
    }

    private async Task RefreshAccountClassificationAsync()
    {
        try
        {
            // A missing loader counts as an empty list, so no accounts of that kind are
            // classified.
            var genericIds = LoadGenericIdsAction == null ? Array.Empty<CloudGenericIdGovernance>() : await LoadGenericIdsAction();
            var freelancers = LoadFreelancersAction == null ? Array.Empty<CloudFreelancerGovernance>() : await LoadFreelancersAction();
            // Blank emails are dropped so they cannot match users.
            _genericIdEmails = genericIds.Select(x => x.Email).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _freelancerEmails = freelancers.Select(x => x.Email).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (LoadAccountGovernanceSettingsAction != null)
            {
                // The saved setup mode is applied to the local flag.
                SetupMode = (await LoadAccountGovernanceSettingsAction()).SetupMode;
            }
            // Classification must follow the set replacement above; it also re-runs ApplyFilter so
            // newly classified accounts disappear from the grid.
            ApplyAccountClassification();
        }
        catch
        {
            // On any failure the unassigned card is emptied. The classification sets keep their
            // previous contents if the failure happened before they were replaced.
            UnassignedUsers.Clear();
            OnPropertyChanged(nameof(ShowUnassignedCard));
            OnPropertyChanged(nameof(UnassignedSummary));
        }
    }

    private void ApplyAccountClassification()
    {
        // A user is unassigned only when all three rules hold: not suspended, not in either
        // classification set, and ManagementGroupName equal to "Not assigned" ignoring case. Setup
        // mode does not change this list; it only hides the card.
        UnassignedUsers.Clear();
        foreach (var user in _allUsers)
        {
            var classified = _genericIdEmails.Contains(user.Email) || _freelancerEmails.Contains(user.Email);
            if (!user.Suspended && !classified
                && string.Equals(user.ManagementGroupName, "Not assigned", StringComparison.OrdinalIgnoreCase))
            {
                UnassignedUsers.Add(user);
            }
        }

        OnPropertyChanged(nameof(ShowUnassignedCard));
        OnPropertyChanged(nameof(ShowUnassignedCardDetails));
        OnPropertyChanged(nameof(UnassignedSummary));
        // Filtering runs again because the classification sets may have changed which users are
        // visible.
        ApplyFilter();
    }

    [RelayCommand]
    private void ToggleUnassignedCardDetails()
    {
        // The setter's hook saves the new state for the active organization.
        IsUnassignedCardCollapsed = !IsUnassignedCardCollapsed;
    }

    /// <summary>
    /// Each filter property change re-runs ApplyFilter on the spot.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedAccountStatusChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedTwoStepStatusChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedDepartmentChanged(string value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// These computed properties read SelectedUser, so bindings need an explicit notice.
    /// </summary>
    partial void OnSelectedUserChanged(Models.UI.SelectableUser? value)
    {
        OnPropertyChanged(nameof(HasSelectedUser));
        OnPropertyChanged(nameof(CanAddSelectedSensitiveUser));
        OnPropertyChanged(nameof(CanChangeSelectedAccountStatus));
    }

    partial void OnSelectedTargetOrganizationalUnitChanged(CloudOrganizationalUnitGovernance? value)
    {
        NotifyBulkSelectionState();
    }

    partial void OnIsBusyChanged(bool value)
    {
        // The retry is posted to the UI thread so it starts after the current busy-clearing code
        // ends. LoadUsersAsync clears the flag on entry, so one request yields one reload.
        if (!value && _reloadPending)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = RefreshUsers());
        }
    }

    partial void OnSetupModeChanged(bool value)
    {
        // ShowUnassignedCard reads SetupMode. The reclassification raises the card properties
        // again and re-runs the filter.
        OnPropertyChanged(nameof(ShowUnassignedCard));
        ApplyAccountClassification();
    }

    partial void OnIsUnassignedCardCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowUnassignedCardDetails));
        OnPropertyChanged(nameof(UnassignedCardToggleLabel));
        // The preference is stored only when an organization is active.
        var organization = _organizationContext.Current.ActiveOrganization;
        if (organization != null)
        {
            UnassignedCardPreferenceService.SetCollapsed(organization.Id, value);
        }
    }

    [RelayCommand]
    private async Task ToggleSetupModeAsync()
    {
        if (SaveAccountGovernanceSettingsAction == null)
        {
            return;
        }

        // The target state is taken before any await, so it reflects SetupMode at the time of the
        // click.
        var requested = !SetupMode;
        // Current saved settings are loaded and only SetupMode is changed, keeping the other
        // fields as saved. Without a loader a new settings object is saved.
        var settings = LoadAccountGovernanceSettingsAction == null
            ? new CloudAccountGovernanceSettings()
            : await LoadAccountGovernanceSettingsAction();
        settings.SetupMode = requested;
        await SaveAccountGovernanceSettingsAction(settings);
        // The local flag changes only after the save returns; a failed save propagates and leaves
        // it as it was.
        SetupMode = requested;
        Services.Notifications.NotificationService.ShowSuccess(
            requested ? "Setup Mode enabled" : "Setup Mode disabled",
            requested
                ? "Unassigned accounts remain in Employees and the Unassigned card is hidden."
                : "Accounts without a Management Group or account classification will appear in Unassigned.");
    }

    partial void OnSelectedUnassignedUserChanged(Models.UI.SelectableUser? value)
    {
        // Only CanClassifySelectedUnassigned reads this selection, so only it is raised.
        OnPropertyChanged(nameof(CanClassifySelectedUnassigned));
    }

    [RelayCommand]
    private async Task AssignUnassignedToManagementGroupAsync()
    {
        if (SelectedUnassignedUser == null || SelectedTargetOrganizationalUnit == null || AssignManagementGroupUsersAction == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Uses the same target as the bulk move. Afterwards the units are reloaded so every
            // user's group name comes from the source, and the unassigned list is rebuilt.
            await AssignManagementGroupUsersAction(SelectedTargetOrganizationalUnit, new[] { SelectedUnassignedUser.Email });
            SelectedUnassignedUser.ManagementGroupName = SelectedTargetOrganizationalUnit.DisplayName;
            await RefreshOrganizationalUnitOptionsAsync();
            ApplyAccountClassification();
            Services.Notifications.NotificationService.ShowSuccess("Management Group assigned", SelectedUnassignedUser.Email);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void StartUnassignedFreelancerSetup()
    {
        if (SelectedUnassignedUser == null) return;
        // Hands the account's email, display name and current group name to the host's freelancer
        // setup flow.
        StartFreelancerSetupAction?.Invoke(SelectedUnassignedUser.Email, SelectedUnassignedUser.DisplayName, SelectedUnassignedUser.ManagementGroupName);
    }

    [RelayCommand]
    private void StartUnassignedGenericIdSetup()
    {
        if (SelectedUnassignedUser == null) return;
        // Same hand-off for the generic ID setup flow.
        StartGenericIdSetupAction?.Invoke(SelectedUnassignedUser.Email, SelectedUnassignedUser.DisplayName, SelectedUnassignedUser.ManagementGroupName);
    }

    [RelayCommand]
    private void OpenManagementGroupPicker()
    {
        // The picker opens only when at least one user is checked.
        if (!HasCheckedUsers)
        {
            return;
        }

        ShowManagementGroupPicker = true;
    }

    [RelayCommand]
    private void CancelManagementGroupPicker()
    {
        ShowManagementGroupPicker = false;
    }

    [RelayCommand]
    private async Task ConfirmManagementGroupPickerAsync()
    {
        if (!HasCheckedUsers || SelectedTargetOrganizationalUnit == null)
        {
            return;
        }

        // The move reports its own errors and returns early if it cannot run, so the picker closes
        // in every case once this await completes.
        await MoveCheckedUsersToOuAsync();
        ShowManagementGroupPicker = false;
    }
}

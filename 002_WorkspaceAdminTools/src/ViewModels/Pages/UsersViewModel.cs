/*
 * Loads the directory users of the active organization, or the demo data set, into one master
 * list. It sorts each user into a management group and checks them against generic-ID and
 * freelancer email sets, then builds a filtered, sorted list for the page plus a separate list of
 * unassigned accounts. The host supplies governance loading, saving and navigation through the
 * public delegate properties, and a feature is skipped when its delegate is null. Most
 * asynchronous commands open a scope with BeginOrganizationViewOperation, await through it, and
 * swallow StaleOrganizationViewException in an outer catch. A change of organization clears the
 * loaded state and starts a reload, and a two-minute snapshot window lets repeated page visits
 * skip reloading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class UsersViewModel : ViewModelBase
{
    /// <summary>
    /// Shared context singleton; its Current snapshot is read fresh at each use rather than stored
    /// here.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly IUserAdminService _userAdminService = new UserAdminService();
    private readonly BulkAdminService _bulkAdminService = new();
    /// <summary>
    /// Master list for the current organization. FilteredUsers and UnassignedUsers hold the same
    /// SelectableUser instances, so a change to IsChecked or ManagementGroupName on one item shows
    /// in every list.
    /// </summary>
    private readonly List<SelectableUser> _allUsers = new();
    /// <summary>
    /// Case-insensitive email sets, replaced as a whole on each classification refresh. Users whose
    /// email is in either set are hidden from FilteredUsers and never counted as unassigned.
    /// </summary>
    private HashSet<string> _genericIdEmails = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _freelancerEmails = new(StringComparer.OrdinalIgnoreCase);
    private readonly FeatureAvailabilityService _availability = new();
    /// <summary>
    /// Together with _lastLoadedUtc this marks which organization the current snapshot belongs to
    /// and when it was taken. Both are reset on an organization change so the next
    /// EnsureUsersLoadedAsync call reloads.
    /// </summary>
    private Guid? _loadedOrganizationId;
    private DateTimeOffset _lastLoadedUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Example: a snapshot taken at time T is reused for a call at T+90s, because 90s is under
    /// 120s. A call at T+120s or later reloads.
    /// </summary>
    private static readonly TimeSpan PageUserSnapshotTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Supplied by the hosting page. Each command that uses one of these checks it for null and
    /// does nothing when it is unset.
    /// </summary>
    public Func<SelectableUser, Task>? AddSensitiveUserAction { get; set; }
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
    /// Setup mode hides the card even when unassigned accounts exist.
    /// </summary>
    public bool ShowUnassignedCard => !SetupMode && UnassignedUsers.Count > 0;
    public bool ShowUnassignedCardDetails => ShowUnassignedCard && !IsUnassignedCardCollapsed;
    public string UnassignedCardToggleLabel => IsUnassignedCardCollapsed ? "Show details" : "Hide details";
    /// <summary>
    /// Example: a count of 1 gives the singular text, and 1234 gives "1,234 accounts need
    /// classification" under a culture that uses comma group separators.
    /// </summary>
    public string UnassignedSummary => UnassignedUsers.Count == 1 ? "1 account needs classification" : $"{UnassignedUsers.Count:N0} accounts need classification";
    public bool CanClassifySelectedUnassigned => SelectedUnassignedUser is not null && !IsBusy;

    public bool HasCheckedUsers => CheckedUserCount > 0;
    /// <summary>
    /// Scans every loaded user, including those hidden by the current filters, so checked users
    /// outside the filter still count and are acted on by the bulk commands.
    /// </summary>
    public int CheckedUserCount => _allUsers.Count(x => x.IsChecked);
    public string CheckedUserSummary => CheckedUserCount == 0 ? "No users selected" : $"{CheckedUserCount:N0} selected";
    /// <summary>
    /// These computed properties raise no change events of their own; NotifyBulkSelectionState and
    /// the change hooks below raise them.
    /// </summary>
    public bool CanBulkMoveToOu => HasCheckedUsers && SelectedTargetOrganizationalUnit is not null && AssignManagementGroupUsersAction is not null && !IsBusy;
    public bool CanBulkAddSensitiveUsers => HasCheckedUsers && !IsBusy;
    public bool HasSelectedUser => SelectedUser is not null;
    public bool CanAddSelectedSensitiveUser => SelectedUser is not null && !IsBusy;
    /// <summary>
    /// The permission is looked up on every read, so the value follows whatever permission set is
    /// active at that moment.
    /// </summary>
    public bool CanChangeSelectedAccountStatus => SelectedUser is not null && !IsBusy && OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersSuspend);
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
    protected override bool UsesOrganizationScope => true;

    public ObservableCollection<SelectableUser> FilteredUsers { get; } = new();
    /// <summary>
    /// ApplyFilter, ClearFilters and ResetOrganizationViewState match these option strings
    /// literally, so a renamed entry has to be renamed in all of those places too.
    /// </summary>
    public ObservableCollection<string> AccountStatusOptions { get; } = new() { "All accounts", "Active only", "Suspended only" };
    public ObservableCollection<string> TwoStepOptions { get; } = new() { "All 2-Step states", "Enrolled only", "Not enrolled only", "Unavailable only" };
    /// <summary>
    /// Its first entry is always the "All departments" sentinel, added by the constructor and by
    /// RefreshDepartmentOptions.
    /// </summary>
    public ObservableCollection<string> DepartmentOptions { get; } = new();
    public ObservableCollection<CloudOrganizationalUnitGovernance> OrganizationalUnitOptions { get; } = new();
    public ObservableCollection<SelectableUser> UnassignedUsers { get; } = new();

    /// <summary>
    /// [ObservableProperty] generates the public properties and the partial On…Changed hooks
    /// implemented at the end of the class.
    /// </summary>
    [ObservableProperty] private string _organizationName = "No organization selected";
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// The initial filter values must equal the option strings above, or the view starts with no
    /// matching choice selected.
    /// </summary>
    [ObservableProperty] private string _selectedAccountStatus = "All accounts";
    [ObservableProperty] private string _selectedTwoStepStatus = "All 2-Step states";
    [ObservableProperty] private string _selectedDepartment = "All departments";
    [ObservableProperty] private string _statusText = "Select an organization to load users.";
    [ObservableProperty] private SelectableUser? _selectedUser;
    [ObservableProperty] private CloudOrganizationalUnitGovernance? _selectedTargetOrganizationalUnit;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _setupMode;
    /// <summary>
    /// Starts collapsed; the stored preference for the active organization overrides this in the
    /// constructor and when the organization changes.
    /// </summary>
    [ObservableProperty] private bool _isUnassignedCardCollapsed = true;
    [ObservableProperty] private bool _showManagementGroupPicker;
    [ObservableProperty] private SelectableUser? _selectedUnassignedUser;

    public UsersViewModel()
    {
        DepartmentOptions.Add("All departments");
        // The handler queues its work on the Avalonia UI thread, wrapped by
        // GuardOrganizationCallback, because it updates bound properties and collections.
        _organizationContext.ContextChanged += (_, e) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(GuardOrganizationCallback(() =>
            {
                // By the time the queued callback runs, a newer context revision may already be
                // current; an outdated event is dropped so it cannot overwrite the newer state.
                if (e.Snapshot.Revision != _organizationContext.Current.Revision) return;
                OrganizationName = e.Snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
                // With no active organization the card is forced to collapsed; otherwise the
                // per-organization preference is used.
                IsUnassignedCardCollapsed = e.Snapshot.ActiveOrganization is null || UnassignedCardPreferenceService.GetCollapsed(e.Snapshot.ActiveOrganization.Id);
                _allUsers.Clear();
                FilteredUsers.Clear();
                OrganizationalUnitOptions.Clear();
                SelectedUser = null;
                // Clearing the snapshot marker makes the EnsureUsersLoadedAsync call below always
                // reload instead of reusing the previous organization's data.
                _loadedOrganizationId = null;
                _lastLoadedUtc = DateTimeOffset.MinValue;
                // A reload starts only when the new organization grants UsersView. The task is
                // discarded because LoadUsersAsync handles its own failures.
                if (OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersView))
                    _ = EnsureUsersLoadedAsync();
            }));

        // Syncs the name and card state once at construction, since the handler above only reacts
        // to later context changes.
        OrganizationName = _organizationContext.Current.ActiveOrganization?.DisplayName ?? "No organization selected";
        if (_organizationContext.Current.ActiveOrganization is not null)
            IsUnassignedCardCollapsed = UnassignedCardPreferenceService.GetCollapsed(_organizationContext.Current.ActiveOrganization.Id);
    }

    /// <summary>
    /// Passes the selected user's email and the tool key to the host; does nothing with no
    /// selection or no host action.
    /// </summary>
    public void OpenSelectedUserTool(string tool)
    {
        if (SelectedUser is null)
            return;

        OpenUserToolAction?.Invoke(tool, SelectedUser.Email);
    }

    [RelayCommand]
    private async Task ToggleSelectedAccountStatus()
    {
        // Suspends an active user or restores a suspended one, after a confirmation dialog and a
        // permission check.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var selected = SelectedUser;
            var organization = _organizationContext.Current.ActiveOrganization;
            if (selected is null || organization is null || !CanChangeSelectedAccountStatus)
                return;

            // The direction comes from the current state: a suspended user gets a restore, anyone
            // else gets a suspend.
            var suspend = !selected.Suspended;
            // Cancelling the confirmation returns before IsBusy is set, so nothing else needs
            // undoing.
            var confirmed = await orgScope.Await(DialogService.ConfirmHighImpactAsync(
                suspend ? "Suspend User?" : "Restore User?",
                organization.DisplayName,
                selected.Email,
                suspend ? "Suspends this Google Workspace account. The user will not be able to sign in until restored." : "Restores sign-in access to this suspended Google Workspace account.",
                suspend ? "Suspend" : "Restore"));
            if (!confirmed)
                return;

            try
            {
                IsBusy = true;
                // The service reports failure through a result object instead of throwing, so both
                // the result check and the catch below show a failure dialog.
                var result = await orgScope.Await(_bulkAdminService.SetSuspendedAsync(organization, selected.Email, suspend));
                if (!result.Success)
                {
                    await orgScope.Await(DialogService.ShowAsync(suspend ? "Suspend Failed" : "Restore Failed", result.StandardError));
                    return;
                }
                // The local model changes only after the service reports success.
                selected.SetSuspended(suspend);
                // IsBusy is still true at this point, so this raise reflects the busy state; the
                // finally block raises it again after clearing IsBusy.
                OnPropertyChanged(nameof(CanChangeSelectedAccountStatus));
                NotificationService.ShowSuccess(suspend ? "User suspended" : "User restored", selected.Email);
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // Only non-stale exceptions reach this dialog; a stale one goes to the outer catch
                // and is dropped without any message.
                await orgScope.Await(DialogService.ShowAsync(suspend ? "Suspend Failed" : "Restore Failed", exception.Message));
            }
            finally
            {
                // When the scope is no longer current, IsBusy is left for the organization reset
                // to clear rather than changed here.
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                    OnPropertyChanged(nameof(CanChangeSelectedAccountStatus));
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    public Task RefreshUsers()
    {
        // Forces a reload that skips the snapshot window and invalidates the service cache.
        return LoadUsersAsync(forceRefresh: true);
    }

    /// <summary>
    /// Skips loading only when all four conditions hold: an active organization, a snapshot for
    /// that same organization, at least one user, and a snapshot younger than two minutes. An empty
    /// list always triggers a reload.
    /// </summary>
    public Task EnsureUsersLoadedAsync()
    {
        var organization = _organizationContext.Current.ActiveOrganization;
        if (organization is not null
            && _loadedOrganizationId == organization.Id
            && _allUsers.Count > 0
            && DateTimeOffset.UtcNow - _lastLoadedUtc < PageUserSnapshotTtl)
            return Task.CompletedTask;

        return LoadUsersAsync(forceRefresh: false);
    }

    private async Task LoadUsersAsync(bool forceRefresh)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // Any running load or busy command makes this call return without loading, including a
            // forced refresh.
            if (IsBusy)
                return;

            // The demo branch uses only in-memory demo data and never sets _loadedOrganizationId,
            // so every EnsureUsersLoadedAsync call reloads it.
            if (DemoModeRuntime.IsActive)
            {
                try
                {
                    IsBusy = true;
                    var demo = DemoModeRuntime.Current;
                    // The label is chosen by a case-insensitive substring test on the demo domain.
                    OrganizationName = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
                    _allUsers.Clear();
                    // Each item is built with NotifyBulkSelectionState as its callback.
                    _allUsers.AddRange(demo.Users.Select(user => new SelectableUser(user, NotifyBulkSelectionState)));
                    OrganizationalUnitOptions.Clear();
                    foreach (var group in demo.ManagementGroups.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
                        OrganizationalUnitOptions.Add(group);
                    foreach (var user in _allUsers)
                    {
                        // The first group whose member list contains the email wins. Users in no
                        // group get "Not assigned", the exact value ApplyAccountClassification
                        // looks for.
                        var group = demo.ManagementGroups.FirstOrDefault(x => x.MemberEmails.Contains(user.Email, StringComparer.OrdinalIgnoreCase));
                        user.ManagementGroupName = group?.DisplayName ?? "Not assigned";
                    }
                    _genericIdEmails = demo.GenericIds.Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    _freelancerEmails = demo.Freelancers.Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    RefreshDepartmentOptions();
                    // This must come after the group names are set, because the unassigned test
                    // reads ManagementGroupName. It also ends with a call to ApplyFilter.
                    ApplyAccountClassification();
                    ApplyFilter();
                    StatusText = $"Loaded {_allUsers.Count:N0} demo users.";
                }
                finally
                {
                    if (orgScope.IsCurrent)
                        IsBusy = false;
                }
                return;
            }

            try
            {
                IsBusy = true;

                // The context is refreshed from its source only when no enabled organizations are
                // known yet; otherwise the current snapshot is used as it is.
                var context = _organizationContext.Current.EnabledOrganizations.Count == 0
                    ? await orgScope.Await(_organizationContext.RefreshAsync())
                    : _organizationContext.Current;
                var organization = context.ActiveOrganization;

                if (organization is null)
                {
                    OrganizationName = "No organization selected";
                    StatusText = "Add or select an enabled organization before loading users.";
                    return;
                }

                OrganizationName = organization.DisplayName;

                // Without view permission the status is blanked and the existing lists are left
                // untouched.
                if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.UsersView))
                {
                    StatusText = string.Empty;
                    return;
                }

                // Checks that the directory feature is usable for this organization; its Verified
                // flag later picks which success message is shown.
                var availability = _availability.Get(organization, "directory", "Directory users");
                if (!availability.CanUse)
                {
                    StatusText = availability.Message;
                    return;
                }

                StatusText = $"Loading {organization.DisplayName} users…";
                // Yielding lets the UI thread render the "Loading…" status before the fetch
                // begins.
                await orgScope.Await(Task.Yield());
                var connectorTimer = Stopwatch.StartNew();
                // A forced refresh drops the service's cached users for this organization before
                // fetching.
                if (forceRefresh)
                    UserAdminService.InvalidateCache(organization.Id);
                var users = await orgScope.Await(_userAdminService.GetUsersAsync(organization, OrganizationPermission.UsersView));
                connectorTimer.Stop();

                var renderTimer = Stopwatch.StartNew();
                // The master list is replaced first, because the group and classification steps
                // below read _allUsers.
                _allUsers.Clear();
                _allUsers.AddRange(users.Select(user => new SelectableUser(user, NotifyBulkSelectionState)));
                // Groups are refreshed before classification because the unassigned test depends
                // on the ManagementGroupName values set there.
                await orgScope.Await(RefreshOrganizationalUnitOptionsAsync());
                await orgScope.Await(RefreshAccountClassificationAsync());
                RefreshDepartmentOptions();
                ApplyFilter();
                // The snapshot is stamped only after a successful load, so a failed load leaves
                // the previous marker in place.
                _loadedOrganizationId = organization.Id;
                _lastLoadedUtc = DateTimeOffset.UtcNow;
                renderTimer.Stop();
                // Example: a 1.23s fetch and a 0.31s render give "Source 1.2s · UI 0.3s".
                var timing = $"Source {connectorTimer.Elapsed.TotalSeconds:0.0}s · UI {renderTimer.Elapsed.TotalSeconds:0.0}s";
                StatusText = availability.Verified
                    ? $"Loaded {_allUsers.Count:N0} {organization.DisplayName} users. Connection verified. {timing}"
                    : $"Loaded {_allUsers.Count:N0} users. Directory is configured but not verified. {timing}";
            }
            catch (Exception exception) when ((exception is CloudAccessDeniedException or UnauthorizedAccessException
                                              || exception.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase)
                                              || exception.Message.Contains("permissions for this organization have changed", StringComparison.OrdinalIgnoreCase))
                                             && exception is not StaleOrganizationViewException)
            {
                // Access problems are detected by exception type or by message text. The lists are
                // cleared so no earlier data stays visible, and no dialog is shown.
                _allUsers.Clear();
                FilteredUsers.Clear();
                OrganizationalUnitOptions.Clear();
                StatusText = "Employees could not be loaded with your current permissions.";
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // Other failures show a dialog but leave the previously loaded lists in place.
                StatusText = "User loading failed.";
                await orgScope.Await(DialogService.ShowAsync("Unable to Load Users", $"Could not load users for {OrganizationName}.\n\n{exception.Message}"));
            }
            finally
            {
                if (orgScope.IsCurrent)
                    IsBusy = false;
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Adds the single selected user through the host action; it does not set IsBusy.
    /// </summary>
    [RelayCommand]
    private async Task AddSelectedSensitiveUserAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (SelectedUser is null || AddSensitiveUserAction is null)
                return;

            await orgScope.Await(AddSensitiveUserAction.Invoke(SelectedUser));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Raises change events for every computed property that depends on the checked set, the target
    /// group or the busy state.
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
    /// Reloads the group list through the host action and reassigns each loaded user's group name.
    /// A failure here is swallowed so that loading users still completes.
    /// </summary>
    private async Task RefreshOrganizationalUnitOptionsAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // Clearing first means a missing delegate leaves the list empty. In that case users
            // keep their current group names.
            OrganizationalUnitOptions.Clear();

            if (LoadOrganizationalUnitsAction is null)
                return;

            try
            {
                var groups = await orgScope.Await(LoadOrganizationalUnitsAction());
                foreach (var group in groups.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
                    OrganizationalUnitOptions.Add(group);

                foreach (var user in _allUsers)
                {
                    // Same first-match lookup as the demo branch; users without a group get "Not
                    // assigned".
                    var group = groups.FirstOrDefault(x => x.MemberEmails.Contains(user.Email, StringComparer.OrdinalIgnoreCase));
                    user.ManagementGroupName = group?.DisplayName ?? "Not assigned";
                }
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // User loading should not fail only because governance grouping could not be refreshed.
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Checks only the users visible under the current filters; hidden users keep their check
    /// state.
    /// </summary>
    [RelayCommand]
    private void SelectAllFilteredUsers()
    {
        foreach (var user in FilteredUsers)
            user.IsChecked = true;

        NotifyBulkSelectionState();
    }

    [RelayCommand]
    private void ClearUserSelection()
    {
        // Unlike select-all, this clears every loaded user, including those hidden by the filters.
        foreach (var user in _allUsers)
            user.IsChecked = false;

        NotifyBulkSelectionState();
    }

    [RelayCommand]
    private async Task AddCheckedSensitiveUsersAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (AddSensitiveUserAction is null || !CanBulkAddSensitiveUsers)
                return;

            // The targets are copied before any await, so checks changed during the run do not
            // alter the set being processed.
            var targets = _allUsers.Where(x => x.IsChecked).ToArray();
            try
            {
                IsBusy = true;
                NotifyBulkSelectionState();
                var completed = 0;
                // Users are added one at a time. A non-stale exception ends the loop and leaves
                // the command, so the success notification is not shown.
                foreach (var user in targets)
                {
                    await orgScope.Await(AddSensitiveUserAction.Invoke(user));
                    completed++;
                }

                // Here completed equals the number of targets, because any failure left the loop
                // before this line.
                NotificationService.ShowSuccess("Sensitive Users updated", $"Added {completed:N0} selected users.");
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                    NotifyBulkSelectionState();
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Assigns every checked user to the selected group in one host call, then updates their group
    /// names locally. A failure shows a dialog and leaves names unchanged; this method does not
    /// open an organization scope.
    /// </summary>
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
            await AssignManagementGroupUsersAction(target, selected.Select(x => x.Email).ToArray());
            foreach (var user in selected)
            {
                // Only the names are updated here; the unassigned list is not recomputed until
                // classification runs again.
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

    /// <summary>
    /// Each setter runs ApplyFilter through its change hook, but only when the value actually
    /// changes. The final call covers the case where every filter already held its default.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        SelectedAccountStatus = "All accounts";
        SelectedTwoStepStatus = "All 2-Step states";
        SelectedDepartment = "All departments";
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds the department choices from trimmed, non-empty values with case-insensitive
    /// duplicates removed. Example: "Sales", " sales " and "" yield one entry, "Sales", which was
    /// seen first.
    /// </summary>
    private void RefreshDepartmentOptions()
    {
        DepartmentOptions.Clear();
        DepartmentOptions.Add("All departments");

        foreach (var department in _allUsers
                     .Select(x => x.User.Department?.Trim() ?? string.Empty)
                     .Where(x => x.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x))
        {
            DepartmentOptions.Add(department);
        }

        // This test is case-sensitive. If the chosen department no longer exists it falls back to
        // the sentinel, which reruns ApplyFilter through the change hook.
        if (!DepartmentOptions.Contains(SelectedDepartment))
            SelectedDepartment = "All departments";
    }

    /// <summary>
    /// Builds a deferred LINQ chain over the master list and materializes it into FilteredUsers,
    /// sorted by display name.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<SelectableUser> users = _allUsers;
        // Accounts classified as generic IDs or freelancers are always left out of this list,
        // whatever the filters say.
        users = users.Where(user => !_genericIdEmails.Contains(user.Email) && !_freelancerEmails.Contains(user.Email));

        if (query.Length > 0)
        {
            // Matches when the trimmed query is a case-insensitive substring of any of the five
            // fields. Example: "fin" matches a department "Finance" or an email "fin.ops@…".
            users = users.Where(user =>
                new[] { user.DisplayName, user.Email, user.OrganizationalUnit, user.Department, user.Title }
                    .Any(value => value.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // Any status string not listed here applies no filter.
        users = SelectedAccountStatus switch
        {
            "Active only" => users.Where(x => !x.Suspended),
            "Suspended only" => users.Where(x => x.Suspended),
            _ => users
        };

        // The enrollment flag has three states; null is counted as "Unavailable".
        users = SelectedTwoStepStatus switch
        {
            "Enrolled only" => users.Where(x => x.User.IsEnrolledInTwoStepVerification == true),
            "Not enrolled only" => users.Where(x => x.User.IsEnrolledInTwoStepVerification == false),
            "Unavailable only" => users.Where(x => x.User.IsEnrolledInTwoStepVerification is null),
            _ => users
        };

        if (SelectedDepartment != "All departments")
        {
            users = users.Where(x =>
                string.Equals(x.User.Department, SelectedDepartment, StringComparison.OrdinalIgnoreCase));
        }

        FilteredUsers.Clear();
        foreach (var user in users.OrderBy(x => x.DisplayName))
            FilteredUsers.Add(user);

        // A selection hidden by the filter is cleared, which runs OnSelectedUserChanged.
        if (SelectedUser is not null && !FilteredUsers.Contains(SelectedUser))
            SelectedUser = null;
    }

    /// <summary>
    /// Reloads the generic-ID and freelancer emails and the setup-mode flag, then recomputes the
    /// unassigned list. On failure the unassigned list is emptied and its card hidden.
    /// </summary>
    private async Task RefreshAccountClassificationAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            try
            {
                // A missing delegate yields an empty set, so no account is treated as classified
                // by that category.
                var genericIds = LoadGenericIdsAction is null ? Array.Empty<CloudGenericIdGovernance>() : await orgScope.Await(LoadGenericIdsAction());
                var freelancers = LoadFreelancersAction is null ? Array.Empty<CloudFreelancerGovernance>() : await orgScope.Await(LoadFreelancersAction());
                // Blank emails are dropped so they cannot match a user.
                _genericIdEmails = genericIds.Select(x => x.Email).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _freelancerEmails = freelancers.Select(x => x.Email).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (LoadAccountGovernanceSettingsAction is not null)
                    SetupMode = (await orgScope.Await(LoadAccountGovernanceSettingsAction())).SetupMode;
                ApplyAccountClassification();
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                UnassignedUsers.Clear();
                OnPropertyChanged(nameof(ShowUnassignedCard));
                OnPropertyChanged(nameof(UnassignedSummary));
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// A user counts as unassigned only when active, in neither email set, and in the "Not
    /// assigned" group. Example: an active user in no group and no set is listed; the same user
    /// while suspended is not.
    /// </summary>
    private void ApplyAccountClassification()
    {
        UnassignedUsers.Clear();
        foreach (var user in _allUsers)
        {
            var classified = _genericIdEmails.Contains(user.Email) || _freelancerEmails.Contains(user.Email);
            if (!user.Suspended && !classified && string.Equals(user.ManagementGroupName, "Not assigned", StringComparison.OrdinalIgnoreCase))
                UnassignedUsers.Add(user);
        }

        // The list is filled even in setup mode; ShowUnassignedCard hides it there.
        OnPropertyChanged(nameof(ShowUnassignedCard));
        OnPropertyChanged(nameof(ShowUnassignedCardDetails));
        OnPropertyChanged(nameof(UnassignedSummary));
        ApplyFilter();
    }

    [RelayCommand]
    private void ToggleUnassignedCardDetails()
    {
        // The change hook stores the new state as this organization's preference.
        IsUnassignedCardCollapsed = !IsUnassignedCardCollapsed;
    }

    [RelayCommand]
    private async Task ToggleSetupModeAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (SaveAccountGovernanceSettingsAction is null)
                return;

            // Existing settings are loaded first so that only SetupMode changes when they are
            // saved back.
            var requested = !SetupMode;
            var settings = LoadAccountGovernanceSettingsAction is null ? new CloudAccountGovernanceSettings() : await orgScope.Await(LoadAccountGovernanceSettingsAction());
            settings.SetupMode = requested;
            await orgScope.Await(SaveAccountGovernanceSettingsAction(settings));
            // The local flag changes only after the save completes. A non-stale exception from
            // loading or saving is not caught here.
            SetupMode = requested;
            NotificationService.ShowSuccess(
                requested ? "Setup Mode enabled" : "Setup Mode disabled",
                requested ? "Unassigned accounts remain in Employees and the Unassigned card is hidden." : "Accounts without a Management Group or account classification will appear in Unassigned.");
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Sends the selected unassigned user to the target group, then reloads the groups and
    /// recomputes classification.
    /// </summary>
    [RelayCommand]
    private async Task AssignUnassignedToManagementGroupAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (SelectedUnassignedUser is null || SelectedTargetOrganizationalUnit is null || AssignManagementGroupUsersAction is null)
                return;

            // IsBusy is set only after the guard checks pass, so an early return leaves it
            // unchanged.
            IsBusy = true;
            try
            {
                await orgScope.Await(AssignManagementGroupUsersAction(SelectedTargetOrganizationalUnit, new[] { SelectedUnassignedUser.Email }));
                // Setting the name locally keeps it correct when the refresh below cannot reload
                // the groups, either because no loader is set or because the reload fails and is
                // swallowed.
                SelectedUnassignedUser.ManagementGroupName = SelectedTargetOrganizationalUnit.DisplayName;
                await orgScope.Await(RefreshOrganizationalUnitOptionsAsync());
                ApplyAccountClassification();
                NotificationService.ShowSuccess("Management Group assigned", SelectedUnassignedUser.Email);
            }
            finally
            {
                if (orgScope.IsCurrent)
                    IsBusy = false;
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private void StartUnassignedFreelancerSetup()
    {
        if (SelectedUnassignedUser is null)
            return;

        // Hands the account's email, display name and current group name to the host to start the
        // setup flow.
        StartFreelancerSetupAction?.Invoke(SelectedUnassignedUser.Email, SelectedUnassignedUser.DisplayName, SelectedUnassignedUser.ManagementGroupName);
    }

    [RelayCommand]
    private void StartUnassignedGenericIdSetup()
    {
        if (SelectedUnassignedUser is null)
            return;

        StartGenericIdSetupAction?.Invoke(SelectedUnassignedUser.Email, SelectedUnassignedUser.DisplayName, SelectedUnassignedUser.ManagementGroupName);
    }

    [RelayCommand]
    private void OpenManagementGroupPicker()
    {
        // The picker opens only while at least one user is checked.
        if (!HasCheckedUsers)
            return;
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
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!HasCheckedUsers || SelectedTargetOrganizationalUnit is null)
                return;

            // MoveCheckedUsersToOuAsync handles its own failures with a dialog, so the picker
            // closes after either outcome, and also when that method returns early.
            await orgScope.Await(MoveCheckedUsersToOuAsync());
            ShowManagementGroupPicker = false;
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Every change to a filter value reruns ApplyFilter.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedAccountStatusChanged(string value) => ApplyFilter();
    partial void OnSelectedTwoStepStatusChanged(string value) => ApplyFilter();
    partial void OnSelectedDepartmentChanged(string value) => ApplyFilter();
    partial void OnSelectedUserChanged(SelectableUser? value)
    {
        OnPropertyChanged(nameof(HasSelectedUser));
        OnPropertyChanged(nameof(CanAddSelectedSensitiveUser));
        OnPropertyChanged(nameof(CanChangeSelectedAccountStatus));
    }
    /// <summary>
    /// Returns every field and collection to its starting state for an organization switch. Setting
    /// the filter properties runs ApplyFilter through their hooks.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();

        _allUsers?.Clear();
        _genericIdEmails?.Clear();
        _freelancerEmails?.Clear();
        FilteredUsers?.Clear();
        DepartmentOptions?.Clear();
        OrganizationalUnitOptions?.Clear();
        UnassignedUsers?.Clear();

        OrganizationName = "No organization selected";
        SearchText = string.Empty;
        SelectedAccountStatus = "All accounts";
        SelectedTwoStepStatus = "All 2-Step states";
        SelectedDepartment = "All departments";
        StatusText = "Select an organization to load users.";

        SelectedUser = null;
        SelectedTargetOrganizationalUnit = null;
        IsBusy = false;
        SetupMode = false;
        IsUnassignedCardCollapsed = true;
        ShowManagementGroupPicker = false;
        SelectedUnassignedUser = null;

        // Clearing the snapshot marker makes the next EnsureUsersLoadedAsync call reload.
        _loadedOrganizationId = null;
        _lastLoadedUtc = DateTimeOffset.MinValue;
    }

    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }

    /// <summary>
    /// The target group is part of CanBulkMoveToOu, so its dependents are raised again.
    /// </summary>
    partial void OnSelectedTargetOrganizationalUnitChanged(CloudOrganizationalUnitGovernance? value) => NotifyBulkSelectionState();
    /// <summary>
    /// Switching setup mode shows or hides the card and recomputes the unassigned list.
    /// </summary>
    partial void OnSetupModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowUnassignedCard));
        ApplyAccountClassification();
    }
    partial void OnIsUnassignedCardCollapsedChanged(bool value)
    {
        // During an organization reset the collapse default is not saved, so the stored preference
        // is not overwritten.
        if (IsResettingOrganizationView)
            return;

        OnPropertyChanged(nameof(ShowUnassignedCardDetails));
        OnPropertyChanged(nameof(UnassignedCardToggleLabel));
        var organization = _organizationContext.Current.ActiveOrganization;
        // The preference is keyed by the organization id, so each organization keeps its own
        // collapse state.
        if (organization is not null)
            UnassignedCardPreferenceService.SetCollapsed(organization.Id, value);
    }
    partial void OnSelectedUnassignedUserChanged(SelectableUser? value)
    {
        OnPropertyChanged(nameof(CanClassifySelectedUnassigned));
    }
}

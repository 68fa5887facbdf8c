/*
 * Drives a page for managing a directory group's members, or for finding the groups one user
 * belongs to, within the active organization. When the organization context changes, it loads that
 * organization's groups and users into private lists. As the operator types, it narrows those
 * lists into suggestion collections. Choosing a group loads its members, and typing a known user
 * email loads that user's groups. The add, remove and role-change commands confirm with the
 * operator, call the group service and then reload the affected list. In demo mode the same
 * commands read and change the in-memory demo state instead. Each async path runs under an
 * organization view operation and checks per-kind version counters, so that results arriving after
 * a newer load or an organization switch are dropped.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupMembershipViewModel : ViewModelBase
{
    private readonly GroupAdminService _service = new();
    private readonly IUserAdminService _users = new UserAdminService();
    /// <summary>
    /// Shared organization context: its ContextChanged event drives ApplyContextAsync, and its
    /// Current snapshot supplies the organization for every service call.
    /// </summary>
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Full user list for the active organization. FilterUsers narrows it into UserSuggestions, and
    /// OnUserSearchChanged checks it to decide whether the search text is an exact known email.
    /// </summary>
    private readonly List<DirectoryUser> _directoryUsers = [];
    /// <summary>
    /// Maps group email to display name, ignoring case. It lets FilterGroups match on names as well
    /// as addresses, and SetDirectoryGroups uses it to drop duplicate addresses.
    /// </summary>
    private readonly Dictionary<string, string> _groupNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Id of the organization whose directory is loaded. ApplyContextAsync compares it with the new
    /// snapshot to choose between a light refresh and a full clear-and-reload.
    /// </summary>
    private Guid? _loadedOrganization;
    /// <summary>
    /// Each load increments its counter, keeps the new value and discards its result if the counter
    /// has moved on when the await returns. For example, refresh A takes 1 and refresh B takes 2,
    /// so A's late result sees 2 and is ignored. ResetOrganizationViewState bumps all three
    /// counters.
    /// </summary>
    private long _memberLoadVersion, _userGroupLoadVersion, _groupDirectoryLoadVersion;
    /// <summary>
    /// Sorted, de-duplicated addresses of every loaded group. GroupSuggestions below holds the
    /// filtered subset, capped at 100.
    /// </summary>
    public ObservableCollection<string> GroupAddresses { get; } = new();
    public ObservableCollection<string> GroupSuggestions { get; } = new();
    public ObservableCollection<string> UserSuggestions { get; } = new();
    /// <summary>
    /// OnSelectedMemberChanged matches a member's role against these entries ignoring case, and any
    /// role not listed falls back to MEMBER.
    /// </summary>
    public ObservableCollection<string> Roles { get; } = new(["MEMBER", "MANAGER", "OWNER"]);
    public ObservableCollection<WorkspaceGroupMember> Members { get; } = new();
    public ObservableCollection<WorkspaceGroup> UserGroups { get; } = new();
    /// <summary>
    /// These strings must equal the literals compared in IsManageGroupMode and
    /// IsFindUserGroupsMode, or neither mode flag becomes true.
    /// </summary>
    public IReadOnlyList<string> MembershipModes { get; } = ["Manage a group", "Find groups for a user"];
    [ObservableProperty] private WorkspaceGroupMember? _selectedMember;
    [ObservableProperty] private WorkspaceGroup? _selectedUserGroup;
    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _availabilityMessage = "";
    /// <summary>
    /// Default banner colours. ResetOrganizationViewState restores these same values.
    /// </summary>
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";
    [ObservableProperty] private string _selectedMembershipMode = "Manage a group";
    [ObservableProperty] private string _selectedGroup = "";
    [ObservableProperty] private string _memberEmail = "";
    [ObservableProperty] private string _userSearch = "";
    [ObservableProperty] private string _selectedRole = "MEMBER";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _technicalDetails = "";
    public Action? BackAction { get; set; }
    public GroupMembershipViewModel()
    {
        // Every context change reapplies the new snapshot, and the constructor applies the current
        // one at once. Both tasks are discarded, so only what ApplyContextAsync handles itself is
        // handled.
        _context.ContextChanged += (_, e) => _ = ApplyContextAsync(e.Snapshot);
        _ = ApplyContextAsync(_context.Current);
    }
    /// <summary>
    /// Computed from SelectedMembershipMode, so OnSelectedMembershipModeChanged raises their change
    /// notifications by hand.
    /// </summary>
    public bool IsManageGroupMode => SelectedMembershipMode == "Manage a group";
    public bool IsFindUserGroupsMode => SelectedMembershipMode == "Find groups for a user";
    partial void OnSelectedMembershipModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsManageGroupMode));
        OnPropertyChanged(nameof(IsFindUserGroupsMode));
    }
    [RelayCommand] private void ShowManageGroupMode() => SelectedMembershipMode = "Manage a group";
    [RelayCommand] private void ShowFindUserGroupsMode() => SelectedMembershipMode = "Find groups for a user";
    /// <summary>
    /// Brings the page in line with a context snapshot. It takes one of three paths: demo data, a
    /// refresh of the same organization, or a full reset followed by loading groups and users. A
    /// StaleOrganizationViewException raised through the view operation ends the method silently.
    /// </summary>
    private async Task ApplyContextAsync(OrganizationContextSnapshot snapshot)
    {
        var viewOperation = BeginOrganizationViewOperation();
        try
        {
        viewOperation.ThrowIfStale();
        // Demo path: clears everything and fills the group and user lists from the demo state
        // without calling any service. SetDirectoryGroups also rebuilds _groupNames.
        if (DemoIsolationGate.IsActive || DemoModeRuntime.IsActive)
        {
            var demo = DemoModeRuntime.Current;
            // A demo domain containing "demo2", in any case, is shown as "Demo 2"; any other demo
            // domain is shown as "Demo Mode".
            OrganizationName = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
            GroupAddresses.Clear(); GroupSuggestions.Clear(); Members.Clear(); UserGroups.Clear(); UserSuggestions.Clear(); _directoryUsers.Clear();
            SelectedGroup = MemberEmail = UserSearch = "";
            AvailabilityMessage = "Demo Mode — group membership changes are simulated locally.";
            AvailabilityBackground = "#FFF3CD"; AvailabilityBorder = "#FFE08A"; AvailabilityForeground = "#6B4F00";
            SetDirectoryGroups(demo.Groups);
            foreach (var user in demo.Users) _directoryUsers.Add(user);
            FilterGroups(""); FilterUsers(""); await viewOperation.Await(Task.CompletedTask); return;
        }
        // The organization is unchanged and the view permission still holds, so the groups are
        // refreshed and the current selections and lists are kept. The not-null check stops a null
        // id (no organization) from counting as already loaded.
        if (_loadedOrganization == snapshot.ActiveOrganization?.Id && _loadedOrganization is not null &&
            OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupMembershipView))
        { await viewOperation.Await(RefreshGroupsAsync()); return; }
        // Recorded before any await, so a context change arriving during the load compares against
        // this organization.
        _loadedOrganization = snapshot.ActiveOrganization?.Id;
        OrganizationName = snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
        _groupNames.Clear();
        GroupAddresses.Clear(); GroupSuggestions.Clear(); Members.Clear(); UserGroups.Clear(); UserSuggestions.Clear(); _directoryUsers.Clear();
        SelectedGroup = MemberEmail = UserSearch = "";
        // With no organization, the page stays empty and only the banner text changes.
        if (snapshot.ActiveOrganization is null) { AvailabilityMessage = "Add or select an organization."; return; }
        if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupMembershipView))
        { AvailabilityMessage = "Group membership is not available for this role."; return; }
        // Banner text and colours come straight from the feature result for the directory "Group
        // membership" feature.
        var feature = new FeatureAvailabilityService().Get(snapshot.ActiveOrganization, "directory", "Group membership", true);
        AvailabilityMessage = feature.Message;
        AvailabilityBackground = feature.BannerBackground;
        AvailabilityBorder = feature.BannerBorder;
        AvailabilityForeground = feature.BannerForeground;
        // The version is taken before either load starts. Users load concurrently and are awaited
        // only after the group list has been handled.
        var groupLoad = ++_groupDirectoryLoadVersion;
        var loadUsers = LoadDirectoryUsersAsync(snapshot.ActiveOrganization);
        var groups = await viewOperation.Await(_service.ListGroupsAsync(snapshot.ActiveOrganization, OrganizationPermission.GroupMembershipView));
        // A newer group load has started, so these groups are dropped. The user load is still
        // awaited so this method finishes after it.
        if (groupLoad != _groupDirectoryLoadVersion) { await viewOperation.Await(loadUsers); return; }
        // On failure the error text goes to TechnicalDetails and the group list stays empty.
        if (!groups.Result.Success) { TechnicalDetails = groups.Result.StandardError; await viewOperation.Await(loadUsers); return; }
        SetDirectoryGroups(groups.Groups);
        FilterGroups("");
        await viewOperation.Await(loadUsers);
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Replaces the user list, then re-filters with the current UserSearch so the suggestions
    /// reflect the new users. An exception other than a stale-view one is reported only while this
    /// operation is still current; otherwise it is not caught here.
    /// </summary>
    private async Task LoadDirectoryUsersAsync(Models.Organizations.OrganizationProfile organization)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            var users = await operation.Await(_users.GetUsersAsync(organization, OrganizationPermission.GroupMembershipView));
            _directoryUsers.Clear();
            _directoryUsers.AddRange(users);
            FilterUsers(UserSearch);
        }
        catch (StaleOrganizationViewException) { }
        catch (Exception exception) when (operation.IsCurrent)
        {
            TechnicalDetails = "User suggestions could not be loaded. " + exception.Message;
        }
    }
    /// <summary>
    /// Reloads the group list for the current organization and restarts the user load without
    /// awaiting it. It then re-filters using SelectedGroup as the query, so the suggestions stay
    /// narrowed to the text already in the group box. Returns early when there is no organization
    /// or no view permission.
    /// </summary>
    public async Task RefreshGroupsAsync()
    {
        var operation = BeginOrganizationViewOperation();
        var organization = _context.Current.ActiveOrganization;
        if (organization is null || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupMembershipView)) return;
        _ = LoadDirectoryUsersAsync(organization);
        try
        {
            var groupLoad = ++_groupDirectoryLoadVersion;
            // Invalidates the service's directory cache for this organization before the list
            // call.
            GroupAdminService.InvalidateDirectoryCache(organization.Id);
            var groups = await operation.Await(_service.ListGroupsAsync(organization, OrganizationPermission.GroupMembershipView));
            // A newer group load has started, so this result is discarded.
            if (groupLoad != _groupDirectoryLoadVersion) return;
            if (!groups.Result.Success) { TechnicalDetails = groups.Result.StandardError; return; }
            SetDirectoryGroups(groups.Groups);
            FilterGroups(SelectedGroup);
        }
        catch (StaleOrganizationViewException) { }
        catch (Exception exception) when (operation.IsCurrent)
        {
            TechnicalDetails = "Group refresh failed: " + exception.Message;
        }
    }
    /// <summary>
    /// Rebuilds the address list sorted by email, ignoring case, and skips blank emails. For
    /// duplicates that differ only in case, the first in sorted order is kept. OrderBy is stable,
    /// so for "Sales@x" then "sales@x" in the input, only "Sales@x" and its name are kept.
    /// </summary>
    internal void SetDirectoryGroups(IEnumerable<WorkspaceGroup> groups)
    {
        _groupNames.Clear();
        GroupAddresses.Clear();
        foreach (var group in groups.OrderBy(group => group.Email, StringComparer.OrdinalIgnoreCase).Where(group => !string.IsNullOrWhiteSpace(group.Email)))
        {
            if (_groupNames.ContainsKey(group.Email)) continue;
            _groupNames[group.Email] = group.Name;
            GroupAddresses.Add(group.Email);
        }
    }
    /// <summary>
    /// Opens a group from elsewhere. It switches to manage mode and adds the address to both lists
    /// if missing, so the selection is valid even for a group outside the loaded directory.
    /// </summary>
    public void OpenGroup(string group)
    {
        SelectedMembershipMode = "Manage a group";
        if (!GroupAddresses.Contains(group)) GroupAddresses.Add(group);
        if (!GroupSuggestions.Contains(group)) GroupSuggestions.Add(group);
        // Setting SelectedGroup to its current value raises no change callback, so members are
        // loaded directly in that case.
        if (SelectedGroup == group) _ = LoadMembers();
        else SelectedGroup = group;
    }
    /// <summary>
    /// Every change of the group text clears the shown members. Text matching a known address
    /// (trimmed, ignoring case) loads that group's members. Any other text triggers a filter posted
    /// to the UI thread.
    /// </summary>
    partial void OnSelectedGroupChanged(string? value)
    {
        value ??= "";
        Members.Clear();
        SelectedMember = null;
        if (!GroupAddresses.Any(group => group.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            Dispatcher.UIThread.Post(
                GuardOrganizationCallback(() => { if (SelectedGroup == value) FilterGroups(value); }));
        if (GroupAddresses.Any(group => group.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))) _ = LoadMembers();
    }
    /// <summary>
    /// An exact known user email (trimmed, ignoring case) starts the groups lookup at once. Any
    /// other text only filters suggestions, in a UI-thread post guarded the same way as the group
    /// filter.
    /// </summary>
    partial void OnUserSearchChanged(string? value)
    {
        value ??= "";
        UserGroups.Clear();
        if (_directoryUsers.Any(user => user.Email.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))) _ = FindUserGroups();
        else Dispatcher.UIThread.Post(
            GuardOrganizationCallback(() => { if (UserSearch == value) FilterUsers(value); }));
    }
    /// <summary>
    /// Copies the chosen member into the editor fields. A null selection, such as after Members is
    /// cleared, leaves them as they are.
    /// </summary>
    partial void OnSelectedMemberChanged(WorkspaceGroupMember? value)
    {
        if (value is null) return;
        MemberEmail = value.Email;
        SelectedRole = Roles.FirstOrDefault(x => x.Equals(value.Role, StringComparison.OrdinalIgnoreCase)) ?? "MEMBER";
    }
    /// <summary>
    /// Choosing one of the user's groups sets SelectedGroup, which through OnSelectedGroupChanged
    /// loads that group's members.
    /// </summary>
    partial void OnSelectedUserGroupChanged(WorkspaceGroup? value)
    {
        if (value is null) return;
        SelectedGroup = value.Email;
    }
    /// <summary>
    /// Matches the query against addresses and display names; an empty query matches all. Results
    /// are sorted and capped at 100. GroupSuggestions is updated in place: entries that no longer
    /// match are removed and new matches are appended. For example, suggestions [a, c] with results
    /// [a, b, c] become [a, c, b].
    /// </summary>
    private void FilterGroups(string? query)
    {
        var search = query?.Trim() ?? "";
        var results = GroupAddresses
            .Where(group => search.Length == 0 || group.Contains(search, StringComparison.OrdinalIgnoreCase) || (_groupNames.TryGetValue(group, out var name) && name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(group => group, StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        foreach (var item in GroupSuggestions.Where(item => !results.Contains(item, StringComparer.OrdinalIgnoreCase)).ToArray()) GroupSuggestions.Remove(item);
        foreach (var result in results) if (!GroupSuggestions.Contains(result)) GroupSuggestions.Add(result);
    }
    /// <summary>
    /// Matches the query against email, display name, first name, last name and aliases. Results
    /// are ordered by display name, reduced to unique emails ignoring case and capped at 100.
    /// UserSuggestions is then updated in place, the same way as group suggestions.
    /// </summary>
    private void FilterUsers(string? query)
    {
        var search = query?.Trim() ?? "";
        var results = _directoryUsers
            .Where(user => search.Length == 0 || user.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.LastName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.Aliases.Any(alias => alias.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(user => user.DisplayName)
            .Select(user => user.Email).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        foreach (var item in UserSuggestions.Where(item => !results.Contains(item, StringComparer.OrdinalIgnoreCase)).ToArray()) UserSuggestions.Remove(item);
        foreach (var result in results) if (!UserSuggestions.Contains(result)) UserSuggestions.Add(result);
    }
    /// <summary>
    /// Loads the members of SelectedGroup, from the demo state or from the group service.
    /// </summary>
    [RelayCommand]
    public async Task LoadMembers()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
        operation.ThrowIfStale();
        if (DemoIsolationGate.IsActive || DemoModeRuntime.IsActive)
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
            try { IsBusy = true; Members.Clear();
                // Demo members are looked up by the exact SelectedGroup text. A group missing from
                // the demo state shows no members.
                if (DemoModeRuntime.Current.GroupMembers.TryGetValue(SelectedGroup, out var members)) foreach (var m in members) Members.Add(m);
                TechnicalDetails = "Demo Mode — no Google Groups API or GAM command was executed.";
            }
            finally { if (operation.IsCurrent) IsBusy = false; }
            return;
        }
        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(SelectedGroup)) return;
        // The version and group are captured before the await. The result is dropped if another
        // member load started or the selection changed meanwhile.
        var version = ++_memberLoadVersion;
        var group = SelectedGroup;
        try { IsBusy = true;
            var result = await operation.Await(_service.ListMembersAsync(org, group));
            if (version != _memberLoadVersion || SelectedGroup != group) return;
            // Shows the service's error text when there is any; otherwise it shows the command
            // preview.
            TechnicalDetails = result.Result.StandardError.Length > 0 ? result.Result.StandardError : result.Result.CommandPreview;
            Members.Clear();
            // Members are replaced even when the call failed, and the error dialog follows.
            foreach (var m in result.Members) Members.Add(m);
            if (!result.Result.Success) await operation.Await(DialogService.ShowAsync("Could not Load Members", result.Result.StandardError));
        }
        finally { if (operation.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Lists the groups containing the user in UserSearch. In demo mode these are the demo groups
    /// whose member list holds the trimmed email. Otherwise the service is called, and the result
    /// is dropped if a newer lookup started or the search text changed meanwhile.
    /// </summary>
    [RelayCommand]
    public async Task FindUserGroups()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
        operation.ThrowIfStale();
        if (DemoIsolationGate.IsActive || DemoModeRuntime.IsActive)
        {
            if (string.IsNullOrWhiteSpace(UserSearch)) return;
            try
            {
                IsBusy = true;
                UserGroups.Clear();
                var demo = DemoModeRuntime.Current;
                foreach (var g in demo.Groups.Where(g => demo.GroupMembers.TryGetValue(g.Email, out var m) && m.Any(m => m.Email.Equals(UserSearch.Trim(), StringComparison.OrdinalIgnoreCase))))
                    UserGroups.Add(g);
                TechnicalDetails = "Demo Mode — membership lookup simulated locally.";
            }
            finally { if (operation.IsCurrent) IsBusy = false; }
            return;
        }
        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(UserSearch)) return;
        var searchedUser = UserSearch.Trim(); var userLoad = ++_userGroupLoadVersion;
        try { IsBusy = true; var result = await operation.Await(_service.ListGroupsForUserAsync(org, searchedUser));
            if (userLoad != _userGroupLoadVersion || searchedUser != UserSearch.Trim()) return;
            TechnicalDetails = result.Result.StandardError.Length > 0 ? result.Result.StandardError : result.Result.CommandPreview;
            UserGroups.Clear(); foreach (var g in result.Groups) UserGroups.Add(g);
            if (!result.Result.Success) await operation.Await(DialogService.ShowAsync("Could not Find User Groups", result.Result.StandardError));
        }
        finally { if (operation.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Sets IsSelected on every group, then clears and re-adds the items so the collection raises
    /// Reset and Add notifications after the flags change.
    /// </summary>
    [RelayCommand] private void SelectAllUserGroups() { var groups = UserGroups.ToArray(); UserGroups.Clear(); foreach (var group in groups) { group.IsSelected = true; UserGroups.Add(group); } }
    [RelayCommand] private void ClearUserGroupSelection() { var groups = UserGroups.ToArray(); UserGroups.Clear(); foreach (var group in groups) { group.IsSelected = false; UserGroups.Add(group); } }
    /// <summary>
    /// Removes the searched user from every checked group after a high-impact confirmation. When
    /// DemoIsolationGate is active, it edits the demo member lists instead.
    /// </summary>
    [RelayCommand]
    private async Task RemoveUserFromCheckedGroups()
    {
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;

        if (DemoIsolationGate.IsActive)
        {
            var demoCheckedGroups = UserGroups.Where(group => group.IsSelected).ToArray();
            if (string.IsNullOrWhiteSpace(UserSearch)) { await DialogService.ShowAsync("User Required", "Select a user first."); return; }
            if (demoCheckedGroups.Length == 0) { await DialogService.ShowAsync("Groups Required", "Check at least one group."); return; }
            try
            {
                // Can throw in demo mode; the catch below shows the message in a dialog.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoConfirmed = await DialogService.ConfirmHighImpactAsync(
                    "Remove User From Checked Groups?", OrganizationName, UserSearch.Trim(),
                    $"Simulates removing this user from {demoCheckedGroups.Length:N0} group(s).", "Remove",
                    "Demo Mode — no Google Groups API or GAM command will be executed.");
                if (!demoConfirmed) return;
                var demo = DemoModeRuntime.Current;
                foreach (var group in demoCheckedGroups)
                    if (demo.GroupMembers.TryGetValue(group.Email, out var members))
                        members.RemoveAll(x => x.Email.Equals(UserSearch.Trim(), StringComparison.OrdinalIgnoreCase));
                Services.Notifications.NotificationService.ShowSuccess("Memberships removed", $"Removed from {demoCheckedGroups.Length:N0} simulated group(s).");
                await FindUserGroups();
            }
            catch (Exception ex) { await DialogService.ShowAsync("Group Membership Demo", ex.Message); }
            return;
        }

        var org = _context.Current.ActiveOrganization;
        var checkedGroups = UserGroups.Where(group => group.IsSelected).ToArray();
        if (org is null || string.IsNullOrWhiteSpace(UserSearch))
        {
            await DialogService.ShowAsync("User Required", "Select a user first.");
            return;
        }
        if (checkedGroups.Length == 0)
        {
            await DialogService.ShowAsync("Groups Required", "Check at least one group.");
            return;
        }

        var userEmail = UserSearch.Trim();
        // Two checked groups give "• a@x" and "• b@x" on separate lines inside the confirmation
        // text.
        var groupList = string.Join("\n", checkedGroups.Select(group => "• " + group.Email));
        var confirmed = await DialogService.ConfirmHighImpactAsync(
            "Remove User From Checked Groups?",
            org.DisplayName,
            userEmail,
            $"Removes this user from {checkedGroups.Length:N0} selected group(s): {groupList}.",
            "Remove",
            "This action changes multiple group memberships.");
        if (!confirmed) return;

        IsBusy = true;
        var succeeded = 0;
        var failures = new List<string>();

        try
        {
            // Removals run one at a time, and a failure is recorded without stopping the remaining
            // groups.
            foreach (var group in checkedGroups)
            {
                var result = await _service.RemoveMemberAsync(org, group.Email, userEmail);
                if (result.Success)
                {
                    succeeded++;
                }
                else
                {
                    failures.Add(group.Email + ": " + result.StandardError);
                }
            }

            if (failures.Count > 0)
            {
                // For example, with 3 checked groups and 1 failure, the dialog says "Removed from
                // 2 of 3 groups." and then lists each failure, separated by blank lines.
                await DialogService.ShowAsync(
                    "Some Membership Removals Failed",
                    $"Removed from {succeeded:N0} of {checkedGroups.Length:N0} groups.\n\n{string.Join("\n\n", failures)}");
            }
            else
            {
                Services.Notifications.NotificationService.ShowSuccess(
                    "Memberships removed",
                    $"Removed {userEmail} from {succeeded:N0} group(s).");
            }

            // Reloads the user's groups after any outcome, so removed groups disappear from the
            // list.
            await FindUserGroups();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private Task AddMember() => ChangeAsync(true);
    [RelayCommand] private Task RemoveMember() => ChangeAsync(false);
    /// <summary>
    /// Adds or removes MemberEmail in SelectedGroup, depending on add. Each path requires the
    /// change permission and a confirmation, then reloads the members.
    /// </summary>
    private async Task ChangeAsync(bool add)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
        operation.ThrowIfStale();
        if (!await operation.Await(RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership"))) return;
        if (!await operation.Await(RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership"))) return;
        if (DemoIsolationGate.IsActive || DemoModeRuntime.IsActive)
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup) || string.IsNullOrWhiteSpace(MemberEmail))
            {
                await operation.Await(DialogService.ShowAsync("Membership Information Required", "Select a group and enter a member email.")); return;
            }
            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var email = MemberEmail.Trim();
                var confirmed = await operation.Await(DialogService.ConfirmHighImpactAsync(add ? "Add Group Member?" : "Remove Group Member?", OrganizationName, SelectedGroup, add ? $"Simulates adding {email} as {SelectedRole}." : $"Simulates removing {email} from this group.", add ? "Add" : "Remove", "Demo Mode — no Google Groups API or GAM command will be executed."));
                if (!confirmed) return;
                var demo = DemoModeRuntime.Current;
                // Creates an empty member list for a demo group that has none yet.
                if (!demo.GroupMembers.TryGetValue(SelectedGroup, out var list)) demo.GroupMembers[SelectedGroup] = list = [];
                // Adding removes any existing entry with the same email, ignoring case, so a
                // repeated add changes the role instead of duplicating the member.
                if (add) { var existing = list.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)); if (existing is not null) list.Remove(existing); list.Add(new WorkspaceGroupMember(email, SelectedRole, "USER", "ACTIVE", "DEMO-MEMBER")); }
                else list.RemoveAll(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                TechnicalDetails = "Demo Mode — membership update simulated successfully.";
                NotificationService.ShowSuccess("Membership updated", email + " (simulated)");
                await operation.Await(LoadMembers());
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            { await operation.Await(DialogService.ShowAsync("Group Membership Demo", ex.Message)); }
            return;
        }
        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(SelectedGroup) || string.IsNullOrWhiteSpace(MemberEmail))
        {
            await operation.Await(DialogService.ShowAsync("Membership Information Required", "Select a group and enter a member email."));
            return;
        }
        // The group is captured before the dialog, so the service call targets the group named in
        // the confirmation even if the selection changes while the dialog is open.
        var selectedGroup = SelectedGroup;
        var confirmedChange = await operation.Await(DialogService.ConfirmHighImpactAsync(add ? "Add Group Member?" : "Remove Group Member?", org.DisplayName, selectedGroup, add ? $"Adds {MemberEmail.Trim()} as {SelectedRole}." : $"Removes {MemberEmail.Trim()} from this group.", add ? "Add" : "Remove"));
        if (!confirmedChange) return;
        var result = add ? await operation.Await(_service.AddMemberAsync(org, selectedGroup, MemberEmail.Trim(), SelectedRole)) : await operation.Await(_service.RemoveMemberAsync(org, selectedGroup, MemberEmail.Trim()));
        TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        if (!result.Success) { await operation.Await(DialogService.ShowAsync("Membership Update Failed", result.StandardError)); return; }
        NotificationService.ShowSuccess("Membership updated", MemberEmail.Trim());
        await operation.Await(LoadMembers());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    [RelayCommand] private void Back() => BackAction?.Invoke();
    /// <summary>
    /// Applies an edit from the member popup. Remove deletes the member; for an existing member,
    /// only the role is updated; otherwise the member is added. In demo mode any existing entry is
    /// always removed first and re-added unless remove is set, so add and role update act alike
    /// there.
    /// </summary>
    public async Task ApplyMemberPopupAsync(string email, string role, bool remove, bool existing)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (!await operation.Await(RequireTaskPermissionAsync(Services.Authorization.OrganizationPermission.GroupMembershipChange, "group membership"))) return;
            if (!await operation.Await(RequireTaskPermissionAsync(Services.Authorization.OrganizationPermission.GroupMembershipChange, "group membership"))) return;
            if (DemoIsolationGate.IsActive || DemoModeRuntime.IsActive)
            {
                if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
                try
                {
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    var state = DemoModeRuntime.Current;
                    if (!state.GroupMembers.TryGetValue(SelectedGroup, out var members)) state.GroupMembers[SelectedGroup] = members = [];
                    members.RemoveAll(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    if (!remove) members.Add(new WorkspaceGroupMember(email, role, "USER", "ACTIVE", "DEMO-MEMBER"));
                    TechnicalDetails = "Demo Mode — popup membership update simulated successfully.";
                    NotificationService.ShowSuccess("Membership updated", email + " (simulated)");
                    await operation.Await(LoadMembers());
                }
                catch (Exception exception) when (exception is not StaleOrganizationViewException)
                {
                    await operation.Await(Services.DialogService.ShowAsync("Group Membership Demo", exception.Message));
                }
                return;
            }
            var org = _context.Current.ActiveOrganization;
            // Unlike ChangeAsync, a missing organization or group returns silently, without a
            // dialog.
            if (org is null || string.IsNullOrWhiteSpace(SelectedGroup)) return;
            var result = remove ? await operation.Await(_service.RemoveMemberAsync(org, SelectedGroup, email)) : await operation.Await(existing ? _service.UpdateMemberRoleAsync(org, SelectedGroup, email, role) : _service.AddMemberAsync(org, SelectedGroup, email, role));
            TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
            if (!result.Success) { await operation.Await(Services.DialogService.ShowAsync("Membership Update Failed", result.StandardError)); return; }
            NotificationService.ShowSuccess("Membership updated", email);
            await operation.Await(LoadMembers());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    protected override bool UsesOrganizationScope => true;
    /// <summary>
    /// Restores every field and collection to its starting value. It bumps all three load versions
    /// so in-flight results are discarded, and clears _loadedOrganization so the next
    /// ApplyContextAsync does a full reload.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        _loadedOrganization = null;
        _groupNames?.Clear();
        _groupDirectoryLoadVersion++;
        _userGroupLoadVersion++;
        _memberLoadVersion++;
        _directoryUsers?.Clear();
        GroupAddresses?.Clear(); GroupSuggestions?.Clear(); UserSuggestions?.Clear(); Members?.Clear(); UserGroups?.Clear();
        OrganizationName = "";
        AvailabilityMessage = "";
        AvailabilityBackground = "#EFF6FF";
        AvailabilityBorder = "#B5D3F5";
        AvailabilityForeground = "#243044";
        SelectedGroup = "";
        MemberEmail = "";
        UserSearch = "";
        SelectedRole = "MEMBER";
        SelectedMember = null;
        SelectedUserGroup = null;
        SelectedMembershipMode = "Manage a group";
        IsBusy = false;
        TechnicalDetails = "";
    }
    /// <summary>
    /// Also clears this page's own busy flag along with the base busy state.
    /// </summary>
    protected override void ResetOrganizationBusyState() { base.ResetOrganizationBusyState(); IsBusy = false; }
}

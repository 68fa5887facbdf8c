/*
 * Backs a page for viewing and changing group memberships in the active organization, in two
 * modes: pick a group to list and edit its members, or pick a user to list the groups they belong
 * to and remove them from some of them. ApplyContextAsync runs at construction and on every
 * context change; it clears all lists and reloads the group addresses and directory users that
 * feed the suggestion filters. Typing an exact known group or user address starts LoadMembers or
 * FindUserGroups, while other text only refilters suggestions. Each load and change path first
 * checks DemoIsolationGate.IsActive and, in demo mode, edits the in-memory DemoModeRuntime data
 * instead of calling GroupAdminService; after a successful change the affected list is reloaded.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupMembershipViewModel : ViewModelBase
{
    private readonly GroupAdminService _service = new();
    private readonly IUserAdminService _users = new UserAdminService(null, null);
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Cache of directory users for the active organization. FilterUsers reads it for suggestions,
    /// and OnUserSearchChanged uses it to check for an exact email match; it is not bound to the
    /// view directly.
    /// </summary>
    private readonly List<Core.Models.DirectoryUser> _directoryUsers = [];
    /// <summary>
    /// Incremented by each ApplyContextAsync call. A call that has awaited compares its captured
    /// value with this field and stops if a newer load has started, so results for a previously
    /// selected organization are not appended.
    /// </summary>
    private int _contextLoadVersion;

    /// <summary>
    /// Full sorted address list for the organization. GroupSuggestions is the filtered view of it,
    /// capped at 100 entries.
    /// </summary>
    public ObservableCollection<string> GroupAddresses { get; } = [];
    public ObservableCollection<string> GroupSuggestions { get; } = [];
    public ObservableCollection<string> UserSuggestions { get; } = [];
    /// <summary>
    /// OnSelectedMemberChanged maps a member's role onto one of these values case-insensitively,
    /// falling back to MEMBER.
    /// </summary>
    public ObservableCollection<string> Roles { get; } = ["MEMBER", "MANAGER", "OWNER"];
    public ObservableCollection<Models.Admin.WorkspaceGroupMember> Members { get; } = [];
    public ObservableCollection<Models.Admin.WorkspaceGroup> UserGroups { get; } = [];
    /// <summary>
    /// These strings must match the literals used by SelectedMembershipMode, the two Show commands
    /// and the Is…Mode properties exactly, since those use plain string equality.
    /// </summary>
    public IReadOnlyList<string> MembershipModes { get; } = ["Manage a group", "Find groups for a user"];

    [ObservableProperty] private string _selectedMembershipMode = "Manage a group";
    public bool IsManageGroupMode => SelectedMembershipMode == "Manage a group";
    public bool IsFindUserGroupsMode => SelectedMembershipMode == "Find groups for a user";

    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _availabilityMessage = "";
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";
    [ObservableProperty] private string _selectedGroup = "";
    [ObservableProperty] private Models.Admin.WorkspaceGroupMember? _selectedMember;
    [ObservableProperty] private string _memberEmail = "";
    [ObservableProperty] private string _userSearch = "";
    [ObservableProperty] private string _selectedRole = "MEMBER";
    [ObservableProperty] private Models.Admin.WorkspaceGroup? _selectedUserGroup;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _technicalDetails = "";

    /// <summary>
    /// Invoked by the Back command; when it is null, Back does nothing.
    /// </summary>
    public Action? BackAction { get; set; }

    public GroupMembershipViewModel()
    {
        // The returned task is discarded, so the constructor and the event handler return at once
        // while loading continues. Overlapping loads are resolved by the version check inside
        // ApplyContextAsync.
        _context.ContextChanged += (_, e) => _ = ApplyContextAsync(e.Snapshot);
        _ = ApplyContextAsync(_context.Current);
    }

    [RelayCommand] private void ShowManageGroupMode() { SelectedMembershipMode = "Manage a group"; }
    [RelayCommand] private void ShowFindUserGroupsMode() { SelectedMembershipMode = "Find groups for a user"; }

    partial void OnSelectedMembershipModeChanged(string value)
    {
        // The two mode flags are computed properties, so they are re-announced by hand whenever
        // the mode changes.
        OnPropertyChanged(nameof(IsManageGroupMode));
        OnPropertyChanged(nameof(IsFindUserGroupsMode));
    }

    partial void OnSelectedGroupChanged(string value)
    {
        var selected = value.Trim();
        if (GroupAddresses.Any(group => group.Equals(selected, StringComparison.OrdinalIgnoreCase)))
        {
            _ = LoadMembers();
            return;
        }
        // FilterGroups receives the untrimmed text and trims it itself; posting queues the rebuild
        // on the UI thread instead of running it inside the setter.
        Dispatcher.UIThread.Post(() => FilterGroups(value));
    }

    partial void OnUserSearchChanged(string value)
    {
        // Only the email is compared here, so a typed display name refilters suggestions but never
        // starts a lookup.
        if (_directoryUsers.Any(user => user.Email.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            _ = FindUserGroups();
            return;
        }
        Dispatcher.UIThread.Post(() => FilterUsers(value));
    }

    partial void OnSelectedMemberChanged(Models.Admin.WorkspaceGroupMember? value)
    {
        if (value is null) return;
        MemberEmail = value.Email;
        // Example: a member role of "owner" selects "OWNER", while an unlisted role such as
        // "ADMIN" falls back to "MEMBER".
        SelectedRole = Roles.FirstOrDefault(x => x.Equals(value.Role, StringComparison.OrdinalIgnoreCase)) ?? "MEMBER";
    }

    partial void OnSelectedUserGroupChanged(Models.Admin.WorkspaceGroup? value)
    {
        if (value is null) return;
        // Copying the address into SelectedGroup goes through OnSelectedGroupChanged, which loads
        // that group's members when the address is in GroupAddresses.
        SelectedGroup = value.Email;
    }

    private async Task ApplyContextAsync(OrganizationContextSnapshot snapshot)
    {
        // Captured before any await so that every later check can tell whether this load is still
        // the latest one.
        var loadVersion = ++_contextLoadVersion;
        if (DemoIsolationGate.IsActive)
        {
            var demo = DemoModeRuntime.Current;
            // The display name depends only on whether the demo domain contains "demo2"; any other
            // demo domain shows "Demo Mode".
            OrganizationName = demo.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
            GroupAddresses.Clear();
            GroupSuggestions.Clear();
            Members.Clear();
            UserGroups.Clear();
            UserSuggestions.Clear();
            _directoryUsers.Clear();
            // Each setter runs its change hook with an empty value, which queues refilters of both
            // suggestion lists.
            SelectedGroup = MemberEmail = UserSearch = "";
            AvailabilityMessage = "Demo Mode — group membership changes are simulated locally.";
            AvailabilityBackground = "#FFF3CD"; AvailabilityBorder = "#FFE08A"; AvailabilityForeground = "#6B4F00";
            // Demo groups are sorted but not trimmed or deduplicated, unlike in the live path
            // below.
            foreach (var group in demo.Groups.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase)) GroupAddresses.Add(group.Email);
            foreach (var user in demo.Users) _directoryUsers.Add(user);
            FilterGroups("");
            FilterUsers("");
            await Task.CompletedTask;
            return;
        }

        OrganizationName = snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
        GroupAddresses.Clear();
        GroupSuggestions.Clear();
        Members.Clear();
        UserGroups.Clear();
        UserSuggestions.Clear();
        _directoryUsers.Clear();
        // Lists are cleared before the organization check, so having no organization leaves the
        // page empty.
        SelectedGroup = MemberEmail = UserSearch = "";
        if (snapshot.ActiveOrganization is null)
        {
            AvailabilityMessage = "Add or select an organization.";
            // Returns before the banner colours are assigned, so they keep whatever values the
            // previous context set.
            return;
        }

        // The availability service supplies both the message and the banner colours for the
        // directory feature.
        var availability = new FeatureAvailabilityService().Get(snapshot.ActiveOrganization, "directory", "Group membership");
        AvailabilityMessage = availability.Message;
        AvailabilityBackground = availability.BannerBackground;
        AvailabilityBorder = availability.BannerBorder;
        AvailabilityForeground = availability.BannerForeground;
        // The command result is discarded, so a failed group listing only shows up as an empty
        // list.
        var (groups, _) = await _service.ListGroupsAsync(snapshot.ActiveOrganization);
        if (loadVersion != _contextLoadVersion) return;
        // Trims, drops blank or null addresses, deduplicates ignoring case (the first spelling is
        // kept) and sorts. Example: ["B@x ", "b@x", null, "a@x"] becomes ["a@x", "B@x"].
        foreach (var email in groups
            .Select(group => group.Email?.Trim())
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .Select(email => email!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(email => email, StringComparer.OrdinalIgnoreCase))
        {
            // Skips any address already present, ignoring case.
            if (!GroupAddresses.Any(existing => existing.Equals(email, StringComparison.OrdinalIgnoreCase)))
            {
                GroupAddresses.Add(email);
            }
        }
        FilterGroups("");

        // Group addresses are already shown at this point; a failure here only leaves user
        // suggestions empty, because the catch swallows every exception.
        try
        {
            var users = await _users.GetUsersAsync(
                snapshot.ActiveOrganization,
                OrganizationPermission.GroupMembershipView);
            // Same staleness check as after the group load, repeated because the user request also
            // awaits.
            if (loadVersion != _contextLoadVersion) return;

            foreach (var user in users)
            {
                _directoryUsers.Add(user);
            }

            FilterUsers("");
        }
        catch
        {
            // Manual entry remains available if directory-user suggestions are unavailable.
        }
    }

    /// <summary>
    /// Case-insensitive substring match capped at 100 results. An empty or blank query lists the
    /// first 100 addresses in alphabetical order.
    /// </summary>
    private void FilterGroups(string query)
    {
        var search = query.Trim();
        var matches = GroupAddresses
            .Where(group => search.Length == 0 || group.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group, StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();
        GroupSuggestions.Clear();
        foreach (var group in matches)
        {
            GroupSuggestions.Add(group);
        }
    }

    private void FilterUsers(string query)
    {
        var search = query.Trim();

        // A user matches if the query appears in their email, display name, first name or last
        // name. Matches are sorted by display name with the default comparer, reduced to unique
        // emails ignoring case, and capped at 100. Example: "ann" matches a first name of
        // "Joanna".
        var matches = _directoryUsers
            .Where(user =>
                search.Length == 0 ||
                user.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                user.LastName.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(user => user.DisplayName)
            .Select(user => user.Email)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();

        UserSuggestions.Clear();
        foreach (var user in matches)
        {
            UserSuggestions.Add(user);
        }
    }

    [RelayCommand]
    public async Task LoadMembers()
    {
        if (DemoIsolationGate.IsActive)
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
            try
            {
                IsBusy = true;
                Members.Clear();
                // When no demo entry exists for the group, the list stays empty and no error is
                // shown.
                if (DemoModeRuntime.Current.GroupMembers.TryGetValue(SelectedGroup, out var members))
                    foreach (var member in members) Members.Add(member);
                TechnicalDetails = "Demo Mode — no Google Groups API or GAM command was executed.";
            }
            finally { IsBusy = false; }
            return;
        }

        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(SelectedGroup)) return;
        try
        {
            IsBusy = true;
            var (members, result) = await _service.ListMembersAsync(org, SelectedGroup);
            // Shows the error output when there is any, and otherwise the command preview; later
            // change paths use the same rule.
            TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
            Members.Clear();
            // Members is refilled before the failure dialog, so a failed call leaves whatever
            // partial list the service returned.
            foreach (var member in members) Members.Add(member);
            if (!result.Success) await DialogService.ShowAsync("Could not Load Members", result.StandardError);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task FindUserGroups()
    {
        if (DemoIsolationGate.IsActive)
        {
            if (string.IsNullOrWhiteSpace(UserSearch)) return;
            try
            {
                IsBusy = true;
                UserGroups.Clear();
                var demo = DemoModeRuntime.Current;
                foreach (var group in demo.Groups.Where(g => demo.GroupMembers.TryGetValue(g.Email, out var members)
                    && members.Any(m => m.Email.Equals(UserSearch.Trim(), StringComparison.OrdinalIgnoreCase))))
                    UserGroups.Add(group);
                TechnicalDetails = "Demo Mode — membership lookup simulated locally.";
            }
            finally { IsBusy = false; }
            return;
        }

        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(UserSearch)) return;
        try
        {
            IsBusy = true;
            var (groups, result) = await _service.ListGroupsForUserAsync(org, UserSearch.Trim());
            TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
            UserGroups.Clear();
            foreach (var group in groups) UserGroups.Add(group);
            if (!result.Success) await DialogService.ShowAsync("Could not Find User Groups", result.StandardError);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void SelectAllUserGroups()
    {
        // Each item's flag is set, then the item is removed and re-added, so the collection raises
        // change events for every row.
        var groups = UserGroups.ToArray();
        UserGroups.Clear();
        foreach (var group in groups)
        {
            group.IsSelected = true;
            UserGroups.Add(group);
        }
    }

    [RelayCommand]
    private void ClearUserGroupSelection()
    {
        // Same rebuild as SelectAllUserGroups, clearing the flag instead.
        var groups = UserGroups.ToArray();
        UserGroups.Clear();
        foreach (var group in groups)
        {
            group.IsSelected = false;
            UserGroups.Add(group);
        }
    }

    [RelayCommand]
    private async Task RemoveUserFromCheckedGroups()
    {
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;

        if (DemoIsolationGate.IsActive)
        {
            // The checked groups are snapshotted before any dialog, so toggling checkboxes while a
            // dialog is open does not change the set acted on.
            var demoCheckedGroups = UserGroups.Where(group => group.IsSelected).ToArray();
            if (string.IsNullOrWhiteSpace(UserSearch)) { await DialogService.ShowAsync("User Required", "Select a user first."); return; }
            if (demoCheckedGroups.Length == 0) { await DialogService.ShowAsync("Groups Required", "Check at least one group."); return; }
            try
            {
                // May throw when demo writes are not allowed; the catch below shows the message
                // and nothing is changed.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var confirmed = await DialogService.ConfirmHighImpactAsync(
                    "Remove User From Checked Groups?", OrganizationName, UserSearch.Trim(),
                    $"Simulates removing this user from {demoCheckedGroups.Length:N0} group(s).", "Remove",
                    "Demo Mode — no Google Groups API or GAM command will be executed.");
                if (!confirmed) return;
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
        // A missing organization also produces the "User Required" message.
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
        // Builds one bulleted line per checked group so the confirmation dialog lists every
        // address affected.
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
            // Removals run one at a time, and a failed result does not stop the loop; each failure
            // records the group address with its error text.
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
                // Example: with 3 groups checked and 1 failing, the dialog reads "Removed from 2
                // of 3 groups." followed by the failing address and its error.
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

            // Refreshes even after partial failure. FindUserGroups clears IsBusy in its own
            // finally block, so the flag drops before this method's finally runs.
            await FindUserGroups();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand] private Task AddMember() => ChangeAsync(true);
    [RelayCommand] private Task RemoveMember() => ChangeAsync(false);

    /// <summary>
    /// Shared body of AddMember and RemoveMember; add selects between the two wordings and the two
    /// service calls.
    /// </summary>
    private async Task ChangeAsync(bool add)
    {
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;

        if (DemoIsolationGate.IsActive)
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup) || string.IsNullOrWhiteSpace(MemberEmail))
            {
                await DialogService.ShowAsync("Membership Information Required", "Select a group and enter a member email.");
                return;
            }
            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var email = MemberEmail.Trim();
                var confirmed = await DialogService.ConfirmHighImpactAsync(
                    add ? "Add Group Member?" : "Remove Group Member?", OrganizationName, SelectedGroup,
                    add ? $"Simulates adding {email} as {SelectedRole}." : $"Simulates removing {email} from this group.",
                    add ? "Add" : "Remove", "Demo Mode — no Google Groups API or GAM command will be executed.");
                if (!confirmed) return;
                var demo = DemoModeRuntime.Current;
                // Creates an empty list for a group with no demo entry, so the first simulated add
                // can be stored.
                if (!demo.GroupMembers.TryGetValue(SelectedGroup, out var members))
                {
                    members = [];
                    demo.GroupMembers[SelectedGroup] = members;
                }
                if (add)
                {
                    // Adding an email that is already present replaces it, which acts as a role
                    // change. Example: an existing "Ann@x" MEMBER entry, when "ann@x" is added as
                    // OWNER, is removed and the new OWNER entry is appended at the end.
                    var existing = members.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    if (existing is not null) members.Remove(existing);
                    members.Add(new Models.Admin.WorkspaceGroupMember(email, SelectedRole, "USER", "ACTIVE", "DEMO-MEMBER"));
                }
                else
                {
                    // Removes every entry with that email, ignoring case; removing an email that
                    // is not present just does nothing.
                    members.RemoveAll(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                }
                TechnicalDetails = "Demo Mode — membership update simulated successfully.";
                Services.Notifications.NotificationService.ShowSuccess("Membership updated", email + " (simulated)");
                await LoadMembers();
            }
            catch (Exception ex) { await DialogService.ShowAsync("Group Membership Demo", ex.Message); }
            return;
        }

        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(SelectedGroup) || string.IsNullOrWhiteSpace(MemberEmail))
        {
            await DialogService.ShowAsync("Membership Information Required", "Select a group and enter a member email.");
            return;
        }
        // The group is captured before the confirmation dialog, so the group shown in the dialog
        // is the one the service call acts on.
        var selectedGroup = SelectedGroup;
        if (!await DialogService.ConfirmHighImpactAsync(
            add ? "Add Group Member?" : "Remove Group Member?",
            org.DisplayName,
            selectedGroup,
            add ? $"Adds {MemberEmail.Trim()} as {SelectedRole}." : $"Removes {MemberEmail.Trim()} from this group.",
            add ? "Add" : "Remove"))
        {
            return;
        }
        var result = add
            ? await _service.AddMemberAsync(org, selectedGroup, MemberEmail.Trim(), SelectedRole)
            : await _service.RemoveMemberAsync(org, selectedGroup, MemberEmail.Trim());
        TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        // On failure the member list is not reloaded and no success notice is shown.
        if (!result.Success)
        {
            await DialogService.ShowAsync("Membership Update Failed", result.StandardError);
            return;
        }
        Services.Notifications.NotificationService.ShowSuccess("Membership updated", MemberEmail.Trim());
        await LoadMembers();
    }

    [RelayCommand] private void Back() { BackAction?.Invoke(); }

    /// <summary>
    /// Applies one edit from the member popup without a confirmation dialog. remove takes priority;
    /// otherwise existing chooses between a role update and an add.
    /// </summary>
    public async Task ApplyMemberPopupAsync(string email, string role, bool remove, bool existing)
    {
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;
        if (!await RequireTaskPermissionAsync(OrganizationPermission.GroupMembershipChange, "group membership")) return;

        if (DemoIsolationGate.IsActive)
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup)) return;
            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demo = DemoModeRuntime.Current;
                if (!demo.GroupMembers.TryGetValue(SelectedGroup, out var members))
                {
                    members = [];
                    demo.GroupMembers[SelectedGroup] = members;
                }
                // In demo mode any entry with this email is always dropped first and re-added
                // unless removing, so the existing flag makes no difference here.
                members.RemoveAll(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                if (!remove) members.Add(new Models.Admin.WorkspaceGroupMember(email, role, "USER", "ACTIVE", "DEMO-MEMBER"));
                TechnicalDetails = "Demo Mode — popup membership update simulated successfully.";
                Services.Notifications.NotificationService.ShowSuccess("Membership updated", email + " (simulated)");
                await LoadMembers();
            }
            catch (Exception ex) { await DialogService.ShowAsync("Group Membership Demo", ex.Message); }
            return;
        }

        var org = _context.Current.ActiveOrganization;
        if (org is null || string.IsNullOrWhiteSpace(SelectedGroup)) return;
        // Example cases: remove=true removes the member whatever existing is; remove=false with
        // existing=true updates the role; both false adds the member.
        var result = remove
            ? await _service.RemoveMemberAsync(org, SelectedGroup, email)
            : existing
                ? await _service.UpdateMemberRoleAsync(org, SelectedGroup, email, role)
                : await _service.AddMemberAsync(org, SelectedGroup, email, role);
        TechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        // On failure the list keeps its previous contents; it is reloaded only after a success.
        if (!result.Success) await DialogService.ShowAsync("Membership Update Failed", result.StandardError);
        else
        {
            Services.Notifications.NotificationService.ShowSuccess("Membership updated", email);
            await LoadMembers();
        }
    }
}

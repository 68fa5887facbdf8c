/*
 * Lets an administrator add or remove memberships for many users across many groups in one action.
 * LoadAsync fills two full lists, _allGroups and _allUsers, from demo sample data or from the
 * active organization. ApplyFilters copies the matching items into the bound Groups and Users
 * collections, and LoadAsync runs again whenever the organization context changes. Check marks
 * live on the shared BulkChoice instances, so changing a filter keeps them. RunAsync reads the
 * checks from the full lists, asks for confirmation, then runs one command per group and user pair
 * and records one result row for each pair.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class BulkChoice : ObservableObject
{
    /// <summary>
    /// Each item's check state, which RunAsync reads from the full lists rather than from the
    /// filtered collections.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string Value { get; }
    public string Name { get; }

    public DateTimeOffset? LastLogin { get; set; }
    /// <summary>
    /// Any value before the year 2000 counts as no sign-in, so a default timestamp such as
    /// 0001-01-01 shows "Never signed in". The constructor calls in this view model pass no last
    /// login.
    /// </summary>
    public string LastLoginDisplay => LastLogin is { Year: >= 2000 } value ? value.ToLocalTime().ToString("g") : "Never signed in";
    public string ManagementGroup { get; set; } = "";
    public string AccountType { get; set; } = "Employee";

    public BulkChoice(string value, string name, string managementGroup = "", string accountType = "Employee", DateTimeOffset? lastLogin = null)
    {
        Value = value; Name = name; ManagementGroup = managementGroup; AccountType = accountType; LastLogin = lastLogin;
    }

    /// <summary>
    /// An empty search matches every item; otherwise a case-insensitive substring match on any of
    /// the four fields counts, so "sales" matches a group named "Sales Team". ApplyFilters trims
    /// the search text before passing it in.
    /// </summary>
    public bool Matches(string search) => search.Length == 0 ||
        Value.Contains(search, StringComparison.OrdinalIgnoreCase) || Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
        ManagementGroup.Contains(search, StringComparison.OrdinalIgnoreCase) || AccountType.Contains(search, StringComparison.OrdinalIgnoreCase);
}

public sealed partial class GroupBulkMembershipViewModel : ViewModelBase
{
    private readonly GroupAdminService _service = new();
    private readonly IUserAdminService _users = new UserAdminService();
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Master lists that own every loaded item; Groups and Users below only mirror the subset that
    /// passes the current filters.
    /// </summary>
    private readonly List<BulkChoice> _allGroups = [];
    private readonly List<BulkChoice> _allUsers = [];

    public Action? BackAction { get; set; }
    public ObservableCollection<BulkChoice> Groups { get; } = [];
    public ObservableCollection<BulkChoice> Users { get; } = [];
    public ObservableCollection<GroupBulkResult> Results { get; } = [];
    /// <summary>
    /// Offered choices for SelectedRole, which is only passed when adding; removals ignore it.
    /// </summary>
    public ObservableCollection<string> Roles { get; } = ["MEMBER", "MANAGER", "OWNER"];

    [ObservableProperty] private string _selectedRole = "MEMBER";
    [ObservableProperty] private string _groupSearch = "";
    [ObservableProperty] private string _userSearch = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "Select groups and users, then review the action.";

    public GroupBulkMembershipViewModel()
    {
        // Reloads on every organization switch; the returned task is discarded, so the constructor
        // does not wait for loading.
        _context.ContextChanged += (_, _) => _ = LoadAsync();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clears everything first, so a reload also drops all existing check marks.
        _allGroups.Clear(); _allUsers.Clear(); Groups.Clear(); Users.Clear();
        if (DemoModeRuntime.IsActive)
        {
            var demo = DemoModeRuntime.Current;
            // Demo groups are sorted by email and demo users by display name, both
            // case-insensitively.
            foreach (var group in demo.Groups.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase)) _allGroups.Add(new BulkChoice(group.Email, group.Name));
            foreach (var user in demo.Users.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)) _allUsers.Add(new BulkChoice(user.Email, user.DisplayName));
            ApplyFilters();
            Status = "Demo Mode — select groups and users. No Google Workspace action will run.";
            await Task.CompletedTask;
            return;
        }
        // With no active organization the lists stay empty and Status keeps its previous text.
        if (_context.Current.ActiveOrganization is not { } org)
        {
            return;
        }
        // Group listing is outside the try below, so a failure here ends the load before any users
        // are added.
        foreach (var group in (await _service.ListGroupsAsync(org)).Groups)
        {
            _allGroups.Add(new BulkChoice(group.Email, group.Name));
        }

        // A failure reading users is swallowed so the groups still appear; the user list simply
        // stays empty.
        try
        {
            foreach (var user in await _users.GetUsersAsync(org, OrganizationPermission.GroupMembershipView))
            {
                _allUsers.Add(new BulkChoice(user.Email, user.DisplayName));
            }
        }
        catch
        {
            // Group administration consent may not include user-directory access.
        }

        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var search = GroupSearch.Trim();
        Groups.Clear();
        foreach (var item in _allGroups.Where(x => x.Matches(search)))
        {
            Groups.Add(item);
        }

        search = UserSearch.Trim();
        Users.Clear();
        foreach (var item in _allUsers.Where(x => x.Matches(search)))
        {
            Users.Add(item);
        }
    }

    /// <summary>
    /// Changing either search box refilters both lists.
    /// </summary>
    partial void OnGroupSearchChanged(string value) => ApplyFilters();
    partial void OnUserSearchChanged(string value) => ApplyFilters();

    [RelayCommand]
    private Task AddSelected() => RunAsync(true);

    [RelayCommand]
    private Task RemoveSelected() => RunAsync(false);

    /// <summary>
    /// Shared by the add and remove commands; add selects which service call and which wording
    /// apply.
    /// </summary>
    private async Task RunAsync(bool add)
    {
        var org = _context.Current.ActiveOrganization;
        // Selections are taken from the full lists, so items hidden by the current filter still
        // take part if checked.
        var groups = _allGroups.Where(x => x.IsSelected).ToArray();
        var users = _allUsers.Where(x => x.IsSelected).ToArray();
        if (org == null || groups.Length == 0 || users.Length == 0) { await DialogService.ShowAsync("Selections Required", "Check at least one group and one user."); return; }
        // One command per pair, for example 3 groups × 4 users = 12 commands.
        var commands = groups.Length * users.Length;
        var confirmed = await DialogService.ConfirmHighImpactAsync(
            add ? "Add Bulk Memberships?" : "Remove Bulk Memberships?",
            org.DisplayName,
            $"{users.Length:N0} user(s) × {groups.Length:N0} group(s)",
            $"{(add ? "Adds" : "Removes")} memberships using {commands:N0} audited command(s).", "Run",
            "Bulk membership changes may affect many Google Workspace accounts and groups.");
        if (!confirmed) return;

        if (DemoModeRuntime.IsActive)
        {
            Results.Clear();
            IsBusy = true;
            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demo = DemoModeRuntime.Current;
                // In this scenario every third pair fails: with 12 pairs, indexes 3, 6, 9 and 12
                // fail, leaving 8 passed.
                var simulateFailure = DemoModeRuntime.Scenario == "Partial bulk failure";
                var index = 0;
                var successCount = 0;
                foreach (var group in groups)
                {
                    foreach (var user in users)
                    {
                        index++;
                        var passed = !simulateFailure || index % 3 != 0;
                        var detail = passed
                            ? "Demo Mode — membership updated in isolated sample data."
                            : "Simulated Google API failure for this item. No membership change was made.";
                        if (passed)
                        {
                            // Creates the group's member list on first use so the add path has
                            // somewhere to insert.
                            if (!demo.GroupMembers.TryGetValue(group.Value, out var members))
                            {
                                members = [];
                                demo.GroupMembers[group.Value] = members;
                            }

                            // Matching is case-insensitive. Adding an existing member or removing
                            // an absent one changes nothing but still counts as passed.
                            var existing = members.FirstOrDefault(x => x.Email.Equals(user.Value, StringComparison.OrdinalIgnoreCase));
                            if (add && existing == null)
                            {
                                members.Add(new WorkspaceGroupMember(user.Value, SelectedRole, "USER", "ACTIVE", user.Value));
                            }
                            if (!add && existing != null)
                            {
                                members.Remove(existing);
                            }
                            successCount++;
                        }
                        Results.Add(new GroupBulkResult(group.Value, user.Value, add ? "Add" : "Remove", passed ? "Passed" : "Failed", detail));
                    }
                }

                // Inserted at index 0 so the newest record comes first; the event id takes the
                // first 8 hex characters of a new GUID, upper-cased.
                demo.History.Insert(0, new AdministrativeHistoryRecord
                {
                    EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                    Timestamp = DateTimeOffset.Now,
                    Organization = org.DisplayName,
                    ActorDisplayName = DemoModeRuntime.ActorDisplayName,
                    ActorEmail = DemoModeRuntime.ActorEmail,
                    Action = add ? "Bulk group members added" : "Bulk group members removed",
                    Target = $"{users.Length:N0} user(s) × {groups.Length:N0} group(s)",
                    Summary = $"{successCount:N0} succeeded; {commands - successCount:N0} failed in Demo Mode.",
                    Connector = "Groups",
                    Success = successCount == commands,
                    ExitCode = successCount == commands ? 0 : 1
                });
                Status = $"Completed {commands:N0} simulated command(s): {successCount:N0} passed, {commands - successCount:N0} failed.";
                // A success notice appears only when every pair passed; any failure raises a
                // warning instead.
                if (successCount == commands)
                {
                    NotificationService.ShowSuccess("Bulk membership complete", Status);
                }
                else
                {
                    NotificationService.ShowWarning("Bulk membership partially completed", Status + " Review the per-user results.");
                }
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                await DialogService.ShowAsync("Bulk Membership Demo", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        // The live path runs the commands one at a time in group-then-user order, so results
        // appear as each call returns. There is no catch here: an exception from a service call
        // leaves the results so far, and finally still clears IsBusy, but Status is not updated.
        Results.Clear();
        IsBusy = true;
        var success = 0;
        try
        {
            foreach (var group in groups)
            {
                foreach (var user in users)
                {
                    var result = add
                        ? await _service.AddMemberAsync(org, group.Value, user.Value, SelectedRole)
                        : await _service.RemoveMemberAsync(org, group.Value, user.Value);
                    // The service's StandardError text becomes the row's detail for both passed
                    // and failed items.
                    Results.Add(new GroupBulkResult(group.Value, user.Value, add ? "Add" : "Remove", result.Success ? "Passed" : "Failed", result.StandardError));
                    if (result.Success)
                    {
                        success++;
                    }
                }
            }

            // Passed plus failed always equals commands, since every pair adds exactly one result.
            Status = $"Completed {commands:N0} command(s): {success:N0} passed, {commands - success:N0} failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Navigation is delegated to whatever the host assigned; if BackAction is unset, nothing
    /// happens.
    /// </summary>
    [RelayCommand]
    private void Back() => BackAction?.Invoke();
}

/*
 * Runs a page where an admin checks several groups and several users, then adds or removes every
 * user-group pairing in one confirmed run. Choices are loaded into master lists, either from demo
 * sample data or from the active organization through the group and user admin services. The
 * visible Groups and Users collections are rebuilt from those lists whenever a search text
 * changes. Each load or run opens an organization view operation and awaits through it, and a
 * StaleOrganizationViewException from that scope is caught and ignored. In demo mode sample data
 * is changed, with optional simulated failures and a history record; otherwise each pair becomes
 * one service call, and every outcome lands in Results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class BulkChoice : ObservableObject
{
    public string Value { get; }
    public string Name { get; }
    public string ManagementGroup { get; set; } = "";
    public string AccountType { get; set; } = "Employee";
    public DateTimeOffset? LastLogin { get; set; } [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Any login before year 2000, including the default DateTimeOffset of year 1, shows as "Never
    /// signed in" rather than a meaningless date.
    /// </summary>
    public string LastLoginDisplay => LastLogin is { Year: >= 2000 } login ? login.ToLocalTime().ToString("g") : "Never signed in";
    public BulkChoice(string value, string name, string managementGroup = "", string accountType = "Employee", DateTimeOffset? lastLogin = null) { Value = value; Name = name; ManagementGroup = managementGroup; AccountType = accountType; LastLogin = lastLogin; }
    /// <summary>
    /// Case-insensitive substring match across four fields, and an empty search matches everything.
    /// ApplyFilters passes trimmed text, so a search of only spaces also matches all.
    /// </summary>
    public bool Matches(string search) => search.Length == 0 || Value.Contains(search, StringComparison.OrdinalIgnoreCase) || Name.Contains(search, StringComparison.OrdinalIgnoreCase) || ManagementGroup.Contains(search, StringComparison.OrdinalIgnoreCase) || AccountType.Contains(search, StringComparison.OrdinalIgnoreCase);
}

public sealed partial class GroupBulkMembershipViewModel : ViewModelBase
{
    private readonly GroupAdminService _service = new();
    private readonly IUserAdminService _users =
        new UserAdminService(
            null,
            null
        );
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// These master lists keep every loaded choice, while Groups and Users only hold the filtered
    /// subset. Because both share the same BulkChoice objects, IsSelected survives filtering.
    /// </summary>
    private readonly List<BulkChoice> _allGroups = [];
    private readonly List<BulkChoice> _allUsers = [];
    public System.Action? BackAction { get; set; }
    public ObservableCollection<BulkChoice> Groups { get; } = [];
    public ObservableCollection<BulkChoice> Users { get; } = [];
    public ObservableCollection<GroupBulkResult> Results { get; } = [];
    public ObservableCollection<string> Roles { get; } = ["MEMBER", "MANAGER", "OWNER"];
    [ObservableProperty] private string _selectedRole = "MEMBER";
    [ObservableProperty] private string _groupSearch = "";
    [ObservableProperty] private string _userSearch = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "Select groups and users, then review the action.";
    public GroupBulkMembershipViewModel()
    {
        // Each organization switch starts a fresh load; the task is discarded, so errors surface
        // only through Status.
        _context.ContextChanged += (_, _) => _ = LoadAsync();
        _ = LoadAsync();
    }
    partial void OnGroupSearchChanged(string value) => ApplyFilters();
    partial void OnUserSearchChanged(string value) => ApplyFilters();
    private async Task LoadAsync()
    {
        // The scope ties this load to the current organization view, so results from an earlier
        // organization are never applied after a switch.
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // All four lists are cleared first so that choices from a previous organization never
            // stay visible, even when a permission check below returns early.
            _allGroups.Clear();
            _allUsers.Clear();
            Groups.Clear();
            Users.Clear();
            if (DemoModeRuntime.IsActive)
            {
                var demo = DemoModeRuntime.Current;
                // Demo data is sorted here (groups by email, users by display name), whereas live
                // data keeps the order the services return.
                foreach (var group in demo.Groups.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase)) _allGroups.Add(new BulkChoice(group.Email, group.Name));
                foreach (var user in demo.Users.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)) _allUsers.Add(new BulkChoice(user.Email, user.DisplayName));
                ApplyFilters();
                Status = "Demo Mode — select groups and users. No Google Workspace action will run.";
                // Awaiting an already completed task keeps this branch inside the async method
                // with no real work.
                await Task.CompletedTask;
                return;
            }

            // With no active organization, or missing either permission, the method returns with
            // empty lists and leaves Status unchanged.
            var org = _context.Current.ActiveOrganization;
            if (org == null)
            {
                return;
            }

            if (!OrganizationPermissionService.HasActivePermission(
                    OrganizationPermission.BulkExecute))
            {
                return;
            }

            if (!OrganizationPermissionService.HasActivePermission(
                    OrganizationPermission
                        .GroupMembershipView))
            {
                return;
            }

            (IReadOnlyList<WorkspaceGroup> groups, AdministrativeOperationResult _) =
                await orgScope.Await(_service.ListGroupsAsync(
                    org,
                    OrganizationPermission
                        .GroupMembershipView
                ));

            foreach (WorkspaceGroup group in groups)
            {
                _allGroups.Add(new BulkChoice(
                    group.Email,
                    group.Name
                ));
            }

            // Users load in their own try so that a failure still keeps the groups and runs
            // ApplyFilters. The filter lets a stale-scope exception pass on to the outer handler.
            try
            {
                IReadOnlyList<WorkspaceAdminTools.Core.Models.DirectoryUser> users =
                    await orgScope.Await(
                        _users.GetUsersAsync(org, OrganizationPermission.GroupMembershipView)
                    );

                foreach (WorkspaceAdminTools.Core.Models.DirectoryUser user in users)
                {
                    _allUsers.Add(new BulkChoice(user.Email, user.DisplayName));
                }
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException)
            {
                Status = "User suggestions could not be loaded. " + ex.Message;
            }

            ApplyFilters();
        }
        catch (StaleOrganizationViewException)
        {
        }
        catch (Exception ex)
        {
            // Errors are reported only while this load is still current, so a late failure cannot
            // overwrite the status of a newer organization.
            if (orgScope.IsCurrent)
            {
                Status = "Groups could not be loaded. Retry by reopening this page. " +
                         ex.Message;
            }
        }
    }
    /// <summary>
    /// Rebuilds both visible collections from the master lists. It is called after each search
    /// change and at the end of each load.
    /// </summary>
    private void ApplyFilters()
    {
        string groupSearch = GroupSearch.Trim();
        Groups.Clear();
        foreach (BulkChoice item in _allGroups.Where(x => x.Matches(groupSearch))) Groups.Add(item);
        string userSearch = UserSearch.Trim();
        Users.Clear();
        foreach (BulkChoice item in _allUsers.Where(x => x.Matches(userSearch))) Users.Add(item);
    }
    [RelayCommand] private Task AddSelected() { return RunAsync(true); }
    [RelayCommand] private Task RemoveSelected() { return RunAsync(false); }
    /// <summary>
    /// add chooses between adding and removing; both commands share the selection checks, the
    /// confirmation and the result handling.
    /// </summary>
    private async Task RunAsync(bool add)
    {
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var org = _context.Current.ActiveOrganization;
            // Selection is read from the full lists, so an item that is checked but hidden by the
            // current search is still included in the run.
            var groups = _allGroups.Where(x => x.IsSelected).ToArray();
            var users = _allUsers.Where(x => x.IsSelected).ToArray();
            if (org == null || groups.Length == 0 || users.Length == 0) { await orgScope.Await(DialogService.ShowAsync("Selections Required", "Check at least one group and one user.")); return; }
            // One command per pair: for example, 3 groups and 4 users give 12 commands, which the
            // confirmation dialog shows before anything runs.
            int commands = groups.Length * users.Length;
            if (!await orgScope.Await(
                    DialogService.ConfirmHighImpactAsync(
                        add
                            ? "Add Bulk Memberships?"
                            : "Remove Bulk Memberships?",
                        org.DisplayName,
                        $"{users.Length:N0} user(s) × {groups.Length:N0} group(s)",
                        $"{(add ? "Adds" : "Removes")} memberships using {commands:N0} audited command(s).",
                        "Run",
                        "Bulk membership changes may affect many Google Workspace accounts and groups."
                    )
                )) return;
            if (DemoModeRuntime.IsActive)
            {
                Results.Clear();
                IsBusy = true;
                try
                {
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    var demo = DemoModeRuntime.Current;
                    // Only the named demo scenario turns on simulated failures; any other scenario
                    // passes every item.
                    var simulateFailure = DemoModeRuntime.Scenario == "Partial bulk failure";
                    var index = 0;
                    var successCount = 0;
                    foreach (var group in groups)
                    {
                        foreach (var user in users)
                        {
                            index++;
                            // With failures simulated, every third pair fails. For 12 pairs,
                            // indexes 3, 6, 9 and 12 fail, so 8 pass and 4 fail.
                            var passed = !simulateFailure || index % 3 != 0;
                            var detail = passed
                                ? "Demo Mode — membership updated in isolated sample data."
                                : "Simulated Google API failure for this item. No membership change was made.";
                            if (passed)
                            {
                                // A group with no member list in the sample data gets an empty
                                // one, so adding to it works.
                                if (!demo.GroupMembers.TryGetValue(group.Value, out var members))
                                {
                                    members = [];
                                    demo.GroupMembers[group.Value] = members;
                                }

                                var existing = members.FirstOrDefault(x => x.Email.Equals(user.Value, StringComparison.OrdinalIgnoreCase));
                                // Adding an existing member or removing a non-member changes
                                // nothing but still counts as passed. An existing member keeps its
                                // original role.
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

                    // The record goes in at index 0, putting the newest entry first. The event id
                    // uses the first 8 hex characters of a new GUID in upper case.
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
            // The live path runs one awaited service call per pair in sequence, groups outer and
            // users inner, so the results follow that order.
            Results.Clear(); IsBusy = true; int success = 0;
            try
            {
                foreach (var group in groups) foreach (var user in users)
                    {
                        // The call result decides Passed or Failed, and its StandardError becomes
                        // the row detail. A stale scope aborts the loop and keeps the rows already
                        // added.
                        var result = add ? await orgScope.Await(_service.AddMemberAsync(org, group.Value, user.Value, SelectedRole)) : await orgScope.Await(_service.RemoveMemberAsync(org, group.Value, user.Value));
                        Results.Add(new GroupBulkResult(group.Value, user.Value, add ? "Add" : "Remove", result.Success ? "Passed" : "Failed", result.StandardError));
                        if (result.Success) success++;
                    }
                // Status is set only when the loop finishes; an abort leaves the earlier status in
                // place.
                Status = $"Completed {commands:N0} command(s): {success:N0} passed, {commands - success:N0} failed.";
            }
            finally
            {
                // IsBusy is cleared here only while the scope is current; both reset methods at
                // the end of this class also set it to false.
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    [RelayCommand] private void Back() => BackAction?.Invoke();

    /// <summary>
    /// Opts this page into the base class's organization scoping, which
    /// BeginOrganizationViewOperation and the reset overrides below take part in.
    /// </summary>
    protected override bool UsesOrganizationScope => true;
    /// <summary>
    /// Brings the page back to its initial state: empty lists, the MEMBER role, no search text and
    /// the default prompt, matching the field initializers.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        _allGroups?.Clear();
        _allUsers?.Clear();
        Groups?.Clear();
        Users?.Clear();
        Results?.Clear();
        SelectedRole = "MEMBER";
        GroupSearch = "";
        UserSearch = "";
        IsBusy = false;
        Status = "Select groups and users, then review the action.";
    }

    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
}

/*
 * Backs a page that lists the protected users for the current organization, lets an Owner add or
 * remove them, and shows which restriction areas the organization policy turns on. RefreshAsync is
 * the central step: it rebuilds the directory lookup list, the protected-user list and the
 * restriction flags, and the add and remove paths call it again after each change. Every public
 * path first checks DemoModeRuntime.IsActive and, when it is on, works against the in-memory demo
 * service instead of the cloud API. Typing in the email or display-name box filters DirectoryUsers
 * into the suggestion lists. Picking a suggestion fills both boxes behind a guard flag, so the
 * edit does not start a new search. IsBusy and the Owner role drive the Can* properties that
 * enable the buttons.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class SensitiveUsersViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Called on each use rather than stored, so the role, organization name and ID follow the
    /// current session; a null result means no organization and stops the cloud paths.
    /// </summary>
    private readonly Func<CloudSessionOrganization?> _membership;
    private readonly IUserAdminService _userAdminService = new WorkspaceAdminTools.Services.Admin.UserAdminService(null, null);
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// Holds the deduplicated, sorted directory entries that RefreshAsync loads; the two suggestion
    /// lists below hold at most eight filtered entries from this list.
    /// </summary>
    public ObservableCollection<SensitiveUserDirectoryOption> DirectoryUsers { get; } = new();
    public ObservableCollection<SensitiveUserDirectoryOption> EmailSuggestions { get; } = new();
    public ObservableCollection<SensitiveUserDirectoryOption> DisplayNameSuggestions { get; } = new();
    /// <summary>
    /// Changing the selection raises CanRemove, so the remove button follows the list selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    private CloudSensitiveUser? selectedUser;
    [ObservableProperty] private bool isEmailSuggestionOpen;
    [ObservableProperty] private bool isDisplayNameSuggestionOpen;
    /// <summary>
    /// Set only while ApplySuggestionValue writes Email and DisplayName, so the change handlers
    /// skip the search that typing would start.
    /// </summary>
    private bool _isApplyingSuggestion;
    /// <summary>
    /// The attributes raise CanRefresh, CanAdd and CanRemove; CanSavePolicy is not listed here and
    /// is raised by hand where IsBusy changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRefresh))]
    [NotifyPropertyChangedFor(nameof(CanAdd))]
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    private bool isBusy;

    public bool CanRefresh => !IsBusy;

    /// <summary>
    /// Only Email is checked, so an empty display name is allowed; OnEmailChanged raises this
    /// property because Email has no attribute for it.
    /// </summary>
    public bool CanAdd => !IsBusy && !string.IsNullOrWhiteSpace(Email);

    public ObservableCollection<CloudSensitiveUser> Users { get; } = new();
    private readonly WorkspaceAdminTools.Services.Demo.DemoSensitiveUsersService _demoSensitiveUsers = new();
    /// <summary>
    /// Each row holds a category, the policy key matched against the policy's RestrictedTasks, a
    /// label, a description and a flag; every refresh overwrites IsEnabled on each row from the
    /// policy.
    /// </summary>
    public ObservableCollection<SensitiveUserRestrictionOption> RestrictionOptions { get; } =
    [
        new("Users", "UsersSuspend", "Suspend or unsuspend", "Blocks suspension-status changes for a protected user.", true),
        new("Gmail", "GmailDelegationChange", "Change delegation", "Blocks adding or removing delegates from a protected mailbox.", true),
        new("Gmail", "GmailVacationChange", "Change vacation responder", "Blocks enabling, disabling, or editing auto-reply for a protected mailbox.", false),
        new("Gmail", "GmailForwardingChange", "Change forwarding addresses", "Blocks adding or removing forwarding addresses from a protected mailbox.", false),
        new("Gmail", "GmailSendAsChange", "Change Send-As aliases", "Blocks adding or removing Send-As identities from a protected mailbox.", false),
        new("Gmail", "GmailSignatureChange", "Change signatures", "Blocks updating or clearing signatures for a protected mailbox.", false),
        new("Gmail", "GmailFiltersChange", "Change filters", "Blocks creating or deleting filters in a protected mailbox.", false),
        new("Gmail", "GmailProtocolsChange", "Change POP or IMAP", "Blocks POP and IMAP setting changes for a protected mailbox.", false),
        new("Groups", "GroupMembershipChange", "Change group membership", "Blocks adding, removing, or changing the role of a protected group member.", true),
        new("Calendar", "CalendarPermissionsChange", "Change Calendar permissions", "Blocks adding, updating, or removing ACL entries for a protected user's calendar.", true),
        new("Calendar", "CalendarEventsDelete", "Delete Calendar events", "Blocks deleting events from a protected user's calendar.", false),
        new("Drive", "DriveFilesView", "View My Drive files", "Blocks browsing and searching a protected user's My Drive.", true),
        new("Drive", "DriveFilesChange", "Change My Drive files", "Blocks trash, restore, and other file changes in a protected user's My Drive.", false),
        new("Drive", "DrivePermissionsView", "View My Drive permissions", "Blocks reading file permissions in a protected user's My Drive.", false),
        new("Drive", "DrivePermissionsChange", "Change My Drive permissions", "Blocks adding, removing, updating, or transferring file permissions.", false),
        new("Drive", "DriveRestrictSharing", "Restrict My Drive sharing", "Blocks removal of public or domain sharing from protected-user files.", false),
        new("Drive", "DriveLimitedAccessView", "View Limited Access", "Blocks reading Limited Access state in a protected user's My Drive.", false),
        new("Drive", "DriveLimitedAccessChange", "Change Limited Access", "Blocks enabling or disabling Limited Access in a protected user's My Drive.", false),
        new("Shared Drives", "SharedDriveMembershipChange", "Change protected-user membership", "Blocks Shared Drive permission changes involving a protected user.", true)
    ];
    [ObservableProperty] private bool protectionEnabled = true;
    [ObservableProperty] private string policyStatus = "Only Owners can change organization-wide restrictions.";
    [ObservableProperty] private string directoryLookupStatus = "Start typing to search the organization directory.";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string displayName = "";

    public SensitiveUsersViewModel(GoogleIdentityService identity, Func<CloudSessionOrganization?> membership)
    {
        _identity = identity;
        _membership = membership;
    }

    /// <summary>
    /// Demo mode reloads everything from the demo services and returns early; otherwise, with no
    /// organization, only the list is emptied. The cloud path clears the directory and suggestion
    /// state, fills DirectoryUsers when the context service has an active organization, then loads
    /// the users and policy and records a snapshot before showing the users.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        var membership = _membership();
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            try
            {
                IsBusy = true;
                var demo = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current;
                DirectoryUsers.Clear();
                // The inner try keeps a failed or denied directory lookup from stopping the rest
                // of the refresh; it only swaps the status text so the user knows to type a full
                // address.
                try
                {
                    // The role check throws into the catch just below, so a role without directory
                    // permission still gets the protected-user list and policy.
                    if (!OrganizationPermissionService.HasPermission(_membership(), OrganizationPermission.ViewSensitiveUsersDirectory))
                        throw new UnauthorizedAccessException("Directory lookup is not authorized for this role.");
                    WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
                    foreach (var value in demo.Users.Where(item => !string.IsNullOrWhiteSpace(item.Email))
                        .GroupBy(item => item.Email.Trim(), StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .OrderBy(item => string.IsNullOrWhiteSpace(item.DisplayName) ? item.Email : item.DisplayName,
                            StringComparer.OrdinalIgnoreCase))
                        DirectoryUsers.Add(new(value.Email.Trim(), value.DisplayName));
                    DirectoryLookupStatus = "Start typing to search the organization directory.";
                }
                catch
                {
                    DirectoryLookupStatus = "Directory suggestions are unavailable. Enter the user's full email address; display name is optional.";
                }
                Users.Clear();
                foreach (var value in _demoSensitiveUsers.GetUsers().OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
                    Users.Add(value);
                var policy = _demoSensitiveUsers.GetPolicy();
                ProtectionEnabled = policy.Enabled;
                foreach (var option in RestrictionOptions)
                    option.IsEnabled = policy.RestrictedTasks.Contains(option.Key, StringComparer.OrdinalIgnoreCase);
                PolicyStatus = $"Demo protection is on for {RestrictionOptions.Count(x => x.IsEnabled)} task area(s).";
                SelectedUser = null;
                // The role can differ in demo mode, so the role-derived properties are raised
                // again.
                RefreshRoleState();
                OnPropertyChanged(nameof(OrganizationName));
                OnPropertyChanged(nameof(RemovalHelp));
            }
            finally { IsBusy = false; }
            return;
        }
        // Without an organization, only the user list and selection are reset; the directory list,
        // status text and policy flags keep their earlier values.
        if (membership is null)
        {
            Users.Clear();
            SelectedUser = null;
            return;
        }

        try
        {
            IsBusy = true;
            DirectoryUsers.Clear();
            EmailSuggestions.Clear();
            DisplayNameSuggestions.Clear();
            IsEmailSuggestionOpen = false;
            IsDisplayNameSuggestionOpen = false;
            // The directory lookup uses the organization from the shared context service, while
            // the user list and policy below use the session membership's ID; when no context
            // organization is set, DirectoryUsers stays empty and the status text is unchanged.
            var selectedOrganization = _organizationContext.Current.ActiveOrganization;
            if (selectedOrganization is not null)
            {
            try
            {
                // The guard object lives to the end of this try block and is disposed once the
                // lookup has finished or thrown.
                using var decision = OrganizationExecutionAuthorizationGuard.BeginSensitiveUsersDirectoryLookup();
                // Applies the same dedupe and ordering as the demo path to the users returned for
                // the ViewSensitiveUsersDirectory permission.
                foreach (var value in (await _userAdminService.GetUsersAsync(
                    selectedOrganization,
                    OrganizationPermission.ViewSensitiveUsersDirectory))
                    .Where(item => !string.IsNullOrWhiteSpace(item.Email))
                    .GroupBy(item => item.Email.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(item => string.IsNullOrWhiteSpace(item.DisplayName) ? item.Email : item.DisplayName,
                        StringComparer.OrdinalIgnoreCase))
                    DirectoryUsers.Add(new(value.Email.Trim(), value.DisplayName));
                DirectoryLookupStatus = "Start typing to search the organization directory.";
            }
            catch
            {
                DirectoryLookupStatus = "Directory suggestions are unavailable. Enter the user's full email address; display name is optional.";
            }
            }

            // Both requests start before either is awaited, so they run at the same time. WhenAll
            // throws if either fails, which lands in the outer catch, and the two awaits after it
            // only read the finished results.
            var api = new WorkspaceAuditApiClient(_identity);
            var usersTask = api.GetSensitiveUsersAsync(membership.OrganizationId);
            var policyTask = api.GetSensitiveUserPolicyAsync(membership.OrganizationId);
            await Task.WhenAll(usersTask, policyTask);
            var users = await usersTask;
            var policy = await policyTask;
            ProtectionEnabled = policy.Enabled;
            // Keys match case-insensitively, so a policy listing 'gmailforwardingchange' still
            // turns on the GmailForwardingChange row.
            foreach (var option in RestrictionOptions)
                option.IsEnabled = policy.RestrictedTasks.Contains(
                    option.Key,
                    StringComparer.OrdinalIgnoreCase);
            // For example, with three rows enabled the text reads 'Protection is on for 3 task
            // area(s).'
            PolicyStatus = policy.Enabled
                ? $"Protection is on for {RestrictionOptions.Count(option => option.IsEnabled)} task area(s)."
                : "Sensitive Users restrictions are turned off for this organization.";

            // The snapshot is recorded before Users is replaced; if recording throws, the dialog
            // appears and the old list stays on screen.
            await SensitiveUserProtectionGuard.CreateConfigured()
                .RecordSnapshotAsync(membership.OrganizationId, users, policy);
            Users.Clear();
            foreach (var user in users) Users.Add(user);
            SelectedUser = null;
            // These properties read _membership() instead of observable fields, so they are raised
            // by hand after each refresh.
            OnPropertyChanged(nameof(IsOwner));
            OnPropertyChanged(nameof(IsPolicyEditorVisible));
            OnPropertyChanged(nameof(CanSavePolicy));
            OnPropertyChanged(nameof(CanRemove));
            OnPropertyChanged(nameof(OrganizationName));
            OnPropertyChanged(nameof(RemovalHelp));
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not load Sensitive Users", ex.Message);
        }
        finally
        {
            IsBusy = false;
            // IsBusy does not notify CanSavePolicy through its attributes, so it is raised here
            // after the busy flag drops.
            OnPropertyChanged(nameof(CanSavePolicy));
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        await AddUserAsync(Email, DisplayName);
    }

    /// <summary>
    /// Public so a caller can pass values other than the bound fields. The email is trimmed and
    /// must be non-empty; in demo mode only the email is stored and the display name is ignored. On
    /// success both input fields are cleared and RefreshAsync reloads the page; any failure shows a
    /// dialog and keeps the typed values.
    /// </summary>
    public async Task AddUserAsync(string? email, string? displayName)
    {
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            var demoEmail = (email ?? string.Empty).Trim();
            if (demoEmail.Length == 0) return;
            try
            {
                _demoSensitiveUsers.Add(demoEmail);
                Email = "";
                DisplayName = "";
                await DialogService.ShowAsync("Sensitive User added", demoEmail + " was added for this demo session only.");
                await RefreshAsync();
            }
            catch (Exception ex) { await DialogService.ShowAsync("Could not add Sensitive User", ex.Message); }
            return;
        }


        var membership = _membership();
        var normalizedEmail = (email ?? string.Empty).Trim();
        if (membership is null || string.IsNullOrWhiteSpace(normalizedEmail))
            return;

        try
        {
            IsBusy = true;
            var api = new WorkspaceAuditApiClient(_identity);
            await api.AddSensitiveUserAsync(
                membership.OrganizationId,
                normalizedEmail,
                (displayName ?? string.Empty).Trim());
            // SensitiveUserProtectionGuard is told of the new email only after the API call
            // returns without throwing.
            await SensitiveUserProtectionGuard.CreateConfigured()
                .RecordAddedAsync(membership.OrganizationId, normalizedEmail);
            Email = "";
            DisplayName = "";
            // RefreshAsync sets IsBusy back to false in its own finally, before this method's
            // finally runs.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not add Sensitive User", ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The demo branch removes by WatId with no role check or confirmation. The cloud branch needs
    /// a membership, a selection and the Owner role, asks for confirmation, then removes through
    /// the API, records the removal and refreshes.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            var demo = SelectedUser;
            if (demo is null) return;
            try
            {
                _demoSensitiveUsers.Remove(demo.WatId);
                await DialogService.ShowAsync("Sensitive User removed", demo.Email + " was removed for this demo session only.");
                await RefreshAsync();
            }
            catch (Exception ex) { await DialogService.ShowAsync("Could not remove Sensitive User", ex.Message); }
            return;
        }


        var membership = _membership();
        var selected = SelectedUser;
        if (membership is null || selected is null || !IsOwner)
            return;

        var confirmed = await DialogService.ConfirmHighImpactAsync(
            "Remove Sensitive User protection?",
            membership.DisplayName,
            string.IsNullOrWhiteSpace(selected.Email) ? "Legacy Sensitive Users record" : selected.Email,
            "This user will no longer be protected by the organization Sensitive Users list.",
            "Remove protection",
            "Only the WAT protection entry is removed. The Google Workspace user is not changed.");
        if (!confirmed) return;

        try
        {
            IsBusy = true;
            var api = new WorkspaceAuditApiClient(_identity);
            await api.RemoveSensitiveUserAsync(membership.OrganizationId, selected);
            await SensitiveUserProtectionGuard.CreateConfigured()
                .RecordRemovedAsync(membership.OrganizationId, selected.Email);
            await RefreshAsync();
        }
        catch (CloudAccessDeniedException)
        {
            await DialogService.ShowAsync(
                "Owner access required",
                "Only an active organization Owner can remove Sensitive User protection.");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not remove Sensitive User", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Demo mode takes the role from DemoModeRuntime, and otherwise the role comes from the session
    /// membership; the match ignores case, and a null role or no membership gives false.
    /// </summary>
    public bool IsOwner => string.Equals(
        (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive ? WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Role : _membership()?.Role),
        "Owner",
        StringComparison.OrdinalIgnoreCase);

    public bool IsPolicyEditorVisible => IsOwner;

    public bool CanSavePolicy => IsOwner && !IsBusy;

    public bool CanRemove => !IsBusy && IsOwner && SelectedUser is not null;

    public string OrganizationName => _membership()?.DisplayName ?? "No organization selected";

    public string RemovalHelp => IsOwner
        ? "Owners can remove protection after explicit confirmation."
        : "Only an organization Owner can remove protection.";

    /// <summary>
    /// Raises every property that depends on the role, for use when the role may have changed
    /// without a refresh.
    /// </summary>
    public void RefreshRoleState()
    {
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(IsPolicyEditorVisible));
        OnPropertyChanged(nameof(CanSavePolicy));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(RemovalHelp));
    }

    public void ApplyEmailSuggestion(SensitiveUserDirectoryOption value)
    {
        ApplySuggestionValue(value);
    }

    public void ApplyDisplayNameSuggestion(SensitiveUserDirectoryOption value)
    {
        ApplySuggestionValue(value);
    }

    /// <summary>
    /// The flag is cleared in finally, so a throwing setter cannot leave the search turned off;
    /// both lists are then closed and emptied.
    /// </summary>
    private void ApplySuggestionValue(SensitiveUserDirectoryOption value)
    {
        _isApplyingSuggestion = true;
        try
        {
            Email = value.Email;
            DisplayName = value.DisplayName;
        }
        finally
        {
            _isApplyingSuggestion = false;
        }
        IsEmailSuggestionOpen = false;
        IsDisplayNameSuggestionOpen = false;
        EmailSuggestions.Clear();
        DisplayNameSuggestions.Clear();
    }

    private void RefreshEmailSuggestions(string? value)
    {
        var query = (value ?? string.Empty).Trim();
        EmailSuggestions.Clear();
        if (query.Length < 2)
        {
            IsEmailSuggestionOpen = false;
            return;
        }
        foreach (var item in DirectoryUsers
            .Where(item => item.Email.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8))
            EmailSuggestions.Add(item);
        IsEmailSuggestionOpen = EmailSuggestions.Count > 0;
    }

    /// <summary>
    /// Uses the same match as the email list with the two tests swapped; because they are joined by
    /// OR, a given query yields the same entries in both lists.
    /// </summary>
    private void RefreshDisplayNameSuggestions(string? value)
    {
        var query = (value ?? string.Empty).Trim();
        DisplayNameSuggestions.Clear();
        if (query.Length < 2)
        {
            IsDisplayNameSuggestionOpen = false;
            return;
        }
        foreach (var item in DirectoryUsers
            .Where(item => item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.Email.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(8))
            DisplayNameSuggestions.Add(item);
        IsDisplayNameSuggestionOpen = DisplayNameSuggestions.Count > 0;
    }

    /// <summary>
    /// CanAdd is raised even while a suggestion is applied, so picking a suggestion enables the add
    /// button.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        OnPropertyChanged(nameof(CanAdd));
        if (!_isApplyingSuggestion)
            RefreshEmailSuggestions(value);
    }

    /// <summary>
    /// CanAdd does not depend on DisplayName, so only the suggestions are refreshed.
    /// </summary>
    partial void OnDisplayNameChanged(string value)
    {
        if (!_isApplyingSuggestion)
            RefreshDisplayNameSuggestions(value);
    }
}

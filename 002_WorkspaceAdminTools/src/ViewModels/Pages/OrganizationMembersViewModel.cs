/*
 * Backs the organization administration page. It loads an organization's admin members, pending
 * invitations, recovery-code status, inactivity timeout and organization-wide feature controls. It
 * sends member, invitation, recovery-code and permission changes through a WorkspaceAuditApiClient
 * built for each operation. The current organization is read through the _membership delegate on
 * every use, so properties derived from it must be notified by hand when it changes. Each async
 * operation opens an organization-view scope, routes its awaits through it, and ends quietly on
 * StaleOrganizationViewException. A static permission catalog drives both the organization feature
 * toggles and the per-Administrator task-permission editor.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationMembersViewModel : ViewModelBase
{
    /// <summary>
    /// Identity used to build every API client and to recognise the signed-in user's own account in
    /// CanTransferOwnership.
    /// </summary>
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Invoked on each read rather than cached, so Owner checks and the header follow whichever
    /// organization it returns at that moment; null means no organization, and most operations then
    /// return early.
    /// </summary>
    private readonly Func<CloudSessionOrganization?> _membership;
    /// <summary>
    /// Reloads the signed-in session after changes to roles or organization settings, and after the
    /// service denies access.
    /// </summary>
    private readonly Func<Task> _refreshSession;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveTaskPermissions))] private bool _isTaskPermissionBusy;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveTaskPermissions))] private bool _hasTaskPermissionChanges;
    /// <summary>
    /// Permission revision returned with the selected member's configuration. It is sent back with
    /// every update and replaced from the save response; it is 0 while nothing is loaded.
    /// </summary>
    private long _taskPermissionRevision;

    /// <summary>
    /// Set by any IsEnabled toggle and cleared only by a reload or a successful save, so switching
    /// a feature back to its loaded value still leaves Save enabled.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveOrganizationFeatures))] private bool _hasOrganizationFeatureChanges;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSaveOrganizationFeatures))] private bool _isOrganizationFeatureBusy;
    [ObservableProperty] private bool _isOrganizationFeaturesExpanded;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsIndividualPermissionEditorVisible))] private bool _isIndividualPermissionsExpanded;

    public string OrganizationFeatureSummary
    {
        // Counts every feature choice across all groups. With the 28 catalog entries loaded and 3
        // switched off, this reads "3 of 28 managed features are disabled."; with no groups loaded
        // the total is 0 and the not-loaded text is shown.
        get
        {
            int total = OrganizationFeatureGroups.Sum(group => group.Items.Count);
            int disabled = OrganizationFeatureGroups.Sum(group => group.Items.Count(item => !item.IsEnabled));
            if (total == 0) return "Feature availability has not loaded.";
            return disabled == 0 ? $"All {total} managed features are available." : $"{disabled} of {total} managed features are disabled.";
        }
    }
    public System.Collections.ObjectModel.ObservableCollection<OrganizationFeatureControlGroup> OrganizationFeatureGroups { get; } = new();
    [ObservableProperty] private string _organizationFeatureStatus = "Organization-wide feature controls are loading.";
    /// <summary>
    /// True only for an Owner of the current organization, comparing the role ignoring case; a null
    /// membership yields false.
    /// </summary>
    public bool CanManageOrganizationFeatures => string.Equals(_membership()?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
    public bool CanSaveOrganizationFeatures => CanManageOrganizationFeatures && !IsOrganizationFeatureBusy && HasOrganizationFeatureChanges;

    public OrganizationMembersViewModel(GoogleIdentityService identity, Func<CloudSessionOrganization?> membership, Func<Task> refreshSession)
    {
        _identity = identity;
        _membership = membership;
        _refreshSession = refreshSession;
    }


    public ObservableCollection<CloudMember> Members { get; } = new();
    public ObservableCollection<CloudInvitation> Invitations { get; } = new();
    public ObservableCollection<MemberTaskPermissionChoice> TaskPermissions { get; } = new();
    /// <summary>
    /// Default prompt, restored by ResetOrganizationViewState and by a task-permission load that
    /// has no selection.
    /// </summary>
    [ObservableProperty] private string _taskPermissionStatus = "Select an active Administrator, then choose Customize permissions to set individual access.";
    /// <summary>
    /// Role string returned with the loaded permission configuration and echoed back on save; it
    /// stays empty while nothing is loaded.
    /// </summary>
    private string _taskPermissionRole = "";
    /// <summary>
    /// Case-insensitive set of the permissions that the member's role grants by default; save sends
    /// only those permissions whose selected value differs from this set.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _taskPermissionBaseline = new(StringComparer.OrdinalIgnoreCase);
    public System.Collections.ObjectModel.ObservableCollection<MemberTaskPermissionGroup> TaskPermissionGroups { get; } = new();
    /// <summary>
    /// Invoked, when set, after task permissions are saved and the confirmation dialog returns.
    /// </summary>
    public Action? CloseOrganizationTaskPermissionsDialog { get; set; }
    /// <summary>
    /// Catalog shared by the organization feature toggles and the per-member editor. Each entry
    /// holds a group, a label, the permissions granted at View level, the permissions granted at
    /// Write level, and the display text for those two levels. Some entries have an empty View or
    /// Write list, and Directory Sync maps Write to two permissions. GroupBy keeps groups in the
    /// order they first appear, so this order sets the display order of the groups.
    /// </summary>
    private static readonly TaskPermissionDefinition[] TaskPermissionCatalog =
    [
        new("Gmail", "Delegation", ["GmailDelegationView"], ["GmailDelegationChange"], "View", "Write"),
        new("Gmail", "Vacation responders", ["GmailVacationView"], ["GmailVacationChange"], "View", "Write"),
        new("Gmail", "Forwarding", ["GmailForwardingView"], ["GmailForwardingChange"], "View", "Write"),
        new("Gmail", "Send-As aliases", ["GmailSendAsView"], ["GmailSendAsChange"], "View", "Write"),
        new("Gmail", "Signatures", ["GmailSignatureView"], ["GmailSignatureChange"], "View", "Write"),
        new("Gmail", "Filters", ["GmailFiltersView"], ["GmailFiltersChange"], "View", "Write"), new("Gmail", "POP / IMAP", ["GmailProtocolsView"], ["GmailProtocolsChange"], "View", "Write"),
        new("Groups", "Groups", ["GroupsView"], ["GroupsChange"], "View", "Write"),
        new("Groups", "Membership", ["GroupMembershipView"], ["GroupMembershipChange"], "View", "Write"),
        new("Groups", "Settings", ["GroupSettingsView"], ["GroupSettingsChange"], "View", "Write"),
        new("Calendar", "User calendars", ["CalendarView"], Array.Empty<string>(), "View", "Write"),
        new("Calendar", "Permissions", ["CalendarPermissionsView"], ["CalendarPermissionsChange"], "View", "Write"),
        new("Calendar", "Resources", ["CalendarResourcesView"], ["CalendarResourcesChange"], "View", "Write"),
        new("Calendar", "Events", ["CalendarEventsView"], ["CalendarEventsDelete"], "View", "Write"),
        new("Drive", "Files", ["DriveFilesView"], ["DriveFilesChange"], "View", "Write"),
        new("Drive", "Permissions / ACLs", ["DrivePermissionsView"], ["DrivePermissionsChange"], "View", "Write"),
        new("Drive", "Restricted sharing", Array.Empty<string>(), ["DriveRestrictSharing"], "View", "Write"),
        new("Drive", "Limited Access", ["DriveLimitedAccessView"], ["DriveLimitedAccessChange"], "View", "Write"),
        new("Drive", "Shared Drives", ["SharedDrivesView"], ["SharedDrivesChange"], "View", "Write"),
        new("Directory", "Users", ["UsersView"], ["UsersSuspend"], "View", "Write"),
        new("Directory", "Bulk operations", Array.Empty<string>(), ["BulkExecute"], "View", "Write"),
        new("Directory Sync", "Directory Sync", ["DirectorySyncView"], ["DirectorySyncRun", "DirectorySyncConfigure"], "View", "Write"),
        new("Account governance", "Action Center", ["AccountActionCenterView"], Array.Empty<string>(), "View", "Write"),
        new("Account governance", "Generic IDs", ["GenericIdsView"], ["GenericIdsChange"], "View", "Write"),
        new("Account governance", "Freelancers", ["FreelancersView"], ["FreelancersChange"], "View", "Write"),
        new("Oversight", "Audit History", ["ViewOwnAudit"], ["ViewAudit"], "Own history only", "All history"),
        new("Oversight", "Reports", ["ViewReports"], Array.Empty<string>(), "View", "Write"),
        new("Oversight", "Connection test", ["ViewConnectionDiagnostics"], Array.Empty<string>(), "View", "Write"),
    ];
    /// <summary>
    /// Role names offered for invitations and passed to the restore-access role prompt.
    /// </summary>
    public string[] Roles { get; } = ["Owner", "Administrator", "Auditor"];
    [ObservableProperty] private string _inviteEmail = "";
    /// <summary>
    /// Role that InviteAsync sends with a new invitation.
    /// </summary>
    [ObservableProperty] private string _selectedRole = "Auditor";
    [ObservableProperty] private CloudMember? _selectedMember;
    [ObservableProperty] private CloudInvitation? _selectedInvitation;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanRefresh))] private bool _isBusy;
    [ObservableProperty] private string _selectedMemberRole = "Auditor";

    /// <summary>
    /// Rebuilt from _membership on each read; BeginOrganizationChange raises its notification
    /// because the delegate's result can change without one.
    /// </summary>
    public string AdministrationHeader => "Admin Users — " + (_membership()?.DisplayName ?? "No organization selected");
    public bool CanRefresh => !IsBusy;
    [ObservableProperty] private string _recoveryRecommendation = "Recovery status has not been loaded.";
    [ObservableProperty] private string _recoverySummary = "";
    [ObservableProperty] private string _generatedRecoveryCodes = "";
    [ObservableProperty] private string _recoveryCodeNotice = "";
    /// <summary>
    /// The 15-minute default applies until the server supplies a value in the accepted range of 2
    /// to 30.
    /// </summary>
    [ObservableProperty] private int _inactivityTimeoutMinutes = 15;
    [ObservableProperty] private string _inactivityTimeoutStatus = "Default inactivity timeout: 15 minutes.";
    /// <summary>
    /// Range(2, 29) yields 29 values, 2 through 30 inclusive, which are the same bounds that
    /// RefreshAsync and SaveInactivityTimeoutAsync enforce.
    /// </summary>
    public int[] InactivityTimeoutOptions { get; } = Enumerable.Range(2, 29).ToArray();

    /// <summary>
    /// True only when the signed-in user is an Owner of the current organization and the selected
    /// member is an active Administrator; Owners, Auditors and inactive members cannot be given
    /// custom task permissions.
    /// </summary>
    public bool CanEditTaskPermissions => string.Equals(_membership()?.Role, "Owner", StringComparison.OrdinalIgnoreCase) && SelectedMember is { IsActive: true } member && string.Equals(member.Role, "Administrator", StringComparison.OrdinalIgnoreCase);

    public bool IsIndividualPermissionEditorVisible => CanEditTaskPermissions && IsIndividualPermissionsExpanded;
    /// <summary>
    /// Names the selected member in the editor heading as display name and email.
    /// </summary>
    public string SelectedTaskPermissionSubject => SelectedMember is null ? "No Administrator selected" : $"{SelectedMember.DisplayName} · {SelectedMember.Email}";
    public bool CanSaveTaskPermissions => CanEditTaskPermissions && !IsTaskPermissionBusy && HasTaskPermissionChanges;

    public bool CanManageInactivityTimeout => string.Equals(_membership()?.Role, "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the role chosen in SelectedMemberRole differs, comparing with case, from the
    /// member's current role; OnSelectedMemberChanged copies the member's role into the picker, so
    /// this starts false.
    /// </summary>
    public bool CanChangeRole => SelectedMember is { IsActive: true } && !string.Equals(SelectedMember.Role, SelectedMemberRole, StringComparison.Ordinal);
    public bool CanDeactivateMember => SelectedMember is { IsActive: true };
    public bool CanRestoreAccess => SelectedMember is { IsActive: false };
    /// <summary>
    /// Excludes inactive members, members who are already Owners, and the signed-in user's own
    /// account, matched by email ignoring case.
    /// </summary>
    public bool CanTransferOwnership => SelectedMember is { IsActive: true } &&
        !string.Equals(SelectedMember.Role, "Owner", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(SelectedMember.Email, _identity.CurrentUser?.Email, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only an invitation that is neither accepted nor revoked can be revoked.
    /// </summary>
    public bool CanRevokeInvitation => SelectedInvitation is { Accepted: false, Revoked: false };

    public bool CanGenerateRecoveryCodes => !IsBusy;
    /// <summary>
    /// Drives the visibility of the one-time recovery-code display; whitespace counts as no code.
    /// </summary>
    public bool HasGeneratedRecoveryCodes => !string.IsNullOrWhiteSpace(GeneratedRecoveryCodes);

    [RelayCommand]
    public async Task RefreshAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null) return;
            try
            {
                IsBusy = true;
                ClearSensitiveRecoveryCodes();
                var client = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity);
                // Members and invitations are requested together. WhenAll waits for both, the two
                // later awaits only read the finished results, and a failure in either request
                // reaches the catch blocks.
                var membersTask = client.GetMembersAsync(membership.OrganizationId);
                var invitationsTask = client.GetInvitationsAsync(membership.OrganizationId);
                await orgScope.Await(Task.WhenAll(membersTask, invitationsTask));
                var members = await orgScope.Await(membersTask);
                var invitations = await orgScope.Await(invitationsTask);
                Members.Clear(); foreach (var item in members) Members.Add(item);
                Invitations.Clear(); foreach (var item in invitations) Invitations.Add(item);
                SelectedMember = null; SelectedInvitation = null;
                await orgScope.Await(RefreshRecoveryStatusAsync(client, membership.OrganizationId));
                // Fetches the session again to read this organization's current timeout and
                // disabled permissions, matching the organization ID ignoring case; the result is
                // null if the organization is no longer in the session.
                var currentMembership = (await orgScope.Await(client.GetSessionAsync())).Organizations.FirstOrDefault(organization => string.Equals(organization.OrganizationId, membership.OrganizationId, StringComparison.OrdinalIgnoreCase));
                var timeoutMinutes = currentMembership?.InactivityTimeoutMinutes;
                // Missing or out-of-range values fall back to 15: a server value of 45 or null
                // shows 15, while 20 is kept and reported as an enforced 20-minute timeout.
                InactivityTimeoutMinutes = timeoutMinutes is >= 2 and <= 30 ? currentMembership!.InactivityTimeoutMinutes : 15;
                InactivityTimeoutStatus = InactivityTimeoutMinutes == 15
                    ? "This organization uses the 15-minute default."
                    : $"This organization enforces a {InactivityTimeoutMinutes}-minute inactivity timeout.";
                // Prefers the freshly fetched membership, so the toggles reflect the latest
                // disabled list, and falls back to the cached one.
                LoadOrganizationFeatureControls(currentMembership ?? membership);
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                // A denied call is handled by refreshing the session rather than by showing an
                // error dialog.
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // The exception filter lets StaleOrganizationViewException pass to the outer
                // catch, so an operation whose scope went stale ends without a dialog.
                await orgScope.Await(DialogService.ShowAsync("Could not load organization members", exception.Message));
                return;
            }
            finally
            {
                // Only a scope that is still current clears IsBusy; a stale scope leaves the flag
                // untouched.
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Marks the page busy and raises notifications for the header and the Owner-only checks, which
    /// read _membership and so get no automatic notification. It also empties the lists, the
    /// selection and any shown recovery code, so nothing from the previous organization stays on
    /// screen until a refresh or EnsureOrganizationFeatureControlsLoaded fills them again.
    /// </summary>
    public void BeginOrganizationChange()
    {
        IsBusy = true;
        OnPropertyChanged(nameof(AdministrationHeader));
        OnPropertyChanged(nameof(CanManageInactivityTimeout));
        OnPropertyChanged(nameof(CanManageOrganizationFeatures));
        OnPropertyChanged(nameof(CanSaveOrganizationFeatures));
        Members.Clear();
        Invitations.Clear();
        OrganizationFeatureGroups.Clear();
        SelectedMember = null;
        SelectedInvitation = null;
        GeneratedRecoveryCodes = "";
    }

    /// <summary>
    /// Rebuilds the feature toggles from the catalog: one group per catalog group and one choice
    /// per entry, holding all of the entry's View and Write permissions. A choice starts enabled
    /// only when none of its permissions is in the membership's disabled list, compared ignoring
    /// case. For example, if only DirectorySyncRun is disabled, the whole Directory Sync entry
    /// shows as disabled.
    /// </summary>
    private void LoadOrganizationFeatureControls(WorkspaceAdminTools.Services.Cloud.CloudSessionOrganization membership)
    {
        OrganizationFeatureGroups.Clear();
        var disabled = membership.DisabledTaskPermissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var group in TaskPermissionCatalog.GroupBy(item => item.Group))
        {
            var groupViewModel = new OrganizationFeatureControlGroup(group.Key);
            foreach (var definition in group)
            {
                var permissions = definition.ViewPermissions.Concat(definition.WritePermissions).ToArray();
                var choice = new OrganizationFeatureControlChoice(
                    definition.Group,
                    definition.Label,
                    permissions,
                    permissions.All(permission => !disabled.Contains(permission)));
                // The handler is attached after the choice is constructed, so its initial value
                // does not count as a change; later toggles mark changes and refresh the summary.
                choice.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(OrganizationFeatureControlChoice.IsEnabled))
                    {
                        HasOrganizationFeatureChanges = true;
                        OnPropertyChanged(nameof(OrganizationFeatureSummary));
                    }
                };
                groupViewModel.Add(choice);
            }
            OrganizationFeatureGroups.Add(groupViewModel);
        }
        // Cleared after the rebuild so a flag left from an earlier set of toggles does not enable
        // Save.
        HasOrganizationFeatureChanges = false;
        OnPropertyChanged(nameof(OrganizationFeatureSummary));
        OrganizationFeatureStatus = CanManageOrganizationFeatures
            ? "Enabled features are available according to each Administrator's permissions. Disabling one is a hard organization-wide ceiling."
            : "Only an organization Owner can change organization-wide feature availability.";
    }

    /// <summary>
    /// Loads toggles from the cached membership only when none are shown, for example after
    /// BeginOrganizationChange emptied them; an existing list, including any unsaved toggles, is
    /// left alone.
    /// </summary>
    public void EnsureOrganizationFeatureControlsLoaded()
    {
        var membership = _membership();
        if (membership is null || OrganizationFeatureGroups.Count > 0) return;
        LoadOrganizationFeatureControls(membership);
    }

    /// <summary>
    /// Shows or hides the organization feature section; no permission check is needed to view it.
    /// </summary>
    [RelayCommand]
    private void ToggleOrganizationFeatures() => IsOrganizationFeaturesExpanded = !IsOrganizationFeaturesExpanded;

    [RelayCommand]
    private void ToggleIndividualPermissions()
    {
        // Expanding is refused unless the selection can be edited; OnSelectedMemberChanged
        // collapses the editor on every selection change.
        if (CanEditTaskPermissions)
        {
            IsIndividualPermissionsExpanded = !IsIndividualPermissionsExpanded;
        }
    }


    [RelayCommand]
    private async Task SaveOrganizationFeaturesAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanManageOrganizationFeatures) return;
            var disabled = OrganizationFeatureGroups.SelectMany(group => group.Items).Where(choice => !choice.IsEnabled)
                .SelectMany(choice => choice.Permissions).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            try
            {
                IsOrganizationFeatureBusy = true;
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).UpdateOrganizationFeatureControlsAsync(membership.OrganizationId, disabled));
                // Updates the cached membership so toggles later rebuilt from it match what was
                // saved.
                membership.DisabledTaskPermissions = disabled.ToList();
                HasOrganizationFeatureChanges = false;
                OrganizationFeatureStatus = "Organization-wide feature controls saved.";
                await orgScope.Await(_refreshSession());
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                // The status line is set before the dialog opens, so the page already shows that
                // the save failed.
                OrganizationFeatureStatus = "Organization-wide feature controls were not saved.";
                await orgScope.Await(DialogService.ShowAsync("Could not save feature controls", exception.Message));
                return;
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsOrganizationFeatureBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Wraps RefreshAsync in its own scope and busy flag. RefreshAsync also sets and clears IsBusy,
    /// and this outer finally clears the flag again while its own scope is still current.
    /// </summary>
    public async Task RefreshForOrganizationChangeAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            try
            {
                IsBusy = true;
                await orgScope.Await(RefreshAsync());
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task SaveInactivityTimeoutAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanManageInactivityTimeout)
            {
                await orgScope.Await(DialogService.ShowAsync("Owner access required", "Only an active organization Owner can change the inactivity timeout."));
                return;
            }

            if (InactivityTimeoutMinutes is < 2 or > 30)
            {
                await orgScope.Await(DialogService.ShowAsync("Invalid inactivity timeout", "Choose an inactivity timeout between 2 and 30 minutes."));
                return;
            }

            try
            {
                IsBusy = true;
                var client = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity);
                await orgScope.Await(client.UpdateInactivityTimeoutAsync(membership.OrganizationId, InactivityTimeoutMinutes));
                // The status text is updated only after both the timeout update and the session
                // refresh succeed.
                await orgScope.Await(_refreshSession());
                InactivityTimeoutStatus = InactivityTimeoutMinutes == 15
                    ? "This organization uses the 15-minute default."
                    : $"This organization enforces a {InactivityTimeoutMinutes}-minute inactivity timeout.";
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Could not update inactivity timeout", exception.Message));
                return;
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task GenerateRecoveryCodesAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanGenerateRecoveryCodes) return;
            // Confirm while still on this organization tab so returning to another organization
            // behind the dialog cannot change the mutation target.
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Generate organization recovery code?", membership.DisplayName, "Organization recovery access", "Generates one new recovery code and immediately invalidates any existing active recovery code.", "Generate / regenerate", "The code can be used for Owner recovery and emergency domain recovery. It is shown once and should be stored securely outside the current Owner account."))) return;
            try
            {
                IsBusy = true;
                var client = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity);
                var result = await orgScope.Await(client.CreateRecoveryCodesAsync(membership.OrganizationId));
                GeneratedRecoveryCodes = result.RecoveryCodes.FirstOrDefault() ?? string.Empty;
                // The expiry is converted to local time and formatted with the general short date
                // and time pattern.
                RecoveryCodeNotice = $"{result.Notice} Expires {result.ExpiresUtc.ToLocalTime():g}.";
                await orgScope.Await(RefreshRecoveryStatusAsync(client, membership.OrganizationId));
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Recovery-code creation failed", exception.Message));
                return;
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task RevokeRecoveryCodesAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null) return;
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Revoke active recovery code?", membership.DisplayName, "Active organization recovery code", "The active recovery code will immediately stop working. Historical recovery records remain.", "Revoke code"))) return;
            try
            {
                IsBusy = true;
                var client = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity);
                var revoked = await orgScope.Await(client.RevokeRecoveryCodesAsync(membership.OrganizationId));
                ClearSensitiveRecoveryCodes();
                await orgScope.Await(RefreshRecoveryStatusAsync(client, membership.OrganizationId));
                await orgScope.Await(DialogService.ShowAsync("Recovery code revoked", revoked > 0 ? "The active organization recovery code was revoked." : "No active organization recovery code existed."));
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Recovery-code revocation failed", exception.Message));
                return;
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Opens its own scope and swallows staleness, so on a stale load the summary and
    /// recommendation simply stay as they were.
    /// </summary>
    private async Task RefreshRecoveryStatusAsync(WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient client, string organizationId)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var status = await orgScope.Await(client.GetRecoveryStatusAsync(organizationId));
            // Joins the three counts into one line, such as "Active Owners: 2 · Privileged
            // members: 5 · Active recovery codes: 1".
            RecoverySummary = $"Active Owners: {status.ActiveOwnerCount} · Privileged members: {status.ActivePrivilegedMemberCount} · Active recovery codes: {status.ActiveRecoveryCodeCount}";
            RecoveryRecommendation = status.Recommendation;
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Called before reloads and after revocation, so a recovery code is shown only until the next
    /// of those steps.
    /// </summary>
    public void ClearSensitiveRecoveryCodes()
    {
        GeneratedRecoveryCodes = "";
        RecoveryCodeNotice = "";
    }

    [RelayCommand]
    private async Task InviteAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || string.IsNullOrWhiteSpace(InviteEmail)) return;
            var email = InviteEmail.Trim();
            var existingMember = Members.FirstOrDefault(member => string.Equals(member.Email, email, StringComparison.OrdinalIgnoreCase));
            if (existingMember is not null)
            {
                if (existingMember.IsActive)
                {
                    await orgScope.Await(DialogService.ShowAsync("Admin user already has access", existingMember.Email + " already has active access to this organization."));
                    return;
                }
                if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Restore admin access?", membership.DisplayName, existingMember.Email, "Restores this previously deactivated admin user's access instead of creating a new invitation.", "Restore access", "You will choose the permission level before access is restored.")))
                {
                    return;
                }

                // RestoreAccessAsync reads SelectedMember and CanRestoreAccess, so the member must
                // be selected before it is called.
                SelectedMember = existingMember;
                await orgScope.Await(RestoreAccessAsync());
                return;
            }
            var existingInvitation = Invitations.FirstOrDefault(invitation => !invitation.Accepted && !invitation.Revoked && string.Equals(invitation.Email, email, StringComparison.OrdinalIgnoreCase));
            if (existingInvitation is not null)
            {
                await orgScope.Await(DialogService.ShowAsync("Invitation already pending", "An invitation for " + existingInvitation.Email + " is already pending."));
                return;
            }
            try
            {
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).CreateInvitationAsync(membership.OrganizationId, email, SelectedRole));
                // Identity Map sharing is attempted separately. If it fails, only a warning is
                // raised, and the email is still cleared and the lists reloaded, because the
                // invitation already exists.
                try
                {
                    // Finds the organization profile by domain, ignoring surrounding whitespace,
                    // one trailing dot and case, so "Example.com." matches "example.com".
                    var profile = (await orgScope.Await(new WorkspaceAdminTools.Services.Organizations.OrganizationProfileService().GetOrganizationsAsync(true)))
                        .FirstOrDefault(item => string.Equals(item.Domain.Trim().TrimEnd('.'), membership.PrimaryDomain.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
                    if (profile is not null)
                    {
                        await orgScope.Await(WatIdentityMapService.Current.GrantGoogleSheetReaderAsync(profile, email));
                    }
                }
                catch (Exception ex) when (ex is not StaleOrganizationViewException)
                {
                    WorkspaceAdminTools.Services.Notifications.NotificationService.ShowWarning(
                        "Admin invited; Identity Map sharing will retry",
                        "The invitation succeeded, but Google could not grant read access to the customer-owned Identity Map yet. " + ex.Message,
                        TimeSpan.FromSeconds(12));
                }
                // Cleared only after the invitation was created, so a failed invite keeps the
                // typed address.
                InviteEmail = "";
                await orgScope.Await(RefreshAsync());
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Invitation failed", exception.Message));
                return;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task ChangeRoleAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || SelectedMember is null) return;
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Change admin user role?", membership.DisplayName, SelectedMember.Email, $"Change permission level from {SelectedMember.Role} to {SelectedMemberRole}.", "Change role")))
                return;
            try
            {
                // Whether an Owner is being demoted, and the affected email, are captured before
                // the call, because the RefreshAsync below clears SelectedMember.
                var ownerAccessReduced = string.Equals(SelectedMember.Role, "Owner", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(SelectedMemberRole, "Owner", StringComparison.OrdinalIgnoreCase);
                var affectedEmail = SelectedMember.Email;
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).ChangeRoleAsync(membership.OrganizationId, SelectedMember.UserId, SelectedMemberRole));
                // The session is refreshed before the lists reload; only after both is
                // recovery-code rotation suggested for a demoted Owner.
                await orgScope.Await(_refreshSession());
                await orgScope.Await(RefreshAsync());
                if (ownerAccessReduced)
                {
                    await orgScope.Await(SuggestRecoveryCodeRotationAsync(affectedEmail + " is no longer an Owner."));
                }
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Role change failed", exception.Message));
                return;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task DeactivateMemberAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanDeactivateMember || SelectedMember is null) return;
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Deactivate admin user?", membership.DisplayName, SelectedMember.Email, "Immediately removes this user's access to this organization. The user remains in the Admin Users list as inactive.", "Deactivate")))
                return;
            try
            {
                var deactivatingOwner = string.Equals(SelectedMember.Role, "Owner", StringComparison.OrdinalIgnoreCase);
                var affectedEmail = SelectedMember.Email;
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).RemoveMemberAsync(membership.OrganizationId, SelectedMember.UserId));
                await orgScope.Await(TryUpdateIdentityMapAccessAsync(membership, affectedEmail, grant: false));
                await orgScope.Await(_refreshSession());
                await orgScope.Await(RefreshAsync());
                if (deactivatingOwner)
                {
                    await orgScope.Await(SuggestRecoveryCodeRotationAsync(affectedEmail + " was deactivated as an Owner."));
                }
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Member deactivation failed", exception.Message));
                return;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task RestoreAccessAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanRestoreAccess || SelectedMember is null) return;
            // Captured in a local because the refreshes below clear SelectedMember, while the
            // email is still needed for the Identity Map grant and the final dialog.
            var selectedMember = SelectedMember;
            var selectedRole = await orgScope.Await(DialogService.PromptForRestoreAccessRoleAsync(selectedMember.Email, selectedMember.Role, Roles));
            if (string.IsNullOrWhiteSpace(selectedRole))
            {
                return;
            }
            try
            {
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).RestoreMemberAccessAsync(membership.OrganizationId, selectedMember.UserId, selectedRole));
                await orgScope.Await(TryUpdateIdentityMapAccessAsync(membership, selectedMember.Email, grant: true));
                await orgScope.Await(_refreshSession());
                await orgScope.Await(RefreshAsync());
                await orgScope.Await(DialogService.ShowAsync(
                    "Access restored",
                    selectedMember.Email + " can access this organization again.\n\nPermission level: " + selectedRole));
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Restore access failed", exception.Message));
                return;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task TransferOwnershipAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanTransferOwnership || SelectedMember is null) return;
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Transfer organization ownership?", membership.DisplayName, SelectedMember.Email, "Makes this admin user the Owner and changes your role to Administrator.", "Transfer ownership", "Ownership controls organization administration. Confirm that this is the intended Google account before continuing.")))
                return;
            try
            {
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).TransferOwnershipAsync(membership.OrganizationId, SelectedMember.UserId));
                await orgScope.Await(_refreshSession());
                await orgScope.Await(RefreshAsync());
                await orgScope.Await(DialogService.ShowAsync("Consider changing the recovery code", "Ownership was transferred successfully. Because the previous Owner may have had access to the organization recovery code, the new Owner should consider regenerating it. This is optional and no automatic rotation was performed."));
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Ownership transfer failed", exception.Message));
                return;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task RevokeInvitationAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null || !CanRevokeInvitation || SelectedInvitation is null) return;
            var invitation = SelectedInvitation;
            if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Revoke pending invitation?", membership.DisplayName, SelectedInvitation.Email, "Revokes the pending " + SelectedInvitation.Role + " invitation so it can no longer be accepted.", "Revoke invitation")))
                return;
            try
            {
                await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).RevokeInvitationAsync(membership.OrganizationId, invitation.InvitationId));
                // This uses the invitation captured at the start, because the selection can change or be cleared meanwhile.
                await orgScope.Await(TryUpdateIdentityMapAccessAsync(membership, invitation.Email, grant: false));
                await orgScope.Await(RefreshAsync());
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                await orgScope.Await(DialogService.ShowAsync("Invitation revocation failed", exception.Message));
                return;
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Grants or removes Google Sheet reader access on the organization's Identity Map for one
    /// email, finding the profile by domain in the same way as InviteAsync. If no profile matches,
    /// nothing is done. Any exception becomes a 12-second warning and is not rethrown, so the
    /// calling membership change is still treated as successful. This method runs outside any
    /// organization scope.
    /// </summary>
    private static async Task TryUpdateIdentityMapAccessAsync(CloudSessionOrganization membership, string email, bool grant)
    {
        try
        {
            var profile = (await new WorkspaceAdminTools.Services.Organizations.OrganizationProfileService().GetOrganizationsAsync(true))
                .FirstOrDefault(item => string.Equals(item.Domain.Trim().TrimEnd('.'), membership.PrimaryDomain.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
            if (profile is null) return;
            if (grant)
            {
                await WatIdentityMapService.Current.GrantGoogleSheetReaderAsync(profile, email);
            }
            else
            {
                await WatIdentityMapService.Current.RemoveGoogleSheetReaderAsync(profile, email);
            }
        }
        catch (Exception ex)
        {
            WorkspaceAdminTools.Services.Notifications.NotificationService.ShowWarning(
                "Identity Map access will retry",
                "The WAT role change succeeded, but Google could not update direct Identity Map access yet. " + ex.Message,
                TimeSpan.FromSeconds(12));
        }
    }

    /// <summary>
    /// Runs after an Owner is demoted or deactivated. A signed-in user who is not an Owner only
    /// gets advice to ask an Owner; an Owner may choose "Regenerate now", which runs
    /// GenerateRecoveryCodesAsync, and that method asks for its own confirmation.
    /// </summary>
    private async Task SuggestRecoveryCodeRotationAsync(string reason)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            if (membership is null) return;
            if (!string.Equals(membership.Role, "Owner", StringComparison.OrdinalIgnoreCase))
            {
                await orgScope.Await(DialogService.ShowAsync("Consider changing the recovery code", reason + "\n\nThe organization recovery code is not rotated automatically. Ask a current Owner to regenerate it if the previous Owner may have had access."));
                return;
            }
            if (!await orgScope.Await(DialogService.ConfirmAsync("Consider changing the recovery code", reason + "\n\nIf this person may have had access to the current organization recovery code, consider generating a new one. This is optional and the existing code will remain valid if you keep it.", "Regenerate now")))
            {
                return;
            }
            await orgScope.Await(GenerateRecoveryCodesAsync());
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Loads the selected member's task permissions into the editor. All editor state is cleared
    /// first, so a failed or refused load never shows the previous member's choices. A member who
    /// cannot be edited gets a status message chosen by role.
    /// </summary>
    private async Task LoadSelectedMemberTaskPermissionsAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            var selected = SelectedMember;
            TaskPermissionGroups.Clear();
            _taskPermissionBaseline.Clear();
            HasTaskPermissionChanges = false;
            _taskPermissionRevision = 0;
            _taskPermissionRole = "";
            if (membership is null || selected is null)
            {
                TaskPermissionStatus = "Select an active Administrator, then choose Customize permissions to set individual access.";
                return;
            }
            if (!CanEditTaskPermissions)
            {
                TaskPermissionStatus = string.Equals(selected.Role, "Owner", StringComparison.OrdinalIgnoreCase)
                    ? "Owners always have all organization permissions and are not task-restricted."
                    : string.Equals(selected.Role, "Auditor", StringComparison.OrdinalIgnoreCase)
                    ? "Auditors remain read-only by role. Change the member to Administrator before assigning custom task permissions."
                    : "Only active Administrators can receive custom task permissions.";
                return;
            }
            try
            {
                IsTaskPermissionBusy = true;
                var configuration = await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).GetMemberPermissionsAsync(membership.OrganizationId, selected.UserId));
                // This load is started without being awaited from OnSelectedMemberChanged, so if
                // the selection changed during the request, the result belongs to another member
                // and is dropped.
                if (!ReferenceEquals(selected, SelectedMember)) return;
                _taskPermissionRevision = configuration.PermissionRevision;
                _taskPermissionRole = configuration.Role;
                _taskPermissionBaseline.UnionWith(configuration.RoleBaseline);
                // Each entry gets two levels from TaskPermissionLevelResolver: one resolved
                // against the role baseline and one against the member's effective permissions,
                // which are compared ignoring case.
                var members = configuration.EffectivePermissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var definition in TaskPermissionCatalog.GroupBy(item => item.Group))
                {
                    var choices = new MemberTaskPermissionGroup(definition.Key);
                    foreach (var item in definition)
                    {
                        var choiceViewModel = new MemberTaskPermissionChoice(item, TaskPermissionLevelResolver.Resolve(item, _taskPermissionBaseline), TaskPermissionLevelResolver.Resolve(item, members));
                        // Any level change recomputes whether the editor differs from the loaded
                        // levels.
                        choiceViewModel.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(MemberTaskPermissionChoice.Level)) UpdateTaskPermissionChangeState(); };
                        choices.Add(choiceViewModel);
                    }
                    TaskPermissionGroups.Add(choices);
                }
                TaskPermissionStatus = string.Empty;
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                TaskPermissionStatus = "Task permissions could not be loaded.";
                await orgScope.Await(DialogService.ShowAsync("Could not load task permissions", exception.Message));
                return;
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsTaskPermissionBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Compares every entry with its original level, so changing an entry and then changing it back
    /// clears the flag.
    /// </summary>
    private void UpdateTaskPermissionChangeState() => HasTaskPermissionChanges = TaskPermissionGroups.SelectMany(group => group.Items).Any(choice => choice.Level != choice.OriginalLevel);

    [RelayCommand]
    private async Task SaveTaskPermissionsAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var membership = _membership();
            var selected = SelectedMember;
            if (membership is null || selected is null || !CanSaveTaskPermissions) return;
            var changes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in TaskPermissionGroups.SelectMany(group => group.Items))
            {
                foreach (var name in definition.Definition.ViewPermissions)
                {
                    var selectedValue = definition.Level >= TaskPermissionLevel.View;
                    var baselineValue = _taskPermissionBaseline.Contains(name);
                    // ViewOwnAudit is implied by ViewAudit in the current role model, so the All
                    // History level must be sent explicitly. Persist View Own as an explicit
                    // all → own restriction rather than clearing the override and inheriting all.
                    if (selectedValue != baselineValue ||
                        name.Equals("ViewOwnAudit", StringComparison.OrdinalIgnoreCase))
                    {
                        changes[name] = selectedValue;
                    }
                }
                foreach (var name in definition.Definition.WritePermissions)
                {
                    var selectedValue = definition.Level == TaskPermissionLevel.Write;
                    var baselineValue = _taskPermissionBaseline.Contains(name);
                    // For Audit History set to "Own history only" with ViewAudit in the baseline,
                    // this adds ViewAudit = false next to the always-sent ViewOwnAudit = true.
                    if (selectedValue != baselineValue) changes[name] = selectedValue;
                }
            }
            try
            {
                IsTaskPermissionBusy = true;
                var configuration = await orgScope.Await(new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_identity).UpdateMemberPermissionsAsync(membership.OrganizationId, selected.UserId, _taskPermissionRole, _taskPermissionRevision, changes));
                // The server's new revision replaces the loaded one, so a later save in the same
                // editor goes against the current revision; AcceptCurrentValue is then called on
                // every choice.
                _taskPermissionRevision = configuration.PermissionRevision;
                foreach (var choice in TaskPermissionGroups.SelectMany(group => group.Items)) choice.AcceptCurrentValue();
                HasTaskPermissionChanges = false;
                TaskPermissionStatus = "Task permissions saved. The new permissions are effective for this organization.";
                await orgScope.Await(_refreshSession());
                // Busy is cleared before the confirmation dialog so the editor does not stay busy
                // while the dialog waits; the finally block clears it again.
                IsTaskPermissionBusy = false;
                await orgScope.Await(DialogService.ShowAsync("Task permissions saved", "The new permissions are effective for this organization."));
                CloseOrganizationTaskPermissionsDialog?.Invoke();
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                await orgScope.Await(HandleAccessChangedAsync());
                return;
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                TaskPermissionStatus = "Task permissions were not saved.";
                await orgScope.Await(DialogService.ShowAsync("Could not save task permissions", exception.Message));
                return;
            }
            finally
            {
                if (orgScope.IsCurrent)
                {
                    IsTaskPermissionBusy = false;
                }
            }
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Copies the member's role into the role picker, so CanChangeRole starts false, and collapses
    /// the per-member editor. It then raises notifications for every selection-based property and
    /// starts a task-permission load without awaiting it. A null selection leaves the picker at its
    /// previous role.
    /// </summary>
    partial void OnSelectedMemberChanged(CloudMember? value)
    {
        if (value is not null)
        {
            SelectedMemberRole = value.Role;
        }
        IsIndividualPermissionsExpanded = false;
        NotifyActionStateChanged();
        OnPropertyChanged(nameof(CanEditTaskPermissions));
        OnPropertyChanged(nameof(CanSaveTaskPermissions));
        OnPropertyChanged(nameof(IsIndividualPermissionEditorVisible));
        OnPropertyChanged(nameof(SelectedTaskPermissionSubject));
        _ = LoadSelectedMemberTaskPermissionsAsync();
    }

    partial void OnSelectedInvitationChanged(CloudInvitation? value) => OnPropertyChanged(nameof(CanRevokeInvitation));

    partial void OnSelectedMemberRoleChanged(string value) => NotifyActionStateChanged();

    /// <summary>
    /// CanGenerateRecoveryCodes is computed from IsBusy, so it is notified here.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanGenerateRecoveryCodes));

    partial void OnGeneratedRecoveryCodesChanged(string value) => OnPropertyChanged(nameof(HasGeneratedRecoveryCodes));

    /// <summary>
    /// Raises notifications for the action properties computed from SelectedMember and
    /// SelectedMemberRole, which are not tied to those fields by attributes.
    /// </summary>
    private void NotifyActionStateChanged()
    {
        OnPropertyChanged(nameof(CanChangeRole));
        OnPropertyChanged(nameof(CanDeactivateMember));
        OnPropertyChanged(nameof(CanRestoreAccess));
        OnPropertyChanged(nameof(CanTransferOwnership));
        OnPropertyChanged(nameof(CanEditTaskPermissions));
        OnPropertyChanged(nameof(CanSaveTaskPermissions));
    }

    /// <summary>
    /// Runs whenever the service denies access: it clears the task-permission status and refreshes
    /// the session instead of reporting an error.
    /// </summary>
    private async Task HandleAccessChangedAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            TaskPermissionStatus = string.Empty;
            await orgScope.Await(_refreshSession());
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Returns true, marking this view model as organization-scoped for ViewModelBase.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Returns every field to its declared starting value, such as Auditor in both role pickers and
    /// the 15-minute timeout. If a member was selected, setting SelectedMember to null also runs
    /// OnSelectedMemberChanged, whose load then only sets the no-selection status.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        Members?.Clear();
        Invitations?.Clear();
        TaskPermissions?.Clear();

        TaskPermissionGroups?.Clear();
        OrganizationFeatureGroups?.Clear();
        IsTaskPermissionBusy = false;
        HasTaskPermissionChanges = false;
        TaskPermissionStatus = "Select an active Administrator, then choose Customize permissions to set individual access.";
        HasOrganizationFeatureChanges = false;
        IsOrganizationFeatureBusy = false;
        OrganizationFeatureStatus = "Organization-wide feature controls are loading.";
        IsOrganizationFeaturesExpanded = false;
        IsIndividualPermissionsExpanded = false;
        SelectedMember = null;
        SelectedInvitation = null;
        InviteEmail = "";
        SelectedRole = "Auditor";
        SelectedMemberRole = "Auditor";
        IsBusy = false;
        RecoveryRecommendation = "Recovery status has not been loaded.";
        RecoverySummary = "";
        GeneratedRecoveryCodes = "";
        RecoveryCodeNotice = "";
        InactivityTimeoutMinutes = 15;
        InactivityTimeoutStatus = "Default inactivity timeout: 15 minutes.";
    }

    /// <summary>
    /// Clears the three busy flags this class adds, after the base busy state is reset.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsTaskPermissionBusy = false;
        IsOrganizationFeatureBusy = false;
        IsBusy = false;
    }
}

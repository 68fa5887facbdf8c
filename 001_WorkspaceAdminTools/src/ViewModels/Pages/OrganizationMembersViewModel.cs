/*
 * Drives an organization's admin-user page: it lists members and invitations, changes roles and
 * access, manages recovery codes and the inactivity timeout, and edits both organization-wide
 * feature ceilings and per-Administrator task permissions. Every server call goes through a fresh
 * WorkspaceAuditApiClient built from the identity service. The current organization is read on
 * demand through the membership delegate, so properties derived from it are re-announced by hand.
 * Mutating commands refresh the session and then call RefreshAsync, which reloads the lists and
 * clears both selections. Selecting a member starts a background load of that member's task
 * permissions, and saves compare edits against the loaded role baseline and revision.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationMembersViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed catalog of 28 task entries in 8 groups. Both the feature-control list and the
    /// per-member editor are built from it with GroupBy, which keeps groups and entries in this
    /// declared order. Each entry carries a group, a label, the permission names granted at View
    /// and those added at Write. An empty array means that level grants nothing of its own. The two
    /// trailing strings read View and Write everywhere except Audit History.
    /// </summary>
    private static readonly TaskPermissionDefinition[] TaskPermissionCatalog =
    [
        new("Gmail", "Delegation",
            ["GmailDelegationView"], ["GmailDelegationChange"],
            "View", "Write"),
        new("Gmail", "Vacation responders",
            ["GmailVacationView"], ["GmailVacationChange"],
            "View", "Write"),
        new("Gmail", "Forwarding",
            ["GmailForwardingView"], ["GmailForwardingChange"],
            "View", "Write"),
        new("Gmail", "Send-As aliases",
            ["GmailSendAsView"], ["GmailSendAsChange"],
            "View", "Write"),
        new("Gmail", "Signatures",
            ["GmailSignatureView"], ["GmailSignatureChange"],
            "View", "Write"),
        new("Gmail", "Filters",
            ["GmailFiltersView"], ["GmailFiltersChange"],
            "View", "Write"),
        new("Gmail", "POP / IMAP",
            ["GmailProtocolsView"], ["GmailProtocolsChange"],
            "View", "Write"),

        new("Groups", "Groups",
            ["GroupsView"], ["GroupsChange"],
            "View", "Write"),
        new("Groups", "Membership",
            ["GroupMembershipView"], ["GroupMembershipChange"],
            "View", "Write"),
        new("Groups", "Settings",
            ["GroupSettingsView"], ["GroupSettingsChange"],
            "View", "Write"),

        new("Calendar", "User calendars",
            ["CalendarView"], [],
            "View", "Write"),
        new("Calendar", "Permissions",
            ["CalendarPermissionsView"], ["CalendarPermissionsChange"],
            "View", "Write"),
        new("Calendar", "Resources",
            ["CalendarResourcesView"], ["CalendarResourcesChange"],
            "View", "Write"),
        new("Calendar", "Events",
            ["CalendarEventsView"], ["CalendarEventsDelete"],
            "View", "Write"),

        new("Drive", "Files",
            ["DriveFilesView"], ["DriveFilesChange"],
            "View", "Write"),
        new("Drive", "Permissions / ACLs",
            ["DrivePermissionsView"], ["DrivePermissionsChange"],
            "View", "Write"),
        new("Drive", "Restricted sharing",
            [], ["DriveRestrictSharing"],
            "View", "Write"),
        new("Drive", "Limited Access",
            ["DriveLimitedAccessView"], ["DriveLimitedAccessChange"],
            "View", "Write"),
        new("Drive", "Shared Drives",
            ["SharedDrivesView"], ["SharedDrivesChange"],
            "View", "Write"),

        new("Directory", "Users",
            ["UsersView"], ["UsersSuspend"],
            "View", "Write"),
        new("Directory", "Bulk operations",
            [], ["BulkExecute"],
            "View", "Write"),

        new("Directory Sync", "Directory Sync",
            ["DirectorySyncView"], ["DirectorySyncRun", "DirectorySyncConfigure"],
            "View", "Write"),

        new("Account governance", "Action Center",
            ["AccountActionCenterView"], [],
            "View", "Write"),
        new("Account governance", "Generic IDs",
            ["GenericIdsView"], ["GenericIdsChange"],
            "View", "Write"),
        new("Account governance", "Freelancers",
            ["FreelancersView"], ["FreelancersChange"],
            "View", "Write"),

        new("Oversight", "Audit History",
            ["ViewOwnAudit"], ["ViewAudit"],
            "Own history only", "All history"),
        new("Oversight", "Reports",
            ["ViewReports"], [],
            "View", "Write"),
        new("Oversight", "Connection test",
            ["ViewConnectionDiagnostics"], [],
            "View", "Write")
    ];
    /// <summary>
    /// Supplies the identity every WorkspaceAuditApiClient is built from, and the current user's
    /// email that CanTransferOwnership compares against.
    /// </summary>
    private readonly GoogleIdentityService _identity;
    /// <summary>
    /// Returns the organization the session currently points at, or null when none is selected. It
    /// is read on each use rather than cached, so Owner checks and the header only update on screen
    /// when their change notifications are raised.
    /// </summary>
    private readonly Func<CloudSessionOrganization?> _membership;
    /// <summary>
    /// Reloads the signed-in session. It is awaited after changes that can alter roles,
    /// organization settings or access, and on every access denial.
    /// </summary>
    private readonly Func<Task> _refreshSession;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveTaskPermissions))]
    private bool _isTaskPermissionBusy;

    /// <summary>
    /// True while any task choice differs from its original level. It is recomputed on each Level
    /// change and cleared after a load or save.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveTaskPermissions))]
    private bool _hasTaskPermissionChanges;

    /// <summary>
    /// Permission revision returned with the loaded configuration. It is sent with each save and
    /// replaced by the revision the save returns, so repeated saves without a reload carry the
    /// newest value. It is zero when nothing is loaded.
    /// </summary>
    private long _taskPermissionRevision;

    /// <summary>
    /// Set by any IsEnabled toggle on a feature control and cleared only by a reload or a
    /// successful save, so toggling an item back to its loaded state leaves it set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveOrganizationFeatures))]
    private bool _hasOrganizationFeatureChanges;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveOrganizationFeatures))]
    private bool _isOrganizationFeatureBusy;

    [ObservableProperty]
    private bool _isOrganizationFeaturesExpanded;

    /// <summary>
    /// Reset to collapsed whenever the selected member changes, and toggled only while that member
    /// is editable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIndividualPermissionEditorVisible))]
    private bool _isIndividualPermissionsExpanded;

    /// <summary>
    /// Changing it resyncs the role picker and starts a task-permission load. RefreshAsync resets
    /// it to null.
    /// </summary>
    [ObservableProperty]
    private CloudMember? _selectedMember;

    [ObservableProperty]
    private CloudInvitation? _selectedInvitation;

    /// <summary>
    /// Shared by reloads, recovery commands and the timeout save. Both CanRefresh and
    /// CanGenerateRecoveryCodes follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRefresh))]
    private bool _isBusy;

    public ObservableCollection<CloudMember> Members { get; } = [];
    public ObservableCollection<CloudInvitation> Invitations { get; } = [];
    public ObservableCollection<MemberTaskPermissionChoice> TaskPermissions { get; } = [];

    [ObservableProperty]
    private string _taskPermissionStatus = "Select an active Administrator, then choose Customize permissions to set individual access.";

    /// <summary>
    /// Role name returned with the loaded configuration and sent back unchanged on save. It stays
    /// empty until a load succeeds.
    /// </summary>
    private string _taskPermissionRole = "";
    /// <summary>
    /// Permissions the member's role grants by default, compared without regard to case. A save
    /// sends only permissions whose wanted state differs from this set, plus ViewOwnAudit.
    /// </summary>
    private readonly HashSet<string> _taskPermissionBaseline =
        new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<MemberTaskPermissionGroup> TaskPermissionGroups { get; } = [];
    public ObservableCollection<OrganizationFeatureControlGroup> OrganizationFeatureGroups { get; } = [];
    /// <summary>
    /// Set from outside. It is invoked after a successful task-permission save and skipped when
    /// null.
    /// </summary>
    public Action? CloseOrganizationTaskPermissionsDialog { get; set; }

    [ObservableProperty]
    private string _organizationFeatureStatus = "Organization-wide feature controls are loading.";

    /// <summary>
    /// Counts across all feature groups. For example, with 28 controls and 3 unchecked it reads "3
    /// of 28 managed features are disabled." With no groups loaded it reports that availability has
    /// not loaded. It is re-announced after each load and each toggle.
    /// </summary>
    public string OrganizationFeatureSummary
    {
        get
        {
            var total = OrganizationFeatureGroups.Sum(group => group.Items.Count);
            var disabled = OrganizationFeatureGroups.Sum(group =>
                group.Items.Count(item => !item.IsEnabled));
            if (total == 0) return "Feature availability has not loaded.";
            return disabled == 0
                ? $"All {total} managed features are available."
                : $"{disabled} of {total} managed features are disabled.";
        }
    }

    /// <summary>
    /// True only for an Owner, compared without regard to case. A null membership yields false.
    /// </summary>
    public bool CanManageOrganizationFeatures =>
        string.Equals(_membership()?.Role, "Owner",
            StringComparison.OrdinalIgnoreCase);

    public bool CanSaveOrganizationFeatures =>
        CanManageOrganizationFeatures &&
        !IsOrganizationFeatureBusy &&
        HasOrganizationFeatureChanges;

    /// <summary>
    /// True only when the caller is an Owner and the selected member is active with the
    /// Administrator role, so Owners and Auditors never get the editor.
    /// </summary>
    public bool CanEditTaskPermissions =>
        string.Equals(_membership()?.Role, "Owner",
            StringComparison.OrdinalIgnoreCase) &&
        SelectedMember is { IsActive: true } member &&
        string.Equals(member.Role, "Administrator",
            StringComparison.OrdinalIgnoreCase);

    public bool IsIndividualPermissionEditorVisible =>
        CanEditTaskPermissions && IsIndividualPermissionsExpanded;

    public string SelectedTaskPermissionSubject =>
        SelectedMember is null
            ? "No Administrator selected"
            : $"{SelectedMember.DisplayName} · {SelectedMember.Email}";

    public bool CanSaveTaskPermissions =>
        CanEditTaskPermissions && !IsTaskPermissionBusy && HasTaskPermissionChanges;
    public bool CanRefresh => !IsBusy;
    public bool CanManageInactivityTimeout =>
        string.Equals(_membership()?.Role, "Owner",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs an active member and a picked role different from the current one. This comparison is
    /// case-sensitive, unlike the Owner checks. Example: member Auditor, picker Administrator gives
    /// true; picker Auditor gives false.
    /// </summary>
    public bool CanChangeRole =>
        SelectedMember is { IsActive: true } &&
        !string.Equals(SelectedMember.Role, SelectedMemberRole, StringComparison.Ordinal);

    public bool CanDeactivateMember => SelectedMember is { IsActive: true };

    public bool CanRestoreAccess => SelectedMember is { IsActive: false };

    public string AdministrationHeader =>
        "Admin Users — " + (_membership()?.DisplayName ?? "No organization selected");

    /// <summary>
    /// Excludes members who already hold Owner and the signed-in user, matched by email without
    /// regard to case.
    /// </summary>
    public bool CanTransferOwnership =>
        SelectedMember is { IsActive: true } member &&
        !string.Equals(member.Role, "Owner", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(member.Email, _identity.CurrentUser?.Email,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only pending invitations qualify: neither accepted nor revoked.
    /// </summary>
    public bool CanRevokeInvitation =>
        SelectedInvitation is { Accepted: false, Revoked: false };

    public bool CanGenerateRecoveryCodes => !IsBusy;

    /// <summary>
    /// Controls display of the one-time code. It turns false once ClearSensitiveRecoveryCodes
    /// empties the text.
    /// </summary>
    public bool HasGeneratedRecoveryCodes => !string.IsNullOrWhiteSpace(GeneratedRecoveryCodes);

    /// <summary>
    /// Options shared by invitations, the role picker and the restore-access prompt.
    /// </summary>
    public string[] Roles { get; } = ["Owner", "Administrator", "Auditor"];

    [ObservableProperty]
    private string _inviteEmail = "";

    [ObservableProperty]
    private string _selectedRole = "Auditor";

    [ObservableProperty]
    private string _selectedMemberRole = "Auditor";

    [ObservableProperty]
    private string _recoveryRecommendation = "Recovery status has not been loaded.";

    [ObservableProperty]
    private string _recoverySummary = "";

    [ObservableProperty]
    private string _generatedRecoveryCodes = "";

    [ObservableProperty]
    private string _recoveryCodeNotice = "";

    /// <summary>
    /// Starts at 15, and RefreshAsync resets it to 15 whenever the server value is missing or
    /// outside 2 to 30.
    /// </summary>
    [ObservableProperty]
    private int _inactivityTimeoutMinutes = 15;

    [ObservableProperty]
    private string _inactivityTimeoutStatus =
        "Default inactivity timeout: 15 minutes.";

    /// <summary>
    /// Range(2, 29) yields 29 values starting at 2, so the picker offers 2 through 30 minutes. This
    /// matches the bounds checked in RefreshAsync and SaveInactivityTimeoutAsync.
    /// </summary>
    public int[] InactivityTimeoutOptions { get; } = Enumerable
        .Range(2, 29)
        .ToArray();

    /// <summary>
    /// Only stores the three dependencies. Nothing is loaded until RefreshAsync or another command
    /// runs.
    /// </summary>
    public OrganizationMembersViewModel(
        GoogleIdentityService identity,
        Func<CloudSessionOrganization?> membership,
        Func<Task> refreshSession)
    {
        _identity = identity;
        _membership = membership;
        _refreshSession = refreshSession;
    }

    /// <summary>
    /// Reloads everything the page shows for the current organization. It does nothing when no
    /// organization is selected.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        var membership = _membership();
        if (membership is null) return;

        try
        {
            IsBusy = true;
            // Every reload hides a previously shown recovery code and its notice, so the one-time
            // code does not survive a refresh.
            ClearSensitiveRecoveryCodes();
            var client = new WorkspaceAuditApiClient(_identity);
            // Members and invitations are requested concurrently. WhenAll waits for both, and the
            // awaits below only read the finished results. A failure in either request lands in
            // the catch blocks.
            var membersTask = client.GetMembersAsync(membership.OrganizationId);
            var invitationsTask = client.GetInvitationsAsync(membership.OrganizationId);
            await Task.WhenAll(membersTask, invitationsTask);

            var members = await membersTask;
            var invitations = await invitationsTask;
            Members.Clear();
            foreach (var member in members) Members.Add(member);

            Invitations.Clear();
            foreach (var invitation in invitations) Invitations.Add(invitation);

            // Clearing the selections runs OnSelectedMemberChanged, which empties the
            // task-permission editor. Commands that still need the old member capture it before
            // calling this method.
            SelectedMember = null;
            SelectedInvitation = null;
            await RefreshRecoveryStatusAsync(client, membership.OrganizationId);
            // The session entry for this organization, matched by id without regard to case,
            // supplies the timeout and feature state. When it is missing, the cached membership
            // feeds the feature controls and the timeout falls back to 15.
            var session = await client.GetSessionAsync();
            var organization = session.Organizations.FirstOrDefault(organization =>
                string.Equals(organization.OrganizationId,
                    membership.OrganizationId,
                    StringComparison.OrdinalIgnoreCase));
            // Accepts only 2 through 30. For example, 10 stays 10, while 45, 0 or a missing
            // organization becomes 15.
            InactivityTimeoutMinutes = organization?.InactivityTimeoutMinutes is
                >= 2 and
                <= 30
                ? organization.InactivityTimeoutMinutes
                : 15;
            InactivityTimeoutStatus = InactivityTimeoutMinutes == 15
                    ? "This organization uses the 15-minute default."
                    : $"This organization enforces a {InactivityTimeoutMinutes}-minute inactivity timeout.";
            LoadOrganizationFeatureControls(organization ?? membership);
        }
        catch (CloudAccessDeniedException)
        {
            // Access denial reloads the session instead of showing an error dialog.
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not load organization members", ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prepares for an organization switch: it marks the page busy, announces the properties
    /// derived from the membership delegate, and empties the lists, feature groups, selections and
    /// shown code. IsBusy stays true until a later refresh clears it, as
    /// RefreshForOrganizationChangeAsync does.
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
    /// Rebuilds the feature-control groups from the catalog and the organization's disabled
    /// permission list. An item shows as enabled only when none of its view or write permissions is
    /// disabled. For example, if only DirectorySyncConfigure is disabled, the whole Directory Sync
    /// item shows as disabled. Each new control gets a handler that marks unsaved changes and
    /// refreshes the summary.
    /// </summary>
    private void LoadOrganizationFeatureControls(CloudSessionOrganization membership)
    {
        OrganizationFeatureGroups.Clear();
        var disabled = membership.DisabledTaskPermissions
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var group in TaskPermissionCatalog.GroupBy(item => item.Group))
        {
            var controls = new OrganizationFeatureControlGroup(group.Key);
            foreach (var item in group)
            {
                var permissions = item.ViewPermissions
                    .Concat(item.WritePermissions).ToArray();
                var control = new OrganizationFeatureControlChoice(
                    item.Group, item.Label, permissions,
                    permissions.All(permission => !disabled.Contains(permission)));
                control.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName != nameof(OrganizationFeatureControlChoice.IsEnabled))
                    {
                        return;
                    }
                    HasOrganizationFeatureChanges = true;
                    OnPropertyChanged(nameof(OrganizationFeatureSummary));
                };
                controls.Add(control);
            }
            OrganizationFeatureGroups.Add(controls);
        }
        // Reset once the new set is complete, so toggles made on the discarded controls no longer
        // count as pending.
        HasOrganizationFeatureChanges = false;
        OnPropertyChanged(nameof(OrganizationFeatureSummary));
        OrganizationFeatureStatus = CanManageOrganizationFeatures
            ? "Enabled features are available according to each Administrator's permissions. Disabling one is a hard organization-wide ceiling."
            : "Only an organization Owner can change organization-wide feature availability.";
    }

    /// <summary>
    /// Loads feature controls only when an organization is selected and none are loaded yet. A
    /// repeated call therefore never overwrites unsaved toggles.
    /// </summary>
    public void EnsureOrganizationFeatureControlsLoaded()
    {
        var membership = _membership();
        if (membership is null || OrganizationFeatureGroups.Count > 0) return;
        LoadOrganizationFeatureControls(membership);
    }

    [RelayCommand]
    private void ToggleOrganizationFeatures()
    {
        IsOrganizationFeaturesExpanded = !IsOrganizationFeaturesExpanded;
    }

    [RelayCommand]
    private void ToggleIndividualPermissions()
    {
        // Does nothing unless the caller is an Owner and the selected member is an active
        // Administrator.
        if (!CanEditTaskPermissions) return;
        IsIndividualPermissionsExpanded = !IsIndividualPermissionsExpanded;
    }

    /// <summary>
    /// Saves the organization-wide ceiling as the complete list of disabled permission names, not
    /// as a delta from the loaded state.
    /// </summary>
    [RelayCommand]
    private async Task SaveOrganizationFeaturesAsync()
    {
        var membership = _membership();
        if (membership is null || !CanManageOrganizationFeatures) return;

        // Each unchecked item contributes all its view and write permissions, deduplicated without
        // regard to case. For example, unchecking Restricted sharing and Users sends
        // DriveRestrictSharing, UsersView and UsersSuspend. An item loaded as disabled because one
        // permission was off, and left unchecked, now sends all of its permissions.
        var disabled = OrganizationFeatureGroups
            .SelectMany(group => group.Items)
            .Where(choice => !choice.IsEnabled)
            .SelectMany(choice => choice.Permissions)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        try
        {
            IsOrganizationFeatureBusy = true;
            await new WorkspaceAuditApiClient(_identity)
                .UpdateOrganizationFeatureControlsAsync(
                    membership.OrganizationId, disabled);
            // The cached membership takes the saved list, so a later rebuild from it matches what
            // was sent.
            membership.DisabledTaskPermissions = disabled.ToList();
            HasOrganizationFeatureChanges = false;
            OrganizationFeatureStatus = "Organization-wide feature controls saved.";
            await _refreshSession();
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            OrganizationFeatureStatus = "Organization-wide feature controls were not saved.";
            await DialogService.ShowAsync("Could not save feature controls", ex.Message);
            return;
        }
        finally
        {
            IsOrganizationFeatureBusy = false;
        }
    }

    /// <summary>
    /// Intended to follow BeginOrganizationChange. When RefreshAsync returns early because no
    /// organization is selected, this finally block is what clears the busy flag left set by
    /// BeginOrganizationChange.
    /// </summary>
    public async Task RefreshForOrganizationChangeAsync()
    {
        try
        {
            IsBusy = true;
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks Owner rights and the 2 to 30 range before calling the server, and reports each failed
    /// check in a dialog. The status text changes only after both the update and the session
    /// refresh succeed.
    /// </summary>
    [RelayCommand]
    private async Task SaveInactivityTimeoutAsync()
    {
        var membership = _membership();
        if (membership is null || !CanManageInactivityTimeout)
        {
            await DialogService.ShowAsync(
                "Owner access required",
                "Only an active organization Owner can change the inactivity timeout.");
            return;
        }
        if (InactivityTimeoutMinutes is < 2
            or > 30)
        {
            await DialogService.ShowAsync(
                "Invalid inactivity timeout",
                "Choose an inactivity timeout between 2 and 30 minutes.");
            return;
        }

        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            await client.UpdateInactivityTimeoutAsync(
                membership.OrganizationId, InactivityTimeoutMinutes);
            await _refreshSession();
            InactivityTimeoutStatus = InactivityTimeoutMinutes == 15
                    ? "This organization uses the 15-minute default."
                    : $"This organization enforces a {InactivityTimeoutMinutes}-minute inactivity timeout.";
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Could not update inactivity timeout", ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Creates one organization recovery code after a high-impact confirmation. Only the first code
    /// in the response is kept for display. The notice appends the expiry converted to local time
    /// in the short date-and-time "g" format. Recovery status is then reloaded with the same
    /// client.
    /// </summary>
    [RelayCommand]
    private async Task GenerateRecoveryCodesAsync()
    {
        var membership = _membership();
        // Refused while IsBusy is set, because CanGenerateRecoveryCodes follows it.
        if (membership is null || !CanGenerateRecoveryCodes) return;

        if (!await DialogService.ConfirmHighImpactAsync(
            "Generate organization recovery code?",
            membership.DisplayName,
            "Organization recovery access",
            "Generates one new recovery code and immediately invalidates any existing active recovery code.",
            "Generate / regenerate",
            "The code can be used for Owner recovery and emergency domain recovery. It is shown once and should be stored securely outside the current Owner account."))
        {
            return;
        }

        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var result = await client.CreateRecoveryCodesAsync(membership.OrganizationId);
            // Becomes empty when the response holds no codes, which also hides the code area
            // through HasGeneratedRecoveryCodes.
            GeneratedRecoveryCodes = result.RecoveryCodes.FirstOrDefault() ?? string.Empty;
            RecoveryCodeNotice = $"{result.Notice} Expires {result.ExpiresUtc.ToLocalTime():g}.";
            await RefreshRecoveryStatusAsync(client, membership.OrganizationId);
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Recovery-code creation failed", ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Revokes the active code after confirmation, clears any code still on screen and reloads the
    /// status. The returned count picks the message: zero means no active code existed.
    /// </summary>
    [RelayCommand]
    private async Task RevokeRecoveryCodesAsync()
    {
        var membership = _membership();
        if (membership is null) return;

        if (!await DialogService.ConfirmHighImpactAsync(
            "Revoke active recovery code?",
            membership.DisplayName,
            "Active organization recovery code",
            "The active recovery code will immediately stop working. Historical recovery records remain.",
            "Revoke code"))
        {
            return;
        }

        try
        {
            IsBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var revoked = await client.RevokeRecoveryCodesAsync(membership.OrganizationId);
            ClearSensitiveRecoveryCodes();
            await RefreshRecoveryStatusAsync(client, membership.OrganizationId);
            await DialogService.ShowAsync(
                "Recovery code revoked",
                revoked > 0 ? "The active organization recovery code was revoked." : "No active organization recovery code existed.");
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Recovery-code revocation failed", ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Formats the three server counts into one summary line and shows the server's recommendation
    /// unchanged. Exceptions propagate to the calling command's handlers.
    /// </summary>
    private async Task RefreshRecoveryStatusAsync(WorkspaceAuditApiClient client, string organizationId)
    {
        var status = await client.GetRecoveryStatusAsync(organizationId);
        RecoverySummary = $"Active Owners: {status.ActiveOwnerCount} · Privileged members: {status.ActivePrivilegedMemberCount} · Active recovery codes: {status.ActiveRecoveryCodeCount}";
        RecoveryRecommendation = status.Recommendation;
    }

    /// <summary>
    /// Blanks the one-time code and its notice. RefreshAsync and the revoke command call it, and it
    /// is public so it can also be called from outside.
    /// </summary>
    public void ClearSensitiveRecoveryCodes()
    {
        GeneratedRecoveryCodes = "";
        RecoveryCodeNotice = "";
    }

    /// <summary>
    /// Invites the trimmed email with the selected role unless the address is already known,
    /// matching without regard to case.
    /// </summary>
    [RelayCommand]
    private async Task InviteAsync()
    {
        var membership = _membership();
        if (membership is null || string.IsNullOrWhiteSpace(InviteEmail)) return;
        var email = InviteEmail.Trim();

        var existingMember = Members.FirstOrDefault(member =>
            string.Equals(member.Email, email, StringComparison.OrdinalIgnoreCase));
        // An active member only gets an informational dialog. An inactive member is offered a
        // restore instead of a new invitation, and the restore prompt picks the role.
        if (existingMember is not null)
        {
            if (existingMember.IsActive)
            {
                await DialogService.ShowAsync(
                    "Admin user already has access",
                    $"{existingMember.Email} already has active access to this organization.");
                return;
            }

            if (!await DialogService.ConfirmHighImpactAsync(
                "Restore admin access?",
                membership.DisplayName,
                existingMember.Email,
                "Restores this previously deactivated admin user's access instead of creating a new invitation.",
                "Restore access",
                "You will choose the permission level before access is restored."))
            {
                return;
            }

            // RestoreAccessAsync works on SelectedMember and checks CanRestoreAccess, which holds
            // for this inactive member. Setting the selection also starts a task-permission load.
            SelectedMember = existingMember;
            await RestoreAccessAsync();
            return;
        }

        // Only invitations that are neither accepted nor revoked block a duplicate.
        var existingInvitation = Invitations.FirstOrDefault(invitation =>
            !invitation.Accepted &&
            !invitation.Revoked &&
            string.Equals(invitation.Email, email, StringComparison.OrdinalIgnoreCase));
        if (existingInvitation is not null)
        {
            await DialogService.ShowAsync(
                "Invitation already pending",
                $"An invitation for {existingInvitation.Email} is already pending.");
            return;
        }

        try
        {
            var client = new WorkspaceAuditApiClient(_identity);
            await client.CreateInvitationAsync(membership.OrganizationId, email, SelectedRole);
            // The input is cleared only after the server accepts the invitation, so a failure
            // leaves the address in place for correction.
            InviteEmail = "";
            await RefreshAsync();
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Invitation failed", ex.Message);
        }
    }

    /// <summary>
    /// Changes the selected member's role to the picked one after confirmation.
    /// </summary>
    [RelayCommand]
    private async Task ChangeRoleAsync()
    {
        var membership = _membership();
        if (membership is null || SelectedMember is null) return;

        if (!await DialogService.ConfirmHighImpactAsync(
            "Change admin user role?",
            membership.DisplayName,
            $"{SelectedMember.Email}",
            $"Change permission level from {SelectedMember.Role} to {SelectedMemberRole}.",
            "Change role"))
        {
            return;
        }

        try
        {
            // The Owner-demotion flag and the email are captured before the server calls, because
            // RefreshAsync clears SelectedMember. The rotation suggestion that follows reads the
            // membership as it stands after the session refresh.
            var ownerAccessReduced =
                string.Equals(SelectedMember.Role, "Owner", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(SelectedMemberRole, "Owner", StringComparison.OrdinalIgnoreCase);
            var affectedEmail = SelectedMember.Email;
            var client = new WorkspaceAuditApiClient(_identity);
            await client.ChangeRoleAsync(
                membership.OrganizationId, SelectedMember.UserId, SelectedMemberRole);
            await _refreshSession();
            await RefreshAsync();
            if (ownerAccessReduced)
            {
                await SuggestRecoveryCodeRotationAsync(affectedEmail + " is no longer an Owner.");
            }
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Role change failed", ex.Message);
        }
    }

    /// <summary>
    /// Deactivates the selected active member after confirmation. The member stays listed as
    /// inactive.
    /// </summary>
    [RelayCommand]
    private async Task DeactivateMemberAsync()
    {
        var membership = _membership();
        if (membership is null || !CanDeactivateMember || SelectedMember is null)
            return;

        if (!await DialogService.ConfirmHighImpactAsync(
            "Deactivate admin user?",
            membership.DisplayName,
            SelectedMember.Email,
            "Immediately removes this user's access to this organization. The user remains in the Admin Users list as inactive.",
            "Deactivate"))
        {
            return;
        }

        try
        {
            // Role and email are captured before the calls because the refresh clears the
            // selection. Deactivating an Owner is followed by the rotation suggestion.
            var deactivatingOwner = string.Equals(
                SelectedMember.Role, "Owner", StringComparison.OrdinalIgnoreCase);
            var affectedEmail = SelectedMember.Email;
            var client = new WorkspaceAuditApiClient(_identity);
            await client.RemoveMemberAsync(membership.OrganizationId, SelectedMember.UserId);
            await _refreshSession();
            await RefreshAsync();
            if (deactivatingOwner)
            {
                await SuggestRecoveryCodeRotationAsync(affectedEmail + " was deactivated as an Owner.");
            }
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Member deactivation failed", ex.Message);
        }
    }

    /// <summary>
    /// Restores an inactive member with a role chosen in a prompt that receives the member's
    /// previous role and the Roles list.
    /// </summary>
    [RelayCommand]
    private async Task RestoreAccessAsync()
    {
        var membership = _membership();
        if (membership is null || !CanRestoreAccess || SelectedMember is null) return;

        // Held in a local so the success dialog can still name the member after RefreshAsync
        // clears SelectedMember. A blank role from the prompt cancels.
        var selectedMember = SelectedMember;
        var selectedRole = await DialogService.PromptForRestoreAccessRoleAsync(
            selectedMember.Email, selectedMember.Role, Roles);
        if (string.IsNullOrWhiteSpace(selectedRole))
        {
            return;
        }

        try
        {
            var client = new WorkspaceAuditApiClient(_identity);
            await client.RestoreMemberAccessAsync(
                membership.OrganizationId, selectedMember.UserId, selectedRole);
            await _refreshSession();
            await RefreshAsync();
            await DialogService.ShowAsync(
                "Access restored",
                $"{selectedMember.Email} can access this organization again.\n\nPermission level: {selectedRole}");
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Restore access failed", ex.Message);
        }
    }

    /// <summary>
    /// Transfers ownership to the selected member after confirmation. Every successful transfer
    /// ends with the recovery-code advice, but no regeneration is offered.
    /// </summary>
    [RelayCommand]
    private async Task TransferOwnershipAsync()
    {
        var membership = _membership();
        if (membership is null || !CanTransferOwnership || SelectedMember is null) return;

        if (!await DialogService.ConfirmHighImpactAsync(
            "Transfer organization ownership?",
            membership.DisplayName,
            SelectedMember.Email,
            "Makes this admin user the Owner and changes your role to Administrator.",
            "Transfer ownership",
            "Ownership controls organization administration. Confirm that this is the intended Google account before continuing."))
        {
            return;
        }

        try
        {
            var client = new WorkspaceAuditApiClient(_identity);
            await client.TransferOwnershipAsync(
                membership.OrganizationId, SelectedMember.UserId);
            await _refreshSession();
            await RefreshAsync();
            await DialogService.ShowAsync(
                "Consider changing the recovery code",
                "Ownership was transferred successfully. Because the previous Owner may have had access to the organization recovery code, the new Owner should consider regenerating it. This is optional and no automatic rotation was performed.");
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Ownership transfer failed", ex.Message);
        }
    }

    /// <summary>
    /// Revokes the selected pending invitation after confirmation, then reloads the lists.
    /// </summary>
    [RelayCommand]
    private async Task RevokeInvitationAsync()
    {
        var membership = _membership();
        if (membership is null || !CanRevokeInvitation || SelectedInvitation is null)
            return;

        if (!await DialogService.ConfirmHighImpactAsync(
            "Revoke pending invitation?",
            membership.DisplayName,
            SelectedInvitation.Email,
            $"Revokes the pending {SelectedInvitation.Role} invitation so it can no longer be accepted.",
            "Revoke invitation"))
        {
            return;
        }

        try
        {
            var client = new WorkspaceAuditApiClient(_identity);
            await client.RevokeInvitationAsync(
                membership.OrganizationId, SelectedInvitation.InvitationId);
            await RefreshAsync();
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Invitation revocation failed", ex.Message);
        }
    }

    /// <summary>
    /// Runs after a change that removed an Owner. A caller who is not currently an Owner only sees
    /// advice. An Owner may choose Regenerate now, which runs GenerateRecoveryCodesAsync and asks
    /// for its own high-impact confirmation as well.
    /// </summary>
    private async Task SuggestRecoveryCodeRotationAsync(string reason)
    {
        var membership = _membership();
        if (membership is null) return;
        if (!string.Equals(membership.Role, "Owner", StringComparison.OrdinalIgnoreCase))
        {
            await DialogService.ShowAsync(
                "Consider changing the recovery code",
                $"{reason}\n\nThe organization recovery code is not rotated automatically. Ask a current Owner to regenerate it if the previous Owner may have had access.");
            return;
        }

        if (await DialogService.ConfirmAsync(
            "Consider changing the recovery code",
            $"{reason}\n\nIf this person may have had access to the current organization recovery code, consider generating a new one. This is optional and the existing code will remain valid if you keep it.",
            "Regenerate now"))
        {
            await GenerateRecoveryCodesAsync();
        }
    }

    /// <summary>
    /// Loads the selected member's task permissions into editable groups. All editor state is reset
    /// first, so a null selection, a non-editable member or a failed load leaves an empty editor
    /// with a status explaining why.
    /// </summary>
    private async Task LoadSelectedMemberTaskPermissionsAsync()
    {
        var membership = _membership();
        var selected = SelectedMember;
        TaskPermissionGroups.Clear();
        _taskPermissionBaseline.Clear();
        HasTaskPermissionChanges = false;
        _taskPermissionRevision = 0;
        _taskPermissionRole = "";

        if (membership is null || selected is null)
        {
            TaskPermissionStatus =
                "Select an active Administrator, then choose Customize permissions to set individual access.";
            return;
        }
        // Picks the message by the member's role. An inactive Administrator, or any Administrator
        // when the caller is not an Owner, gets the last message.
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
            var client = new WorkspaceAuditApiClient(_identity);
            var configuration = await client.GetMemberPermissionsAsync(
                membership.OrganizationId, selected.UserId);
            // This load starts without being awaited on every selection change. A response that
            // arrives after another member was selected is dropped, so it never shows under the
            // wrong name.
            if (!ReferenceEquals(selected, SelectedMember)) return;

            _taskPermissionRevision = configuration.PermissionRevision;
            _taskPermissionRole = configuration.Role;
            _taskPermissionBaseline.UnionWith(configuration.RoleBaseline);
            var effective = configuration.EffectivePermissions
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var group in TaskPermissionCatalog.GroupBy(item => item.Group))
            {
                var choices = new MemberTaskPermissionGroup(group.Key);
                foreach (var definition in group)
                {
                    // Each choice receives two levels resolved for the same catalog entry: one
                    // from the role baseline and one from the effective permission set.
                    var choice = new MemberTaskPermissionChoice(
                        definition,
                        TaskPermissionLevelResolver.Resolve(definition, _taskPermissionBaseline),
                        TaskPermissionLevelResolver.Resolve(definition, effective));
                    // Every Level change recomputes the unsaved-changes flag across all choices.
                    choice.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName == nameof(MemberTaskPermissionChoice.Level))
                        {
                            UpdateTaskPermissionChangeState();
                        }
                    };
                    choices.Add(choice);
                }
                TaskPermissionGroups.Add(choices);
            }
            TaskPermissionStatus =
                $"Editing {configuration.Role} task permissions for {selected.Email}. Choose View, Write, or None.";
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            TaskPermissionStatus = "Task permissions could not be loaded.";
            await DialogService.ShowAsync("Could not load task permissions", ex.Message);
        }
        finally
        {
            IsTaskPermissionBusy = false;
        }
    }

    /// <summary>
    /// Compares each choice's Level with its OriginalLevel, so returning an item to its loaded
    /// level clears the flag again.
    /// </summary>
    private void UpdateTaskPermissionChangeState()
    {
        HasTaskPermissionChanges = TaskPermissionGroups
            .SelectMany(group => group.Items)
            .Any(choice => choice.Level != choice.OriginalLevel);
    }

    /// <summary>
    /// Sends overrides relative to the role baseline: true grants, false denies, and permissions
    /// already matching the baseline are left out.
    /// </summary>
    [RelayCommand]
    private async Task SaveTaskPermissionsAsync()
    {
        var membership = _membership();
        var member = SelectedMember;
        if (membership is null || member is null || !CanSaveTaskPermissions) return;

        var changes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in TaskPermissionGroups.SelectMany(group => group.Items))
        {
            foreach (var permission in choice.Definition.ViewPermissions)
            {
                // View permissions are wanted at View or above, which relies on Write ordering at
                // or above View. Write permissions are wanted only at Write. Example: with
                // GroupsView in the baseline and GroupsChange absent, None sends GroupsView=false,
                // Write sends GroupsChange=true, and View sends nothing.
                var desired = choice.Level >= TaskPermissionLevel.View;
                var implied = _taskPermissionBaseline.Contains(permission);
                // ViewOwnAudit is always sent with its wanted value, even when it matches the
                // baseline.
                if (desired != implied ||
                    permission.Equals("ViewOwnAudit",
                        StringComparison.OrdinalIgnoreCase))
                {
                    changes[permission] = desired;
                }
            }
            foreach (var permission in choice.Definition.WritePermissions)
            {
                // Entries with no write permissions, such as User calendars or Reports, add
                // nothing here, so Write sends the same as View for them.
                var desired = choice.Level == TaskPermissionLevel.Write;
                var implied = _taskPermissionBaseline.Contains(permission);
                if (desired != implied) changes[permission] = desired;
            }
        }

        try
        {
            IsTaskPermissionBusy = true;
            var client = new WorkspaceAuditApiClient(_identity);
            var updated = await client.UpdateMemberPermissionsAsync(
                membership.OrganizationId, member.UserId, _taskPermissionRole,
                _taskPermissionRevision, changes);
            _taskPermissionRevision = updated.PermissionRevision;
            foreach (var choice in TaskPermissionGroups.SelectMany(group => group.Items))
            {
                // Makes each current level the new original, so the unsaved-changes state starts
                // clean after the save.
                choice.AcceptCurrentValue();
            }
            HasTaskPermissionChanges = false;
            TaskPermissionStatus =
                "Task permissions saved. The new permissions are effective for this organization.";
            await _refreshSession();
            // Cleared before the confirmation dialog so the editor is not shown busy while the
            // dialog is open. The finally block sets the same value again.
            IsTaskPermissionBusy = false;
            await DialogService.ShowAsync(
                "Task permissions saved",
                "The new permissions are effective for this organization.");
            CloseOrganizationTaskPermissionsDialog?.Invoke();
        }
        catch (CloudAccessDeniedException)
        {
            await HandleAccessChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            TaskPermissionStatus = "Task permissions were not saved.";
            await DialogService.ShowAsync("Could not save task permissions", ex.Message);
        }
        finally
        {
            IsTaskPermissionBusy = false;
        }
    }


    /// <summary>
    /// Syncs the role picker with the newly selected member, leaving it unchanged when the
    /// selection is cleared. It also collapses the per-member editor, re-announces the dependent
    /// flags and starts the task-permission load, which handles its own errors.
    /// </summary>
    partial void OnSelectedMemberChanged(CloudMember? value)
    {
        if (value is not null) SelectedMemberRole = value.Role;
        IsIndividualPermissionsExpanded = false;
        NotifyActionStateChanged();
        OnPropertyChanged(nameof(CanEditTaskPermissions));
        OnPropertyChanged(nameof(CanSaveTaskPermissions));
        OnPropertyChanged(nameof(IsIndividualPermissionEditorVisible));
        OnPropertyChanged(nameof(SelectedTaskPermissionSubject));
        _ = LoadSelectedMemberTaskPermissionsAsync();
    }

    partial void OnSelectedInvitationChanged(CloudInvitation? value)
    {
        OnPropertyChanged(nameof(CanRevokeInvitation));
    }

    partial void OnSelectedMemberRoleChanged(string value)
    {
        NotifyActionStateChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanGenerateRecoveryCodes));
    }

    partial void OnGeneratedRecoveryCodesChanged(string value)
    {
        OnPropertyChanged(nameof(HasGeneratedRecoveryCodes));
    }

    /// <summary>
    /// Re-announces every action flag derived from the selected member or the picked role.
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
    /// Handles each access-denied failure: it blanks the task-permission status and reloads the
    /// session.
    /// </summary>
    private async Task HandleAccessChangedAsync()
    {
        TaskPermissionStatus = string.Empty;
        await _refreshSession();
    }
}

/*
 * Derives what the signed-in user or demo role may see and do, and serves deployment-export,
 * organization-entry, sidebar and sign-in-countdown needs of the main window. Almost every access
 * flag reads either the demo role policy, when demo mode is on, or the cloud session and current
 * membership, so they change together whenever those change. The deployment helpers keep only
 * local organization profiles whose normalized domain belongs to a cloud organization where the
 * session role is Owner, and match them to cloud organizations by domain. The sign-in countdown
 * runs as a fire-and-forget loop that reads a shared expiry time and is replaced or stopped
 * through one cancellation token source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public NavigationService Navigation { get; }
    public SettingsViewModel Settings => _settings;
    public string ApplicationVersion => Assembly.GetExecutingAssembly().GetName().Version is { } version ? $"{version.Major}.{version.Minor}.{version.Build}" : "Unknown";
    public string ApplicationVersionDisplay => "Version " + ApplicationVersion;

    public IReadOnlyList<OrganizationProfile> GetOwnedOrganizationsForDeploymentExport()
    {
        if (_cloudSession is null)
            return [];

        // Both the Owner role check and the later domain lookup ignore case, and domains are
        // normalized on both sides so that local and cloud spellings compare equal.
        var ownerDomains = _cloudSession.Organizations.Where(item => string.Equals(item.Role, "Owner", StringComparison.OrdinalIgnoreCase)).Select(item => OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A profile is exportable only if it is enabled, not disabled for all, and its normalized
        // domain is owner-held; results are sorted by display name ignoring case.
        return Organizations.Where(organization => organization.IsEnabled && !organization.DisabledForAll && ownerDomains.Contains(OrganizationProfileValidator.NormalizeDomain(organization.Domain))).OrderBy(organization => organization.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns targets keyed by local profile Id. Requested ids that are not owner-exportable are
    /// dropped without error, and the cloud is queried only after at least one owned organization
    /// survives the filter.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, DeploymentKeyDeliveryTarget>> GetDeploymentKeyDeliveryTargetsAsync(IReadOnlyCollection<Guid> organizationIds, CancellationToken cancellationToken = default)
    {
        if (_cloudSession is null || organizationIds.Count == 0)
            return new Dictionary<Guid, DeploymentKeyDeliveryTarget>();

        var requested = organizationIds.ToHashSet();
        var selectedOwned = GetOwnedOrganizationsForDeploymentExport().Where(item => requested.Contains(item.Id)).ToArray();
        if (selectedOwned.Length == 0)
            return new Dictionary<Guid, DeploymentKeyDeliveryTarget>();
        var cloudOrganizations = await new WorkspaceAuditApiClient(_googleIdentityService).GetOrganizationsAsync(cancellationToken);
        var result = new Dictionary<Guid, DeploymentKeyDeliveryTarget>();
        foreach (var localOrganization in selectedOwned)
        {
            var localDomain = OrganizationProfileValidator.NormalizeDomain(localOrganization.Domain);
            // Takes the first cloud organization whose normalized primary domain matches; a
            // profile with no match gets no entry.
            var cloudOrganization = cloudOrganizations.FirstOrDefault(item => string.Equals(OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain), localDomain, StringComparison.OrdinalIgnoreCase));
            // Organizations with notification emails turned off are left out, so callers must
            // treat a missing key as "no delivery target".
            if (cloudOrganization is not null && cloudOrganization.NotificationEmailsEnabled)
                result[localOrganization.Id] = new DeploymentKeyDeliveryTarget(cloudOrganization.OrganizationId, localOrganization.DisplayName);
        }
        return result;
    }

    /// <summary>
    /// Builds a new API client over the shared identity service on every call and passes all
    /// arguments through unchanged.
    /// </summary>
    public Task<DeploymentKeyDeliveryResult> SendDeploymentEncryptionKeyAsync(string organizationId, string recipientEmail, string encryptionKey, bool directEmail, CancellationToken cancellationToken = default)
        => new WorkspaceAuditApiClient(_googleIdentityService).SendDeploymentEncryptionKeyAsync(organizationId, recipientEmail, encryptionKey, directEmail, cancellationToken);

    /// <summary>
    /// The authorization callback is evaluated when the service asks, so it reflects the session at
    /// that moment; its second parameter is discarded.
    /// </summary>
    public DeploymentExportPreparationService CreateOwnerAuthorizedDeploymentExportService()
        => new(
            new OrganizationProfileService(),
            (organizationIds, _) =>
            {
                var ownedIds = GetOwnedOrganizationsForDeploymentExport().Select(item => item.Id).ToHashSet();
                // An empty request is refused, and one id outside the owned set refuses the whole
                // request.
                return Task.FromResult(organizationIds.Count > 0 && organizationIds.All(ownedIds.Contains));
            });

    /// <summary>
    /// Any one of the three gates counts, and the sidebar width below collapses to zero while it is
    /// set.
    /// </summary>
    public bool IsLicenseGateVisible => IsExpiredLicenseGateVisible || IsOverSeatLicenseGateVisible || IsDisabledOrganizationGateVisible;
    public bool CanContinueOrganizationEntry => SelectedOrganizationChoice?.LocalProfile is { IsEnabled: true };

    public IReadOnlyList<string> DemoScenarioOptions => Services.Demo.DemoScenario.Options;

    /// <summary>
    /// Guarded by the unlocked flag so the three licensing roles are appended to the role options
    /// only once; repeated calls return early instead of adding duplicates.
    /// </summary>
    public void UnlockDemoLicensingOptions()
    {
        if (IsDemoLicensingUnlocked)
            return;

        IsDemoLicensingUnlocked = true;

        foreach (var option in new[]
                 {
                     "License Admin",
                     "Auditor + License",
                     "Administrator + License"
                 })
        {
            DemoRoleOptions.Add(option);
        }

        // Persona options are rebuilt after the role list grows so they include the newly added
        // roles.
        RefreshDemoPersonaOptions();
    }

    /// <summary>
    /// Shows the gate only when the user is signed in with main access, at least one choice has an
    /// enabled local profile, and entry has not been confirmed this session; in every other case
    /// the gate is hidden.
    /// </summary>
    private void ShowOrganizationEntryGateIfNeeded()
    {
        if (!IsSignedIn || !HasMainAccess)
        {
            IsOrganizationEntryGateVisible = false;
            return;
        }

        var choices = OrganizationChoices.Where(x => x.LocalProfile is { IsEnabled: true }).ToArray();
        if (choices.Length == 0 || _organizationEntryConfirmedForSession)
        {
            IsOrganizationEntryGateVisible = false;
            return;
        }

        // Preselects the choice for the currently selected organization if it is enabled,
        // otherwise the first enabled choice.
        SelectedOrganizationChoice = choices.FirstOrDefault(x => x.LocalProfile?.Id == SelectedOrganization?.Id) ?? choices[0];
        IsOrganizationEntryGateVisible = true;
    }

    /// <summary>
    /// The toolkit generates ContinueOrganizationEntryCommand from this method, dropping the Async
    /// suffix.
    /// </summary>
    [RelayCommand]
    private async Task ContinueOrganizationEntryAsync()
    {
        if (!IsSignedIn || !HasMainAccess)
        {
            IsOrganizationEntryGateVisible = false;
            return;
        }

        // Nothing happens if no choice is selected or its profile is missing or disabled; the gate
        // stays open.
        if (SelectedOrganizationChoice?.LocalProfile is not { IsEnabled: true } selected)
            return;

        SelectedOrganization = selected;
        await _organizationContext.SetActiveOrganizationAsync(selected);
        IsOrganizationEntryGateVisible = false;
        // Marking the session as confirmed stops ShowOrganizationEntryGateIfNeeded from reopening
        // the gate later in the session.
        _organizationEntryConfirmedForSession = true;
        OnPropertyChanged(nameof(CanContinueOrganizationEntry));
        // The dashboard refresh runs only after the active organization is set, so it loads data
        // for the chosen organization.
        await _dashboard.RefreshAsync();
    }
    /// <summary>
    /// Demo mode counts as signed in even without an authenticated user; IsSignedOut is its exact
    /// negation.
    /// </summary>
    public bool IsSignedIn => AuthenticatedUser is not null || IsDemoMode;
    public bool IsSignedOut => AuthenticatedUser is null && !IsDemoMode;
    public bool IsAuthenticationGateVisible => !HasMainAccess;

    public bool CanViewHomeNavigation => HasOrganizationAccess;
    public bool CanPerformAdminActions => HasCurrentPermission(OrganizationPermission.PerformAdminActions);
    public bool CanViewUsers => HasCurrentPermission(OrganizationPermission.UsersView);
    public bool CanViewGenericIds => HasCurrentPermission(OrganizationPermission.GenericIdsView);
    public bool CanViewFreelancers => HasCurrentPermission(OrganizationPermission.FreelancersView);
    public bool CanViewAccountActionCenter => HasCurrentPermission(OrganizationPermission.AccountActionCenterView);
    public bool CanViewConnectionDiagnostics => HasCurrentPermission(OrganizationPermission.ViewConnectionDiagnostics);
    public bool CanViewSensitiveUsers => HasCurrentPermission(OrganizationPermission.ViewSensitiveUsersDirectory);
    public bool CanViewAccountTools => CanViewUsers || CanViewGenericIds || CanViewFreelancers;
    public bool CanViewAccounts => CanViewAccountTools;
    /// <summary>
    /// Shown only when the user may view sensitive users but has no account tools and no auditor
    /// navigation.
    /// </summary>
    public bool CanViewSensitiveUsersStandalone => CanViewSensitiveUsers && !CanViewAccountTools && !IsAuditorNavigationVisible;
    public bool CanViewGmail => HasCurrentPermission(OrganizationPermission.GmailDelegationView) || HasCurrentPermission(OrganizationPermission.GmailVacationView) || HasCurrentPermission(OrganizationPermission.GmailForwardingView) || HasCurrentPermission(OrganizationPermission.GmailSendAsView) || HasCurrentPermission(OrganizationPermission.GmailSignatureView) || HasCurrentPermission(OrganizationPermission.GmailFiltersView) || HasCurrentPermission(OrganizationPermission.GmailProtocolsView);
    public bool CanViewGmailDelegation => HasCurrentPermission(OrganizationPermission.GmailDelegationView);
    public bool CanViewGmailVacation => HasCurrentPermission(OrganizationPermission.GmailVacationView);
    public bool CanViewGmailForwarding => HasCurrentPermission(OrganizationPermission.GmailForwardingView);
    public bool CanViewGmailSendAs => HasCurrentPermission(OrganizationPermission.GmailSendAsView);
    public bool CanViewGmailSignature => HasCurrentPermission(OrganizationPermission.GmailSignatureView);
    public bool CanViewGmailFilters => HasCurrentPermission(OrganizationPermission.GmailFiltersView);
    public bool CanViewGmailProtocols => HasCurrentPermission(OrganizationPermission.GmailProtocolsView);
    /// <summary>
    /// The archive entry is gated by the same permission as the protocols view.
    /// </summary>
    public bool CanViewGmailArchive => HasCurrentPermission(OrganizationPermission.GmailProtocolsView);
    public bool CanViewGroups => HasCurrentPermission(OrganizationPermission.GroupsView) || HasCurrentPermission(OrganizationPermission.GroupMembershipView) || HasCurrentPermission(OrganizationPermission.GroupSettingsView);
    public bool CanViewGroupDirectory => HasCurrentPermission(OrganizationPermission.GroupsView);
    public bool CanViewGroupMembership => HasCurrentPermission(OrganizationPermission.GroupMembershipView);
    public bool CanViewGroupSettings => HasCurrentPermission(OrganizationPermission.GroupSettingsView);
    /// <summary>
    /// Bulk group work needs both bulk execution and membership change rights.
    /// </summary>
    public bool CanUseGroupBulk => HasCurrentPermission(OrganizationPermission.BulkExecute) && HasCurrentPermission(OrganizationPermission.GroupMembershipChange);
    public bool CanViewCalendar => HasCurrentPermission(OrganizationPermission.CalendarView) || HasCurrentPermission(OrganizationPermission.CalendarPermissionsView) || HasCurrentPermission(OrganizationPermission.CalendarResourcesView) || HasCurrentPermission(OrganizationPermission.CalendarEventsView);
    public bool CanViewCalendarPermissions => HasCurrentPermission(OrganizationPermission.CalendarPermissionsView);
    public bool CanViewUserCalendars => HasCurrentPermission(OrganizationPermission.CalendarView);
    public bool CanViewCalendarResources => HasCurrentPermission(OrganizationPermission.CalendarResourcesView);
    public bool CanViewCalendarEvents => HasCurrentPermission(OrganizationPermission.CalendarEventsView);
    public bool CanViewDrive => HasCurrentPermission(OrganizationPermission.DriveFilesView) || HasCurrentPermission(OrganizationPermission.DrivePermissionsView) || HasCurrentPermission(OrganizationPermission.DriveLimitedAccessView) || HasCurrentPermission(OrganizationPermission.SharedDrivesView);
    public bool CanViewDriveFiles => HasCurrentPermission(OrganizationPermission.DriveFilesView);
    public bool CanViewSharedDrives => HasCurrentPermission(OrganizationPermission.SharedDrivesView);
    public bool CanViewBulkTools => HasCurrentPermission(OrganizationPermission.BulkExecute);
    /// <summary>
    /// Directory sync flags are checked across any licensed organization rather than only the
    /// current one.
    /// </summary>
    public bool CanUseDirectorySync => HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission.DirectorySyncView);
    public bool CanRunDirectorySync => HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission.DirectorySyncRun);
    public bool CanConfigureDirectorySync => HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission.DirectorySyncConfigure);
    public bool CanViewAudit => HasCurrentPermission(OrganizationPermission.ViewAudit) || HasCurrentPermission(OrganizationPermission.ViewOwnAudit);
    public bool CanViewReports => HasCurrentPermission(OrganizationPermission.ViewReports);
    public bool CanManageOrganization => HasCurrentPermission(OrganizationPermission.ManageOrganization);
    public bool CanManageMembers => HasCurrentPermission(OrganizationPermission.ManageMembers);
    /// <summary>
    /// Management groups follow ownership alone, not a permission flag.
    /// </summary>
    public bool CanViewManagementGroups => IsOwner;
    /// <summary>
    /// In demo mode DemoRole is dereferenced with the null-forgiving operator, so it must be set
    /// whenever demo mode is on.
    /// </summary>
    public bool IsLicenseAdmin => IsDemoMode
        ? Services.Demo.DemoRoleNavigationPolicy.For(DemoRole!).IsLicenseAdmin
        : _cloudSession?.User.IsLicenseAdmin == true;
    /// <summary>
    /// With no cloud session the lifted comparison null &gt; 0 is false, so access is denied.
    /// </summary>
    public bool HasOrganizationAccess => IsDemoMode
        ? Services.Demo.DemoRoleNavigationPolicy.For(DemoRole!).HasOrganizationAccess
        : _cloudSession?.Organizations.Count > 0;
    public bool IsAuditor => IsDemoMode
        ? Services.Demo.DemoRoleNavigationPolicy.For(DemoRole!).IsAuditor
        : string.Equals(CurrentMembership?.Role, "Auditor", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// In demo mode the demo role name itself is compared with "Owner"; otherwise the current
    /// membership role is.
    /// </summary>
    public bool IsOwner => string.Equals(IsDemoMode ? DemoRole : CurrentMembership?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Determines whether full licensing navigation should appear for the current session.
    /// 
    /// Only License Admins may see the dedicated Licensing section. Any cached or
    /// stale organization License Admin state must not expose this workspace after
    /// a refreshed cloud session returns isLicenseAdmin=false.
    /// </summary>
    public bool ShowFullLicensingNavigation => IsLicenseAdmin;

    /// <summary>
    /// Always false, so direct license navigation never appears.
    /// </summary>
    public bool ShowDirectLicenseNavigation => false;
    public bool IsOperationalNavigationVisible => HasOrganizationAccess && !IsAuditor;
    public bool IsAuditorNavigationVisible => HasOrganizationAccess && IsAuditor;
    public bool IsOrganizationSelectorVisible => HasOrganizationAccess && !IsLicenseOnlyMode;
    /// <summary>
    /// Each organization's timeout counts only when it is between 2 and 30; anything else,
    /// including null, becomes 15, and the smallest value wins. For example, 10, 45 and null give
    /// 10, 15 and 15, so the result is 10. No session or no organizations gives 15.
    /// </summary>
    public int EffectiveInactivityTimeoutMinutes => _cloudSession?.Organizations
        .Select(organization => organization.InactivityTimeoutMinutes is >= 2 and <= 30 ? organization.InactivityTimeoutMinutes : 15)
        .DefaultIfEmpty(15)
        .Min() ?? 15;
    /// <summary>
    /// True only when some organization has an in-range timeout that differs from the default of
    /// 15.
    /// </summary>
    public bool HasCustomInactivityPolicy => _cloudSession?.Organizations.Any(organization => organization.InactivityTimeoutMinutes is >= 2 and <= 30 && organization.InactivityTimeoutMinutes != 15) == true;
    /// <summary>
    /// Built from raw values sorted by organization id with ordinal comparison, for example
    /// "a:10|b:45", so it changes whenever any organization's setting changes, even to an
    /// out-of-range value.
    /// </summary>
    public string InactivityPolicySignature => string.Join("|", (_cloudSession?.Organizations ?? [])
        .OrderBy(organization => organization.OrganizationId, StringComparer.Ordinal)
        .Select(organization => $"{organization.OrganizationId}:{organization.InactivityTimeoutMinutes}"));
    /// <summary>
    /// A license admin with no organization access; in this mode the organization selector is
    /// hidden.
    /// </summary>
    public bool IsLicenseOnlyMode => IsLicenseAdmin && !HasOrganizationAccess;
    public string SignedInDisplayName => IsDemoMode ? Services.Demo.DemoModeRuntime.ActorDisplayName : AuthenticatedUser?.DisplayLabel ?? "Not signed in";
    public string SignedInEmail => IsDemoMode ? Services.Demo.DemoModeRuntime.ActorEmail : AuthenticatedUser?.Email ?? "";
    /// <summary>
    /// Zero width while a license gate is shown, 216 when the sidebar is expanded, 64 when it is
    /// collapsed.
    /// </summary>
    public GridLength SidebarWidth => IsLicenseGateVisible ? new GridLength(0) : IsSidebarVisible ? new GridLength(216) : new GridLength(64);

    [RelayCommand]
    private void ToggleAdministrationNavigation()
    {
        // If the sidebar was collapsed, opening it also forces this section open instead of
        // toggling it. Unlike the home and accounts toggles, other tool groups are left as they
        // are.
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (wasCollapsed) IsAdministrationNavigationExpanded = true;
        else IsAdministrationNavigationExpanded = !IsAdministrationNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleHomeNavigation()
    {
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();
        // When reopening a collapsed sidebar, the other tool groups are collapsed first so only
        // the home section shows expanded.
        if (wasCollapsed) { CollapseToolNavigationGroups(); IsHomeNavigationExpanded = true; }
        else IsHomeNavigationExpanded = !IsHomeNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleAccountsNavigation()
    {
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();
        // Same reopen-and-focus rule as home navigation, applied to the accounts section.
        if (wasCollapsed) { CollapseToolNavigationGroups(); IsAccountsNavigationExpanded = true; }
        else IsAccountsNavigationExpanded = !IsAccountsNavigationExpanded;
    }

    private void StartGoogleSignInCountdown(TimeSpan lifetime)
    {
        // Cancels and disposes any earlier countdown before replacing it, so only one loop writes
        // the countdown text at a time.
        _googleSignInCountdownCancellation?.Cancel();
        _googleSignInCountdownCancellation?.Dispose();
        _googleSignInExpiresAtUtc = DateTimeOffset.UtcNow.Add(lifetime);
        // Sets the text right away so the display does not wait for the first 250 ms tick.
        GoogleSignInCountdown = FormatGoogleSignInCountdown(lifetime);
        _googleSignInCountdownCancellation = new CancellationTokenSource();
        // Deliberately not awaited; the loop ends through its token, when the expiry time is
        // cleared, or when the expiry is reached.
        _ = RunGoogleSignInCountdownAsync(_googleSignInCountdownCancellation.Token);
    }

    private async Task RunGoogleSignInCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // A cleared expiry means StopGoogleSignInCountdown ran, so the loop exits without
                // changing the text.
                if (_googleSignInExpiresAtUtc is not { } expiresAt)
                    return;
                var remaining = expiresAt - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    // Pins the display at "0:00" on expiry and ends the loop instead of formatting
                    // a negative span.
                    GoogleSignInCountdown = "0:00";
                    return;
                }
                GoogleSignInCountdown = FormatGoogleSignInCountdown(remaining);
            }
        }
        catch (OperationCanceledException)
        {
            // A restarted or stopped countdown intentionally cancels this one.
        }
    }

    private static string FormatGoogleSignInCountdown(TimeSpan remaining)
    {
        // Rounds up so partial seconds still show, and negative spans are clamped to zero; 61.2
        // seconds becomes 62 and displays "1:02", and 59.5 seconds displays "1:00".
        var roundedSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        var minutes = roundedSeconds / 60;
        var seconds = roundedSeconds % 60;
        return $"{minutes}:{seconds:00}";
    }

    /// <summary>
    /// Clearing the expiry as well as cancelling makes any loop that still reaches a tick exit
    /// without writing.
    /// </summary>
    private void StopGoogleSignInCountdown()
    {
        _googleSignInCountdownCancellation?.Cancel();
        _googleSignInCountdownCancellation?.Dispose();
        _googleSignInCountdownCancellation = null;
        _googleSignInExpiresAtUtc = null;
    }
}

/*
 * Derives the signed-in user's access flags from either the cloud session or the demo role, and
 * limits deployment export to enabled local organizations whose domain the user owns on the
 * server. The owned-organization filter is the shared gate: delivery-target lookup and the export
 * service's authorization callback both recompute it, so they reflect the session as it is at call
 * time. The file also derives the inactivity timeout from per-organization settings, sizes and
 * toggles the sidebar navigation groups, and runs the Google sign-in countdown. That countdown is
 * a start/stop pair around a 250 ms polling loop that reads a shared expiry timestamp.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public NavigationService Navigation { get; }

    public SettingsViewModel Settings => _settings;

    public string ApplicationVersion
    {
        get
        {
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;

            if (version is null)
                return "Unknown";

            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public string ApplicationVersionDisplay => $"Version {ApplicationVersion}";

/// <summary>
/// Matches local profiles to session memberships by normalized domain rather than by ID. Returns an
/// empty list with no session; otherwise keeps only enabled profiles whose domain belongs to an
/// "Owner" membership, sorted by display name ignoring case.
/// </summary>
public IReadOnlyList<OrganizationProfile> GetOwnedOrganizationsForDeploymentExport()
{
    if (_cloudSession is null)
        return Array.Empty<OrganizationProfile>();

    // The set uses a case-insensitive comparer, so differently cased primary domains collapse to
    // one entry and lookups ignore case.
    var ownerDomains = _cloudSession.Organizations
        .Where(item => string.Equals(item.Role, "Owner", StringComparison.OrdinalIgnoreCase))
        .Select(item => OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    return Organizations
        .Where(organization =>
            organization.IsEnabled &&
            ownerDomains.Contains(
                OrganizationProfileValidator.NormalizeDomain(organization.Domain)))
        .OrderBy(organization => organization.DisplayName, StringComparer.OrdinalIgnoreCase)
        .ToArray();
}

    /// <summary>
    /// Maps requested local organization IDs to server organization IDs for key delivery. Requested
    /// IDs that are not owned and enabled are dropped before the server is contacted, and the
    /// server organization list is fetched once for all of them.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, DeploymentKeyDeliveryTarget>>
        GetDeploymentKeyDeliveryTargetsAsync(
            IReadOnlyCollection<Guid> organizationIds,
            CancellationToken cancellationToken = default)
    {
        // A missing session or an empty request returns an empty map without any network call.
        if (_cloudSession is null || organizationIds.Count == 0)
            return new Dictionary<Guid, DeploymentKeyDeliveryTarget>();

        var requested = organizationIds.ToHashSet();
        var selectedOwned = GetOwnedOrganizationsForDeploymentExport()
            .Where(item => requested.Contains(item.Id))
            .ToArray();

        // Returning here avoids a server round trip when none of the requested IDs passed the
        // ownership filter.
        if (selectedOwned.Length == 0)
            return new Dictionary<Guid, DeploymentKeyDeliveryTarget>();

        var serverOrganizations = await new WorkspaceAuditApiClient(_googleIdentityService)
            .GetOrganizationsAsync(cancellationToken);

        var result = new Dictionary<Guid, DeploymentKeyDeliveryTarget>();

        foreach (var localOrganization in selectedOwned)
        {
            var localDomain = OrganizationProfileValidator.NormalizeDomain(localOrganization.Domain);

            // If several server organizations normalize to the same domain, the first one in the
            // returned list is used.
            var serverOrganization = serverOrganizations.FirstOrDefault(item =>
                string.Equals(
                    OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain),
                    localDomain,
                    StringComparison.OrdinalIgnoreCase));

            // Organizations with no server match or with notification emails disabled get no
            // entry, so callers must treat a missing key as "cannot deliver".
            if (serverOrganization is not null && serverOrganization.NotificationEmailsEnabled)
            {
                result[localOrganization.Id] = new DeploymentKeyDeliveryTarget(
                    serverOrganization.OrganizationId,
                    localOrganization.DisplayName);
            }
        }

        return result;
    }

    /// <summary>
    /// Forwards to a freshly created API client and returns its task directly without awaiting it
    /// here.
    /// </summary>
    public Task<DeploymentKeyDeliveryResult> SendDeploymentEncryptionKeyAsync(
        string organizationId,
        string recipientEmail,
        string encryptionKey,
        bool directEmail,
        CancellationToken cancellationToken = default)
    {
        return new WorkspaceAuditApiClient(_googleIdentityService)
            .SendDeploymentEncryptionKeyAsync(
                organizationId,
                recipientEmail,
                encryptionKey,
                directEmail,
                cancellationToken);
    }

    /// <summary>
    /// The authorization callback ignores its second argument and rebuilds the owned set on each
    /// call, so ownership is checked when the export runs, not when the service is created.
    /// </summary>
    public DeploymentExportPreparationService CreateOwnerAuthorizedDeploymentExportService()
    {
        return new DeploymentExportPreparationService(
            new OrganizationProfileService(),
            (organizationIds, _) =>
            {
                var approved = GetOwnedOrganizationsForDeploymentExport()
                    .Select(item => item.Id)
                    .ToHashSet();

                // An empty request is rejected, and every ID must be owned: requesting {A, B} when
                // only A is approved yields false.
                return Task.FromResult(
                    organizationIds.Count > 0 &&
                    organizationIds.All(approved.Contains));
            });
    }

    /// <summary>
    /// The gate covers both the expired-license and the over-seat cases; either one hides the
    /// sidebar (see SidebarWidth).
    /// </summary>
    public bool IsLicenseGateVisible => IsExpiredLicenseGateVisible || IsOverSeatLicenseGateVisible;

    public IReadOnlyList<string> DemoScenarioOptions => Services.Demo.DemoScenario.Options;

    /// <summary>
    /// Guarded by the unlock flag, so repeated calls return early instead of appending the three
    /// license roles again.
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

        // Persona options are refreshed after the roles are added so they can reflect the new role
        // list.
        RefreshDemoPersonaOptions();
    }

    /// <summary>
    /// Demo mode counts as signed in even with no authenticated user; IsSignedOut is the exact
    /// negation.
    /// </summary>
    public bool IsSignedIn => AuthenticatedUser is not null ||
                              IsDemoMode;

    public bool IsSignedOut => AuthenticatedUser is null &&
                               !IsDemoMode;

    public bool IsAuthenticationGateVisible => !HasMainAccess;

    public bool CanViewHomeNavigation => HasOrganizationAccess;

    public bool CanPerformAdminActions =>
        HasCurrentPermission(OrganizationPermission.PerformAdminActions);

    public bool CanViewUsers =>
        HasCurrentPermission(OrganizationPermission.UsersView);

    public bool CanViewGenericIds =>
        HasCurrentPermission(OrganizationPermission.GenericIdsView);

    public bool CanViewFreelancers =>
        HasCurrentPermission(OrganizationPermission.FreelancersView);

    public bool CanViewAccountActionCenter =>
        HasCurrentPermission(OrganizationPermission.AccountActionCenterView);

    public bool CanViewConnectionDiagnostics =>
        HasCurrentPermission(OrganizationPermission.ViewConnectionDiagnostics);

    public bool CanViewSensitiveUsers =>
        HasCurrentPermission(OrganizationPermission.ViewSensitiveUsersDirectory);

    /// <summary>
    /// The account tools entry is shown when any one of users, generic IDs or freelancers is
    /// viewable; CanViewAccounts is the same value under another name.
    /// </summary>
    public bool CanViewAccountTools => CanViewUsers ||
                                       CanViewGenericIds ||
                                       CanViewFreelancers;

    public bool CanViewAccounts => CanViewAccountTools;

    /// <summary>
    /// The sensitive users directory gets its own entry only when neither the account tools section
    /// nor the auditor navigation is visible.
    /// </summary>
    public bool CanViewSensitiveUsersStandalone =>
        CanViewSensitiveUsers &&
        !CanViewAccountTools &&
        !IsAuditorNavigationVisible;

    /// <summary>
    /// The Gmail section appears if any single Gmail view permission is held; the properties that
    /// follow gate each sub-page separately.
    /// </summary>
    public bool CanViewGmail =>
        HasCurrentPermission(OrganizationPermission.GmailDelegationView) ||
        HasCurrentPermission(OrganizationPermission.GmailVacationView) ||
        HasCurrentPermission(OrganizationPermission.GmailForwardingView) ||
        HasCurrentPermission(OrganizationPermission.GmailSendAsView) ||
        HasCurrentPermission(OrganizationPermission.GmailSignatureView) ||
        HasCurrentPermission(OrganizationPermission.GmailFiltersView) ||
        HasCurrentPermission(OrganizationPermission.GmailProtocolsView);

    public bool CanViewGmailDelegation =>
        HasCurrentPermission(OrganizationPermission.GmailDelegationView);

    public bool CanViewGmailVacation =>
        HasCurrentPermission(OrganizationPermission.GmailVacationView);

    public bool CanViewGmailForwarding =>
        HasCurrentPermission(OrganizationPermission.GmailForwardingView);

    public bool CanViewGmailSendAs =>
        HasCurrentPermission(OrganizationPermission.GmailSendAsView);

    public bool CanViewGmailSignature =>
        HasCurrentPermission(OrganizationPermission.GmailSignatureView);

    public bool CanViewGmailFilters =>
        HasCurrentPermission(OrganizationPermission.GmailFiltersView);

    public bool CanViewGmailProtocols =>
        HasCurrentPermission(OrganizationPermission.GmailProtocolsView);

    public bool CanViewGroups =>
        HasCurrentPermission(OrganizationPermission.GroupsView) ||
        HasCurrentPermission(OrganizationPermission.GroupMembershipView) ||
        HasCurrentPermission(OrganizationPermission.GroupSettingsView);

    public bool CanViewGroupDirectory =>
        HasCurrentPermission(OrganizationPermission.GroupsView);

    public bool CanViewGroupMembership =>
        HasCurrentPermission(OrganizationPermission.GroupMembershipView);

    public bool CanViewGroupSettings =>
        HasCurrentPermission(OrganizationPermission.GroupSettingsView);

    /// <summary>
    /// Group bulk requires both bulk execution and membership change; either one alone is not
    /// enough.
    /// </summary>
    public bool CanUseGroupBulk =>
        HasCurrentPermission(OrganizationPermission.BulkExecute) &&
        HasCurrentPermission(OrganizationPermission.GroupMembershipChange);

    public bool CanViewCalendar =>
        HasCurrentPermission(OrganizationPermission.CalendarView) ||
        HasCurrentPermission(OrganizationPermission.CalendarPermissionsView) ||
        HasCurrentPermission(OrganizationPermission.CalendarResourcesView) ||
        HasCurrentPermission(OrganizationPermission.CalendarEventsView);

    public bool CanViewCalendarPermissions =>
        HasCurrentPermission(OrganizationPermission.CalendarPermissionsView);

    public bool CanViewUserCalendars =>
        HasCurrentPermission(OrganizationPermission.CalendarView);

    public bool CanViewCalendarResources =>
        HasCurrentPermission(OrganizationPermission.CalendarResourcesView);

    public bool CanViewCalendarEvents =>
        HasCurrentPermission(OrganizationPermission.CalendarEventsView);

    public bool CanViewDrive =>
        HasCurrentPermission(OrganizationPermission.DriveFilesView) ||
        HasCurrentPermission(OrganizationPermission.DrivePermissionsView) ||
        HasCurrentPermission(OrganizationPermission.DriveLimitedAccessView) ||
        HasCurrentPermission(OrganizationPermission.SharedDrivesView);

    public bool CanViewDriveFiles =>
        HasCurrentPermission(OrganizationPermission.DriveFilesView);

    public bool CanViewSharedDrives =>
        HasCurrentPermission(OrganizationPermission.SharedDrivesView);

    public bool CanViewBulkTools =>
        HasCurrentPermission(OrganizationPermission.BulkExecute);

    /// <summary>
    /// Directory sync flags use a check across licensed organizations instead of the
    /// current-organization permission used above.
    /// </summary>
    public bool CanUseDirectorySync =>
        HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission.DirectorySyncView);

    public bool CanRunDirectorySync =>
        HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission.DirectorySyncRun);

    public bool CanConfigureDirectorySync =>
        HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission.DirectorySyncConfigure);

    public bool CanViewAudit =>
        HasCurrentPermission(OrganizationPermission.ViewAudit) ||
        HasCurrentPermission(OrganizationPermission.ViewOwnAudit);

    public bool CanViewReports =>
        HasCurrentPermission(OrganizationPermission.ViewReports);

    public bool CanManageOrganization =>
        HasCurrentPermission(OrganizationPermission.ManageOrganization);

    public bool CanManageMembers =>
        HasCurrentPermission(OrganizationPermission.ManageMembers);

    /// <summary>
    /// Management groups depend on the Owner role itself, not on a permission flag.
    /// </summary>
    public bool CanViewManagementGroups => IsOwner;

    /// <summary>
    /// In demo mode the role policy decides, and DemoRole is assumed non-null there. Outside demo
    /// mode, a missing session yields false.
    /// </summary>
    public bool IsLicenseAdmin => IsDemoMode
        ? DemoRoleNavigationPolicy.For(DemoRole!).IsLicenseAdmin
        : _cloudSession?.User.IsLicenseAdmin == true;

    /// <summary>
    /// With no session the null-conditional count compares as false, so no session means no
    /// organization access.
    /// </summary>
    public bool HasOrganizationAccess => IsDemoMode
        ? DemoRoleNavigationPolicy.For(DemoRole!).HasOrganizationAccess
        : _cloudSession?.Organizations.Count > 0;

    /// <summary>
    /// Any membership role that starts with "Auditor", compared ignoring case, counts as auditor,
    /// so a role such as "Auditor + License" also qualifies.
    /// </summary>
    public bool IsAuditor => IsDemoMode
        ? DemoRoleNavigationPolicy.For(DemoRole!).IsAuditor
        : CurrentMembership?.Role.StartsWith("Auditor", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Unlike IsAuditor, this needs an exact match with "Owner", ignoring case; in demo mode the
    /// demo role string is compared instead.
    /// </summary>
    public bool IsOwner => string.Equals(
        IsDemoMode ? DemoRole : CurrentMembership?.Role,
        "Owner",
        StringComparison.OrdinalIgnoreCase);

    public bool ShowFullLicensingNavigation => IsLicenseAdmin;

    public bool ShowDirectLicenseNavigation => false;

    public bool IsOperationalNavigationVisible => HasOrganizationAccess && !IsAuditor;

    public bool IsAuditorNavigationVisible => HasOrganizationAccess && IsAuditor;

    /// <summary>
    /// The organization selector is hidden in license-only mode, where there are no organizations
    /// to pick from.
    /// </summary>
    public bool IsOrganizationSelectorVisible => HasOrganizationAccess && !IsLicenseOnlyMode;

    /// <summary>
    /// Each organization contributes its timeout if it is within 2–30 minutes, otherwise 15, and
    /// the smallest value wins. Organizations set to 10, 45 and 20 give 10, 15 and 20, so the
    /// result is 10. No session or no organizations gives 15.
    /// </summary>
    public int EffectiveInactivityTimeoutMinutes
    {
        get
        {
            var session = _cloudSession;

            if (session is null)
                return 15;

            return session.Organizations
                .Select(o => o.InactivityTimeoutMinutes >= 2
                        && o.InactivityTimeoutMinutes <= 30
                    ? o.InactivityTimeoutMinutes
                    : 15)
                .DefaultIfEmpty(15)
                .Min();
        }
    }

    /// <summary>
    /// True only when some organization has an in-range value other than 15; out-of-range values
    /// fall back to 15 above and do not count here.
    /// </summary>
    public bool HasCustomInactivityPolicy
    {
        get
        {
            var session = _cloudSession;

            if (session is null)
                return false;

            return session.Organizations.Any(o =>
                o.InactivityTimeoutMinutes >= 2 &&
                o.InactivityTimeoutMinutes <= 30 &&
                o.InactivityTimeoutMinutes != 15);
        }
    }

    /// <summary>
    /// Sorting by ID with ordinal comparison makes the string independent of the order of the
    /// session list. For example, two organizations give "a:10|b:15". With no session the result is
    /// an empty string.
    /// </summary>
    public string InactivityPolicySignature
    {
        get
        {
            var organizations = _cloudSession?.Organizations
                ?? new List<Services.Cloud.CloudSessionOrganization>();

            return string.Join(
                "|",
                organizations
                    .OrderBy(
                        o => o.OrganizationId,
                        StringComparer.Ordinal)
                    .Select(
                        o => $"{o.OrganizationId}:{o.InactivityTimeoutMinutes}"));
        }
    }

    /// <summary>
    /// License-only mode means a license admin with no organization memberships.
    /// </summary>
    public bool IsLicenseOnlyMode => IsLicenseAdmin && !HasOrganizationAccess;
    public string SignedInDisplayName => IsDemoMode
        ? DemoModeRuntime.ActorDisplayName
        : AuthenticatedUser?.DisplayLabel ?? "Not signed in";

    public string SignedInEmail => IsDemoMode
        ? DemoModeRuntime.ActorEmail
        : AuthenticatedUser?.Email ?? "";

    /// <summary>
    /// Width is 0 while a license gate is shown, 230 when the sidebar is expanded and 64 when it is
    /// collapsed.
    /// </summary>
    public GridLength SidebarWidth
    {
        get
        {
            if (IsLicenseGateVisible)
            {
                return new GridLength(0);
            }

            return IsSidebarVisible
                ? new GridLength(230)
                : new GridLength(64);
        }
    }

    [RelayCommand]
    private void ToggleAdministrationNavigation()
    {
        // The collapsed state is captured before EnsureSidebarVisible runs, so the branch reflects
        // what the user saw when clicking. A click on a collapsed sidebar always opens the group
        // instead of toggling it.
        var sidebarWasCollapsed = !IsSidebarVisible;

        EnsureSidebarVisible();

        if (sidebarWasCollapsed)
        {
            IsAdministrationNavigationExpanded = true;
            return;
        }

        IsAdministrationNavigationExpanded = !IsAdministrationNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleHomeNavigation()
    {
        var sidebarWasCollapsed = !IsSidebarVisible;

        EnsureSidebarVisible();

        // Other tool groups are collapsed first, so opening from a collapsed sidebar leaves Home
        // as the only expanded tool group; the Administration toggle does not do this.
        if (sidebarWasCollapsed)
        {
            CollapseToolNavigationGroups();
            IsHomeNavigationExpanded = true;
            return;
        }

        IsHomeNavigationExpanded = !IsHomeNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleAccountsNavigation()
    {
        var sidebarWasCollapsed = !IsSidebarVisible;

        EnsureSidebarVisible();

        if (sidebarWasCollapsed)
        {
            CollapseToolNavigationGroups();
            IsAccountsNavigationExpanded = true;
            return;
        }

        IsAccountsNavigationExpanded = !IsAccountsNavigationExpanded;
    }

    private void StartGoogleSignInCountdown(TimeSpan lifetime)
    {
        // Any earlier countdown loop is cancelled first, so only one loop writes
        // GoogleSignInCountdown at a time.
        _googleSignInCountdownCancellation?.Cancel();
        _googleSignInCountdownCancellation?.Dispose();
        _googleSignInExpiresAtUtc = DateTimeOffset.UtcNow.Add(lifetime);
        // The text is set immediately because the loop's first update comes only after the first
        // 250 ms tick.
        GoogleSignInCountdown = FormatGoogleSignInCountdown(lifetime);
        _googleSignInCountdownCancellation = new CancellationTokenSource();
        // The loop runs fire-and-forget; it exits through its token or when the expiry is reached.
        _ = RunGoogleSignInCountdownAsync(_googleSignInCountdownCancellation.Token);
    }

    private async Task RunGoogleSignInCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));

            // Polling every 250 ms keeps the displayed seconds close to the real remaining time.
            // Cancellation surfaces as OperationCanceledException, which is swallowed below.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // A cleared expiry ends the loop quietly, leaving the last text in place.
                if (_googleSignInExpiresAtUtc is not { } expiresAtUtc)
                    return;

                var remaining = expiresAtUtc - DateTimeOffset.UtcNow;

                // Once time runs out the text is pinned to "0:00" and the loop stops, so it never
                // shows a negative value.
                if (remaining <= TimeSpan.Zero)
                {
                    GoogleSignInCountdown = "0:00";
                    return;
                }

                GoogleSignInCountdown = FormatGoogleSignInCountdown(remaining);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static string FormatGoogleSignInCountdown(TimeSpan remaining)
    {
        // Rounding up means 59.2 s shows "1:00" rather than "0:59", and 125 s shows "2:05".
        // Negative input clamps to 0 and gives "0:00".
        var totalSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        return $"{totalSeconds / 60}:{totalSeconds % 60:00}";
    }

    private void StopGoogleSignInCountdown()
    {
        _googleSignInCountdownCancellation?.Cancel();
        _googleSignInCountdownCancellation?.Dispose();
        // The field is nulled after disposal so a later StartGoogleSignInCountdown does not call
        // Cancel on a disposed source, which would throw.
        _googleSignInCountdownCancellation = null;
        // Clearing the expiry also makes any loop tick that is still in progress exit at its null
        // check.
        _googleSignInExpiresAtUtc = null;
    }
}

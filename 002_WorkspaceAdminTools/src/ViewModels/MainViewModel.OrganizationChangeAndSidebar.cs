/*
 * Finishes the welcome organization setup, redeems recovery codes, switches between real and demo
 * organizations, gates access on license and disabled state, and drives the sidebar's highlight
 * and expand state. After an organization is selected, RefreshAfterOrganizationChangeAsync makes
 * it active, refreshes the session, runs ShowLicenseGateIfRequired, and then syncs history and
 * members. After every await it checks OrganizationViewIsolation.Generation and the selected Id,
 * so a newer selection wins. The Is*Active properties read Navigation.CurrentPage,
 * ExpandNavigationPathForCurrentPage uses them to open the matching sidebar groups, and the
 * Toggle*Navigation commands change the same expanded flags by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Styling;
using WorkspaceAdminTools.Models.Audit;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Stores a cloud organization's connector configuration as a local profile, then reloads the
    /// organization context and makes that organization active. IsCreatingWelcomeOrganization is
    /// set for the whole operation and cleared in finally. Exceptions are not caught here, so they
    /// reach the caller with the busy flag already reset.
    /// </summary>
    private async Task SaveExistingCloudOrganizationLocallyAsync(OrganizationProfile localProfile)
    {
        IsCreatingWelcomeOrganization = true;

        try
        {
            WelcomeCloudSetupStatus = "Saving connector configuration on this computer...";
            // Disabled profiles are included so that a disabled profile with the same domain is
            // updated rather than duplicated. Domains are compared case-insensitively after
            // trimming whitespace and one leading '@', so " @Example.com" matches "example.com".
            var existing = (await _welcomeOrganizationProfiles.GetOrganizationsAsync(includeDisabled: true))
                .FirstOrDefault(organization => string.Equals(
                    organization.Domain.Trim().TrimStart('@'),
                    localProfile.Domain.Trim().TrimStart('@'),
                    StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                await _welcomeOrganizationProfiles.AddAsync(localProfile);
            }
            else
            {
                // Copying the stored Id onto the new profile makes UpdateAsync overwrite the
                // existing entry under its original identity.
                localProfile.Id = existing.Id;
                await _welcomeOrganizationProfiles.UpdateAsync(localProfile);
            }

            // Set right after the save succeeds, so this flag stays true even if the lookup below
            // fails.
            WelcomeLocalConfigurationSaved = true;
            // Only enabled organizations are searched after the refresh. If the saved profile is
            // disabled, this lookup returns null and the exception below is thrown.
            var saved = (await _organizationContext.RefreshAsync()).EnabledOrganizations
                .FirstOrDefault(organization => string.Equals(
                    organization.Domain.Trim().TrimStart('@'),
                    localProfile.Domain,
                    StringComparison.OrdinalIgnoreCase));
            if (saved is null)
            {
                // The local save has already happened by this point, so the profile stays stored
                // even though activation is abandoned.
                throw new InvalidOperationException("The connector configuration was saved, but the organization could not be loaded.");
            }

            // The organization is made active first, and Current is then applied, so bound
            // properties reflect the newly active organization.
            await _organizationContext.SetActiveOrganizationAsync(saved);
            ApplyOrganizationContext(_organizationContext.Current);
            // FinishWelcomeOrganizationSetup does nothing until this flag is true.
            WelcomeCloudSetupCompleted = true;
            WelcomeCloudSetupStatus = "Connector configuration saved on this computer.";
            WelcomeSetupStep = 5;
            IdentityStatus = "Organization ready";
        }
        finally
        {
            IsCreatingWelcomeOrganization = false;
        }
    }

    /// <summary>
    /// Closes the welcome wizard, but only after cloud setup has completed; otherwise it returns
    /// with nothing changed. It resets the wizard's name, domain, step, diagnostics and progress
    /// flags, so a later run starts again at step 1. It then shows the dashboard and refreshes the
    /// organizations list.
    /// </summary>
    [RelayCommand]
    private async Task FinishWelcomeOrganizationSetup()
    {
        if (!WelcomeCloudSetupCompleted)
        {
            return;
        }

        IsWelcomeSetupVisible = false;
        WelcomeSetupStep = 1;
        WelcomeOrganizationName = string.Empty;
        WelcomeOrganizationDomain = string.Empty;
        WelcomeConnectorValidationPassed = false;
        WelcomeDiagnosticResults.Clear();
        WelcomeCloudSetupStatus = "Ready to create the secure cloud organization.";
        WelcomeCloudOrganizationCreated = false;
        WelcomeOwnerConfigured = false;
        WelcomeAuditStorageProvisioned = false;
        WelcomeLocalConfigurationSaved = false;
        WelcomeCloudSetupCompleted = false;
        IdentityStatus = "Signed in";
        // Navigation comes before the awaited refresh, so the dashboard is shown while the
        // organizations list is still reloading.
        Navigation.Navigate(_dashboard, "Dashboard", "Workspace administration overview");
        await _organizations.RefreshAsync();
    }

    /// <summary>
    /// Asks the signed-in user for a recovery code and redeems the trimmed code through a new API
    /// client. The session is refreshed before the server's message is shown, so access granted by
    /// the redemption is already loaded. It does nothing when signed out or when the prompt returns
    /// null, empty or whitespace.
    /// </summary>
    [RelayCommand]
    private async Task UseRecoveryCode()
    {
        if (!IsSignedIn)
        {
            return;
        }

        var code = await DialogService.PromptForRecoveryCodeAsync();
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        try
        {
            var apiClient = new WorkspaceAuditApiClient(_googleIdentityService);
            var response = await apiClient.RedeemRecoveryCodeAsync(code.Trim());
            await RefreshSessionAsync();
            await DialogService.ShowAsync("Organization recovery successful", response.Message);
        }
        catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
        {
            await DialogService.ShowAsync("Recovery code rejected", "Recovery could not be completed. Verify the signed-in Google account and recovery code. For emergency recovery, the Google account must use the organization's exact primary domain.");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Organization recovery failed", ex.Message);
        }
    }

    /// <summary>
    /// Flips sidebar visibility. In demo mode the change stays in memory only; otherwise it is
    /// written to settings and saved.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSidebar()
    {
        IsSidebarVisible = !IsSidebarVisible;
        if (IsDemoMode)
        {
            return;
        }

        _settings.IsNavigationSidebarVisible = IsSidebarVisible;
        await _settings.SaveSilentlyAsync();
    }

    /// <summary>
    /// These three read the current organization context on every access, so they change whenever
    /// the context is replaced.
    /// </summary>
    public string ActiveLicenseStatus => _organizationContext.Current.ActiveEntitlementStatus;
    public bool ActiveLicenseIsUsable => _organizationContext.Current.ActiveOrganizationIsLicensed;
    /// <summary>
    /// Demo mode always shows "License: Demo", whatever the entitlement status is.
    /// </summary>
    public string ActiveLicenseDisplay => IsDemoMode ? "License: Demo" : "License: " + ActiveLicenseStatus;

    private void BeginLocalConnectorSetup(CloudSessionOrganization cloud)
    {
        IsWelcomeLocalConnectorSetup = true;
        WelcomeOrganizationName = cloud.DisplayName;
        WelcomeOrganizationDomain = cloud.PrimaryDomain.Trim().TrimStart('@').ToLowerInvariant();
        WelcomeConnectorType = "GAM";
        WelcomeGamExecutablePath = "";
        WelcomeGamConfigurationDirectory = "";
        WelcomeGamSection = "";
        WelcomeGoogleServiceAccountPath = "";
        WelcomeGoogleAdministratorEmail = "";
        WelcomeGoogleApiOverridesEnabled = false;
        WelcomeGoogleDirectoryServiceAccountPath = "";
        WelcomeGoogleGmailServiceAccountPath = "";
        WelcomeGoogleCalendarServiceAccountPath = "";
        WelcomeGoogleDriveServiceAccountPath = "";
        WelcomeGoogleReportsServiceAccountPath = "";
        WelcomeConnectorValidationPassed = false;
        WelcomeDiagnosticResults.Clear();
        WelcomeCloudOrganizationCreated = true;
        WelcomeOwnerConfigured = true;
        WelcomeAuditStorageProvisioned = true;
        WelcomeLocalConfigurationSaved = false;
        WelcomeCloudSetupCompleted = false;
        WelcomeCloudSetupStatus = "This organization is already available to your WAT account. Configure its connector on this computer.";
        WelcomeSetupStep = 2;
        IsWelcomeSetupVisible = true;
        IdentityStatus = "Configure organization on this device";
    }

    /// <summary>
    /// Moves demo mode to another simulated organization. The runtime organization is set first,
    /// because persona options, role and scenario are then read back from the runtime. The session
    /// is rebuilt and its state notified before the organization context is switched. Any exception
    /// is shown in a dialog and not rethrown.
    /// </summary>
    private async Task SwitchDemoOrganizationAsync(OrganizationProfile organization)
    {
        try
        {
            DemoModeRuntime.SetOrganization(organization.Domain);
            RefreshDemoPersonaOptions();
            // Handlers that check _isApplyingDemoIdentity see true only while the role is copied
            // from the runtime. The finally block clears the flag even if the assignment throws.
            _isApplyingDemoIdentity = true;
            try
            {
                DemoRole = DemoModeRuntime.Role;
            }
            finally
            {
                _isApplyingDemoIdentity = false;
            }

            DemoScenario = DemoModeRuntime.Scenario;
            BuildDemoSession();
            NotifyDemoState();
            await _organizationContext.SetActiveOrganizationAsync(organization);
            // The status text depends only on whether the domain contains "demo2", ignoring case.
            Navigation.Status = organization.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase)
                ? "Demo 2 — simulated local data"
                : "Demo Mode — simulated local data";
        }
        catch (Exception exception)
        {
            await DialogService.ShowAsync("Demo organization", exception.Message);
        }
    }

    /// <summary>
    /// Brings the view model in line with a newly selected organization. The steps are: activate
    /// it, refresh the session, apply the license gate, sync history if audit viewing is allowed,
    /// and refresh members if member management is allowed. After each await it stops if the
    /// selection changed or the isolation generation moved on. This keeps a slower, older switch
    /// from overwriting a newer one.
    /// </summary>
    private async Task RefreshAfterOrganizationChangeAsync(OrganizationProfile organization)
    {
        // Capture the isolation generation once for this target.
        var selectionGeneration = OrganizationViewIsolation.Generation;

        try
        {
            if (_organizationContext.Current.ActiveOrganization?.Id != organization.Id)
            {
                await _organizationContext.SetActiveOrganizationAsync(organization);
            }
            else
            {
                // When the organization is already active, SetActiveOrganizationAsync is skipped
                // and only the isolation context is committed for its Id.
                OrganizationViewIsolation.CommitContext(organization.Id, false);
            }
        }
        catch
        {
            // A failed switch is reported only when this organization is still selected and no
            // newer generation has started. In that case the last published context is restored
            // and applied. In every failure case the method returns, so no refresh runs for a
            // failed switch.
            if (SelectedOrganization?.Id == organization.Id
                && selectionGeneration == OrganizationViewIsolation.Generation)
            {
                await _organizationContext.RestorePublishedContextAsync(organization.Id);
                ApplyOrganizationContext(_organizationContext.Current);
                Navigation.Status = "Could not switch organization. Please try again.";
            }
            return;
        }

        // The selection may have changed while activation was awaited; if so, the newer selection
        // takes over.
        if (SelectedOrganization?.Id != organization.Id
            || selectionGeneration != OrganizationViewIsolation.Generation)
        {
            return;
        }

        // The session refresh can change the memberships and entitlements that the gate reads, so
        // it must come before the gate. The check after it repeats because this await can also let
        // the selection move.
        await RefreshSessionAsync();
        if (SelectedOrganization?.Id != organization.Id
            || selectionGeneration != OrganizationViewIsolation.Generation)
        {
            return;
        }

        // When any gate is shown, history and member refreshes are skipped.
        if (!ShowLicenseGateIfRequired())
        {
            return;
        }

        if (CanViewAudit)
        {
            await _history.SyncAndRefreshAsync();
        }

        // Checked again because the history sync awaited.
        if (SelectedOrganization?.Id != organization.Id
            || selectionGeneration != OrganizationViewIsolation.Generation)
        {
            return;
        }

        if (CanManageMembers)
        {
            await _organizationMembers.RefreshForOrganizationChangeAsync();
        }
    }

    /// <summary>
    /// Decides whether the active organization can be used and shows at most one gate page. With no
    /// active organization, or with a usable entitlement, all gates are hidden and it returns true.
    /// Otherwise the checks run in priority order: disabled for all, then over the seat limit, then
    /// any other unusable or missing entitlement. Each gate configures its page, navigates there
    /// and returns false.
    /// </summary>
    private bool ShowLicenseGateIfRequired()
    {
        var organization = _organizationContext.Current.ActiveOrganization;
        var entitlement = _organizationContext.Current.ActiveEntitlement;
        if (organization is null)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = false;
            IsDisabledOrganizationGateVisible = false;
            return true;
        }

        // The membership is looked up in the cloud session by domain and may be null. Later uses
        // are null-conditional, and an empty organization id is passed when it is missing.
        var membership = WorkspaceAdminTools.Services.Authorization.OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
        if (membership?.DisabledForAll == true)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = false;
            IsDisabledOrganizationGateVisible = true;
            _disabledOrganizationGate.Configure(
                organization.DisplayName,
                organization.Domain,
                membership.DisabledForAllByEmail,
                membership.DisabledForAllUtc);
            Navigate(_disabledOrganizationGate, "Organization Disabled", "Enable this organization to continue");
            return false;
        }

        IsDisabledOrganizationGateVisible = false;
        if (entitlement?.IsOverSeat == true)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = true;
            // The owner check ignores case. Owners are told to reduce accounts; everyone else is
            // told to contact an owner.
            var owner = string.Equals(membership?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
            _overSeatLicense.Configure(
                membership?.OrganizationId ?? "",
                organization.DisplayName,
                organization.Domain,
                entitlement.SeatCount,
                entitlement.UsedSeats,
                owner);
            Navigate(
                _overSeatLicense,
                "License Seat Limit Exceeded",
                owner ? "Reduce active Owner/Administrator accounts to restore access"
                      : "Contact an organization Owner to restore licensed access");
            return false;
        }
        if (entitlement?.IsUsable == true)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = false;
            IsDisabledOrganizationGateVisible = false;
            return true;
        }

        // Reached when there is an entitlement that is neither usable nor over seat, or when there
        // is no entitlement. A missing entitlement is passed to the page as status "Unavailable".
        // The title and subtitle switch to the verification wording only when the entitlement
        // itself reports "Unavailable", compared case-sensitively.
        IsOverSeatLicenseGateVisible = false;
        IsDisabledOrganizationGateVisible = false;
        IsExpiredLicenseGateVisible = true;
        _expiredLicense.Configure(
            membership?.OrganizationId ?? "",
            organization.DisplayName,
            organization.Domain,
            entitlement?.Status ?? "Unavailable",
            entitlement?.ExpiresUtc,
            _googleIdentityService.CurrentUser?.Email ?? "");
        Navigate(
            _expiredLicense,
            entitlement?.Status == "Unavailable" ? "License verification unavailable" : "License Required",
            entitlement?.Status == "Unavailable"
                ? "Reconnect and refresh the session to verify the existing license"
                : "Renew or replace this organization's Workspace Admin Tools license");
        return false;
    }

    /// <summary>
    /// Re-enables the active organization, or the selected one if none is active, for all members.
    /// It throws when neither exists. The session is refreshed so the membership no longer reports
    /// the organization as disabled, then the gate is hidden and the dashboard shown.
    /// </summary>
    private async Task EnableDisabledOrganizationForAllAsync()
    {
        var organization = _organizationContext.Current.ActiveOrganization ?? SelectedOrganization
            ?? throw new InvalidOperationException("Select an organization first.");
        await _organizations.SetOrganizationDisabledForAllAsync(organization, false);
        await RefreshSessionAsync();
        IsDisabledOrganizationGateVisible = false;
        Navigate(_dashboard, "Home", "Organization enabled");
    }

    /// <summary>
    /// Most of these compare Navigation.CurrentPage by reference to one page view model instance.
    /// The group properties OR together the pages in their group, and the sidebar uses them to
    /// highlight entries.
    /// </summary>
    public bool IsAdministrationActive => IsReportsActive || IsBulkToolsActive || IsHistoryActive;
    public bool IsDashboardActive => ReferenceEquals(Navigation.CurrentPage, _dashboard);
    public bool IsHomeActive => IsDashboardActive || IsOrganizationAccountActionCenterActive;
    public bool IsUsersActive => ReferenceEquals(Navigation.CurrentPage, _users);
    public bool IsSensitiveUsersActive => ReferenceEquals(Navigation.CurrentPage, _sensitiveUsers);
    public bool IsAccountsActive => IsUsersActive || ReferenceEquals(Navigation.CurrentPage, _sensitiveUsers) || IsOrganizationGenericIdsActive || IsOrganizationFreelancersActive;
    public bool IsIxmelixActive => ReferenceEquals(Navigation.CurrentPage, _ixmelix);
    public bool IsDirectorySyncActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncOverview)
        || ReferenceEquals(Navigation.CurrentPage, _directorySyncCompare)
        || ReferenceEquals(Navigation.CurrentPage, _directorySyncUsers)
        || ReferenceEquals(Navigation.CurrentPage, _directorySyncContacts)
        || ReferenceEquals(Navigation.CurrentPage, _directorySyncNeverSync)
        || ReferenceEquals(Navigation.CurrentPage, _directorySyncHistory)
        || ReferenceEquals(Navigation.CurrentPage, _directorySyncSettings);
    public bool IsGmailDelegationActive => ReferenceEquals(Navigation.CurrentPage, _gmailDelegation);
    public bool IsGmailVacationActive => ReferenceEquals(Navigation.CurrentPage, _gmailVacation);
    public bool IsGmailForwardingActive => ReferenceEquals(Navigation.CurrentPage, _gmailForwarding);
    public bool IsGmailSendAsActive => ReferenceEquals(Navigation.CurrentPage, _gmailSendAs);
    public bool IsGmailSignatureActive => ReferenceEquals(Navigation.CurrentPage, _gmailSignature);
    public bool IsGmailFiltersActive => ReferenceEquals(Navigation.CurrentPage, _gmailFilters);
    public bool IsGmailProtocolsActive => ReferenceEquals(Navigation.CurrentPage, _gmailProtocols);
    public bool IsGmailArchiveActive => ReferenceEquals(Navigation.CurrentPage, _gmailArchive);
    public bool IsGroupDirectoryActive => ReferenceEquals(Navigation.CurrentPage, _groupDirectory);
    public bool IsGroupMembershipActive => ReferenceEquals(Navigation.CurrentPage, _groupMembership);
    public bool IsGroupSettingsActive => ReferenceEquals(Navigation.CurrentPage, _groupSettings);
    public bool IsGroupBulkMembershipActive => ReferenceEquals(Navigation.CurrentPage, _groupBulkMembership);
    public bool IsCalendarPermissionsActive => ReferenceEquals(Navigation.CurrentPage, _calendarPermissions);
    public bool IsUserCalendarsActive => ReferenceEquals(Navigation.CurrentPage, _userCalendars);
    public bool IsCalendarResourcesActive => ReferenceEquals(Navigation.CurrentPage, _calendarResources);
    public bool IsCalendarEventsActive => ReferenceEquals(Navigation.CurrentPage, _calendarEvents);
    public bool IsDriveFilesActive => ReferenceEquals(Navigation.CurrentPage, _drive);
    public bool IsLicensingActive => ReferenceEquals(Navigation.CurrentPage, _licenseManagement);
    /// <summary>
    /// The licensing section flags read the license page's own section state, not the current page,
    /// so they can be true while another page is shown.
    /// </summary>
    public bool IsLicensingOverviewActive => _licenseManagement.IsOverviewActive;
    public bool IsLicensingAdminsActive => _licenseManagement.IsLicenseAdminsActive;
    public bool IsLicensingProductsActive => _licenseManagement.IsProductsActive;
    public bool IsLicensingPlansActive => _licenseManagement.IsPlansActive;
    public bool IsLicensingLicensesActive => _licenseManagement.IsLicensesActive;
    public bool IsLicensingOrganizationsActive => _licenseManagement.IsOrganizationsActive;
    public bool IsLicensingInquiriesActive => _licenseManagement.IsInquiriesActive;
    public bool IsLicensingFeedbackActive => _licenseManagement.IsFeedbackActive;
    public bool IsLicensingTermsActive => _licenseManagement.IsTermsActive;
    public bool IsDirectorySyncOverviewActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncOverview);
    public bool IsDirectorySyncCompareActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncCompare);
    public bool IsDirectorySyncUsersActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncUsers);
    public bool IsDirectorySyncContactsActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncContacts);
    public bool IsDirectorySyncNeverSyncActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncNeverSync);
    public bool IsDirectorySyncHistoryActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncHistory);
    public bool IsDirectorySyncSettingsActive => ReferenceEquals(Navigation.CurrentPage, _directorySyncSettings);
    public bool CanViewGoogleWorkspace => CanViewGmail || CanViewGroups || CanViewCalendar || CanViewDrive;
    public bool IsGoogleWorkspaceActive => IsGmailActive || IsGroupsActive || IsCalendarActive || IsDriveActive;
    public bool IsGmailActive => ReferenceEquals(Navigation.CurrentPage, _gmailHub)
        || ReferenceEquals(Navigation.CurrentPage, _gmailDelegation)
        || ReferenceEquals(Navigation.CurrentPage, _gmailVacation)
        || ReferenceEquals(Navigation.CurrentPage, _gmailForwarding)
        || ReferenceEquals(Navigation.CurrentPage, _gmailSendAs)
        || ReferenceEquals(Navigation.CurrentPage, _gmailSignature)
        || ReferenceEquals(Navigation.CurrentPage, _gmailFilters)
        || ReferenceEquals(Navigation.CurrentPage, _gmailProtocols)
        || ReferenceEquals(Navigation.CurrentPage, _gmailArchive);
    public bool IsGroupsActive => ReferenceEquals(Navigation.CurrentPage, _groups)
        || ReferenceEquals(Navigation.CurrentPage, _groupDirectory)
        || ReferenceEquals(Navigation.CurrentPage, _groupMembership)
        || ReferenceEquals(Navigation.CurrentPage, _groupSettings)
        || ReferenceEquals(Navigation.CurrentPage, _groupBulkMembership);
    public bool IsCalendarActive => ReferenceEquals(Navigation.CurrentPage, _calendar)
        || ReferenceEquals(Navigation.CurrentPage, _calendarPermissions)
        || ReferenceEquals(Navigation.CurrentPage, _userCalendars)
        || ReferenceEquals(Navigation.CurrentPage, _calendarResources)
        || ReferenceEquals(Navigation.CurrentPage, _calendarEvents);
    public bool IsDriveActive => ReferenceEquals(Navigation.CurrentPage, _drive);
    public bool IsReportsActive => ReferenceEquals(Navigation.CurrentPage, _reports);
    public bool IsBulkToolsActive => ReferenceEquals(Navigation.CurrentPage, _bulkTools)
        || ReferenceEquals(Navigation.CurrentPage, _bulkOperations)
        || ReferenceEquals(Navigation.CurrentPage, _bulkGroupMembership)
        || ReferenceEquals(Navigation.CurrentPage, _bulkGroupDelete);
    public bool IsHistoryActive => ReferenceEquals(Navigation.CurrentPage, _history);
    /// <summary>
    /// The organizations page counts as Organizations only outside the action center, generic IDs
    /// and freelancers sections. Those sections belong to Home and Accounts through IsHomeActive
    /// and IsAccountsActive.
    /// </summary>
    public bool IsOrganizationsActive => ReferenceEquals(Navigation.CurrentPage, _organizations)
        && !_organizations.IsAccountActionCenterSection
        && !_organizations.IsGenericIdsSection
        && !_organizations.IsFreelancersSection;
    public bool IsOrganizationProfileActive => IsOrganizationsActive && _organizations.IsOrganizationSection;
    public bool IsOrganizationManagementGroupsActive => IsOrganizationsActive && _organizations.IsOrganizationalUnitsSection;
    public bool IsOrganizationCoreIntegrationActive => IsOrganizationsActive && _organizations.IsCoreIntegrationSection;
    public bool IsOrganizationCoreAutomationActive => IsOrganizationsActive && _organizations.IsCoreAutomationSection;
    public bool IsOrganizationAccountActionCenterActive => ReferenceEquals(Navigation.CurrentPage, _organizations) && _organizations.IsAccountActionCenterSection;
    public bool IsOrganizationGenericIdsActive => ReferenceEquals(Navigation.CurrentPage, _organizations) && _organizations.IsGenericIdsSection;
    public bool IsOrganizationFreelancersActive => ReferenceEquals(Navigation.CurrentPage, _organizations) && _organizations.IsFreelancersSection;
    public bool IsOrganizationConnectionTestActive => IsOrganizationsActive && _organizations.IsConnectionTestSection;
    public bool IsOrganizationNotificationsActive => IsOrganizationsActive && _organizations.IsNotificationsSection;
    public bool IsOrganizationLicenseActive => IsOrganizationsActive && _organizations.IsLicenseSection;
    /// <summary>
    /// False when there is no current membership; the role comparison ignores case.
    /// </summary>
    public bool CanViewOrganizationOwnerPages => string.Equals(CurrentMembership?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
    public bool IsOrganizationMembersActive => ReferenceEquals(Navigation.CurrentPage, _organizationMembers);
    public bool IsLicenseManagementActive => ReferenceEquals(Navigation.CurrentPage, _licenseManagement);
    public bool IsSettingsActive => ReferenceEquals(Navigation.CurrentPage, _settings);

    private void EnsureSidebarVisible()
    {
        if (!IsSidebarVisible)
        {
            IsSidebarVisible = true;
        }
    }

    /// <summary>
    /// Collapses all eleven sidebar groups, including the Google Workspace children. Callers open a
    /// group after this call so that only the groups they choose stay open.
    /// </summary>
    private void CollapseToolNavigationGroups()
    {
        IsAccountsNavigationExpanded = false;
        IsAdministrationNavigationExpanded = false;
        IsCalendarNavigationExpanded = false;
        IsDirectorySyncNavigationExpanded = false;
        IsDriveNavigationExpanded = false;
        IsGmailNavigationExpanded = false;
        IsGoogleWorkspaceNavigationExpanded = false;
        IsGroupsNavigationExpanded = false;
        IsHomeNavigationExpanded = false;
        IsLicensingNavigationExpanded = false;
        IsOrganizationsNavigationExpanded = false;
    }

    /// <summary>
    /// Opens exactly the groups that lead to the current page. Child pages also open their Google
    /// Workspace parent. For example, on the group settings page IsGroupsActive is true, so Google
    /// Workspace and Groups are expanded and every other group stays collapsed.
    /// </summary>
    private void ExpandNavigationPathForCurrentPage()
    {
        CollapseToolNavigationGroups();

        if (IsHomeActive)
        {
            IsHomeNavigationExpanded = true;
        }

        if (IsAccountsActive)
        {
            IsAccountsNavigationExpanded = true;
        }

        if (IsDirectorySyncActive)
        {
            IsDirectorySyncNavigationExpanded = true;
        }

        if (IsGoogleWorkspaceActive)
        {
            IsGoogleWorkspaceNavigationExpanded = true;
        }

        if (IsGmailActive)
        {
            IsGoogleWorkspaceNavigationExpanded = true;
            IsGmailNavigationExpanded = true;
        }

        if (IsGroupsActive)
        {
            IsGoogleWorkspaceNavigationExpanded = true;
            IsGroupsNavigationExpanded = true;
        }

        if (IsCalendarActive)
        {
            IsGoogleWorkspaceNavigationExpanded = true;
            IsCalendarNavigationExpanded = true;
        }

        if (IsDriveActive)
        {
            IsGoogleWorkspaceNavigationExpanded = true;
            IsDriveNavigationExpanded = true;
        }

        if (IsAdministrationActive)
        {
            IsAdministrationNavigationExpanded = true;
        }

        if (IsOrganizationsActive)
        {
            IsOrganizationsNavigationExpanded = true;
        }

        if (IsLicenseManagementActive)
        {
            IsLicensingNavigationExpanded = true;
        }
    }

    /// <summary>
    /// If the sidebar was hidden, showing it always opens this group and collapses the others,
    /// rather than toggling. When the sidebar is visible, the target state is read before
    /// collapsing, because CollapseToolNavigationGroups resets the flag being read.
    /// </summary>
    [RelayCommand]
    private void ToggleDirectorySyncNavigation()
    {
        var sidebarWasHidden = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (sidebarWasHidden)
        {
            CollapseToolNavigationGroups();
            IsDirectorySyncNavigationExpanded = true;
            return;
        }

        var shouldExpand = !IsDirectorySyncNavigationExpanded;
        CollapseToolNavigationGroups();
        IsDirectorySyncNavigationExpanded = shouldExpand;
    }

    /// <summary>
    /// Collapses only the four Google Workspace children and leaves the parent group as it is.
    /// </summary>
    private void CollapseGoogleWorkspaceChildNavigationGroups()
    {
        IsGmailNavigationExpanded = false;
        IsGroupsNavigationExpanded = false;
        IsCalendarNavigationExpanded = false;
        IsDriveNavigationExpanded = false;
    }

    [RelayCommand]
    private void ToggleGoogleWorkspaceNavigation()
    {
        var sidebarWasHidden = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (sidebarWasHidden)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            return;
        }

        // Closing Google Workspace also closes its children, so reopening it starts with them
        // collapsed. Opening it collapses every other group.
        if (IsGoogleWorkspaceNavigationExpanded)
        {
            IsGoogleWorkspaceNavigationExpanded = false;
            CollapseGoogleWorkspaceChildNavigationGroups();
        }
        else
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
        }
    }

    /// <summary>
    /// Keeps the Google Workspace parent open and switches between its children. Opening Gmail
    /// closes Groups, Calendar and Drive; closing Gmail leaves the parent expanded.
    /// </summary>
    [RelayCommand]
    private void ToggleGmailNavigation()
    {
        var sidebarWasHidden = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (sidebarWasHidden)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            IsGmailNavigationExpanded = true;
            return;
        }

        IsGoogleWorkspaceNavigationExpanded = true;
        if (IsGmailNavigationExpanded)
        {
            IsGmailNavigationExpanded = false;
        }
        else
        {
            CollapseGoogleWorkspaceChildNavigationGroups();
            IsGmailNavigationExpanded = true;
        }
    }

    /// <summary>
    /// Same pattern as the Gmail toggle, applied to the Groups child.
    /// </summary>
    [RelayCommand]
    private void ToggleGroupsNavigation()
    {
        var sidebarWasHidden = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (sidebarWasHidden)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            IsGroupsNavigationExpanded = true;
            return;
        }

        IsGoogleWorkspaceNavigationExpanded = true;
        if (IsGroupsNavigationExpanded)
        {
            IsGroupsNavigationExpanded = false;
        }
        else
        {
            CollapseGoogleWorkspaceChildNavigationGroups();
            IsGroupsNavigationExpanded = true;
        }
    }

    /// <summary>
    /// Same pattern as the Gmail toggle, applied to the Calendar child.
    /// </summary>
    [RelayCommand]
    private void ToggleCalendarNavigation()
    {
        var sidebarWasHidden = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (sidebarWasHidden)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            IsCalendarNavigationExpanded = true;
            return;
        }

        IsGoogleWorkspaceNavigationExpanded = true;
        if (IsCalendarNavigationExpanded)
        {
            IsCalendarNavigationExpanded = false;
        }
        else
        {
            CollapseGoogleWorkspaceChildNavigationGroups();
            IsCalendarNavigationExpanded = true;
        }
    }

    /// <summary>
    /// Same pattern as the Gmail toggle, applied to the Drive child.
    /// </summary>
    [RelayCommand]
    private void ToggleDriveNavigation()
    {
        var sidebarWasHidden = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (sidebarWasHidden)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            IsDriveNavigationExpanded = true;
            return;
        }

        IsGoogleWorkspaceNavigationExpanded = true;
        if (IsDriveNavigationExpanded)
        {
            IsDriveNavigationExpanded = false;
        }
        else
        {
            CollapseGoogleWorkspaceChildNavigationGroups();
            IsDriveNavigationExpanded = true;
        }
    }

    /// <summary>
    /// Unlike the other toggles, this never collapses other groups. A hidden sidebar is shown with
    /// Licensing expanded; otherwise only the Licensing flag flips.
    /// </summary>
    [RelayCommand]
    private void ToggleLicensingNavigation()
    {
        if (!IsSidebarVisible)
        {
            IsSidebarVisible = true;
            IsLicensingNavigationExpanded = true;
            return;
        }

        IsLicensingNavigationExpanded = !IsLicensingNavigationExpanded;
    }

    /// <summary>
    /// Available only to license admins; for anyone else it has no effect. It navigates to the
    /// licensing page, tells that page which section to show, and keeps the Licensing group
    /// expanded.
    /// </summary>
    [RelayCommand]
    private void ShowLicensingOverview()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }
        Navigation.Navigate(_licenseManagement, "Licensing", "Overview");
        _licenseManagement.ShowOverviewCommand.Execute(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// The section command here is awaited, so the Licensing group is expanded only after it
    /// completes. An exception from the command reaches the caller and the expansion is skipped.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingAdminsAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }
        Navigation.Navigate(_licenseManagement, "Licensing", "License Admins");
        await _licenseManagement.ShowLicenseAdminsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Same flow as the admins view, showing the products section.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingProductsAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }
        Navigation.Navigate(_licenseManagement, "Licensing", "Products");
        await _licenseManagement.ShowProductsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }
}

/*
 * Runs the first-run organization setup wizard through its numbered steps and handles what follows
 * a change of the active organization. GAM detection fills in the connector fields.
 * BuildWelcomeOrganizationProfile turns the wizard fields into a profile that static validation
 * and then connector diagnostics run against. Passing the required checks unlocks step 4, and
 * saving locally reaches step 5. Organization switches re-point the shared organization context,
 * refresh the session, and run a license gate that can redirect navigation before audit and member
 * data are refreshed. The remaining members are computed flags comparing Navigation.CurrentPage
 * with page view models to highlight sidebar entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Authentication;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.BulkTools;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Connectors.Gam;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Reporting;
using WorkspaceAdminTools.Services.UserManagement;
using WorkspaceAdminTools.Services.Users;
using WorkspaceAdminTools.UI;
using WorkspaceAdminTools.ViewModels.BulkTools;
using WorkspaceAdminTools.ViewModels.Groups;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.Functions;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels.PlaceholderPages;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel
{
    [RelayCommand]
    private async Task DetectWelcomeGam()
    {
        // A second click while detection is running returns at once. The flag is cleared in
        // finally, so a thrown exception does not leave the command locked.
        if (IsDetectingWelcomeGam) return;

        try
        {
            IsDetectingWelcomeGam = true;
            WelcomeGamDetectionStatus = "Detecting GAM...";

            // Executable paths already set on GAM organizations are passed to discovery as
            // candidates. The LINQ query is deferred, so it is evaluated only when discovery
            // enumerates it.
            var configuredPaths = Organizations
                .Where(organization => organization.ConnectorType == ConnectorType.Gam)
                .Select(organization => organization.Gam.ExecutablePath);

            var discovery = await _gamEnvironmentDiscovery.DetectAsync(
                WelcomeOrganizationDomain,
                configuredPaths);

            // Sections are cleared before branching, so a failed detection does not leave sections
            // from an earlier run in the picker.
            WelcomeGamSections.Clear();

            if (!discovery.Found)
            {
                // When nothing is found, all three fields are blanked so values from a previous
                // detection cannot flow into BuildWelcomeOrganizationProfile.
                WelcomeGamExecutablePath = string.Empty;
                WelcomeGamConfigurationDirectory = string.Empty;
                WelcomeGamSection = string.Empty;
                WelcomeGamDetectionStatus = discovery.Status;
                return;
            }

            WelcomeGamExecutablePath = discovery.ExecutablePath;
            WelcomeGamConfigurationDirectory = discovery.ConfigurationDirectory;

            foreach (var section in discovery.Sections)
                WelcomeGamSections.Add(section);

            // The suggested section is assigned only after the list is repopulated, so the
            // selection refers to an item present in WelcomeGamSections.
            WelcomeGamSection = discovery.SuggestedSection;
            // An empty configuration directory means the executable was located but not set up, so
            // the user is told to finish GAM authorization. N0 formats the count with group
            // separators, for example 1234 becomes "1,234" under an en-US culture.
            WelcomeGamDetectionStatus = string.IsNullOrWhiteSpace(discovery.ConfigurationDirectory)
                ? "GAM is installed, but its configuration was not detected. Complete GAM setup and authorization, then click Detect again."
                : "GAM installation and configuration detected. " +
                  $"{discovery.Sections.Count:N0} configuration section(s) found. " +
                  "Continue to Connector setup.";
        }
        catch (Exception exception)
        {
            // Failures are reported through the status text instead of a dialog, and the fields
            // cleared or set before the exception keep their values.
            WelcomeGamDetectionStatus = "GAM detection failed: " + exception.Message;
        }
        finally
        {
            IsDetectingWelcomeGam = false;
        }
    }

    private OrganizationProfile BuildWelcomeOrganizationProfile()
    {
        var isGam = string.Equals(WelcomeConnectorType, "GAM", StringComparison.OrdinalIgnoreCase);

        return new OrganizationProfile
        {
            Name = WelcomeOrganizationName.Trim(),
            Domain = WelcomeOrganizationDomain.Trim().TrimStart('@').ToLowerInvariant(),
            ConnectorType = isGam ? ConnectorType.Gam : ConnectorType.GoogleApi,
            IsEnabled = true,
            Gam = new GamConnectorSettings
            {
                ExecutablePath = WelcomeGamExecutablePath.Trim(),
                ConfigurationDirectory = WelcomeGamConfigurationDirectory.Trim(),
                Section = string.IsNullOrWhiteSpace(WelcomeGamSection) ? "DEFAULT" : WelcomeGamSection.Trim()
            },
            GoogleApi = new GoogleApiConnectorSettings
            {
                PrimaryServiceAccountPath = WelcomeGoogleServiceAccountPath.Trim(),
                AdministratorEmail = WelcomeGoogleAdministratorEmail.Trim(),
                DirectoryServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleDirectoryServiceAccountPath.Trim() : "",
                GmailServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleGmailServiceAccountPath.Trim() : "",
                CalendarServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleCalendarServiceAccountPath.Trim() : "",
                DriveServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleDriveServiceAccountPath.Trim() : "",
                ReportsServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleReportsServiceAccountPath.Trim() : ""
            }
        };
    }

    [RelayCommand]
    private async Task ValidateWelcomeConnector()
    {
        // Ignores the command while a validation run is still in progress.
        if (IsValidatingWelcomeConnector) return;

        var profile = BuildWelcomeOrganizationProfile();
        // Static checks run before any connector access. On errors, the messages are shown one per
        // line and the wizard step stays where it was.
        var validationErrors = OrganizationProfileValidator.Validate(profile);
        if (validationErrors.Count > 0)
        {
            await DialogService.ShowAsync("Connector configuration", string.Join(Environment.NewLine, validationErrors));
            return;
        }

        // Moves to step 3 and clears the pass flag and previous results before testing, so
        // continuing stays blocked while the test runs.
        WelcomeSetupStep = 3;
        WelcomeConnectorValidationPassed = false;
        WelcomeDiagnosticResults.Clear();
        WelcomeValidationStatus = "Testing connector access...";

        try
        {
            IsValidatingWelcomeConnector = true;
            // Any leftover source is disposed before a new one is created. The token is copied to
            // a local so the callback below checks this run's token.
            _welcomeValidationCancellation?.Dispose();
            _welcomeValidationCancellation = new CancellationTokenSource();
            var cancellationToken = _welcomeValidationCancellation.Token;
            var results = await _welcomeDiagnostics.RunAsync(
                profile,
                (message, result) =>
                {
                    // Progress reported after cancellation is dropped. A result whose Key matches
                    // an existing entry ignoring case replaces that entry in place, keeping its
                    // position; a new key is appended.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    WelcomeValidationStatus = message;
                    if (result is null)
                        return;

                    var existing = WelcomeDiagnosticResults
                        .FirstOrDefault(item => string.Equals(item.Key, result.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing is null)
                        WelcomeDiagnosticResults.Add(result);
                    else
                    {
                        var index = WelcomeDiagnosticResults.IndexOf(existing);
                        WelcomeDiagnosticResults[index] = result;
                    }
                },
                cancellationToken);

            // The progressively reported entries are replaced by the final result list, so the
            // displayed order becomes the order returned by RunAsync.
            WelcomeDiagnosticResults.Clear();
            foreach (var result in results)
                WelcomeDiagnosticResults.Add(result);

            // Passing requires every required check to have status Passed; optional checks never
            // block. A required Passed check plus an optional Failed check gives true, while a
            // required check with any other status gives false. An empty result list gives true,
            // since All is true on an empty sequence.
            WelcomeConnectorValidationPassed = results.All(result =>
                !result.IsRequired || result.Status == ConnectorDiagnosticStatus.Passed);
            WelcomeValidationStatus = WelcomeConnectorValidationPassed
                ? "Connector validation passed. You can continue to secure cloud setup."
                : "Connector validation failed. Review the failed checks, go back, correct the configuration, and test again.";
        }
        catch (OperationCanceledException)
        {
            WelcomeConnectorValidationPassed = false;
            // The cancellation message is written only if the wizard is still on step 3, so it
            // does not overwrite status shown for another step.
            if (WelcomeSetupStep == 3)
                WelcomeValidationStatus = "Connector validation cancelled.";
        }
        catch (Exception exception)
        {
            WelcomeConnectorValidationPassed = false;
            WelcomeValidationStatus = "Connector validation failed: " + exception.Message;
        }
        finally
        {
            IsValidatingWelcomeConnector = false;
            // The source is disposed and nulled whatever the outcome, so the next run starts with
            // a new source.
            _welcomeValidationCancellation?.Dispose();
            _welcomeValidationCancellation = null;
        }
    }

    [RelayCommand]
    private void ContinueFromWelcomeValidation()
    {
        // Continuing needs a passed validation and no validation in progress, so results from a
        // run still going cannot be used.
        if (!WelcomeConnectorValidationPassed || IsValidatingWelcomeConnector) return;

        WelcomeSetupStep = 4;
        IdentityStatus = "Ready to create secure cloud organization";
    }

    /// <summary>
    /// Saves the profile on this computer, matched to any stored profile by domain, ignoring case
    /// and a leading '@'. A match keeps its Id and is updated; otherwise the profile is added. The
    /// context is then reloaded and the saved organization activated.
    /// </summary>
    private async Task SaveExistingCloudOrganizationLocallyAsync(OrganizationProfile localProfile)
    {
        IsCreatingWelcomeOrganization = true;
        try
        {
            WelcomeCloudSetupStatus = "Saving connector configuration on this computer...";
            // Disabled profiles are included, so a disabled profile for the same domain is updated
            // instead of a second one being added.
            var existing = (await _welcomeOrganizationProfiles.GetOrganizationsAsync(includeDisabled: true))
                .FirstOrDefault(organization =>
                    string.Equals(
                        organization.Domain.Trim().TrimStart('@'),
                        localProfile.Domain.Trim().TrimStart('@'),
                        StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                await _welcomeOrganizationProfiles.AddAsync(localProfile);
            }
            else
            {
                // Copying the stored Id makes UpdateAsync target the existing record.
                localProfile.Id = existing.Id;
                await _welcomeOrganizationProfiles.UpdateAsync(localProfile);
            }

            // Set right after the write and before the reload, so it stays true even if loading
            // the organization below throws.
            WelcomeLocalConfigurationSaved = true;

            var context = await _organizationContext.RefreshAsync();
            // Only enabled organizations are searched. localProfile.Domain is compared without
            // trimming, so the caller must pass an already normalized domain, such as the one
            // BuildWelcomeOrganizationProfile produces.
            var saved = context.EnabledOrganizations.FirstOrDefault(organization =>
                string.Equals(
                    organization.Domain.Trim().TrimStart('@'),
                    localProfile.Domain,
                    StringComparison.OrdinalIgnoreCase));

            // There is no catch here, so this exception reaches the caller; finally still clears
            // IsCreatingWelcomeOrganization.
            if (saved is null)
                throw new InvalidOperationException("The connector configuration was saved, but the organization could not be loaded.");

            // The organization is activated before the view model reads the context, so
            // ApplyOrganizationContext sees the new organization.
            await _organizationContext.SetActiveOrganizationAsync(saved);
            ApplyOrganizationContext(_organizationContext.Current);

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

    [RelayCommand]
    private async Task FinishWelcomeOrganizationSetup()
    {
        // Finishing is allowed only after setup completed. The wizard flags return to their
        // initial values so a later run starts at step 1; connector fields are not cleared here.
        if (!WelcomeCloudSetupCompleted) return;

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
        // The dashboard is shown before the organizations page reloads its list.
        Navigation.Navigate(_dashboard, "Dashboard", "Workspace administration overview");
        await _organizations.RefreshAsync();
    }

    [RelayCommand]
    private async Task UseRecoveryCode()
    {
        // Only available when signed in. A cancelled or blank prompt ends the command without a
        // message.
        if (!IsSignedIn) return;

        var code = await DialogService.PromptForRecoveryCodeAsync();
        if (string.IsNullOrWhiteSpace(code)) return;

        try
        {
            // The code is trimmed before redemption, and the session is refreshed before the
            // success dialog appears.
            var result = await new WorkspaceAuditApiClient(_googleIdentityService)
                .RedeemRecoveryCodeAsync(code.Trim());
            await RefreshSessionAsync();
            await DialogService.ShowAsync("Organization recovery successful", result.Message);
        }
        catch (CloudAccessDeniedException)
        {
            // An access-denied response gets a fixed explanation instead of the exception text.
            await DialogService.ShowAsync(
                "Recovery code rejected",
                "Recovery could not be completed. Verify the signed-in Google account and recovery code. " +
                "For emergency recovery, the Google account must use the organization's exact primary domain.");
        }
        catch (Exception exception)
        {
            await DialogService.ShowAsync("Organization recovery failed", exception.Message);
        }
    }

    [RelayCommand]
    private async Task ToggleSidebar()
    {
        // The toggle takes effect at once. In demo mode the preference is not written to settings.
        IsSidebarVisible = !IsSidebarVisible;
        if (IsDemoMode) return;
        _settings.IsNavigationSidebarVisible = IsSidebarVisible;
        await _settings.SaveSilentlyAsync();
    }

    /// <summary>
    /// These license properties read the current context each time they are accessed; no change
    /// notification is raised for them in this code.
    /// </summary>
    public string ActiveLicenseStatus =>
        _organizationContext.Current.ActiveEntitlementStatus;

    public bool ActiveLicenseIsUsable =>
        _organizationContext.Current.ActiveOrganizationIsLicensed;

    /// <summary>
    /// Demo mode always shows "License: Demo" regardless of the context's entitlement status.
    /// </summary>
    public string ActiveLicenseDisplay => IsDemoMode
        ? "License: Demo"
        : "License: " + ActiveLicenseStatus;
    /// <summary>
    /// The demo runtime is switched first, so persona options, role, scenario and session are all
    /// rebuilt from the new organization before the context is activated.
    /// </summary>
    private async Task SwitchDemoOrganizationAsync(OrganizationProfile organization)
    {
        try
        {
            DemoModeRuntime.SetOrganization(organization.Domain);
            RefreshDemoPersonaOptions();
            // The flag is true only while DemoRole is copied from the runtime, and finally resets
            // it even if the setter throws.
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
            // A domain containing "demo2" in any letter case gets the Demo 2 label; every other
            // demo domain gets the generic one.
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
    /// Reopens the wizard at step 2 for an organization that already exists in the cloud account.
    /// Name and normalized domain come from the cloud record, the connector defaults to GAM, and
    /// every connector field and result is blanked. The three cloud-side flags are set true while
    /// local save and completion stay false, so only the local connector configuration remains.
    /// </summary>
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
        WelcomeCloudSetupStatus =
            "This organization is already available to your WAT account. Configure its connector on this computer.";
        WelcomeSetupStep = 2;
        IsWelcomeSetupVisible = true;
        IdentityStatus = "Configure organization on this device";
    }

    private async Task RefreshAfterOrganizationChangeAsync(OrganizationProfile organization)
    {
        // With no active organization the left side is null, which differs from any Id, so the
        // organization is set. An organization that is already active is not set again.
        if (_organizationContext.Current.ActiveOrganization?.Id != organization.Id)
            await _organizationContext.SetActiveOrganizationAsync(organization);

        await RefreshSessionAsync();
        // When the gate redirects to a license page, the audit and member refreshes are skipped.
        if (!ShowLicenseGateIfRequired()) return;

        // Each refresh runs only when the current membership permits that area.
        if (CanViewAudit)
            await _history.SyncAndRefreshAsync();
        if (CanManageMembers)
            await _organizationMembers.RefreshForOrganizationChangeAsync();
    }

    /// <summary>
    /// Returns true when the caller may continue. With no active organization both gates hide and
    /// it returns true. Over-seat is checked before usability, so an over-seat entitlement blocks
    /// even if usable. Otherwise a usable entitlement passes. Anything else shows the expired gate;
    /// a null entitlement shows status "NotLicensed" with no expiry date.
    /// </summary>
    private bool ShowLicenseGateIfRequired()
    {
        var organization = _organizationContext.Current.ActiveOrganization;
        var entitlement = _organizationContext.Current.ActiveEntitlement;
        if (organization is null)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = false;
            return true;
        }
        var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
        if (entitlement?.IsOverSeat == true)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = true;
            // Only a membership whose Role equals "Owner" ignoring case may resolve the seat
            // limit; no membership gives false.
            var canResolveSeatLimit = string.Equals(
                membership?.Role,
                "Owner",
                StringComparison.OrdinalIgnoreCase);
            // Without a membership, an empty organization id is passed.
            _overSeatLicense.Configure(
                membership?.OrganizationId ?? "",
                organization.DisplayName,
                organization.Domain,
                entitlement.SeatCount,
                entitlement.UsedSeats,
                canResolveSeatLimit);
            Navigate(
                _overSeatLicense,
                "License Seat Limit Exceeded",
                canResolveSeatLimit
                    ? "Reduce active Owner/Administrator accounts to restore access"
                    : "Contact an organization Owner to restore licensed access");
            return false;
        }
        if (entitlement?.IsUsable == true)
        {
            IsExpiredLicenseGateVisible = false;
            IsOverSeatLicenseGateVisible = false;
            return true;
        }

        IsOverSeatLicenseGateVisible = false;
        IsExpiredLicenseGateVisible = true;
        _expiredLicense.Configure(
            membership?.OrganizationId ?? "",
            organization.DisplayName,
            organization.Domain,
            entitlement?.Status ?? "NotLicensed",
            entitlement?.ExpiresUtc,
            _googleIdentityService.CurrentUser?.Email ?? "");
        Navigate(_expiredLicense, "License Required", "Renew or replace this organization's Workspace Admin Tools license");
        return false;
    }

    /// <summary>
    /// The Administration group is highlighted when reports, bulk tools or history is the current
    /// page.
    /// </summary>
    public bool IsAdministrationActive => IsReportsActive
        || IsBulkToolsActive
        || IsHistoryActive;

    public bool IsDashboardActive => Navigation.CurrentPage == _dashboard;
    /// <summary>
    /// Home stays highlighted for the dashboard and for the account action center section of the
    /// organizations page.
    /// </summary>
    public bool IsHomeActive => IsDashboardActive || IsOrganizationAccountActionCenterActive;
    public bool IsUsersActive => Navigation.CurrentPage == _users;
    public bool IsSensitiveUsersActive => Navigation.CurrentPage == _sensitiveUsers;
    /// <summary>
    /// Accounts covers the users pages plus the generic IDs and freelancers sections of the
    /// organizations page.
    /// </summary>
    public bool IsAccountsActive => IsUsersActive
        || Navigation.CurrentPage == _sensitiveUsers
        || IsOrganizationGenericIdsActive
        || IsOrganizationFreelancersActive;
    public bool IsIxmelixActive => Navigation.CurrentPage == _ixmelix;
    public bool IsDirectorySyncActive =>
        Navigation.CurrentPage == _directorySyncOverview ||
        Navigation.CurrentPage == _directorySyncCompare ||
        Navigation.CurrentPage == _directorySyncUsers ||
        Navigation.CurrentPage == _directorySyncContacts ||
        Navigation.CurrentPage == _directorySyncNeverSync ||
        Navigation.CurrentPage == _directorySyncHistory ||
        Navigation.CurrentPage == _directorySyncSettings;
    public bool IsGmailDelegationActive => Navigation.CurrentPage == _gmailDelegation;
    public bool IsGmailVacationActive => Navigation.CurrentPage == _gmailVacation;
    public bool IsGmailForwardingActive => Navigation.CurrentPage == _gmailForwarding;
    public bool IsGmailSendAsActive => Navigation.CurrentPage == _gmailSendAs;
    public bool IsGmailSignatureActive => Navigation.CurrentPage == _gmailSignature;
    public bool IsGmailFiltersActive => Navigation.CurrentPage == _gmailFilters;
    public bool IsGmailProtocolsActive => Navigation.CurrentPage == _gmailProtocols;
    public bool IsGroupDirectoryActive => Navigation.CurrentPage == _groupDirectory;
    public bool IsGroupMembershipActive => Navigation.CurrentPage == _groupMembership;
    public bool IsGroupSettingsActive => Navigation.CurrentPage == _groupSettings;
    public bool IsGroupBulkMembershipActive => Navigation.CurrentPage == _groupBulkMembership;
    public bool IsCalendarPermissionsActive => Navigation.CurrentPage == _calendarPermissions;
    public bool IsUserCalendarsActive => Navigation.CurrentPage == _userCalendars;
    public bool IsCalendarResourcesActive => Navigation.CurrentPage == _calendarResources;
    public bool IsCalendarEventsActive => Navigation.CurrentPage == _calendarEvents;
    public bool IsDriveFilesActive => Navigation.CurrentPage == _drive;
    public bool IsLicensingActive => Navigation.CurrentPage == _licenseManagement;
    /// <summary>
    /// These sub-entries read the license management view model's own section flags and do not
    /// check the current page.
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
    public bool IsDirectorySyncOverviewActive => Navigation.CurrentPage == _directorySyncOverview;
    public bool IsDirectorySyncCompareActive => Navigation.CurrentPage == _directorySyncCompare;
    public bool IsDirectorySyncUsersActive => Navigation.CurrentPage == _directorySyncUsers;
    public bool IsDirectorySyncContactsActive => Navigation.CurrentPage == _directorySyncContacts;
    public bool IsDirectorySyncNeverSyncActive => Navigation.CurrentPage == _directorySyncNeverSync;
    public bool IsDirectorySyncHistoryActive => Navigation.CurrentPage == _directorySyncHistory;
    public bool IsDirectorySyncSettingsActive => Navigation.CurrentPage == _directorySyncSettings;
    public bool CanViewGoogleWorkspace => CanViewGmail || CanViewGroups || CanViewCalendar || CanViewDrive;
    /// <summary>
    /// Google Workspace is highlighted when any of its four product groups is active.
    /// </summary>
    public bool IsGoogleWorkspaceActive => IsGmailActive || IsGroupsActive || IsCalendarActive || IsDriveActive;
    public bool IsGmailActive =>
        Navigation.CurrentPage == _gmailHub ||
        Navigation.CurrentPage == _gmailDelegation ||
        Navigation.CurrentPage == _gmailVacation ||
        Navigation.CurrentPage == _gmailForwarding ||
        Navigation.CurrentPage == _gmailSendAs ||
        Navigation.CurrentPage == _gmailSignature ||
        Navigation.CurrentPage == _gmailFilters ||
        Navigation.CurrentPage == _gmailProtocols;
    public bool IsGroupsActive =>
        Navigation.CurrentPage == _groups ||
        Navigation.CurrentPage == _groupDirectory ||
        Navigation.CurrentPage == _groupMembership ||
        Navigation.CurrentPage == _groupSettings ||
        Navigation.CurrentPage == _groupBulkMembership;
    public bool IsCalendarActive =>
        Navigation.CurrentPage == _calendar ||
        Navigation.CurrentPage == _calendarPermissions ||
        Navigation.CurrentPage == _userCalendars ||
        Navigation.CurrentPage == _calendarResources ||
        Navigation.CurrentPage == _calendarEvents;
    public bool IsDriveActive => Navigation.CurrentPage == _drive;
    public bool IsReportsActive => Navigation.CurrentPage == _reports;
    public bool IsBulkToolsActive => Navigation.CurrentPage == _bulkTools ||
                                     Navigation.CurrentPage == _bulkOperations ||
                                     Navigation.CurrentPage == _bulkGroupMembership;
    public bool IsHistoryActive => Navigation.CurrentPage == _history;
    /// <summary>
    /// The three sections shown under Home and Accounts are excluded, so the Organizations entry
    /// and those groups never highlight together.
    /// </summary>
    public bool IsOrganizationsActive =>
        Navigation.CurrentPage == _organizations &&
        !_organizations.IsAccountActionCenterSection &&
        !_organizations.IsGenericIdsSection &&
        !_organizations.IsFreelancersSection;
    public bool IsOrganizationProfileActive => IsOrganizationsActive && _organizations.IsOrganizationSection;
    public bool IsOrganizationManagementGroupsActive => IsOrganizationsActive && _organizations.IsOrganizationalUnitsSection;
    public bool IsOrganizationAccountActionCenterActive =>
        Navigation.CurrentPage == _organizations && _organizations.IsAccountActionCenterSection;
    public bool IsOrganizationGenericIdsActive =>
        Navigation.CurrentPage == _organizations && _organizations.IsGenericIdsSection;
    public bool IsOrganizationFreelancersActive =>
        Navigation.CurrentPage == _organizations && _organizations.IsFreelancersSection;
    public bool IsOrganizationConnectionTestActive => IsOrganizationsActive && _organizations.IsConnectionTestSection;
    public bool IsOrganizationNotificationsActive => IsOrganizationsActive && _organizations.IsNotificationsSection;
    public bool IsOrganizationLicenseActive => IsOrganizationsActive && _organizations.IsLicenseSection;
    /// <summary>
    /// Owner-only pages need a membership Role equal to "Owner" ignoring case; a null membership
    /// gives false.
    /// </summary>
    public bool CanViewOrganizationOwnerPages => string.Equals(
        CurrentMembership?.Role,
        "Owner",
        StringComparison.OrdinalIgnoreCase);
    public bool IsOrganizationMembersActive => Navigation.CurrentPage == _organizationMembers;
    public bool IsLicenseManagementActive => Navigation.CurrentPage == _licenseManagement;
    public bool IsSettingsActive   => Navigation.CurrentPage == _settings;

    /// <summary>
    /// Only shows the sidebar and never hides it. Unlike ToggleSidebar, nothing is saved to
    /// settings.
    /// </summary>
    private void EnsureSidebarVisible()
    {
        if (!IsSidebarVisible)
            IsSidebarVisible = true;
    }

    /// <summary>
    /// Collapses all eleven navigation groups.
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
}

/*
 * Manages the main window's organization context: the licensing section commands, feedback
 * submission, startup loading, and keeping the organization list, selector and permission flags in
 * step with the signed-in cloud session. ApplyOrganizationContext is the central path. It takes a
 * context snapshot on the UI thread and merges its enabled organizations into Organizations,
 * keeping only those the cloud session has a membership for. It then picks a selection, rebuilds
 * OrganizationChoices and raises the license and permission notifications through
 * NotifyPermissionState. Permission checks find the membership by domain, ignoring case,
 * surrounding spaces and a leading '@', and read it from _cloudSession,
 * _organizationContext.Current and SelectedOrganization.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task ShowLicensingPlansAsync()
    {
        // A caller without license admin rights gets an early return, so navigation, the section's
        // data and the expanded state of the licensing group stay as they were.
        if (!IsLicenseAdmin) return;
        Navigation.Navigate(_licenseManagement, "Licensing", "Plans / SKUs");
        // The section's data is awaited after navigating. If this command throws, the expansion
        // below is never set.
        await _licenseManagement.ShowPlansCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Same gate, navigate, load and expand sequence as the Plans command, aimed at the Licenses
    /// section.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingLicensesAsync()
    {
        if (!IsLicenseAdmin) return;
        Navigation.Navigate(_licenseManagement, "Licensing", "Licenses");
        await _licenseManagement.ShowLicensesCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Same sequence for the organizations list of the licensing area.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingOrganizationsAsync()
    {
        if (!IsLicenseAdmin) return;
        Navigation.Navigate(_licenseManagement, "Licensing", "Orgs");
        await _licenseManagement.ShowOrganizationsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Same sequence for the licensing inquiries section.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingInquiriesAsync()
    {
        if (!IsLicenseAdmin) return;
        Navigation.Navigate(_licenseManagement, "Licensing", "Inquiries");
        await _licenseManagement.ShowInquiriesCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Same sequence for the feedback section. The licensing view model does the loading.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingFeedbackAsync()
    {
        if (!IsLicenseAdmin) return;
        Navigation.Navigate(_licenseManagement, "Licensing", "Feedback");
        await _licenseManagement.ShowFeedbackCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Same sequence for the terms section.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingTermsAsync()
    {
        if (!IsLicenseAdmin) return;
        Navigation.Navigate(_licenseManagement, "Licensing", "Terms");
        await _licenseManagement.ShowTermsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Tells the signed-in administrator that an organization's credential or server locations
    /// changed.
    /// </summary>
    public Task AlertSensitivePathChangeAsync(string title, string message, string organizationName, string domain)
        => Services.DialogService.ShowAsync(title, $"{message}\n\nOrganization: {organizationName} ({domain})");

    /// <summary>
    /// Sends a feedback report through the audit API client and returns the report id the service
    /// assigns. In demo mode it also fills LastFeedbackPreview with the fields the service echoed
    /// back.
    /// </summary>
    public async Task<string> SubmitFeedbackAsync(
        string type,
        string subject,
        string description,
        bool includeDiagnostics,
        CancellationToken cancellationToken = default)
    {
        // Precondition: feedback needs a signed-in user. Without one the call fails before any
        // diagnostics are built or any network client is created.
        if (AuthenticatedUser is null)
        {
            throw new InvalidOperationException("Sign in before submitting feedback.");
        }

        // The diagnostics block has one "Label: value" line per item, joined by the platform
        // newline. A missing organization or connector is written as "None". When diagnostics are
        // declined, an empty string is sent instead.
        var diagnostics = includeDiagnostics ? string.Join(Environment.NewLine, new[]
        {
            "WAT Version: " + ApplicationVersion,
            "OS: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            "Architecture: " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
            "Organization: " + (SelectedOrganization?.DisplayName ?? "None"),
            "Organization Domain: " + (SelectedOrganization?.Domain ?? "None"),
            "Connector: " + (SelectedOrganization?.ConnectorDisplayName ?? "None")
        }) : string.Empty;
        // A new client is built on every submission, on the shared identity service.
        var api = new WorkspaceAuditApiClient(_googleIdentityService);
        // The OS description is passed as its own argument and also appears inside the diagnostics
        // text when that text is included.
        var result = await api.SubmitFeedbackAsync(
            type,
            subject,
            description,
            ApplicationVersion,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            diagnostics,
            CurrentMembership?.OrganizationId,
            cancellationToken);
        // Outside demo mode the preview is reset to empty, so an earlier demo preview does not
        // stay on screen.
        LastFeedbackPreview = Services.Demo.DemoModeRuntime.IsActive
            ? $"This is exactly what the Licensing team would see. Nothing was submitted.\n\n" +
              $"Type: {result.Type}\nSubject: {result.Subject}\nFrom: {result.SubmittedByDisplayName} ({result.SubmittedByEmail})\n" +
              $"Organization: {result.OrganizationName} ({result.OrganizationDomain})\nVersion: {result.ApplicationVersion}\nPlatform: {result.Platform}\n\n" +
              $"Description\n{result.Description}" +
              (string.IsNullOrWhiteSpace(result.Diagnostics) ? "" : "\n\nDiagnostics\n" + result.Diagnostics)
            : string.Empty;
        return result.ReportId;
    }

    /// <summary>
    /// Loads local settings and resets organization state before sign-in, with
    /// IsStartupInitializing raised for the whole run.
    /// </summary>
    private async Task InitializeAsync()
    {
        IsStartupInitializing = true;
        StartupInitializationMessage = "Ready to sign in";
        try
        {
            // Yielding makes the rest run as a continuation, so the caller gets control back
            // before settings are loaded.
            await Task.Yield();
            StartupInitializationMessage = "Loading local configuration...";
            await _settings.EnsureInitialLoadAsync();
            // Startup begins with no organizations and no selection. Nothing from an earlier state
            // survives into the sign-in screen.
            Organizations.Clear();
            SelectedOrganization = null;
            ApplicationTitle = _settings.HeaderApplicationTitle;
            // A blank or whitespace-only application name falls back to the fixed product title.
            // Otherwise the configured name is trimmed.
            BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
                ? "Workspace Admin Tools"
                : _settings.ApplicationName.Trim();
            StartupInitializationMessage = "Ready to sign in";
        }
        catch (Exception ex)
        {
            // On failure the status texts show the error, the full exception goes to standard
            // error, and the exception is rethrown to the caller.
            StartupInitializationMessage = "Startup initialization encountered an error.";
            IdentityStatus = "Startup initialization failed";
            Console.Error.WriteLine(ex.ToString());
            throw;
        }
        finally
        {
            // Cleared on both success and failure, so the startup indicator cannot stay on.
            IsStartupInitializing = false;
        }
    }

    /// <summary>
    /// Rebuilds the selector from the cloud session's memberships, sorted by display name ignoring
    /// case. Each entry is paired with a local profile of the same domain and a license status.
    /// With no cloud session the list stays empty and the selection is cleared.
    /// </summary>
    private void RebuildOrganizationChoices()
    {
        OrganizationChoices.Clear();
        if (_cloudSession is null)
        {
            SelectedOrganizationChoice = null;
            return;
        }

        foreach (var cloudOrg in _cloudSession.Organizations.OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Memberships disabled for everyone are hidden unless the user's role is Owner,
            // compared ignoring case.
            if (cloudOrg.DisabledForAll && !cloudOrg.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Domains are normalized before matching. For example " @Example.com" and
            // "example.com" both become Example.com, and the comparison ignores case.
            var cloudDomain = cloudOrg.PrimaryDomain.Trim().TrimStart('@');
            var localProfile = _organizationContext.Current.ConfiguredOrganizations
                .FirstOrDefault(organization => string.Equals(organization.Domain.Trim().TrimStart('@'), cloudDomain, StringComparison.OrdinalIgnoreCase));
            // Status rules: no local profile or no entitlement entry gives "Unknown". An entry
            // that is null, or has a null status, gives "NotLicensed". Otherwise the entry's own
            // status is used.
            var localStatus = localProfile is not null &&
                              _organizationContext.Current.EntitlementsByOrganizationId.TryGetValue(localProfile.Id, out var entitlement)
                ? entitlement?.Status ?? "NotLicensed"
                : "Unknown";
            OrganizationChoices.Add(new OrganizationSelectorItem(cloudOrg, localProfile, localStatus));
        }

        // The current selection is kept when a choice's local profile has the same id. Otherwise
        // the first choice is used, or null if none exist. With no organization selected, a choice
        // without a local profile matches, because both ids are null.
        SelectedOrganizationChoice = OrganizationChoices.FirstOrDefault(item => item.LocalProfile?.Id == SelectedOrganization?.Id)
                                     ?? OrganizationChoices.FirstOrDefault();
    }

    private void ApplyOrganizationContext(OrganizationContextSnapshot context)
    {
        // Calls from other threads are reposted to the UI thread. The repost reads
        // _organizationContext.Current, so the latest snapshot is applied rather than the one
        // passed in.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyOrganizationContext(_organizationContext.Current));
            return;
        }

        // Demo mode replaces the list wholesale from the snapshot. It skips the view isolation
        // check and cloud authorization, and it neither shows the license gate nor refreshes the
        // dashboard.
        if (IsDemoMode)
        {
            // The flag stays raised while the collection and selection change and is cleared in
            // finally, even when an exception escapes.
            _isApplyingOrganizationContext = true;
            try
            {
                Organizations.Clear();
                foreach (var organization in context.EnabledOrganizations)
                {
                    Organizations.Add(organization);
                }

                // Prefers the snapshot's active organization and falls back to the first one. The
                // result is null for an empty list.
                SelectedOrganization = Organizations.FirstOrDefault(x => x.Id == context.ActiveOrganization?.Id)
                    ?? Organizations.FirstOrDefault();
                RebuildDemoOrganizationChoices();
            }
            finally
            {
                _isApplyingOrganizationContext = false;
            }

            OnPropertyChanged(nameof(ActiveLicenseStatus));
            OnPropertyChanged(nameof(ActiveLicenseIsUsable));
            OnPropertyChanged(nameof(ActiveLicenseDisplay));
            NotifyPermissionState();
            return;
        }

        // A snapshot the view isolation rejects for its active organization id is ignored
        // completely. Collections, selection and notifications stay untouched.
        if (!OrganizationViewIsolation.AcceptsContext(context.ActiveOrganization?.Id))
        {
            return;
        }

        // Captured before the merge so the earlier choice can still win when the snapshot has no
        // usable active organization.
        var previousSelectedId = SelectedOrganization?.Id;
        _isApplyingOrganizationContext = true;
        try
        {
            // Only organizations with a cloud membership of the same normalized domain stay
            // visible.
            var available = context.EnabledOrganizations
                .Where(IsCloudAuthorized)
                .ToArray();
            // ToArray copies the stale items first. Removing from Organizations while enumerating
            // it directly would throw.
            foreach (var stale in Organizations
                         .Where(item => available.All(x => x.Id != item.Id))
                         .ToArray())
            {
                Organizations.Remove(stale);
            }

            foreach (var organization in available)
            {
                // The cloud disabled-for-all fields are copied onto the incoming profile before
                // the comparison, so a change in those fields alone still counts as a difference.
                ApplyCloudDisabledForAllState(organization);
                // ToList copies the collection to use FindIndex, so each incoming organization
                // costs a linear scan.
                var index = Organizations.ToList().FindIndex(item => item.Id == organization.Id);
                if (index < 0)
                {
                    Organizations.Add(organization);
                }
                else if (JsonSerializer.Serialize(Organizations[index]) != JsonSerializer.Serialize(organization))
                {
                    Organizations[index] = organization;
                }
                else
                {
                    // The kept instance still gets the current cloud disabled state.
                    ApplyCloudDisabledForAllState(Organizations[index]);
                }
            }

            // Selection priority: the snapshot's active organization, then the previous selection,
            // then the first entry. Example: if the active one was filtered out above and the
            // previous one survived, the previous one stays selected.
            var selected = Organizations.FirstOrDefault(x => x.Id == context.ActiveOrganization?.Id)
                           ?? Organizations.FirstOrDefault(x => x.Id == previousSelectedId)
                           ?? Organizations.FirstOrDefault();
            SelectedOrganization = selected;
            RebuildOrganizationChoices();
            // When the chosen organization differs from the snapshot's active one, it is pushed
            // back as active. The returned task is discarded, so this method neither waits for it
            // nor sees its exceptions.
            if (selected is not null && context.ActiveOrganization?.Id != selected.Id)
            {
                _ = _organizationContext.SetActiveOrganizationAsync(selected);
            }
        }
        finally
        {
            _isApplyingOrganizationContext = false;
        }

        // Raised after the flag is cleared, so dependent properties are re-read against the
        // finished list and selection.
        OnPropertyChanged(nameof(ActiveLicenseStatus));
        OnPropertyChanged(nameof(ActiveLicenseIsUsable));
        OnPropertyChanged(nameof(ActiveLicenseDisplay));
        NotifyPermissionState();
        // If the license gate reports false for a selected organization, the method stops before
        // the dashboard refresh.
        if (SelectedOrganization is not null && !ShowLicenseGateIfRequired())
        {
            return;
        }
        if (SelectedOrganization is not null && IsCloudAuthorized(SelectedOrganization))
        {
            // The refresh task is not awaited, so this method returns while the dashboard may
            // still be loading.
            _dashboard.RefreshAsync();
        }
    }

    /// <summary>
    /// Copies the disabled-for-everyone state from the matching cloud membership onto the local
    /// profile. Without a membership the fields are reset to false, an empty email and a null time.
    /// </summary>
    private void ApplyCloudDisabledForAllState(OrganizationProfile organization)
    {
        var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
        organization.DisabledForAll = membership?.DisabledForAll ?? false;
        organization.DisabledForAllByEmail = membership?.DisabledForAllByEmail ?? "";
        organization.DisabledForAllUtc = membership?.DisabledForAllUtc;
    }

    /// <summary>
    /// Refreshes the compact navigation first, then raises a change for each navigation flag so
    /// every bound menu highlight is re-read after a page change.
    /// </summary>
    private void NotifyNavigationState()
    {
        RefreshCompactNavigation();
        OnPropertyChanged(nameof(IsAdministrationActive));
        OnPropertyChanged(nameof(IsDashboardActive));
        OnPropertyChanged(nameof(IsHomeActive));
        OnPropertyChanged(nameof(IsUsersActive));
        OnPropertyChanged(nameof(IsSensitiveUsersActive));
        OnPropertyChanged(nameof(IsAccountsActive));
        OnPropertyChanged(nameof(IsIxmelixActive));
        OnPropertyChanged(nameof(IsIxmelixActive));
        OnPropertyChanged(nameof(IsGmailDelegationActive));
        OnPropertyChanged(nameof(IsGmailVacationActive));
        OnPropertyChanged(nameof(IsGmailForwardingActive));
        OnPropertyChanged(nameof(IsGmailSendAsActive));
        OnPropertyChanged(nameof(IsGmailSignatureActive));
        OnPropertyChanged(nameof(IsGmailFiltersActive));
        OnPropertyChanged(nameof(IsGmailArchiveActive));
        OnPropertyChanged(nameof(IsGroupDirectoryActive));
        OnPropertyChanged(nameof(IsGroupMembershipActive));
        OnPropertyChanged(nameof(IsGroupSettingsActive));
        OnPropertyChanged(nameof(IsGroupBulkMembershipActive));
        OnPropertyChanged(nameof(IsCalendarPermissionsActive));
        OnPropertyChanged(nameof(IsUserCalendarsActive));
        OnPropertyChanged(nameof(IsCalendarResourcesActive));
        OnPropertyChanged(nameof(IsCalendarEventsActive));
        OnPropertyChanged(nameof(IsDriveFilesActive));
        OnPropertyChanged(nameof(IsLicensingActive));
        OnPropertyChanged(nameof(IsLicensingOverviewActive));
        OnPropertyChanged(nameof(IsLicensingAdminsActive));
        OnPropertyChanged(nameof(IsLicensingProductsActive));
        OnPropertyChanged(nameof(IsLicensingPlansActive));
        OnPropertyChanged(nameof(IsLicensingLicensesActive));
        OnPropertyChanged(nameof(IsLicensingFeedbackActive));
        OnPropertyChanged(nameof(IsLicensingTermsActive));
        OnPropertyChanged(nameof(IsDirectorySyncActive));
        OnPropertyChanged(nameof(IsDirectorySyncOverviewActive));
        OnPropertyChanged(nameof(IsDirectorySyncCompareActive));
        OnPropertyChanged(nameof(IsDirectorySyncUsersActive));
        OnPropertyChanged(nameof(IsDirectorySyncContactsActive));
        OnPropertyChanged(nameof(IsDirectorySyncNeverSyncActive));
        OnPropertyChanged(nameof(IsDirectorySyncHistoryActive));
        OnPropertyChanged(nameof(IsDirectorySyncSettingsActive));
        OnPropertyChanged(nameof(IsGoogleWorkspaceActive));
        OnPropertyChanged(nameof(IsGmailActive));
        OnPropertyChanged(nameof(IsGroupsActive));
        OnPropertyChanged(nameof(IsCalendarActive));
        OnPropertyChanged(nameof(IsDriveActive));
        OnPropertyChanged(nameof(IsReportsActive));
        OnPropertyChanged(nameof(IsBulkToolsActive));
        OnPropertyChanged(nameof(IsHistoryActive));
        OnPropertyChanged(nameof(IsOrganizationsActive));
        OnPropertyChanged(nameof(IsOrganizationProfileActive));
        OnPropertyChanged(nameof(IsOrganizationManagementGroupsActive));
        OnPropertyChanged(nameof(IsOrganizationCoreIntegrationActive));
        OnPropertyChanged(nameof(IsOrganizationCoreAutomationActive));
        OnPropertyChanged(nameof(IsOrganizationAccountActionCenterActive));
        OnPropertyChanged(nameof(IsOrganizationGenericIdsActive));
        OnPropertyChanged(nameof(IsOrganizationFreelancersActive));
        OnPropertyChanged(nameof(IsOrganizationConnectionTestActive));
        OnPropertyChanged(nameof(IsOrganizationNotificationsActive));
        OnPropertyChanged(nameof(IsOrganizationLicenseActive));
        OnPropertyChanged(nameof(CanViewOrganizationOwnerPages));
        OnPropertyChanged(nameof(IsOrganizationMembersActive));
        OnPropertyChanged(nameof(IsLicenseManagementActive));
        OnPropertyChanged(nameof(IsSettingsActive));
    }

    /// <summary>
    /// Uses the context's active organization, or the selected one when none is active, and finds
    /// its cloud membership by domain. The result is null when neither exists or no membership
    /// matches.
    /// </summary>
    private CloudSessionOrganization? CurrentMembership
    {
        get
        {
            var organization = _organizationContext.Current.ActiveOrganization ?? SelectedOrganization;
            return OrganizationPermissionService.FindMembership(_cloudSession, organization?.Domain);
        }
    }

    /// <summary>
    /// Opens the Generic ID editor prefilled from an employee row. It does nothing when no
    /// organization is selected.
    /// </summary>
    private async Task StartGenericIdSetupFromEmployeeAsync(string email, string name, string managementGroup)
    {
        if (SelectedOrganization is null)
        {
            return;
        }

        // The organizations view is pointed at the same organization and section before
        // navigating, so the loaded section belongs to the current organization.
        _organizations.SelectedOrganization = SelectedOrganization;
        _organizations.SelectSection("GenericIds");
        Navigate(_organizations, "Generic IDs", "Complete the Generic ID purpose and ownership process");
        // The governance data is loaded before the editor fields are reset. The form therefore
        // starts empty, whatever the load changed.
        await _organizations.LoadCurrentGovernanceSectionAsync();
        _organizations.SelectedGenericId = null;
        _organizations.GenericIdPurpose = "";
        _organizations.GenericIdOwnerEmail = "";
        // The validation frequency is held as text. "90" is the starting value for a new entry.
        _organizations.GenericIdValidationFrequencyDays = "90";
        _organizations.GenericIdShutdownDate = null;
        _organizations.GenericIdStatus = "Active";
        _organizations.GenericIdNotes = "";
        _organizations.SelectedGenericIdEmailSuggestion = email;
        // The account suggestion runs after the reset. The employee's email, name and group below
        // only fill fields the suggestion left blank.
        _organizations.ApplyGenericIdAccountSuggestion(email);
        if (string.IsNullOrWhiteSpace(_organizations.GenericIdEmail))
        {
            _organizations.GenericIdEmail = email;
        }
        if (string.IsNullOrWhiteSpace(_organizations.GenericIdDisplayName))
        {
            _organizations.GenericIdDisplayName = name;
        }
        // "Not assigned", compared ignoring case, counts as no management group and is never
        // copied into the form.
        if (string.IsNullOrWhiteSpace(_organizations.GenericIdManagementGroup) &&
            !string.Equals(managementGroup, "Not assigned", StringComparison.OrdinalIgnoreCase))
        {
            _organizations.GenericIdManagementGroup = managementGroup;
        }
        _organizations.IsGenericIdEditorOpen = true;
    }

    /// <summary>
    /// Freelancer counterpart of the Generic ID setup. It uses the same order: select, navigate,
    /// load, reset, apply the suggestion, fill blanks, open the editor.
    /// </summary>
    private async Task StartFreelancerSetupFromEmployeeAsync(string email, string name, string managementGroup)
    {
        if (SelectedOrganization is null)
        {
            return;
        }

        _organizations.SelectedOrganization = SelectedOrganization;
        _organizations.SelectSection("Freelancers");
        Navigate(_organizations, "Freelancers", "Complete the Freelancer PM/PMO and deactivation process");
        await _organizations.LoadCurrentGovernanceSectionAsync();
        _organizations.SelectedFreelancer = null;
        _organizations.FreelancerPmEmail = "";
        // A new freelancer entry starts on the current local date and time, with no deactivation
        // date.
        _organizations.FreelancerStartDate = DateTimeOffset.Now;
        _organizations.FreelancerDeactivationDate = null;
        _organizations.FreelancerPurpose = "";
        _organizations.FreelancerStatus = "Active";
        _organizations.FreelancerNotes = "";
        _organizations.SelectedFreelancerEmailSuggestion = email;
        _organizations.ApplyFreelancerAccountSuggestion(email);
        if (string.IsNullOrWhiteSpace(_organizations.FreelancerEmail))
        {
            _organizations.FreelancerEmail = email;
        }
        if (string.IsNullOrWhiteSpace(_organizations.FreelancerDisplayName))
        {
            _organizations.FreelancerDisplayName = name;
        }
        if (string.IsNullOrWhiteSpace(_organizations.FreelancerManagementGroup) &&
            !string.Equals(managementGroup, "Not assigned", StringComparison.OrdinalIgnoreCase))
        {
            _organizations.FreelancerManagementGroup = managementGroup;
        }
        _organizations.IsFreelancerEditorOpen = true;
    }

    /// <summary>
    /// True only when the cloud session has a membership for the organization's normalized domain
    /// whose role is Owner, ignoring case. It is false for a null organization or a missing
    /// session.
    /// </summary>
    private bool IsOwnerOfOrganization(OrganizationProfile? organization)
    {
        if (organization is null || _cloudSession is null)
        {
            return false;
        }
        var domain = organization.Domain.Trim().TrimStart('@').ToLowerInvariant();
        // Only the first membership with that domain is checked.
        var membership = _cloudSession.Organizations.FirstOrDefault(item =>
            string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), domain, StringComparison.OrdinalIgnoreCase));
        return string.Equals(membership?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the permission against the active or selected organization's cloud membership, as
    /// resolved by CurrentMembership.
    /// </summary>
    private bool HasCurrentPermission(OrganizationPermission permission) =>
        OrganizationPermissionService.HasPermission(CurrentMembership, permission);

    /// <summary>
    /// True when at least one Directory Sync organization's membership grants the permission. It is
    /// false when the context lists none.
    /// </summary>
    private bool HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission permission)
    {
        var context = _organizationContext.Current;
        if (context.DirectorySyncOrganizations.Count == 0)
        {
            return false;
        }

        // Without a cloud session the check falls back to the current membership.
        if (_cloudSession is null)
        {
            return HasCurrentPermission(permission);
        }

        foreach (var organization in context.DirectorySyncOrganizations)
        {
            var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
            if (OrganizationPermissionService.HasPermission(membership, permission))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether an organization may appear in the list. In demo mode only organizations
    /// already in Organizations pass. Otherwise the cloud session must hold a membership with the
    /// same normalized domain.
    /// </summary>
    private bool IsCloudAuthorized(OrganizationProfile organization)
    {
        if (IsDemoMode)
        {
            return Organizations.Any(x => x.Id == organization.Id);
        }

        if (_cloudSession is null)
        {
            return false;
        }
        var localDomain = organization.Domain.Trim().TrimStart('@');
        return _cloudSession.Organizations.Any(cloud =>
            string.Equals(cloud.PrimaryDomain.Trim().TrimStart('@'), localDomain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recomputes the settings page's credential state, then raises every role and permission flag.
    /// It also pushes role state into the dashboard, sensitive users, organizations and drive view
    /// models before enforcing navigation permissions.
    /// </summary>
    private void NotifyPermissionState()
    {
        _settings.CredentialOrganizationName = SelectedOrganization?.DisplayName ?? "No organization selected";
        // Google key management needs all five conditions. Example: a Google API organization with
        // main access and manage rights still gets false while the view isolation has a pending
        // selection, or while the context's active organization differs from the selected one.
        _settings.CanManageGoogleKeys = HasMainAccess &&
                                        SelectedOrganization?.ConnectorType == ConnectorType.GoogleApi &&
                                        !OrganizationViewIsolation.HasPendingSelection &&
                                        _organizationContext.Current.ActiveOrganization?.Id == SelectedOrganization?.Id &&
                                        HasCurrentPermission(OrganizationPermission.ManageOrganization);
        OnPropertyChanged(nameof(IsAuditor));
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(ShowFullLicensingNavigation));
        OnPropertyChanged(nameof(ShowDirectLicenseNavigation));
        OnPropertyChanged(nameof(IsOperationalNavigationVisible));
        OnPropertyChanged(nameof(IsAuditorNavigationVisible));
        OnPropertyChanged(nameof(IsOrganizationSelectorVisible));
        _dashboard.IsAuditor = IsAuditor;
        _sensitiveUsers.RefreshRoleState();

        OnPropertyChanged(nameof(CanViewHomeNavigation));
        OnPropertyChanged(nameof(CanPerformAdminActions));
        OnPropertyChanged(nameof(CanViewUsers));
        OnPropertyChanged(nameof(CanViewGenericIds));
        OnPropertyChanged(nameof(CanViewFreelancers));
        OnPropertyChanged(nameof(CanViewAccountActionCenter));
        OnPropertyChanged(nameof(CanViewConnectionDiagnostics));
        OnPropertyChanged(nameof(CanViewSensitiveUsers));
        OnPropertyChanged(nameof(CanViewAccountTools));
        OnPropertyChanged(nameof(CanViewAccounts));
        OnPropertyChanged(nameof(CanViewSensitiveUsersStandalone));
        _organizations.RefreshAccountGovernancePermissionState();
        OnPropertyChanged(nameof(CanViewGoogleWorkspace));
        OnPropertyChanged(nameof(CanViewGmail));
        OnPropertyChanged(nameof(CanViewGmailDelegation));
        OnPropertyChanged(nameof(CanViewGmailVacation));
        OnPropertyChanged(nameof(CanViewGmailForwarding));
        OnPropertyChanged(nameof(CanViewGmailSendAs));
        OnPropertyChanged(nameof(CanViewGmailSignature));
        OnPropertyChanged(nameof(CanViewGmailFilters));
        OnPropertyChanged(nameof(CanViewGmailProtocols));
        OnPropertyChanged(nameof(CanViewGmailArchive));
        OnPropertyChanged(nameof(CanViewGroups));
        OnPropertyChanged(nameof(CanViewGroupDirectory));
        OnPropertyChanged(nameof(CanViewGroupMembership));
        OnPropertyChanged(nameof(CanViewGroupSettings));
        OnPropertyChanged(nameof(CanUseGroupBulk));
        OnPropertyChanged(nameof(CanViewCalendar));
        OnPropertyChanged(nameof(CanViewCalendarPermissions));
        OnPropertyChanged(nameof(CanViewUserCalendars));
        OnPropertyChanged(nameof(CanViewCalendarResources));
        OnPropertyChanged(nameof(CanViewCalendarEvents));
        OnPropertyChanged(nameof(CanViewDrive));
        OnPropertyChanged(nameof(CanViewDriveFiles));
        OnPropertyChanged(nameof(CanViewSharedDrives));
        _drive.RefreshPermissions();
        OnPropertyChanged(nameof(CanViewBulkTools));
        OnPropertyChanged(nameof(CanUseDirectorySync));
        OnPropertyChanged(nameof(CanRunDirectorySync));
        OnPropertyChanged(nameof(CanConfigureDirectorySync));
        OnPropertyChanged(nameof(CanViewAudit));
        OnPropertyChanged(nameof(CanViewReports));
        OnPropertyChanged(nameof(CanManageOrganization));
        OnPropertyChanged(nameof(CanManageMembers));
        OnPropertyChanged(nameof(CanViewManagementGroups));
        // Runs after all permission flags have been raised, then the compact navigation is rebuilt
        // last.
        EnforceCurrentNavigationPermissions();
        RefreshCompactNavigation();
    }
}

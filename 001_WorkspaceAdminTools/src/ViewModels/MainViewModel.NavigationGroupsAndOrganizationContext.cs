/*
 * Keeps the sidebar's nested navigation groups in step with the active page and the user's
 * toggles, and sends licensing menu entries to the license management view model once the user is
 * confirmed as a license admin. It also submits feedback, runs startup initialization, and
 * rebuilds the organization list and selector from the local organization context and the cloud
 * session. Local profiles and cloud organizations are matched by domain after trimming whitespace
 * and a leading '@', ignoring case. Permission checks use the cloud membership found for the
 * active or selected organization's domain.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WorkspaceAdminTools.Models.GoogleWorkspace;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authentication;
using WorkspaceAdminTools.Services.Contacts;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Changes;
using WorkspaceAdminTools.Services.DirectoryMappings;
using WorkspaceAdminTools.Services.DirectorySync;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.ChangeReview;
using WorkspaceAdminTools.Services.Users;
using WorkspaceAdminTools.Services.Dashboard;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Licensing;
using WorkspaceAdminTools.Services.Updates;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.OrganizationGovernance;
using WorkspaceAdminTools.Services.OrganizationMembers;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.BulkOperations;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Gmail;
using WorkspaceAdminTools.Services.Groups;
using WorkspaceAdminTools.Services.Calendar;
using WorkspaceAdminTools.Services.Diagnostics;
using WorkspaceAdminTools.Services.Drive;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Collapses the tool groups first, then reopens only the groups on the path to the active
    /// page. A Gmail, Groups, Calendar or Drive page also opens the Google Workspace parent, so the
    /// child group is not hidden inside a closed parent.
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

    [RelayCommand]
    private void ToggleDirectorySyncNavigation()
    {
        // Read before EnsureSidebarVisible runs, because that call can change IsSidebarVisible.
        // Reading it afterwards would make the hidden-sidebar branch unreachable.
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();

        // When the sidebar was hidden, clicking the group always opens it instead of toggling it,
        // so the user sees the section they asked for.
        if (wasCollapsed)
        {
            CollapseToolNavigationGroups();
            IsDirectorySyncNavigationExpanded = true;
            return;
        }

        // The next state is taken before CollapseToolNavigationGroups runs, so the toggle depends
        // on what the user saw and not on anything that call resets.
        var nextExpandedState = !IsDirectorySyncNavigationExpanded;
        CollapseToolNavigationGroups();
        IsDirectorySyncNavigationExpanded = nextExpandedState;
    }

    /// <summary>
    /// Closes only the four child groups under Google Workspace. The parent and the other tool
    /// groups are left as they are.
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
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();

        if (wasCollapsed)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            return;
        }

        // Closing the parent also closes its children, so they do not reappear open the next time
        // the parent is expanded.
        if (IsGoogleWorkspaceNavigationExpanded)
        {
            IsGoogleWorkspaceNavigationExpanded = false;
            CollapseGoogleWorkspaceChildNavigationGroups();
            return;
        }

        // Opening the parent collapses the other tool groups first, so only one top-level tool
        // group is open.
        CollapseToolNavigationGroups();
        IsGoogleWorkspaceNavigationExpanded = true;
    }

    /// <summary>
    /// A child toggle always forces the Google Workspace parent open. Closing Gmail leaves its
    /// sibling groups alone, but opening it closes them first, so at most one child group is open
    /// afterwards.
    /// </summary>
    [RelayCommand]
    private void ToggleGmailNavigation()
    {
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();

        if (wasCollapsed)
        {
            CollapseToolNavigationGroups();
            IsGoogleWorkspaceNavigationExpanded = true;
            IsGmailNavigationExpanded = true;
            return;
        }

        // The parent is reopened here so a child toggle never leaves its own group inside a
        // collapsed parent.
        IsGoogleWorkspaceNavigationExpanded = true;

        if (IsGmailNavigationExpanded)
        {
            IsGmailNavigationExpanded = false;
            return;
        }

        CollapseGoogleWorkspaceChildNavigationGroups();
        IsGmailNavigationExpanded = true;
    }

    /// <summary>
    /// Follows the same pattern as the Gmail toggle, applied to the Groups child group.
    /// </summary>
    [RelayCommand]
    private void ToggleGroupsNavigation()
    {
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();

        if (wasCollapsed)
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
            return;
        }

        CollapseGoogleWorkspaceChildNavigationGroups();
        IsGroupsNavigationExpanded = true;
    }

    /// <summary>
    /// Follows the same pattern as the Gmail toggle, applied to the Calendar child group.
    /// </summary>
    [RelayCommand]
    private void ToggleCalendarNavigation()
    {
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();

        if (wasCollapsed)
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
            return;
        }

        CollapseGoogleWorkspaceChildNavigationGroups();
        IsCalendarNavigationExpanded = true;
    }

    /// <summary>
    /// Follows the same pattern as the Gmail toggle, applied to the Drive child group.
    /// </summary>
    [RelayCommand]
    private void ToggleDriveNavigation()
    {
        var wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();

        if (wasCollapsed)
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
            return;
        }

        CollapseGoogleWorkspaceChildNavigationGroups();
        IsDriveNavigationExpanded = true;
    }

    /// <summary>
    /// Unlike the other toggles, this sets IsSidebarVisible directly and never calls
    /// CollapseToolNavigationGroups. Any tool group already open stays as it is when Licensing
    /// opens or closes.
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

    [RelayCommand]
    private void ShowLicensingOverview()
    {
        // Users who are not license admins get a silent no-op, with no navigation and no message.
        if (!IsLicenseAdmin)
        {
            return;
        }

        // Navigation happens before the section command runs, so the license management view is
        // current when it loads. The overview command is run synchronously through Execute, while
        // every other licensing entry awaits ExecuteAsync.
        Navigation.Navigate(_licenseManagement, "Licensing", "Overview");
        _licenseManagement.ShowOverviewCommand.Execute(null);
        IsLicensingNavigationExpanded = true;
    }

    [RelayCommand]
    private async Task ShowLicensingAdminsAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        // Same guard, navigate, load, then expand sequence as the overview entry. The group is
        // marked expanded only after the awaited load completes.
        Navigation.Navigate(_licenseManagement, "Licensing", "License Admins");
        await _licenseManagement.ShowLicenseAdminsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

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

    [RelayCommand]
    private async Task ShowLicensingPlansAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        Navigation.Navigate(_licenseManagement, "Licensing", "Plans / SKUs");
        await _licenseManagement.ShowPlansCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    [RelayCommand]
    private async Task ShowLicensingLicensesAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        Navigation.Navigate(_licenseManagement, "Licensing", "Licenses");
        await _licenseManagement.ShowLicensesCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    [RelayCommand]
    private async Task ShowLicensingOrganizationsAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        Navigation.Navigate(_licenseManagement, "Licensing", "Orgs");
        await _licenseManagement.ShowOrganizationsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    [RelayCommand]
    private async Task ShowLicensingInquiriesAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        Navigation.Navigate(_licenseManagement, "Licensing", "Inquiries");
        await _licenseManagement.ShowInquiriesCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    [RelayCommand]
    private async Task ShowLicensingFeedbackAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        Navigation.Navigate(_licenseManagement, "Licensing", "Feedback");
        await _licenseManagement.ShowFeedbackCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    [RelayCommand]
    private async Task ShowLicensingTermsAsync()
    {
        if (!IsLicenseAdmin)
        {
            return;
        }

        Navigation.Navigate(_licenseManagement, "Licensing", "Terms");
        await _licenseManagement.ShowTermsCommand.ExecuteAsync(null);
        IsLicensingNavigationExpanded = true;
    }

    /// <summary>
    /// Throws InvalidOperationException when nobody is signed in. Otherwise it returns the ReportId
    /// of the report sent back by the API client. Exceptions from the client call propagate
    /// unchanged.
    /// </summary>
    public async Task<string> SubmitFeedbackAsync(string type, string subject, string description, bool includeDiagnostics, CancellationToken cancellationToken = default)
    {
        if (AuthenticatedUser is null)
        {
            throw new InvalidOperationException("Sign in before submitting feedback.");
        }

        // The diagnostics block is built only when requested, with one "label: value" line per
        // item. Each organization field shows "None" when no organization is selected, so the
        // lines are always present.
        var diagnostics = includeDiagnostics
            ? string.Join(Environment.NewLine,
                $"WAT Version: {ApplicationVersion}",
                $"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}",
                $"Architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}",
                $"Organization: {SelectedOrganization?.DisplayName ?? "None"}",
                $"Organization Domain: {SelectedOrganization?.Domain ?? "None"}",
                $"Connector: {SelectedOrganization?.ConnectorDisplayName ?? "None"}")
            : string.Empty;

        // A fresh API client is created for each submission from the shared Google identity
        // service.
        var apiClient = new WorkspaceAuditApiClient(_googleIdentityService);
        // The OS description goes both as its own argument and inside the diagnostics text. The
        // organization id is null when no cloud membership matches the current domain.
        var report = await apiClient.SubmitFeedbackAsync(
            type,
            subject,
            description,
            ApplicationVersion,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            diagnostics,
            CurrentMembership?.OrganizationId,
            cancellationToken);

        // In demo mode the returned report is rendered as readable text for the user to review,
        // and the Diagnostics section is added only when that field is not blank. Outside demo
        // mode the preview is cleared so an earlier preview does not linger.
        LastFeedbackPreview = DemoModeRuntime.IsActive
            ? $"This is exactly what the Licensing team would see. Nothing was submitted.\n\n" +
              $"Type: {report.Type}\nSubject: {report.Subject}\nFrom: {report.SubmittedByDisplayName} ({report.SubmittedByEmail})\n" +
              $"Organization: {report.OrganizationName} ({report.OrganizationDomain})\nVersion: {report.ApplicationVersion}\nPlatform: {report.Platform}\n\n" +
              $"Description\n{report.Description}" +
              (string.IsNullOrWhiteSpace(report.Diagnostics) ? "" : "\n\nDiagnostics\n" + report.Diagnostics)
            : string.Empty;
        return report.ReportId;
    }

    /// <summary>
    /// IsStartupInitializing stays true for the whole method and is cleared in finally, so the flag
    /// drops even when initialization fails.
    /// </summary>
    private async Task InitializeAsync()
    {
        IsStartupInitializing = true;
        StartupInitializationMessage = "Ready to sign in";

        try
        {
            // Hands control back to the caller before any loading starts, so the awaiting code
            // resumes first while the initial "Ready to sign in" message is already set.
            await Task.Yield();

            StartupInitializationMessage = "Loading local configuration...";
            await _settings.EnsureInitialLoadAsync();
            // Organizations and the selection are reset after settings load, so no organization is
            // shown before one is applied from the organization context.
            Organizations.Clear();
            SelectedOrganization = null;
            ApplicationTitle = _settings.HeaderApplicationTitle;
            // A blank or whitespace application name falls back to the built-in product title.
            // Otherwise the trimmed name is used.
            BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
                ? "Workspace Admin Tools"
                : _settings.ApplicationName.Trim();
            StartupInitializationMessage = "Ready to sign in";
        }
        catch (Exception exception)
        {
            // The failure is reflected in both status texts and written to standard error, then
            // rethrown so the caller still observes it.
            StartupInitializationMessage = "Startup initialization encountered an error.";
            IdentityStatus = "Startup initialization failed";
            Console.Error.WriteLine(exception);
            throw;
        }
        finally
        {
            IsStartupInitializing = false;
        }
    }

    /// <summary>
    /// Builds one selector item per cloud organization, sorted by display name ignoring case. Each
    /// item is paired with the configured local profile whose normalized domain matches, or with
    /// null when none does. With no cloud session the list stays empty and the selection is
    /// cleared.
    /// </summary>
    private void RebuildOrganizationChoices()
    {
        OrganizationChoices.Clear();
        if (_cloudSession is null)
        {
            SelectedOrganizationChoice = null;
            return;
        }

        foreach (var cloud in _cloudSession.Organizations.OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Example: a cloud domain of " @Example.com" becomes "Example.com", which matches a
            // local profile domain of "example.com" because the comparison ignores case.
            var cloudDomain = cloud.PrimaryDomain.Trim().TrimStart('@');
            var local = _organizationContext.Current.ConfiguredOrganizations.FirstOrDefault(organization =>
                string.Equals(organization.Domain.Trim().TrimStart('@'), cloudDomain, StringComparison.OrdinalIgnoreCase));
            // The status is "Unknown" when there is no local profile or no entitlement entry for
            // its Id. It is the entitlement's Status when one exists, and "NotLicensed" when the
            // entry or its Status is null.
            var status = local is not null && _organizationContext.Current.EntitlementsByOrganizationId.TryGetValue(local.Id, out var entitlement)
                ? entitlement?.Status ?? "NotLicensed"
                : "Unknown";
            OrganizationChoices.Add(new OrganizationSelectorItem(cloud, local, status));
        }

        // Keeps the item whose local profile is the selected organization, otherwise the first
        // item. When nothing is selected, both Ids are null, so the first item without a local
        // profile matches.
        SelectedOrganizationChoice = OrganizationChoices.FirstOrDefault(item => item.LocalProfile?.Id == SelectedOrganization?.Id)
            ?? OrganizationChoices.FirstOrDefault();
    }

    /// <summary>
    /// Replaces Organizations and the selection from a context snapshot.
    /// _isApplyingOrganizationContext is true only while the list and selection are rewritten and
    /// is cleared in finally. License and permission notifications are raised after the flag is
    /// cleared.
    /// </summary>
    private void ApplyOrganizationContext(OrganizationContextSnapshot context)
    {
        // Demo mode takes every enabled organization without cloud filtering and rebuilds the demo
        // selector. It writes nothing back to the context, and it skips the license gate and the
        // dashboard refresh.
        if (IsDemoMode)
        {
            _isApplyingOrganizationContext = true;
            try
            {
                Organizations.Clear();
                foreach (var organization in context.EnabledOrganizations)
                {
                    Organizations.Add(organization);
                }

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

        // Captured before the list is rebuilt, so the earlier choice can be restored when the
        // context names no active organization or names one that was filtered out.
        var previousSelectedId = SelectedOrganization?.Id;

        _isApplyingOrganizationContext = true;
        try
        {
            Organizations.Clear();
            // Only organizations with a matching cloud membership domain are listed, so a
            // configured profile the signed-in account cannot reach is dropped.
            foreach (var organization in context.EnabledOrganizations
                .Where(IsCloudAuthorized))
            {
                Organizations.Add(organization);
            }

            // Selection order is the context's active organization, then the previously selected
            // one, then the first listed. The result is null only when the list is empty.
            SelectedOrganization = Organizations.FirstOrDefault(x => x.Id == context.ActiveOrganization?.Id)
                ?? Organizations.FirstOrDefault(x => x.Id == previousSelectedId)
                ?? Organizations.FirstOrDefault();
            RebuildOrganizationChoices();

            // When the selection differs from the context's active organization, the context is
            // updated to match. The call is started but not awaited, so this method returns before
            // that update finishes.
            if (SelectedOrganization is not null &&
                context.ActiveOrganization?.Id != SelectedOrganization.Id)
            {
                _ = _organizationContext.SetActiveOrganizationAsync(SelectedOrganization);
            }
        }
        finally
        {
            _isApplyingOrganizationContext = false;
        }

        OnPropertyChanged(nameof(ActiveLicenseStatus));
        OnPropertyChanged(nameof(ActiveLicenseIsUsable));
        OnPropertyChanged(nameof(ActiveLicenseDisplay));
        NotifyPermissionState();

        // With an organization selected, ShowLicenseGateIfRequired decides whether to continue. A
        // false result stops here, so the dashboard is not refreshed for an organization held at
        // the license gate.
        if (SelectedOrganization is not null && !ShowLicenseGateIfRequired())
        {
            return;
        }

        if (SelectedOrganization is not null && IsCloudAuthorized(SelectedOrganization))
        {
            // The dashboard refresh is started without awaiting, so errors from it are not seen
            // here.
            _ = _dashboard.RefreshAsync();
        }
    }

    /// <summary>
    /// Raises change notifications for every page-state flag and for CanViewOrganizationOwnerPages,
    /// so sidebar highlights and visibility bindings re-read their values after the page changes.
    /// </summary>
    private void NotifyNavigationState()
    {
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
    /// Prefers the context's active organization over the local selection. The domain is null when
    /// neither exists, and the result is whatever FindMembership returns for that session and
    /// domain, possibly null.
    /// </summary>
    private CloudSessionOrganization? CurrentMembership =>
        OrganizationPermissionService.FindMembership(
            _cloudSession,
            (_organizationContext.Current.ActiveOrganization ?? SelectedOrganization)?.Domain);

    /// <summary>
    /// Does nothing when no organization is selected. Otherwise it points the organizations view
    /// model at that organization and the Generic IDs section, navigates there, and awaits the
    /// section load. The editor fields are reset only after that load completes.
    /// </summary>
    private async Task StartGenericIdSetupFromEmployeeAsync(string email, string name, string managementGroup)
    {
        if (SelectedOrganization is null)
        {
            return;
        }

        _organizations.SelectedOrganization = SelectedOrganization;
        _organizations.SelectSection("GenericIds");
        Navigate(_organizations, "Generic IDs", "Complete the Generic ID purpose and ownership process");
        await _organizations.LoadCurrentGovernanceSectionAsync();
        _organizations.SelectedGenericId = null;
        _organizations.GenericIdPurpose = "";
        _organizations.GenericIdOwnerEmail = "";
        // The default validation interval is the text "90", because the editor field is a string.
        _organizations.GenericIdValidationFrequencyDays = "90";
        _organizations.GenericIdShutdownDate = null;
        _organizations.GenericIdStatus = "Active";
        _organizations.GenericIdNotes = "";
        _organizations.SelectedGenericIdEmailSuggestion = email;
        // The account suggestion is applied first. Email and display name fall back to the
        // caller's values only when the suggestion left them blank.
        _organizations.ApplyGenericIdAccountSuggestion(email);
        if (string.IsNullOrWhiteSpace(_organizations.GenericIdEmail)) _organizations.GenericIdEmail = email;
        if (string.IsNullOrWhiteSpace(_organizations.GenericIdDisplayName)) _organizations.GenericIdDisplayName = name;
        // The caller's management group is copied only when the field is still blank and the group
        // is not the "Not assigned" placeholder, compared ignoring case.
        if (string.IsNullOrWhiteSpace(_organizations.GenericIdManagementGroup) &&
            !string.Equals(managementGroup, "Not assigned", StringComparison.OrdinalIgnoreCase))
        {
            _organizations.GenericIdManagementGroup = managementGroup;
        }
        // The editor is opened last, after every field has been set.
        _organizations.IsGenericIdEditorOpen = true;
    }

    /// <summary>
    /// Mirrors the Generic ID setup for the Freelancers section. The start date defaults to the
    /// current local time, and the deactivation date is cleared.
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
        _organizations.FreelancerStartDate = DateTimeOffset.Now;
        _organizations.FreelancerDeactivationDate = null;
        _organizations.FreelancerPurpose = "";
        _organizations.FreelancerStatus = "Active";
        _organizations.FreelancerNotes = "";
        _organizations.SelectedFreelancerEmailSuggestion = email;
        // Same order as the Generic ID flow: apply the suggestion, then fill email, display name
        // and management group only where they are still blank.
        _organizations.ApplyFreelancerAccountSuggestion(email);
        if (string.IsNullOrWhiteSpace(_organizations.FreelancerEmail)) _organizations.FreelancerEmail = email;
        if (string.IsNullOrWhiteSpace(_organizations.FreelancerDisplayName)) _organizations.FreelancerDisplayName = name;
        if (string.IsNullOrWhiteSpace(_organizations.FreelancerManagementGroup) &&
            !string.Equals(managementGroup, "Not assigned", StringComparison.OrdinalIgnoreCase))
        {
            _organizations.FreelancerManagementGroup = managementGroup;
        }
        _organizations.IsFreelancerEditorOpen = true;
    }

    /// <summary>
    /// Returns false when there is no organization, no cloud session, or no membership with a
    /// matching normalized domain. Otherwise it is true only when the membership role equals
    /// "Owner", ignoring case.
    /// </summary>
    private bool IsOwnerOfOrganization(OrganizationProfile? organization)
    {
        if (organization is null || _cloudSession is null)
        {
            return false;
        }

        var domain = organization.Domain.Trim().TrimStart('@').ToLowerInvariant();
        var membership = _cloudSession.Organizations.FirstOrDefault(item =>
            string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), domain, StringComparison.OrdinalIgnoreCase));
        return string.Equals(membership?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
    }

    private bool HasCurrentPermission(OrganizationPermission permission)
    {
        return OrganizationPermissionService.HasPermission(CurrentMembership, permission);
    }

    /// <summary>
    /// Returns false when no organizations have directory sync. Without a cloud session it falls
    /// back to the permission of the current membership. With a session it returns true as soon as
    /// any directory sync organization's membership grants the permission.
    /// </summary>
    private bool HasDirectorySyncPermissionInAnyLicensedOrganization(OrganizationPermission permission)
    {
        var context = _organizationContext.Current;
        if (context.DirectorySyncOrganizations.Count == 0)
        {
            return false;
        }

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
    /// In demo mode an organization counts as authorized when an entry with the same Id is already
    /// in Organizations. Otherwise a cloud session is required, and so is a cloud organization
    /// whose normalized primary domain matches the profile's domain.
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
}

/*
 * Turns each navigation command of the main window into a gated page switch. A permission check or
 * capability flag runs first, and only when it passes is the page's view model handed to Navigate
 * with a title and subtitle, sometimes alongside a refresh or activation call on that page. All
 * organization pages share the single _organizations view model. Each one first syncs its owner
 * flag from the current membership, then navigates, passes the shell's selected organization and
 * selects a section key. Some page methods are exposed through Nav command wrappers and others
 * directly through RelayCommand.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Refreshes the directory before navigating, so reloading starts as the page is shown. Nothing
    /// happens when RequirePermission returns false.
    /// </summary>
    private void ShowGroupDirectory()
    {
        if (RequirePermission(OrganizationPermission.GroupsView))
        {
            _groupDirectory.Refresh();
            Navigate(_groupDirectory, "Group Directory", "Manage Google Groups");
        }
    }

    private void ShowGroupMembership()
    {
        if (RequirePermission(OrganizationPermission.GroupMembershipView))
        {
            // The returned task is not awaited, so Navigate runs straight after while the groups
            // load.
            _groupMembership.RefreshGroupsAsync();
            Navigate(_groupMembership, "Group Membership", "Manage group members and roles");
        }
    }

    private void ShowGroupSettings()
    {
        if (RequirePermission(OrganizationPermission.GroupSettingsView))
            Navigate(_groupSettings, "Group Settings", "Manage group access and behavior");
    }

    private void ShowGroupBulkMembership()
    {
        // Gated by the CanUseGroupBulk flag rather than a RequirePermission call.
        // ShowBulkGroupMembership below uses the same flag and title but navigates to the
        // _bulkGroupMembership instance.
        if (CanUseGroupBulk)
            Navigate(_groupBulkMembership, "Bulk Group Membership", "Apply reviewed membership changes");
    }

    /// <summary>
    /// Each Nav wrapper exposes a private page method as a generated command, for example
    /// ShowGroupDirectoryNavCommand, and leaves the plain method callable without a command.
    /// </summary>
    [RelayCommand] private void ShowGroupDirectoryNav() => ShowGroupDirectory();
    [RelayCommand] private void ShowGroupMembershipNav() => ShowGroupMembership();
    [RelayCommand] private void ShowGroupSettingsNav() => ShowGroupSettings();
    [RelayCommand] private void ShowGroupBulkMembershipNav() => ShowGroupBulkMembership();

    /// <summary>
    /// The calendar overview is gated by the CanViewCalendar flag, while each calendar sub-page
    /// checks its own permission.
    /// </summary>
    [RelayCommand] private void ShowCalendar() { if (CanViewCalendar) Navigate(_calendar, "Calendar", "Calendar administration tools"); }
    private void ShowCalendarPermissions() { if (RequirePermission(OrganizationPermission.CalendarPermissionsView)) Navigate(_calendarPermissions, "Calendar Permissions", "Manage calendar access control"); }
    private void ShowUserCalendars() { if (RequirePermission(OrganizationPermission.CalendarView)) Navigate(_userCalendars, "User Calendars", "Review calendars available to a user"); }

    private void ShowCalendarResources()
    {
        if (!RequirePermission(OrganizationPermission.CalendarResourcesView)) return;
        Navigate(_calendarResources, "Resource Calendars", "Manage rooms and calendar resources");
        // Activation comes after Navigate here, the reverse of the group directory and membership
        // pages, and its task is not awaited.
        _calendarResources.ActivateAsync();
    }

    private void ShowCalendarEvents() { if (RequirePermission(OrganizationPermission.CalendarEventsView)) Navigate(_calendarEvents, "Event Administration", "Search and remove calendar events"); }

    [RelayCommand] private void ShowCalendarPermissionsNav() => ShowCalendarPermissions();
    [RelayCommand] private void ShowUserCalendarsNav() => ShowUserCalendars();
    [RelayCommand] private void ShowCalendarResourcesNav() => ShowCalendarResources();
    [RelayCommand] private void ShowCalendarEventsNav() => ShowCalendarEvents();
    [RelayCommand] private void ShowDrive() { if (CanViewDrive) Navigate(_drive, "Drive Explorer", "Browse Drive items and manage supported permissions"); }
    [RelayCommand] private void ShowReports() { if (RequirePermission(OrganizationPermission.ViewReports)) Navigate(_reports, "Reports", "Administrative reports"); }
    [RelayCommand] private void ShowBulkTools() { if (RequirePermission(OrganizationPermission.BulkExecute)) Navigate(_bulkTools, "Bulk Tools", "Bulk administration workflow"); }
    [RelayCommand] private void ShowBulkOperations() { if (RequirePermission(OrganizationPermission.BulkExecute)) Navigate(_bulkOperations, "Bulk User Operations", "Review and run bulk user changes"); }
    [RelayCommand]
    private void ShowBulkGroupDelete()
    {
        // Both permissions are required. Because && short-circuits, GroupsChange is checked only
        // once BulkExecute has passed.
        if (RequirePermission(OrganizationPermission.BulkExecute) && RequirePermission(OrganizationPermission.GroupsChange))
            Navigate(_bulkGroupDelete, "Delete groups in bulk", "Verify CSV addresses and delete groups only");
    }

    [RelayCommand]
    private void ShowBulkGroupMembership()
    {
        if (CanUseGroupBulk)
            Navigate(_bulkGroupMembership, "Bulk Group Membership", "Apply reviewed membership changes");
    }

    [RelayCommand]
    private void ShowHistory()
    {
        // Main access and audit visibility must both hold; either one false leaves the current
        // page in place.
        if (!HasMainAccess || !CanViewAudit) return;
        Navigate(_history, "History", "Administrative activity history");
        // The sync and refresh starts only after navigation and runs without being awaited.
        _history.SyncAndRefreshAsync();
    }

    [RelayCommand]
    private void SyncOrganizationOwnerAccess()
    {
        // Compares the role case-insensitively: a role of "owner" or "OWNER" sets the flag to
        // true. A null CurrentMembership gives a null role, so the flag becomes false.
        _organizations.IsCurrentMembershipOwner = string.Equals(CurrentMembership?.Role, "Owner", StringComparison.OrdinalIgnoreCase);
    }

    // The page's grid holds the page's own list, rebuilt on each load, and navigating rebuilds
    // the view, whose grid writes its empty selection back. So once navigated, the page is given
    // its instance with the shell's Id, and the shell's profile only when its list lacks it.
    private void SelectOrganizationOnPage() =>
        _organizations.SelectedOrganization =
            _organizations.Organizations.FirstOrDefault(organization => organization.Id == SelectedOrganization?.Id) ?? SelectedOrganization;

    [RelayCommand]
    private void ShowOrganizations() 
    {
        // ShowOrganizationProfile repeats this sync itself, so this command ends in the same state
        // as the profile command.
        SyncOrganizationOwnerAccess();
        ShowOrganizationProfile();
    }

    [RelayCommand]
    private void ToggleOrganizationsNavigation()
    {
        // Captured before EnsureSidebarVisible so that the branch reflects the sidebar's state on
        // entry.
        bool wasCollapsed = !IsSidebarVisible;
        EnsureSidebarVisible();
        if (wasCollapsed)
        {
            // Opening from a hidden sidebar collapses the tool groups and expands only the
            // organizations group. From a visible sidebar the group's expansion simply toggles.
            CollapseToolNavigationGroups();
            IsOrganizationsNavigationExpanded = true;
        }
        else
        {
            IsOrganizationsNavigationExpanded = !IsOrganizationsNavigationExpanded;
        }
    }

    [RelayCommand]
    private void ShowOrganizationProfile()
    {
        SyncOrganizationOwnerAccess();
        // Auditors and users with no current membership never reach the profile, even with main
        // access.
        if (!HasMainAccess || CurrentMembership == null || IsAuditor) return;
        // Every organization page hands the current selection to the shared organizations view
        // model once navigated. All these pages navigate to the same _organizations instance and
        // differ only in the section they select.
        Navigate(_organizations, "Organization", "Organization profile and connector configuration");
        SelectOrganizationOnPage();
        _organizations.SelectSection("Organization");
        // The refresh starts after the section is selected and is not awaited.
        _organizations.RefreshAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationManagementGroups()
    {
        SyncOrganizationOwnerAccess();
        if (!HasMainAccess || !CanViewManagementGroups) return;
        // Returns before navigating when the shell has no selected organization, so the page is
        // never shown without one.
        if (SelectedOrganization == null) return;
        Navigate(_organizations, "Management Groups", "WAT governance groups, heads, administrators, and members");
        SelectOrganizationOnPage();
        // The section key OrganizationalUnits is what this Management Groups page selects.
        _organizations.SelectSection("OrganizationalUnits");
        // Awaited, so the generated async command stays running until the section has loaded. By
        // default it cannot be started again during that time.
        await _organizations.LoadCurrentGovernanceSectionAsync();
    }

    [RelayCommand]
    private void ShowOrganizationCoreIntegration()
    {
        SyncOrganizationOwnerAccess();
        if (!HasMainAccess || !CanViewOrganizationOwnerPages) return;
        Navigate(_organizations, "Core Integration", "Core connection, directory publication, and synchronization scope");
        SelectOrganizationOnPage();
        // Only selects the section; no data load is triggered from here.
        _organizations.SelectSection("CoreIntegration");
    }

    [RelayCommand]
    private async Task ShowOrganizationCoreAutomation()
    {
        SyncOrganizationOwnerAccess();
        if (!HasMainAccess || !CanViewOrganizationOwnerPages) return;
        Navigate(_organizations, "Core Automation", "Execution policy for operations requested by Core");
        SelectOrganizationOnPage();
        _organizations.SelectSection("CoreAutomation");
        // The automation settings load is awaited after the section is selected.
        await _organizations.RefreshCoreAutomationSettingsAsync();
    }

    [RelayCommand]
    private void ShowOrganizationAccountActionCenter()
    {
        SyncOrganizationOwnerAccess();
        if (!HasMainAccess || !CanViewAccountActionCenter) return;
        Navigate(_organizations, "Action Center", "Lifecycle deadlines and accounts pending administrative deactivation");
        SelectOrganizationOnPage();
        _organizations.SelectSection("AccountActionCenter");
        // Unlike its awaited neighbours, this refresh is started without awaiting.
        _organizations.RefreshAccountActionCenterAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationGenericIds()
    {
        SyncOrganizationOwnerAccess();
        if (!HasMainAccess || !CanViewGenericIds) return;
        // Like Management Groups, this page requires a selected organization in the shell.
        if (SelectedOrganization == null) return;
        Navigate(_organizations, "Generic IDs", "Generic account purpose, ownership, validation, and optional shutdown governance");
        SelectOrganizationOnPage();
        _organizations.SelectSection("GenericIds");
        await _organizations.LoadCurrentGovernanceSectionAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationFreelancers()
    {
        SyncOrganizationOwnerAccess();
        if (!HasMainAccess || !CanViewFreelancers) return;
        // Same selected-organization precondition as the Generic IDs page.
        if (SelectedOrganization == null) return;
        Navigate(_organizations, "Freelancers", "Freelancer PM/PMO ownership and deactivation governance");
        SelectOrganizationOnPage();
        _organizations.SelectSection("Freelancers");
        await _organizations.LoadCurrentGovernanceSectionAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationConnectionTest()
    {
        SyncOrganizationOwnerAccess();
        // Needs main access, a current membership and the diagnostics flag. The section is
        // selected without loading anything.
        if (!HasMainAccess || CurrentMembership == null || !CanViewConnectionDiagnostics) return;
        Navigate(_organizations, "Connection Test", "Connector status and diagnostics");
        SelectOrganizationOnPage();
        _organizations.SelectSection("ConnectionTest");
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ShowOrganizationNotifications()
    {
        SyncOrganizationOwnerAccess();
        // Gated only by the owner-pages flag.
        if (!CanViewOrganizationOwnerPages) return;
        // The organizations refresh is awaited before Navigate, so its data is loaded before the
        // page switch.
        await _organizations.RefreshAsync();
        Navigate(_organizations, "Notifications", "Owner-only organization notifications");
        SelectOrganizationOnPage();
        _organizations.SelectSection("Notifications");
        // The notifications load runs only if the view model reports the Notifications section as
        // active after selection.
        if (!_organizations.IsNotificationsSection) return;
        await _organizations.RefreshNotificationsSectionAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationLicense()
    {
        SyncOrganizationOwnerAccess();
        if (!CanViewOrganizationOwnerPages) return;
        Navigate(_organizations, "License", "Owner-only organization license details");
        SelectOrganizationOnPage();
        // Selects the License section with no data load.
        _organizations.SelectSection("License");
        if (!_organizations.IsLicenseSection) return;
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void ShowOrganizationMembers()
    { 
        // Member management goes to its own view model rather than to the shared organizations
        // one.
        if (!RequirePermission(OrganizationPermission.ManageMembers)) return;
        // The refresh starts before navigation and is not awaited.
        _organizationMembers.RefreshAsync();
        Navigate(_organizationMembers, "Organization Members", "Owner-only member management");
    }

    [RelayCommand]
    private void ShowLicenseManagement()
    {
        // A missing License Admin flag shows an access-denied dialog instead of calling
        // RequirePermission. The dialog is not awaited, so the method returns at once.
        if (!IsLicenseAdmin) { DialogService.ShowAsync("Access denied", "License Admin access is required."); return; }
        _licenseManagement.RefreshAsync();
        Navigate(_licenseManagement, "License Management", "Platform licensing administration");
    }

    [RelayCommand]
    private void ShowSettings()
    {
        // Settings has no permission gate. Its organization list refresh starts without awaiting,
        // before navigation.
        _settings.RefreshOrganizationsAsync();
        Navigate(_settings, "Settings", "Application settings");
    }
}

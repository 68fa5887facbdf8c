/*
 * Builds the shell's navigation model and switches the content area's busy state for
 * MainViewModel. BuildShellEntries registers each module header and its pages as
 * ShellNavigationEntry objects. Each entry carries a command and two predicates that read
 * view-model flags when they are invoked. It then gives every header a submenu of the pages in the
 * same module. BeginContentProcessing and EndContentProcessing are meant to be used as a pair:
 * Begin turns on a non-blocking busy state with a message, and End turns it off and resets the
 * message and progress fields to their idle values.
 */
using System.Linq;
using CommunityToolkit.Mvvm.Input;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns a new list on every call, with new RelayCommand instances for the toggling and bulk
    /// entries. The order of the Add calls is the list order and, because Where keeps source order,
    /// it is also the order of the items inside each submenu.
    /// </summary>
    private System.Collections.Generic.List<WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry> BuildShellEntries()
    {
        var entries = new System.Collections.Generic.List<WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry>();

        // Closes over entries, so calls append in sequence. canExecute and isSelected are stored
        // as delegates that capture this, so each later call reads the flags' current values
        // instead of their values at build time. isModule marks a header row; footer is passed as
        // true only for the Organization and Settings headers.
        void Add(string module, string item, string iconPath, System.Windows.Input.ICommand? command, System.Func<bool> canExecute, System.Func<bool> isSelected, bool isModule = false, bool footer = false)
            => entries.Add(new WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry(module, item, iconPath, command, canExecute, isSelected, isModule, footer));

        // The Home header can always run. It counts as selected on either the dashboard or the
        // organization home page, and the Organization header also counts the organization home
        // page, so both headers can show as selected at once.
        Add("Home", "Home", "M3 10 L12 3 21 10 M5 9 V21 H10 V14 H14 V21 H19 V9", ShowDashboardCommand, () => true, () => IsDashboardPage || IsOrganizationHomePage, isModule: true);
        // Runs the same dashboard command as the header, but unlike the header it is gated on
        // HasMakeAvailable.
        Add("Home", "Overview", "M3 10 L12 3 21 10 M5 9 V21 H10 V14 H14 V21 H19 V9", ShowDashboardCommand, () => HasMakeAvailable, () => IsDashboardPage);
        Add("Home", "Action Center", "M3 10 L12 3 21 10 M5 9 V21 H10 V14 H14 V21 H19 V9", ShowOrganizationAccountActionCenterCommand, () => true, () => IsOrganizationHomePage);

        // This header runs ToggleUsersNavigation instead of navigating, and it stays selected
        // while that navigation is open or any of its four pages is shown. It can run when any one
        // of three flags is set, while each item below checks its own flag; for example, Employees
        // needs HasMakeAvailable.
        Add("Users", "Users", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", new RelayCommand(ToggleUsersNavigation), () => HasMakeAvailable || HasEnterpriseTasksAvailable || HasReportAvailable, () => IsUsersNavOpen || IsUsersPage || IsFreelancersPage || IsGenericIdsPage || IsSensitiveUsersPage, isModule: true);
        Add("Users", "Employees", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowUsersCommand, () => HasMakeAvailable, () => IsUsersPage, isModule: false);
        Add("Users", "Freelancers", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationFreelancersCommand, () => HasEnterpriseTasksAvailable, () => IsFreelancersPage, isModule: false);
        Add("Users", "Generic IDs", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationGenericIdsCommand, () => HasEnterpriseTasksAvailable, () => IsGenericIdsPage, isModule: false);
        Add("Users", "Sensitive Users", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowSensitiveUsersCommand, () => HasMakeAvailable || HasEnterpriseTasksAvailable, () => IsSensitiveUsersPage, isModule: false);

        // Every Directory Sync entry is gated by the same restriction flag, so the whole module is
        // enabled or disabled together. The header and the Overview item run the same overview
        // command, and the header is selected for any of seven pages.
        Add("Directory Sync", "Directory Sync", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowDirectorySyncOverviewCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncOverviewPage || IsDirectorySyncCompareDocsPage || IsDirectorySyncUsersPage || IsDirectorySyncContactsPage || IsDirectorySyncNeverSyncPage || IsDirectorySyncHistoryPage || IsDirectorySyncSettingsPage, isModule: true);
        Add("Directory Sync", "Overview", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowDirectorySyncOverviewCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncOverviewPage, isModule: false);
        Add("Directory Sync", "Compare & Sync", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowDirectorySyncCompareCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncCompareDocsPage, isModule: false);
        // Icon path markup is chosen per entry, not per module: this item and Shared Contacts use
        // the people icon, and Sync History and Settings use the chart and gear icons that appear
        // in other modules.
        Add("Directory Sync", "Users", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowDirectorySyncUsersCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncUsersPage, isModule: false);
        Add("Directory Sync", "Shared Contacts", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowDirectorySyncContactsCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncContactsPage, isModule: false);
        Add("Directory Sync", "Never Sync", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowDirectorySyncNeverSyncCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncNeverSyncPage, isModule: false);
        Add("Directory Sync", "Sync History", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowDirectorySyncHistoryCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncHistoryPage, isModule: false);
        Add("Directory Sync", "Settings", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowDirectorySyncSettingsCommand, () => !IsDirectorySyncAccessRestricted, () => IsDirectorySyncSettingsPage, isModule: false);

        // The header's selection also includes IsGmailSettingsPage, which has no item of its own
        // in this list, so that page highlights only the header.
        Add("Gmail", "Gmail", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailCommand, () => !IsGmailAccessRestricted, () => IsGmailSettingsPage || IsGmailDelegatesPage || IsGmailArchivePage || IsGmailVacationPage || IsGmailForwardingPage || IsGmailSendAsPage || IsGmailSignaturePage || IsGmailPopImapPage || IsGmailFiltersPage, isModule: true);
        Add("Gmail", "Delegation", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailDelegationNavCommand, () => !IsGmailAccessRestricted, () => IsGmailDelegatesPage, isModule: false);
        Add("Gmail", "Vacation / Auto Reply", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailVacationNavCommand, () => !IsGmailAccessRestricted, () => IsGmailVacationPage, isModule: false);
        Add("Gmail", "Forwarding", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailForwardingNavCommand, () => !IsGmailAccessRestricted, () => IsGmailForwardingPage, isModule: false);
        Add("Gmail", "Send-As", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailSendAsNavCommand, () => !IsGmailAccessRestricted, () => IsGmailSendAsPage, isModule: false);
        Add("Gmail", "Signatures", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailSignatureNavCommand, () => !IsGmailAccessRestricted, () => IsGmailSignaturePage, isModule: false);
        Add("Gmail", "Filters", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailFiltersNavCommand, () => !IsGmailAccessRestricted, () => IsGmailFiltersPage, isModule: false);
        Add("Gmail", "POP / IMAP", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailProtocolsNavCommand, () => !IsGmailAccessRestricted, () => IsGmailPopImapPage, isModule: false);
        Add("Gmail", "Email Archive", "M3 5 H21 V19 H3 Z M3 6 L12 13 21 6", ShowGmailArchiveNavCommand, () => !IsGmailAccessRestricted, () => IsGmailArchivePage, isModule: false);

        // Toggles like the Users header, but its isSelected has no open-state flag, so it
        // highlights only while one of its four pages is shown.
        Add("Groups", "Groups", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", new RelayCommand(ToggleGroupsNavigation), () => HasGroupAvailable, () => IsGroupDirectoryPage || IsGroupMembershipPage || IsGroupSettingsPage || IsGroupBulkMembershipPage, isModule: true);
        Add("Groups", "Directory", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", ShowGroupDirectoryNavCommand, () => HasGroupAvailable, () => IsGroupDirectoryPage, isModule: false);
        Add("Groups", "Membership", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", ShowGroupMembershipNavCommand, () => HasGroupAvailable, () => IsGroupMembershipPage, isModule: false);
        Add("Groups", "Settings", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", ShowGroupSettingsNavCommand, () => HasGroupAvailable, () => IsGroupSettingsPage, isModule: false);
        Add("Groups", "Bulk Membership", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", ShowGroupBulkMembershipNavCommand, () => HasGroupAvailable, () => IsGroupBulkMembershipPage, isModule: false);

        Add("Calendar", "Calendar", "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17", ShowCalendarCommand, () => !IsCalendarAccessRestricted, () => IsCalendarPermissionsPage || IsUserCalendarsPage || IsCalendarResourcesPage || IsCalendarEventsPage, isModule: true);
        Add("Calendar", "Permissions", "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17", ShowCalendarPermissionsNavCommand, () => !IsCalendarAccessRestricted, () => IsCalendarPermissionsPage, isModule: false);
        Add("Calendar", "User Calendars", "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17", ShowUserCalendarsNavCommand, () => !IsCalendarAccessRestricted, () => IsUserCalendarsPage, isModule: false);
        Add("Calendar", "Resource Calendars", "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17", ShowCalendarResourcesNavCommand, () => !IsCalendarAccessRestricted, () => IsCalendarResourcesPage, isModule: false);
        Add("Calendar", "Event Administration", "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17", ShowCalendarEventsNavCommand, () => !IsCalendarAccessRestricted, () => IsCalendarEventsPage, isModule: false);

        // No other entry has the module name Drive, so this header ends up with an empty submenu.
        Add("Drive", "Drive", "M3 7 H10 L12 10 H21 V21 H3 Z M3 7 V4 H10 L12 7 H21 V10", ShowDriveCommand, () => !IsDriveAccessRestricted, () => IsDrivePage, isModule: true);

        // The header is selected only on the reports, history and bulk tools pages, so the three
        // bulk items below do not highlight it. They wrap methods in new RelayCommand objects and
        // use the Groups and Users icons.
        Add("Reports", "Reports", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", new RelayCommand(ToggleReportsNavigation), () => CanOpenReportsModule, () => IsReportsPage || IsHistoryPage || IsBulkToolsPage, isModule: true);
        Add("Reports", "Reports overview", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowReportsCommand, () => CanOpenReportsModule, () => IsReportsPage, isModule: false);
        // Within Reports, each item checks its own availability flag, separate from the header's
        // CanOpenReportsModule.
        Add("Reports", "Audit History", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowHistoryCommand, () => HasReportAvailable, () => IsHistoryPage, isModule: false);
        Add("Reports", "Bulk Tools", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowBulkToolsCommand, () => HasMakeAvailable, () => IsBulkToolsPage, isModule: false);
        Add("Reports", "Delete groups", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", new RelayCommand(ShowBulkGroupDelete), () => HasEnterpriseTasksAvailable, () => IsBulkGroupDeletePage, isModule: false);
        Add("Reports", "User operations", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", new RelayCommand(ShowBulkOperations), () => HasEnterpriseTasksAvailable, () => IsBulkOperationsPage, isModule: false);
        Add("Reports", "Group membership", "M8 3 H21 V14 H17 L13 18 V14 H8 Z M3 8 V21 H10", new RelayCommand(ShowBulkGroupMembership), () => HasEnterpriseTasksAvailable, () => IsBulkGroupMembershipPage, isModule: false);

        // The Organization header sits in the footer. Among its items, only Administrators uses
        // CanOpenOrganizationMembers; the rest use CanOpenOrganizationProfile.
        Add("Organization", "Organization", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationProfileCommand, () => CanOpenOrganizationProfile, () => IsOrganizationProfilePage || IsOrganizationHomePage, isModule: true, footer: true);
        Add("Organization", "Overview", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationProfileCommand, () => CanOpenOrganizationProfile, () => IsOrganizationProfilePage, isModule: false);
        Add("Organization", "Management Groups", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationManagementGroupsCommand, () => CanOpenOrganizationProfile, () => IsOrganizationManagementGroupsPage, isModule: false);
        Add("Organization", "Core Integration", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationCoreIntegrationCommand, () => CanOpenOrganizationProfile, () => IsOrganizationCoreIntegrationPage, isModule: false);
        Add("Organization", "Core Automation", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationCoreAutomationCommand, () => CanOpenOrganizationProfile, () => IsOrganizationCoreAutomationPage, isModule: false);
        Add("Organization", "Connection Test", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationConnectionTestCommand, () => CanOpenOrganizationProfile, () => IsOrganizationConnectionTestPage, isModule: false);
        Add("Organization", "Administrators", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationMembersCommand, () => CanOpenOrganizationMembers, () => IsOrganizationMembersPage, isModule: false);
        Add("Organization", "Notifications", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationNotificationsCommand, () => CanOpenOrganizationProfile, () => IsOrganizationNotificationsPage, isModule: false);
        Add("Organization", "License", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationLicenseCommand, () => CanOpenOrganizationProfile, () => IsOrganizationLicensePage, isModule: false);

        // A footer header with no items of its own, so its submenu is empty.
        Add("Settings", "Settings", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowSettingsCommand, () => CanOpenSettings, () => IsSettingsPage || IsGeneralSettingsPage, isModule: true, footer: true);

        // The Licensing header and all of its items depend on IsLicenseAdmin alone. The items
        // leave isModule at its default of false, which makes them submenu candidates.
        Add("Licensing", "Licensing", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingOverviewCommand, () => IsLicenseAdmin, () => IsLicensingRootPage || IsLicensingSectionPage, isModule: true);
        Add("Licensing", "Overview", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingOverviewCommand, () => IsLicenseAdmin, () => IsLicensingRootPage);
        Add("Licensing", "License Admins", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingAdminsCommand, () => IsLicenseAdmin, () => IsLicensingAdminsPage);
        Add("Licensing", "Products", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingProductsCommand, () => IsLicenseAdmin, () => IsLicensingProductsPage);
        Add("Licensing", "Plans / SKUs", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingPlansCommand, () => IsLicenseAdmin, () => IsLicensingPlansPage);
        Add("Licensing", "Licenses", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingLicensesCommand, () => IsLicenseAdmin, () => IsLicensingLicensesPage);
        Add("Licensing", "Organizations", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingOrganizationsCommand, () => IsLicenseAdmin, () => IsLicensingOrganizationsPage);
        Add("Licensing", "Inquiries", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingInquiriesCommand, () => IsLicenseAdmin, () => IsLicensingInquiriesPage);
        Add("Licensing", "Feedback", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingFeedbackCommand, () => IsLicenseAdmin, () => IsLicensingFeedbackPage);
        Add("Licensing", "Terms", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowLicensingTermsCommand, () => IsLicenseAdmin, () => IsLicensingTermsPage);

        // A second module entry named Organization. The loop runs once per header, so this entry
        // gets the same Organization items as the footer header, with itself placed first. Neither
        // header appears in the other's submenu, because module entries are filtered out of
        // children.
        Add("Organization", "Connection", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowOrganizationConnectionTestCommand, () => CanOpenOrganizationProfile, () => IsOrganizationConnectionTestPage, isModule: true);

        // Where is evaluated lazily over entries, and nothing is added to entries during the loop,
        // so enumerating it again inside the body is valid.
        foreach (var parent in entries.Where(entry => entry.IsModule))
        {
            // Matches module names ignoring case and keeps only entries that report IsPrimaryList
            // and are not headers. For example, the Calendar header yields Permissions, User
            // Calendars, Resource Calendars and Event Administration, provided all four report
            // IsPrimaryList. ToArray fixes that set before the prepend.
            var children = entries.Where(entry => entry.IsPrimaryList && !entry.IsModule && string.Equals(entry.Module, parent.Module, System.StringComparison.OrdinalIgnoreCase)).ToArray();

            // only for expandable module, add the parent entry as the first child item
            if (children.Length > 0 && !children.Any(entry => entry.IsModule))
            {
                // The header becomes the first row, so Calendar's submenu would be Calendar
                // followed by its four pages. A module with no matching items, such as Drive or
                // Settings, skips this step.
                children = new[] { parent }.Concat(children).ToArray();
            }

            // Called for every header, including those with an empty array.
            parent.ConfigureSubmenu(children);
        }

        return entries;
    }

    /// <summary>
    /// A null, empty or whitespace message becomes "Working..."; any other message is trimmed, so "
    /// Syncing users " becomes "Syncing users". This always selects the non-blocking mode. Progress
    /// fields are left as they are, because EndContentProcessing is what clears them.
    /// </summary>
    public void BeginContentProcessing(string message)
    {
        ProcessingMessage = string.IsNullOrWhiteSpace(message) ? "Working..." : message.Trim();
        IsContentProcessingBlocking = false;
        IsContentProcessingNonBlocking = true;
        // Set after the message and mode, so anything reacting to this flag's change reads the
        // values already updated above.
        IsContentProcessing = true;
    }

    /// <summary>
    /// Keeps no count of Begin calls: one End clears the busy state even if Begin ran several
    /// times. The message goes back to the same default Begin uses.
    /// </summary>
    public void EndContentProcessing()
    {
        // The busy flag is cleared before the mode flags.
        IsContentProcessing = false;
        IsContentProcessingBlocking = false;
        IsContentProcessingNonBlocking = false;
        ProcessingMessage = "Working...";
        // Clears progress to zero and empty text so the next run does not start by showing stale
        // progress from this one.
        HasProcessingProgress = false;
        ProcessingProgressPercentage = 0;
        ProcessingProgressEmail = string.Empty;
        ProcessingProgressCount = string.Empty;
        ProcessingProgressPercentText = string.Empty;
    }
}

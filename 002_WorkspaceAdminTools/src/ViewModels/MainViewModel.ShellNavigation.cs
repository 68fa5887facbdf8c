/*
 * Builds the shell's sidebar as a flat, ordered list of navigation entries, then links each
 * section's top-level entry to the other entries of that section as its submenu. A local helper
 * appends each entry and swaps in a fixed icon for some sub-entries. It wraps the caller's
 * permission and page-state checks in lambdas that read the view model's current properties
 * whenever they are invoked. Three local launcher methods give a section's top-level entry a
 * command that opens the first page the user is permitted to see. Each call returns a new list
 * with new entry objects and new launcher commands.
 */
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Navigation;
using WorkspaceAdminTools.Services.Authorization;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public List<ShellNavigationEntry> BuildShellNavigation()
    {
        var entries = new List<ShellNavigationEntry>();
        // Appends one entry to the list. Primary entries are section headers, and every other
        // entry becomes a submenu item of the primary with the same section string. Because the
        // lambdas capture this view model rather than copying values, they report current
        // permission and page state each time they are invoked.
        void Sidebar(string section, string title, string icon, ICommand command,
            Func<bool> allowed, Func<bool> active, bool primary = false, bool pinned = false)
        {
            // Primary entries always keep the icon string passed by the caller; the lookup below
            // applies only to sub-entries.
            if (!primary)
            {
                // A matching section and title pair overrides the icon argument, so for those
                // calls the passed string is ignored. For example, the Groups/Directory call's
                // icon is replaced by this arm's string. Pairs with no arm, such as Directory
                // Sync/Settings or Gmail/Send As, fall through to the discard arm and keep their
                // argument.
                icon = section switch
                {
                    "Groups" when title == "Directory" => "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21",
                    "Groups" when title == "Membership" => "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20",
                    "Groups" when title == "Settings" => "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12",
                    "Groups" when title == "Bulk Membership" => "M4 7 H20 L16 3 M20 17 H4 L8 21",
                    "Gmail" when title == "Delegation" => "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20",
                    "Gmail" when title == "Vacation / Auto Reply" => "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17",
                    "Gmail" when title == "Forwarding" => "M4 7 H20 L16 3 M20 17 H4 L8 21",
                    "Gmail" when title == "Signatures" => "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10",
                    "Gmail" when title == "Filters" => "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12",
                    "Gmail" when title == "Email Archive" => "M3 7 H10 L12 10 H21 V21 H3 Z M3 7 V4 H10 L12 7 H21 V10",
                    "Calendar" when title == "Permissions" => "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12",
                    "Calendar" when title == "Resource Calendars" => "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21",
                    "Calendar" when title == "Event Administration" => "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10",
                    _ => icon
                };
            }
            // The first lambda combines the global HasMainAccess gate with the entry's own check,
            // so no entry qualifies without main access. The second lambda, shared by all entries,
            // reads IsSidebarVisible. The last lambda returns active() for a sub-entry but a fixed
            // per-section page check for a primary. For example, the Users primary's active check
            // is IsAccountsActive, yet this lambda yields IsUsersActive. The Gmail, Groups and
            // Calendar primaries compare the current page by reference with their hub view models.
            // Sections with no arm, such as Administration and Support, fall back to active().
            entries.Add(new ShellNavigationEntry(
                section,
                title,
                icon,
                command,
                () => HasMainAccess && allowed(),
                active,
                () => IsSidebarVisible,
                primary,
                pinned,
                () => !primary ? active() : section switch
                {
                    "Home" => IsDashboardActive,
                    "Users" => IsUsersActive,
                    "Directory Sync" => IsDirectorySyncOverviewActive,
                    "Gmail" => ReferenceEquals(Navigation.CurrentPage, _gmailHub),
                    "Groups" => ReferenceEquals(Navigation.CurrentPage, _groups),
                    "Calendar" => ReferenceEquals(Navigation.CurrentPage, _calendar),
                    "Drive" => IsDriveActive,
                    "Reports" => IsReportsActive,
                    "Organization" => IsOrganizationProfileActive,
                    "Licensing" => IsLicensingOverviewActive,
                    _ => active(),
                }));
        }

        // The Home primary and the Dashboard sub-entry run the same command. They differ in their
        // active checks: IsHomeActive here and IsDashboardActive on the next line.
        Sidebar("Home", "Home", "M3 11L12 3L21 11M6 10V20H10V14H14V20H18V10", ShowDashboardCommand, () => HasOrganizationAccess, () => IsHomeActive, primary: true);
        Sidebar("Home", "Dashboard", "M3 13H9V3H3V13ZM3 21H9V15H3V21ZM13 21H21V11H13V21ZM13 3V9H21V3H13Z", ShowDashboardCommand, () => HasOrganizationAccess, () => IsDashboardActive);
        Sidebar("Home", "Account Action Center", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowOrganizationAccountActionCenterCommand, () => CanViewAccountActionCenter, () => IsOrganizationAccountActionCenterActive);
        // Opens the first people page in this order: users, freelancers, generic IDs, sensitive
        // accounts. If none of the four checks passes, it does nothing.
        void ShowWorkspacePeople()
        {
            if (CanViewUsers) ShowUsersCommand.Execute(null);
            else if (CanViewFreelancers) ShowOrganizationFreelancersCommand.Execute(null);
            else if (CanViewGenericIds) ShowOrganizationGenericIdsCommand.Execute(null);
            else if (CanViewSensitiveUsers) ShowSensitiveUsersCommand.Execute(null);
        }
        // This entry's gate uses CanViewAccounts || CanViewSensitiveUsers. The launcher above
        // checks four other properties, so the gate and the launcher branches are separate
        // conditions.
        Sidebar("Users", "Workspace People", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", new RelayCommand(ShowWorkspacePeople), () => CanViewAccounts || CanViewSensitiveUsers, () => IsAccountsActive, primary: true);
        Sidebar("Users", "Users", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowUsersCommand, () => CanViewUsers, () => IsUsersActive);
        Sidebar("Users", "Freelancers", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationFreelancersCommand, () => CanViewFreelancers, () => IsOrganizationFreelancersActive);
        Sidebar("Users", "Generic IDs", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowOrganizationGenericIdsCommand, () => CanViewGenericIds, () => IsOrganizationGenericIdsActive);
        Sidebar("Users", "Sensitive Accounts", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowSensitiveUsersCommand, () => CanViewSensitiveUsers, () => IsSensitiveUsersActive);
        // This entry reuses the CanViewUsers gate of the Users entry, so both appear and disappear
        // together.
        Sidebar("Users", "Ixmelix", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowIxmelixCommand, () => CanViewUsers, () => IsIxmelixActive);
        Sidebar("Directory Sync", "Universal Directory", "M3 5 H21 V21 H3 Z M3 8 H21 M7 12 H17 M7 15 H17 M7 18 H12", ShowDirectorySyncOverviewCommand, () => CanUseDirectorySync, () => IsDirectorySyncActive, primary: true);
        Sidebar("Directory Sync", "Overview", "M3 3 H21 V21 H3 Z M7 7 H17 M7 11 H17 M7 15 H13", ShowDirectorySyncOverviewCommand, () => CanUseDirectorySync, () => IsDirectorySyncOverviewActive);
        Sidebar("Directory Sync", "Compare Directory", "M4 7 H20 M4 12 H20 M4 17 H20 M8 4 L4 7 8 10 M8 14 L4 17 8 20", ShowDirectorySyncCompareCommand, () => CanRunDirectorySync, () => IsDirectorySyncCompareActive);
        Sidebar("Directory Sync", "Users", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowDirectorySyncUsersCommand, () => CanUseDirectorySync, () => IsDirectorySyncUsersActive);
        Sidebar("Directory Sync", "Contacts", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowDirectorySyncContactsCommand, () => CanUseDirectorySync, () => IsDirectorySyncContactsActive);
        Sidebar("Directory Sync", "Never Sync", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowDirectorySyncNeverSyncCommand, () => CanConfigureDirectorySync, () => IsDirectorySyncNeverSyncActive);
        Sidebar("Directory Sync", "History", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowDirectorySyncHistoryCommand, () => CanUseDirectorySync, () => IsDirectorySyncHistoryActive);
        Sidebar("Directory Sync", "Settings", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowDirectorySyncSettingsCommand, () => CanConfigureDirectorySync, () => IsDirectorySyncSettingsActive);
        Sidebar("Gmail", "Gmail", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowGmailCommand, () => CanViewGmail, () => IsGmailActive, primary: true);
        Sidebar("Gmail", "Delegation", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowGmailDelegationNavCommand, () => CanViewGmailDelegation, () => IsGmailDelegationActive);
        Sidebar("Gmail", "Vacation / Auto Reply", "M3 5 H21 V21 H3 Z M7 2 V8 M17 2 V8 M3 11 H21 M7 15 H10 M14 15 H17", ShowGmailVacationNavCommand, () => CanViewGmailVacation, () => IsGmailVacationActive);
        Sidebar("Gmail", "Forwarding", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowGmailForwardingNavCommand, () => CanViewGmailForwarding, () => IsGmailForwardingActive);
        Sidebar("Gmail", "Send As", "M3 5 H21 V19 H3 Z M3 5 L12 13 21 5", ShowGmailSendAsNavCommand, () => CanViewGmailSendAs, () => IsGmailSendAsActive);
        Sidebar("Gmail", "Signatures", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowGmailSignatureNavCommand, () => CanViewGmailSignature, () => IsGmailSignatureActive);
        Sidebar("Gmail", "Filters", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowGmailFiltersNavCommand, () => CanViewGmailFilters, () => IsGmailFiltersActive);
        Sidebar("Gmail", "Protocols", "M3 7 H21 M3 12 H21 M3 17 H21 M8 4 V20 M16 4 V20", ShowGmailProtocolsNavCommand, () => CanViewGmailProtocols, () => IsGmailProtocolsActive);
        Sidebar("Gmail", "Email Archive", "M3 7 H10 L12 10 H21 V21 H3 Z M3 7 V4 H10 L12 7 H21 V10", ShowGmailArchiveNavCommand, () => CanViewGmailArchive, () => IsGmailArchiveActive);
        // Prefers the group hub and falls back to the bulk membership page. The entry's gate below
        // is exactly CanViewGroups || CanUseGroupBulk, so whenever that gate passes, one branch
        // runs.
        void ShowGroupsEntry()
        {
            if (CanViewGroups) ShowGroupsCommand.Execute(null);
            else if (CanUseGroupBulk) ShowGroupBulkMembershipNavCommand.Execute(null);
        }
        Sidebar("Groups", "Groups", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", new RelayCommand(ShowGroupsEntry), () => CanViewGroups || CanUseGroupBulk, () => IsGroupsActive, primary: true);
        Sidebar("Groups", "Directory", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowGroupDirectoryNavCommand, () => CanViewGroupDirectory, () => IsGroupDirectoryActive);
        Sidebar("Groups", "Membership", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowGroupMembershipNavCommand, () => CanViewGroupMembership, () => IsGroupMembershipActive);
        Sidebar("Groups", "Settings", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowGroupSettingsNavCommand, () => CanViewGroupSettings, () => IsGroupSettingsActive);
        Sidebar("Groups", "Bulk Membership", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowGroupBulkMembershipNavCommand, () => CanUseGroupBulk, () => IsGroupBulkMembershipActive);
        Sidebar("Calendar", "Calendar", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowCalendarCommand, () => CanViewCalendar, () => IsCalendarActive, primary: true);
        Sidebar("Calendar", "Permissions", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowCalendarPermissionsNavCommand, () => CanViewCalendarPermissions, () => IsCalendarPermissionsActive);
        Sidebar("Calendar", "Users", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowUserCalendarsNavCommand, () => CanViewUserCalendars, () => IsUserCalendarsActive);
        // This entry needs both the permission and the calendar view model's ShowResourceCalendars
        // flag. Changing that flag alone hides the entry.
        Sidebar("Calendar", "Resource Calendars", "M5 21 V3 H19 V21 M2 21 H22 M9 7 H10 M14 7 H15 M9 11 H10 M14 11 H15 M10 21 V16 H14 V21", ShowCalendarResourcesNavCommand, () => CanViewCalendarResources && _calendar.ShowResourceCalendars, () => IsCalendarResourcesActive);
        Sidebar("Calendar", "Event Administration", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowCalendarEventsNavCommand, () => CanViewCalendarEvents, () => IsCalendarEventsActive);
        Sidebar("Drive", "Drive", "M3 17H9L12 7H6M21 17H15L18 7H24M9 17H15L18 7H12M3 17L6 7M21 17L18 7M9 17L12 7M15 17L18 7", ShowDriveCommand, () => CanViewDrive, () => IsDriveActive, primary: true);

        // Tries reports, then the audit history, then bulk tools. The gate below is the OR of the
        // same three checks, so one branch runs whenever that gate passes.
        void ShowAdministrationEntry()
        {
            if (CanViewReports) ShowReportsCommand.Execute(null);
            else if (CanViewAudit) ShowHistoryCommand.Execute(null);
            else if (CanViewBulkTools) ShowBulkToolsCommand.Execute(null);
        }
        // The Administration submenu holds only Reports and History. The bulk entries that follow
        // use the section string "Bulk Tools", which no primary entry has, so the final loop
        // attaches them to no submenu.
        Sidebar("Administration", "Administration", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", new RelayCommand(ShowAdministrationEntry), () => CanViewReports || CanViewAudit || CanViewBulkTools, () => IsAdministrationActive, primary: true);
        Sidebar("Administration", "Reports", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowReportsCommand, () => CanViewReports, () => IsReportsActive);
        Sidebar("Administration", "History", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowHistoryCommand, () => CanViewAudit, () => IsHistoryActive);
        // Bulk Tools entries decide their active state by comparing the current page by reference
        // with their own view model instances.
        Sidebar("Bulk Tools", "Bulk Update & Reset", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowBulkToolsCommand, () => CanViewBulkTools, () => ReferenceEquals(Navigation.CurrentPage, _bulkTools));
        // Beyond the bulk tools gate, this entry also asks the permission service for the active
        // GroupsChange permission. It can therefore be hidden while its sibling bulk entries are
        // shown.
        Sidebar("Bulk Tools", "Group Delete", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowBulkGroupDeleteCommand, () => CanViewBulkTools && OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange), () => ReferenceEquals(Navigation.CurrentPage, _bulkGroupDelete));
        Sidebar("Bulk Tools", "More Tools", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowBulkOperationsCommand, () => CanViewBulkTools, () => ReferenceEquals(Navigation.CurrentPage, _bulkOperations));
        Sidebar("Bulk Tools", "Bulk Group Membership", "M4 7 H20 L16 3 M20 17 H4 L8 21", ShowBulkGroupMembershipCommand, () => CanUseGroupBulk, () => ReferenceEquals(Navigation.CurrentPage, _bulkGroupMembership));
        // The primary stays active on the Members page too, but the per-section lambda in Sidebar
        // uses IsOrganizationProfileActive for the Organization primary instead.
        Sidebar("Organization", "Organizations", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationsCommand, () => IsOperationalNavigationVisible, () => IsOrganizationsActive || IsOrganizationMembersActive, primary: true);
        Sidebar("Organization", "Profile", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationProfileCommand, () => IsOperationalNavigationVisible, () => IsOrganizationProfileActive);
        Sidebar("Organization", "Management Groups", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationManagementGroupsCommand, () => CanViewManagementGroups, () => IsOrganizationManagementGroupsActive);
        Sidebar("Organization", "Core Integration", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationCoreIntegrationCommand, () => CanViewOrganizationOwnerPages, () => IsOrganizationCoreIntegrationActive);
        Sidebar("Organization", "Core Automation", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationCoreAutomationCommand, () => CanViewOrganizationOwnerPages, () => IsOrganizationCoreAutomationActive);
        Sidebar("Organization", "Cloud Connection Test", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationConnectionTestCommand, () => CanViewConnectionDiagnostics, () => IsOrganizationConnectionTestActive);
        Sidebar("Organization", "Members", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationMembersCommand, () => CanManageMembers, () => IsOrganizationMembersActive);
        Sidebar("Organization", "Notifications", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationNotificationsCommand, () => CanViewOrganizationOwnerPages, () => IsOrganizationNotificationsActive);
        Sidebar("Organization", "License", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationLicenseCommand, () => CanViewOrganizationOwnerPages, () => IsOrganizationLicenseActive);
        // This entry is not primary and no primary uses the "Settings" section, so it stands on
        // its own and appears in no submenu.
        Sidebar("Settings", "Settings", "M12 3 L15 6 19 5 21 9 18 12 21 15 19 19 15 18 12 21 9 18 5 19 3 15 6 12 3 9 5 5 9 6 Z M15 12 A3 3 0 1 0 9 12 A3 3 0 1 0 15 12", ShowSettingsCommand, () => IsOperationalNavigationVisible, () => IsSettingsActive);
        // Every Licensing entry shares the ShowFullLicensingNavigation gate, so the whole section
        // is shown or hidden together.
        Sidebar("Licensing", "Licensing", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowLicenseManagementCommand, () => ShowFullLicensingNavigation, () => IsLicensingActive, primary: true);
        Sidebar("Licensing", "Overview", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowLicensingOverviewCommand, () => ShowFullLicensingNavigation, () => IsLicensingOverviewActive);
        Sidebar("Licensing", "Admins", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowLicensingAdminsCommand, () => ShowFullLicensingNavigation, () => IsLicensingAdminsActive);
        Sidebar("Licensing", "Products", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowLicensingProductsCommand, () => ShowFullLicensingNavigation, () => IsLicensingProductsActive);
        Sidebar("Licensing", "Plans", "M3 7 H10 L12 10 H21 V21 H3 Z M3 7 V4 H10 L12 7 H21 V10", ShowLicensingPlansCommand, () => ShowFullLicensingNavigation, () => IsLicensingPlansActive);
        Sidebar("Licensing", "Licenses", "M3 17H9L12 7H6M21 17H15L18 7H24M9 17H15L18 7H12M3 17L6 7M21 17L18 7M9 17L12 7M15 17L18 7", ShowLicensingLicensesCommand, () => ShowFullLicensingNavigation, () => IsLicensingLicensesActive);
        Sidebar("Licensing", "Organizations", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowLicensingOrganizationsCommand, () => ShowFullLicensingNavigation, () => IsLicensingOrganizationsActive);
        Sidebar("Licensing", "Inquiries", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowLicensingInquiriesCommand, () => ShowFullLicensingNavigation, () => IsLicensingInquiriesActive);
        Sidebar("Licensing", "Feedback", "M4 3 H20 V21 H4 Z M8 17 V12 M12 17 V7 M16 17 V10", ShowLicensingFeedbackCommand, () => ShowFullLicensingNavigation, () => IsLicensingFeedbackActive);
        Sidebar("Licensing", "Terms", "M5 3 H14 L20 9 V21 H5 Z M14 3 V9 H20 M8 13 H16 M8 17 H13", ShowLicensingTermsCommand, () => ShowFullLicensingNavigation, () => IsLicensingTermsActive);
        // This is the only entry in "Support" and it is primary, so its submenu is empty. It runs
        // the same command as the Organization section's Cloud Connection Test but has a separate
        // gate, IsAuditorNavigationVisible.
        Sidebar("Support", "Cloud Connection Test", "M16 21 V18 C16 14 4 14 4 18 V21 M10 11 A4 4 0 1 0 10 3 A4 4 0 1 0 10 11 M18 4 A3 3 0 0 1 18 10 M20 15 Q23 15 23 20", ShowOrganizationConnectionTestCommand, () => IsAuditorNavigationVisible && CanViewConnectionDiagnostics, () => IsOrganizationConnectionTestActive, primary: true);

        // Each primary entry opens a submenu of the other entries of its section, in the order added.
        foreach (var parent in entries.Where(entry => entry.IsPrimary))
            parent.ConfigureSubmenu(entries.Where(entry => !entry.IsPrimary && entry.Section == parent.Section));

        // The list keeps call order, and that order also sets submenu order. Moving a Sidebar call
        // therefore moves the item within its section's submenu.
        return entries;
    }
}

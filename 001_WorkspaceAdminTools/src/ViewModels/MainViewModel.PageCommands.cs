/*
 * Holds the page navigation commands of the main view model. Each command first checks the user's
 * access through a flag, a role check or RequirePermission, and calls Navigate with a page view
 * model, a title and a subtitle only when that check passes. Several commands also start or await
 * a refresh on the target page. All organization commands share the single _organizations page and
 * select a named section on it. The sidebar's Nav commands forward to the matching Show methods.
 * The file also declares observable state for navigation groups, startup, content processing and
 * license gates.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Not a command itself and reached through ShowGroupBulkMembershipNav. It has the same title
    /// and subtitle as ShowBulkGroupMembership but shows the _groupBulkMembership page, not
    /// _bulkGroupMembership.
    /// </summary>
    private void ShowGroupBulkMembership()
    {
        if (CanUseGroupBulk)
        {
            Navigate(_groupBulkMembership, "Bulk Group Membership", "Apply reviewed membership changes");
        }
    }

    // Groups navigation commands for the WAT Groups sidebar surface.
    [RelayCommand]
    private void ShowGroupDirectoryNav()
    {
        ShowGroupDirectory();
    }

    [RelayCommand]
    private void ShowGroupMembershipNav()
    {
        ShowGroupMembership();
    }

    [RelayCommand]
    private void ShowGroupSettingsNav()
    {
        ShowGroupSettings();
    }

    [RelayCommand]
    private void ShowGroupBulkMembershipNav()
    {
        ShowGroupBulkMembership();
    }


    /// <summary>
    /// Checks the CanViewCalendar flag rather than calling RequirePermission, unlike the calendar
    /// sub-pages below, which each check their own OrganizationPermission value.
    /// </summary>
    [RelayCommand]
    private void ShowCalendar()
    {
        if (CanViewCalendar)
        {
            Navigate(_calendar, "Calendar", "Calendar administration tools");
        }
    }

    private void ShowCalendarPermissions()
    {
        if (RequirePermission(OrganizationPermission.CalendarPermissionsView))
        {
            Navigate(_calendarPermissions, "Calendar Permissions", "Manage calendar access control");
        }
    }

    private void ShowUserCalendars()
    {
        if (RequirePermission(OrganizationPermission.CalendarView))
        {
            Navigate(_userCalendars, "User Calendars", "Review calendars available to a user");
        }
    }

    private void ShowCalendarResources()
    {
        if (!RequirePermission(OrganizationPermission.CalendarResourcesView))
        {
            return;
        }

        Navigate(_calendarResources, "Resource Calendars", "Manage rooms and calendar resources");
        // The activation task is discarded rather than awaited, so the page is shown first and the
        // command returns while activation continues.
        _ = _calendarResources.ActivateAsync();
    }

    private void ShowCalendarEvents()
    {
        if (RequirePermission(OrganizationPermission.CalendarEventsView))
        {
            Navigate(_calendarEvents, "Event Administration", "Search and remove calendar events");
        }
    }

    [RelayCommand]
    private void ShowCalendarPermissionsNav()
    {
        ShowCalendarPermissions();
    }

    [RelayCommand]
    private void ShowUserCalendarsNav()
    {
        ShowUserCalendars();
    }

    [RelayCommand]
    private void ShowCalendarResourcesNav()
    {
        ShowCalendarResources();
    }

    [RelayCommand]
    private void ShowCalendarEventsNav()
    {
        ShowCalendarEvents();
    }

    [RelayCommand]
    private void ShowDrive()
    {
        if (CanViewDrive)
        {
            Navigate(_drive, "Drive Explorer", "Browse Drive items and manage supported permissions");
        }
    }

    [RelayCommand]
    private void ShowReports()
    {
        if (RequirePermission(OrganizationPermission.ViewReports))
        {
            Navigate(_reports, "Reports", "Administrative reports");
        }
    }

    [RelayCommand]
    private void ShowBulkTools()
    {
        if (RequirePermission(OrganizationPermission.BulkExecute))
        {
            Navigate(_bulkTools, "Bulk Tools", "Bulk administration workflow");
        }
    }

    private void ShowBulkOperations()
    {
        if (RequirePermission(OrganizationPermission.BulkExecute))
        {
            Navigate(_bulkOperations, "Bulk User Operations", "Review and run bulk user changes");
        }
    }

    /// <summary>
    /// Gated by the same CanUseGroupBulk flag as ShowGroupBulkMembership, but it targets the
    /// separate _bulkGroupMembership page.
    /// </summary>
    private void ShowBulkGroupMembership()
    {
        if (CanUseGroupBulk)
        {
            Navigate(_bulkGroupMembership, "Bulk Group Membership", "Apply reviewed membership changes");
        }
    }

    [RelayCommand]
    private void ShowHistory()
    {
        // History needs both main access and audit visibility; failing either one leaves the
        // current page unchanged.
        if (!HasMainAccess || !CanViewAudit)
        {
            return;
        }

        Navigate(_history, "History", "Administrative activity history");
        // Called after Navigate and without awaiting, so the command returns while the sync and
        // refresh are still running.
        _history.SyncAndRefreshAsync();
    }

    [RelayCommand]
    private void ShowOrganizations()
    {
        ShowOrganizationProfile();
    }

    [RelayCommand]
    private void ToggleOrganizationsNavigation()
    {
        // The state is read before EnsureSidebarVisible runs, because that call can change
        // IsSidebarVisible. If the sidebar was hidden, it opens with only the organizations group
        // expanded. If it was already visible, the click just flips that group's expansion.
        var wasSidebarHidden = !IsSidebarVisible;
        EnsureSidebarVisible();

        if (wasSidebarHidden)
        {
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
        // Auditors and users without a current membership cannot open the profile page, even with
        // main access.
        if (!HasMainAccess || CurrentMembership is null || IsAuditor)
        {
            return;
        }

        // The section is selected before the refresh starts and before navigation, so the page
        // opens on the Organization section while the discarded refresh task completes.
        _organizations.SelectSection("Organization");
        _ = _organizations.RefreshAsync();
        Navigate(_organizations, "Organization", "Organization profile and connector configuration");
    }

    [RelayCommand]
    private async Task ShowOrganizationManagementGroups()
    {
        if (!HasMainAccess || !CanViewManagementGroups)
        {
            return;
        }

        // A governance section needs a target organization; with none selected, nothing changes.
        if (SelectedOrganization is null)
        {
            return;
        }

        // Copies the main view model's selection into the shared page, so the governance load uses
        // the organization chosen here rather than whatever the page held before.
        _organizations.SelectedOrganization = SelectedOrganization;
        _organizations.SelectSection("OrganizationalUnits");
        Navigate(_organizations, "Management Groups", "WAT governance groups, heads, administrators, and members");
        // Awaited after Navigate, so the Management Groups page is already visible while its data
        // loads.
        await _organizations.LoadCurrentGovernanceSectionAsync();
    }

    [RelayCommand]
    private void ShowOrganizationAccountActionCenter()
    {
        if (!HasMainAccess || !CanViewAccountActionCenter)
        {
            return;
        }

        // Unlike the governance commands, this one does not copy SelectedOrganization into the
        // page before refreshing the action center.
        _organizations.SelectSection("AccountActionCenter");
        _ = _organizations.RefreshAccountActionCenterAsync();
        Navigate(_organizations, "Action Center", "Lifecycle deadlines and accounts pending administrative deactivation");
    }

    [RelayCommand]
    private async Task ShowOrganizationGenericIds()
    {
        if (!HasMainAccess || !CanViewGenericIds)
        {
            return;
        }

        if (SelectedOrganization is null)
        {
            return;
        }

        // Follows the same pattern as Management Groups: copy the selection, choose the section,
        // navigate, then await the load.
        _organizations.SelectedOrganization = SelectedOrganization;
        _organizations.SelectSection("GenericIds");
        Navigate(_organizations, "Generic IDs", "Generic account purpose, ownership, validation, and optional shutdown governance");
        await _organizations.LoadCurrentGovernanceSectionAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationFreelancers()
    {
        if (!HasMainAccess || !CanViewFreelancers)
        {
            return;
        }

        if (SelectedOrganization is null)
        {
            return;
        }

        // Freelancers uses the same sequence, only with its own access flag and section name.
        _organizations.SelectedOrganization = SelectedOrganization;
        _organizations.SelectSection("Freelancers");
        Navigate(_organizations, "Freelancers", "Freelancer PM/PMO ownership and deactivation governance");
        await _organizations.LoadCurrentGovernanceSectionAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationConnectionTest()
    {
        if (!HasMainAccess || CurrentMembership is null || !CanViewConnectionDiagnostics)
        {
            return;
        }

        // The refresh is awaited before the section is chosen, so the check below sees the page's
        // refreshed selection.
        await _organizations.RefreshAsync();
        _organizations.SelectSection("ConnectionTest");
        Navigate(_organizations, "Connection Test", "Connector status and diagnostics");

        // Uses the page's own SelectedOrganization, not the main view model's, and skips the test
        // when the refreshed page has no selection.
        if (_organizations.SelectedOrganization is not null)
        {
            await _organizations.TestOrganizationAsync(_organizations.SelectedOrganization);
        }
    }

    [RelayCommand]
    private async Task ShowOrganizationNotifications()
    {
        // Owner pages are gated only by CanViewOrganizationOwnerPages, without the HasMainAccess
        // check used by the other organization commands.
        if (!CanViewOrganizationOwnerPages)
        {
            return;
        }

        await _organizations.RefreshAsync();
        _organizations.SelectSection("Notifications");
        // SelectSection may leave another section active. In that case nothing is navigated and
        // the notification data is not refreshed.
        if (!_organizations.IsNotificationsSection)
        {
            return;
        }

        Navigate(_organizations, "Notifications", "Owner-only organization notifications");
        await _organizations.RefreshNotificationsSectionAsync();
    }

    [RelayCommand]
    private async Task ShowOrganizationLicense()
    {
        if (!CanViewOrganizationOwnerPages)
        {
            return;
        }

        await _organizations.RefreshAsync();
        _organizations.SelectSection("License");
        // This is the same guard as for notifications: navigation happens only if the License
        // section actually became current after the refresh.
        if (!_organizations.IsLicenseSection)
        {
            return;
        }

        Navigate(_organizations, "License", "Owner-only organization license details");
        await _organizations.RefreshLicenseSectionAsync();
    }

    [RelayCommand]
    private void ShowOrganizationMembers()
    {
        if (!RequirePermission(OrganizationPermission.ManageMembers))
        {
            return;
        }

        // The member refresh is started without waiting and before navigation, so the page opens
        // while members load.
        _ = _organizationMembers.RefreshAsync();
        Navigate(_organizationMembers, "Organization Members", "Owner-only member management");
    }

    [RelayCommand]
    private void ShowLicenseManagement()
    {
        // This is the only command here that reports a refusal. It starts the access-denied dialog
        // without awaiting it and returns at once.
        if (!IsLicenseAdmin)
        {
            DialogService.ShowAsync("Access denied", "License Admin access is required.");
            return;
        }

        _ = _licenseManagement.RefreshAsync();
        Navigate(_licenseManagement, "License Management", "Platform licensing administration");
    }

    [RelayCommand]
    private void ShowSettings()
    {
        // Settings is unavailable to auditors and in license-only mode. Otherwise the organization
        // list refresh runs in the background after navigation.
        if (IsAuditor || IsLicenseOnlyMode)
        {
            return;
        }

        _ = _settings.RefreshOrganizationsAsync();
        Navigate(_settings, "Settings", "Application settings");
    }

    [ObservableProperty]
    private bool isHomeNavigationExpanded;

    [ObservableProperty]
    private bool isAdministrationNavigationExpanded;

    /// <summary>
    /// The Accounts group starts expanded, while Home and Administration start collapsed.
    /// </summary>
    [ObservableProperty]
    private bool isAccountsNavigationExpanded = true;

    [ObservableProperty]
    private bool isStartupInitializing;

    /// <summary>
    /// The text shown while startup initialization runs; it stays at this default unless
    /// reassigned.
    /// </summary>
    [ObservableProperty]
    private string startupInitializationMessage = "Checking organization access and loading server-side Google tokens...";

    [ObservableProperty]
    private bool isContentProcessing;

    [ObservableProperty]
    private bool isContentProcessingBlocking;

    [ObservableProperty]
    private bool isContentProcessingNonBlocking;

    [ObservableProperty]
    private string processingMessage = "Loading...";

    /// <summary>
    /// The progress values are kept as display-ready strings next to the numeric percentage, so the
    /// view can bind to them directly.
    /// </summary>
    [ObservableProperty]
    private bool hasProcessingProgress;

    [ObservableProperty]
    private double processingProgressPercentage;

    [ObservableProperty]
    private string processingProgressEmail = string.Empty;

    [ObservableProperty]
    private string processingProgressCount = string.Empty;

    [ObservableProperty]
    private string processingProgressPercentText = string.Empty;

    /// <summary>
    /// This is a selector item, distinct from the OrganizationProfile in selectedOrganization. The
    /// governance commands copy the profile, not this choice, into the organizations page.
    /// </summary>
    [ObservableProperty]
    private OrganizationSelectorItem? selectedOrganizationChoice;

    [ObservableProperty]
    private string applicationTitle = "WAT";

    [ObservableProperty]
    private string brandingTitle = "WAT";

    [ObservableProperty]
    private OrganizationProfile? selectedOrganization;

    [ObservableProperty]
    private bool isSidebarVisible = true;

    /// <summary>
    /// Each license gate flag also raises change notifications for SidebarWidth and
    /// IsLicenseGateVisible, so bindings to those derived properties refresh whenever either gate
    /// is toggled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
    private bool isExpiredLicenseGateVisible;

    /// <summary>
    /// The over-seat gate notifies the same two derived properties as the expired-license gate, so
    /// both gates update the sidebar width and combined gate visibility in the same way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
    private bool isOverSeatLicenseGateVisible;
}

/*
 * Builds the application's main view model: it creates one view model per tool page and connects
 * the shared services (Google identity, organization context, authorization guards, audit history
 * and the directory sync gates) to the signed-in cloud session. Page callbacks are then wired to
 * this class's Show methods, so pages move between each other through this class. Most delegates
 * handed to static services and pages capture this instance and read _cloudSession or
 * CurrentMembership when they run, not when they are built, so they follow session and
 * organization changes. Objects that a later step uses are created first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.ViewModels.Pages;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Updates;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty] private string _startupInitializationMessage = "Ready to sign in";

    /// <summary>
    /// The progress strings start empty, so progress labels show nothing until an operation fills
    /// them in.
    /// </summary>
    [ObservableProperty] private string _processingMessage = "Working...";
    [ObservableProperty] private string _processingProgressEmail = string.Empty;
    [ObservableProperty] private string _processingProgressCount = string.Empty;
    [ObservableProperty] private string _processingProgressPercentText = string.Empty;

    /// <summary>
    /// Each page has one instance for the life of this view model, and OpenUserToolAction below
    /// sets properties on these instances before showing them.
    /// </summary>
    private readonly DashboardViewModel _dashboard = new();
    private readonly UsersViewModel _users = new();
    private readonly IxmelixViewModel _ixmelix = new();
    private readonly DirectorySyncOverviewViewModel _directorySyncOverview = new();
    private readonly CompareViewModel _directorySyncCompare = new();
    private readonly DirectorySyncUsersViewModel _directorySyncUsers = new();
    private readonly ContactsViewModel _directorySyncContacts = new();
    private readonly NeverSyncViewModel _directorySyncNeverSync = new();
    private readonly DirectorySyncHistoryViewModel _directorySyncHistory = new();
    private readonly GmailHubViewModel _gmailHub = new();
    private readonly GmailForwardingViewModel _gmailForwarding = new();
    private readonly GmailSendAsViewModel _gmailSendAs = new();
    private readonly GmailSignatureViewModel _gmailSignature = new();
    private readonly GmailFiltersViewModel _gmailFilters = new();
    private readonly GmailProtocolsViewModel _gmailProtocols = new();
    private readonly GroupsHubViewModel _groups = new();
    private readonly GroupDirectoryViewModel _groupDirectory = new();
    private readonly GroupMembershipViewModel _groupMembership = new();
    private readonly GroupSettingsViewModel _groupSettings = new();
    /// <summary>
    /// _groupBulkMembership and _bulkGroupMembership are separate instances of the same class. The
    /// first returns to the groups hub and the second to the bulk tools hub, and they hold
    /// independent state.
    /// </summary>
    private readonly GroupBulkMembershipViewModel _groupBulkMembership = new();
    private readonly CalendarHubViewModel _calendar = new();
    /// <summary>
    /// The four calendar pages share one class and differ only by CalendarToolMode. The constructor
    /// loop gives all four the same BackAction and OrganizationsAction.
    /// </summary>
    private readonly CalendarAdminViewModel _calendarPermissions = new(CalendarToolMode.Permissions);
    private readonly CalendarAdminViewModel _userCalendars = new(CalendarToolMode.UserCalendars);
    private readonly CalendarAdminViewModel _calendarResources = new(CalendarToolMode.Resources);
    private readonly CalendarAdminViewModel _calendarEvents = new(CalendarToolMode.Events);
    private readonly DriveExplorerViewModel _drive = new();
    private readonly ReportsViewModel _reports = new();
    private readonly BulkToolsHubViewModel _bulkTools = new();
    private readonly GroupBulkMembershipViewModel _bulkGroupMembership = new();
    private readonly GoogleIdentityService _googleIdentityService = new();
    private readonly ExpiredLicenseViewModel _expiredLicense = new();
    private readonly SettingsViewModel _settings = new();
    /// <summary>
    /// This holds the shared singleton, so a context change made anywhere raises the ContextChanged
    /// event handled at the end of the constructor.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly OrganizationProfileService _welcomeOrganizationProfiles = new();
    private readonly OrganizationDiagnosticsService _welcomeDiagnostics = new();
    private readonly GamEnvironmentDiscoveryService _gamEnvironmentDiscovery = new();

    public ObservableCollection<WorkspaceAdminTools.Models.Organizations.OrganizationProfile> Organizations { get; } = [];
    public ObservableCollection<OrganizationSelectorItem> OrganizationChoices { get; } = [];
    [ObservableProperty] private string _applicationTitle = "Workspace Admin Tools";
    [ObservableProperty] private string _brandingTitle = "Workspace Admin Tools";

    [ObservableProperty] private bool _isSidebarVisible = true;

    [ObservableProperty] private string _googleSignInCountdown = "0:45";

    /// <summary>
    /// With an initial and maximum count of 1, at most one caller holds this semaphore at a time.
    /// </summary>
    private readonly SemaphoreSlim _auditCommentNotificationCheck = new(1, 1);

    [ObservableProperty] private string _identityStatus = "Not signed in";

    [ObservableProperty] private string _welcomeOrganizationName = "";
    [ObservableProperty] private string _welcomeOrganizationDomain = "";
    [ObservableProperty] private int _welcomeSetupStep = 1;
    /// <summary>
    /// This defaults to "GAM", the first entry of WelcomeConnectorOptions.
    /// </summary>
    [ObservableProperty] private string _welcomeConnectorType = "GAM";
    [ObservableProperty] private string _welcomeGamExecutablePath = "";
    [ObservableProperty] private string _welcomeGamConfigurationDirectory = "";
    [ObservableProperty] private string _welcomeGamSection = "";
    public ObservableCollection<string> WelcomeGamSections { get; } = [];
    [ObservableProperty] private string _welcomeGamDetectionStatus = "GAM has not been checked yet.";
    [ObservableProperty] private string _welcomeGoogleServiceAccountPath = "";
    [ObservableProperty] private string _welcomeGoogleAdministratorEmail = "";
    [ObservableProperty] private string _welcomeGoogleServiceAccountProjectId = "";
    [ObservableProperty] private string _welcomeGoogleServiceAccountEmail = "";
    [ObservableProperty] private string _welcomeGoogleServiceAccountClientId = "";
    [ObservableProperty] private string _welcomeGoogleDirectoryServiceAccountPath = "";
    [ObservableProperty] private string _welcomeGoogleGmailServiceAccountPath = "";
    [ObservableProperty] private string _welcomeGoogleCalendarServiceAccountPath = "";
    [ObservableProperty] private string _welcomeGoogleDriveServiceAccountPath = "";
    [ObservableProperty] private string _welcomeGoogleReportsServiceAccountPath = "";
    [ObservableProperty] private string _welcomeValidationStatus = "";
    [ObservableProperty] private string _welcomeCloudSetupStatus = "Ready to create the secure cloud organization.";
    public ObservableCollection<WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticResult> WelcomeDiagnosticResults { get; } = [];
    public string[] WelcomeConnectorOptions { get; } = ["GAM", "Google API"];

    /// <summary>
    /// DemoRole defaults to "Owner", which is also the first entry of DemoRoleOptions.
    /// </summary>
    [ObservableProperty] private string _demoRole = "Owner";
    [ObservableProperty] private string _demoScenario = "Normal operation";
    public ObservableCollection<DemoPersona> DemoPersonaOptions { get; } = [];
    public ObservableCollection<string> DemoRoleOptions { get; } = ["Owner", "Administrator", "Auditor"];
    public string LastFeedbackPreview { get; private set; } = string.Empty;
    /// <summary>
    /// This is a plain field rather than an observable property, so changing it raises no change
    /// notification.
    /// </summary>
    private string _busyTrackedPageTitle = "";

    public MainViewModel()
    {
        // The header title is read from settings here only when demo isolation is active;
        // otherwise ApplicationTitle keeps its field default until SettingsSaved assigns it.
        if (DemoIsolationGate.IsActive)
        {
            ApplicationTitle = _settings.HeaderApplicationTitle;
        }

        // A blank or whitespace name falls back to the default; otherwise the name is trimmed, so
        // "  My Tools  " becomes "My Tools".
        BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
            ? "Workspace Admin Tools"
            : _settings.ApplicationName.Trim();

        OrganizationContextService.Instance.ConfigureIdentity(_googleIdentityService);
        // This needs the identity service, so it is built here, and it must exist before its
        // BackAction is assigned further down.
        _bulkOperations = new BulkOperationsViewModel(_googleIdentityService);
        SensitiveUserProtectionGuard.ConfigureIdentity(_googleIdentityService);
        // The guard callback returns null to allow an action and a message to deny it. No
        // membership for the organization's domain gives the "not authorized" text; a membership
        // lacking the permission gives the "does not have" text. _cloudSession is read on each
        // call, so the check follows the current session.
        OrganizationExecutionAuthorizationGuard.Configure((organization, permission) =>
        {
            var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
            if (membership is null)
            {
                return $"Access denied: your signed-in WAT account is not authorized for {organization.DisplayName}.";
            }

            return OrganizationPermissionService.HasPermission(membership, permission)
                ? null
                : $"Access denied: your signed-in WAT account " +
                  $"does not have {permission} permission for {organization.DisplayName}.";
        });
        // The resolver yields null when no membership matches the organization's domain; otherwise
        // it yields that membership's OrganizationId.
        OrganizationContextService.Instance.ConfigureCloudOrganizationIdResolver(organization =>
            OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain)?.OrganizationId);

        // The same audit service instance goes to AdministrativeHistoryService and to
        // HistoryViewModel, so both record through one object.
        _administrativeCloudAudit = new AdministrativeCloudAuditService(_googleIdentityService);
        AdministrativeHistoryService.ConfigureCloudAudit(_administrativeCloudAudit);
        // The actor delegate reads CurrentUser on each call, so history entries name whoever is
        // signed in at the time.
        AdministrativeHistoryService.ConfigureActorProvider(() => _googleIdentityService.CurrentUser);
        // These two must be created before their BackAction and OrganizationsAction are assigned
        // below; otherwise those assignments would fail on null.
        _gmailDelegation = new GmailDelegationViewModel();
        _gmailVacation = new GmailVacationViewModel();
        _history = new HistoryViewModel(_googleIdentityService, _administrativeCloudAudit);
        // Passing () => CurrentMembership instead of a value lets the page read the membership
        // that is current when it acts. RefreshSessionAsync lets the page ask for a session
        // reload.
        _organizationMembers = new OrganizationMembersViewModel(_googleIdentityService, () => CurrentMembership, RefreshSessionAsync);
        _sensitiveUsers = new SensitiveUsersViewModel(_googleIdentityService, () => CurrentMembership);
        _overSeatLicense = new OverSeatLicenseViewModel(_googleIdentityService, RefreshSessionAsync);
        // Permission checks made through the static service read CurrentMembership on each call.
        OrganizationPermissionService.ConfigureActivePermissionProvider(permission =>
            OrganizationPermissionService.HasPermission(CurrentMembership, permission));
        // The organizations page gets its own refresh callback for organization creation and an
        // ownership predicate from this class.
        _organizations = new OrganizationsViewModel(
            _googleIdentityService,
            RefreshSessionForOrganizationCreationAsync,
            IsOwnerOfOrganization);
        _organizations.OpenSensitiveUsersAction = ShowSensitiveUsers;
        _organizations.OpenAuditMentionAction = OpenHistoryMention;
        // Any property change on the organizations page, whatever the property, refreshes
        // navigation state. The license management page below is wired the same way.
        _organizations.PropertyChanged += (_, _) => NotifyNavigationState();
        _licenseManagement = new LicenseManagementViewModel(_googleIdentityService);
        // The delegate receives (email, inquiryType, description, organizationId) but the API call
        // takes organizationId first, so the arguments are reordered here. A new API client is
        // made on every call.
        _expiredLicense.SubmitInquiryAction = async (string email, string inquiryType, string description, string organizationId, CancellationToken cancellationToken) =>
            await new WorkspaceAuditApiClient(_googleIdentityService).SubmitLicenseInquiryAsync(
                organizationId,
                email,
                inquiryType,
                description,
                cancellationToken);
        _licenseManagement.PropertyChanged += (_, _) => NotifyNavigationState();
        _directorySyncSettings = new DirectorySyncSettingsViewModel(_settings);
        // The runtime gate reads CanRunDirectorySync each time it is asked, not once.
        DirectorySyncRuntimeGate.Configure(() => CanRunDirectorySync);
        // The first delegate looks up the entitlement for the active organization and the second
        // for a given organization. Each returns null when no organization is active or no
        // membership matches its domain; otherwise it fetches the entitlement by OrganizationId.
        DirectorySyncOrganizationLicenseGate.Configure(
            async () =>
            {
                var organization = _organizationContext.Current.ActiveOrganization;
                if (organization is null)
                {
                    return null;
                }

                var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
                if (membership is null)
                {
                    return null;
                }

                var client = new WorkspaceAuditApiClient(_googleIdentityService);
                return await client.GetOrganizationEntitlementAsync(membership.OrganizationId);
            },
            async organization =>
            {
                var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
                if (membership is null)
                {
                    return null;
                }

                var client = new WorkspaceAuditApiClient(_googleIdentityService);
                return await client.GetOrganizationEntitlementAsync(membership.OrganizationId);
            });

        // Navigation starts on the dashboard. It must be assigned before its PropertyChanged event
        // is subscribed at the end of the constructor.
        Navigation = new NavigationService(_dashboard, "Overview", "Ready");
        _dashboard.ShowUsersAction = ShowUsers;
        // The selected user's email and display name are forwarded to the sensitive users page.
        _users.AddSensitiveUserAction = async selectedUser => await _sensitiveUsers.AddUserAsync(selectedUser.Email, selectedUser.DisplayName);
        // With no current membership this returns an empty list instead of failing. The request
        // uses CancellationToken.None, so it cannot be cancelled.
        _users.LoadOrganizationalUnitsAction = async () =>
        {
            var membership = CurrentMembership;
            if (membership is null)
            {
                return [];
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            return await client.GetOrganizationalUnitGovernanceAsync(membership.OrganizationId, CancellationToken.None);
        };
        // Unlike the load actions, this throws when no organization is selected. Every unit is
        // fetched, the selected emails are removed from each, and they are added to the unit whose
        // path matches the target. Example: A=[x,y], B=[z], target B, emails [x] gives A=[y],
        // B=[z,x]. If no path matches, the emails end up in no unit.
        _users.AssignManagementGroupUsersAction = async (target, emails) =>
        {
            var membership = CurrentMembership;
            if (membership is null)
            {
                throw new InvalidOperationException("No organization is selected.");
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            var existing = await client.GetOrganizationalUnitGovernanceAsync(membership.OrganizationId, CancellationToken.None);
            var selected = emails.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in existing)
            {
                var isTarget = string.Equals(
                    candidate.OrganizationalUnitPath,
                    target.OrganizationalUnitPath,
                    StringComparison.OrdinalIgnoreCase);
                // Removing the selected emails from every unit first keeps them from also staying
                // in their old units.
                var members = candidate.MemberEmails.Where(x => !selected.Contains(x)).ToList();
                if (isTarget)
                {
                    // Emails are appended as given; the Distinct step below drops case-insensitive
                    // duplicates and keeps the first occurrence.
                    members.AddRange(emails);
                }

                candidate.MemberEmails = members
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Every unit is upserted, changed or not, one request at a time, so a failure
                // partway leaves the earlier units already saved.
                await client.UpsertOrganizationalUnitGovernanceAsync(
                    membership.OrganizationId,
                    candidate,
                    CancellationToken.None);
            }
        };
        // Like the organizational unit loader, this returns an empty list when no organization is
        // selected. The freelancer loader below does the same.
        _users.LoadGenericIdsAction = async () =>
        {
            var membership = CurrentMembership;
            if (membership is null)
            {
                return [];
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            return await client.GetGenericIdsAsync(
                membership.OrganizationId,
                CancellationToken.None);
        };
        _users.LoadFreelancersAction = async () =>
        {
            var membership = CurrentMembership;
            if (membership is null)
            {
                return [];
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            return await client.GetFreelancersAsync(
                membership.OrganizationId,
                CancellationToken.None);
        };
        // With no organization selected, a new default settings object is returned instead of an
        // error.
        _users.LoadAccountGovernanceSettingsAction = async () =>
        {
            var membership = CurrentMembership;
            if (membership is null)
            {
                return new CloudAccountGovernanceSettings();
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            return await client.GetAccountGovernanceSettingsAsync(
                membership.OrganizationId,
                CancellationToken.None);
        };
        // Saving throws when no organization is selected, so the caller has to handle the missing
        // context.
        _users.SaveAccountGovernanceSettingsAction = async settings =>
        {
            var membership = CurrentMembership;
            if (membership is null)
            {
                throw new InvalidOperationException("No organization is selected.");
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            await client.UpdateAccountGovernanceSettingsAsync(
                membership.OrganizationId,
                settings,
                CancellationToken.None);
        };
        // The setup task is discarded rather than awaited, so its exceptions are not observed
        // here.
        _users.StartGenericIdSetupAction = (email, name, managementGroup) =>
            _ = StartGenericIdSetupFromEmployeeAsync(email, name, managementGroup);
        _users.StartFreelancerSetupAction = (email, name, managementGroup) =>
            _ = StartFreelancerSetupFromEmployeeAsync(email, name, managementGroup);
        // The tool key picks which page gets the email and is shown. "reports" ignores the email,
        // "history" uses it as search text, and an unknown key does nothing.
        _users.OpenUserToolAction = (tool, email) =>
        {
            switch (tool)
            {
                case "gmail-delegation":
                    _gmailDelegation.UserEmail = email;
                    ShowGmailDelegation();
                    break;
                case "gmail-vacation":
                    _gmailVacation.UserEmail = email;
                    ShowGmailVacation();
                    break;
                case "gmail-forwarding":
                    _gmailForwarding.UserEmail = email;
                    ShowGmailForwarding();
                    break;
                case "gmail-send-as":
                    _gmailSendAs.UserEmail = email;
                    ShowGmailSendAs();
                    break;
                case "gmail-signature":
                    _gmailSignature.UserEmail = email;
                    ShowGmailSignature();
                    break;
                case "gmail-filters":
                    _gmailFilters.UserEmail = email;
                    ShowGmailFilters();
                    break;
                case "gmail-protocols":
                    _gmailProtocols.UserEmail = email;
                    ShowGmailProtocols();
                    break;
                case "calendar-permissions":
                    _calendarPermissions.UserEmail = email;
                    ShowCalendarPermissions();
                    break;
                case "calendar-events":
                    _calendarEvents.UserEmail = email;
                    ShowCalendarEvents();
                    break;
                // The drive source is set to user drive before the email, so the explorer shows
                // that user's files.
                case "drive":
                    _drive.Source = "User Drive";
                    _drive.UserEmail = email;
                    ShowDrive();
                    break;
                case "reports":
                    ShowReports();
                    break;
                case "history":
                    _history.SearchText = email;
                    ShowHistory();
                    break;
            }
        };
        _dashboard.ShowGmailDelegationAction = ShowGmailDelegation;
        _dashboard.ShowGmailVacationAction = ShowGmailVacation;
        _dashboard.ShowGroupDirectoryAction = ShowGroupDirectory;
        _dashboard.ShowGroupMembershipAction = ShowGroupMembership;
        _dashboard.ShowCalendarPermissionsAction = ShowCalendarPermissions;
        _dashboard.ShowCalendarEventsAction = ShowCalendarEvents;
        _dashboard.ShowDriveFilesAction = ShowDrive;
        _dashboard.ShowReportsAction = ShowReports;
        _dashboard.ShowHistoryAction = ShowHistory;
        _dashboard.ShowOrganizationsAction = ShowOrganizations;

        // The count is read when the dashboard asks, so it follows new mention notifications.
        _dashboard.UnresolvedAuditCommentCountProvider = () => _history.MentionNotifications.Count;

        _gmailHub.OpenDelegationAction = ShowGmailDelegation;
        _gmailHub.OpenVacationAction = ShowGmailVacation;
        _gmailHub.OpenForwardingAction = ShowGmailForwarding;
        _gmailHub.OpenSendAsAction = ShowGmailSendAs;
        _gmailHub.OpenSignatureAction = ShowGmailSignature;
        _gmailHub.OpenFiltersAction = ShowGmailFilters;
        _gmailHub.OpenProtocolsAction = ShowGmailProtocols;
        _gmailDelegation.BackAction = ShowGmail;
        _gmailVacation.BackAction = ShowGmail;
        _gmailForwarding.BackAction = ShowGmail;
        _gmailDelegation.OrganizationsAction = ShowOrganizations;
        _gmailVacation.OrganizationsAction = ShowOrganizations;
        _gmailForwarding.OrganizationsAction = ShowOrganizations;
        _gmailSendAs.BackAction = ShowGmail;
        _gmailSendAs.OrganizationsAction = ShowOrganizations;
        _gmailSignature.BackAction = ShowGmail;
        _gmailSignature.OrganizationsAction = ShowOrganizations;
        _gmailFilters.BackAction = ShowGmail;
        _gmailFilters.OrganizationsAction = ShowOrganizations;
        _gmailProtocols.BackAction = ShowGmail;
        _gmailProtocols.OrganizationsAction = ShowOrganizations;
        _groups.OpenDirectoryAction = ShowGroupDirectory;
        _groups.OpenMembershipAction = ShowGroupMembership;
        _groups.OpenSettingsAction = ShowGroupSettings;
        _groups.OpenBulkMembershipAction = ShowGroupBulkMembership;
        _groupDirectory.BackAction = ShowGroups;
        _groupMembership.BackAction = ShowGroups;
        _groupSettings.BackAction = ShowGroups;
        _groupBulkMembership.BackAction = ShowGroups;
        _calendar.OpenPermissionsAction = ShowCalendarPermissions;
        _calendar.OpenUserCalendarsAction = ShowUserCalendars;
        _calendar.OpenResourcesAction = ShowCalendarResources;
        _calendar.OpenEventsAction = ShowCalendarEvents;

        // One loop wires all four calendar mode pages back to the calendar hub.
        foreach (var page in new[] { _calendarPermissions, _userCalendars, _calendarResources, _calendarEvents })
        {
            page.BackAction = ShowCalendar;
            page.OrganizationsAction = ShowOrganizations;
        }

        _bulkTools.OpenGeneralAction = ShowBulkOperations;
        _bulkTools.OpenGroupsAction = ShowBulkGroupMembership;
        _bulkOperations.BackAction = ShowBulkTools;
        _bulkGroupMembership.BackAction = ShowBulkTools;
        _settings.UseRecoveryCodeAction = UseRecoveryCode;
        // The save handler repeats the constructor's title and branding derivation, so the two
        // must stay in step when either changes.
        _settings.SettingsSaved += (_, _) =>
        {
            ApplicationTitle = _settings.HeaderApplicationTitle;
            BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
                ? "Workspace Admin Tools"
                : _settings.ApplicationName.Trim();
            _calendar.ShowResourceCalendars = _settings.ShowResourceCalendars;
            IsSidebarVisible = _settings.IsNavigationSidebarVisible;
        };
        // The handler runs only when the event is raised, so these settings are also applied once
        // here at construction.
        _calendar.ShowResourceCalendars = _settings.ShowResourceCalendars;
        IsSidebarVisible = _settings.IsNavigationSidebarVisible;
        // With no downloaded file, the message and release URL are shown and the handler returns.
        // Otherwise the installer location opens only if the user confirms.
        GitHubUpdateService.Instance.UpdateReady += async (_, result) =>
        {
            if (result.DownloadedPath is null)
            {
                await DialogService.ShowAsync(
                    "Update Available",
                    result.Message + "\n\nOpen GitHub Releases to download the correct package:\n" + result.ReleaseUrl);
                return;
            }

            if (await DialogService.ConfirmAsync("Update Ready to Install",
                GitHubUpdateService.InstallationInstructions(
                    result.DownloadedPath,
                    result.LatestVersion),
                "Open Installer"))
            {
                GitHubUpdateService.OpenInstallerLocation(result.DownloadedPath);
            }
        };
        // The page held in _ixmelix is activated only while it is the current page and deactivated
        // on any other page change. This keeps its work limited to when it is visible, and
        // navigation state is refreshed after every page change.
        Navigation.PropertyChanged += (_, args) =>
        {
            // Only CurrentPage changes are handled; other navigation property changes are ignored.
            if (args.PropertyName == nameof(NavigationService.CurrentPage))
            {
                if (Navigation.CurrentPage == _ixmelix)
                {
                    // Activation is started without awaiting, so the page change is not held up by
                    // it.
                    _ = _ixmelix.ActivateAsync();
                }
                else
                {
                    _ixmelix.Deactivate();
                }

                NotifyNavigationState();
            }
        };
        // Each organization context change applies the new snapshot to this view model.
        _organizationContext.ContextChanged += (_, args) => ApplyOrganizationContext(args.Snapshot);
    }
}

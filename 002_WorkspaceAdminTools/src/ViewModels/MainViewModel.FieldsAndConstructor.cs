/*
 * Holds the main shell's bindable state and builds one instance of each page view model and
 * service, then wires them together in the constructor. A single GoogleIdentityService is handed
 * to the guards, audit services, API clients and page models. Permission and license checks are
 * supplied as callbacks that read _cloudSession and CurrentMembership when they are invoked, not
 * when the constructor runs. Hub, dashboard and page actions are pointed at Show methods, so pages
 * open each other through the shell and back actions return to their hub. Handlers on settings,
 * navigation, updates and organization context keep the shell in step, and InitializeAsync starts
 * last, after every callback is in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The ObservableProperty attribute makes the toolkit generate a public ShellToolSearch
    /// property that raises PropertyChanged. Code should assign the generated property, because
    /// writing the field directly notifies no binding. The same holds for every field marked this
    /// way below.
    /// </summary>
    [ObservableProperty]
    private string _shellToolSearch = "";

    [ObservableProperty]
    private string _startupInitializationMessage = "Ready to sign in";

    [ObservableProperty]
    private string _processingMessage = "Working...";

    /// <summary>
    /// The three progress strings start empty, so a view bound to them shows no email, count or
    /// percent until code assigns them.
    /// </summary>
    [ObservableProperty]
    private string _processingProgressEmail = string.Empty;

    [ObservableProperty]
    private string _processingProgressCount = string.Empty;

    [ObservableProperty]
    private string _processingProgressPercentText = string.Empty;

    /// <summary>
    /// Each page view model is created once with the shell and kept for its lifetime. The Show
    /// methods wired in the constructor bring up these same instances, which is why
    /// OpenUserToolAction can set UserEmail on a page just before showing it.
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
    private readonly GmailArchiveViewModel _gmailArchive = new();
    private readonly GroupsHubViewModel _groups = new();
    private readonly GroupDirectoryViewModel _groupDirectory = new();
    private readonly GroupMembershipViewModel _groupMembership = new();
    private readonly GroupSettingsViewModel _groupSettings = new();
    private readonly GroupBulkMembershipViewModel _groupBulkMembership = new();
    private readonly CalendarHubViewModel _calendar = new();
    /// <summary>
    /// These are four instances of one CalendarAdminViewModel type, told apart only by the
    /// CalendarToolMode passed in. The loop in the constructor gives all four the same back and
    /// organizations actions.
    /// </summary>
    private readonly CalendarAdminViewModel _calendarPermissions = new(CalendarToolMode.Permissions);
    private readonly CalendarAdminViewModel _userCalendars = new(CalendarToolMode.UserCalendars);
    private readonly CalendarAdminViewModel _calendarResources = new(CalendarToolMode.Resources);
    private readonly CalendarAdminViewModel _calendarEvents = new(CalendarToolMode.Events);
    private readonly DriveExplorerViewModel _drive = new();
    private readonly ReportsViewModel _reports = new();
    private readonly BulkToolsHubViewModel _bulkTools = new();
    private readonly BulkGroupDeleteViewModel _bulkGroupDelete = new();
    /// <summary>
    /// This is a second GroupBulkMembershipViewModel, separate from _groupBulkMembership. This one
    /// returns to the bulk tools hub and the other returns to the groups hub, so each keeps its own
    /// state.
    /// </summary>
    private readonly GroupBulkMembershipViewModel _bulkGroupMembership = new();
    /// <summary>
    /// This one identity service is passed to the guards, audit service, API clients and page
    /// models built in the constructor, so they all act for the same signed-in user.
    /// </summary>
    private readonly Services.Identity.GoogleIdentityService _googleIdentityService = new();
    private readonly ExpiredLicenseViewModel _expiredLicense = new();
    private readonly DisabledOrganizationGateViewModel _disabledOrganizationGate = new();
    private readonly SettingsViewModel _settings = new();
    /// <summary>
    /// This is the shared Instance. The constructor also calls OrganizationContextService.Instance
    /// directly, which reaches this same object.
    /// </summary>
    private readonly Services.Organizations.OrganizationContextService _organizationContext = Services.Organizations.OrganizationContextService.Instance;
    private readonly Services.Organizations.OrganizationProfileService _welcomeOrganizationProfiles = new();
    private readonly Services.Connectors.OrganizationDiagnosticsService _welcomeDiagnostics = new();
    private readonly Services.Connectors.GamEnvironmentDiscoveryService _gamEnvironmentDiscovery = new();
    /// <summary>
    /// These collections are getter-only, so bindings keep the same collection object and contents
    /// must be changed in place rather than replaced.
    /// </summary>
    public ObservableCollection<Models.Organizations.OrganizationProfile> Organizations { get; } = [];
    public ObservableCollection<OrganizationSelectorItem> OrganizationChoices { get; } = [];

    [ObservableProperty]
    private string _applicationTitle = "Workspace Admin Tools";
    /// <summary>
    /// This is only a default. The constructor replaces it with the trimmed ApplicationName setting
    /// when that setting is not blank.
    /// </summary>
    [ObservableProperty] private string _brandingTitle = "Workspace Admin Tools";

    [ObservableProperty]
    private bool _isSidebarVisible = true;

    [ObservableProperty]
    private string _googleSignInCountdown = "0:45";

    /// <summary>
    /// The initial and maximum count are both 1, so only one caller holds it at a time and a second
    /// WaitAsync waits until the holder calls Release.
    /// </summary>
    private readonly SemaphoreSlim _auditCommentNotificationCheck = new(1, 1);

    [ObservableProperty]
    private string _identityStatus = "Not signed in";
    [ObservableProperty]
    private string _welcomeOrganizationName = "";

    [ObservableProperty]
    private string _welcomeOrganizationDomain = "";

    [ObservableProperty]
    private int _welcomeSetupStep = 1;

    /// <summary>
    /// It defaults to "GAM", the first entry of WelcomeConnectorOptions, so the initial value
    /// matches one of the offered choices.
    /// </summary>
    [ObservableProperty]
    private string _welcomeConnectorType = "GAM";

    [ObservableProperty]
    private string _welcomeGamExecutablePath = "";

    [ObservableProperty]
    private string _welcomeGamConfigurationDirectory = "";

    [ObservableProperty]
    private string _welcomeGamSection = "";

    [ObservableProperty]
    private string _welcomeGamDetectionStatus = "GAM has not been checked yet.";

    public ObservableCollection<string> WelcomeGamSections { get; } = [];

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleAdministratorEmail = "";

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountProjectId = "";

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountEmail = "";

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountClientId = "";

    [ObservableProperty]
    private string _welcomeGoogleDirectoryServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleGmailServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleCalendarServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleDriveServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleReportsServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeValidationStatus = "";

    [ObservableProperty]
    private string _welcomeCloudSetupStatus = "Ready to create the secure cloud organization.";
    public ObservableCollection<Core.Connectors.Diagnostics.ConnectorDiagnosticResult> WelcomeDiagnosticResults { get; } = [];
    public string[] WelcomeConnectorOptions { get; } = ["GAM", "Google API"];

    /// <summary>
    /// It defaults to "Owner", the first entry of DemoRoleOptions, so the initial value is one of
    /// the listed roles.
    /// </summary>
    [ObservableProperty]
    private string _demoRole = "Owner";

    [ObservableProperty] private string _demoScenario = "Normal operation";
    public ObservableCollection<Services.Demo.DemoPersona> DemoPersonaOptions { get; } = [];
    public ObservableCollection<string> DemoRoleOptions { get; } = ["Owner", "Administrator", "Auditor"];
    /// <summary>
    /// This is a plain auto-property, so assigning it raises no PropertyChanged on its own, unlike
    /// the generated properties above.
    /// </summary>
    public string LastFeedbackPreview { get; private set; } = string.Empty;

    private string _busyTrackedPageTitle = "";
    private List<Models.Navigation.ShellNavigationEntry>? _shellEntries;
    private string? _lastShellNavigationSection;
    /// <summary>
    /// This is the Gmail page whose directory lookup is switched on. The navigation handler in the
    /// constructor uses it to switch that page off when another page becomes current.
    /// </summary>
    private GmailViewModel? _activeGmailLookupPage;
    private bool _organizationEntryConfirmedForSession;
    private bool _endingSession;
    private int _identitySessionGeneration;

    /// <summary>
    /// Wiring order matters. Services and guards are configured before the page models that use
    /// them, and Navigation exists before its PropertyChanged handler is attached. InitializeAsync
    /// is started only after every callback below is assigned.
    /// </summary>
    public MainViewModel()
    {
        // The header title is taken from settings here only in demo isolation. Otherwise
        // ApplicationTitle keeps its default until SettingsSaved assigns it.
        if (Services.Demo.DemoIsolationGate.IsActive)
        {
            ApplicationTitle = _settings.HeaderApplicationTitle;
        }

        // A blank or whitespace ApplicationName falls back to the default; any other value is
        // trimmed, so "  My Tools " becomes "My Tools". The SettingsSaved handler repeats this
        // rule.
        BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
            ? "Workspace Admin Tools"
            : _settings.ApplicationName.Trim();

        // The organization context and the sensitive-user guard get the same identity service as
        // every other consumer.
        Services.Organizations.OrganizationContextService.Instance.ConfigureIdentity(_googleIdentityService);
        // This is built in the constructor because a field initializer cannot reference the
        // instance field _googleIdentityService. Its BackAction is assigned further down.
        _bulkOperations = new BulkOperationsViewModel(_googleIdentityService);
        Services.Security.SensitiveUserProtectionGuard.ConfigureIdentity(_googleIdentityService);
        // The first callback returns null when the action is allowed and a denial message
        // otherwise, finding the membership in _cloudSession by the organization's domain. With no
        // membership it returns the "not authorized" text; with a membership that lacks the
        // permission it returns the "does not have ... permission" text. The second callback
        // reports whether a cloud session exists.
        OrganizationExecutionAuthorizationGuard.Configure(
            (organization, permission) =>
            {
                var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
                if (membership is null) return $"Access denied: your signed-in WAT account is not authorized for {organization.DisplayName}.";
                return OrganizationPermissionService.HasPermission(membership, permission)
                    ? null
                    : $"Access denied: your signed-in WAT account does not have {permission} permission for {organization.DisplayName}.";
            },
            () => _cloudSession is not null);
        // This passes a method group, so the resolver runs each time it is asked rather than once
        // now.
        Services.Organizations.OrganizationContextService.Instance.ConfigureCloudOrganizationIdResolver(ResolveCloudOrganizationId);
        _administrativeCloudAudit = new Services.Audit.AdministrativeCloudAuditService(_googleIdentityService);
        // The audit service is created first because both the history service and HistoryViewModel
        // receive this same instance.
        AdministrativeHistoryService.ConfigureCloudAudit(_administrativeCloudAudit);
        // The lambda reads CurrentUser on every call, so each call sees whoever is signed in at
        // that moment.
        AdministrativeHistoryService.ConfigureActorProvider(() => _googleIdentityService.CurrentUser);
        _gmailDelegation = new GmailDelegationViewModel();
        _gmailDelegation.ConfigureDelegationGovernance(new WorkspaceAuditApiClient(_googleIdentityService));
        _gmailVacation = new GmailVacationViewModel();
        _history = new HistoryViewModel(_googleIdentityService, _administrativeCloudAudit);
        // These pages receive () => CurrentMembership rather than its current value, so they see
        // an organization selected later.
        _organizationMembers = new OrganizationMembersViewModel(_googleIdentityService, () => CurrentMembership, RefreshSessionAsync);
        _sensitiveUsers = new SensitiveUsersViewModel(_googleIdentityService, () => CurrentMembership);
        _overSeatLicense = new OverSeatLicenseViewModel(_googleIdentityService, RefreshSessionAsync);
        _disabledOrganizationGate.EnableOrganizationAction = EnableDisabledOrganizationForAllAsync;
        // Permission checks made through the service are answered against CurrentMembership as it
        // stands at the moment of the check.
        OrganizationPermissionService.ConfigureActivePermissionProvider(permission =>
            OrganizationPermissionService.HasPermission(CurrentMembership, permission));
        _organizations = new OrganizationsViewModel(_googleIdentityService, RefreshSessionForOrganizationCreationAsync, IsOwnerOfOrganization);
        // It checks GmailDelegationView first and returns without navigating if that permission is
        // missing. It then opens the delegation page for the mailbox and waits for
        // ViewDelegatesCommand. Only afterwards does it pick the delegate whose email equals
        // target, ignoring case. If none matches, SelectedDelegate is set to null.
        _organizations.OpenDelegationReviewAsync = async (mailbox, target) =>
        {
            if (!RequirePermission(OrganizationPermission.GmailDelegationView)) return;
            _gmailDelegation.UserEmail = mailbox;
            ShowGmailDelegation();
            await _gmailDelegation.ViewDelegatesCommand.ExecuteAsync(null);
            _gmailDelegation.SelectedDelegate = _gmailDelegation.Delegates.FirstOrDefault(d => d.Email.Equals(target, StringComparison.OrdinalIgnoreCase));
        };
        _organizations.OpenSensitiveUsersAction = ShowSensitiveUsers;
        _organizations.OpenAuditMentionAction = OpenHistoryMention;
        _organizations.OpenOrganizationSetupAction = OpenAdditionalOrganizationSetupAsync;
        _organizations.OpenRecoveryAction = UseRecoveryCode;
        _organizations.PropertyChanged += (_, _) => NotifyNavigationState();
        _licenseManagement = new LicenseManagementViewModel(_googleIdentityService);
        // A new WorkspaceAuditApiClient is built for each submission, and the caller's
        // cancellation token is passed through.
        _expiredLicense.SubmitInquiryAction = async (email, inquiryType, description, organizationId, cancellationToken) =>
            await new WorkspaceAuditApiClient(_googleIdentityService)
                .SubmitLicenseInquiryAsync(organizationId, email, inquiryType, description, cancellationToken);
        _licenseManagement.PropertyChanged += (_, _) => NotifyNavigationState();
        _directorySyncSettings = new DirectorySyncSettingsViewModel(_settings);
        // The gate receives a callback, so CanRunDirectorySync is read each time the gate is
        // checked.
        Services.Authorization.DirectorySyncRuntimeGate.Configure(() => CanRunDirectorySync);
        // The first callback resolves the entitlement for the active organization and the second
        // for a given organization. Both return null when no membership matches, and the first
        // also returns null when no organization is active. Callers must therefore accept a null
        // entitlement.
        Services.Authorization.DirectorySyncOrganizationLicenseGate.Configure(
            async () =>
            {
                var organization = _organizationContext.Current.ActiveOrganization;
                if (organization is null) return null;
                var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
                return membership is null
                    ? null
                    : await new WorkspaceAuditApiClient(_googleIdentityService).GetOrganizationEntitlementAsync(membership.OrganizationId);
            },
            async organization =>
            {
                var membership = OrganizationPermissionService.FindMembership(_cloudSession, organization.Domain);
                return membership is null
                    ? null
                    : await new WorkspaceAuditApiClient(_googleIdentityService).GetOrganizationEntitlementAsync(membership.OrganizationId);
            });
        // Navigation is created here, before the PropertyChanged subscription near the end of the
        // constructor, so that handler attaches to this instance.
        Navigation = new NavigationService(_dashboard, "Overview", "Ready");
        _dashboard.ShowUsersAction = ShowUsers;
        _users.AddSensitiveUserAction = async selectedUser => await _sensitiveUsers.AddUserAsync(selectedUser.Email, selectedUser.DisplayName);
        // With no membership this returns an empty array without calling the API.
        _users.LoadOrganizationalUnitsAction = async () =>
        {
            var organization = CurrentMembership;
            return organization is null ? Array.Empty<CloudOrganizationalUnitGovernance>() :
                await new WorkspaceAuditApiClient(_googleIdentityService).GetOrganizationalUnitGovernanceAsync(organization.OrganizationId);
        };
        // This moves the given emails into the target unit's record. Every record first drops
        // those emails, the record whose path equals the target (ignoring case) gets them
        // appended, duplicates are removed ignoring case, and every record is written back.
        // Example: A holds x and y, B holds z; moving x to B leaves A with y and B with z and x.
        // If no record has the target path, the emails are removed everywhere and added nowhere.
        _users.AssignManagementGroupUsersAction = async (target, emails) =>
        {
            var organization = CurrentMembership ?? throw new InvalidOperationException("No organization is selected.");
            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            var records = await client.GetOrganizationalUnitGovernanceAsync(organization.OrganizationId);
            var selected = emails.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records)
            {
                var isTarget = string.Equals(record.OrganizationalUnitPath, target.OrganizationalUnitPath, StringComparison.OrdinalIgnoreCase);
                var retained = record.MemberEmails.Where(x => !selected.Contains(x)).ToList();
                if (isTarget) retained.AddRange(emails);
                record.MemberEmails = retained.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                await client.UpsertOrganizationalUnitGovernanceAsync(organization.OrganizationId, record);
            }
        };
        // These loaders return empty arrays, or default settings, when no organization is
        // selected, while the save below throws instead.
        _users.LoadGenericIdsAction = async () => (CurrentMembership is { } membership
            ? await new WorkspaceAuditApiClient(_googleIdentityService).GetGenericIdsAsync(membership.OrganizationId)
            : Array.Empty<CloudGenericIdGovernance>());
        _users.LoadFreelancersAction = async () => (CurrentMembership is { } membership
            ? await new WorkspaceAuditApiClient(_googleIdentityService).GetFreelancersAsync(membership.OrganizationId)
            : Array.Empty<CloudFreelancerGovernance>());
        _users.LoadAccountGovernanceSettingsAction = async () => CurrentMembership is { } membership
            ? await new WorkspaceAuditApiClient(_googleIdentityService).GetAccountGovernanceSettingsAsync(membership.OrganizationId)
            : new CloudAccountGovernanceSettings();
        _users.SaveAccountGovernanceSettingsAction = async settings =>
        {
            var membership = CurrentMembership ?? throw new InvalidOperationException("No organization is selected.");
            await new WorkspaceAuditApiClient(_googleIdentityService).UpdateAccountGovernanceSettingsAsync(membership.OrganizationId, settings);
        };
        // The returned task is discarded, so the action returns at once while setup continues.
        _users.StartGenericIdSetupAction = (email, name, managementGroup) => _ = StartGenericIdSetupFromEmployeeAsync(email, name, managementGroup);
        _users.StartFreelancerSetupAction = (email, name, managementGroup) => _ = StartFreelancerSetupFromEmployeeAsync(email, name, managementGroup);
        // Keys are fixed strings, and an unknown key matches no case and does nothing. Each case
        // sets the target page's email before showing it, except reports, which ignores the email.
        // History uses the email as search text, and drive also switches the source to "User
        // Drive".
        _users.OpenUserToolAction = (tool, email) =>
        {
            switch (tool)
            {
                case "gmail-delegation": _gmailDelegation.UserEmail = email; ShowGmailDelegation(); break;
                case "gmail-vacation": _gmailVacation.UserEmail = email; ShowGmailVacation(); break;
                case "gmail-forwarding": _gmailForwarding.UserEmail = email; ShowGmailForwarding(); break;
                case "gmail-send-as": _gmailSendAs.UserEmail = email; ShowGmailSendAs(); break;
                case "gmail-signature": _gmailSignature.UserEmail = email; ShowGmailSignature(); break;
                case "gmail-filters": _gmailFilters.UserEmail = email; ShowGmailFilters(); break;
                case "gmail-protocols": _gmailProtocols.UserEmail = email; ShowGmailProtocols(); break;
                case "calendar-permissions": _calendarPermissions.UserEmail = email; ShowCalendarPermissions(); break;
                case "calendar-events": _calendarEvents.UserEmail = email; ShowCalendarEvents(); break;
                case "drive": _drive.Source = "User Drive"; _drive.UserEmail = email; ShowDrive(); break;
                case "reports": ShowReports(); break;
                case "history": _history.SearchText = email; ShowHistory(); break;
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
        // The count is read through a callback, so the dashboard sees the current number of
        // history mention notifications each time it asks.
        _dashboard.UnresolvedAuditCommentCountProvider = () => _history.MentionNotifications.Count;
        _gmailHub.OpenDelegationAction = ShowGmailDelegation;
        _gmailHub.OpenVacationAction = ShowGmailVacation;
        _gmailHub.OpenForwardingAction = ShowGmailForwarding;
        _gmailHub.OpenSendAsAction = ShowGmailSendAs;
        _gmailHub.OpenSignatureAction = ShowGmailSignature;
        _gmailHub.OpenFiltersAction = ShowGmailFilters;
        _gmailHub.OpenProtocolsAction = ShowGmailProtocols;
        _gmailHub.OpenArchiveAction = ShowGmailArchive;
        // Every Gmail tool page returns to the Gmail hub and can open the organizations page.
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
        _gmailArchive.BackAction = ShowGmail;
        _gmailArchive.OrganizationsAction = ShowOrganizations;
        _groups.OpenDirectoryAction = ShowGroupDirectory;
        // Permission is checked before navigating. The membership page is shown first and then
        // told which group to open.
        _groupDirectory.OpenMembershipAction = group =>
        {
            if (!RequirePermission(OrganizationPermission.GroupMembershipView)) return;
            ShowGroupMembership(); _groupMembership.OpenGroup(group);
        };
        // This is true only when the current role is "Owner", ignoring case. With no membership
        // the comparison yields null, which is not equal to true, so the result is false.
        _dashboard.CanReadCoreConnection = () => CurrentMembership?.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase) == true;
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
        // This single loop gives the four calendar pages the same back and organizations actions.
        foreach (CalendarAdminViewModel page in new[] { _calendarPermissions, _userCalendars, _calendarResources, _calendarEvents })
        {
            page.BackAction = ShowCalendar;
            page.OrganizationsAction = ShowOrganizations;
        }
        // The bulk pages return to the bulk tools hub, not to the hubs of their own areas.
        _bulkTools.OpenGeneralAction = ShowBulkOperations;
        _bulkTools.OpenGroupsAction = ShowBulkGroupMembership;
        _bulkGroupDelete.BackAction = ShowBulkTools;
        _bulkOperations.BackAction = ShowBulkTools;
        _bulkGroupMembership.BackAction = ShowBulkTools;
        // Settings receives commands and methods from this view model, so these operations run
        // here rather than inside the settings page.
        _settings.UseRecoveryCodeAction = UseRecoveryCode;
        _settings.ProtectGoogleKeysAction = ProtectGoogleKeysCommand;
        _settings.ReviewOriginalGoogleKeysAction = ReviewOriginalGoogleKeysCommand;
        _settings.DisconnectGoogleAction = DisconnectGoogleCommand;
        // This handler reapplies every setting the shell mirrors whenever settings are saved.
        _settings.SettingsSaved += (_, _) =>
        {
            ApplicationTitle = _settings.HeaderApplicationTitle;
            BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
                ? "Workspace Admin Tools"
                : _settings.ApplicationName.Trim();
            _calendar.ShowResourceCalendars = _settings.ShowResourceCalendars;
            // Loading the settings raises SettingsSaved too, so the Directory Sync pages get the
            // stored options at start as well as after a save.
            _directorySyncSettings.RefreshContactsWhenOpened = _settings.RefreshContactsWhenOpened;
            _directorySyncSettings.ClearComparisonWhenLeaving = _settings.ClearComparisonWhenLeaving;
            _directorySyncSettings.ShowNoChangeResults = _settings.ShowNoChangeResults;
            IsSidebarVisible = _settings.IsNavigationSidebarVisible;
            // The Resource Calendars entry reads ShowResourceCalendars, so the entries are
            // refreshed for the sidebar, the Calendar hub and the tool search.
            RefreshCompactNavigation();
        };
        // These values are also applied once here, so they are in place before the first
        // SettingsSaved.
        _calendar.ShowResourceCalendars = _settings.ShowResourceCalendars;
        IsSidebarVisible = _settings.IsNavigationSidebarVisible;
        // Without a downloaded file, only a notice with the release link is shown. With one, the
        // user is asked to confirm, and declining does nothing. An exception while starting the
        // install is shown in a dialog instead of escaping the async handler.
        Services.Updates.GitHubUpdateService.Instance.UpdateReady += async (_, result) =>
        {
            if (result.DownloadedPath is null) { await Services.DialogService.ShowAsync("Update Available", result.Message + "\n\nOpen GitHub Releases to download the correct package:\n" + result.ReleaseUrl); return; }
            if (await Services.DialogService.ConfirmAsync("Update Ready", $"Workspace Admin Tools {result.LatestVersion} is downloaded and verified.\n\nRestart WAT and install this update now?", "Restart and Update"))
            {
                try { await Services.Updates.InAppUpdateCoordinator.BeginInstallAndRestartAsync(result.DownloadedPath); }
                catch (Exception exception) { await Services.DialogService.ShowAsync("Update could not start", exception.Message); }
            }
        };
        // The handler reacts only to CurrentPage and CurrentPageTitle changes and ignores other
        // navigation properties.
        Navigation.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NavigationService.CurrentPage))
            {
                // The previous Gmail page is switched off before the new page is checked, so at
                // most one Gmail page has directory lookup on. Moving to a non-Gmail page leaves
                // none active.
                if (_activeGmailLookupPage is not null) _activeGmailLookupPage.IsDirectoryLookupActive = false;
                _activeGmailLookupPage = Navigation.CurrentPage as GmailViewModel;
                if (_activeGmailLookupPage is not null)
                {
                    _activeGmailLookupPage.IsDirectoryLookupActive = true;
                    // Suggestions load in the background, and the handler does not wait for them.
                    _ = _activeGmailLookupPage.EnsureDirectorySuggestionsAsync();
                }
                // The Ixmelix page is activated only while it is the current page and deactivated
                // on every other navigation.
                if (Navigation.CurrentPage == _ixmelix) _ = _ixmelix.ActivateAsync();
                else _ixmelix.Deactivate();
                NotifyNavigationState();
            }
            else if (e.PropertyName == nameof(NavigationService.CurrentPageTitle))
                OnPropertyChanged(nameof(ShellCurrentTool));
        };
        // Each context update applies its snapshot to the shell.
        _organizationContext.ContextUpdated += (_, e) => ApplyOrganizationContext(e.Snapshot);
        // Startup loads the local configuration; until it finishes the startup overlay is shown.
        _ = InitializeAsync();
    }
}

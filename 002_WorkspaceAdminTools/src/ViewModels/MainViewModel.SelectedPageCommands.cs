/*
 * Routes the shell's navigation commands to feature pages by replacing SelectedPageViewModel with
 * a newly built page, so each command discards the previous page instead of reusing it. Most
 * commands only construct a page from injected services or pass this view model to it. The
 * organization commands do more: some refresh cached admin data or the stored people data first,
 * and some check or renew the cloud sign-in before they open a page. The people-refresh commands
 * share the IsRefreshingPeople flag and the Operation*Text status fields, so only one refresh runs
 * at a time and the shell shows its progress. Failures are reported through notifications, never
 * rethrown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Directory;
using WorkspaceAdminTools.Helpers;
using WorkspaceAdminTools.Models.Admin.Directories;
using WorkspaceAdminTools.Models.Navigation;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Database;
using WorkspaceAdminTools.Services.Updates;

namespace WorkspaceAdminTools.ViewModels;

/// <summary>
/// Represents the main window state and routes shell commands into the existing feature screens.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Each [RelayCommand] method here gets a generated command property that the shell binds to.
    /// Building a new page on every call means a page never keeps state from an earlier visit.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowDirectorySyncNeverSync() =>
        SelectedPageViewModel = new DirectorySyncNeverSyncViewModel(_adminAuditService, _database, _adminSessionStore);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowDirectorySyncHistory() =>
        SelectedPageViewModel = new DirectorySyncHistoryViewModel(_adminAuditService, _adminSessionStore);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowDirectorySyncSettings() =>
        SelectedPageViewModel = new DirectorySyncSettingsViewModel(_directorySyncSettingsService);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmail() => SelectedPageViewModel = new GmailViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailDelegationNav() => SelectedPageViewModel = new GmailDelegationPlaceholderViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailVacationNav() => SelectedPageViewModel = new GmailVacationPlaceholderViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailForwardingNav() => SelectedPageViewModel = new GmailForwardingPlaceholderViewModel();

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailSendAsNav() => SelectedPageViewModel = new GmailSendAsPlaceholderViewModel();

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailSignatureNav() => SelectedPageViewModel = new GmailSignaturePlaceholderViewModel();

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailFiltersNav() => SelectedPageViewModel = new GmailFiltersPlaceholderViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailProtocolsNav() => SelectedPageViewModel = new GmailProtocolsPlaceholderViewModel();

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailArchiveNav() => SelectedPageViewModel = new GmailArchivePlaceholderViewModel();

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGroups() => SelectedPageViewModel = new GroupsViewModel(this);

    /// <summary>
    /// The filter is set before the page is built, so a GroupsViewModel that reads it from this
    /// view model when it is constructed sees "type:all".
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGroupDirectoryNav() { GroupFilterText = "type:all"; SelectedPageViewModel = new GroupsViewModel(this); }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGroupMembershipNav()
    {
        // These entries are built in place rather than taken from ShellNavigationCatalog, so the
        // membership page lists exactly these three tools, in this order.
        var entries = new System.Collections.Generic.List<ShellNavigationEntry>
        {
            new ShellNavigationEntry("g", "Alias Management", "Groups").Configured("Scoped recipient planner with mixed-identity, recipient-limit, and strict-sender-affinity guardrails."),
            new ShellNavigationEntry("g", "Single Group Membership", "Groups").Configured("Combined existing-user and Cloud Identity email membership per selected group."),
            new ShellNavigationEntry("g", "Bulk Membership", "Groups").Configured("Imported and manually pasted emails with duplicate, matching, and ownership planning.")
        };
        SelectedPageViewModel = new PlaceholderPageViewModel("Membership", "Group membership tools for grants, audits, connected matching, group hibernation", entries);
    }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGroupSettingsNav() => SelectedPageViewModel = new GroupsViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGroupBulkMembershipNav() => SelectedPageViewModel = new BulkToolsViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowCalendar() => SelectedPageViewModel = new CalendarViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowCalendarPermissionsNav() => SelectedPageViewModel = new CalendarViewModel(this);

    /// <summary>
    /// This sets CalendarDomainFilter before building the page, as the resources command does too.
    /// ShowCalendar and ShowCalendarPermissionsNav leave the filter as it was last set.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowUserCalendarsNav() { CalendarDomainFilter = "user"; SelectedPageViewModel = new CalendarViewModel(this); }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowCalendarResourcesNav() { CalendarDomainFilter = "resources"; SelectedPageViewModel = new CalendarViewModel(this); }

    /// <summary>
    /// Only the primary "Calendar Tools" catalog entries are shown. ToArray takes a snapshot of
    /// them when the command runs.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowCalendarEventsNav() =>
        SelectedPageViewModel = new PlaceholderPageViewModel(
            "Events",
            "Calendar event operations and attendee tools are in development.",
            ShellNavigationCatalog.Entries("Calendar Tools").Where(x => x.IsPrimary).ToArray(),
            "Events workflows will be added without changing the selected cloud service boundary.");

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowDrive() =>
        SelectedPageViewModel = new PlaceholderPageViewModel("Drive", "Drive administration and user activity research", ShellNavigationCatalog.Entries("Drive Tools"));

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowReports() => SelectedPageViewModel = new ReportsViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowBulkTools() => SelectedPageViewModel = new BulkToolsViewModel(this);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowHistory() => SelectedPageViewModel = new HistoryViewModel(_database);

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async void SyncOrganizationOwnerAccess()
    {
        // The page is created only after the cached admin data has been refreshed. Because this is
        // async void, an exception from the refresh is caught and published here.
        try
        {
            await _adminDataRefreshService.RefreshAsync();
            SelectedPageViewModel = new OrganizationOwnerAccessAuditViewModel(_adminAuditService, _adminSessionStore);
        }
        catch (Exception ex) { NotificationCenter.Publish("ADMIN-REFRESH", ex.Message, RuntimeNoticeSeverity.Error, ex.ToString()); }
    }
    private string? OrganizationId(OrganizationProfile? organization)
    {
        // FirstOrDefault returns the first matching cloud organization, so if two share a primary
        // domain, the earlier one in the session's list wins.
        var match = _cloudSession?.Organizations.FirstOrDefault(cloud =>
            string.Equals(cloud.PrimaryDomain.Trim().TrimStart('@'), organization?.Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        return match?.OrganizationId;
    }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ToggleOrganizationsNavigation()
    {
        // The title is raised by hand because OrganizationsNavigationTitle is computed from
        // IsOrganizationsExpanded and is not raised with it.
        IsOrganizationsExpanded = !IsOrganizationsExpanded;
        Notify(nameof(OrganizationsNavigationTitle));
    }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowOrganizationProfile() => SelectedPageViewModel = new OrganizationProfileViewModel(_cloudSession, OrganizationId(_selectedOrganization));

    /// <summary>
    /// This runs the shared people workflow refresh and updates only the status fields. Unlike the
    /// other organization commands, it does not change SelectedPageViewModel.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async Task ShowOrganizationManagementGroups()
    {
        // The method returns early when a refresh is already running or a required service is
        // missing. Without the IsRefreshingPeople check, a second click could start a second
        // refresh over the same stored data.
        if (IsRefreshingPeople || _peopleSchemaService is null || _database is null) return;
        try
        {
            IsRefreshingPeople = true;
            OperationStateText = "Refreshing people";
            OperationStatusText = "Loading current people.";
            OperationDetailText = "Populating the organization people list.";
            // The configured database path is used when there is one; otherwise the path is
            // resolved the default way. The refresh writes to this file.
            var sqlitePath = _persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath();
            // The token provider is created before any work and disposed when the try block ends.
            // If the sign-in cannot be set up, this throws into the catch before the schema is
            // touched.
            using var session = await _cloudSession!.CreateAccessTokenProviderAsync();
            await _peopleSchemaService.EnsureSchemaAsync();
            await _peopleWorkflow!.RefreshAsync(OrganizationId(_selectedOrganization), GroupCustomerId(_selectedOrganization), sqlitePath);
        }
        catch (Exception ex)
        {
            AddNotification(new RuntimeNotice("DATABASE-REFRESH", ex.Message, DateTimeOffset.Now, ex.ToString()));
            OperationStateText = "People refresh failed";
            OperationStatusText = ex.Message;
        }
        finally
        {
            // This runs after both success and failure, so the detail line always shows a
            // completion time, and the flag is cleared so the next refresh can start.
            OperationDetailText = $"Completed {DateTimeOffset.Now:g}";
            IsRefreshingPeople = false;
        }
    }

    /// <summary>
    /// If no organization is selected, the selector entry marked as the main organization is used.
    /// If neither exists, the page gets a null id.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowOrganizationCoreIntegration() =>
        SelectedPageViewModel = new OrganizationLinkedAppsViewModel(OrganizationId(_selectedOrganization ?? OrganizationSelectorItems.FirstOrDefault(item => item.IsMainOrganization)?.Organization));

    /// <summary>
    /// Makes sure the cloud session holds a token for the selected organization before opening the
    /// group hierarchy page. If no token is available, it starts organization selection and leaves
    /// the current page in place.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async Task ShowOrganizationCoreAutomation()
    {
        try
        {
            var liveCustomerId = _selectedOrganization?.CustomerId ?? string.Empty;
            var expectedOrganizationId = OrganizationId(_selectedOrganization);
            // The session is treated as already pointing at this organization only if one of its
            // organizations has both the selected profile's customer id and the id found by
            // domain. A missing session or a blank customer id counts as no match.
            var hasMatchingLiveOrganization = !string.IsNullOrWhiteSpace(liveCustomerId) && _cloudSession?.Organizations.Any(x => x.CustomerId == liveCustomerId && x.OrganizationId == expectedOrganizationId) == true;
            // When there is no match, the cached credentials are invalidated, but only if a token
            // path setting exists and that file is on disk. The target of the stored credential
            // whose organization id matches is preferred; the saved path is the fallback.
            if (!hasMatchingLiveOrganization && _database is not null && !string.IsNullOrWhiteSpace(expectedOrganizationId))
            {
                var savedTokenPath = await _database.GetJsonSettingAsync("Admin.Organization.GoogleTokenPath");
                if (!string.IsNullOrWhiteSpace(savedTokenPath) && File.Exists(savedTokenPath))
                    await _cloudSession!.InvalidateAsync(new WorkspaceAdminTools.Services.Security.ManagedGoogleCredentialStore().LoadAll().FirstOrDefault(x => x.OrganizationId == expectedOrganizationId)?.OriginalReceipt.Target ?? savedTokenPath);
            }
            // This token is read after any invalidation, so a stale token for another organization
            // is not picked up.
            var oauthToken = await _cloudSession!.GetAccessTokenAsync();
            // An empty token starts organization selection with the organization-management
            // scopes. The token is then nulled, so the check below returns even if the selection
            // succeeded; the user runs the command again to open the page.
            if (string.IsNullOrWhiteSpace(oauthToken) && _database is not null)
            {
                var organizationId = OrganizationId(_selectedOrganization) ?? string.Empty;
                var requestedScopes = new WorkspaceAdminTools.Services.Security.GoogleOAuthScopeRegistry().Build(WorkspaceAdminTools.Services.Security.GoogleWorkAccess.OrganizationManagement);
                await _cloudSession.SelectOrganizationAsync(organizationId, WorkspaceAdminTools.Services.Security.GoogleWorkAccess.OrganizationManagement, requestedScopes, _searchAllOrganizations);
                oauthToken = null;
            }
            // Without a token no page is built, and the current page stays on screen.
            if (string.IsNullOrWhiteSpace(oauthToken)) return;
            var userId = OrganizationId(_selectedOrganization) ?? string.Empty;
            var dbPath = _persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath();
            var repository = new ManagedGroupHierarchyRepository(dbPath);
            // The page gets a factory rather than a provider, so it can ask for a fresh token
            // provider whenever it needs one. The database path is passed along with the
            // repository built on that same file.
            SelectedPageViewModel = new ManagedGroupHierarchyPageViewModel(
                repository,
                userId,
                () => _cloudSession!.CreateAccessTokenProviderAsync(),
                dbPath);
        }
        catch (Exception ex) { NotificationCenter.Publish("SETUP-HIERARCHY", $"Could not open configuration: {ex.Message}", RuntimeNoticeSeverity.Error, ex.ToString()); SelectedPageViewModel = HomeViewModel.ForWizard("Automation"); }
    }

    /// <summary>
    /// As with SyncOrganizationOwnerAccess, the page is built only after the admin data refresh
    /// succeeds. A refresh failure is published and leaves the current page in place.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async void ShowOrganizationAccountActionCenter()
    {
        // The command returns silently if any of the six checked services is missing, so no page
        // and no notice appear.
        if (_adminAuditService is null || _adminSessionStore is null || _database is null || _directorySyncRuleService is null || _managedIdentityNameService is null || _autonomousIdentityLifecycleService is null) return;
        try
        {
            await _adminDataRefreshService.RefreshAsync();
            SelectedPageViewModel = new OrganizationAccountActionCenterViewModel(_adminAuditService, _adminSessionStore, _database, _directorySyncRuleService, _managedIdentityNameService, _autonomousIdentityLifecycleService, _adminReconciliationDataService);
        }
        catch (Exception ex) { NotificationCenter.Publish("ADMIN-REFRESH", ex.Message, RuntimeNoticeSeverity.Error, ex.ToString()); }
    }

    /// <summary>
    /// Rebuilds the stored People cache from a live directory read and then shows a People list
    /// loaded from the database. Every write runs before the page is shown, so the page reflects
    /// the new cache.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async Task ShowOrganizationGenericIds()
    {
        // This uses the same re-entry guard and status protocol as the other people refreshes.
        if (IsRefreshingPeople || _peopleSchemaService is null || _database is null) return;
        try
        {
            IsRefreshingPeople = true;
            OperationStateText = "Refreshing people";
            OperationStatusText = "Loading directory users and contacts.";
            OperationDetailText = "Replacing the stored People cache with the latest successful directory read.";
            var sqlitePath = _persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath();
            using var session = await _cloudSession!.CreateAccessTokenProviderAsync();
            var organizationId = OrganizationId(_selectedOrganization);
            var organizationDomain = _selectedOrganization?.Domain ?? string.Empty;
            // The schema is ensured before the in-memory read and before all of the ReplaceAll
            // writes below, so those writes have their tables.
            await _peopleSchemaService.EnsureSchemaAsync();
            var page = new WorkspaceAdminTools.ViewModels.Admin.PeopleListViewModel(_database);
            await page.RefreshCoreAsync(organizationId, organizationDomain);
            // The alias and connection repositories are optional. When either is null, the await
            // completes at once and that table is left untouched.
            await (_peopleAliasRepository?.ReplaceAllAsync(page.AliasDirectory.Entries) ?? Task.CompletedTask);
            await (_peopleConnectionRepository?.ReplaceAllAsync(page.ConnectionDirectory.Entries, page.Refreshed) ?? Task.CompletedTask);
            // The people rows are replaced with the read's Refreshed time and organization id. The
            // later group-count, classification and metadata steps run only after this write has
            // finished.
            await _peopleRepository!.ReplaceAllAsync(page.Directory.Entries, page.Refreshed, sqlitePath, organizationId);
            await _peopleService!.RefreshGroupCountsAsync(OrganizationId(_selectedOrganization), GroupCustomerId(_selectedOrganization));
            await _peopleClassificationService!.AddMissingAsync(OrganizationId(_selectedOrganization) ?? string.Empty, _selectedOrganization?.Domain ?? string.Empty);
            await _peopleMetadataService!.LoadDeferredAsync();
            // A second PeopleListViewModel is built for display, not the one used for the read, so
            // what the page shows comes from the database.
            SelectedPageViewModel = new WorkspaceAdminTools.ViewModels.Admin.PeopleListViewModel(_database);
        }
        catch (Exception ex)
        {
            AddNotification(new RuntimeNotice("PEOPLE-CACHE", ex.Message, DateTimeOffset.Now, ex.ToString()));
            OperationStateText = "People refresh failed";
            OperationStatusText = ex.Message;
        }
        finally
        {
            OperationDetailText = $"Completed {DateTimeOffset.Now:g}";
            IsRefreshingPeople = false;
        }
    }

    /// <summary>
    /// This performs the same workflow refresh, status text and failure handling as
    /// ShowOrganizationManagementGroups, and it does not change the current page either.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async Task ShowOrganizationFreelancers()
    {
        if (IsRefreshingPeople || _peopleSchemaService is null || _database is null) return;
        try
        {
            IsRefreshingPeople = true;
            OperationStateText = "Refreshing people";
            OperationStatusText = "Loading current people.";
            OperationDetailText = "Populating the organization people list.";
            var sqlitePath = _persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath();
            using var session = await _cloudSession!.CreateAccessTokenProviderAsync();
            await _peopleSchemaService.EnsureSchemaAsync();
            await _peopleWorkflow!.RefreshAsync(OrganizationId(_selectedOrganization), GroupCustomerId(_selectedOrganization), sqlitePath);
        }
        catch (Exception ex)
        {
            AddNotification(new RuntimeNotice("DATABASE-REFRESH", ex.Message, DateTimeOffset.Now, ex.ToString()));
            OperationStateText = "People refresh failed";
            OperationStatusText = ex.Message;
        }
        finally
        {
            OperationDetailText = $"Completed {DateTimeOffset.Now:g}";
            IsRefreshingPeople = false;
        }
    }

    /// <summary>
    /// The token check repeats the one in ShowOrganizationCoreAutomation, but there is no return
    /// when the token is empty. The users page is always built, and it gets its own callbacks for
    /// selecting the organization and getting tokens.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async Task ShowOrganizationConnectionTest()
    {
        try
        {
            var liveCustomerId = _selectedOrganization?.CustomerId ?? string.Empty;
            var expectedOrganizationId = OrganizationId(_selectedOrganization);
            // This is the same match between the selected profile and the session as in the
            // automation command: both the customer id and the domain-derived organization id must
            // agree.
            var hasMatchingLiveOrganization = !string.IsNullOrWhiteSpace(liveCustomerId) && _cloudSession?.Organizations.Any(x => x.CustomerId == liveCustomerId && x.OrganizationId == expectedOrganizationId) == true;
            if (!hasMatchingLiveOrganization && _database is not null && !string.IsNullOrWhiteSpace(expectedOrganizationId))
            {
                var savedTokenPath = await _database.GetJsonSettingAsync("Admin.Organization.GoogleTokenPath");
                if (!string.IsNullOrWhiteSpace(savedTokenPath) && File.Exists(savedTokenPath))
                    await _cloudSession!.InvalidateAsync(new WorkspaceAdminTools.Services.Security.ManagedGoogleCredentialStore().LoadAll().FirstOrDefault(x => x.OrganizationId == expectedOrganizationId)?.OriginalReceipt.Target ?? savedTokenPath);
            }
            var oauthToken = await _cloudSession!.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(oauthToken) && _database is not null)
            {
                var organizationId = OrganizationId(_selectedOrganization) ?? string.Empty;
                var requestedScopes = new WorkspaceAdminTools.Services.Security.GoogleOAuthScopeRegistry().Build(WorkspaceAdminTools.Services.Security.GoogleWorkAccess.OrganizationManagement);
                await _cloudSession.SelectOrganizationAsync(organizationId, WorkspaceAdminTools.Services.Security.GoogleWorkAccess.OrganizationManagement, requestedScopes, _searchAllOrganizations);
                oauthToken = null;
            }
            // userId is computed but not passed to the users page, which works from the session
            // callbacks instead.
            var userId = OrganizationId(_selectedOrganization) ?? string.Empty;
            // The page is loaded through the cloud session with all-users scope. It can re-select
            // an organization by id, create a token provider, read the current token, and request
            // the organization-management scopes.
            SelectedPageViewModel = await WorkspaceAdminTools.Services.Admin.UsersPageViewModel.FromCloudSessionAsync(
                WorkspaceAdminTools.Services.Admin.UserGroupScope.AllUsers,
                id => _cloudSession!.SelectOrganizationAsync(id, WorkspaceAdminTools.Services.Security.GoogleWorkAccess.OrganizationManagement, CancellationToken.None),
                () => _cloudSession!.CreateTokenProviderAsync(WorkspaceAdminTools.Services.Security.GoogleWorkAccess.OrganizationManagement),
                () => _cloudSession!.GetAccessTokenAsync(),
                CloudSession.OrganizationManagementScopes);
            ((WorkspaceAdminTools.ViewModels.Admin.UsersViewModel)SelectedPageViewModel).RefreshRequested += (_, _) =>
            {
                // Each refresh event builds a new repository and metadata service on the current
                // database path, so a changed path is picked up.
                var repository = new WorkspaceAdminTools.Services.Database.SqliteUserProfileRepository((_persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath()));
                var metadataService = new WorkspaceAdminTools.Services.Admin.UserProfileMetadataService(_cloudSession!.CreateAccessTokenProviderAsync, repository);
                // The deferred metadata load starts without being awaited, so the event handler
                // returns at once. It uses the emails and Refreshed time of whatever page is
                // selected when the event fires.
                _ = metadataService.LoadDeferredAsync(((WorkspaceAdminTools.ViewModels.Admin.UsersViewModel)SelectedPageViewModel).Rows.Select(x => x.Email), ((WorkspaceAdminTools.ViewModels.Admin.UsersViewModel)SelectedPageViewModel).Refreshed);
            };
        }
        catch (Exception ex) { NotificationCenter.Publish("LOAD-USERS", ex.Message, RuntimeNoticeSeverity.Error, ex.ToString()); SelectedPageViewModel = new WorkspaceAdminTools.Services.Admin.UsersPageViewModel(WorkspaceAdminTools.Services.Admin.UserGroupScope.AllUsers, Array.Empty<WorkspaceAdminTools.Models.Admin.Users.WorkspaceUserEntry>()); }
    }

    /// <summary>
    /// Setting the page synchronously and returning a completed task keeps the Task-returning shape
    /// that the generated command expects.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private Task ShowOrganizationNotifications()
    {
        SelectedPageViewModel = GodAdminOrganizationsViewModels.Notifications(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows a one-line summary built from the stored notifications for the daily license
    /// assignment template. If no database is configured, it returns and keeps the current page.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private async Task ShowOrganizationLicense()
    {
        if (_database is null) return;
        var repository = new SqliteNotificationRepository((_persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath()));
        var all = await repository.LoadAsync();
        var total = all.Count(x => x.TemplateId == "license.daily-assignment-summary");
        // Subtracting the time of day from Now gives local midnight. At 14:30 the cutoff is 00:00
        // today, so only events created since midnight count as current.
        var current = all.Count(x => x.TemplateId == "license.daily-assignment-summary" && x.CreatedAt >= DateTimeOffset.Now.Subtract(DateTimeOffset.Now.TimeOfDay));
        // With 2 events today and 10 in total, the text reads "2 license update(s) today; 10 total
        // history events."
        SelectedPageViewModel = new DataPlaceholderViewModel("License", current > 0 ? $"{current} license update(s) today; {total} total history events." : $"No license updates today; {total} total history events.");
    }

    /// <summary>
    /// The members page is built only when the session reports that it can launch it. Group options
    /// come from the managed group repository for the selected domain, mapped to email and display
    /// name. Otherwise a placeholder is shown.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowOrganizationMembers()
    {
        if (_database is null) return;
        // The `== true` comparison treats a missing session the same as a session that cannot
        // launch members.
        if (_cloudSession?.CanLaunchCloudIdentityMembers == true)
            SelectedPageViewModel = new MembersViewModel(() => _cloudSession.CreateTokenProviderAsync(WorkspaceAdminTools.Services.Security.GoogleWorkAccess.Groups, CancellationToken.None), LoadGroupOptions: async () => (await new ManagedGroupRepository((_persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath())).LoadAsync(_selectedOrganization?.Domain ?? string.Empty)).Select(x => new GroupOption(x.Email, x.DisplayName)).ToList());
        else
            SelectedPageViewModel = new DataPlaceholderViewModel("People", "Checking digital-identity group read access.");
    }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowLicenseManagement()
    {
        SelectedPageViewModel = GodAdminOrganizationsViewModels.License(this);
    }

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowSettings() => SelectedPageViewModel = CreateSettingsViewModel();

    /// <summary>
    /// Builds a new settings page on every call, sharing one resolved database path between the
    /// dependency probes, the backup service and the page itself.
    /// </summary>
    private SettingsViewModel CreateSettingsViewModel()
    {
        var sqlitePath = _persistenceSetup?.DatabasePath ?? DbPathManager.ResolveSqlitePath();
        // The capability probe is created only when a host is present; otherwise null is passed.
        // The decision service always reads from the database.
        var probes = new WorkspaceAdminTools.Services.Operations.ClientDependencyProbeService(new WorkspaceAdminTools.Services.Operations.FunctionalClientDependencyRequirementCatalog(), _host is null ? null : WorkspaceAdminTools.Wizard.Services.ClientCapabilityProbeService.CreateForApplicationRoot(_database!, sqlitePath, AppContext.BaseDirectory), new DatabaseClientCapabilityDecisionService(_database!));
        // The theme-editor callback can run off the UI thread. It posts both property changes to
        // the dispatcher and recomputes IsGodAdmin from the license role in the current settings
        // before publishing a notice about the toggle.
        return new SettingsViewModel(_settingsService, toggle => { Dispatcher.UIThread.Post(() => ThemeEditorEnabled = toggle); Dispatcher.UIThread.Post(() => IsGodAdmin = SecurityRoleDisplayCatalog.IsGodAdminRole(_settingsService.Current.LicenseRole)); NotificationCenter.Publish("THEME-EDITOR", toggle ? "Theme Editor enabled. Edit WorkspaceAdminTools.Desktop/Resources/Themes/workspaceadmintools.builtin-themes.json while the app is running." : "Theme Editor disabled.", RuntimeNoticeSeverity.Information, Settings: new NotificationSettings(NotificationActions.Notice | NotificationActions.Log | NotificationActions.BellNotification, BellCategory.Apps)); }, _database, _adminSessionStore, _directorySyncCoverageService, new NotarizedBackupService(sqlitePath, _database!, new AttestationVerifier(sqlitePath)), _managedIdentityNameService, _autonomousIdentityLifecycleService, _notificationDispatcher, sqlitePath, _dependencyResolver, _metadataMap, probes);
    }

    /// <summary>
    /// The Gmail and group update links open the general settings page, not a page for their own
    /// area.
    /// </summary>
    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGmailSettingsFromUpdates() => SelectedPageViewModel = CreateSettingsViewModel();

    [RelayCommand]
    [ExcludeFromCodeCoverage]
    private void ShowGroupSettingsFromUpdates() => SelectedPageViewModel = CreateSettingsViewModel();

    /// <summary>
    /// Re-raises change notifications for the computed properties that depend on the admin gate, so
    /// bound navigation, organization lists and the title are re-read after the gate changes.
    /// </summary>
    private void RaiseGodAdminGate()
    {
        Notify(nameof(HasGoogleWorkspaceDisplayGate));
        Notify(nameof(VisibleNavigationItems));
        Notify(nameof(VisibleCloudSessionOrganizations));
        Notify(nameof(OrganizationSelectorItems));
        Notify(nameof(OrganizationsNavigationTitle));
    }
}

/*
 * Keeps the main window's permission flags, cloud session, background polling and page navigation
 * in step. A session refresh reads the cloud session and organization context, and then
 * NotifyPermissionState raises change notifications for the permission-derived bindings. It also
 * pushes role state into several page view models and sends the user back to the dashboard if the
 * open page is no longer allowed. Two periodic loops drive background work: a five-minute session
 * and audit refresh, and a one-minute check for audit comment notifications and notification relay
 * jobs. Every Navigate call passes the expired-license gate, clears transient page state, then
 * re-attaches busy tracking so the shell's processing overlay mirrors the new page.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.Account;
using WorkspaceAdminTools.Models.Audit;
using WorkspaceAdminTools.Models.Authentication;
using WorkspaceAdminTools.Models.Connections;
using WorkspaceAdminTools.Models.Authorization;
using WorkspaceAdminTools.Models.DirectorySync;
using WorkspaceAdminTools.Models.Google;
using WorkspaceAdminTools.Models.Licensing;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.SensitiveUsers;
using WorkspaceAdminTools.Models.Sessions;
using WorkspaceAdminTools.State;
using WorkspaceAdminTools.Services.Account;
using WorkspaceAdminTools.Services.Authentication;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connections;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.DirectorySync;
using WorkspaceAdminTools.Services.Dialogs;
using WorkspaceAdminTools.Services.FileSystem;
using WorkspaceAdminTools.Services.Management;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Licensing;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.AppSettings;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Reports;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Raises change notifications for the role flags and the Can* properties so navigation and
    /// commands re-evaluate after the session or organization context changes.
    /// </summary>
    private void NotifyPermissionState()
    {
        OnPropertyChanged(nameof(IsAuditor));
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(ShowFullLicensingNavigation));
        OnPropertyChanged(nameof(ShowDirectLicenseNavigation));
        OnPropertyChanged(nameof(IsOperationalNavigationVisible));
        OnPropertyChanged(nameof(IsAuditorNavigationVisible));
        OnPropertyChanged(nameof(IsOrganizationSelectorVisible));
        // The dashboard holds its own copy of the auditor flag, so it is copied here rather than
        // bound.
        _dashboard.IsAuditor = IsAuditor;
        // Pages that cache role-derived state are told to recompute it alongside the notifications
        // raised here.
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
        // Drive recomputes its own permission state before the bulk and directory sync flags are
        // raised.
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
        // Runs last, after the pages have refreshed their own role state, so the redirect check
        // sees the new permissions.
        EnforceCurrentNavigationPermissions();
    }

    /// <summary>
    /// Checks the open page against the permission that guards it. The organizations page is
    /// checked per active section, so it can stay allowed in one section and be rejected in
    /// another.
    /// </summary>
    private void EnforceCurrentNavigationPermissions()
    {
        var cp = Navigation.CurrentPage;
        var fail =
            (cp == _users && !CanViewUsers) ||
            (cp == _organizations && _organizations.IsGenericIdsSection && !CanViewGenericIds) ||
            (cp == _organizations && _organizations.IsFreelancersSection && !CanViewFreelancers) ||
            (cp == _organizations && _organizations.IsAccountActionCenterSection && !CanViewAccountActionCenter) ||
            (cp == _ixmelix && !CanViewUsers) ||
            (cp == _gmailHub && !CanViewGmail) ||
            (cp == _gmailDelegation && !CanViewGmailDelegation) ||
            (cp == _gmailVacation && !CanViewGmailVacation) ||
            (cp == _gmailForwarding && !CanViewGmailForwarding) ||
            (cp == _gmailSendAs && !CanViewGmailSendAs) ||
            (cp == _gmailSignature && !CanViewGmailSignature) ||
            (cp == _gmailFilters && !CanViewGmailFilters) ||
            (cp == _gmailProtocols && !CanViewGmailProtocols) ||
            (cp == _groups && !CanViewGroups) ||
            (cp == _groupDirectory && !CanViewGroupDirectory) ||
            (cp == _groupMembership && !CanViewGroupMembership) ||
            (cp == _groupSettings && !CanViewGroupSettings) ||
            (cp == _groupBulkMembership && !CanUseGroupBulk) ||
            (cp == _calendar && !CanViewCalendar) ||
            (cp == _calendarPermissions && !CanViewCalendarPermissions) ||
            (cp == _userCalendars && !CanViewUserCalendars) ||
            (cp == _calendarResources && !CanViewCalendarResources) ||
            (cp == _calendarEvents && !CanViewCalendarEvents) ||
            (cp == _drive && !CanViewDrive) ||
            ((cp == _bulkTools || cp == _bulkOperations || cp == _bulkGroupMembership) && !CanViewBulkTools) ||
            ((cp == _directorySyncOverview || cp == _directorySyncUsers || cp == _directorySyncContacts || cp == _directorySyncHistory) && !CanUseDirectorySync) ||
            (cp == _directorySyncCompare && !CanRunDirectorySync) ||
            ((cp == _directorySyncNeverSync || cp == _directorySyncSettings) && !CanConfigureDirectorySync) ||
            (cp == _organizations && _organizations.IsOrganizationalUnitsSection && !CanViewManagementGroups) ||
            (cp == _organizationMembers && !CanManageMembers) ||
            (cp == _licenseManagement && !IsLicenseAdmin) ||
            (cp == _history && !CanViewAudit) ||
            (cp == _reports && !CanViewReports);
        // Any single failed rule sends the user to the dashboard. This calls Navigation.Navigate
        // directly, so the license gate, comparison clearing and busy tracking in the local
        // Navigate are not applied.
        if (fail)
            Navigation.Navigate(_dashboard, "Dashboard", "Permissions updated");
    }

    /// <summary>
    /// These three properties derive from the cached cloud session, so they are raised whenever
    /// that session is replaced.
    /// </summary>
    private void NotifyInactivityPolicyChanged()
    {
        OnPropertyChanged(nameof(EffectiveInactivityTimeoutMinutes));
        OnPropertyChanged(nameof(HasCustomInactivityPolicy));
        OnPropertyChanged(nameof(InactivityPolicySignature));
    }


    /// <summary>
    /// Used by the periodic refresh: access-denied and any other failure leave the previously
    /// cached session and organization state in place.
    /// </summary>
    private async Task RefreshSessionAsync()
    {
        await RefreshSessionCoreAsync(preserveOnTransientFailure: true);
    }

    /// <summary>
    /// Used around organization creation: failures, including CloudAccessDeniedException, propagate
    /// to the caller instead of being swallowed.
    /// </summary>
    private async Task RefreshSessionForOrganizationCreationAsync()
    {
        await RefreshSessionCoreAsync(preserveOnTransientFailure: false);
    }

    /// <summary>
    /// Replaces the cached session, derives the access flags from it, refreshes the organization
    /// context, and then publishes permission state. A failure at any await leaves the steps after
    /// it unrun.
    /// </summary>
    private async Task RefreshSessionCoreAsync(bool preserveOnTransientFailure)
    {
        try
        {
            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            var session = await client.GetSessionAsync();
            // Stored first because the inactivity properties and the access flags below read from
            // _cloudSession.
            _cloudSession = session;
            NotifyInactivityPolicyChanged();
            // With zero organizations and no license admin role, HasNoOrganizationAccess is true
            // and HasMainAccess is false. A license admin with zero organizations gets false and
            // true, which is the license-only case.
            HasNoOrganizationAccess = _cloudSession.Organizations.Count == 0 && !IsLicenseAdmin;
            HasMainAccess = _cloudSession.Organizations.Count > 0 || IsLicenseAdmin;
            // In license-only mode no organization may remain selected.
            if (IsLicenseOnlyMode)
                SelectedOrganization = null;
            OnPropertyChanged(nameof(IsLicenseAdmin));
            OnPropertyChanged(nameof(HasOrganizationAccess));
            OnPropertyChanged(nameof(IsLicenseOnlyMode));
            // The organization context is refreshed only after the session is stored, so the
            // snapshot applied next matches it.
            var snapshot = await _organizationContext.RefreshAsync();
            ApplyOrganizationContext(snapshot);
            NotifyPermissionState();
            _organizations.RefreshCloudPermissionState();
        }
        catch (CloudAccessDeniedException)
        {
            // With preserveOnTransientFailure true, access-denied is swallowed here, and the
            // filtered catch below swallows everything else. With false, this rethrows and the
            // filter does not match, so every exception reaches the caller.
            if (!preserveOnTransientFailure) throw;
        }
        catch when (preserveOnTransientFailure)
        {
            // Keep the cached organization state when the portal is temporarily unavailable.
        }
    }


    /// <summary>
    /// Ticks every five minutes. The timer is local and disposed only when the method exits, so the
    /// loop continues until an exception leaves it. Because each pass is awaited, a slow refresh
    /// delays the next tick rather than overlapping it.
    /// </summary>
    private async Task RefreshPermissionsPeriodicallyAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync())
        {
            // Skipped while signed out or without main access; the timer keeps ticking and the
            // check repeats next time.
            if (HasMainAccess && AuthenticatedUser is not null)
            {
                await RefreshSessionAsync();
                // The audit sync starts only after the session refresh has finished.
                await _administrativeCloudAudit.SyncNowAsync();
            }
        }
    }

    /// <summary>
    /// Runs both checks once a minute, one after the other.
    /// </summary>
    private async Task PollAuditCommentNotificationsAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync())
        {
            // Each check catches failures from its portal calls itself, so a failing portal call
            // does not end this loop.
            await CheckAuditCommentNotificationsAsync();
            await CheckCustomerNotificationRelayAsync();
        }
    }

    /// <summary>
    /// WaitAsync(0) does not wait: if a previous check still holds the semaphore, this call is
    /// skipped instead of queued. Because of short-circuiting, the semaphore is acquired only when
    /// signed in with audit access. That is why Release sits in a finally that is reached only
    /// after a successful acquire.
    /// </summary>
    private async Task CheckAuditCommentNotificationsAsync()
    {
        if (AuthenticatedUser is null || !CanViewAudit || !await _auditCommentNotificationCheck.WaitAsync(0)) return;
        try
        {
            var organization = _organizationContext.Current.ActiveOrganization;
            if (organization is null) return;
            var cloudOrganizationId = _organizationContext.ResolveCloudOrganizationId(organization);
            // Without an active organization or a resolvable cloud id there is nothing to poll.
            if (string.IsNullOrWhiteSpace(cloudOrganizationId)) return;
            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            var notifications = await client.GetPendingAuditCommentNotificationsAsync(cloudOrganizationId);
            foreach (var notification in notifications)
            {
                // Each notification is handed to both the History page and the organizations
                // action center before the toast is built.
                _history.ReceiveMention(notification);
                _organizations.ReceiveActionCenterMention(notification);
                // Falls back to the email when the display name is blank.
                var actor = string.IsNullOrWhiteSpace(notification.ActorDisplayName) ? notification.ActorEmail : notification.ActorDisplayName;
                // Kind is compared case-insensitively. "SyncRequest" and "Mention" get their own
                // titles, and any other kind is shown as a reply.
                var isSyncRequest = string.Equals(notification.Kind, "SyncRequest", StringComparison.OrdinalIgnoreCase);
                var title = isSyncRequest
                    ? "Identity map sync requested"
                    : string.Equals(notification.Kind, "Mention", StringComparison.OrdinalIgnoreCase)
                        ? "You were mentioned in History"
                        : "New reply in History";
                // Joins only the non-blank parts with a space. For example, action "Suspend" with
                // a blank target gives "Suspend", and both blank gives an empty line.
                var context = string.Join(" ", new[] { notification.AuditAction, notification.AuditTarget }.Where(value => !string.IsNullOrWhiteSpace(value)));
                // Long comments are cut to 180 characters plus an ellipsis. A 200-character
                // comment shows its first 180 characters followed by "…".
                var preview = notification.CommentText.Length > 180 ? notification.CommentText[..180] + "…" : notification.CommentText;
                var detail = isSyncRequest
                    ? $"{actor} requested your latest local identity-map file.\n{context}\n{preview}"
                    : $"{actor} {(notification.Kind.Equals("Mention", StringComparison.OrdinalIgnoreCase) ? "mentioned you" : "replied")}.\n{context}\n{preview}";
                // The toast stays 25 seconds. Its button captures this notification and opens the
                // matching History entry.
                NotificationService.ShowInformationAction(title, detail, isSyncRequest ? "Open History" : "Open & reply", () => OpenHistoryMention(notification), TimeSpan.FromSeconds(25));
                // Each notification is acknowledged right after its toast is shown. An exception
                // here ends the batch, and the catch below swallows it.
                await client.AcknowledgeAuditCommentNotificationAsync(cloudOrganizationId, notification.NotificationId);
            }
        }
        catch
        {
            // Notifications are helpful, but a temporary portal or local-session issue must not disturb admin work.
        }
        finally
        {
            // Releases the single slot so the next minute's tick can run the check again.
            _auditCommentNotificationCheck.Release();
        }
    }

    /// <summary>
    /// Claims pending notification relay jobs for the active organization and sends them through
    /// GAM. It runs only for admins whose active organization uses the Gam connector.
    /// </summary>
    private async Task CheckCustomerNotificationRelayAsync()
    {
        if (AuthenticatedUser is null || !HasCurrentPermission(OrganizationPermission.PerformAdminActions)) return;
        try
        {
            var organization = _organizationContext.Current.ActiveOrganization;
            if (organization is null || organization.ConnectorType != ConnectorType.Gam) return;
            var cloudOrganizationId = _organizationContext.ResolveCloudOrganizationId(organization);
            if (string.IsNullOrWhiteSpace(cloudOrganizationId)) return;
            var portal = new WorkspaceAuditApiClient(_googleIdentityService);
            // When no jobs are claimed, the method returns before creating the relay service.
            var jobs = await portal.ClaimNotificationRelayAsync(cloudOrganizationId);
            if (jobs.Count == 0) return;
            var relay = new GamNotificationRelayService();
            foreach (var job in jobs)
            {
                // Each job is sent and then reported back with its success flag and message, so a
                // failed send is still completed with success false.
                var (success, message) = await relay.SendAsync(organization, job);
                await portal.CompleteNotificationRelayAsync(cloudOrganizationId, job.RelayId, success, message);
            }
        }
        catch
        {
            // Relay is intentionally best-effort; the desktop session must not disturb local administration because a GAM send failed.
        }
    }

    /// <summary>
    /// Re-checks access when the toast button is clicked, because permissions may have changed
    /// while the toast was visible.
    /// </summary>
    private void OpenHistoryMention(CloudAuditCommentNotification notification)
    {
        if (!HasMainAccess || !CanViewAudit) return;
        Navigate(_history, "History", "Audit mentions and administrative activity");
        // Opening the mention is started after navigation and not awaited.
        _ = _history.OpenMentionAsync(notification);
    }

    /// <summary>
    /// Page guards require main access in addition to the specific organization permission.
    /// </summary>
    private bool RequirePermission(OrganizationPermission permission)
    {
        return HasMainAccess && HasCurrentPermission(permission);
    }

    /// <summary>
    /// Only one page drives the processing overlay. The previous page's handler is detached before
    /// the new one is attached, so events from the old page stop updating it.
    /// </summary>
    private void TrackPageBusyState(ViewModelBase page, string title)
    {
        if (_busyTrackedPage is not null)
            _busyTrackedPage.PropertyChanged -= OnTrackedPagePropertyChanged;

        _busyTrackedPage = page;
        _busyTrackedPageTitle = title;
        _busyTrackedPage.PropertyChanged += OnTrackedPagePropertyChanged;
        // Applies the page's current state immediately, so an already-busy page shows the overlay
        // without waiting for a property change.
        UpdateTrackedPageBusyState(page, title);
    }

    private void OnTrackedPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores events from any page other than the one currently tracked.
        if (sender is not ViewModelBase page || page != _busyTrackedPage)
            return;

        // IsBusy is matched by name because not every ViewModelBase exposes it;
        // UpdateTrackedPageBusyState reads it by reflection.
        var busyChanged = string.Equals(e.PropertyName, "IsBusy", StringComparison.Ordinal);
        var compareProgressChanged =
            page is CompareViewModel &&
            e.PropertyName is nameof(CompareViewModel.IsApplyingChanges) or
            nameof(CompareViewModel.SyncCurrentEmail) or
            nameof(CompareViewModel.SyncCompletedChanges) or
            nameof(CompareViewModel.SyncTotalChanges) or
            nameof(CompareViewModel.SyncProgressPercentage);
        var operationProgressChanged = e.PropertyName is
            nameof(ViewModelBase.OperationProgressActive) or
            nameof(ViewModelBase.OperationProgressMessage) or
            nameof(ViewModelBase.OperationProgressItem) or
            nameof(ViewModelBase.OperationProgressCompleted) or
            nameof(ViewModelBase.OperationProgressCountText) or
            nameof(ViewModelBase.OperationProgressTotal) or
            nameof(ViewModelBase.OperationProgressPercentage) or
            nameof(ViewModelBase.OperationProgressPercentText);

        // Unrelated property changes do not touch the overlay.
        if (!busyChanged && !compareProgressChanged && !operationProgressChanged)
            return;

        UpdateTrackedPageBusyState(page, _busyTrackedPageTitle);
    }

    /// <summary>
    /// Maps the page state to the overlay in a fixed order. No boolean IsBusy or not busy ends
    /// processing. Otherwise a compare page that is applying changes gets a blocking overlay with
    /// sync progress. A compare page that is preparing gets a non-blocking overlay. Any other
    /// active operation gets a blocking overlay, and a plain busy page gets a title-based loading
    /// message.
    /// </summary>
    private void UpdateTrackedPageBusyState(ViewModelBase page, string title)
    {
        var busyProperty = page.GetType().GetProperty("IsBusy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        // A missing IsBusy, or one that is not bool, is treated as not busy.
        if (busyProperty?.PropertyType != typeof(bool))
        {
            EndContentProcessing();
            return;
        }

        var isBusy = busyProperty.GetValue(page) is true;

        if (!isBusy)
        {
            EndContentProcessing();
            return;
        }

        if (page is CompareViewModel compare && compare.IsApplyingChanges)
        {
            ProcessingMessage = "Synchronizing directory changes...";
            HasProcessingProgress = true;
            ProcessingProgressPercentage = compare.SyncProgressPercentage;
            ProcessingProgressEmail = compare.SyncCurrentEmail;
            ProcessingProgressCount = compare.SyncProgressCountText;
            // The "0" format rounds to a whole number, for example 42.6 becomes "43%".
            ProcessingProgressPercentText = $"{compare.SyncProgressPercentage:0}%";
            IsContentProcessingNonBlocking = false;
            IsContentProcessingBlocking = true;
            IsContentProcessing = true;
            return;
        }

        // Comparison preparation is shown non-blocking, unlike applying changes.
        if (page is CompareViewModel compareProgress && !compareProgress.IsApplyingChanges && page.OperationProgressActive)
        {
            ProcessingMessage = string.IsNullOrWhiteSpace(page.OperationProgressMessage) ? "Preparing comparison..." : page.OperationProgressMessage;
            // A progress bar and percent text appear only when a total is known. With a total of 0
            // the percent text is empty.
            HasProcessingProgress = page.OperationProgressTotal > 0;
            ProcessingProgressPercentage = page.OperationProgressPercentage;
            ProcessingProgressEmail = page.OperationProgressItem;
            ProcessingProgressCount = page.OperationProgressCountText;
            ProcessingProgressPercentText = page.OperationProgressTotal > 0 ? page.OperationProgressPercentText : string.Empty;
            IsContentProcessingBlocking = false;
            IsContentProcessingNonBlocking = true;
            IsContentProcessing = true;
            return;
        }

        if (page.OperationProgressActive)
        {
            ProcessingMessage = string.IsNullOrWhiteSpace(page.OperationProgressMessage)
                ? "Applying changes..."
                : page.OperationProgressMessage;
            HasProcessingProgress = true;
            ProcessingProgressPercentage = page.OperationProgressPercentage;
            ProcessingProgressEmail = page.OperationProgressItem;
            ProcessingProgressCount = page.OperationProgressCountText;
            ProcessingProgressPercentText = page.OperationProgressPercentText;
            IsContentProcessingNonBlocking = false;
            IsContentProcessingBlocking = true;
            IsContentProcessing = true;
            return;
        }

        // Resets the progress fields so values from an earlier operation are not shown with the
        // plain loading message.
        HasProcessingProgress = false;
        ProcessingProgressPercentage = 0;
        ProcessingProgressEmail = string.Empty;
        ProcessingProgressCount = string.Empty;
        ProcessingProgressPercentText = string.Empty;

        BeginContentProcessing(GetLoadingMessage(title));
    }

    /// <summary>
    /// Picks the loading text by the first keyword found, in this order. "Directory Sync Users"
    /// gives "Loading users...", "Vacation / Auto Reply" gives "Loading Gmail...", and "Employees"
    /// or "Compare &amp; Sync" match nothing and give "Loading...".
    /// </summary>
    private static string GetLoadingMessage(string title)
    {
        if (title.Contains("User", StringComparison.OrdinalIgnoreCase))
            return "Loading users...";

        if (title.Contains("Group", StringComparison.OrdinalIgnoreCase))
            return "Loading groups...";

        if (title.Contains("Gmail", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("Vacation", StringComparison.OrdinalIgnoreCase))
            return "Loading Gmail...";

        if (title.Contains("Calendar", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("Event", StringComparison.OrdinalIgnoreCase))
            return "Loading calendars...";

        if (title.Contains("Drive", StringComparison.OrdinalIgnoreCase))
            return "Loading Drive...";

        if (title.Contains("License", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("Product", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("Plan", StringComparison.OrdinalIgnoreCase))
            return "Loading licensing information...";

        if (title.Contains("History", StringComparison.OrdinalIgnoreCase))
            return "Loading history...";

        if (title.Contains("Report", StringComparison.OrdinalIgnoreCase))
            return "Loading reports...";

        if (title.Contains("Organization", StringComparison.OrdinalIgnoreCase))
            return "Loading organization...";

        return "Loading...";
    }


    private void Navigate(ViewModelBase page, string title, string status)
    {
        // While the expired-license gate is shown, every target except the expired-license page is
        // silently ignored.
        if (IsExpiredLicenseGateVisible && page != _expiredLicense) return;
        // Leaving the compare page clears its comparison when the Directory Sync setting asks for
        // it; re-navigating to compare keeps it.
        if (Navigation.CurrentPage == _directorySyncCompare &&
            page != _directorySyncCompare &&
            _directorySyncSettings.ClearComparisonWhenLeaving)
        {
            _directorySyncCompare.ClearComparison();
        }

        // Recovery codes shown on the members page are cleared as soon as any other page is
        // opened.
        if (page != _organizationMembers)
            _organizationMembers.ClearSensitiveRecoveryCodes();

        // The page is navigated to first, then busy tracking is attached to it.
        Navigation.Navigate(page, title, status);
        TrackPageBusyState(page, title);
    }

    /// <summary>
    /// Requires organization access rather than main access. The auditor flag is copied before
    /// navigating so both the status text and the dashboard use the current role. The refresh
    /// starts without being awaited.
    /// </summary>
    [RelayCommand]
    private void ShowDashboard()
    {
        if (!HasOrganizationAccess) return;
        _dashboard.IsAuditor = IsAuditor;
        Navigate(_dashboard, "Home", IsAuditor ? "Audit and compliance overview" : "Workspace administration overview");
        _ = _dashboard.RefreshAsync();
    }

    /// <summary>
    /// License-only users land on the licensing overview; everyone else lands on the dashboard.
    /// </summary>
    private void NavigateToRoleDefault()
    {
        if (IsLicenseOnlyMode)
        {
            ShowLicensingOverview();
            return;
        }

        ShowDashboard();
    }

    /// <summary>
    /// Users are loaded on first visit through EnsureUsersLoadedAsync, which is started and not
    /// awaited.
    /// </summary>
    [RelayCommand]
    private void ShowUsers()
    {
        if (!RequirePermission(OrganizationPermission.UsersView)) return;
        Navigate(_users, "Employees", "Browse and classify organization accounts");
        _ = _users.EnsureUsersLoadedAsync();
    }


    /// <summary>
    /// Guarded by the same UsersView permission that EnforceCurrentNavigationPermissions checks for
    /// this page. The signed-in email is passed before navigating.
    /// </summary>
    [RelayCommand]
    private void ShowIxmelix()
    {
        if (!RequirePermission(OrganizationPermission.UsersView)) return;
        _ixmelix.SetAuthenticatedAdminEmail(SignedInEmail);
        Navigate(_ixmelix, "Morgan", "Temporary Morgan Hale / Robin Vale API diagnostic");
    }


    /// <summary>
    /// Only the CanUseDirectorySync flag is checked here; the stricter pages add
    /// CanRunDirectorySync or CanConfigureDirectorySync.
    /// </summary>
    private bool RequireDirectorySync()
    {
        return CanUseDirectorySync;
    }

    /// <summary>
    /// Both refreshes are started together and neither is awaited.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncOverview()
    {
        if (!RequireDirectorySync()) return;
        Navigate(_directorySyncOverview, "Directory Sync Overview", "Directory Sync overview");
        _ = _directorySyncOverview.RefreshOrganizationContextAsync();
        _ = _directorySyncOverview.RefreshAsync();
    }


    /// <summary>
    /// Needs both the use and the run permission. The organization selections refresh in the
    /// background while the default source and destination names, the no-change filter and the
    /// export folder are copied from the settings page. A missing default organization is passed as
    /// an empty string.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncCompare()
    {
        if (!RequireDirectorySync() || !CanRunDirectorySync) return;
        _ = _directorySyncCompare.RefreshOrganizationSelectionsAsync();
        _directorySyncCompare.ApplyApplicationSettings(
            _directorySyncSettings.DefaultSourceOrganization?.DisplayName ?? string.Empty,
            _directorySyncSettings.DefaultDestinationOrganization?.DisplayName ?? string.Empty,
            _directorySyncSettings.ShowNoChangeResults,
            _directorySyncSettings.DefaultExportFolder);
        Navigate(_directorySyncCompare, "Compare & Sync", "Ready to compare directories");
    }


    /// <summary>
    /// Gated by an existing membership and organization access rather than a specific permission.
    /// </summary>
    [RelayCommand]
    private void ShowSensitiveUsers()
    {
        if (CurrentMembership is null || !HasOrganizationAccess)
            return;

        Navigate(_sensitiveUsers, "Sensitive Users", "Organization protection");
        _ = _sensitiveUsers.RefreshAsync();
    }


    /// <summary>
    /// After the Directory Sync check, this reuses the regular organizations view.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncOrganizations()
    {
        if (!RequireDirectorySync()) return;
        ShowOrganizations();
    }


    [RelayCommand]
    private void ShowDirectorySyncUsers()
    {
        if (!RequireDirectorySync()) return;
        Navigate(_directorySyncUsers, "Directory Sync Users", "Browse users for Directory Sync");
        _ = _directorySyncUsers.RefreshUsers();
    }


    /// <summary>
    /// The refresh-on-open setting is handed to the page and also decides whether contacts are
    /// refreshed now.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncContacts()
    {
        if (!RequireDirectorySync()) return;
        _directorySyncContacts.ApplyApplicationSettings(_directorySyncSettings.RefreshContactsWhenOpened);
        Navigate(_directorySyncContacts, "Shared Contacts", "Directory Sync shared contacts");

        if (_directorySyncSettings.RefreshContactsWhenOpened)
            _ = _directorySyncContacts.RefreshContacts();
    }

    /// <summary>
    /// Exclusions and settings require configure permission as well as Directory Sync access.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncNeverSync()
    {
        if (!RequireDirectorySync() || !CanConfigureDirectorySync) return;
        Navigate(_directorySyncNeverSync, "Never Sync", "Manage Directory Sync exclusions");
        _ = _directorySyncNeverSync.RefreshAsync(false);
    }


    [RelayCommand]
    private void ShowDirectorySyncHistory()
    {
        if (!RequireDirectorySync()) return;
        Navigate(_directorySyncHistory, "Sync History", "Directory synchronization history");
        _ = _directorySyncHistory.RefreshAsync();
    }


    [RelayCommand]
    private void ShowDirectorySyncSettings()
    {
        if (!RequireDirectorySync() || !CanConfigureDirectorySync) return;
        Navigate(_directorySyncSettings, "Directory Sync Settings", "Directory Sync preferences");
        _ = _directorySyncSettings.RefreshAsync();
    }


    /// <summary>
    /// Hub pages check their Can* property directly, while the sub-pages below go through
    /// RequirePermission.
    /// </summary>
    [RelayCommand]
    private void ShowGmail()
    {
        if (CanViewGmail) Navigate(_gmailHub, "Gmail", "Choose a Gmail administration tool");
    }

    /// <summary>
    /// The Gmail sub-page methods are plain methods; the *Nav commands below expose them to the UI.
    /// </summary>
    private void ShowGmailDelegation()
    {
        if (RequirePermission(OrganizationPermission.GmailDelegationView)) Navigate(_gmailDelegation, "Gmail Delegation", "Manage mailbox delegates");
    }

    private void ShowGmailVacation()
    {
        if (RequirePermission(OrganizationPermission.GmailVacationView)) Navigate(_gmailVacation, "Vacation / Auto Reply", "Manage Gmail vacation responders");
    }

    private void ShowGmailForwarding()
    {
        if (RequirePermission(OrganizationPermission.GmailForwardingView)) Navigate(_gmailForwarding, "Gmail Forwarding", "Manage Gmail forwarding addresses");
    }

    private void ShowGmailSendAs()
    {
        if (RequirePermission(OrganizationPermission.GmailSendAsView)) Navigate(_gmailSendAs, "Gmail Send-As", "Manage Gmail Send-As aliases");
    }

    private void ShowGmailSignature()
    {
        if (RequirePermission(OrganizationPermission.GmailSignatureView)) Navigate(_gmailSignature, "Gmail Signatures", "Manage Gmail signatures");
    }

    private void ShowGmailFilters()
    {
        if (RequirePermission(OrganizationPermission.GmailFiltersView)) Navigate(_gmailFilters, "Gmail Filters", "Manage Gmail filters");
    }

    private void ShowGmailProtocols()
    {
        if (RequirePermission(OrganizationPermission.GmailProtocolsView)) Navigate(_gmailProtocols, "Gmail POP / IMAP", "Manage Gmail protocol access");
    }

    [RelayCommand] private void ShowGmailDelegationNav() => ShowGmailDelegation();
    [RelayCommand] private void ShowGmailVacationNav() => ShowGmailVacation();
    [RelayCommand] private void ShowGmailForwardingNav() => ShowGmailForwarding();
    [RelayCommand] private void ShowGmailSendAsNav() => ShowGmailSendAs();
    [RelayCommand] private void ShowGmailSignatureNav() => ShowGmailSignature();
    [RelayCommand] private void ShowGmailFiltersNav() => ShowGmailFilters();
    [RelayCommand] private void ShowGmailProtocolsNav() => ShowGmailProtocols();


    /// <summary>
    /// The Groups hub follows the Gmail pattern: the hub checks CanViewGroups, and each sub-page
    /// checks its own permission.
    /// </summary>
    [RelayCommand]
    private void ShowGroups()
    {
        if (CanViewGroups) Navigate(_groups, "Groups", "Group administration tools");
    }

    private void ShowGroupDirectory()
    {
        if (RequirePermission(OrganizationPermission.GroupsView)) Navigate(_groupDirectory, "Group Directory", "Manage Google Groups");
    }

    private void ShowGroupMembership()
    {
        if (RequirePermission(OrganizationPermission.GroupMembershipView)) Navigate(_groupMembership, "Group Membership", "Manage group members and roles");
    }

    private void ShowGroupSettings()
    {
        if (RequirePermission(OrganizationPermission.GroupSettingsView)) Navigate(_groupSettings, "Group Settings", "Manage group access and behavior");
    }

}

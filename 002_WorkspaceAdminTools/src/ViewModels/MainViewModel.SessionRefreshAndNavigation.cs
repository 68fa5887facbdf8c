/*
 * Keeps the main window's navigation in line with the signed-in user's permissions, refreshes the
 * cloud session in the background and drives the shared loading overlay from whichever page is
 * showing. A five-minute loop re-reads the session and organization context, and a one-minute loop
 * delivers History notifications, relays customer notifications and runs pending Google operations
 * for the active organization. Async work compares `_identitySessionGeneration` and
 * `OrganizationViewIsolation.Generation` captured before each await, so results from a previous
 * sign-in or organization are dropped. Every page switch goes through `Navigate`, which applies
 * the blocking gates, clears page state that must not outlive the visit and re-subscribes the
 * overlay to the new page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Re-checks the page currently shown against the permission flags and falls back to the
    /// dashboard if access is gone; it is meant to run after the permission state has been
    /// refreshed.
    /// </summary>
    private void EnforceCurrentNavigationPermissions()
    {
        ViewModelBase current = Navigation.CurrentPage;
        // Each clause reads "not on this page, or the permission is held", so only the clauses for
        // the current page can make the result false. The organizations page is checked per
        // section. For example, on its Freelancers section only `CanViewFreelancers` matters. Bulk
        // group delete needs both `CanViewBulkTools` and an active `GroupsChange` permission.
        bool allowed = (!ReferenceEquals(current, _users) || CanViewUsers)
            && (!ReferenceEquals(current, _organizations) || !_organizations.IsGenericIdsSection || CanViewGenericIds)
            && (!ReferenceEquals(current, _organizations) || !_organizations.IsFreelancersSection || CanViewFreelancers)
            && (!ReferenceEquals(current, _organizations) || !_organizations.IsAccountActionCenterSection || CanViewAccountActionCenter)
            && (!ReferenceEquals(current, _bulkGroupDelete) || (CanViewBulkTools && OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange)))
            && (!ReferenceEquals(current, _ixmelix) || CanViewUsers)
            && (!ReferenceEquals(current, _gmailHub) || CanViewGmail)
            && (!ReferenceEquals(current, _gmailDelegation) || CanViewGmailDelegation)
            && (!ReferenceEquals(current, _gmailVacation) || CanViewGmailVacation)
            && (!ReferenceEquals(current, _gmailForwarding) || CanViewGmailForwarding)
            && (!ReferenceEquals(current, _gmailSendAs) || CanViewGmailSendAs)
            && (!ReferenceEquals(current, _gmailSignature) || CanViewGmailSignature)
            && (!ReferenceEquals(current, _gmailFilters) || CanViewGmailFilters)
            && (!ReferenceEquals(current, _gmailProtocols) || CanViewGmailProtocols)
            && (!ReferenceEquals(current, _gmailArchive) || CanViewGmailArchive)
            && (!ReferenceEquals(current, _groups) || CanViewGroups)
            && (!ReferenceEquals(current, _groupDirectory) || CanViewGroupDirectory)
            && (!ReferenceEquals(current, _groupMembership) || CanViewGroupMembership)
            && (!ReferenceEquals(current, _groupSettings) || CanViewGroupSettings)
            && (!ReferenceEquals(current, _groupBulkMembership) || CanUseGroupBulk)
            && (!ReferenceEquals(current, _calendar) || CanViewCalendar)
            && (!ReferenceEquals(current, _calendarPermissions) || CanViewCalendarPermissions)
            && (!ReferenceEquals(current, _userCalendars) || CanViewUserCalendars)
            && (!ReferenceEquals(current, _calendarResources) || CanViewCalendarResources)
            && (!ReferenceEquals(current, _calendarEvents) || CanViewCalendarEvents)
            && (!ReferenceEquals(current, _drive) || CanViewDrive)
            && (!(ReferenceEquals(current, _bulkTools) || ReferenceEquals(current, _bulkOperations)) || CanViewBulkTools)
            && (!ReferenceEquals(current, _bulkGroupMembership) || CanUseGroupBulk)
            && (!(ReferenceEquals(current, _directorySyncOverview) || ReferenceEquals(current, _directorySyncUsers)
                || ReferenceEquals(current, _directorySyncContacts) || ReferenceEquals(current, _directorySyncHistory))
                || CanUseDirectorySync)
            && (!ReferenceEquals(current, _directorySyncCompare) || CanRunDirectorySync)
            && ((!ReferenceEquals(current, _directorySyncNeverSync) && !ReferenceEquals(current, _directorySyncSettings)) || CanConfigureDirectorySync)
            && ((!ReferenceEquals(current, _organizations) || !_organizations.IsOrganizationalUnitsSection || CanViewManagementGroups)
                && (!ReferenceEquals(current, _organizations) || ((!_organizations.IsLicenseSection && !_organizations.IsNotificationsSection && !_organizations.IsCoreIntegrationSection && !_organizations.IsCoreAutomationSection) || CanViewOrganizationOwnerPages))
                && (!ReferenceEquals(current, _organizationMembers) || CanManageMembers)
                && (!ReferenceEquals(current, _licenseManagement) || IsLicenseAdmin)
                && (!ReferenceEquals(current, _history) || CanViewAudit)
                && (!ReferenceEquals(current, _reports) || CanViewReports));

        if (!allowed)
        {
            // Calls `Navigation.Navigate` directly rather than the local `Navigate`, so the
            // license and disabled-organization gates and overlay tracking are not applied to this
            // fallback.
            Navigation.Navigate(_dashboard, "Dashboard", "Permissions updated");
        }
    }
    /// <summary>
    /// Raises change notifications for the three inactivity-policy properties, which are
    /// re-evaluated after `_cloudSession` is replaced.
    /// </summary>
    private void NotifyInactivityPolicyChanged()
    {
        OnPropertyChanged(nameof(EffectiveInactivityTimeoutMinutes));
        OnPropertyChanged(nameof(HasCustomInactivityPolicy));
        OnPropertyChanged(nameof(InactivityPolicySignature));
    }
    /// <summary>
    /// Used by the periodic refresh, where a failed call keeps the previous session and permission
    /// state in place.
    /// </summary>
    private async Task RefreshSessionAsync()
    {
        await RefreshSessionCoreAsync(preserveOnTransientFailure: true);
    }

    /// <summary>
    /// Used during organization creation, where a failure must reach the caller, so every exception
    /// propagates.
    /// </summary>
    private async Task RefreshSessionForOrganizationCreationAsync()
    {
        await RefreshSessionCoreAsync(preserveOnTransientFailure: false);
    }

    /// <summary>
    /// Loads the cloud session, then the organization context, and applies them in that order. When
    /// `preserveOnTransientFailure` is true, every exception is swallowed,
    /// `CloudAccessDeniedException` included. When false, the access-denied case is rethrown and
    /// the filtered catch does not match, so all errors propagate.
    /// </summary>
    private async Task RefreshSessionCoreAsync(bool preserveOnTransientFailure)
    {
        // Nothing is refreshed after sign-out or while the session is being torn down.
        if (AuthenticatedUser is null || _endingSession)
        {
            return;
        }

        // Captures the identity generation so results that arrive after a sign-out or a new
        // sign-in can be recognized and discarded.
        long refreshGeneration = _identitySessionGeneration;

        try
        {
            var session = await new WorkspaceAuditApiClient(_googleIdentityService).GetSessionAsync();
            // Re-checked after the await because the user may have signed out or switched identity
            // while the request was in flight.
            if (refreshGeneration != _identitySessionGeneration || AuthenticatedUser is null || _endingSession)
            {
                return;
            }

            _cloudSession = session;
            NotifyInactivityPolicyChanged();
            // These two flags are always opposite. For example, a session with zero organizations
            // for a non-license-admin gives `HasNoOrganizationAccess` true and `HasMainAccess`
            // false. A license admin always gets main access.
            HasNoOrganizationAccess = _cloudSession.Organizations.Count == 0 && !IsLicenseAdmin;
            HasMainAccess = _cloudSession.Organizations.Count > 0 || IsLicenseAdmin;
            // In license-only mode no organization may stay selected.
            if (IsLicenseOnlyMode)
            {
                SelectedOrganization = null;
            }
            OnPropertyChanged(nameof(IsLicenseAdmin));
            OnPropertyChanged(nameof(HasOrganizationAccess));
            OnPropertyChanged(nameof(IsLicenseOnlyMode));
            var organizationContext = await _organizationContext.RefreshAsync();
            // A second await has passed, so the same generation and sign-out check is repeated
            // before anything is applied.
            if (refreshGeneration != _identitySessionGeneration || AuthenticatedUser is null || _endingSession)
            {
                return;
            }

            // Applies the new context first, then announces permission changes and refreshes the
            // organizations page's cloud permission view, and only then decides whether the
            // organization entry gate must appear.
            ApplyOrganizationContext(organizationContext);
            NotifyPermissionState();
            _organizations.RefreshCloudPermissionState();
            ShowOrganizationEntryGateIfNeeded();
        }
        catch (CloudAccessDeniedException)
        {
            // With preservation off, a denied session is reported to the caller instead of being
            // ignored.
            if (!preserveOnTransientFailure)
            {
                throw;
            }
        }
        catch when (preserveOnTransientFailure)
        {
        }
    }

    /// <summary>
    /// Runs until the timer stops ticking. The first refresh happens five minutes after start, not
    /// immediately, and each tick refreshes the session and then asks the administrative audit
    /// service to sync.
    /// </summary>
    private async Task RefreshPermissionsPeriodicallyAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync())
        {
            // Skipped while signed out or without main access; the timer keeps ticking so
            // refreshes resume once access returns.
            if (HasMainAccess && AuthenticatedUser is not null)
            {
                await RefreshSessionAsync();
                await _administrativeCloudAudit.SyncNowAsync();
            }
        }
    }

    /// <summary>
    /// Every minute runs the three notification and operation checks one after another, so a slow
    /// check delays the next ones until the following tick.
    /// </summary>
    private async Task PollAuditCommentNotificationsAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync())
        {
            // Each of these three calls catches its own errors from the remote work, so a failure
            // in one does not stop the loop.
            await CheckAuditCommentNotificationsAsync();
            await CheckCustomerNotificationRelayAsync();
            await CheckManagementGroupGoogleOperationsAsync();
        }
    }

    /// <summary>
    /// Runs pending Google operations for the active organization only when the user is signed in
    /// and the organization exists and is enabled.
    /// </summary>
    private async Task CheckManagementGroupGoogleOperationsAsync()
    {
        if (AuthenticatedUser is null)
        {
            return;
        }

        var organization = _organizationContext.Current.ActiveOrganization;
        if (organization is null || !organization.IsEnabled)
        {
            return;
        }

        // Management-group operations need both group-change and membership-change permissions.
        if (HasCurrentPermission(OrganizationPermission.GroupsChange)
            && HasCurrentPermission(OrganizationPermission.GroupMembershipChange))
        {
            // Each executor sits in its own try block, so a failure in the first still lets the
            // lifecycle executor run.
            try
            {
                await new WorkspaceAdminTools.Services.CoreIntegration.ManagementGroupGoogleOperationExecutor().ExecutePendingAsync(
                    organization,
                    _googleIdentityService);
            }
            catch
            {
            }
        }

        // Core lifecycle operations need the admin-actions permission.
        if (HasCurrentPermission(OrganizationPermission.PerformAdminActions))
        {
            try
            {
                await new WorkspaceAdminTools.Services.CoreIntegration.CoreLifecycleGoogleExecutor().ExecutePendingAsync(
                    organization,
                    _googleIdentityService);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// True while the organization view and the signed-in identity are the ones captured when the
    /// notifications were fetched.
    /// </summary>
    private bool IsCurrentNotificationScope(long viewGeneration, int identityGeneration)
        => OrganizationViewIsolation.Generation == viewGeneration
           && _identitySessionGeneration == identityGeneration
           && !_endingSession;

    /// <summary>
    /// Fetches pending History comment notifications for the active organization, shows one toast
    /// per notification and acknowledges each after it is shown.
    /// </summary>
    private async Task CheckAuditCommentNotificationsAsync()
    {
        // `WaitAsync(0)` returns at once. If a previous check still holds the semaphore, this tick
        // is skipped rather than queued. The semaphore is only released in the `finally` below,
        // which is reached only when it was acquired.
        if (AuthenticatedUser is null || !CanViewAudit || !await _auditCommentNotificationCheck.WaitAsync(0))
        {
            return;
        }

        try
        {
            var organization = _organizationContext.Current.ActiveOrganization;
            if (organization is null)
            {
                return;
            }

            // Notifications are keyed by the cloud organization id; an organization without one
            // has nothing to fetch.
            var cloudOrganizationId = _organizationContext.ResolveCloudOrganizationId(organization);
            if (string.IsNullOrWhiteSpace(cloudOrganizationId))
            {
                return;
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            // Snapshot of the view and identity generations, compared before each notification and
            // again when its toast action is clicked.
            var notificationGeneration = OrganizationViewIsolation.Generation;
            var notificationSession = _identitySessionGeneration;
            foreach (var notification in await client.GetPendingAuditCommentNotificationsAsync(cloudOrganizationId))
            {
                // Stops delivering as soon as the user switches organization or identity, leaving
                // the remaining notifications unacknowledged.
                if (!IsCurrentNotificationScope(notificationGeneration, notificationSession)) return;
                // Notifications for another organization are skipped without being acknowledged.
                // The id match is case-insensitive.
                if (!string.Equals(
                        notification.OrganizationId,
                        cloudOrganizationId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _history.ReceiveMention(notification);
                _organizations.ReceiveActionCenterMention(notification);
                var actor = string.IsNullOrWhiteSpace(notification.ActorDisplayName)
                    ? notification.ActorEmail
                    : notification.ActorDisplayName;
                // `Kind` picks the wording: "SyncRequest" and "Mention" have their own titles, and
                // any other value is treated as a reply.
                var isSyncRequest = string.Equals(notification.Kind, "SyncRequest", StringComparison.OrdinalIgnoreCase);
                var title = isSyncRequest
                    ? "Identity map sync requested"
                    : string.Equals(notification.Kind, "Mention", StringComparison.OrdinalIgnoreCase)
                        ? "You were mentioned in History"
                        : "New reply in History";
                // Joins only the non-blank parts. For example, an action "UserSuspend" with a
                // blank target yields just "UserSuspend".
                var context = string.Join(" ", new[]
                {
                    notification.AuditAction,
                    notification.AuditTarget
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
                // Long comments are cut to 180 characters plus an ellipsis. A 250-character
                // comment shows its first 180 characters followed by "…".
                var text = notification.CommentText.Length > 180
                    ? notification.CommentText[..180] + "…"
                    : notification.CommentText;
                var message = isSyncRequest
                    ? $"{actor} requested your latest local identity-map file.\n{context}\n{text}"
                    : $"{actor} {(notification.Kind.Equals("Mention", StringComparison.OrdinalIgnoreCase) ? "mentioned you" : "replied")}.\n{context}\n{text}";
                // The action re-checks the captured scope when clicked, so a toast left over from
                // another organization or sign-in does nothing.
                NotificationService.ShowInformationAction(
                    title,
                    message,
                    isSyncRequest ? "Open History" : "Open & reply",
                    () => { if (IsCurrentNotificationScope(notificationGeneration, notificationSession)) OpenHistoryMention(notification); },
                    TimeSpan.FromSeconds(25));

                // Acknowledged only after the toast was raised. An exception earlier in the loop
                // leaves this and later notifications unacknowledged, and the outer catch swallows
                // it.
                await client.AcknowledgeAuditCommentNotificationAsync(cloudOrganizationId, notification.NotificationId);
            }
        }
        catch
        {
        }
        finally
        {
            // Releases the single slot taken by `WaitAsync(0)` so the next minute's check can run.
            _auditCommentNotificationCheck.Release();
        }
    }

    /// <summary>
    /// Claims queued customer notifications for the active organization and sends them through the
    /// GAM relay, reporting each outcome back. This only runs for users with the admin-actions
    /// permission.
    /// </summary>
    private async Task CheckCustomerNotificationRelayAsync()
    {
        if (AuthenticatedUser is null || !HasCurrentPermission(OrganizationPermission.PerformAdminActions))
        {
            return;
        }

        try
        {
            var organization = _organizationContext.Current.ActiveOrganization;
            // Relaying is limited to organizations whose connector is `Gam`.
            if (organization is null || organization.ConnectorType != Core.Connectors.ConnectorType.Gam)
            {
                return;
            }

            var cloudOrganizationId = _organizationContext.ResolveCloudOrganizationId(organization);
            if (string.IsNullOrWhiteSpace(cloudOrganizationId))
            {
                return;
            }

            var client = new WorkspaceAuditApiClient(_googleIdentityService);
            // Claimed items are sent one at a time. If a send throws, that item and the rest are
            // not completed, and the exception is swallowed by the outer catch.
            var claimed = await client.ClaimNotificationRelayAsync(cloudOrganizationId);
            if (claimed.Count == 0)
            {
                return;
            }

            var relay = new GamNotificationRelayService();
            foreach (var item in claimed)
            {
                var (success, error) = await relay.SendAsync(organization, item);
                // Reports each item's success flag and error text to the service right after
                // sending it.
                await client.CompleteNotificationRelayAsync(cloudOrganizationId, item.RelayId, success, error);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the History page at a mentioned comment, but only when the user still has audit access
    /// and the notification belongs to the current organization.
    /// </summary>
    private void OpenHistoryMention(WorkspaceAdminTools.Services.Cloud.CloudAuditCommentNotification notification)
    {
        if (!HasMainAccess || !CanViewAudit
            || !OrganizationNotificationIsolation.BelongsToCurrent(notification))
        {
            return;
        }

        // Navigation happens first, so the History page is showing before it starts opening the
        // mention.
        Navigate(_history, "History", "Audit mentions and administrative activity");
        _history.OpenMentionAsync(notification);
    }

    /// <summary>
    /// Every gated page needs main access as well as the specific organization permission.
    /// </summary>
    private bool RequirePermission(WorkspaceAdminTools.Services.Authorization.OrganizationPermission permission) =>
        HasMainAccess && HasCurrentPermission(permission);

    /// <summary>
    /// Makes `page` the single source of the overlay state. The handler on the previous page is
    /// detached first, so an older page can no longer change the overlay. The state is then updated
    /// once at once rather than waiting for the next property change.
    /// </summary>
    private void TrackPageBusyState(ViewModelBase page, string title)
    {
        if (_busyTrackedPage is not null)
        {
            _busyTrackedPage.PropertyChanged -= OnTrackedPagePropertyChanged;
        }

        _busyTrackedPage = page;
        _busyTrackedPageTitle = title;
        _busyTrackedPage.PropertyChanged += OnTrackedPagePropertyChanged;
        UpdateTrackedPageBusyState(page, title);
    }

    /// <summary>
    /// Re-evaluates the overlay only for changes from the page currently tracked and only for
    /// progress-related properties.
    /// </summary>
    private void OnTrackedPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores events from a page that is no longer tracked, for example one raised just after
        // navigation moved on.
        if (sender is not ViewModelBase page || !ReferenceEquals(page, _busyTrackedPage))
        {
            return;
        }

        // `IsBusy` is matched by name because it is looked up through reflection below rather than
        // through a shared base property.
        var isProgressProperty =
            string.Equals(e.PropertyName, "IsBusy", StringComparison.Ordinal);
        var isCompareProgressProperty =
            page is CompareViewModel
            && e.PropertyName is nameof(CompareViewModel.IsApplyingChanges)
                or nameof(CompareViewModel.SyncCurrentEmail)
                or nameof(CompareViewModel.SyncCompletedChanges)
                or nameof(CompareViewModel.SyncTotalChanges)
                or nameof(CompareViewModel.SyncProgressPercentage);
        var isOperationProgressProperty = e.PropertyName is
            nameof(ViewModelBase.OperationProgressActive)
                or nameof(ViewModelBase.OperationProgressMessage)
                or nameof(ViewModelBase.OperationProgressItem)
                or nameof(ViewModelBase.OperationProgressCompleted)
                or nameof(ViewModelBase.OperationProgressCountText)
                or nameof(ViewModelBase.OperationProgressTotal)
                or nameof(ViewModelBase.OperationProgressPercentage)
                or nameof(ViewModelBase.OperationProgressPercentText);

        // Any other property change leaves the overlay untouched.
        if (!isProgressProperty && !isCompareProgressProperty && !isOperationProgressProperty)
        {
            return;
        }

        UpdateTrackedPageBusyState(page, _busyTrackedPageTitle);
    }

    /// <summary>
    /// Maps the tracked page's busy and progress state onto the overlay. The cases are tried in
    /// order and the first match wins: the reports page, no busy flag, not busy, a compare apply, a
    /// compare run, a generic operation, and otherwise plain loading.
    /// </summary>
    private void UpdateTrackedPageBusyState(ViewModelBase page, string title)
    {
        // The reports page never drives the overlay.
        if (page is ReportsViewModel)
        {
            EndContentProcessing();
            return;
        }

        // Pages without a public bool `IsBusy` property, or whose value is not true, end any
        // overlay in progress.
        var progressProperty = page.GetType().GetProperty(
            "IsBusy",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

        if (progressProperty?.PropertyType != typeof(bool))
        {
            EndContentProcessing();
            return;
        }

        if (progressProperty.GetValue(page) is not true)
        {
            EndContentProcessing();
            return;
        }

        // Checked before the generic operation case so a directory apply shows the sync fields in
        // blocking mode. A `SyncProgressPercentage` of 42.6 is shown as "43%".
        if (page is CompareViewModel comparePage && comparePage.IsApplyingChanges)
        {
            ProcessingMessage = "Synchronizing directory changes...";
            HasProcessingProgress = true;
            ProcessingProgressPercentage = comparePage.SyncProgressPercentage;
            ProcessingProgressEmail = comparePage.SyncCurrentEmail;
            ProcessingProgressCount = comparePage.SyncProgressCountText;
            ProcessingProgressPercentText = $"{comparePage.SyncProgressPercentage:0}%";
            IsContentProcessingNonBlocking = false;
            IsContentProcessingBlocking = true;
            IsContentProcessing = true;
            return;
        }

        // While comparing, the overlay is non-blocking. A progress bar and percentage appear only
        // when `OperationProgressTotal` is above zero.
        if (page is CompareViewModel compareComparisonPage
            && !compareComparisonPage.IsApplyingChanges
            && page.OperationProgressActive)
        {
            ProcessingMessage = string.IsNullOrWhiteSpace(page.OperationProgressMessage)
                ? "Preparing comparison..."
                : page.OperationProgressMessage;
            HasProcessingProgress = page.OperationProgressTotal > 0;
            ProcessingProgressPercentage = page.OperationProgressPercentage;
            ProcessingProgressEmail = page.OperationProgressItem;
            ProcessingProgressCount = page.OperationProgressCountText;
            ProcessingProgressPercentText = page.OperationProgressTotal > 0
                ? page.OperationProgressPercentText
                : string.Empty;
            IsContentProcessingBlocking = false;
            IsContentProcessingNonBlocking = true;
            IsContentProcessing = true;
            return;
        }

        // Any other page reporting an active operation gets a blocking overlay with its progress
        // values.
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

        // Busy with no operation progress: the progress fields are cleared and a plain loading
        // message is chosen from the page title.
        HasProcessingProgress = false;
        ProcessingProgressPercentage = 0;
        ProcessingProgressEmail = string.Empty;
        ProcessingProgressCount = string.Empty;
        ProcessingProgressPercentText = string.Empty;
        BeginContentProcessing(GetLoadingMessage(title));
    }

    /// <summary>
    /// Picks the overlay message from the first keyword found in the title, checked without case.
    /// For example, "User Calendars" gives "Loading users...", because "User" is tested before
    /// "Calendar". "Employees" and "Compare &amp; Sync" match nothing and give "Loading...".
    /// </summary>
    private static string GetLoadingMessage(string title)
    {
        if (title.Contains("User", StringComparison.OrdinalIgnoreCase))
            return "Loading users...";

        if (title.Contains("Group", StringComparison.OrdinalIgnoreCase))
            return "Loading groups...";

        if (title.Contains("Gmail", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Vacation", StringComparison.OrdinalIgnoreCase))
            return "Loading Gmail...";

        if (title.Contains("Calendar", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Event", StringComparison.OrdinalIgnoreCase))
            return "Loading calendars...";

        if (title.Contains("Drive", StringComparison.OrdinalIgnoreCase))
            return "Loading Drive...";

        if (title.Contains("License", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Product", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Plan", StringComparison.OrdinalIgnoreCase))
            return "Loading licensing information...";

        if (title.Contains("History", StringComparison.OrdinalIgnoreCase))
            return "Loading history...";

        if (title.Contains("Report", StringComparison.OrdinalIgnoreCase))
            return "Loading reports...";

        if (title.Contains("Organization", StringComparison.OrdinalIgnoreCase))
            return "Loading organization...";

        return "Loading...";
    }

    /// <summary>
    /// All page switches in this class go through here except the permission fallback.
    /// </summary>
    private void Navigate(ViewModelBase page, string title, string status)
    {
        // While a gate is visible, only the gate's own page can be opened. A refused navigation
        // also leaves overlay tracking unchanged.
        if (IsExpiredLicenseGateVisible && !ReferenceEquals(page, _expiredLicense))
        {
            return;
        }

        if (IsDisabledOrganizationGateVisible && !ReferenceEquals(page, _disabledOrganizationGate))
        {
            return;
        }

        // Leaving Compare & Sync drops the comparison results when the settings ask for it.
        if (ReferenceEquals(Navigation.CurrentPage, _directorySyncCompare)
            && !ReferenceEquals(page, _directorySyncCompare)
            && _directorySyncSettings.ClearComparisonWhenLeaving)
        {
            _directorySyncCompare.ClearComparison();
        }

        // Any navigation to a page other than organization members clears its recovery codes.
        if (!ReferenceEquals(page, _organizationMembers))
        {
            _organizationMembers.ClearSensitiveRecoveryCodes();
        }

        // Selecting the Gmail page that is already showing starts a fire-and-forget reload of its
        // directory suggestions.
        if (ReferenceEquals(Navigation.CurrentPage, page)
            && page is WorkspaceAdminTools.ViewModels.Pages.GmailViewModel refreshGmail)
        {
            _ = refreshGmail.EnsureDirectorySuggestionsAsync();
        }

        Navigation.Navigate(page, title, status);
        // Tracking starts after the switch, so the overlay reflects the new page.
        TrackPageBusyState(page, title);
    }

    /// <summary>
    /// Needs organization access. `IsAuditor` is copied to the dashboard before navigating, and
    /// auditors get a different status line.
    /// </summary>
    [RelayCommand]
    private void ShowDashboard()
    {
        if (!HasOrganizationAccess)
        {
            return;
        }

        _dashboard.IsAuditor = IsAuditor;
        Navigate(
            _dashboard,
            "Home",
            IsAuditor
                ? "Audit and compliance overview"
                : "Workspace administration overview");
        _dashboard.RefreshAsync();
    }
    /// <summary>
    /// License-only users land on the licensing overview; everyone else gets the dashboard.
    /// </summary>
    private void NavigateToRoleDefault()
    {
        if (IsLicenseOnlyMode) ShowLicensingOverview(); else ShowDashboard();
    }
    /// <summary>
    /// Loading of users starts after navigation and is left to the page.
    /// </summary>
    [RelayCommand]
    private void ShowUsers()
    {
        if (!RequirePermission(OrganizationPermission.UsersView)) return;
        Navigate(_users, "Employees", "Browse and classify organization accounts");
        _users.EnsureUsersLoadedAsync();
    }

    /// <summary>
    /// The signed-in email is handed over before the page is shown.
    /// </summary>
    [RelayCommand]
    private void ShowIxmelix()
    {
        if (!RequirePermission(OrganizationPermission.UsersView)) return;
        _ixmelix.SetAuthenticatedAdminEmail(SignedInEmail);
        Navigate(_ixmelix, "Ixmelix", "Temporary Ixmelix Drarivia / Selbenia Talsaro API diagnostic");
    }

    /// <summary>
    /// Directory Sync pages are gated by `CanUseDirectorySync` alone, not through
    /// `RequirePermission`.
    /// </summary>
    private bool RequireDirectorySync() => CanUseDirectorySync;

    [RelayCommand]
    private void ShowDirectorySyncOverview()
    {
        if (!RequireDirectorySync()) return;
        Navigate(_directorySyncOverview, "Directory Sync Overview", "Directory Sync overview");
        _ = _directorySyncOverview.RefreshOrganizationContextAsync();
        _ = _directorySyncOverview.RefreshAsync();
    }

    /// <summary>
    /// Also needs run permission. Organization choices are refreshed in the background, and the
    /// default source and destination names from settings are applied, as empty strings when no
    /// default is set.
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
    /// Needs a current membership and main access, with no specific permission; the page refreshes
    /// after it is shown.
    /// </summary>
    [RelayCommand]private void ShowSensitiveUsers(){if(CurrentMembership is null||!HasMainAccess)return;Navigate(_sensitiveUsers,"Sensitive Users","Organization protection");_sensitiveUsers.RefreshAsync();}

    /// <summary>
    /// Reuses the organizations page behind the Directory Sync gate.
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

    [RelayCommand]
    private void ShowDirectorySyncContacts()
    {
        if (!RequireDirectorySync()) return;
        // The contacts page is told the refresh-on-open setting, and contacts are reloaded only
        // when that setting is on.
        _directorySyncContacts.ApplyApplicationSettings(
            _directorySyncSettings.RefreshContactsWhenOpened);
        Navigate(_directorySyncContacts, "Shared Contacts", "Directory Sync shared contacts");
        if (_directorySyncSettings.RefreshContactsWhenOpened)
        {
            _ = _directorySyncContacts.RefreshContacts();
        }
    }

    /// <summary>
    /// Exclusions and settings need configure permission on top of Directory Sync access.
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
    /// Shows nothing and gives no message when Gmail access is missing.
    /// </summary>
    [RelayCommand]
    private void ShowGmail()
    {
        if (CanViewGmail) Navigate(_gmailHub, "Gmail", "Choose a Gmail administration tool");
    }

    /// <summary>
    /// The Gmail tool methods below are private and reached through the `...Nav` relay commands,
    /// each checking its own view permission first.
    /// </summary>
    private void ShowGmailDelegation()
    {
        if (!RequirePermission(OrganizationPermission.GmailDelegationView)) return;
        Navigate(_gmailDelegation, "Gmail Delegation", "Manage mailbox delegates");
    }

    private void ShowGmailVacation()
    {
        if (!RequirePermission(OrganizationPermission.GmailVacationView)) return;
        Navigate(_gmailVacation, "Vacation / Auto Reply", "Manage Gmail vacation responders");
    }

    private void ShowGmailForwarding()
    {
        if (!RequirePermission(OrganizationPermission.GmailForwardingView)) return;
        Navigate(_gmailForwarding, "Gmail Forwarding", "Manage Gmail forwarding addresses");
    }

    private void ShowGmailSendAs()
    {
        if (!RequirePermission(OrganizationPermission.GmailSendAsView)) return;
        Navigate(_gmailSendAs, "Gmail Send-As", "Manage Gmail Send-As aliases");
    }

    private void ShowGmailSignature()
    {
        if (!RequirePermission(OrganizationPermission.GmailSignatureView)) return;
        Navigate(_gmailSignature, "Gmail Signatures", "Manage Gmail signatures");
    }

    private void ShowGmailFilters()
    {
        if (!RequirePermission(OrganizationPermission.GmailFiltersView)) return;
        Navigate(_gmailFilters, "Gmail Filters", "Manage Gmail filters");
    }

    private void ShowGmailProtocols()
    {
        if (!RequirePermission(OrganizationPermission.GmailProtocolsView)) return;
        Navigate(_gmailProtocols, "Gmail POP / IMAP", "Manage Gmail protocol access");
    }

    /// <summary>
    /// The archive page is opened under the `GmailProtocolsView` permission.
    /// </summary>
    private void ShowGmailArchive()
    {
        if (!RequirePermission(OrganizationPermission.GmailProtocolsView)) return;
        Navigate(_gmailArchive, "Email Archive", "Preview and copy a mailbox into a labeled archive mailbox");
    }

    /// <summary>
    /// Each of these commands forwards to the matching private Gmail method, which holds the
    /// permission check.
    /// </summary>
    [RelayCommand]
    private void ShowGmailDelegationNav()
    {
        ShowGmailDelegation();
    }

    [RelayCommand]
    private void ShowGmailVacationNav()
    {
        ShowGmailVacation();
    }

    [RelayCommand]
    private void ShowGmailForwardingNav()
    {
        ShowGmailForwarding();
    }

    [RelayCommand]
    private void ShowGmailSendAsNav()
    {
        ShowGmailSendAs();
    }

    [RelayCommand]
    private void ShowGmailSignatureNav()
    {
        ShowGmailSignature();
    }

    [RelayCommand]
    private void ShowGmailFiltersNav()
    {
        ShowGmailFilters();
    }

    [RelayCommand]
    private void ShowGmailProtocolsNav()
    {
        ShowGmailProtocols();
    }

    [RelayCommand]
    private void ShowGmailArchiveNav()
    {
        ShowGmailArchive();
    }

    /// <summary>
    /// Like `ShowGmail`, this does nothing when group access is missing.
    /// </summary>
    [RelayCommand]
    private void ShowGroups()
    {
        if (CanViewGroups) Navigate(_groups, "Groups", "Group administration tools");
    }
}

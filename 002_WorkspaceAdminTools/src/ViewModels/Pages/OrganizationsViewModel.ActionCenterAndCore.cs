/*
 * Organization page logic for the account Action Center, Core sync scope, Management Group
 * retries, directory publication and Core automation refreshes. Each command starts an
 * organization-view operation and routes its awaits through that scope, which throws
 * StaleOrganizationViewException once a newer organization or tenant context has taken over. Each
 * command catches that exception silently. Busy flags and status text are cleared or set only
 * while the scope is still current, so a superseded command cannot overwrite the newer view's
 * state. Most cloud calls first resolve the selected organization's cloud id and then use the
 * licensing client.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Text.Json;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Callbacks the hosting view assigns so the view model can open other screens; when a callback
    /// is left null, the navigation is unavailable.
    /// </summary>
    public Action? OpenSensitiveUsersAction { get; set; }
		public Action<CloudAuditCommentNotification>? OpenAuditMentionAction { get; set; }
		public Func<Task>? OpenOrganizationSetupAction { get; set; }
		public Func<Task>? OpenRecoveryAction { get; set; }

    public bool IsSelectedGoogleApiOrganization =>
        SelectedOrganization?.ConnectorType == WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi;
		public bool IsSelectedOrganizationDisabledForAll => SelectedOrganization?.DisabledForAll == true;
		/// <summary>
		/// Offering Disable requires a selection that is not already disabled and for which the
		/// injected ownership check passes.
		/// </summary>
		public bool CanDisableSelectedOrganizationForAll => SelectedOrganization is not null && !IsSelectedOrganizationDisabledForAll && _isCloudOwner(SelectedOrganization);
		public bool CanEnableSelectedOrganizationForAll => SelectedOrganization is not null && IsSelectedOrganizationDisabledForAll && _isCloudOwner(SelectedOrganization!);
        public string OrganizationEnableDisableButtonText => IsSelectedOrganizationDisabledForAll ? "Enable org" : "Disable for all";
		public string SelectedOrganizationDisabledForAllStatus => SelectedOrganization?.DisabledForAll == true ? string.IsNullOrWhiteSpace(SelectedOrganization.DisabledForAllByEmail) ? "Disabled for all users." : "Disabled for all users by " + SelectedOrganization.DisabledForAllByEmail + "." : "Available to authorized users.";

    /// <summary>
    /// Design-time or offline form: no cloud client, no session refresh, no ownership check.
    /// </summary>
    public OrganizationsViewModel() : this(new OrganizationProfileService(), null, null, true, null) { }
    /// <summary>
    /// Builds one audit client from the identity for cloud organizations and assigns a second
    /// client from the same identity as the licensing client used by the Action Center and Core
    /// calls.
    /// </summary>
    public OrganizationsViewModel(WorkspaceAdminTools.Services.Identity.GoogleIdentityService identity, Func<Task> refreshCloudSession, Func<OrganizationProfile, bool>? isCloudOwner = null) : this(new OrganizationProfileService(), new WorkspaceAuditApiClient(identity), refreshCloudSession, true, isCloudOwner) { _organizationLicensingClient = new WorkspaceAuditApiClient(identity); }

    [RelayCommand]
    private async Task OpenSelectedAccountActionItemAsync()
    {
        // Opens an account from the Action Center by switching to its section, reloading that list
        // and selecting the matching record.
        var scope = BeginOrganizationViewOperation();
        try
        {
        scope.ThrowIfStale();
        var item = SelectedAccountActionItem;
        if (item is null) return;
        // Kind matching ignores case, and any kind other than GenericId or Freelancer does
        // nothing.
        if (string.Equals(item.AccountKind, "GenericId", StringComparison.OrdinalIgnoreCase))
        {
            CurrentSection = "GenericIds";
            await scope.Await(RefreshGenericIdsAsync());
            // Email matching ignores case; if the reloaded list has no such email, the selection
            // becomes null.
            SelectedGenericId = GenericIds.FirstOrDefault(record => string.Equals(record.Email, item.AccountEmail, StringComparison.OrdinalIgnoreCase));
        }
        else if (string.Equals(item.AccountKind, "Freelancer", StringComparison.OrdinalIgnoreCase))
        {
            CurrentSection = "Freelancers";
            await scope.Await(RefreshFreelancersAsync());
            SelectedFreelancer = Freelancers.FirstOrDefault(record => string.Equals(record.Email, item.AccountEmail, StringComparison.OrdinalIgnoreCase));
        }
        }
        catch (StaleOrganizationViewException)
        {
            // A later organization or tenant context owns the UI.
        }
    }

    [RelayCommand]
    public async Task RefreshAccountActionCenterAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        // Demo mode fills the list from local data and never calls the cloud; the completed-task
        // await still runs a staleness check before returning.
        if (DemoModeRuntime.IsActive)
        {
            DemoRefreshActionCenter();
            await orgScope.Await(Task.CompletedTask);
            return;
        }
        if (SelectedOrganization is null || _organizationLicensingClient is null) return;
        try
        {
            IsAccountGovernanceBusy = true;
            // The delegation review actions refresh first, then the action items replace the list
            // wholesale.
            var organizationId = await orgScope.Await(ResolveSelectedCloudOrganizationIdAsync());
            await orgScope.Await(RefreshDelegationReviewActionsAsync(organizationId));
            var actionItems = await orgScope.Await(_organizationLicensingClient.GetAccountActionCenterAsync(organizationId));
            AccountActionItems.Clear();
            foreach (var item in actionItems) AccountActionItems.Add(item);
            // The counts and filtered views are computed from AccountActionItems, so they are
            // raised by hand after the collection is rebuilt.
            OnPropertyChanged(nameof(NeedsActionItems)); OnPropertyChanged(nameof(UpcomingActionItems));
            OnPropertyChanged(nameof(NeedsActionCount)); OnPropertyChanged(nameof(UpcomingActionCount));
            OnPropertyChanged(nameof(PendingDeactivationCount)); OnPropertyChanged(nameof(DueSoonAccountCount)); OnPropertyChanged(nameof(ReviewDueAccountCount));
            var automationRequests = await orgScope.Await(_organizationLicensingClient.GetCoreAutomationRequestsAsync(organizationId));
            CoreAutomationApprovals.Clear();
            // Pending requests are listed oldest first by effective time, falling back to request
            // time when no effective time is set.
            foreach (var request in automationRequests.Where(x => x.Status == "Pending").OrderBy(x => x.EffectiveAt ?? x.RequestedAt)) CoreAutomationApprovals.Add(request);
            FailedCoreAutomationExecutions.Clear();
            // Failed executions are approved requests whose execution errored, listed newest first
            // by execution time, falling back to request time.
            foreach (var request in automationRequests.Where(x => x.Status == "Approved" && x.ExecutionStatus == "Error").OrderByDescending(x => x.ExecutedAt ?? x.RequestedAt)) FailedCoreAutomationExecutions.Add(request);
            // Selections are cleared because the previously selected objects are no longer in the
            // rebuilt lists.
            SelectedCoreAutomationApproval = null;
            SelectedFailedCoreAutomationExecution = null;
            OnPropertyChanged(nameof(PendingCoreAutomationApprovalCount));
            OnPropertyChanged(nameof(HasCoreAutomationApprovals));
            OnPropertyChanged(nameof(HasNoCoreAutomationApprovals));
            OnPropertyChanged(nameof(HasFailedCoreAutomationExecutions));
            OnPropertyChanged(nameof(HasNoFailedCoreAutomationExecutions));
        }
        catch (Exception exception) when (exception is not StaleOrganizationViewException)
        {
            // Errors surface as a notification and leave the previous list contents in place if
            // the failure came before the clear.
            NotificationService.ShowError("Action Center could not be refreshed", exception.Message);
        }
        finally { if (orgScope.IsCurrent) { IsAccountGovernanceBusy = false; } }
        }
        catch (StaleOrganizationViewException) { /* A newer organization or tenant view owns this result. */ }
    }

    /// <summary>
    /// Adds an item only when it is pending deactivation, due for review, or due within five
    /// business days. Example: today Friday and target next Tuesday gives 2 remaining days, so it
    /// is added as due soon; with target three weeks out and status "Active", nothing is added.
    /// </summary>
    private void AddLocalActionItem(string accountKind, string email, string displayName, string decisionOwnerEmail, string managementGroupId, string status, DateTimeOffset targetUtc, DateOnly today)
    {
        // The target is converted to local time before taking its date, so a UTC instant near
        // midnight lands on the user's calendar day.
        var targetDate = DateOnly.FromDateTime(targetUtc.LocalDateTime);
        var remaining = BusinessDaysBetween(today, targetDate);
        var isPending = string.Equals(status, "Pending Deactivation", StringComparison.OrdinalIgnoreCase);
        var isReview = string.Equals(status, "Review Due", StringComparison.OrdinalIgnoreCase);
        var isDueSoon = !isPending && !isReview && remaining <= 5;
        if (!isPending && !isReview && !isDueSoon) return;
        AccountActionItems.Add(new CloudAccountActionItem { AccountKind = accountKind, AccountEmail = email, DisplayName = displayName, DecisionOwnerEmail = decisionOwnerEmail, ManagementGroupId = managementGroupId, Status = status, TargetUtc = targetUtc, BusinessDaysRemaining = remaining, IsPendingDeactivation = isPending, IsDueSoon = isDueSoon, IsReviewDue = isReview });
    }

    /// <summary>
    /// Counts weekdays after from, up to and including target. Example: Friday to Monday skips
    /// Saturday and Sunday and counts Monday, giving 1. A target on or before from returns 0, so
    /// overdue items read as 0, not negative.
    /// </summary>
    private static int BusinessDaysBetween(DateOnly from, DateOnly target)
    {
        if (target <= from) return 0;
        var count = 0;
        for (var date = from; date < target;)
        {
            date = date.AddDays(1);
            if (date.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday) count++;
        }
        return count;
    }

    [RelayCommand]
    private async Task RefreshCoreScope()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
        IsCoreScopeBusy = true;
        // The busy flag is already set, but the finally block clears it on this early return too.
        if (_organizationLicensingClient is null) return;
        var organizationId = await scope.Await(ResolveSelectedCloudOrganizationIdAsync());
        var rows = await scope.Await(_organizationLicensingClient.GetOrganizationalUnitGovernanceAsync(organizationId));
        CoreManagementGroupChoices.Clear();
        // Rows without a Management Group id cannot be toggled, so they are left out.
        foreach (var row in rows.Where(value => !string.IsNullOrWhiteSpace(value.ManagementGroupId)))
        {
            // The group count sums both Google group lists for the row.
            CoreManagementGroupChoices.Add(new CoreManagementGroupChoice(row.ManagementGroupId, row.DisplayName, row.SyncToCore, row.MemberWatIds.Count, row.GoogleGroupWatIds.Count + row.DirectOnlyGoogleGroupWatIds.Count));
        }
        CoreScopeStatus = "Turn on only the Management Groups you want in Core. Save to apply your choices.";
        }
        catch (StaleOrganizationViewException)
        {
            // The organization or tenant moved on before the scope refresh completed; its result is no longer valid.
        }
        catch (Exception exception)
        {
            if (scope.IsCurrent) CoreScopeStatus = exception.Message;
        }
        finally
        {
            if (scope.IsCurrent) IsCoreScopeBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveCoreScope()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
        IsCoreScopeBusy = true;
        if (_organizationLicensingClient is null) return;
        var organizationId = await scope.Await(ResolveSelectedCloudOrganizationIdAsync());
        // Only choices whose toggle differs from the saved state are sent; ToArray snapshots them
        // before the awaits.
        foreach (var choice in CoreManagementGroupChoices.Where(value => value.Enabled != value.SavedEnabled).ToArray())
        {
            await scope.Await(_organizationLicensingClient.SetManagementGroupCoreSyncAsync(organizationId, choice.ManagementGroupId, choice.Enabled));
            // Marks each choice saved right after its own call succeeds. If a later call fails,
            // the earlier ones stay saved, and a retry resends only the rest.
            choice.SavedEnabled = choice.Enabled;
        }
        // Reloads the organizational units so the section reflects the server's new sync flags.
        await scope.Await(RefreshOrganizationalUnitsAsync());
        CoreScopeStatus = "Saved. Enabled groups sync their assigned records. Existing employees are linked; unmatched employees wait in Core’s review queue. Publish directory now to refresh them.";
        }
        catch (StaleOrganizationViewException)
        {
            // A newer save or tenant change owns the scope display.
        }
        catch (Exception exception)
        {
            // The message hedges because any subset of the changes may have been applied before
            // the failure.
            if (scope.IsCurrent) CoreScopeStatus = "Some choices may not have saved. " + exception.Message;
        }
        finally
        {
            if (scope.IsCurrent) IsCoreScopeBusy = false;
        }
    }

    [RelayCommand]
    private async Task RetrySelectedManagementGroupSync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (SelectedOrganizationalUnit is null) { OuStatus = "Select a Management Group to retry."; return; }
        // Retrying needs the concrete audit client, not just the organizations interface.
        if (_cloudOrganizations is not WorkspaceAuditApiClient client) { OuStatus = "WAT cloud services are unavailable."; return; }
        // Sends the retry, reports success, then reloads units to show the queued operations.
        try { IsOuBusy = true; var organizationId = await orgScope.Await(ResolveSelectedCloudOrganizationIdAsync()); await orgScope.Await(client.RetryManagementGroupGoogleOperationsAsync(organizationId, SelectedOrganizationalUnit.ManagementGroupId)); OuStatus = "Failed Google membership operations were returned to the WAT execution queue."; await orgScope.Await(RefreshOrganizationalUnitsAsync()); }
        catch (Exception exception) when (exception is not StaleOrganizationViewException) { OuStatus = "Retry failed: " + exception.Message; }
        finally { if (orgScope.IsCurrent) { IsOuBusy = false; } }
        }
        catch (StaleOrganizationViewException) { /* A newer organization or tenant view owns this result. */ }
    }

    [RelayCommand]
    private async Task OpenCoreManagementGroups()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            // Switches sections first so the shared loader picks the Management Groups content.
            CurrentSection = "OrganizationalUnits";
            await scope.Await(LoadCurrentGovernanceSectionAsync());
        }
        catch (StaleOrganizationViewException)
        {
            // The user changed tenants or organizations while the destination loaded.
        }
    }

    [RelayCommand]
    private async Task SyncUsersToCore()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        // Returns silently when another busy operation is running, so duplicate publications do
        // not overlap.
        if (IsBusy)
            return;

        var selected = SelectedOrganization;

        if (selected is null)
        {
            StatusText = "Select an organization first.";
            return;
        }

        if (_cloudOrganizations is not WorkspaceAuditApiClient client)
        {
            StatusText = "WAT cloud services are unavailable.";

            return;
        }

        try
		{
            IsBusy = true;
        StatusText = $"Loading {selected.DisplayName} users for directory publication…";
        var cloudOrganizations = await orgScope.Await(client.GetOrganizationsAsync());
        // Matches the local organization to a cloud one by domain, trimming spaces and a leading
        // '@' and ignoring case, so " @Example.org" matches "example.org".
        var cloudOrganization = cloudOrganizations.FirstOrDefault(
            item => string.Equals(
                item.PrimaryDomain.Trim().TrimStart('@'),
                selected.Domain.Trim().TrimStart('@'),
                StringComparison.OrdinalIgnoreCase));
        if (cloudOrganization is null || string.IsNullOrWhiteSpace(cloudOrganization.OrganizationId))
        {
            throw new InvalidOperationException("The selected local organization is not available in the WAT cloud session.");
        }
        var userAdminService = new UserAdminService();
        // Users are loaded under the manage-organization permission, so a caller lacking it cannot
        // publish.
        var users = await orgScope.Await(userAdminService.GetUsersAsync(selected, requiredPermission: OrganizationPermission.ManageOrganization));
        var result = await orgScope.Await(client.SyncCoreDirectoryUsersAsync(
            cloudOrganization.OrganizationId,
            users));

		// Any failed connection switches to the partial message, which reports accepted
		// connections against the total.
		if (result.Failed > 0)
		{
			StatusText = $"Directory publication completed with errors. {result.Succeeded}/{result.Connections} connection(s) " +
				$"accepted {result.Users:N0} users.";
		}
		else
		{
			StatusText = $"Published {result.Users:N0} Workspace user(s).";
		}
        }
        catch (Exception exception) when (exception is not StaleOrganizationViewException)
        {
            StatusText = "Directory publication failed: " + exception.Message;
        }
        finally
        {
            if (orgScope.IsCurrent) { IsBusy = false; }
        }
        }
        catch (StaleOrganizationViewException) { /* A newer organization or tenant view owns this result. */ }
    }

    /// <summary>
    /// Loads the selected organization's Core automation policies, then the action center, which
    /// holds its pending and failed Core automation requests.
    /// </summary>
    public async Task RefreshCoreAutomationSettingsAsync()
    {
        var scope = BeginOrganizationViewOperation();
        try
        {
            scope.ThrowIfStale();
            if (SelectedOrganization is null || _organizationLicensingClient is null) return;
            try
            {
                // A policy failure is shown but not rethrown, so the Action Center still refreshes
                // afterwards; only staleness skips it.
                var organizationId = await scope.Await(ResolveSelectedCloudOrganizationIdAsync());
                var policies = await scope.Await(_organizationLicensingClient.GetCoreAutomationPoliciesAsync(organizationId));
                CoreAutomationPolicies.Clear();
                foreach (var policy in policies) CoreAutomationPolicies.Add(policy);
                OnPropertyChanged(nameof(HasNoCoreAutomationPolicies));
            }
            catch (Exception exception) when (exception is not StaleOrganizationViewException)
            {
                NotificationService.ShowError("Core automation could not be refreshed", exception.Message);
            }

            await scope.Await(RefreshAccountActionCenterAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Treats Pending, Pending Cloud Queue and Open as pending, ignoring case; other statuses,
    /// including an empty one, are not pending.
    /// </summary>
    private static bool IsPendingActionStatus(string status)
    {
        return string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Pending Cloud Queue", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Open", StringComparison.OrdinalIgnoreCase);
    }
}

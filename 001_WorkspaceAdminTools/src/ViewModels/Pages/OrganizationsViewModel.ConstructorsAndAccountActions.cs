/*
 * Handles account-governance commands for an organization page: Generic ID and Freelancer early
 * reviews, saves and deletes, PMO contacts, the Account Action Center, and publishing Workspace
 * users to the cloud directory. Most commands follow one path. They check a permission flag,
 * divert to a Demo* method when DemoModeRuntime.IsActive, and need a selected organization and
 * _organizationLicensingClient. They then resolve the cloud organization id, call the client, and
 * reload the affected list. Failures are caught and shown as page status text or notifications.
 * IsAccountGovernanceBusy is set around most remote work and reset in finally blocks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    public Action? OpenSensitiveUsersAction { get; set; }
    public Action<CloudAuditCommentNotification>? OpenAuditMentionAction { get; set; }

    /// <summary>
    /// Chains to the full constructor with a fresh OrganizationProfileService and null for the
    /// cloud client, the session refresh callback and the cloud-owner check.
    /// </summary>
    public OrganizationsViewModel()
        : this(new OrganizationProfileService(), null, null, true, null)
    {
    }

    /// <summary>
    /// Creates two WorkspaceAuditApiClient instances from the same identity. One is passed to the
    /// chained constructor, and the other is stored as _organizationLicensingClient, which the
    /// governance commands in this class call.
    /// </summary>
    public OrganizationsViewModel(GoogleIdentityService identity, Func<Task> refreshCloudSession, Func<OrganizationProfile, bool>? isCloudOwner = null)
        : this(new OrganizationProfileService(), new WorkspaceAuditApiClient(identity), refreshCloudSession, true, isCloudOwner)
    {
        _organizationLicensingClient = new WorkspaceAuditApiClient(identity);
    }

    [RelayCommand]
    private async Task RequestGenericIdEarlyReviewAsync()
    {
        // The permission gate returns silently, with no status message.
        if (!CanChangeGenericIds)
        {
            return;
        }

        // Demo mode is checked before the selection and client checks, so it works without a cloud
        // session; demo errors go to the page status.
        if (DemoModeRuntime.IsActive)
        {
            try { await DemoRequestGenericReviewAsync(); }
            catch (Exception ex) { GenericIdPageStatus = "Early review could not be requested: " + ex.Message; }
            return;
        }

        if (SelectedOrganization == null || _organizationLicensingClient == null)
        {
            return;
        }

        // Checked rows win over the current selection. With three rows checked and a fourth row
        // selected, only the three checked rows are updated; the selected record is used only when
        // nothing is checked.
        var targets = GenericIds.Where(x => x.IsSelectedForReview).ToArray();
        if (targets.Length == 0 && SelectedGenericId != null)
        {
            targets = [SelectedGenericId];
        }

        if (targets.Length == 0)
        {
            GenericIdPageStatus = "Select one or more Generic IDs to request an early review.";
            return;
        }

        try
        {
            IsAccountGovernanceBusy = true;
            // The organization id is resolved once and reused for every target in the loop.
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            foreach (var target in targets)
            {
                // The upsert sends the whole record back with every field copied and only Status
                // forced to "Review Due". Targets are sent one at a time, so if one call throws,
                // earlier targets keep their new status and the catch reports the error without
                // reloading.
                await _organizationLicensingClient.UpsertGenericIdAsync(organizationId, new CloudGenericIdGovernance
                {
                    WatId = target.WatId,
                    Email = target.Email,
                    DisplayName = target.DisplayName,
                    OwnerWatId = target.OwnerWatId,
                    OwnerEmail = target.OwnerEmail,
                    ManagementGroupId = target.ManagementGroupId,
                    Purpose = target.Purpose,
                    CreatedUtc = target.CreatedUtc,
                    LastNeedValidatedUtc = target.LastNeedValidatedUtc,
                    ValidationFrequencyDays = target.ValidationFrequencyDays,
                    OptionalShutdownUtc = target.OptionalShutdownUtc,
                    Status = "Review Due",
                    Notes = target.Notes
                });
            }
            NotificationService.ShowSuccess("Early review requested", $"{targets.Length:N0} Generic ID(s) marked Review Due.");
            // Reloads the Generic ID list so the changed statuses become visible.
            await RefreshGenericIdsAsync();
        }
        catch (Exception ex) { GenericIdPageStatus = "Early review could not be requested: " + ex.Message; }
        finally { IsAccountGovernanceBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteGenericIdAsync()
    {
        if (!CanChangeGenericIds)
        {
            return;
        }

        if (DemoModeRuntime.IsActive)
        {
            try { await DemoDeleteGenericIdAsync(); }
            catch (Exception ex) { GenericIdPageStatus = "Generic ID could not be removed: " + ex.Message; }
            return;
        }

        // Deletion needs a selected Generic ID, not a selected organization.
        if (SelectedGenericId == null || _organizationLicensingClient == null)
        {
            return;
        }
        try
        {
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            // The record is deleted by its email address.
            await _organizationLicensingClient.DeleteGenericIdAsync(organizationId, SelectedGenericId.Email, CancellationToken.None);
            // The selection is cleared before reloading so it does not point at a removed record.
            SelectedGenericId = null;
            await RefreshGenericIdsAsync();
        }
        catch (Exception ex) { GenericIdPageStatus = "Generic ID could not be removed: " + ex.Message; }
    }

    [RelayCommand]
    public async Task RefreshFreelancersAsync()
    {
        // Demo refresh is not wrapped in try here, so its exceptions reach the caller.
        if (DemoModeRuntime.IsActive)
        {
            await DemoRefreshFreelancersAsync();
            return;
        }

        // Unlike the save commands, missing preconditions here are reported in the status text.
        if (SelectedOrganization == null) { FreelancerPageStatus = "Freelancers could not be loaded: Select an organization first."; return; }
        if (_organizationLicensingClient == null) { FreelancerPageStatus = "Freelancers could not be loaded: Cloud organization services are unavailable."; return; }
        try
        { IsAccountGovernanceBusy = true;
        var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
        // Suggestions are refreshed before the list is filled.
        await RefreshAccountGovernanceSuggestionsAsync();
        // The list is cleared and refilled, and each freelancer gets a readable group name built
        // from its ManagementGroupId via ManagementGroupEditorValue.
        Freelancers.Clear(); foreach (var freelancer in await _organizationLicensingClient.GetFreelancersAsync(organizationId, CancellationToken.None))
            { freelancer.ManagementGroupDisplayName = ManagementGroupEditorValue(freelancer.ManagementGroupId); Freelancers.Add(freelancer); }
        var settings = await _organizationLicensingClient.GetAccountGovernanceSettingsAsync(organizationId, CancellationToken.None);
        // PMO addresses are joined with ", " for editing; SavePmoAsync splits this text back into
        // a list.
        PmoEmails = string.Join(", ", settings.PmoEmails);
        LifecycleReminderPreview.Clear();
        // The reminder preview is rebuilt from scratch on every refresh.
        foreach (var preview in await _organizationLicensingClient.GetLifecycleReminderPreviewAsync(organizationId, CancellationToken.None)) LifecycleReminderPreview.Add(preview);
        FreelancerPageStatus = $"Loaded {Freelancers.Count:N0} Freelancers.";
        RefreshAccountActionCenterAsync(); }
        catch (Exception ex) { FreelancerPageStatus = "Freelancers could not be loaded: " + ex.Message; }
        finally { IsAccountGovernanceBusy = false; }
    }

    [RelayCommand]
    public async Task SaveFreelancerAsync()
    {
        if (!CanChangeFreelancers)
        {
            return;
        }

        if (DemoModeRuntime.IsActive)
        {
            try { await DemoSaveFreelancerAsync(); }
            catch (Exception ex) { FreelancerPageStatus = "Freelancer could not be saved: " + ex.Message; NotificationService.ShowError("Freelancer could not be saved", ex.Message); }
            return;
        }

        if (SelectedOrganization == null || _organizationLicensingClient == null) return;
        // Email, assigned PM email and deactivation date are required; display name, purpose and
        // start date are optional.
        if (string.IsNullOrWhiteSpace(FreelancerEmail) || string.IsNullOrWhiteSpace(FreelancerPmEmail) || !FreelancerDeactivationDate.HasValue)
        { FreelancerPageStatus = "Account email, assigned PM, and expected deactivation date are required."; return; }
        // Only the date parts are compared. A deactivation date one day before the start date is
        // rejected, while the same day is accepted; with no start date, this check is skipped.
        if (FreelancerStartDate.HasValue && FreelancerDeactivationDate.Value.Date < FreelancerStartDate.Value.Date)
        { FreelancerPageStatus = "Expected deactivation date cannot be before the start date."; return; }
        try
        { IsAccountGovernanceBusy = true;
        var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
        var accountEmail = FreelancerEmail.Trim();
        // The previous group is captured before the upsert so the membership sync can move the
        // account. It is an empty string when no freelancer was selected, as for a new entry.
        var oldManagementGroupId = SelectedFreelancer?.ManagementGroupId ?? "";
        // Turns the group text from the editor into the id that is stored and synced.
        var newManagementGroupId = ResolveManagementGroupId(FreelancerManagementGroup);
        // Text fields are trimmed before saving except Notes, which is sent as entered.
        await _organizationLicensingClient.UpsertFreelancerAsync(organizationId, new CloudFreelancerGovernance { Email = accountEmail, DisplayName = FreelancerDisplayName.Trim(), AssignedPmEmail = FreelancerPmEmail.Trim(), ManagementGroupId = newManagementGroupId, StartUtc = FreelancerStartDate, ExpectedDeactivationUtc = FreelancerDeactivationDate.Value, Purpose = FreelancerPurpose.Trim(), Status = FreelancerStatus, Notes = FreelancerNotes });
        // Runs after the upsert so group membership moves from the old group to the new one only
        // once the record has saved.
        await SyncAccountManagementGroupMembershipAsync(organizationId, accountEmail, oldManagementGroupId, newManagementGroupId);
        // On success, the editor is closed and emptied and the selection cleared before the list
        // reloads, so the form does not keep the saved values.
        NotificationService.ShowSuccess("Freelancer saved", FreelancerEmail); IsFreelancerEditorOpen = false; SelectedFreelancer = null; ClearFreelancerEditor(); await RefreshFreelancersAsync(); }
        catch (Exception ex) { FreelancerPageStatus = "Freelancer could not be saved: " + ex.Message; NotificationService.ShowError("Freelancer could not be saved", ex.Message); }
        finally { IsAccountGovernanceBusy = false; }
    }

    [RelayCommand]
    private async Task RequestFreelancerEarlyReviewAsync()
    {
        if (!CanChangeFreelancers)
        {
            return;
        }

        if (DemoModeRuntime.IsActive)
        {
            try { await DemoRequestFreelancerReviewAsync(); }
            catch (Exception ex) { FreelancerPageStatus = "Early review could not be requested: " + ex.Message; }
            return;
        }

        if (SelectedOrganization == null || _organizationLicensingClient == null) return;
        // Uses the same rule as Generic IDs: checked rows first, and the selected freelancer only
        // when none are checked.
        var targets = Freelancers.Where(x => x.IsSelectedForReview).ToArray();
        if (targets.Length == 0 && SelectedFreelancer != null) targets = [SelectedFreelancer];
        if (targets.Length == 0) { FreelancerPageStatus = "Select one or more Freelancers to request an early review."; return; }
        try
        { IsAccountGovernanceBusy = true;
        var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
        // Each freelancer is re-upserted with all fields copied, including the assigned PM's
        // WatId, and Status set to "Review Due".
        foreach (var target in targets) await _organizationLicensingClient.UpsertFreelancerAsync(organizationId, new CloudFreelancerGovernance
        { WatId = target.WatId, Email = target.Email, DisplayName = target.DisplayName, AssignedPmWatId = target.AssignedPmWatId, AssignedPmEmail = target.AssignedPmEmail, ManagementGroupId = target.ManagementGroupId, StartUtc = target.StartUtc, ExpectedDeactivationUtc = target.ExpectedDeactivationUtc, Purpose = target.Purpose, Status = "Review Due", Notes = target.Notes });
        NotificationService.ShowSuccess("Early review requested", $"{targets.Length:N0} Freelancer(s) marked Review Due."); await RefreshFreelancersAsync(); }
        catch (Exception ex) { FreelancerPageStatus = "Early review could not be requested: " + ex.Message; }
        finally { IsAccountGovernanceBusy = false; }
    }
    [RelayCommand]
    private async Task SavePmoAsync()
    {
        if (!CanChangeFreelancers)
        {
            return;
        }

        if (DemoModeRuntime.IsActive)
        {
            try { await DemoSavePmoAsync(); }
            catch (Exception ex) { FreelancerPageStatus = "PMO contacts could not be saved: " + ex.Message; }
            return;
        }

        if (SelectedOrganization == null || _organizationLicensingClient == null) return;
        try
        { var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None); var values = (PmoEmails ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); await _organizationLicensingClient.UpdateAccountGovernanceSettingsAsync(organizationId, new CloudAccountGovernanceSettings { PmoEmails = values }); NotificationService.ShowSuccess("PMO contacts saved", $"{values.Count} recipient(s)"); }
        catch (Exception ex) { FreelancerPageStatus = "PMO contacts could not be saved: " + ex.Message; }
    }

    [RelayCommand]
    private async Task DeleteFreelancerAsync()
    {
        if (!CanChangeFreelancers)
        {
            return;
        }

        if (DemoModeRuntime.IsActive)
        {
            try { await DemoDeleteFreelancerAsync(); }
            catch (Exception ex) { FreelancerPageStatus = "Freelancer could not be removed: " + ex.Message; }
            return;
        }

        // Removal needs a selected freelancer, not a selected organization.
        if (SelectedFreelancer == null || _organizationLicensingClient == null) return;

        try
        { var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
        // The freelancer is deleted by email, as with Generic IDs.
        await _organizationLicensingClient.DeleteFreelancerAsync(organizationId, SelectedFreelancer.Email, CancellationToken.None);
        SelectedFreelancer = null; await RefreshFreelancersAsync(); }
        catch (Exception ex) { FreelancerPageStatus = "Freelancer could not be removed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task OpenSelectedAccountActionItemAsync()
    {
        var item = SelectedAccountActionItem;
        if (item == null) return;

        // Account kinds are matched case-insensitively; any other kind does nothing.
        if (string.Equals(item.AccountKind, "GenericId", StringComparison.OrdinalIgnoreCase))
        {
            CurrentSection = "GenericIds";
            // The list is reloaded before selecting, so the match runs against current data.
            await RefreshGenericIdsAsync();
            // Selects the record by case-insensitive email match; if no record matches, the
            // selection becomes null.
            SelectedGenericId = GenericIds.FirstOrDefault(record => string.Equals(record.Email, item.AccountEmail, StringComparison.OrdinalIgnoreCase));
            return;
        }

        if (string.Equals(item.AccountKind, "Freelancer", StringComparison.OrdinalIgnoreCase))
        {
            CurrentSection = "Freelancers";
            await RefreshFreelancersAsync();
            SelectedFreelancer = Freelancers.FirstOrDefault(record => string.Equals(record.Email, item.AccountEmail, StringComparison.OrdinalIgnoreCase));
        }
    }

    [RelayCommand]
    public async Task RefreshAccountActionCenterAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            // The demo refresh is synchronous; the await keeps the method a normal async command.
            DemoRefreshActionCenter();
            await Task.CompletedTask;
            return;
        }

        if (SelectedOrganization == null || _organizationLicensingClient == null) return;
        try
        {
            IsAccountGovernanceBusy = true;
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            // Generic IDs, freelancers and mention history are fetched one after another using the
            // same organization id.
            var genericIds = await _organizationLicensingClient.GetGenericIdsAsync(organizationId, CancellationToken.None);
            var freelancers = await _organizationLicensingClient.GetFreelancersAsync(organizationId, CancellationToken.None);
            var mentions = await _organizationLicensingClient.GetAuditCommentNotificationHistoryAsync(organizationId, CancellationToken.None);
            foreach (var mention in mentions)
                mention.ActionCenterIsRead = mention.AcknowledgedUtc.HasValue;
            ActionCenterMentions.Clear();
            // Only the 100 newest mentions by creation time are kept.
            foreach (var mention in mentions.OrderByDescending(x => x.CreatedUtc).Take(100)) ActionCenterMentions.Add(mention);
            SelectedActionCenterMention = null;
            // These counts are computed properties, so their change notifications are raised by
            // hand after the collections change.
            OnPropertyChanged(nameof(ActionCenterMentionCount));
            AccountActionItems.Clear(); SelectedAccountActionItem = null;
            // Uses the local calendar date, matching the local-date conversion in
            // AddLocalActionItem.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Generic IDs without an optional shutdown date are skipped; every freelancer has an
            // expected deactivation date, so all are evaluated.
            foreach (var item in genericIds.Where(x => x.OptionalShutdownUtc.HasValue)) AddLocalActionItem("GenericId", item.Email, item.DisplayName, item.OwnerEmail, item.ManagementGroupId, item.Status, item.OptionalShutdownUtc!.Value, today);
            foreach (var item in freelancers) AddLocalActionItem("Freelancer", item.Email, item.DisplayName, item.AssignedPmEmail, item.ManagementGroupId, item.Status, item.ExpectedDeactivationUtc, today);
            // Pending deactivations come first, then Review Due, then due-soon items. Ties are
            // broken by fewest business days, then earliest target time, then email without regard
            // to case.
            var ordered = AccountActionItems.OrderBy(item => item.IsPendingDeactivation ? 0 : item.IsReviewDue ? 1 : 2).ThenBy(item => item.BusinessDaysRemaining).ThenBy(item => item.TargetUtc).ThenBy(item => item.AccountEmail, StringComparer.OrdinalIgnoreCase).ToArray();
            // The collection is refilled in sorted order because AddLocalActionItem appends items
            // in fetch order.
            AccountActionItems.Clear(); foreach (var item in ordered) AccountActionItems.Add(item);
            OnPropertyChanged(nameof(PendingDeactivationCount)); OnPropertyChanged(nameof(ReviewDueAccountCount)); OnPropertyChanged(nameof(DueSoonAccountCount)); OnPropertyChanged(nameof(NeedsActionItems)); OnPropertyChanged(nameof(UpcomingActionItems)); OnPropertyChanged(nameof(NeedsActionCount)); OnPropertyChanged(nameof(UpcomingActionCount)); OnPropertyChanged(nameof(UnreadActionCenterMentionCount));
        }
        catch (Exception ex) { NotificationService.ShowError("Account Action Center could not be refreshed", ex.Message); }
        finally { IsAccountGovernanceBusy = false; }
    }


    /// <summary>
    /// Adds an item only when the status is "Pending Deactivation" or "Review Due" (in any letter
    /// case), or when the target is five or fewer business days away. Past targets count as zero
    /// days and so are due soon. For example, an Active account three business days out is added as
    /// due soon, while one eight days out is skipped.
    /// </summary>
    private void AddLocalActionItem(string accountKind, string email, string displayName, string decisionOwnerEmail, string managementGroupId, string status, DateTimeOffset targetUtc, DateOnly today)
    {
        // The target is converted to the local date before counting, so the time of day does not
        // affect the count.
        var targetDate = DateOnly.FromDateTime(targetUtc.LocalDateTime);
        var businessDays = BusinessDaysBetween(today, targetDate);
        var pending = string.Equals(status, "Pending Deactivation", StringComparison.OrdinalIgnoreCase);
        var reviewDue = string.Equals(status, "Review Due", StringComparison.OrdinalIgnoreCase);
        var dueSoon = !pending && !reviewDue && businessDays <= 5;
        if (!pending && !reviewDue && !dueSoon) return;
        AccountActionItems.Add(new CloudAccountActionItem { AccountKind = accountKind, AccountEmail = email, DisplayName = displayName, DecisionOwnerEmail = decisionOwnerEmail, ManagementGroupId = managementGroupId, Status = status, TargetUtc = targetUtc, BusinessDaysRemaining = businessDays, IsPendingDeactivation = pending, IsDueSoon = dueSoon, IsReviewDue = reviewDue });
    }

    /// <summary>
    /// Counts weekdays after the start date up to and including the target date. From a Friday to
    /// the following Monday, the cursor passes Saturday, Sunday and Monday, giving 1. Holidays are
    /// not excluded.
    /// </summary>
    private static int BusinessDaysBetween(DateOnly from, DateOnly target)
    {
        // Same-day and past targets return 0 rather than a negative number.
        if (target <= from) return 0;
        int days = 0;
        var cursor = from;
        while (cursor < target)
        {
            cursor = cursor.AddDays(1);
            if (cursor.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday) days++;
        }
        return days;
    }

    [RelayCommand]
    private async Task SyncUsersToCore()
    {
        // IsBusy stops a second publication from starting while one is running.
        if (IsBusy)
        {
            return;
        }

        var organization = SelectedOrganization;

        if (organization is null)
        {
            StatusText = "Select an organization first.";
            return;
        }

        ICloudOrganizationClient cloudOrganizations = _cloudOrganizations;
        // Publication needs the concrete WorkspaceAuditApiClient, because the sync call is not on
        // ICloudOrganizationClient.
        if (cloudOrganizations is not WorkspaceAuditApiClient wat)
        {
            StatusText = "WAT cloud services are unavailable.";
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = $"Loading {organization.DisplayName} users for directory publication…";
            var remote = await wat.GetOrganizationsAsync();
            // Domains are compared after trimming spaces and a leading '@', ignoring case, so
            // "@Example.com " matches "example.com".
            var remoteOrg = remote.FirstOrDefault(item => string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), organization.Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            if (remoteOrg == null || string.IsNullOrWhiteSpace(remoteOrg.OrganizationId))
            {
                // Thrown rather than returned so the failure is reported through the same catch as
                // remote errors.
                throw new InvalidOperationException("The selected local organization is not available in the WAT cloud session.");
            }
            // Loads the local organization's users with the ManageOrganization permission, through
            // a UserAdminService built with null arguments.
            var users = await new UserAdminService(null, null).GetUsersAsync(organization, OrganizationPermission.ManageOrganization);
            var result = await wat.SyncCoreDirectoryUsersAsync(remoteOrg.OrganizationId, users);
            // Any failed connection gives the partial-success message with counts of accepted and
            // total connections; otherwise, only the user count is reported.
            StatusText = result.Failed == 0
                ? $"Published {result.Users:N0} Workspace user(s)."
                : $"Directory publication completed with errors. {result.Succeeded}/{result.Connections} connection(s) accepted {result.Users:N0} users.";
        }
        catch (Exception ex) { StatusText = "Directory publication failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
}

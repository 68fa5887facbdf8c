/*
 * Runs the Generic ID and Freelancer account governance commands for the selected organization:
 * save, early review, delete, refresh and PMO contact saving. Each command opens an organization
 * view operation scope, checks it, checks the change permission flag and, in demo mode, hands off
 * to a demo handler. Otherwise it validates the editor fields, resolves the cloud organization ID
 * and calls the licensing client, then reloads the affected list. Every inner catch filter
 * excludes StaleOrganizationViewException, so that exception reaches the empty outer catch and a
 * switched view gets no status or notification. Saves of both account kinds end with
 * SyncAccountManagementGroupMembershipAsync, which moves the email between organizational unit
 * member lists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Saves the Generic ID editor. A change into Deactivated suspends the Google Workspace account
    /// first and then saves normally. A change into Deleted deletes the Workspace account and then
    /// the governance record, and skips the normal save. Any other status goes straight to the
    /// upsert and the management group sync.
    /// </summary>
    [RelayCommand]
    public async Task SaveGenericIdAsync()
    {
        // The scope is taken before anything else, so every later await can be checked against the
        // organization view that was current when the command started.
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // Without permission the command returns silently, with no status message.
            if (!CanChangeGenericIds) return;
            // Demo mode skips validation and every cloud and Workspace call, but reports errors
            // the same way the real path does.
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoSaveGenericIdAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    GenericIdPageStatus = $"Generic ID could not be saved: {ex.Message}";
                    WorkspaceAdminTools.Services.Notifications.NotificationService.ShowError(
                        "Generic ID could not be saved",
                        ex.Message);
                    return;
                }
            }
            // A missing organization or licensing client ends the command silently.
            // RefreshFreelancersAsync reports these cases instead.
            if (SelectedOrganization is null || _organizationLicensingClient is null) return;
            // A whitespace-only value counts as missing, the same as null or empty.
            if (string.IsNullOrWhiteSpace(GenericIdEmail)
                || string.IsNullOrWhiteSpace(GenericIdPurpose)
                || string.IsNullOrWhiteSpace(GenericIdOwnerEmail))
            {
                GenericIdPageStatus = "Account email, purpose, and owner are required.";
                return;
            }
            // "30" passes as 30. "0", "-5", "7.5", an empty string and values too large for an int
            // all fail TryParse or the lower bound, so the user sees this message.
            if (!int.TryParse(GenericIdValidationFrequencyDays, out var frequency) || frequency < 1)
            {
                GenericIdPageStatus = "Validation frequency must be a whole number greater than 0.";
                return;
            }

            try
            {
                // The flag is set inside the try so the finally below always gets a chance to
                // clear it.
                IsAccountGovernanceBusy = true;
                // This cloud organization ID is passed to every licensing client call in the rest
                // of the method.
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                // The trimmed email is what both the Workspace calls and the governance record
                // use.
                var accountEmail = GenericIdEmail.Trim();
                // Only a move into Deactivated suspends. If the loaded record is already
                // Deactivated nothing is suspended again. A new record has a null selection, so
                // its null Status never equals "Deactivated" and the suspension does run.
                if (string.Equals(GenericIdStatus, "Deactivated", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(SelectedGenericId?.Status, "Deactivated", StringComparison.OrdinalIgnoreCase))
                {
                    // Prefers the organization context's active organization and falls back to the
                    // page's selected organization.
                    var activeOrganization = _organizationContext.Current.ActiveOrganization ?? SelectedOrganization;
                    if (activeOrganization is null)
                    {
                        GenericIdPageStatus = "Generic ID could not be deactivated: no active organization.";
                        return;
                    }
                    // If the user declines, the method returns with nothing changed and no status.
                    // The finally still clears the busy flag.
                    if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(
                        "Suspend Generic ID?",
                        activeOrganization.DisplayName,
                        accountEmail,
                        "Changing this Generic ID to Deactivated will suspend the Google Workspace account. The account will not be able to sign in until it is restored.",
                        "Suspend")))
                        return;
                    // Suspension runs before the governance upsert, so a failed suspension leaves
                    // the stored record unchanged. After it succeeds, execution falls through to
                    // the normal upsert with Status Deactivated.
                    var suspendOutcome = await orgScope.Await(_accountGovernanceBulkAdminService.SetSuspendedAsync(
                        activeOrganization,
                        accountEmail,
                        suspended: true));
                    // On failure the service's StandardError text is shown in a dialog before the
                    // page status is set.
                    if (!suspendOutcome.Success)
                    {
                        await orgScope.Await(DialogService.ShowAsync(
                            "Suspend Failed",
                            suspendOutcome.StandardError));
                        GenericIdPageStatus = "Generic ID was not changed because the Google Workspace account could not be suspended.";
                        return;
                    }
                }
                // A move into Deleted is handled entirely inside this block and returns before the
                // normal upsert. That keeps a later save from overwriting the Deleted record.
                if (string.Equals(GenericIdStatus, "Deleted", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(SelectedGenericId?.Status, "Deleted", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike Deactivated, Deleted needs an existing record, so a new Generic ID
                    // cannot be created straight into Deleted.
                    if (SelectedGenericId is null)
                    {
                        GenericIdPageStatus = "Create the Generic ID first before deleting its Google Workspace account.";
                        return;
                    }

                    var activeOrganization = _organizationContext.Current.ActiveOrganization ?? SelectedOrganization;
                    if (activeOrganization is null)
                    {
                        GenericIdPageStatus = "Generic ID could not be deleted: no active organization.";
                        return;
                    }

                    // The confirmation has a second note explaining how the same address is
                    // treated if it is created again later.
                    if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync(
                        "Delete Generic ID?",
                        activeOrganization.DisplayName,
                        accountEmail,
                        "This permanently deletes the Google Workspace account. WAT will retain a read-only Deleted governance record for audit history. This cannot be changed back to another lifecycle status.",
                        "Delete",
                        "If this email address is created again later, WAT will treat that as a recreated account rather than reactivating this deleted history.")))
                        return;

                    // The Workspace account is deleted before the governance record. If the
                    // Workspace call fails, the record is left as it was.
                    var deleteOutcome = await orgScope.Await(_accountGovernanceBulkAdminService.DeleteUserAsync(
                        activeOrganization,
                        accountEmail));
                    if (!deleteOutcome.Success)
                    {
                        await orgScope.Await(DialogService.ShowAsync("Delete Failed", deleteOutcome.StandardError));
                        GenericIdPageStatus = "Generic ID was not marked Deleted because the Google Workspace account could not be deleted.";
                        return;
                    }

                    // This runs only after the Workspace deletion succeeded. If it throws, the
                    // Workspace account is already gone and the catch below reports "could not be
                    // saved".
                    await orgScope.Await(_organizationLicensingClient.DeleteGenericIdAsync(id, accountEmail));
                    NotificationService.ShowSuccess(
                        "Generic ID deleted",
                        accountEmail);
                    // Closes the editor, drops the selection, clears the fields and reloads the
                    // list. These are the same steps as after a normal save.
                    IsGenericIdEditorOpen = false;
                    SelectedGenericId = null;
                    ClearGenericIdEditor();
                    await orgScope.Await(RefreshGenericIdsAsync());
                    return;
                }
                // The old group is read before the upsert. A new record has no selection, so it
                // gets an empty string, and the sync then only adds the email.
                var oldManagementGroupId = SelectedGenericId?.ManagementGroupId ?? "";
                var newManagementGroupId = ResolveManagementGroupId(GenericIdManagementGroup);
                // The object carries only editor fields. Unlike the early review request, it sets
                // no WatId, OwnerWatId, CreatedUtc or LastNeedValidatedUtc.
                await orgScope.Await(
                    _organizationLicensingClient.UpsertGenericIdAsync(id, new()
                    {
                        Email = accountEmail,
                        DisplayName = GenericIdDisplayName.Trim(),
                        Purpose = GenericIdPurpose.Trim(),
                        OwnerEmail = GenericIdOwnerEmail.Trim(),
                        ManagementGroupId = newManagementGroupId,
                        ValidationFrequencyDays = frequency,
                        OptionalShutdownUtc = GenericIdShutdownDate,
                        Status = GenericIdStatus,
                        Notes = GenericIdNotes,
                    }));
                // Membership sync runs after the upsert succeeds. An upsert failure jumps to the
                // catch, and unit lists are not touched.
                await orgScope.Await(SyncAccountManagementGroupMembershipAsync(
                    id,
                    accountEmail,
                    oldManagementGroupId,
                    newManagementGroupId));
                NotificationService.ShowSuccess("Generic ID saved", GenericIdEmail);
                IsGenericIdEditorOpen = false;
                SelectedGenericId = null;
                ClearGenericIdEditor();
                // The reload is awaited through the scope, so switching organization during it
                // ends the command quietly.
                await orgScope.Await(RefreshGenericIdsAsync());
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                // Catches any failure from the resolve, Workspace, upsert or sync steps. Earlier
                // steps that succeeded, such as a suspension, are not undone.
                GenericIdPageStatus = $"Generic ID could not be saved: {ex.Message}";
                NotificationService.ShowError("Generic ID could not be saved", ex.Message);
            }

            finally
            {
                // The busy flag is cleared only while this scope is still current, so a command
                // for an abandoned view does not reset the flag during later work.
                if (orgScope.IsCurrent) IsAccountGovernanceBusy = false;
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Walks the loaded organizational units. It removes the email from units tied to the old
    /// management group, adds it to units tied to the new one, and persists only the units that
    /// changed. It then always reloads the units, even when none changed.
    /// </summary>
    private async Task SyncAccountManagementGroupMembershipAsync(
        string organizationId,
        string accountEmail,
        string oldManagementGroupId,
        string newManagementGroupId)
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            // With no client or a blank email it returns before the loop, and the units are not
            // reloaded.
            if (_organizationLicensingClient is null || string.IsNullOrWhiteSpace(accountEmail)) return;
            // The loop runs over an array snapshot, so it is not disturbed if OrganizationalUnits
            // changes during the awaits inside it.
            foreach (var unit in OrganizationalUnits.ToArray())
            {
                // A blank group ID never matches any unit. An old value of "" therefore causes no
                // removals, and a new value of "" causes no additions.
                var oldMatches = !string.IsNullOrWhiteSpace(oldManagementGroupId)
                    && string.Equals(unit.ManagementGroupId, oldManagementGroupId, StringComparison.OrdinalIgnoreCase);
                var newMatches = !string.IsNullOrWhiteSpace(newManagementGroupId)
                    && string.Equals(unit.ManagementGroupId, newManagementGroupId, StringComparison.OrdinalIgnoreCase);
                var changed = false;
                // The email is removed only when the unit is not also the new group. If old and
                // new are both "G1", both matches are true, nothing is removed, Contains is
                // already true, and the unit is not sent.
                if (oldMatches && !newMatches)
                {
                    // RemoveAll drops every case-insensitive copy of the email, and changed is
                    // true only if at least one was removed.
                    changed = unit.MemberEmails.RemoveAll(email =>
                        string.Equals(email, accountEmail, StringComparison.OrdinalIgnoreCase)) > 0;
                }
                if (newMatches && !unit.MemberEmails.Contains(accountEmail, StringComparer.OrdinalIgnoreCase))
                {
                    unit.MemberEmails.Add(accountEmail);
                    changed = true;
                }
                // Only units whose member list actually changed are upserted, one call at a time
                // in unit order.
                if (changed)
                {
                    await orgScope.Await(
                        _organizationLicensingClient.UpsertOrganizationalUnitGovernanceAsync(
                            organizationId,
                            unit));
                }
            }
            await orgScope.Await(
                RefreshOrganizationalUnitsAsync());
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Marks the checked Generic IDs, or the selected one if none are checked, as Review Due by
    /// upserting each record with its current fields and the new status.
    /// </summary>
    [RelayCommand]
    private async Task RequestGenericIdEarlyReviewAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!CanChangeGenericIds) return;
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoRequestGenericReviewAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    GenericIdPageStatus = $"Early review could not be requested: {ex.Message}";
                    return;
                }
            }
            if (SelectedOrganization is null || _organizationLicensingClient is null) return;
            // Checked rows take precedence. The single selected record is used only when no row is
            // checked.
            var targets = GenericIds.Where(x => x.IsSelectedForReview).ToArray();
            if (targets.Length == 0 && SelectedGenericId is not null)
                targets = [SelectedGenericId];
            if (targets.Length == 0)
            {
                GenericIdPageStatus = "Select one or more Generic IDs to request an early review.";
                return;
            }

            try
            {
                IsAccountGovernanceBusy = true;
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                // The upserts run one after another. If one fails, the loop stops, earlier targets
                // stay marked, and the catch reports the error.
                foreach (var target in targets)
                    await orgScope.Await(_organizationLicensingClient.UpsertGenericIdAsync(id, new CloudGenericIdGovernance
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
                        Notes = target.Notes,
                    }));
                // N0 adds group separators, so 1234 targets reads "1,234".
                NotificationService.ShowSuccess("Early review requested", $"{targets.Length:N0} Generic ID(s) marked Review Due.");
                await orgScope.Await(RefreshGenericIdsAsync());
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                GenericIdPageStatus = $"Early review could not be requested: {ex.Message}";
            }
            finally
            {
                if (orgScope.IsCurrent) IsAccountGovernanceBusy = false;
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Marks the selected Generic ID's governance record deleted through the licensing client.
    /// Unlike the Deleted status path in SaveGenericIdAsync, it makes no Workspace call, shows no
    /// confirmation and does not set the busy flag.
    /// </summary>
    [RelayCommand]
    private async Task DeleteGenericIdAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!CanChangeGenericIds) return;
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoDeleteGenericIdAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    GenericIdPageStatus = $"Generic ID could not be removed: {ex.Message}";
                    return;
                }
            }
            // Needs a selected record. Without one it returns silently.
            if (SelectedGenericId is null || _organizationLicensingClient is null) return;
            try
            {
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                // The email is captured before the selection is cleared below, so the notification
                // can still name it.
                var email = SelectedGenericId.Email;
                await orgScope.Await(_organizationLicensingClient.DeleteGenericIdAsync(id, email));
                NotificationService.ShowSuccess("Generic ID marked deleted", $"Governance history for {email} was retained.");
                SelectedGenericId = null;
                IsGenericIdEditorOpen = false;
                await orgScope.Await(RefreshGenericIdsAsync());
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                GenericIdPageStatus = $"Generic ID could not be removed: {ex.Message}";
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Reloads the Freelancers list, the PMO emails and the lifecycle reminder preview for the
    /// selected organization. It is also the reload step for the other Freelancer commands.
    /// </summary>
    [RelayCommand]
    public async Task RefreshFreelancersAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                await orgScope.Await(
                    DemoRefreshFreelancersAsync());
                return;
            }
            // Unlike the save commands, a missing organization or client sets a visible status
            // here instead of returning silently.
            if (SelectedOrganization is null)
            {
                FreelancerPageStatus = "Freelancers could not be loaded: Select an organization first.";
                return;
            }
            if (_organizationLicensingClient is null)
            {
                FreelancerPageStatus = "Freelancers could not be loaded: Cloud organization services are unavailable.";
                return;
            }
            try
            {
                IsAccountGovernanceBusy = true;
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                // Account governance suggestions are refreshed before the list is rebuilt.
                await orgScope.Await(RefreshAccountGovernanceSuggestionsAsync());
                // The collection is cleared before the fetch returns. A failure during the fetch
                // leaves it empty or partly filled.
                Freelancers.Clear();
                foreach (var freelancer in await orgScope.Await(
                    _organizationLicensingClient.GetFreelancersAsync(id)))
                {
                    // Each row gets a display name derived from its management group ID before it
                    // is added.
                    freelancer.ManagementGroupDisplayName =
                        ManagementGroupEditorValue(freelancer.ManagementGroupId);
                    Freelancers.Add(freelancer);
                }
                var settings = await orgScope.Await(
                    _organizationLicensingClient.GetAccountGovernanceSettingsAsync(id));
                PmoEmails = string.Join(", ", settings.PmoEmails);
                LifecycleReminderPreview.Clear();
                foreach (var reminder in await orgScope.Await(
                    _organizationLicensingClient.GetLifecycleReminderPreviewAsync(id)))
                    LifecycleReminderPreview.Add(reminder);
                // The count reflects the rows actually added, for example "Loaded 12
                // Freelancers.".
                FreelancerPageStatus = $"Loaded {Freelancers.Count:N0} Freelancers.";
                RefreshAccountActionCenterAsync();
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                FreelancerPageStatus = $"Freelancers could not be loaded: {ex.Message}";
            }
            finally
            {
                if (orgScope.IsCurrent) IsAccountGovernanceBusy = false;
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Validates the Freelancer editor, upserts the record, syncs management group membership, then
    /// closes the editor and reloads the list.
    /// </summary>
    [RelayCommand]
    public async Task SaveFreelancerAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!CanChangeFreelancers) return;
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoSaveFreelancerAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    FreelancerPageStatus = $"Freelancer could not be saved: {ex.Message}";
                    WorkspaceAdminTools.Services.Notifications.NotificationService.ShowError(
                        "Freelancer could not be saved",
                        ex.Message);
                    return;
                }
            }
            if (SelectedOrganization is null || _organizationLicensingClient is null) return;
            // Email, assigned PM and an expected deactivation date are required. The start date is
            // optional.
            if (string.IsNullOrWhiteSpace(FreelancerEmail)
                || string.IsNullOrWhiteSpace(FreelancerPmEmail)
                || FreelancerDeactivationDate is null)
            {
                FreelancerPageStatus = "Account email, assigned PM, and expected deactivation date are required.";
                return;
            }
            // Only calendar dates are compared. A deactivation on the start day passes whatever
            // the times are, and one day earlier fails.
            if (FreelancerStartDate is not null && FreelancerDeactivationDate.Value.Date < FreelancerStartDate.Value.Date)
            {
                FreelancerPageStatus = "Expected deactivation date cannot be before the start date.";
                return;
            }
            try
            {
                IsAccountGovernanceBusy = true;
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                var accountEmail = FreelancerEmail.Trim();
                // A new Freelancer has no selection, so the old group is "" and the sync can only
                // add the email.
                var oldManagementGroupId = SelectedFreelancer?.ManagementGroupId ?? "";
                var newManagementGroupId = ResolveManagementGroupId(FreelancerManagementGroup);
                // The expected deactivation date is known to be non-null at this point because of
                // the check above. The start date stays nullable.
                await orgScope.Await(
                    _organizationLicensingClient.UpsertFreelancerAsync(id, new()
                    {
                        Email = accountEmail,
                        DisplayName = FreelancerDisplayName.Trim(),
                        AssignedPmEmail = FreelancerPmEmail.Trim(),
                        ManagementGroupId = newManagementGroupId,
                        StartUtc = FreelancerStartDate,
                        ExpectedDeactivationUtc = FreelancerDeactivationDate.Value,
                        Purpose = FreelancerPurpose.Trim(),
                        Status = FreelancerStatus,
                        Notes = FreelancerNotes,
                    }));
                // Runs the same group membership move used by SaveGenericIdAsync, after the upsert
                // has succeeded.
                await orgScope.Await(SyncAccountManagementGroupMembershipAsync(
                    id,
                    accountEmail,
                    oldManagementGroupId,
                    newManagementGroupId));
                NotificationService.ShowSuccess("Freelancer saved", FreelancerEmail);
                IsFreelancerEditorOpen = false;
                SelectedFreelancer = null;
                ClearFreelancerEditor();
                // A full refresh, so the PMO emails and reminder preview are reloaded along with
                // the list.
                await orgScope.Await(RefreshFreelancersAsync());
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                FreelancerPageStatus = $"Freelancer could not be saved: {ex.Message}";
                NotificationService.ShowError("Freelancer could not be saved", ex.Message);
            }
            finally
            {
                if (orgScope.IsCurrent) IsAccountGovernanceBusy = false;
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Marks the checked Freelancers, or the selected one if none are checked, as Review Due. It
    /// copies every other field, including WatId and AssignedPmWatId, so only Status changes.
    /// </summary>
    [RelayCommand]
    private async Task RequestFreelancerEarlyReviewAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!CanChangeFreelancers) return;
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoRequestFreelancerReviewAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    FreelancerPageStatus = $"Early review could not be requested: {ex.Message}";
                    return;
                }
            }
            if (SelectedOrganization is null || _organizationLicensingClient is null) return;
            var targets = Freelancers.Where(x => x.IsSelectedForReview).ToArray();
            if (targets.Length == 0 && SelectedFreelancer is not null)
                targets = [SelectedFreelancer];
            if (targets.Length == 0)
            {
                FreelancerPageStatus = "Select one or more Freelancers to request an early review.";
                return;
            }

            try
            {
                IsAccountGovernanceBusy = true;
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                // Upserts run in order. A failure stops the loop, and earlier targets keep the new
                // status.
                foreach (var target in targets)
                    await orgScope.Await(_organizationLicensingClient.UpsertFreelancerAsync(id, new CloudFreelancerGovernance
                    {
                        WatId = target.WatId,
                        Email = target.Email,
                        DisplayName = target.DisplayName,
                        AssignedPmWatId = target.AssignedPmWatId,
                        AssignedPmEmail = target.AssignedPmEmail,
                        ManagementGroupId = target.ManagementGroupId,
                        StartUtc = target.StartUtc,
                        ExpectedDeactivationUtc = target.ExpectedDeactivationUtc,
                        Purpose = target.Purpose,
                        Status = "Review Due",
                        Notes = target.Notes,
                    }));
                NotificationService.ShowSuccess("Early review requested", $"{targets.Length:N0} Freelancer(s) marked Review Due.");
                await orgScope.Await(RefreshFreelancersAsync());
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                FreelancerPageStatus = $"Early review could not be requested: {ex.Message}";
            }
            finally
            {
                if (orgScope.IsCurrent) IsAccountGovernanceBusy = false;
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Parses the PMO email text into a de-duplicated list and saves it as the organization's
    /// account governance settings. This command does not set the busy flag and does not reload
    /// anything.
    /// </summary>
    [RelayCommand]
    private async Task SavePmoAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!CanChangeFreelancers) return;
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoSavePmoAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    FreelancerPageStatus = $"PMO contacts could not be saved: {ex.Message}";
                    return;
                }
            }
            if (SelectedOrganization is null || _organizationLicensingClient is null) return;
            try
            {
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                var values = (PmoEmails ?? "")
                    .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The settings object sent here sets only PmoEmails.
                await orgScope.Await(_organizationLicensingClient.UpdateAccountGovernanceSettingsAsync(
                    id,
                    new CloudAccountGovernanceSettings { PmoEmails = values }));
                // The notification count is taken after de-duplication, so it can be lower than
                // the number of entries typed.
                NotificationService.ShowSuccess("PMO contacts saved", $"{values.Count} recipient(s)");
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                FreelancerPageStatus = $"PMO contacts could not be saved: {ex.Message}";
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }

    /// <summary>
    /// Marks the selected Freelancer's governance record deleted through the licensing client, with
    /// no confirmation, no Workspace call and no busy flag, then reloads the list.
    /// </summary>
    [RelayCommand]
    private async Task DeleteFreelancerAsync()
    {
        var orgScope =
            BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (!CanChangeFreelancers) return;
            if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)

            {
                try
                {
                    await orgScope.Await(
                        DemoDeleteFreelancerAsync());
                    return;
                }
                catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
                {
                    FreelancerPageStatus = $"Freelancer could not be removed: {ex.Message}";
                    return;
                }
            }
            if (SelectedFreelancer is null || _organizationLicensingClient is null) return;
            try
            {
                var id = await orgScope.Await<string>(
                    ResolveSelectedCloudOrganizationIdAsync());
                // The email is captured before the selection is cleared below.
                var email = SelectedFreelancer.Email;
                await orgScope.Await(_organizationLicensingClient.DeleteFreelancerAsync(id, email));
                NotificationService.ShowSuccess("Freelancer marked deleted", $"Governance history for {email} was retained.");
                SelectedFreelancer = null;
                IsFreelancerEditorOpen = false;
                await orgScope.Await(RefreshFreelancersAsync());
            }
            catch (Exception ex) when (!(ex is WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException))
            {
                FreelancerPageStatus = $"Freelancer could not be removed: {ex.Message}";
            }
        }

        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException)
        {
        }

    }


}

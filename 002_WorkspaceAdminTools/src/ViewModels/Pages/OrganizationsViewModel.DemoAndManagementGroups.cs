/*
 * Handles the Organizations page's demo-mode freelancer, early-review, PMO and action-center
 * actions against the in-memory DemoState, and loads, saves and moves members of live Management
 * Groups through the cloud licensing client. Most async entry points open an
 * OrganizationViewOperation scope, route each await through it, and swallow
 * StaleOrganizationViewException so a superseded operation ends quietly. Demo write actions call
 * DemoModeRuntime.EnsureOrganizationWriteAllowed before changing state and finish by calling the
 * matching demo refresh. Live Management Group work sets IsOuBusy while running and clears it,
 * with a CanEditOuGovernance notification, only when the scope is still current.
 */
using System.Data;
using System.Security;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Saves the freelancer editor into DemoState as an upsert keyed on email, compared
    /// case-insensitively, then moves that email into the chosen demo Management Group and reloads
    /// the list.
    /// </summary>
    private async Task DemoSaveFreelancerAsync()
    {
        // Any StaleOrganizationViewException raised through this scope, here or at the final
        // await, is caught at the end of the method, which then returns without reporting
        // anything.
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // Only email, PM and deactivation date are required; display name, purpose and notes may
        // be blank.
        if (string.IsNullOrWhiteSpace(FreelancerEmail) || string.IsNullOrWhiteSpace(FreelancerPmEmail) || !FreelancerDeactivationDate.HasValue) { FreelancerPageStatus = "Account email, assigned PM, and expected deactivation date are required."; return; }
        var managementGroupId = ResolveManagementGroupId(FreelancerManagementGroup);
        var entry = DemoState.Freelancers.FirstOrDefault(x => string.Equals(x.Email, FreelancerEmail.Trim(), StringComparison.OrdinalIgnoreCase)) ?? new CloudFreelancerGovernance { WatId = "USR-DEMO-FR-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() };
        // Only a newly created entry is absent, so an existing freelancer is never added twice.
        if (!DemoState.Freelancers.Contains(entry)) DemoState.Freelancers.Add(entry);
        entry.Email = FreelancerEmail.Trim();
        entry.DisplayName = FreelancerDisplayName.Trim();
        entry.AssignedPmEmail = FreelancerPmEmail.Trim();
        entry.ManagementGroupId = managementGroupId;
        // The display name comes from the resolved id, not from the raw editor text.
        entry.ManagementGroupDisplayName = ManagementGroupEditorValue(managementGroupId);
        entry.StartUtc = FreelancerStartDate;
        entry.ExpectedDeactivationUtc = FreelancerDeactivationDate.Value;
        entry.Purpose = FreelancerPurpose.Trim();
        entry.Status = FreelancerStatus;
        entry.Notes = FreelancerNotes;
        entry.UpdatedUtc = DateTimeOffset.Now;
        // Must run after Email is set, so membership uses the trimmed address.
        DemoSyncMembership(entry.Email, managementGroupId);
        // The editor is closed and cleared before the refresh, so the reloaded list is not shown
        // alongside a stale selection.
        IsFreelancerEditorOpen = false;
        SelectedFreelancer = null;
        ClearFreelancerEditor();
        NotificationService.ShowSuccess("Freelancer saved", entry.Email + " (simulated)");
        await orgScope.Await(DemoRefreshFreelancersAsync());
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Removes the selected freelancer from DemoState and from every demo group's member list. It
    /// does nothing when no freelancer is selected.
    /// </summary>
    private async Task DemoDeleteFreelancerAsync()
    {
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        if (SelectedFreelancer is null) return;
        // The email is captured first because SelectedFreelancer is cleared below and the removal
        // lambdas need a stable value.
        var email = SelectedFreelancer.Email;
        DemoState.Freelancers.RemoveAll(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
        foreach (var group in DemoState.ManagementGroups) group.MemberEmails.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
        SelectedFreelancer = null;
        NotificationService.ShowSuccess("Freelancer removed", "Simulated only.");
        await orgScope.Await(DemoRefreshFreelancersAsync());
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Removes the email from every demo group and then adds it to the group whose id matches
    /// case-insensitively. An email handled here ends in at most one group; if the id matches no
    /// group, it ends in none.
    /// </summary>
    private void DemoSyncMembership(string email, string managementGroupId)
    {
        foreach (var group in DemoState.ManagementGroups) group.MemberEmails.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
        var target = DemoState.ManagementGroups.FirstOrDefault(x => string.Equals(x.ManagementGroupId, managementGroupId, StringComparison.OrdinalIgnoreCase));
        if (target is not null && !target.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase)) target.MemberEmails.Add(email);
    }
    /// <summary>
    /// Marks Generic IDs for early review. Checked rows take priority; if none are checked, the
    /// single selected row is used; if neither exists, only a status message is set.
    /// </summary>
    private Task DemoRequestGenericReviewAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        var selected = GenericIds.Where(x => x.IsSelectedForReview).ToArray();
        if (selected.Length == 0 && SelectedGenericId is not null) selected = [SelectedGenericId];
        if (selected.Length == 0) { GenericIdPageStatus = "Select one or more Generic IDs to request an early review."; return Task.CompletedTask; }
        // Status is set on the objects in the bound GenericIds list before the demo refresh
        // reloads them.
        foreach (var item in selected) item.Status = "Review Due";
        // N0 groups thousands, so 1200 items read "1,200".
        NotificationService.ShowSuccess("Early review requested", $"{selected.Length:N0} Generic ID(s) (simulated).");
        return DemoRefreshGenericIdsAsync();
    }
    /// <summary>
    /// Works like the Generic ID review but on Freelancers: checked rows first, then the selected
    /// one.
    /// </summary>
    private Task DemoRequestFreelancerReviewAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        var selected = Freelancers.Where(x => x.IsSelectedForReview).ToArray();
        if (selected.Length == 0 && SelectedFreelancer is not null) selected = [SelectedFreelancer];
        if (selected.Length == 0) { FreelancerPageStatus = "Select one or more Freelancers to request an early review."; return Task.CompletedTask; }
        foreach (var item in selected) item.Status = "Review Due";
        NotificationService.ShowSuccess("Early review requested", $"{selected.Length:N0} Freelancer(s) (simulated).");
        return DemoRefreshFreelancersAsync();
    }
    private Task DemoSavePmoAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        DemoState.PmoEmails = (PmoEmails ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        NotificationService.ShowSuccess("PMO contacts saved", $"{DemoState.PmoEmails.Count:N0} recipient(s) (simulated).");
        return Task.CompletedTask;
    }
    /// <summary>
    /// Rebuilds the demo action center from DemoState, then raises change notifications for the
    /// derived counts and lists so bindings read them again.
    /// </summary>
    private void DemoRefreshActionCenter()
    {
        // Only mentions addressed to the demo actor are shown, newest first.
        ActionCenterMentions.Clear();
        foreach (var mention in DemoState.Mentions.Where(x =>
                     x.RecipientEmail.Equals(DemoModeRuntime.ActorEmail, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(x => x.CreatedUtc))
        {
            ActionCenterMentions.Add(mention);
        }
        AccountActionItems.Clear();
        // Local today is passed to each item, presumably for due-date classification inside
        // AddLocalActionItem.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Generic IDs without a shutdown date produce no action item; every freelancer does, using
        // its expected deactivation date.
        foreach (var item in DemoState.GenericIds.Where(x => x.OptionalShutdownUtc.HasValue)) AddLocalActionItem("GenericId", item.Email, item.DisplayName, item.OwnerEmail, item.ManagementGroupId, item.Status, item.OptionalShutdownUtc!.Value, today);
        foreach (var item in DemoState.Freelancers) AddLocalActionItem("Freelancer", item.Email, item.DisplayName, item.AssignedPmEmail, item.ManagementGroupId, item.Status, item.ExpectedDeactivationUtc, today);
        OnPropertyChanged(nameof(ActionCenterMentionCount));
        OnPropertyChanged(nameof(UnreadActionCenterMentionCount));
        OnPropertyChanged(nameof(PendingDeactivationCount));
        OnPropertyChanged(nameof(ReviewDueAccountCount));
        OnPropertyChanged(nameof(DueSoonAccountCount));
        OnPropertyChanged(nameof(NeedsActionItems));
        OnPropertyChanged(nameof(UpcomingActionItems));
        OnPropertyChanged(nameof(NeedsActionCount));
        OnPropertyChanged(nameof(UpcomingActionCount));
    }
    /// <summary>
    /// Marks a mention as read and acknowledged, refreshes its row, updates the unread count and
    /// passes it to the optional open callback.
    /// </summary>
    private Task DemoOpenMentionAsync(WorkspaceAdminTools.Services.Cloud.CloudAuditCommentNotification mention)
    {
        mention.ActionCenterIsRead = true;
        mention.AcknowledgedUtc = DateTime.Now;

        // Removing and reinserting at the same index keeps the order; a mention not in the list
        // (index -1) is skipped.
        var index = ActionCenterMentions.IndexOf(mention);
        if (index >= 0)
        {
            ActionCenterMentions.RemoveAt(index);
            ActionCenterMentions.Insert(index, mention);
        }

        OnPropertyChanged(nameof(UnreadActionCenterMentionCount));
        OpenAuditMentionAction?.Invoke(mention);
        return Task.CompletedTask;
    }
    /// <summary>
    /// False while no organization is selected or a Management Group operation is running.
    /// </summary>
    public bool CanEditOuGovernance => SelectedOrganization is not null && !IsOuBusy;

    [RelayCommand]
    private void NewOrganizationalUnit()
    {
        // Clearing the selection matters: SaveOrganizationalUnitAsync then sends an empty
        // ManagementGroupId and uses the name as the path, so the save creates a group.
        SelectedOrganizationalUnit = null; OuPath = ""; OuDisplayName = ""; OuParentManagementGroupId = ""; OuOwnerEmail = ""; OuAdministratorEmails = ""; OuMemberEmails = ""; OuGoogleGroupEmails = ""; OuDirectOnlyGoogleGroupEmails = ""; OuSyncToCore = false;
    }

    /// <summary>
    /// Loads Management Groups for the selected organization. Demo mode delegates to the demo
    /// refresh; live mode needs an organization and the licensing client and otherwise only sets a
    /// status message.
    /// </summary>
    [RelayCommand]
    public async Task RefreshOrganizationalUnitsAsync()
    {
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        if (DemoModeRuntime.IsActive)
        {
            await orgScope.Await(DemoRefreshManagementGroupsAsync());
            return;
        }
        if (SelectedOrganization is null) { OuStatus = "Management Groups could not be loaded: Select an organization first."; return; }
        if (_organizationLicensingClient is null) { OuStatus = "Management Groups could not be loaded: Cloud organization services are unavailable."; return; }
        // The full result goes into _allManagementGroups first, and DecorateManagementGroups
        // rebuilds the bound collection from it once the names are set, so no row is built
        // before its name. Both are cleared first, so a repeated load never duplicates rows.
        try { IsOuBusy = true; OuStatus = "Loading Management Groups…"; var organizationId = await orgScope.Await(ResolveSelectedCloudOrganizationIdAsync()); var items = await orgScope.Await(_organizationLicensingClient.GetOrganizationalUnitGovernanceAsync(organizationId)); _allManagementGroups.Clear(); _allManagementGroups.AddRange(items); OrganizationalUnits.Clear(); DecorateManagementGroups(); OuStatus = $"Loaded {OrganizationalUnits.Count:N0} Management Groups."; }
        catch (Exception error) when (error is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { OuStatus = "Management Groups could not be loaded: " + error.Message; }
        finally { if (orgScope.IsCurrent) { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); } }
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Validates and upserts the Management Group editor, reloads the list, reselects the saved
    /// group and checks that the server kept its parent.
    /// </summary>
    [RelayCommand]
    public async Task SaveOrganizationalUnitAsync()
    {
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        // A running load or save blocks a second save instead of queuing it.
        if (IsOuBusy) return;
        if (DemoModeRuntime.IsActive)
        {
            // In demo mode the same busy flag and error reporting are used, but no validation runs
            // here.
            try { IsOuBusy = true; await orgScope.Await(DemoSaveManagementGroupAsync()); }
            catch (Exception error) when (error is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { OuStatus = "Management Group could not be saved: " + error.Message; NotificationService.ShowError("Management Group could not be saved", error.Message); }
            finally { if (orgScope.IsCurrent) { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); } }
            return;
        }
        if (SelectedOrganization is null) { OuStatus = "Management Group was not saved: Select an organization first."; NotificationService.ShowError("Management Group not saved", OuStatus); return; }
        if (_organizationLicensingClient is null) { OuStatus = "Management Group was not saved: Cloud organization services are unavailable."; NotificationService.ShowError("Management Group not saved", OuStatus); return; }

        var displayName = (OuDisplayName ?? "").Trim();
        if (displayName.Length == 0) { OuStatus = "Enter a Management Group name."; return; }
        // Preserve the current unique identity when editing. Renaming the
        // display name must not create a second user-visible Management Group.
        var path = SelectedOrganizationalUnit?.OrganizationalUnitPath ?? displayName;
        try
        {
            IsOuBusy = true; OuStatus = "Validating Management Group...";
            var id = await orgScope.Await(ResolveSelectedCloudOrganizationIdAsync());
            var memberEmails = ParseManagementGroupEmails(OuMemberEmails);
            // The current id is empty for a new group. Any exception raised here is caught below
            // and reported as the save failure.
            ValidateManagementGroupParent(SelectedOrganizationalUnit?.ManagementGroupId ?? "", OuParentManagementGroupId);

            // Reject member emails that are not users in the selected tenant
            // before persisting, so a typo cannot silently drift into the
            // saved Management Group.
            if (memberEmails.Count > 0)
            {
                OuStatus = $"Validating {memberEmails.Count:N0} Management Group member(s) against the selected tenant...";
                var tenantUsers = await orgScope.Await(_managementGroupUserAdminService.GetUsersAsync(SelectedOrganization, OrganizationPermission.ManageOrganization));
                // Tenant emails are trimmed and blank ones dropped before case-insensitive
                // comparison.
                var knownEmails = tenantUsers.Select(x => (x.Email ?? "").Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Unknown addresses are sorted so the error message lists them in a stable order.
                var unknown = memberEmails.Where(x => !knownEmails.Contains(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                if (unknown.Length > 0)
                {
                    var unknownText = "These members are not users in the selected tenant: " + string.Join(", ", unknown);
                    OuStatus = "Management Group was not saved. " + unknownText;
                    NotificationService.ShowError("Management Group not saved", unknownText);
                    return;
                }
            }

            OuStatus = "Saving Management Group...";
            // ManagementGroupId stays empty for a new group. DefaultGoogleGroupEmails is parsed
            // from the same field as GoogleGroupEmails.
            var value = new CloudOrganizationalUnitGovernance
            {
                ManagementGroupId = SelectedOrganizationalUnit?.ManagementGroupId ?? "",
                OrganizationalUnitPath = path,
                DisplayName = displayName,
                ParentManagementGroupId = (OuParentManagementGroupId ?? "").Trim(),
                OwnerEmail = (OuOwnerEmail ?? "").Trim(),
                AdministratorEmails = ParseManagementGroupEmails(OuAdministratorEmails),
                MemberEmails = memberEmails,
                GoogleGroupEmails = ParseManagementGroupEmails(OuGoogleGroupEmails),
                DirectOnlyGoogleGroupEmails = ParseManagementGroupEmails(OuDirectOnlyGoogleGroupEmails),
                SyncToCore = OuSyncToCore,
                DefaultGoogleGroupEmails = ParseManagementGroupEmails(OuGoogleGroupEmails),
                CoreOrganizationUnitId = SelectedOrganizationalUnit?.CoreOrganizationUnitId ?? ""
            };
            await orgScope.Await(_organizationLicensingClient.UpsertOrganizationalUnitGovernanceAsync(id, value));
            await orgScope.Await(RefreshOrganizationalUnitsAsync());
            // A new group still has an empty id in value, so it is found by path instead: a group
            // named "Sales" is matched on the path "Sales".
            SelectedOrganizationalUnit = OrganizationalUnits.FirstOrDefault(x => string.Equals(x.ManagementGroupId, value.ManagementGroupId, StringComparison.OrdinalIgnoreCase) || string.Equals(x.OrganizationalUnitPath, path, StringComparison.OrdinalIgnoreCase));
            if (SelectedOrganizationalUnit is null) throw new InvalidOperationException("The Management Group was saved but could not be reloaded.");
            // Both sides are trimmed and compared case-insensitively, so only a real difference in
            // the stored parent fails the save.
            var expectedParent = (value.ParentManagementGroupId ?? "").Trim();
            var actualParent = (SelectedOrganizationalUnit.ParentManagementGroupId ?? "").Trim();
            if (!string.Equals(expectedParent, actualParent, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The Management Group saved, but the server did not persist its Parent Management Group. Deploy the current WAT Audit API and save again.");
            NotificationService.ShowSuccess("Management Group saved", displayName);
        }
        catch (Exception error) when (error is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { OuStatus = "Management Group could not be saved: " + error.Message; NotificationService.ShowError("Management Group could not be saved", error.Message); }
        finally { if (orgScope.IsCurrent) { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); } }
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Applies dragged members: each key is a target group path and each value the emails to add to
    /// it. Live mode does nothing when there are no moves, no organization or no client.
    /// </summary>
    public async Task ApplyManagementGroupMemberMovesAsync(IReadOnlyDictionary<string, List<string>> pendingMoves)
    {
        OrganizationViewOperation orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        if (DemoModeRuntime.IsActive)
        {
            if (pendingMoves.Count == 0) return;
            try { await orgScope.Await(DemoApplyManagementGroupMovesAsync(pendingMoves)); } catch (Exception error) when (error is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { OuStatus = "Management Group members could not be moved: " + error.Message; NotificationService.ShowError("Management Group members not moved", error.Message); }
            return;
        }
        if (pendingMoves.Count == 0 || SelectedOrganization is null || _organizationLicensingClient is null) return;

        // Re-read Cloud governance immediately before saving. The grid at
        // drag time can already be stale.
        try
        {
            IsOuBusy = true; OuStatus = "Moving Management Group members...";
            var organizationId = await orgScope.Await(ResolveSelectedCloudOrganizationIdAsync());
            // The list is fetched fresh here, and the grid rows are not edited.
            var currentGroups = await orgScope.Await(_organizationLicensingClient.GetOrganizationalUnitGovernanceAsync(organizationId));
            var groups = currentGroups.ToList();
            var movedCount = 0;
            foreach (var move in pendingMoves)
            {
                // Paths match case-insensitively; a move to a path missing from the fresh list is
                // skipped.
                var target = groups.FirstOrDefault(x => string.Equals(x.OrganizationalUnitPath, move.Key, StringComparison.OrdinalIgnoreCase));
                if (target is null) continue;

                // Blank entries are dropped and the rest trimmed and de-duplicated, so ["a@x", "
                // A@X ", "b@x"] becomes two emails.
                var emails = move.Value.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var email in emails)
                {
                    // Only new addresses count: if "b@x" is already a member, the move above adds
                    // and counts one.
                    if (target.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase)) continue;
                    target.MemberEmails.Add(email);
                    movedCount++;
                }
                // Each matched target is upserted even if no email was added to it.
                await orgScope.Await(_organizationLicensingClient.UpsertOrganizationalUnitGovernanceAsync(organizationId, target));
            }
            NotificationService.ShowSuccess("Management Group members moved", $"Moved {movedCount:N0} member(s).");
            // The reload shows the server state after all upserts.
            await orgScope.Await(RefreshOrganizationalUnitsAsync());
        }
        catch (Exception error) when (error is not WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { OuStatus = "Management Group members could not be moved: " + error.Message; NotificationService.ShowError("Management Group members not moved", error.Message); }
        finally { if (orgScope.IsCurrent) { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); } }
        }
        catch (WorkspaceAdminTools.Services.Organizations.StaleOrganizationViewException) { }
    }
}

/*
 * Runs the organization page's governance screens in demo mode against the in-memory DemoState
 * from DemoModeRuntime.Organization. These screens cover Management Groups, Generic IDs,
 * Freelancers, PMO contacts and the action center. Each demo save, delete, move, review request
 * and PMO save first calls EnsureOrganizationWriteAllowed, then changes DemoState, shows a
 * "simulated" notification, and usually calls a demo refresh that rebuilds the bound collections
 * from DemoState. DemoSyncMembership keeps each saved account in at most one group. The Generic ID
 * and Freelancer refreshes also rebuild the action center and raise change notifications for its
 * computed counts. RefreshOrganizationalUnitsAsync is the one live path and hands off to the demo
 * refresh when demo mode is active.
 */
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Diagnostics;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Views;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// When this is null, the live Management Group refresh stops and reports that cloud
    /// organization services are unavailable.
    /// </summary>
    private WorkspaceAuditApiClient? _organizationLicensingClient;
    /// <summary>
    /// Computed from ActionCenterMentions on every read, so views see new values only when
    /// DemoRefreshActionCenter or DemoOpenMentionAsync raises a change for it.
    /// </summary>
    public int ActionCenterMentionCount => ActionCenterMentions.Count;
    public int UnreadActionCenterMentionCount => ActionCenterMentions.Count(x => !x.ActionCenterIsRead);

    /// <summary>
    /// Builds a new array on each read, filtering on the exact, case-sensitive state text.
    /// </summary>
    public CloudAccountActionItem[] NeedsActionItems =>
        AccountActionItems.Where(x => x.ActionState == "Needs Action").ToArray();

    /// <summary>
    /// Upcoming means a state of exactly "Scheduled" or "Due Soon"; "Needs Action" rows are counted
    /// separately.
    /// </summary>
    public CloudAccountActionItem[] UpcomingActionItems =>
        AccountActionItems.Where(x => x.ActionState is "Scheduled" or "Due Soon").ToArray();

    public int NeedsActionCount => NeedsActionItems.Length;
    public int UpcomingActionCount => UpcomingActionItems.Length;
    public int PendingDeactivationCount => Glance.PendingDeactivations;
    public int DueSoonAccountCount => Glance.DueSoonAccounts;
    /// <summary>
    /// Adds the "Review Due" rows from both grids, which is the status that the early-review
    /// requests set.
    /// </summary>
    public int ReviewDueAccountCount => GenericIds.Count(x => x.Status == "Review Due")
        + Freelancers.Count(x => x.Status == "Review Due");

    /// <summary>
    /// Invoked by DemoOpenMentionAsync after the mention is marked read; if it is null, the mention
    /// is only marked read.
    /// </summary>
    public Action<CloudAuditCommentNotification>? OpenAuditMentionAction { get; set; }

    /// <summary>
    /// Shared mutable demo data; every Demo* method reads and writes this same object.
    /// </summary>
    private DemoOrganizationState DemoState => DemoModeRuntime.Organization;

    public CloudGenericIdGovernance? SelectedGenericId { get; set; }
    public string GenericIdEmail { get; set; } = "";
    public string GenericIdDisplayName { get; set; } = "";
    public string GenericIdPurpose { get; set; } = "";
    public string GenericIdOwnerEmail { get; set; } = "";
    public string GenericIdManagementGroup { get; set; } = "";
    /// <summary>
    /// Kept as text for the editor and parsed in DemoSaveGenericIdAsync, which accepts only whole
    /// numbers of 1 or more.
    /// </summary>
    public string GenericIdValidationFrequencyDays { get; set; } = "90";
    public DateTimeOffset? GenericIdShutdownDate { get; set; }
    public string GenericIdStatus { get; set; } = "Active";
    public string GenericIdNotes { get; set; } = "";
    public string GenericIdPageStatus { get; set; } = "Refresh to load Generic ID governance.";

    public CloudFreelancerGovernance? SelectedFreelancer { get; set; }
    public string FreelancerEmail { get; set; } = "";
    public string FreelancerDisplayName { get; set; } = "";
    public string FreelancerPmEmail { get; set; } = "";
    public string FreelancerManagementGroup { get; set; } = "";
    public bool IsGenericIdEditorOpen { get; set; }
    public bool IsFreelancerEditorOpen { get; set; }
    public DateTimeOffset? FreelancerStartDate { get; set; }
    public DateTimeOffset? FreelancerDeactivationDate { get; set; }
    public string FreelancerPurpose { get; set; } = "";
    public string FreelancerStatus { get; set; } = "Active";
    public string FreelancerNotes { get; set; } = "";
    public string PmoEmails { get; set; } = "";
    public string FreelancerPageStatus { get; set; } = "Refresh to load Freelancer governance.";

    public OrganizationProfile? SelectedOrganization { get; set; }

    public CloudOrganizationalUnitGovernance? SelectedOrganizationalUnit { get; set; }

    public string OuPath { get; set; } = "";

    public string OuDisplayName { get; set; } = "";

    public string OuParentManagementGroupId { get; set; } = "";

    public string OuOwnerEmail { get; set; } = "";

    public string OuAdministratorEmails { get; set; } = "";

    public string OuMemberEmails { get; set; } = "";

    public string OuGoogleGroupEmails { get; set; } = "";

    public string OuDirectOnlyGoogleGroupEmails { get; set; } = "";

    /// <summary>
    /// Starts as true, but NewOrganizationalUnit resets it to false.
    /// </summary>
    public bool OuSyncToCore { get; set; } = true;

    public string OuStatus { get; set; } = "Select an organization and refresh to load Management Groups.";

    public bool IsOuBusy { get; set; }

    /// <summary>
    /// Validates everything before changing DemoState, then updates the selected group or creates a
    /// new one, refreshes the grid, and reselects the saved group.
    /// </summary>
    private async Task DemoSaveManagementGroupAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // The null-coalesce and trim make a null or whitespace-only name count as empty.
        var name = (OuDisplayName ?? "").Trim();
        if (name.Length == 0)
        {
            OuStatus = "Enter a Management Group name.";
            return;
        }

        var members = ParseManagementGroupEmails(OuMemberEmails);
        // Runs before any change, so if it throws, DemoState stays untouched.
        ValidateManagementGroupParent(SelectedOrganizationalUnit?.ManagementGroupId ?? "", OuParentManagementGroupId);
        // Members are compared with demo user emails without regard to case, so "Ann@X" matches
        // "ann@x".
        var valid = DemoState.Users.Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var invalid = members.Where(x => !valid.Contains(x)).ToArray();
        if (invalid.Length > 0)
        {
            // Throws instead of setting OuStatus, so the caller has to handle the error; no group
            // has been created or changed at this point.
            throw new InvalidOperationException("These members are not demo users: " + string.Join(", ", invalid));
        }

        // With no selection, or a selected ID that is no longer in DemoState, a new group is
        // created below.
        var existing = SelectedOrganizationalUnit == null ? null : DemoState.ManagementGroups.FirstOrDefault(x =>
            string.Equals(x.ManagementGroupId, SelectedOrganizationalUnit.ManagementGroupId, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            // New IDs take the first 8 hex characters of a GUID in upper case, for example
            // "MG-DEMO-" followed by "3F2A9C1B".
            existing = new CloudOrganizationalUnitGovernance
            {
                ManagementGroupId = "MG-DEMO-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                OrganizationalUnitPath = name
            };
            DemoState.ManagementGroups.Add(existing);
        }

        existing.DisplayName = name;
        // The path is set only for new or blank-path groups, so renaming a group keeps its path,
        // which DemoApplyManagementGroupMovesAsync uses as its key.
        existing.OrganizationalUnitPath = string.IsNullOrWhiteSpace(existing.OrganizationalUnitPath)
            ? name
            : existing.OrganizationalUnitPath;
        existing.ParentManagementGroupId = (OuParentManagementGroupId ?? "").Trim();
        existing.OwnerEmail = (OuOwnerEmail ?? "").Trim();
        existing.AdministratorEmails = ParseManagementGroupEmails(OuAdministratorEmails);
        existing.MemberEmails = members;
        existing.GoogleGroupEmails = ParseManagementGroupEmails(OuGoogleGroupEmails);
        existing.DirectOnlyGoogleGroupEmails = ParseManagementGroupEmails(OuDirectOnlyGoogleGroupEmails);
        existing.SyncToCore = OuSyncToCore;
        existing.UpdatedAt = DateTimeOffset.Now;
        NotificationService.ShowSuccess("Management Group saved", name + " (simulated)");
        await DemoRefreshManagementGroupsAsync();
        // Reselects the group by exact ID from the rebuilt OrganizationalUnits so the editor stays
        // on the group that was just saved.
        SelectedOrganizationalUnit = OrganizationalUnits.FirstOrDefault(x => x.ManagementGroupId == existing.ManagementGroupId);
        DemoRefreshSuggestions();
    }

    /// <summary>
    /// The move keys are group paths, matched without regard to case, and keys with no matching
    /// group are skipped. Emails are only added to the target and are not removed from other
    /// groups. The count covers new additions only: ["a@x","A@x","b@x"] with b@x already a member
    /// collapses to a@x and b@x, so moved ends at 1.
    /// </summary>
    private async Task DemoApplyManagementGroupMovesAsync(IReadOnlyDictionary<string, List<string>> pendingMoves)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        int moved = 0;
        foreach (var move in pendingMoves)
        {
            var target = DemoState.ManagementGroups.FirstOrDefault(x => string.Equals(x.OrganizationalUnitPath, move.Key, StringComparison.OrdinalIgnoreCase));
            if (target == null) continue;
            foreach (var email in move.Value.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!target.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase))
                {
                    target.MemberEmails.Add(email);
                    moved++;
                }
            }
        }

        await DemoRefreshManagementGroupsAsync();
        NotificationService.ShowSuccess("Management Group members moved", $"Moved {moved:N0} member(s) (simulated).");
    }

    /// <summary>
    /// With no selection this returns quietly, after the write check has already run.
    /// </summary>
    private async Task DemoDeleteManagementGroupAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        if (SelectedOrganizationalUnit == null) return;
        DemoState.ManagementGroups.RemoveAll(x =>
            string.Equals(x.ManagementGroupId, SelectedOrganizationalUnit.ManagementGroupId, StringComparison.OrdinalIgnoreCase));
        SelectedOrganizationalUnit = null;
        await DemoRefreshManagementGroupsAsync();
        DemoRefreshSuggestions();
        NotificationService.ShowSuccess("Management Group removed", "Simulated only.");
    }

    /// <summary>
    /// Rebuilds the grid from DemoState, sorted by display name without regard to case. The rows
    /// added are the DemoState objects themselves, so later edits to a grid row change DemoState
    /// directly.
    /// </summary>
    private Task DemoRefreshGenericIdsAsync()
    {
        DemoRefreshSuggestions();
        GenericIds.Clear();
        foreach (var row in DemoState.GenericIds.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Fills in the group label on the shared row so the grid shows a group name next to
            // the stored ID.
            row.ManagementGroupDisplayName = ManagementGroupEditorValue(row.ManagementGroupId);
            GenericIds.Add(row);
        }
        GenericIdPageStatus = $"Loaded {GenericIds.Count:N0} Generic IDs.";
        DemoRefreshActionCenter();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Upserts a Generic ID keyed by its trimmed email, so changing the email in the editor creates
    /// a second record instead of renaming the first.
    /// </summary>
    private async Task DemoSaveGenericIdAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        if (string.IsNullOrWhiteSpace(GenericIdEmail) || string.IsNullOrWhiteSpace(GenericIdPurpose)
            || string.IsNullOrWhiteSpace(GenericIdOwnerEmail))
        {
            GenericIdPageStatus = "Account email, purpose, and owner are required.";
            return;
        }
        // Examples: "90" gives 90; "0", "-5", "7.5" and "abc" are all rejected with this message.
        if (!int.TryParse(GenericIdValidationFrequencyDays, out var days) || days < 1)
        {
            GenericIdPageStatus = "Validation frequency must be a whole number greater than 0.";
            return;
        }

        var mgid = ResolveManagementGroupId(GenericIdManagementGroup);
        var existing = DemoState.GenericIds.FirstOrDefault(x => string.Equals(x.Email, GenericIdEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            // New records get an ID made from the first 8 hex characters of a GUID in upper case.
            existing = new CloudGenericIdGovernance { WatId = "USR-DEMO-GEN-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() };
            DemoState.GenericIds.Add(existing);
        }
        existing.Email = GenericIdEmail.Trim();
        existing.DisplayName = GenericIdDisplayName.Trim();
        existing.Purpose = GenericIdPurpose.Trim();
        existing.OwnerEmail = GenericIdOwnerEmail.Trim();
        existing.ManagementGroupId = mgid;
        existing.ManagementGroupDisplayName = ManagementGroupEditorValue(mgid);
        existing.ValidationFrequencyDays = days;
        existing.OptionalShutdownUtc = GenericIdShutdownDate;
        existing.Status = GenericIdStatus;
        existing.Notes = GenericIdNotes;
        existing.UpdatedUtc = DateTimeOffset.Now;
        // Moves the account's membership to the chosen group, or out of every group if mgid
        // matches none.
        DemoSyncMembership(existing.Email, mgid);
        IsGenericIdEditorOpen = false;
        SelectedGenericId = null;
        // The editor is cleared only after a successful save; validation failures above keep the
        // user's input.
        ClearGenericIdEditor();
        NotificationService.ShowSuccess("Generic ID saved", existing.Email + " (simulated)");
        await DemoRefreshGenericIdsAsync();
    }

    /// <summary>
    /// Removes the record by email and removes that email from every group's members, so no group
    /// keeps the deleted account.
    /// </summary>
    private async Task DemoDeleteGenericIdAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        if (SelectedGenericId == null) return;
        var email = SelectedGenericId.Email;
        DemoState.GenericIds.RemoveAll(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
        foreach (var ou in DemoState.ManagementGroups)
            ou.MemberEmails.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
        SelectedGenericId = null;
        NotificationService.ShowSuccess("Generic ID removed", "Simulated only.");
        await DemoRefreshGenericIdsAsync();
    }

    /// <summary>
    /// Works the same way as the Generic ID refresh. It also rewrites the PMO text box from the
    /// stored list, joined with ", ".
    /// </summary>
    private Task DemoRefreshFreelancersAsync()
    {
        DemoRefreshSuggestions();
        Freelancers.Clear();
        foreach (var row in DemoState.Freelancers.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            row.ManagementGroupDisplayName = ManagementGroupEditorValue(row.ManagementGroupId);
            Freelancers.Add(row);
        }
        PmoEmails = string.Join(", ", DemoState.PmoEmails);
        FreelancerPageStatus = $"Loaded {Freelancers.Count:N0} Freelancers.";
        DemoRefreshActionCenter();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Email, assigned PM and expected deactivation date are required; start date and purpose may
    /// be empty.
    /// </summary>
    private async Task DemoSaveFreelancerAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        if (string.IsNullOrWhiteSpace(FreelancerEmail) || string.IsNullOrWhiteSpace(FreelancerPmEmail)
            || FreelancerDeactivationDate == null)
        {
            FreelancerPageStatus = "Account email, assigned PM, and expected deactivation date are required.";
            return;
        }

        var mgid = ResolveManagementGroupId(FreelancerManagementGroup);
        var existing = DemoState.Freelancers.FirstOrDefault(x => string.Equals(x.Email, FreelancerEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            existing = new CloudFreelancerGovernance { WatId = "USR-DEMO-FR-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() };
            DemoState.Freelancers.Add(existing);
        }
        existing.Email = FreelancerEmail.Trim();
        existing.DisplayName = FreelancerDisplayName.Trim();
        existing.AssignedPmEmail = FreelancerPmEmail.Trim();
        existing.ManagementGroupId = mgid;
        existing.ManagementGroupDisplayName = ManagementGroupEditorValue(mgid);
        existing.StartUtc = FreelancerStartDate;
        // The null check at the top of the method guarantees a value here.
        existing.ExpectedDeactivationUtc = FreelancerDeactivationDate.Value;
        existing.Purpose = FreelancerPurpose.Trim();
        existing.Status = FreelancerStatus;
        existing.Notes = FreelancerNotes;
        existing.UpdatedUtc = DateTimeOffset.Now;
        DemoSyncMembership(existing.Email, mgid);
        IsFreelancerEditorOpen = false;
        SelectedFreelancer = null;
        ClearFreelancerEditor();
        NotificationService.ShowSuccess("Freelancer saved", existing.Email + " (simulated)");
        await DemoRefreshFreelancersAsync();
    }

    private async Task DemoDeleteFreelancerAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        if (SelectedFreelancer == null) return;
        var email = SelectedFreelancer.Email;
        DemoState.Freelancers.RemoveAll(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
        foreach (var ou in DemoState.ManagementGroups)
            ou.MemberEmails.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
        SelectedFreelancer = null;
        NotificationService.ShowSuccess("Freelancer removed", "Simulated only.");
        await DemoRefreshFreelancersAsync();
    }

    /// <summary>
    /// Removes the email from every group first, then adds it to the target group. Example: moving
    /// a@x from MG-A to MG-B leaves it only in MG-B; an empty or unknown ID leaves it in no group.
    /// </summary>
    private void DemoSyncMembership(string email, string managementGroupId)
    {
        foreach (var ou in DemoState.ManagementGroups)
            ou.MemberEmails.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
        var target = DemoState.ManagementGroups.FirstOrDefault(x =>
            string.Equals(x.ManagementGroupId, managementGroupId, StringComparison.OrdinalIgnoreCase));
        if (target != null && !target.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase))
            target.MemberEmails.Add(email);
    }

    /// <summary>
    /// Checked rows come first; the highlighted row is used only if nothing is checked. The Generic
    /// ID rows are the DemoState objects added by the demo refresh, so the status change survives
    /// the refresh that follows.
    /// </summary>
    private Task DemoRequestGenericReviewAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        var selected = GenericIds.Where(x => x.IsSelectedForReview).ToArray();
        if (selected.Length == 0 && SelectedGenericId != null)
        {
            selected = [SelectedGenericId];
        }

        if (selected.Length == 0)
        {
            GenericIdPageStatus = "Select one or more Generic IDs to request an early review.";
            return Task.CompletedTask;
        }

        foreach (var row in selected)
        {
            row.Status = "Review Due";
        }

        NotificationService.ShowSuccess("Early review requested", $"{selected.Length:N0} Generic ID(s) (simulated).");
        return DemoRefreshGenericIdsAsync();
    }

    /// <summary>
    /// Same rules as the Generic ID review request, applied to the Freelancer grid.
    /// </summary>
    private Task DemoRequestFreelancerReviewAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        var selected = Freelancers.Where(x => x.IsSelectedForReview).ToArray();
        if (selected.Length == 0 && SelectedFreelancer != null)
        {
            selected = [SelectedFreelancer];
        }

        if (selected.Length == 0)
        {
            FreelancerPageStatus = "Select one or more Freelancers to request an early review.";
            return Task.CompletedTask;
        }

        foreach (var row in selected)
        {
            row.Status = "Review Due";
        }

        NotificationService.ShowSuccess("Early review requested", $"{selected.Length:N0} Freelancer(s) (simulated).");
        return DemoRefreshFreelancersAsync();
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims each entry, drops blanks, and removes
    /// case-insensitive duplicates, keeping the first spelling. "a@x; A@x,\n b@x" is stored as
    /// [a@x, b@x]. The entries are not checked as email addresses.
    /// </summary>
    private Task DemoSavePmoAsync()
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        DemoState.PmoEmails = (PmoEmails ?? "")
            .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        NotificationService.ShowSuccess("PMO contacts saved", $"{DemoState.PmoEmails.Count:N0} recipient(s) (simulated).");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds mentions for the demo actor, newest first. It then rebuilds action items: Generic
    /// IDs count only when they have a shutdown date, and Freelancers always count through their
    /// expected deactivation. It ends by raising changes for every computed count, because none of
    /// them notify on their own.
    /// </summary>
    private void DemoRefreshActionCenter()
    {
        ActionCenterMentions.Clear();
        foreach (var mention in DemoState.Mentions.Where(x =>
                     x.RecipientEmail.Equals(DemoModeRuntime.ActorEmail, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(x => x.CreatedUtc))
        {
            ActionCenterMentions.Add(mention);
        }

        AccountActionItems.Clear();
        // Today's local date, passed to each item as the reference for its timing state.
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var row in DemoState.GenericIds)
        {
            if (row.OptionalShutdownUtc != null)
                AddLocalActionItem("GenericId", row.Email, row.DisplayName, row.OwnerEmail, row.ManagementGroupId, row.Status, row.OptionalShutdownUtc.Value, today);
        }
        foreach (var row in DemoState.Freelancers)
        {
            AddLocalActionItem("Freelancer", row.Email, row.DisplayName, row.AssignedPmEmail, row.ManagementGroupId, row.Status, row.ExpectedDeactivationUtc, today);
        }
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
    /// Marks the mention read and stamps it with local time. It then removes and reinserts the same
    /// object at the same index, so bound views receive a collection change and redraw that row.
    /// </summary>
    private Task DemoOpenMentionAsync(CloudAuditCommentNotification mention)
    {
        mention.ActionCenterIsRead = true;
        mention.AcknowledgedUtc = DateTime.Now;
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
    /// Rebuilds the collection with the same objects in the same order, so the bound grid redraws
    /// values that changed on existing rows.
    /// </summary>
    private void ForceManagementGroupGridRefresh()
    {
        var rows = OrganizationalUnits.ToArray();
        OrganizationalUnits.Clear();
        foreach (var row in rows)
        {
            OrganizationalUnits.Add(row);
        }
    }

    /// <summary>
    /// Read only when a change is raised for it; the refresh raises that change in its finally
    /// block.
    /// </summary>
    public bool CanEditOuGovernance => SelectedOrganization is not null && !IsOuBusy;

    /// <summary>
    /// Clearing the selection makes the next DemoSaveManagementGroupAsync create a new group
    /// instead of updating one.
    /// </summary>
    [RelayCommand]
    private void NewOrganizationalUnit()
    {
        SelectedOrganizationalUnit = null;
        OuPath = "";
        OuDisplayName = "";
        OuParentManagementGroupId = "";
        OuOwnerEmail = "";
        OuAdministratorEmails = "";
        OuMemberEmails = "";
        OuGoogleGroupEmails = "";
        OuDirectOnlyGoogleGroupEmails = "";
        OuSyncToCore = false;
    }

    /// <summary>
    /// Demo mode is checked before the organization check, so the demo refresh works even with no
    /// organization selected. Live failures are shown in OuStatus and are not rethrown.
    /// </summary>
    [RelayCommand]
    public async Task RefreshOrganizationalUnitsAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            await DemoRefreshManagementGroupsAsync();
            return;
        }

        if (SelectedOrganization is null)
        {
            OuStatus = "Management Groups could not be loaded: Select an organization first.";
            return;
        }

        if (_organizationLicensingClient is null)
        {
            OuStatus = "Management Groups could not be loaded: Cloud organization services are unavailable.";
            return;
        }

        try
        {
            IsOuBusy = true;
            OuStatus = "Loading Management Groups…";
            // Both lookups finish before the list is cleared, so a failure here leaves the
            // previous rows on screen.
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync();
            var units = await _organizationLicensingClient.GetOrganizationalUnitGovernanceAsync(organizationId);
            OrganizationalUnits.Clear();
            foreach (var unit in units)
            {
                OrganizationalUnits.Add(unit);
            }
            // Runs after the list is fully filled, so every loaded group is included.
            DecorateManagementGroups();

            OuStatus = $"Loaded {OrganizationalUnits.Count:N0} Management Groups.";
        }
        catch (Exception ex)
        {
            OuStatus = "Management Groups could not be loaded: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag is always reset and the edit
            // state is re-read.
            IsOuBusy = false;
            OnPropertyChanged(nameof(CanEditOuGovernance));
        }
    }

}

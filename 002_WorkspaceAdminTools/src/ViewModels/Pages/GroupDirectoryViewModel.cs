/*
 * Backs a group directory page. It loads the active organization's groups, filters them by search
 * text, and creates, updates or deletes one group from the editor fields. It can also delete a
 * multi-group selection in bulk. Each action has a demo branch that edits the in-memory
 * DemoModeRuntime.Current state and logs a history record, and a live branch that calls
 * GroupAdminService. Each async method opens an organization view operation, awaits through it,
 * and quietly ends on StaleOrganizationViewException. The full list sits in _allGroups, and
 * ApplyFilter rebuilds the bound Groups collection from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GroupDirectoryViewModel : ViewModelBase
{
    /// <summary>
    /// One service instance per view model, while the organization context is the shared singleton
    /// whose ContextChanged event drives reloads.
    /// </summary>
    private readonly GroupAdminService _service = new();
    private readonly OrganizationContextService _context = OrganizationContextService.Instance;
    /// <summary>
    /// Unfiltered source list; Groups only ever holds the subset that passes ApplyFilter, so code
    /// that removes groups edits this list and then re-filters.
    /// </summary>
    private readonly List<WorkspaceGroup> _allGroups = [];

    public ObservableCollection<WorkspaceGroup> Groups { get; } = [];

    [ObservableProperty] private WorkspaceGroup? _selectedGroup;
    [ObservableProperty] private string _organizationName = "";
    [ObservableProperty] private string _availabilityMessage = "";
    /// <summary>
    /// Default banner colours; ResetOrganizationViewState restores these same three values.
    /// </summary>
    [ObservableProperty] private string _availabilityBackground = "#EFF6FF";
    [ObservableProperty] private string _availabilityBorder = "#B5D3F5";
    [ObservableProperty] private string _availabilityForeground = "#243044";
    [ObservableProperty] private string _email = "", _name = "", _description = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _technicalDetails = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isDeletingGroups;
    /// <summary>
    /// Plain field rather than an observable property, so SetGroupSelection raises the dependent
    /// property and command notifications by hand.
    /// </summary>
    private WorkspaceGroup[] _selectedGroups = [];
    [ObservableProperty] private string _bulkDeleteStatus = "";
    public ObservableCollection<string> BulkDeleteResults { get; } = [];

    public GroupDirectoryViewModel()
    {
        // The returned task is discarded, so a context switch starts a reload without waiting for
        // any earlier reload to finish.
        _context.ContextChanged += (_, e) => _ = ApplyContextAsync(e.Snapshot);
        _ = ApplyContextAsync(_context.Current);
    }

    partial void OnSelectedGroupChanged(WorkspaceGroup? value)
    {
        // A null selection leaves the editor fields as they are; NewGroup and the reset method
        // clear them explicitly.
        if (value is null) return;
        Email = value.Email;
        Name = value.Name;
        Description = value.Description;
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// CanDeleteSelectedGroups reads IsDeletingGroups, so the derived property is re-announced
    /// whenever the flag flips.
    /// </summary>
    partial void OnIsDeletingGroupsChanged(bool value) => OnPropertyChanged(nameof(CanDeleteSelectedGroups));

    private async Task ApplyContextAsync(OrganizationContextSnapshot snapshot)
    {
        // Bulk selection and results are cleared before the operation starts, so leftovers from
        // the previous organization never show, even if this call turns out stale.
        SetGroupSelection([]);
        BulkDeleteResults.Clear();
        BulkDeleteStatus = "";
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
            {
                DemoOrganizationState state = DemoModeRuntime.Current;
                // The demo label depends only on the domain text, for example a domain containing
                // "DEMO2" in any case shows "Demo 2", and anything else shows "Demo Mode".
                OrganizationName = state.Domain.Contains("demo2", StringComparison.OrdinalIgnoreCase) ? "Demo 2" : "Demo Mode";
                Groups.Clear(); _allGroups.Clear();
                Name = Description = Email = "";
                AvailabilityMessage = "Demo Mode — Groups changes are simulated locally.";
                AvailabilityBackground = "#FFF3CD"; AvailabilityBorder = "#FFE08A"; AvailabilityForeground = "#6B4F00";
                // The demo path goes straight to Refresh without the GroupsView permission check
                // that the live path makes below.
                await operation.Await(Refresh());
                return;
            }

            OrganizationName = snapshot.ActiveOrganization?.DisplayName ?? "No organization selected";
            Groups.Clear(); _allGroups.Clear(); Name = Description = Email = "";
            // With no organization the lists stay empty and the banner keeps whatever colours were
            // last set.
            if (snapshot.ActiveOrganization is null) { AvailabilityMessage = "Add or select an organization."; return; }
            if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsView))
            {
                AvailabilityMessage = "Groups are not available for this role.";
                TechnicalDetails = "";
                return;
            }
            // The feature service supplies both the banner text and its three colours for the
            // "directory"/"Groups" feature, replacing the defaults.
            FeatureAvailability availability = new FeatureAvailabilityService().Get(snapshot.ActiveOrganization, "directory", "Groups");
            AvailabilityMessage = availability.Message;
            AvailabilityBackground = availability.BannerBackground; AvailabilityBorder = availability.BannerBorder; AvailabilityForeground = availability.BannerForeground;
            await operation.Await(Refresh());
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    public async Task Refresh()
    {
        // Refresh opens its own operation, so a refresh started by ApplyContextAsync is checked
        // independently of the caller's operation.
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
            {
                try
                {
                    IsBusy = true;
                    DemoOrganizationState state = DemoModeRuntime.Current;
                    _allGroups.Clear();
                    // Demo groups are copied by reference from the demo state into the source
                    // list, and ApplyFilter then applies the current search text.
                    _allGroups.AddRange(state.Groups);
                    ApplyFilter();
                    TechnicalDetails = "Demo Mode — no Google Groups API or GAM command was executed.";
                }
                finally
                {
                    // IsBusy is only cleared while this operation is still current, so a stale
                    // refresh does not touch the flag of a newer one.
                    if (operation.IsCurrent) IsBusy = false;
                }
                return;
            }
            var org = _context.Current.ActiveOrganization;
            if (org is null) return;
            if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsView))
            {
                // Losing the view permission empties both lists so no previously loaded groups
                // stay visible.
                _allGroups.Clear();
                Groups.Clear();
                AvailabilityMessage = "Groups are not available for this role.";
                TechnicalDetails = "";
                return;
            }
            try
            {
                // InvalidateDirectoryCache is called for this organization's Id before listing.
                IsBusy = true; GroupAdminService.InvalidateDirectoryCache(org.Id);
                var result = await operation.Await(_service.ListGroupsAsync(org, OrganizationPermission.GroupsView));
                // Technical details prefer the error output and fall back to the command preview
                // when stderr is empty.
                TechnicalDetails = result.Result.StandardError.Length > 0 ? result.Result.StandardError : result.Result.CommandPreview;
                // The list is replaced before Success is checked, so a failed call still shows
                // whatever groups the result carried.
                _allGroups.Clear(); _allGroups.AddRange(result.Groups);
                ApplyFilter();
                if (!result.Result.Success)
                {
                    AvailabilityMessage = "Google Groups could not be loaded. Refresh to retry.";
                    TechnicalDetails = result.Result.StandardError.Length > 0 ? result.Result.StandardError : result.Result.CommandPreview;
                    return;
                }
                AvailabilityMessage = "";
            }
            finally { if (operation.IsCurrent) IsBusy = false; }
        }
        catch (StaleOrganizationViewException) { }
        catch (Exception ex)
        {
            // Unexpected errors only reach the banner when this operation is still current;
            // otherwise they are dropped.
            if (operation.IsCurrent)
            {
                AvailabilityMessage = "Groups could not be loaded. Refresh to retry.";
                TechnicalDetails = ex.Message;
            }
        }
    }

    private void ApplyFilter()
    {
        // An empty or whitespace-only search matches every group. For example, "sales" matches an
        // email of "Sales-Team@…" or a name "EU Sales" because both checks ignore case.
        string search = SearchText.Trim();
        Groups.Clear();
        foreach (WorkspaceGroup group in _allGroups.Where(group => search.Length == 0 || group.Email.Contains(search, StringComparison.OrdinalIgnoreCase) || group.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            Groups.Add(group);
    }

    [RelayCommand]
    private void NewGroup() { SelectedGroup = null; Name = Description = Email = ""; }
    [RelayCommand]
    private Task CreateGroup() => SaveAsync(true);
    [RelayCommand]
    private Task UpdateGroup() => SaveAsync(false);

    private async Task SaveAsync(bool create)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            // The GroupsChange permission prompt runs before the demo/live split, so it gates both
            // branches of a save.
            if (!await operation.Await(RequireTaskPermissionAsync(OrganizationPermission.GroupsChange, "Groups")))
                return;
            if (DemoModeRuntime.IsActive)
            {
                if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Name)) { await operation.Await(DialogService.ShowAsync("Group Information Required", "Enter a group email and name.")); return; }
                try
                {
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    string email = Email.Trim();
                    // Nothing changes in demo state unless the confirmation returns true; the
                    // extra text marks the change as simulated.
                    if (!await operation.Await(DialogService.ConfirmHighImpactAsync(create ? "Create Group?" : "Update Group?", OrganizationName, email, create ? "Simulates creating a Google Group named " + Name.Trim() + "." : "Simulates updating this Google Group. Name: " + Name.Trim() + ".", create ? "Create" : "Update", "Demo Mode — no Google Groups API or GAM command will be executed."))) return;
                    DemoOrganizationState state = DemoModeRuntime.Current;
                    WorkspaceGroup? existing = state.Groups.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    // Create with a new email adds a group. Create or update with an email already
                    // present replaces that entry in place, keeping its member count and Id.
                    if (create && existing is null)
                    {
                        // New demo Id is "DEMO-GRP-" plus the first 8 hex digits of a fresh GUID
                        // in upper case; the member count starts at 0.
                        state.Groups.Add(new WorkspaceGroup(email, Name.Trim(), Description.Trim(), 0, "DEMO-GRP-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()));
                        state.GroupMembers[email] = [];
                    }
                    else if (existing is not null)
                    {
                        int index = state.Groups.IndexOf(existing);
                        state.Groups[index] = new WorkspaceGroup(email, Name.Trim(), Description.Trim(), existing.DirectMembersCount, existing.Id);
                    }
                    // Inserted at index 0 so the newest history record comes first.
                    state.History.Insert(0, new AdministrativeHistoryRecord { EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(), Timestamp = DateTimeOffset.Now, Organization = OrganizationName, ActorDisplayName = "Demo " + DemoModeRuntime.Role, ActorEmail = "demo.admin@demo.invalid", Action = create ? "Group created" : "Group updated", Target = email, Summary = "Group change simulated.", Connector = "Groups", Success = true });
                    TechnicalDetails = "Demo Mode — simulated successfully.";
                    NotificationService.ShowSuccess(create ? "Group created" : "Group updated", email + " (simulated)");
                    await operation.Await(Refresh());
                }
                catch (Exception ex) when (ex is not StaleOrganizationViewException) { await operation.Await(DialogService.ShowAsync("Group Demo", ex.Message)); }
                return;
            }
            var org = _context.Current.ActiveOrganization;
            // A missing organization gets the same "information required" dialog as blank email or
            // name.
            if (org is null || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Name)) { await operation.Await(DialogService.ShowAsync("Group Information Required", "Enter a group email and name.")); return; }
            if (!await operation.Await(DialogService.ConfirmHighImpactAsync(create ? "Create Group?" : "Update Group?", org.DisplayName, Email.Trim(), create ? "Creates a Google Group named " + Name.Trim() + "." : "Updates this Google Group. Name: " + Name.Trim() + ".", create ? "Create" : "Update")))
                return;
            // Values are trimmed at each use, so leading or trailing spaces typed into the editor
            // never reach the service.
            AdministrativeOperationResult r = create
                ? await operation.Await(_service.CreateGroupAsync(org, Email.Trim(), Name.Trim(), Description.Trim()))
                : await operation.Await(_service.UpdateGroupAsync(org, Email.Trim(), Name.Trim(), Description.Trim()));
            TechnicalDetails = r.StandardError.Length > 0 ? r.StandardError : r.CommandPreview;
            // TechnicalDetails is already set above, so a failure dialog and the details panel
            // both show the error output.
            if (!r.Success) { await operation.Await(DialogService.ShowAsync("Group Update Failed", r.StandardError)); return; }
            NotificationService.ShowSuccess(create ? "Group created" : "Group updated", Email.Trim());
            // Reload so the list reflects the created or updated group.
            await operation.Await(Refresh());
        }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task DeleteGroup()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            if (DemoModeRuntime.IsActive)
            {
                // Demo deletion checks only for an email; write access is enforced by
                // EnsureOrganizationWriteAllowed inside the try.
                if (string.IsNullOrWhiteSpace(Email)) { await operation.Await(DialogService.ShowAsync("Group Required", "Select a group first.")); return; }
                try
                {
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    string email = Email.Trim();
                    if (!await operation.Await(DialogService.ConfirmHighImpactAsync("Delete Group?", OrganizationName, email, "Simulates permanently deleting this Google Group.", "Delete", "Demo Mode — no Google Groups API or GAM command will be executed."))) return;
                    DemoOrganizationState state = DemoModeRuntime.Current;
                    // Removal matches the email ignoring case, and the group's member list is
                    // dropped alongside it.
                    state.Groups.RemoveAll(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    state.GroupMembers.Remove(email);
                    state.History.Insert(0, new AdministrativeHistoryRecord { EventId = "DEMO-HIST-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(), Timestamp = DateTimeOffset.Now, Organization = OrganizationName, ActorDisplayName = "Demo " + DemoModeRuntime.Role, ActorEmail = "demo.admin@demo.invalid", Action = "Group deleted", Target = email, Summary = "Group deletion simulated.", Connector = "Groups", Success = true });
                    NotificationService.ShowSuccess("Group deleted", email + " (simulated)");
                    // Clears the editor and selection so the deleted group's details do not linger
                    // before the refresh.
                    NewGroup();
                    await operation.Await(Refresh());
                } catch (Exception ex) when (ex is not StaleOrganizationViewException) { await operation.Await(DialogService.ShowAsync("Group Demo", ex.Message)); }
                return;
            }
            var org = _context.Current.ActiveOrganization;
            if (org is null || string.IsNullOrWhiteSpace(Email)) { await operation.Await(DialogService.ShowAsync("Group Required", "Select a group first.")); return; }
            // In the live path the permission prompt comes after the organization and email
            // checks, unlike SaveAsync.
            if (!await operation.Await(RequireTaskPermissionAsync(OrganizationPermission.GroupsChange, "Groups")))
                return;
            if (!await operation.Await(DialogService.ConfirmHighImpactAsync("Delete Group?", org.DisplayName, Email.Trim(),
                "Permanently deletes this Google Group and its membership/configuration from Google Workspace.",
                "Delete", "This operation is destructive and should only be performed after confirming the organization and group address.")))
                return;
            // Single deletion targets the trimmed email from the editor, whereas bulk deletion
            // below targets each group's Id.
            AdministrativeOperationResult r = await operation.Await(_service.DeleteGroupAsync(org, Email.Trim()));
            if (!r.Success) { await operation.Await(DialogService.ShowAsync("Delete Group Failed", r.StandardError)); return; }
            NotificationService.ShowSuccess("Group deleted", Email.Trim());
            NewGroup(); await operation.Await(Refresh());
        }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// N0 adds group separators, for example 1234 selected shows "1,234 groups selected" under an
    /// English culture.
    /// </summary>
    public string GroupSelectionText => $"{_selectedGroups.Length:N0} groups selected";
    public bool CanDeleteSelectedGroups => _selectedGroups.Length > 0 && !IsDeletingGroups;
    public void SetGroupSelection(IEnumerable<WorkspaceGroup> groups)
    {
        _selectedGroups = groups.DistinctBy(g => g.Email, StringComparer.OrdinalIgnoreCase).ToArray();
        OnPropertyChanged(nameof(GroupSelectionText)); OnPropertyChanged(nameof(CanDeleteSelectedGroups));
        DeleteSelectedGroupsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedGroups))]
    private async Task DeleteSelectedGroups()
    {
        // Re-entry guard in case the command fires again while a bulk run is in progress.
        if (IsDeletingGroups) return;
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        OrganizationProfile? org = _context.Current.ActiveOrganization;
        if (org is null) return;
        // Only selected groups still present in the source list are kept, so groups removed since
        // the selection was made are not sent for deletion.
        WorkspaceGroup[] selected = _selectedGroups.Where(g => _allGroups.Any(x => x.Email.Equals(g.Email, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (selected.Length == 0) return;
        bool demo = DemoModeRuntime.IsActive;
        // Permission is checked only outside demo mode; a missing permission reports through the
        // status line rather than a dialog.
        if (!demo && !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange)) { BulkDeleteStatus = "You do not have permission to delete groups."; return; }

        IsDeletingGroups = true; BulkDeleteResults.Clear();
        try
        {
            if (!await operation.Await(DialogService.ConfirmHighImpactAsync(
                "Delete selected groups?", org.DisplayName,
                string.Join("\n", selected.Select(g => g.Email)),
                $"Permanently delete {selected.Length:N0} Google Groups and their membership/configuration. This deletes the groups themselves, not just selected members.",
                "Delete groups", demo ? "Demo Mode — changes are simulated." : "Check every group address. Existing archive destinations may become unavailable if their group is deleted."))) return;
            // Counters are captured by the callbacks below and feed both the progress text and the
            // final summary.
            int removed = 0, failed = 0, skipped = 0;
            await GroupBulkDeletion.RunAsync(
                selected.Select(g => g.Email),
                async email =>
                {
                    // Position is the number of finished groups plus one. For example, after 2
                    // deleted, 1 skipped and 0 failed out of 10, it reads "Deleting 4 / 10: …".
                    BulkDeleteStatus = $"Deleting {removed + failed + skipped + 1:N0} / {selected.Length:N0}: {email}";
                    if (demo)
                    {
                        DemoModeRuntime.EnsureOrganizationWriteAllowed();
                        DemoOrganizationState state = DemoModeRuntime.Current;
                        state.Groups.RemoveAll(g => g.Email.Equals(email, StringComparison.OrdinalIgnoreCase)); state.GroupMembers.Remove(email);
                        return new AdministrativeOperationResult(true, 0, "", "", "Demo deletion", "Demo");
                    }
                    // This lookup always finds a match because every email passed to the runner
                    // comes from selected.
                    var expected = selected.First(g => g.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    // The group is fetched by its Id so that a different group now holding the
                    // same address is not deleted.
                    var current = await operation.Await(_service.GetGroupAsync(org, expected.Id));
                    // When the lookup reports the group as already gone, that result is returned
                    // unchanged instead of issuing a delete.
                    if (GroupDeletionSafety.IsAlreadyDeleted(current.Result))
                        return current.Result;
                    // If the fetched group does not match the expected Id, the callback returns a
                    // failed result whose error says nothing was deleted.
                    if (!GroupDeletionSafety.MatchesVerifiedGroup(expected.Id, current.Group, current.Result.Success))
                        return new AdministrativeOperationResult(false, 0, "", "Group identity could not be verified. Nothing was deleted.", "", "Google Directory");
                    return await operation.Await(_service.DeleteGroupAsync(org, expected.Id));
                },
                () => { operation.ThrowIfStale(); if (!demo && !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange)) throw new UnauthorizedAccessException("Group permissions changed. Remaining deletions stopped."); },
                outcome =>
                {
                    // Skipped groups are also removed from the source list, so they disappear from
                    // the view like deleted ones.
                    if (outcome.Skipped)
                    {
                        skipped++;
                        _allGroups.RemoveAll(g => g.Email.Equals(outcome.Email, StringComparison.OrdinalIgnoreCase));
                        BulkDeleteResults.Add($"{outcome.Email} — Already deleted — skipped");
                    }
                    else if (outcome.Deleted) { removed++; _allGroups.RemoveAll(g => g.Email.Equals(outcome.Email, StringComparison.OrdinalIgnoreCase)); BulkDeleteResults.Add(outcome.Email + " — Deleted" + (demo ? " (simulated)" : "")); }
                    else { failed++; BulkDeleteResults.Add(outcome.Email + " — Failed: " + outcome.Error); }
                });
            // Failed groups were never removed from _allGroups, so after re-filtering they stay
            // visible for another attempt.
            BulkDeleteStatus = $"{removed:N0} deleted · {skipped:N0} already deleted — skipped · {failed:N0} failed. Failed groups remain available to select and retry.";
            ApplyFilter();
            SetGroupSelection([]);
        }
        catch (StaleOrganizationViewException) { BulkDeleteStatus = "Stopped because the organization changed. Completed deletions are retained."; }
        catch (Exception ex) { BulkDeleteStatus = "Bulk deletion stopped: " + ex.Message; }
        finally { IsDeletingGroups = false; if (operation.IsCurrent) ApplyFilter(); DeleteSelectedGroupsCommand.NotifyCanExecuteChanged(); }
    }

    [RelayCommand]
    private void ManageMembership() { if (SelectedGroup is not null) OpenMembershipAction?.Invoke(SelectedGroup.Email); }
    [RelayCommand]
    private void Back() => BackAction?.Invoke();
    public Action<string>? OpenMembershipAction { get; set; }
    public Action? BackAction { get; set; }

    /// <summary>
    /// Copies the popup values into the editor fields and then runs the normal save, so validation,
    /// permission and confirmation steps all still apply.
    /// </summary>
    public async Task ApplyPopupAsync(string email, string name, string description, bool create)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try { operation.ThrowIfStale(); Email = email; Name = name; Description = description; await operation.Await(SaveAsync(create)); }
        catch (StaleOrganizationViewException) { }
    }

    protected override bool UsesOrganizationScope => true;

    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        // Restores the view to its initial state; clearing SearchText re-runs ApplyFilter against
        // the now empty source list.
        _allGroups?.Clear();
        Groups?.Clear();
        OrganizationName = "";
        AvailabilityMessage = "";
        AvailabilityBackground = "#EFF6FF";
        AvailabilityBorder = "#B5D3F5";
        AvailabilityForeground = "#243044";
        Email = Name = Description = "";
        // The editor fields were already blanked on the line above because a null selection does
        // not clear them.
        SelectedGroup = null;
        IsBusy = false;
        TechnicalDetails = "";
        SearchText = "";
    }

    protected override void ResetOrganizationBusyState()
    {
        // Only the IsBusy flag is reset here; the bulk-deletion flag is left to the finally block
        // of DeleteSelectedGroups.
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
}

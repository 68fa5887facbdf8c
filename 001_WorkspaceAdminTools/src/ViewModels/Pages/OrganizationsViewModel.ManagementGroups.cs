/*
 * Saves, bulk-adds members to, and removes management groups (organizational-unit governance
 * records) for the selected organization, through either the demo-mode helpers or the cloud
 * organization licensing client. Cloud paths resolve the organization id first, write with an
 * upsert or delete, then reload OrganizationalUnits so the list matches the server. Progress and
 * failures go to OuStatus, most failures also raise a notification, and each finally clears
 * IsOuBusy and raises a change for CanEditOuGovernance so the edit controls re-enable. Free-text
 * email lists pass through ParseManagementGroupEmails before they are validated or stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a SaveOrganizationalUnitCommand property from this method for the view
    /// to bind to.
    /// </summary>
    [RelayCommand]
    public async Task SaveOrganizationalUnitAsync()
    {
        // A save already in progress makes this call return silently, so repeated clicks cannot
        // start overlapping writes.
        if (IsOuBusy) return;
        // Demo mode skips every check below, including the selection, client and tenant-member
        // checks, and hands the whole save to the demo helper.
        if (DemoModeRuntime.IsActive)
        {
            try { IsOuBusy = true; await DemoSaveManagementGroupAsync(); }
            catch (Exception exception) { OuStatus = "Management Group could not be saved: " + exception.Message; NotificationService.ShowError("Management Group could not be saved", exception.Message); }
            finally { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); }
            return;
        }
        if (SelectedOrganization is null) { OuStatus = "Management Group was not saved: Select an organization first."; NotificationService.ShowError("Management Group not saved", OuStatus); return; }
        if (_organizationLicensingClient is null) { OuStatus = "Management Group was not saved: Cloud organization services are unavailable."; NotificationService.ShowError("Management Group not saved", OuStatus); return; }
        var displayName = (OuDisplayName ?? string.Empty).Trim();
        // An empty name only sets the status text and raises no notification, unlike the two
        // checks above.
        if (displayName.Length == 0) { OuStatus = "Enter a Management Group name."; return; }
        // An existing group keeps its stored path, so changing the name does not move it; a new
        // group uses the trimmed name as its path, e.g. "  Finance " becomes "Finance".
        var path = SelectedOrganizationalUnit?.OrganizationalUnitPath ?? displayName;
        try
        {
            IsOuBusy = true; OuStatus = "Validating Management Group...";
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            var memberEmails = ParseManagementGroupEmails(OuMemberEmails);
            // This receives the edited group's id ("" for a new group) and the entered parent id;
            // any exception it throws ends the save through the catch below.
            ValidateManagementGroupParent(SelectedOrganizationalUnit?.ManagementGroupId ?? "", OuParentManagementGroupId);
            // Tenant users are fetched only when members were entered, so groups with no members
            // save without that lookup.
            if (memberEmails.Count > 0)
            {
                OuStatus = $"Validating {memberEmails.Count:N0} Management Group member(s) against the selected tenant...";
                var users = await _managementGroupUserAdminService.GetUsersAsync(SelectedOrganization!, OrganizationPermission.ManageOrganization, CancellationToken.None);
                var tenantEmails = users.Select(x => (x.Email ?? string.Empty).Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Unknown members are sorted so the error message lists them in a stable order.
                var unknown = memberEmails.Where(x => !tenantEmails.Contains(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                if (unknown.Length != 0)
                {
                    var message = "These members are not users in the selected tenant: " + string.Join(", ", unknown);
                    OuStatus = "Management Group was not saved. " + message;
                    NotificationService.ShowError("Management Group not saved", message);
                    // Returning here still runs the finally block, which clears the busy flag.
                    return;
                }
            }
            OuStatus = "Saving Management Group...";
            var governance = new CloudOrganizationalUnitGovernance { ManagementGroupId = SelectedOrganizationalUnit?.ManagementGroupId ?? "", OrganizationalUnitPath = path, DisplayName = displayName, ParentManagementGroupId = (OuParentManagementGroupId ?? "").Trim(), OwnerEmail = (OuOwnerEmail ?? "").Trim(), AdministratorEmails = ParseManagementGroupEmails(OuAdministratorEmails), MemberEmails = memberEmails, GoogleGroupEmails = ParseManagementGroupEmails(OuGoogleGroupEmails), DirectOnlyGoogleGroupEmails = ParseManagementGroupEmails(OuDirectOnlyGoogleGroupEmails), SyncToCore = OuSyncToCore };
            await _organizationLicensingClient.UpsertOrganizationalUnitGovernanceAsync(organizationId, governance);
            NotificationService.ShowSuccess("Management Group saved", displayName);
            await RefreshOrganizationalUnitsAsync();
            // The refresh rebuilds the list, so the saved group is selected again by path; if no
            // match is found the selection becomes null.
            SelectedOrganizationalUnit = OrganizationalUnits.FirstOrDefault(x => string.Equals(x.OrganizationalUnitPath, path, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) { OuStatus = "Management Group could not be saved: " + exception.Message; NotificationService.ShowError("Management Group could not be saved", exception.Message); }
        finally { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); }
    }

    /// <summary>
    /// The caller supplies a map from group path to the emails to add to that group; emails are
    /// only added, and none are removed from any group.
    /// </summary>
    public async Task ApplyManagementGroupMemberMovesAsync(IReadOnlyDictionary<string,List<string>> pendingMoves)
    {
        if (DemoModeRuntime.IsActive) { if (pendingMoves.Count > 0) try { await DemoApplyManagementGroupMovesAsync(pendingMoves); } catch (Exception exception) { OuStatus = "Management Group members could not be moved: " + exception.Message; NotificationService.ShowError("Management Group members not moved", exception.Message); } return; }
        // An empty map or a missing organization or client makes this return without any status
        // message.
        if (pendingMoves.Count == 0 || SelectedOrganization is null || _organizationLicensingClient is null) return;
        try
        {
            IsOuBusy = true; OuStatus = "Moving Management Group members...";
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            // All governance records are loaded once and changed in memory before each is written
            // back.
            var groups = (await _organizationLicensingClient.GetOrganizationalUnitGovernanceAsync(organizationId)).ToList();
            var movedCount = 0;
            foreach (var move in pendingMoves)
            {
                var group = groups.FirstOrDefault(x => string.Equals(x.OrganizationalUnitPath, move.Key, StringComparison.OrdinalIgnoreCase));
                // Keys that match no group path are skipped and add nothing to the count.
                if (group is null) continue;
                // Blank entries are dropped, the rest trimmed and deduplicated ignoring case, so
                // [" a@x ", "A@x", ""] yields just "a@x".
                foreach (var email in move.Value.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Only emails not already in the group count as moved.
                    if (!group.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase)) { group.MemberEmails.Add(email); movedCount++; }
                }
                // Every matched group is written back, even when none of its emails were new.
                await _organizationLicensingClient.UpsertOrganizationalUnitGovernanceAsync(organizationId, group, CancellationToken.None);
            }
            NotificationService.ShowSuccess("Management Group members moved", $"Moved {movedCount:N0} member(s).");
            await RefreshOrganizationalUnitsAsync();
        }
        catch (Exception exception) { OuStatus = "Management Group members could not be moved: " + exception.Message; NotificationService.ShowError("Management Group members not moved", exception.Message); }
        finally { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); }
    }

    [RelayCommand]
    private async Task DeleteOrganizationalUnitAsync()
    {
        if (DemoModeRuntime.IsActive) { if (SelectedOrganizationalUnit is null || IsOuBusy) return; try { IsOuBusy = true; await DemoDeleteManagementGroupAsync(); } catch (Exception exception) { OuStatus = "Management Group could not be removed: " + exception.Message; } finally { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); } return; }
        if (SelectedOrganizationalUnit is null || _organizationLicensingClient is null || IsOuBusy) return;
        // The path is captured before any await so the delete targets the group selected at the
        // moment of the click.
        var path = SelectedOrganizationalUnit.OrganizationalUnitPath;
        try
        {
            IsOuBusy = true;
            OuStatus = "Validating Management Group...";
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            await _organizationLicensingClient.DeleteOrganizationalUnitGovernanceAsync(organizationId, path);
            await RefreshOrganizationalUnitsAsync();
            // The selection is read after the first refresh; if it is null by then, the captured
            // path is shown instead.
            NotificationService.ShowSuccess("Management Group removed", SelectedOrganizationalUnit?.DisplayName ?? path);
            SelectedOrganizationalUnit = null;
            await RefreshOrganizationalUnitsAsync();
        }
        catch (Exception exception) { OuStatus = "Management Group could not be removed: " + exception.Message; }
        finally { IsOuBusy = false; OnPropertyChanged(nameof(CanEditOuGovernance)); }
    }

    private static List<string> ParseManagementGroupEmails(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new();
        return System.Text.RegularExpressions.Regex.Split(value, @"[,;\r\n]+").Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/*
 * Backs a page that deletes workspace groups in bulk. Rows come from two sources: LoadGroupsAsync
 * merges the active organization's group listing, and ImportCsvAsync verifies each parsed address
 * as a group, a user or neither. Both paths reuse an existing row for the same address, so
 * checkboxes and CSV marks survive a reload. A row can be chosen only when CanSelect is set, which
 * happens once a group ID has been confirmed, and DeleteSelected re-reads each chosen group before
 * deleting it. The load, import, details and delete paths each begin an organization view
 * operation, so work started for an organization that has since changed ends through
 * StaleOrganizationViewException. IsBusy keeps load, import and delete from overlapping.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public sealed partial class BulkGroupDeleteViewModel : ViewModelBase
    {
        /// <summary>
        /// One service instance per view model serves the listing, single-group lookups and
        /// deletions.
        /// </summary>
        private readonly GroupAdminService _groups=new GroupAdminService();
        public ObservableCollection<GroupDeletionRow> Rows { get; } = new();
        [ObservableProperty]private bool _isBusy;
        [ObservableProperty]private string _status="Load groups from your organization, or optionally import a CSV. Only verified groups can be deleted.";
        [ObservableProperty]private GroupDeletionRow? _selectedRow;
        /// <summary>
        /// Holds the ID of the organization whose listing last merged successfully. It is null
        /// before the first load and after a reset, which makes EnsureGroupsAsync reload.
        /// </summary>
        private Guid? _loadedOrganization;
        /// <summary>
        /// A row counts only when it is both checked and selectable. For example, with 5 rows of
        /// which 3 are checked and one of those is blocked, this reads "2 verified groups
        /// selected".
        /// </summary>
        public string SelectionSummary=>$"{Rows.Count(x=>x.IsSelected && x.CanSelect):N0} verified groups selected";

        /// <summary>
        /// Loads only when an organization is active and differs from the one already loaded, so
        /// returning to the page for the same organization keeps the current rows.
        /// </summary>
        public async Task EnsureGroupsAsync()
        {
            var organization=Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization?.Id;
            if(organization!=null && organization!=_loadedOrganization)
                await LoadGroupsAsync();
        }

        [RelayCommand]
        private async Task LoadGroupsAsync()
        {
            // A load, import or delete already in progress makes this call return without doing
            // anything.
            if(IsBusy) return;
            // The operation is begun before reading the organization, so later awaits can detect
            // that the organization changed in between.
            var operation=BeginOrganizationViewOperation();
            var org=Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
            // This returns before IsBusy is set, so nothing is left for the finally block to undo.
            if(org is null) return;
            IsBusy=true;
            try
            {
                Status="Loading current groups…";
                var result=await operation.Await(_groups.ListGroupsAsync(org,Services.Authorization.OrganizationPermission.GroupsView));
                // The service's error text becomes the exception message, which the catch below
                // shows in Status.
                if(!result.Result.Success) throw new InvalidOperationException(result.Result.StandardError);
                MergeDirectoryGroups(result.Groups);
                // This is recorded only after a successful merge, so a failed load is tried again
                // by the next EnsureGroupsAsync.
                _loadedOrganization=org.Id;
                Status=$"{result.Groups.Count:N0} current groups loaded. Existing checks and CSV entries were kept.";
            }
            catch(Services.Organizations.StaleOrganizationViewException) { return; }
            catch(Exception ex) { if(operation.IsCurrent) Status="Groups could not be loaded: "+ex.Message; }
            finally { if(operation.IsCurrent) IsBusy=false; OnPropertyChanged(nameof(SelectionSummary)); }
        }

        /// <summary>
        /// Matches each listed group to a row by group ID, when the listing has one, or else by
        /// case-insensitive email. A CSV row for the same address is therefore updated rather than
        /// duplicated. New rows forward every property change to SelectionSummary. Rows already
        /// marked "Deleted" keep their result and selectability, so a listing that still contains
        /// the group cannot re-enable it. A listed group with a blank ID becomes a blocked row.
        /// </summary>
        internal void MergeDirectoryGroups(System.Collections.Generic.IEnumerable<Models.Admin.WorkspaceGroup> groups)
        {
            foreach(var group in groups)
            {
                var row=Rows.FirstOrDefault(x=>
                    (x.GroupId==group.Id && !string.IsNullOrWhiteSpace(group.Id)) ||
                    x.Email.Equals(group.Email,StringComparison.OrdinalIgnoreCase));
                if(row is null)
                {
                    row=new GroupDeletionRow(group.Email);
                    Rows.Add(row);
                    row.PropertyChanged+=(_,_)=>OnPropertyChanged(nameof(SelectionSummary));
                }
                row.GroupId=group.Id;
                row.CanonicalEmail=group.Email;
                row.GroupName=group.Name;
                row.Description=group.Description;
                row.MemberCount=group.DirectMembersCount;
                row.Kind="Group";
                if(row.Result!="Deleted")
                {
                    row.CanSelect=!string.IsNullOrWhiteSpace(group.Id);
                    row.Result=row.CanSelect?"Verified group":"Blocked — group ID unavailable";
                }
            }
        }

        /// <summary>
        /// Reads the group again by its stored ID, refreshes the row through ApplyDetails, then
        /// shows the dialog. Only rows of Kind "Group" are handled. Errors appear in a dialog
        /// instead of Status, and a change of organization ends the call silently.
        /// </summary>
        public async Task ShowDetailsAsync(GroupDeletionRow row)
        {
            var operation=BeginOrganizationViewOperation();
            var organization=Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
            if(organization is null || row.Kind!="Group") return;
            try
            {
                var result=await operation.Await(_groups.GetGroupAsync(organization,row.GroupId));
                if(!result.Result.Success || result.Group is null)
                    throw new InvalidOperationException("Group details could not be verified.");
                row.ApplyDetails(result.Group);
                await operation.Await(DialogService.ShowAsync("Group details",
                    $"{result.Group.Name}\n{result.Group.Email}\n\nCurrent members: {result.Group.DirectMembersCount:N0}\n\n{result.Group.Description}"));
            }
            catch(Services.Organizations.StaleOrganizationViewException) { }
            catch(Exception ex) { await DialogService.ShowAsync("Group details unavailable",ex.Message); }
        }

        public Action? BackAction{get;set;}
        [RelayCommand]
        private void Back()=>BackAction?.Invoke();
        protected override bool UsesOrganizationScope=>true;
        /// <summary>
        /// Clears every row and the loaded-organization marker, so the next EnsureGroupsAsync
        /// reloads. IsBusy is forced false here because operations for the old organization skip
        /// that step in their finally blocks once IsCurrent is false.
        /// </summary>
        protected override void ResetOrganizationViewState()
        {
            base.ResetOrganizationViewState();
            Rows.Clear();
            _loadedOrganization=null;
            Status="Organization changed. Load groups or import a CSV.";
            IsBusy=false;
        }

        /// <summary>
        /// Verifies the parsed addresses one at a time. Each address reuses a matching row or adds
        /// a new one, and only newly added rows that verify as groups are checked automatically, so
        /// a row the user unchecked stays unchecked. When the group lookup fails, the address is
        /// looked up as a user, through the Google Directory API or through GAM depending on the
        /// connector type, and user accounts are blocked.
        /// </summary>
        public async Task ImportCsvAsync(string text)
        {
            if(IsBusy) return;
            var operation=BeginOrganizationViewOperation();
            var org=Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
            if(org is null) { Status="Select an organization first."; return; }
            IsBusy=true;
            try
            {
                var emails=GroupDeletionImport.Parse(text);
                var verified=0;
                foreach(var email in emails)
                {
                    // A change of organization stops the whole import before the next address is
                    // looked up.
                    operation.ThrowIfStale();
                    // The counter counts addresses started, for example "Verifying 3 of 10…".
                    Status=$"Verifying {++verified:N0} of {emails.Length:N0}…";
                    var row=Rows.FirstOrDefault(x=>x.Email.Equals(email,StringComparison.OrdinalIgnoreCase));
                    var added=row is null;
                    if(row is null)
                    {
                        row=new GroupDeletionRow(email);
                        Rows.Add(row);
                        row.PropertyChanged+=(_,_)=>OnPropertyChanged(nameof(SelectionSummary));
                    }
                    row.FromCsv=true;
                    try
                    {
                        var group=await operation.Await(_groups.GetGroupAsync(org,email));
                        if(group.Result.Success && group.Group is not null && !string.IsNullOrWhiteSpace(group.Group.Id))
                        {
                            row.GroupId=group.Group.Id;
                            row.CanonicalEmail=group.Group.Email;
                            row.Kind="Group";
                            row.CanSelect=true;
                            if(added) row.IsSelected=true;
                            row.GroupName=group.Group.Name;
                            row.Description=group.Group.Description;
                            row.MemberCount=group.Group.DirectMembersCount;
                            row.Result="Verified group";
                            // A verified group skips the user lookup below.
                            continue;
                        }
                        var isUser=false;
                        var notFound=false;
                        // Only this API path can set notFound, so GAM organizations never show
                        // "Not found", only "User" or "Unable to verify".
                        if(org.ConnectorType==Core.Connectors.ConnectorType.GoogleApi)
                        {
                            var user=await operation.Await(new Services.Connectors.GoogleDirectoryApiClient()
                                .SendAsync(org,System.Net.Http.HttpMethod.Get,"users/"+Uri.EscapeDataString(email),
                                "https://www.googleapis.com/auth/admin.directory.user"));
                            isUser=user.Result.Success;
                            notFound=user.Result.ExitCode==404;
                            // Only the status of the response is read, so it is disposed at once.
                            user.Response?.Dispose();
                        }
                        else isUser=(await operation.Await(new Services.Connectors.GamCommandRunner().RunAsync(org,new[]{"info","user",email}))).Success;
                        // "Not found" requires a 404 from both the group lookup and the user
                        // lookup; any other failure reads "Unable to verify".
                        row.Kind=isUser?"User":(group.Result.ExitCode==404 && notFound?"Not found":"Unable to verify");
                        row.Result=isUser?"Blocked — this is a user account":"Blocked — group verification did not succeed";
                    }
                    catch(Services.Organizations.StaleOrganizationViewException) { throw; }
                    catch(Exception ex) { row.Kind="Unable to verify"; row.Result="Blocked — "+ex.Message; }
                }
                // The counts cover all rows, including those merged from the listing, not just
                // this import.
                Status=$"{Rows.Count(x=>x.CanSelect):N0} verified groups · {Rows.Count(x=>!x.CanSelect):N0} blocked addresses. Review the checkboxes before deleting.";
            }
            catch(Services.Organizations.StaleOrganizationViewException) { return; }
            catch(Exception ex) { Status="Import failed: "+ex.Message; }
            finally { if(operation.IsCurrent) IsBusy=false; OnPropertyChanged(nameof(SelectionSummary)); }
        }
        [RelayCommand]
        private async Task DeleteSelected()
        {
            if(IsBusy) return;
            var operation=BeginOrganizationViewOperation();
            var org=Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
            if(org is null) return;
            var selected=Rows.Where(x=>x.CanSelect && x.IsSelected).ToArray();
            if(selected.Length==0) { Status="Select verified groups first."; return; }
            // Both permissions are required; lacking either one leaves everything unchanged.
            if(!OrganizationPermissionService.HasActivePermission(OrganizationPermission.BulkExecute)
               || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange))
            { Status="Bulk execution and group-change permissions are required."; return; }
            IsBusy=true;
            try
            {
                // Declining the confirmation returns, and the finally block still clears IsBusy.
                if(!await operation.Await(DialogService.ConfirmHighImpactAsync("Delete verified groups?",org.DisplayName,
                    string.Join("\n",selected.Select(x=>x.Email)),"Permanently delete these Google Groups and their memberships/configuration. User accounts will not be deleted.","Delete groups"))) return;
                int deleted=0,failed=0,skipped=0;
                foreach(var row in selected)
                {
                    operation.ThrowIfStale();
                    if(!OrganizationPermissionService.HasActivePermission(OrganizationPermission.BulkExecute)
                       || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GroupsChange))
                        throw new System.UnauthorizedAccessException("Permissions changed. Remaining deletions stopped.");
                    try
                    {
                        // Re-verify immediately before each destructive call. If another
                        // administrator already deleted the group, leave it unselected
                        // rather than converting the desired final state into a failure.
                        var current=await operation.Await(_groups.GetGroupAsync(org,row.GroupId));
                        if(GroupDeletionSafety.IsAlreadyDeleted(current.Result))
                        {
                            row.Result="Already deleted — skipped";
                            row.IsSelected=false;
                            row.CanSelect=false;
                            skipped++;
                            continue;
                        }
                        // The delete goes ahead only when the re-read result passes
                        // MatchesVerifiedGroup for the stored ID.
                        if(!GroupDeletionSafety.MatchesVerifiedGroup(row.GroupId,current.Group,current.Result.Success))
                        {
                            row.Result="Blocked — group could not be reverified";
                            failed++;
                            continue;
                        }
                        var result=await operation.Await(_groups.DeleteGroupAsync(org,row.GroupId));
                        // A delete call that reports the group as already gone counts as skipped,
                        // not as failed.
                        if(GroupDeletionSafety.IsAlreadyDeleted(result))
                        {
                            row.Result="Already deleted — skipped";
                            row.IsSelected=false;
                            row.CanSelect=false;
                            skipped++;
                            continue;
                        }
                        row.Result=result.Success?"Deleted":"Failed — "+result.StandardError;
                        // Deleted rows are unchecked and made unselectable, and their "Deleted"
                        // result also keeps MergeDirectoryGroups from re-enabling them.
                        if(result.Success) { deleted++; row.IsSelected=false; row.CanSelect=false; }
                        else failed++;
                    }
                    catch(Services.Organizations.StaleOrganizationViewException) { throw; }
                    catch(System.UnauthorizedAccessException) { throw; }
                    catch(Exception ex) { failed++; row.Result="Failed — "+ex.Message; }
                }
                // For example, with 4 groups selected, 2 deleted, 1 already gone and 1 rejected,
                // this reads "2 groups deleted · 1 already deleted — skipped · 1 failed or
                // blocked…".
                Status=$"{deleted:N0} groups deleted · {skipped:N0} already deleted — skipped · {failed:N0} failed or blocked. No user accounts were deleted.";
            }
            catch(Services.Organizations.StaleOrganizationViewException) { return; }
            catch(Exception ex) { Status="Stopped: "+ex.Message; }
            finally { if(operation.IsCurrent) IsBusy=false; OnPropertyChanged(nameof(SelectionSummary)); }
        }
    }
}

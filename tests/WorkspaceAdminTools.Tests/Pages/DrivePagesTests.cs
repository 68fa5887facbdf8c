/*
 * Tests the Drive explorer page. User-drive loading and quick find run in the second demo
 * organization. Shared Drive browsing, search, cancelling, trash and restore, drive create, rename
 * and delete, and permission editing run on scripted gam replies. OpenSharedDriveAsync is the
 * common start: it loads Shared Drives as Ann and opens the first, then hands back the desk for
 * the test to dispose. Assertions read the exact gam command lines the page issued, counts of
 * repeated reads that show a reload, and the newest administrative history row. Permission tests
 * work the real dialog from the shown view: they fill it once, then close it when a condition
 * holds.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Drive explorer's simulated branches stand only in the standalone Demo: a user drive opens in
// the second demo organization, whose GAM runner answers without the host, and Shared Drives are
// read and changed in a GAM organization through the sandbox's scripted gam. (Outside the demo a
// user's own drive is refused here: the sensitive-user check needs the maker's cloud.)
[Collection("Process state")]
public sealed class DrivePagesTests
{
    /// <summary>
    /// Ann owns every listed file, and Folder is the mime type of Protocols, the only row that is
    /// opened as a folder.
    /// </summary>
    private const string Ann = "ann@example.com", Folder = "application/vnd.google-apps.folder";
    /// <summary>
    /// Header shared by the file-list replies; the rows leave webViewLink empty.
    /// </summary>
    private const string Files = "id,name,mimeType,owners.0.emailAddress,modifiedTime,webViewLink,trashed";

    // Shared Drive "Clinical Programs" holds folder Protocols, Budget.xlsx and a trashed Old budget.xlsx;
    // Protocols holds Consent budget.pdf. Budget.xlsx is shared with a group and the domain.
    private static readonly (string, string)[] Replies =
    [
        ("print shareddrives", "id,name,createdTime,hidden\nSD1,Clinical Programs,2025-01-01T00:00:00Z,False"),
        ("'SD1' in parents", $"{Files}\nF1,Protocols,{Folder},{Ann},2025-01-01,,False\nD1,Budget.xlsx,text/csv,{Ann},2025-01-01,,False\nT1,Old budget.xlsx,text/csv,{Ann},2025-01-01,,True"),
        ("'F1' in parents", $"{Files}\nC1,Consent budget.pdf,application/pdf,{Ann},2025-01-01,,False"),
        ("print drivefileacls", "id,type,emailAddress,role,displayName\nP1,group,team@example.com,reader,Team\nP2,domain,example.com,reader,Example"),
    ];

    // Searches the Shared Drives as Ann (GAM browses a Shared Drive as a user) and opens the first.
    private static async Task<(DemoDesk, DriveExplorerViewModel)> OpenSharedDriveAsync()
    {
        // The same scripted replies answer repeated calls, so a second read returns the same rows
        // again.
        var desk = await DemoDesk.OpenGamAsync(Replies);
        // Shared Drive mode with Ann as the browsing user, since GAM browses a Shared Drive as a
        // user.
        var page = new DriveExplorerViewModel { Source = "Shared Drive", UserEmail = Ann };
        await desk.RunAsync(page.LoadSourceCommand);
        // The search found only SD1, which is selected before it is opened.
        page.SelectedSharedDrive = page.SharedDrives[0];
        await desk.RunAsync(page.OpenSharedDriveCommand);
        return (desk, page);
    }

    /// <summary>
    /// Counts the calls whose text contains the given part. A count of 2 after one action shows the
    /// page read again.
    /// </summary>
    private static int Calls(DemoDesk desk, string part) => desk.Machine.GamCalls.Count(c => c.Contains(part));

    // The item grid's selection, as the view hands it to the page.
    private static void Select(DriveExplorerViewModel page, string id) => page.SetSelectedItems(page.Items.Where(i => i.Id == id));

    [AvaloniaFact]
    public async Task Opening_a_user_drive_lists_its_root_folder()
    {
        // The second demo organization, whose simulated GAM answers without the host.
        using var desk = await DemoDesk.OpenAsync("demo2.example");
        var page = desk.Open<DriveExplorerViewModel>(desk.Main.ShowDriveCommand);
        // Owen's own drive, in the same organization.
        page.UserEmail = DemoDesk.User("owen.bennett", "demo2.example");

        await desk.RunAsync(page.LoadSourceCommand);

        // The drive opens at a "My Drive" breadcrumb; the demo's GAM lists nothing there, so the
        // status reports 0 items.
        Assert.Equal(["My Drive"], page.Breadcrumbs.Select(b => b.Name));
        Assert.Equal("0 item(s) in this folder.", page.StatusText);
        // No dialog or message was raised during the load.
        Assert.Empty(desk.Messages);
    }

    [AvaloniaFact]
    public async Task Quick_find_by_name_shows_the_owners_matching_files()
    {
        using var desk = await DemoDesk.OpenAsync("demo2.example");
        var page = desk.Open<DriveExplorerViewModel>(desk.Main.ShowDriveCommand);
        (page.QuickOwnerEmail, page.QuickFileName) = (DemoDesk.User("owen.bennett", "demo2.example"), "budget");

        // Owner and name are set together in the quick-find fields before the command runs.
        await desk.RunAsync(page.QuickFindCommand);

        // The simulated GAM of the in-app demo lists no files.
        Assert.Equal(["Quick Find results"], page.Breadcrumbs.Select(b => b.Name));
        // Quick find copies its owner into UserEmail and reports that nothing matched.
        Assert.Equal((page.QuickOwnerEmail, "No matching files found for that owner."), (page.UserEmail, page.StatusText));
    }

    [AvaloniaFact]
    public async Task Searching_shared_drives_lists_the_matching_drives()
    {
        // Two drives come back from gam, and the page filters them by the search text.
        using var desk = await DemoDesk.OpenGamAsync(("print shareddrives",
            "id,name,createdTime,hidden\nSD1,Clinical Programs,2025-01-01T00:00:00Z,False\nSD2,Finance,2025-01-01T00:00:00Z,False"));
        // The lower-case "clinical" matches "Clinical Programs" and not "Finance", so the match
        // ignores case.
        var page = new DriveExplorerViewModel { Source = "Shared Drive", SharedDriveSearch = "clinical" };

        await desk.RunAsync(page.LoadSourceCommand);

        Assert.Equal(["Clinical Programs"], page.SharedDrives.Select(d => d.Name));
        // The page stays on its search results until a drive is opened.
        Assert.True(page.IsShowingSharedDriveSearchResults);
    }

    [AvaloniaFact]
    public async Task Opening_the_selected_shared_drive_lists_its_root_folder()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        Assert.Equal(["Clinical Programs"], page.Breadcrumbs.Select(b => b.Name));
        // T1 is marked trashed and IncludeTrashed is off, so only two of the three rows are
        // listed.
        Assert.Equal(["Protocols", "Budget.xlsx"], page.Items.Select(i => i.Name));
        // The root listing runs as Ann and selects the Shared Drive by its id.
        Assert.Contains(desk.Machine.GamCalls, c => c.StartsWith($"user {Ann} print filelist select shareddriveid SD1 query"));
        // Opening a drive leaves the search results view.
        Assert.False(page.IsShowingSharedDriveSearchResults);
    }

    [AvaloniaFact]
    public async Task Results_returns_from_an_open_shared_drive_to_the_search_results()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        // Returns to the results without another read.
        page.ShowSharedDriveResultsCommand.Execute(null);

        // The count text reflects the single drive the search found.
        Assert.Equal((true, "1 Shared Drive(s)"), (page.IsShowingSharedDriveSearchResults, page.ResultCountText));
    }

    [AvaloniaFact]
    public async Task Opening_a_folder_lists_its_contents_under_a_new_breadcrumb()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // F1 is the Protocols folder; Select hands it over as the grid would.
        Select(page, "F1");

        await desk.RunAsync(page.OpenSelectedCommand);

        // The opened folder's name is appended to the trail after the drive's.
        Assert.Equal(["Clinical Programs", "Protocols"], page.Breadcrumbs.Select(b => b.Name));
        Assert.Equal(["Consent budget.pdf"], page.Items.Select(i => i.Name));
    }

    [AvaloniaFact]
    public async Task Choosing_an_earlier_breadcrumb_returns_to_that_folder()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        Select(page, "F1");
        await desk.RunAsync(page.OpenSelectedCommand);

        // Setting the root breadcrumb starts a load; the test waits for it through the trail
        // shrinking to one entry.
        page.CurrentBreadcrumb = page.Breadcrumbs[0];

        await desk.WaitUntilAsync(() => page.Breadcrumbs.Count == 1);
        // The root's two untrashed rows are listed again.
        Assert.Equal(["Protocols", "Budget.xlsx"], page.Items.Select(i => i.Name));
    }

    [AvaloniaFact]
    public async Task Refreshing_reads_the_folder_again()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        await desk.RunAsync(page.RefreshFolderCommand);

        // One read came from opening the drive and one from the refresh.
        Assert.Equal(2, Calls(desk, "'SD1' in parents"));
        // The refresh returns the same two untrashed rows.
        Assert.Equal(2, page.Items.Count);
    }

    [AvaloniaFact]
    public async Task Searching_the_folder_finds_matches_in_its_lower_levels()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // "budget" matches Budget.xlsx at the root and Consent budget.pdf inside Protocols; the
        // trashed Old budget.xlsx is not listed.
        page.ItemNameFilter = "budget";

        await desk.RunAsync(page.SearchItemsCommand);

        // Matches from lower levels are listed together with those at the root.
        Assert.Equal(["Budget.xlsx", "Consent budget.pdf"], page.Items.Select(i => i.Name));
        Assert.Equal("Found 2 matches in the current folder and lower levels.", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Clearing_the_search_shows_the_folder_again()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // A search is run first so there is something to clear.
        page.ItemNameFilter = "consent";
        await desk.RunAsync(page.SearchItemsCommand);

        // Clearing restores the folder's own listing and its count text without another search.
        page.ClearItemSearchCommand.Execute(null);

        Assert.Equal(["Protocols", "Budget.xlsx"], page.Items.Select(i => i.Name));
        Assert.Equal("2 item(s) in the current folder.", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Cancelling_a_running_search_stops_it_and_keeps_what_it_found()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // Each gam answer now takes a second, so the search is still listing when the cancel arrives.
        File.WriteAllText(Path.Combine(desk.Machine.GamFolder, "sleep"), "1");
        page.ItemNameFilter = "budget";
        // Started without awaiting, so the cancel arrives while the command is still running.
        var search = page.SearchItemsCommand.ExecuteAsync(null);
        // Waits until the page reports a running search before cancelling.
        await desk.WaitUntilAsync(() => page.IsSearchRunning);

        page.CancelSearchCommand.Execute(null);

        // RunAsync waits for the cancelled command to end while answering any dialogs.
        await desk.RunAsync(search);
        // The status reports the cancellation and the partial results kept, here zero, and the
        // running flag is cleared.
        Assert.Equal(("Search canceled. 0 partial result(s) were retained.", false), (page.StatusText, page.IsSearchRunning));
    }

    [AvaloniaFact]
    public async Task Switching_organization_again_after_a_search_was_left_resets_the_page()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // Slows every gam answer again, so the search is still running when the organization
        // changes.
        File.WriteAllText(Path.Combine(desk.Machine.GamFolder, "sleep"), "1");
        page.ItemNameFilter = "budget";
        var search = page.SearchItemsCommand.ExecuteAsync(null);
        await desk.WaitUntilAsync(() => page.IsSearchRunning);
        // Publishes a context holding a single GAM organization for the domain, through the same
        // step the program uses.
        Task Switch(string domain)
        {
            var organization = desk.Machine.GamOrganization(domain);
            return desk.RunAsync(AppState.PublishContextAsync(new() { Organizations = [organization], EnabledOrganizations = [organization], ConfiguredOrganizations = [organization], ActiveOrganization = organization }));
        }

        // The first switch happens while the search is still running.
        await Switch("other.example");
        // The abandoned search is allowed to end before the page is used again.
        await desk.RunAsync(search);
        // UserEmail is set after the search ended, so only the second switch can clear it.
        page.UserEmail = Ann;
        await Switch("third.example");

        // The second switch resets the page, emptying UserEmail.
        Assert.Equal("", page.UserEmail);
    }

    [AvaloniaFact]
    public async Task Trashing_the_selected_item_trashes_it_and_reloads_the_folder()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // D1 is Budget.xlsx in the drive's root.
        Select(page, "D1");

        await desk.RunAsync(page.TrashSelectedCommand);

        // Trashing is an update that sets trashed true on the file, run as Ann.
        Assert.Contains($"user {Ann} update drivefile D1 trashed true", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Trash Drive File", "D1", true), (record.Action, record.Target, record.Success));
        // The root was read a second time after trashing.
        Assert.Equal(2, Calls(desk, "'SD1' in parents"));
    }

    [AvaloniaFact]
    public async Task Restoring_a_trashed_item_takes_it_out_of_the_trash()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // With IncludeTrashed on and the folder read again, T1 is listed and can be selected.
        page.IncludeTrashed = true;
        await desk.RunAsync(page.RefreshFolderCommand);
        Select(page, "T1");

        await desk.RunAsync(page.RestoreSelectedCommand);

        // Restoring is the same update with trashed false.
        Assert.Contains($"user {Ann} update drivefile T1 trashed false", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Restore Drive File", "T1", true), (record.Action, record.Target, record.Success));
    }

    [AvaloniaFact]
    public async Task Creating_a_shared_drive_creates_it_and_searches_again()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // Name for the new drive.
        page.SharedDriveName = "Research";

        await desk.RunAsync(page.CreateSharedDriveCommand);

        Assert.Contains($"user {Ann} create shareddrive Research", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Create Shared Drive", "Research", true), (record.Action, record.Target, record.Success));
        // Shared Drives were listed a second time, so the search ran again after the drive was
        // created.
        Assert.Equal(2, Calls(desk, "print shareddrives"));
    }

    [AvaloniaFact]
    public async Task Renaming_the_selected_shared_drive_renames_it()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        // New name for SD1, the drive still selected after opening.
        page.SharedDriveName = "Clinical Research";

        await desk.RunAsync(page.RenameSharedDriveCommand);

        Assert.Contains($"user {Ann} update shareddrive SD1 name Clinical Research", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        // The history row keeps the old name as its target and the new name as its secondary
        // target.
        Assert.Equal(("Rename Shared Drive", "Clinical Programs", "Clinical Research"), (record.Action, record.Target, record.SecondaryTarget));
    }

    [AvaloniaFact]
    public async Task Deleting_the_selected_shared_drive_deletes_it()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        // Acts on SD1, the drive selected when it was opened.
        await desk.RunAsync(page.DeleteSharedDriveCommand);

        Assert.Contains($"user {Ann} delete shareddrive SD1", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Delete Shared Drive", "Clinical Programs", true), (record.Action, record.Target, record.Success));
        // The deleted drive is no longer selected.
        Assert.Null(page.SelectedSharedDrive);
    }

    // Selects Budget.xlsx, opens its permissions from the view's "Edit selected", does the
    // dialog's part once, and closes the dialog when `done` holds.
    private static async Task InPermissionsDialogAsync(DemoDesk desk, DriveExplorerViewModel page, Action<DrivePermissionsDialog> act, Func<bool> done)
    {
        // The view is shown so "Edit selected" can be clicked as the operator would click it.
        var view = desk.ShowView(page);
        Select(page, "D1");
        bool acted = false, closed = false;
        // AnswerDialogs calls this fill on every pass while the dialog is open. The first call
        // acts once, and later calls close the dialog as soon as done() holds.
        desk.Fill<DrivePermissionsDialog>(dialog =>
        {
            if (!acted) { acted = true; act(dialog); }
            else if (!closed && done()) { closed = true; dialog.Close(); }
        });
        // The click opens the permissions dialog for the selected item, D1.
        DemoDesk.Click(view, "Edit selected");
        // Waits for the close and for the page's follow-up work to finish.
        await desk.WaitUntilAsync(() => closed && !page.IsBusy);
    }

    private static void SelectPermission(DrivePermissionsDialog dialog, string id)
    {
        // Finds the grid by name and selects the entry with the given id from its items.
        var grid = dialog.FindControl<DataGrid>("PermissionsGrid")!;
        grid.SelectedItem = grid.ItemsSource!.Cast<WorkspaceDrivePermission>().Single(p => p.Id == id);
    }

    [AvaloniaFact]
    public async Task Editing_the_selected_item_shows_its_permissions_in_the_dialog()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        string[] shown = [];

        // done() always holds, so the dialog closes on the pass after the list is read.
        await InPermissionsDialogAsync(desk, page, dialog =>
            shown = dialog.FindControl<DataGrid>("PermissionsGrid")!.ItemsSource!.Cast<WorkspaceDrivePermission>().Select(p => p.Email).ToArray(), () => true);

        // Both ACL rows are shown in reply order: the group first, then the domain entry.
        Assert.Equal(["team@example.com", "example.com"], shown);
        Assert.Contains(desk.Machine.GamCalls, c => c.StartsWith($"user {Ann} print drivefileacls D1"));
    }

    [AvaloniaFact]
    public async Task Adding_a_permission_from_the_dialog_grants_it_and_reads_the_list_again()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        await InPermissionsDialogAsync(desk, page, dialog =>
        {
            var boxes = dialog.GetVisualDescendants().OfType<ComboBox>().ToList();
            // The combo boxes are told apart by their item source: one lists permission types,
            // another lists roles.
            boxes.First(b => b.ItemsSource == page.PermissionTypes).SelectedItem = "group";
            boxes.First(b => b.ItemsSource == page.Roles).SelectedItem = "writer";
            // The address box is the one with this watermark.
            dialog.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "name@example.com").Text = "hr@example.com";
            DemoDesk.Click(dialog, "Add permission");
        }, () => page.StatusText == "Permission added.");

        // The add command names the file, type, address and role in that order.
        Assert.Contains($"user {Ann} add drivefileacl D1 group hr@example.com role writer", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Add Drive Permission", "hr@example.com", true), (record.Action, record.SecondaryTarget, record.Success));
        // The ACL list was read again after the add.
        Assert.Equal(2, Calls(desk, "print drivefileacls"));
    }

    [AvaloniaFact]
    public async Task Changing_the_role_of_a_permission_from_the_dialog_updates_it()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        await InPermissionsDialogAsync(desk, page, dialog =>
        {
            SelectPermission(dialog, "P1");
            // Two boxes list the roles. The add test sets the first one, and this test sets the
            // last one for the role update.
            dialog.GetVisualDescendants().OfType<ComboBox>().Last(b => b.ItemsSource == page.Roles).SelectedItem = "commenter";
            DemoDesk.Click(dialog, "Update role");
        }, () => page.StatusText == "Permission updated.");

        // The update names the entry by its id, as "id:P1".
        Assert.Contains($"user {Ann} update drivefileacl D1 id:P1 role commenter", desk.Machine.GamCalls);
        // The secondary target joins the entry's address and its new role.
        Assert.Equal("team@example.com=commenter", (await DemoDesk.LastHistoryAsync()).SecondaryTarget);
    }

    [AvaloniaFact]
    public async Task Removing_a_permission_from_the_dialog_removes_it()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        await InPermissionsDialogAsync(desk, page, dialog =>
        {
            SelectPermission(dialog, "P1");
            DemoDesk.Click(dialog, "Remove permission");
        }, () => page.StatusText == "Permission removed.");

        // The delete names the entry by id, just as the update does.
        Assert.Contains($"user {Ann} delete drivefileacl D1 id:P1", desk.Machine.GamCalls);
        var record = await DemoDesk.LastHistoryAsync();
        // The history row keeps the removed entry's address, not its id.
        Assert.Equal(("Remove Drive Permission", "team@example.com", true), (record.Action, record.SecondaryTarget, record.Success));
    }

    [AvaloniaFact]
    public async Task Setting_an_item_to_restricted_removes_its_domain_and_anyone_permissions()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;

        // The dialog closes once any delete has been issued and the page is idle.
        await InPermissionsDialogAsync(desk, page, dialog => DemoDesk.Click(dialog, "Set selected item to Restricted"),
            () => Calls(desk, "delete drivefileacl") > 0 && !page.IsBusy);

        // Only P2, the domain entry, is deleted; the group entry P1 is kept.
        Assert.Equal([$"user {Ann} delete drivefileacl D1 id:P2"], desk.Machine.GamCalls.Where(c => c.Contains("delete drivefileacl")));
        var record = await DemoDesk.LastHistoryAsync();
        // The history row records the restriction as a single action.
        Assert.Equal(("Restrict Drive Sharing", true), (record.Action, record.Success));
    }

    [AvaloniaFact]
    public async Task The_drive_explorer_opens_in_its_view()
    {
        using var desk = await DemoDesk.OpenAsync();

        // The demo shell's Drive page builds, loads and binds with no logged fault.
        Assert.Empty(desk.ShowInViews(desk.Main.ShowDriveCommand));
    }

    [AvaloniaFact]
    public async Task Picking_an_earlier_folder_in_the_folder_box_trims_the_trail()
    {
        var (desk, page) = await OpenSharedDriveAsync();
        using var _ = desk;
        Select(page, "F1");
        await desk.RunAsync(page.OpenSelectedCommand);
        // The folder box is the combo box whose items are the breadcrumbs.
        var box = desk.ShowView(page).GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == page.Breadcrumbs);
        // With the user filter emptied the folder load ends without yielding, as the Demo's loads do.
        page.UserEmail = string.Empty;

        // Choosing index 0 through the control starts the move back to the root.
        box.SelectedIndex = 0;

        await desk.WaitUntilAsync(() => page.Breadcrumbs.Count == 1);
        // The box's selection follows the trimmed trail and points at the remaining root entry.
        Assert.Same(page.Breadcrumbs[0], box.SelectedItem);
    }
}

/*
 * Tests the Organizations page view model and its views. The data comes from stored organization
 * profiles, demo management groups and the shell's navigation. Tests without demo mode seed
 * OrganizationProfileService with profiles from two builders, wait for the page's first load, then
 * call page methods or commands and read the store back. Demo tests either start DemoModeRuntime
 * directly or open a DemoDesk, which supplies the main view model, navigation and shown views. UI
 * tests click buttons by caption and pump Dispatcher.UIThread until an owned dialog window
 * appears.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The organization store lives in the application data folder, the history ledger needs the OS
// keychain and demo mode is process-wide: each test runs alone in a Sandbox of its own.
[Collection("Process state")]
public sealed class OrganizationsPageTests : IDisposable
{
    /// <summary>
    /// Each test gets its own Sandbox, which Dispose tears down when the test ends.
    /// </summary>
    private readonly Sandbox _sandbox = new();

    // The application data folder is only used once it exists.
    public OrganizationsPageTests() => Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);

    public void Dispose() => _sandbox.Dispose();

    private static OrganizationProfile GoogleApiOrganization(string name, string domain, bool enabled = true) => new()
    {
        Name = name,
        Domain = domain,
        ConnectorType = ConnectorType.GoogleApi,
        IsEnabled = enabled,
        GoogleApi = new GoogleApiConnectorSettings { PrimaryServiceAccountPath = "/keys/primary.json", AdministratorEmail = "admin@" + domain }
    };

    /// <summary>
    /// The executable path points at a file that does not exist, which is what makes this profile's
    /// diagnostics fail.
    /// </summary>
    private static OrganizationProfile GamOrganization(string name, string domain) => new()
    {
        Name = name,
        Domain = domain,
        ConnectorType = ConnectorType.Gam,
        IsEnabled = true,
        Gam = new GamConnectorSettings { ExecutablePath = "/nonexistent/gam", Section = "default" }
    };

    // The parameterless page loads the store once on construction; tests wait for that load.
    private static async Task<OrganizationsViewModel> LoadedPageAsync()
    {
        var page = new OrganizationsViewModel();
        while (page.IsBusy) await Task.Delay(10);
        // RefreshAsync runs once more after the constructor's load settles, so each test starts
        // from a completed load.
        await page.RefreshAsync();
        return page;
    }

    [AvaloniaFact]
    public async Task Lists_stored_organizations_with_enabled_and_disabled_counts()
    {
        var store = new OrganizationProfileService();
        await store.AddAsync(GoogleApiOrganization("North", "north.example"));
        await store.AddAsync(GoogleApiOrganization("South", "south.example", enabled: false));

        var page = await LoadedPageAsync();

        // Disabled organizations are listed too: two are stored, one enabled and one disabled,
        // giving counts of 1 and 1.
        Assert.Equal(2, page.Organizations.Count);
        Assert.Equal(1, page.EnabledOrganizationCount);
        Assert.Equal(1, page.DisabledOrganizationCount);
    }

    [AvaloniaFact]
    public async Task A_new_management_group_s_parent_is_picked_by_the_name_the_grid_shows()
    {
        using var desk = await DemoDesk.OpenAsync();
        // The page is opened through the main view model's command, the way the shell navigates to
        // it.
        var page = desk.Open<OrganizationsViewModel>(desk.Main.ShowOrganizationManagementGroupsCommand);
        // Groups load asynchronously, so the test waits until at least one exists to use as the
        // parent.
        await desk.WaitUntilAsync(() => page.OrganizationalUnits.Count > 0);
        var parent = page.OrganizationalUnits.First();
        var view = desk.ShowView(page);

        DemoDesk.Click(view, "Add Management Group");
        var owner = (Window)TopLevel.GetTopLevel(view)!;
        // The editor opens asynchronously. The loop runs pending UI jobs and waits 10 ms, up to
        // 100 times, until the owner has a dialog.
        for (var i = 0; i < 100 && owner.OwnedWindows.Count == 0; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        var editor = owner.OwnedWindows.Single();
        // The combo box lists display names, so picking by name must map back to the group's id on
        // the page.
        editor.GetVisualDescendants().OfType<ComboBox>().Single().SelectedItem = parent.DisplayName;

        Assert.Equal(parent.ManagementGroupId, page.OuParentManagementGroupId);
        editor.Close();
    }

    [AvaloniaFact]
    public async Task The_page_shows_the_organizations_in_its_grid()
    {
        await new OrganizationProfileService().AddAsync(GoogleApiOrganization("North", "north.example"));
        var page = await LoadedPageAsync();
        // The view is built directly with the page as DataContext and shown in a window, so its
        // bindings are live.
        var view = new WorkspaceAdminTools.Views.Pages.OrganizationsView { DataContext = page };
        var window = new Window { Content = view };
        window.Show();

        var grid = view.FindControl<DataGrid>("OrganizationsGrid")!;

        Assert.Same(page.Organizations, grid.ItemsSource);
        // Once the page has loaded, its first organization is already selected in the grid.
        Assert.Same(page.Organizations[0], grid.SelectedItem);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Adds_a_Google_API_and_a_GAM_organization()
    {
        var page = await LoadedPageAsync();

        // Configuring profiles that are not yet stored adds them, one of each connector type.
        await page.ConfigureOrganizationAsync(GoogleApiOrganization("North", "north.example"));
        await page.ConfigureOrganizationAsync(GamOrganization("Tools", "tools.example"));

        var stored = (await new OrganizationProfileService().LoadAsync()).Organizations;
        // Each check reads a setting that only its own connector type carries, proving both were
        // stored in full.
        Assert.Equal("admin@north.example", stored.Single(o => o.Domain == "north.example").GoogleApi.AdministratorEmail);
        Assert.Equal("/nonexistent/gam", stored.Single(o => o.Domain == "tools.example").Gam.ExecutablePath);
        Assert.Equal(2, page.Organizations.Count);
    }

    [AvaloniaFact]
    public async Task Adding_an_invalid_organization_is_refused()
    {
        var page = await LoadedPageAsync();
        var invalid = GoogleApiOrganization("North", "north.example");
        // A blank administrator email makes the profile invalid.
        invalid.GoogleApi.AdministratorEmail = "";

        // ThrowsAnyAsync accepts any exception type, and the empty store afterwards shows nothing
        // was written before the refusal.
        await Assert.ThrowsAnyAsync<Exception>(() => page.AddOrganizationAsync(invalid));
        Assert.Empty((await new OrganizationProfileService().LoadAsync()).Organizations);
    }

    [AvaloniaFact]
    public async Task Edits_an_organization_in_place()
    {
        var store = new OrganizationProfileService();
        var original = GoogleApiOrganization("North", "north.example");
        await store.AddAsync(original);
        var page = await LoadedPageAsync();

        var edited = GamOrganization("North Renamed", "north.example");
        // The update is made by the original id with a profile of another connector type. The
        // single entry afterwards shows it replaced the profile instead of adding one.
        await page.UpdateOrganizationAsync(original.Id, edited);

        var stored = Assert.Single((await store.LoadAsync()).Organizations);
        Assert.Equal("North Renamed", stored.Name);
        Assert.Equal(ConnectorType.Gam, stored.ConnectorType);
    }

    [AvaloniaFact]
    public async Task Disables_the_selected_organization()
    {
        await new OrganizationProfileService().AddAsync(GoogleApiOrganization("North", "north.example"));
        var page = await LoadedPageAsync();
        page.SelectedOrganization = page.Organizations.Single();

        // The only stored organization starts enabled, so the toggle disables it.
        await page.ToggleSelectedOrganizationCommand.ExecuteAsync(null);

        Assert.False(Assert.Single((await new OrganizationProfileService().LoadAsync()).Organizations).IsEnabled);
    }

    [AvaloniaFact]
    public async Task Sets_the_default_source_and_destination()
    {
        var store = new OrganizationProfileService();
        await store.AddAsync(GoogleApiOrganization("North", "north.example"));
        await store.AddAsync(GoogleApiOrganization("South", "south.example"));
        var page = await LoadedPageAsync();
        var north = page.Organizations.Single(o => o.Domain == "north.example");
        var south = page.Organizations.Single(o => o.Domain == "south.example");

        page.SelectedOrganization = north;
        await page.SetSelectedAsDefaultSourceCommand.ExecuteAsync(null);
        page.SelectedOrganization = south;
        await page.SetSelectedAsDefaultDestinationCommand.ExecuteAsync(null);

        var document = await store.LoadAsync();
        // The store keeps the default ids as strings, so the Guid values are compared through
        // ToString.
        Assert.Equal(north.Id.ToString(), document.DefaultSourceOrganizationId);
        Assert.Equal(south.Id.ToString(), document.DefaultDestinationOrganizationId);
    }

    [AvaloniaFact]
    public async Task Diagnostics_report_a_GAM_organization_whose_tool_is_missing()
    {
        var page = await LoadedPageAsync();

        // The GAM executable is missing, so the test reports failure and lists at least one Failed
        // diagnostic.
        var passed = await page.TestOrganizationAsync(GamOrganization("Tools", "tools.example"));

        Assert.False(passed);
        Assert.Contains(page.DiagnosticResults, result => result.Status == WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Failed);
    }

    [AvaloniaFact]
    public async Task A_test_still_running_when_another_organization_is_selected_leaves_that_organization_s_status_alone()
    {
        await new OrganizationProfileService().AddAsync(GoogleApiOrganization("North", "north.example"));
        await new OrganizationProfileService().AddAsync(GamOrganization("Tools", "tools.example"));
        var page = await LoadedPageAsync();
        page.SelectedOrganization = page.Organizations.Single(o => o.Domain == "tools.example");

        // The command is started but not awaited, so the selection moves while the test runs.
        // North was never tested, so its status must stay at the defaults.
        var test = page.TestSelectedOrganizationCommand.ExecuteAsync(null);
        page.SelectedOrganization = page.Organizations.Single(o => o.Domain == "north.example");
        await test;

        Assert.Equal("Not tested", page.ConnectionStatus);
        Assert.Equal("Never", page.LastTested);
    }

    [AvaloniaFact]
    public async Task Only_an_owner_may_delete_or_repair_an_organization()
    {
        await new OrganizationProfileService().AddAsync(GoogleApiOrganization("North", "north.example"));
        var page = await LoadedPageAsync();
        page.SelectedOrganization = page.Organizations.Single();

        // Both owner-only actions throw here, and the profile is still stored afterwards, so the
        // refused delete removed nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => page.DeleteOrganizationPermanentlyAsync(page.SelectedOrganization, "north.example"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => page.RepairSelectedOrganizationProvisioningAsync());
        Assert.Single((await new OrganizationProfileService().LoadAsync()).Organizations);
    }

    [AvaloniaFact]
    public void Google_API_setup_help_lists_the_scopes_of_the_organization()
    {
        var organization = GoogleApiOrganization("North", "north.example");

        // The dialog is built without being shown. Its scopes box must match the catalog's
        // comma-separated primary scopes for the same settings.
        var dialog = new GoogleApiSetupHelpDialog(organization);

        Assert.Equal(
            GoogleWorkspaceScopeCatalog.GetPrimaryScopesCommaSeparated(organization.GoogleApi),
            dialog.FindControl<TextBox>("PrimaryScopesTextBox")!.Text);
    }

    [AvaloniaFact]
    public async Task Saves_a_management_group_in_demo_mode()
    {
        DemoModeRuntime.Start("Owner", "demo.example");
        var page = new OrganizationsViewModel();
        while (page.IsBusy) await Task.Delay(10);
        // The editor is opened for a new group first, and only then given a name.
        page.NewOrganizationalUnitCommand.Execute(null);
        page.OuDisplayName = "Finance";

        await page.SaveOrganizationalUnitCommand.ExecuteAsync(null);

        // The saved group must appear both in the demo runtime and in the page's grid.
        Assert.Contains(DemoModeRuntime.Current.ManagementGroups, group => group.DisplayName == "Finance");
        Assert.Contains(page.OrganizationalUnits, group => group.DisplayName == "Finance");
    }

    [AvaloniaFact]
    public async Task A_management_group_carries_its_name_when_a_refresh_adds_it_to_the_grid()
    {
        DemoModeRuntime.Start("Owner", "demo.example");
        var page = new OrganizationsViewModel();
        while (page.IsBusy) await Task.Delay(10);
        page.NewOrganizationalUnitCommand.Execute(null);
        page.OuDisplayName = "Zeta Verify";
        // The grid reads a row's name only when the row is built, so it must be set by then.
        var added = new List<(string Name, string Shown)>();
        // Each item added to the grid collection is recorded with its name and hierarchy text as
        // they stand at the moment it is added.
        page.OrganizationalUnits.CollectionChanged += (_, e) =>
            added.AddRange(e.NewItems?.Cast<CloudOrganizationalUnitGovernance>().Select(group => (group.DisplayName, group.HierarchyDisplay)) ?? []);

        await page.SaveOrganizationalUnitCommand.ExecuteAsync(null);

        Assert.Contains(added, row => row.Name == "Zeta Verify");
        // Every row added during the save must already show its name as its hierarchy text.
        Assert.All(added, row => Assert.Equal(row.Name, row.Shown));
    }

    [AvaloniaFact]
    public async Task Editing_a_management_group_in_place_updates_its_head_sync_and_childrens_parent_cells()
    {
        DemoModeRuntime.Start("Owner", "demo.example");
        var page = new OrganizationsViewModel();
        while (page.IsBusy) await Task.Delay(10);
        await page.RefreshOrganizationalUnitsCommand.ExecuteAsync(null);
        // A parent is any group that another group names as its parent, so the chosen group has at
        // least one child.
        var parent = page.OrganizationalUnits.First(group => page.OrganizationalUnits.Any(child => child.ParentManagementGroupId == group.ManagementGroupId));
        var child = page.OrganizationalUnits.First(group => group.ParentManagementGroupId == parent.ManagementGroupId);
        page.SelectedOrganizationalUnit = parent;
        page.OuDisplayName = parent.DisplayName + " Desk";
        page.OuOwnerEmail = "someone.else@demo.example";
        // The sync flag is flipped so the save changes it whatever its starting value.
        page.OuSyncToCore = !parent.SyncToCore;
        // The grid keeps the rows it built for these objects and reads their cells again only when told.
        var told = new List<string?>();
        parent.PropertyChanged += (_, e) => told.Add("parent." + e.PropertyName);
        child.PropertyChanged += (_, e) => told.Add("child." + e.PropertyName);

        await page.SaveOrganizationalUnitCommand.ExecuteAsync(null);

        // The same object stays in the grid, so the edit was applied in place, and the change
        // events checked below are how rows built for these objects learn of it.
        Assert.Contains(parent, page.OrganizationalUnits);
        Assert.Equal(parent.DisplayName, child.ParentDisplayName);
        Assert.Contains("parent." + nameof(parent.OwnerEmail), told);
        Assert.Contains("parent." + nameof(parent.SyncToCore), told);
        Assert.Contains("child." + nameof(child.ParentDisplayName), told);
    }

    [AvaloniaFact]
    public async Task Disable_for_all_shows_the_refused_cloud_request_on_the_page()
    {
        using var desk = await DemoDesk.OpenAsync();
        // DemoDesk runs in demo mode, where the cloud refuses real requests. The refusal must
        // appear in the page's status text instead of being lost.
        var page = desk.Open<OrganizationsViewModel>(desk.Main.ShowOrganizationsCommand);

        await desk.RunAsync(page.ToggleSelectedOrganizationCommand);

        Assert.Contains("Real WAT cloud requests are disabled", page.StatusText);
    }

    [AvaloniaFact]
    public async Task A_management_group_removed_in_demo_mode_leaves_the_grid_at_once()
    {
        DemoModeRuntime.Start("Owner", "demo.example");
        var page = new OrganizationsViewModel();
        while (page.IsBusy) await Task.Delay(10);
        await page.RefreshOrganizationalUnitsCommand.ExecuteAsync(null);
        page.SelectedOrganizationalUnit = page.OrganizationalUnits.First();
        var removed = page.SelectedOrganizationalUnit.ManagementGroupId;

        await page.DeleteOrganizationalUnitCommand.ExecuteAsync(null);

        Assert.DoesNotContain(page.OrganizationalUnits, group => group.ManagementGroupId == removed);
    }

    [AvaloniaFact]
    public async Task A_section_opened_from_the_shell_selects_the_organization_in_the_page_s_own_list()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<OrganizationsViewModel>(desk.Main.ShowOrganizationProfileCommand);
        await desk.WaitUntilAsync(() => !page.IsBusy);
        // The Demo edition's page lists its own copies of the simulated organizations.
        page.Organizations.Add(desk.Main.SelectedOrganization!.Clone());
        // As the shell's content host: a new view for each navigation.
        var window = new Window { Content = new ContentControl { ContentTemplate = new ViewLocator(), [!ContentControl.ContentProperty] = new Binding("Navigation.CurrentPage") { Source = desk.Main } } };
        window.Show();

        // Navigating to management groups through the shell is what must make the page select the
        // organization in its own list.
        await desk.RunAsync(desk.Main.ShowOrganizationManagementGroupsCommand);

        Assert.Same(page.Organizations.Single(), page.SelectedOrganization);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Setting_up_an_unassigned_account_as_a_Freelancer_opens_its_editor_filled()
    {
        using var desk = await DemoDesk.OpenAsync();
        var users = desk.Open<UsersViewModel>(desk.Main.ShowUsersCommand);
        await desk.WaitUntilAsync(() => users.UnassignedUsers.Count > 0);
        // The chosen account is kept so the editor's fields can be compared with it.
        var account = users.SelectedUnassignedUser = users.UnassignedUsers.First();

        users.StartUnassignedFreelancerSetupCommand.Execute(null);
        // The setup command navigates away from Users, so the Organizations page is taken from the
        // navigation's current page.
        var page = Assert.IsType<OrganizationsViewModel>(desk.Main.Navigation.CurrentPage);
        await desk.WaitUntilAsync(() => page.IsFreelancerEditorOpen);
        desk.ShowView(page);

        Assert.Equal(account.Email, page.FreelancerEmail);
        Assert.Equal(account.DisplayName, page.FreelancerDisplayName);
    }

    [AvaloniaFact]
    public async Task Saving_a_Core_automation_policy_reaches_the_cloud()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<OrganizationsViewModel>(desk.Main.ShowOrganizationCoreAutomationCommand);
        // A policy built in the test is enough, since the save is refused in demo mode. The status
        // joins a fixed prefix with the refusal message.
        page.SelectedCoreAutomationPolicy = new CloudCoreAutomationPolicy("GroupMemberAdd", CloudCoreAutomationMode.Automatic, 1);

        await desk.RunAsync(page.SaveCoreAutomationPolicyCommand);

        Assert.Equal("Could not save automation availability: Real WAT cloud requests are disabled while Demo Mode is active.", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Edit_email_templates_asks_the_cloud_for_the_templates()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<OrganizationsViewModel>(desk.Main.ShowOrganizationNotificationsCommand);
        var view = desk.ShowView(page);

        DemoDesk.Click(view, "Edit email templates");
        var owner = (Window)TopLevel.GetTopLevel(view)!;
        // The same polling as above waits for the templates dialog to open.
        for (var i = 0; i < 100 && owner.OwnedWindows.Count == 0; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }

        // The refusal must be shown as text inside the dialog, not only reported elsewhere.
        var texts = owner.OwnedWindows.Single().GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
        Assert.Contains("Real WAT cloud requests are disabled while Demo Mode is active.", texts);
    }

    [AvaloniaFact]
    public async Task A_sending_user_saved_in_the_Demo_shows_on_the_notifications_page()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<OrganizationsViewModel>(desk.Main.ShowOrganizationNotificationsCommand);
        var view = desk.ShowView(page);
        // The test waits until the page has loaded a notification address before saving.
        await desk.WaitUntilAsync(() => page.NotificationAddress != "");

        // As the Send-As dialog's Save does.
        page.NotificationSendingUser = "olivia.chen@demo.example";
        await desk.RunAsync(page.SaveNotificationSendAsFromEditorAsync());

        // The saved user must show in the rendered view's text, not only in the view model.
        Assert.Contains("Sending user: olivia.chen@demo.example", view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task An_edit_the_store_refuses_keeps_the_dialog_open_with_the_reason()
    {
        await new OrganizationProfileService().AddAsync(GoogleApiOrganization("North", "north.example"));
        var page = await LoadedPageAsync();
        var view = new WorkspaceAdminTools.Views.Pages.OrganizationsView { DataContext = page };
        var window = new Window { Content = view };
        window.Show();

        DemoDesk.Click(view, "Edit");
        for (var i = 0; i < 100 && window.OwnedWindows.Count == 0; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        var dialog = window.OwnedWindows.Single();
        // The name box is found by its current text, North, and cleared, which the store refuses.
        dialog.GetVisualDescendants().OfType<TextBox>().First(box => box.Text == "North").Text = "";
        DemoDesk.Click(dialog, "Save Changes");
        // Twenty rounds of UI jobs give the save time to run and be refused.
        for (var i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }

        // The dialog stays open and shows the store's reason in a visible text block.
        Assert.True(dialog.IsVisible);
        Assert.Contains(dialog.GetVisualDescendants().OfType<SelectableTextBlock>(), text => text.IsVisible && text.Text == "Organization name is required.");
        window.Close();
    }
}

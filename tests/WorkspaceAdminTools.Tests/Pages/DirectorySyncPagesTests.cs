/*
 * Drives each Directory Sync page model directly, without the shell. Licence-gated actions are
 * configured to be refused, and the tests check what those actions leave behind. Sorting,
 * selection, direction swap, history, settings and view building are checked on rows or records
 * the tests put in place. SessionWithoutLicence sets three process-wide gates and returns a probe
 * for the organization last asked about. ShowComparison pushes rows through the page's private
 * SetPreviewItems by reflection. Each test gets a new Sandbox, and Dispose clears both Directory
 * Sync gates before removing it.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Core.Compare;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Directory Sync outside the standalone Demo: the gates are process-wide and the history and
// organization store live in the application data folder, so each test runs in a Sandbox and the
// gates are cleared afterwards. No stand-in grants the Directory Sync licence: the connector jobs
// are tested where the licence gate refuses them.
[Collection("Process state")]
public sealed class DirectorySyncPagesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test writes into its own sandbox.
    /// </summary>
    private readonly Sandbox _machine = new();

    /// <summary>
    /// Each test starts with a config folder already present under the sandbox root.
    /// </summary>
    public DirectorySyncPagesTests() => Directory.CreateDirectory(Path.Combine(_machine.Root, "config"));

    public void Dispose()
    {
        // Both gates are process-wide, so they are cleared before another test in the collection
        // configures its own.
        DirectorySyncRuntimeGate.Clear();
        DirectorySyncOrganizationLicenseGate.Clear();
        _machine.Dispose();
    }

    /// <summary>
    /// The domain comes from the name, so "Northwind" gives "northwind.example". A new Guid per
    /// call keeps two profiles with the same name distinct.
    /// </summary>
    private static OrganizationProfile Organization(string name) =>
        new() { Id = Guid.NewGuid(), Name = name, Domain = name.ToLowerInvariant() + ".example", IsEnabled = true };

    // A signed-in session whose organizations have no usable Directory Sync add-on; answers the
    // organization whose licence was last asked for.
    private static Func<OrganizationProfile?> SessionWithoutLicence()
    {
        // Opens the runtime gate and sets the authorization guard to return null for any pair of
        // arguments.
        DirectorySyncRuntimeGate.Configure(() => true);
        OrganizationExecutionAuthorizationGuard.Configure((_, _) => null);
        OrganizationProfile? asked = null;
        // The first delegate takes no argument and the second is asked about a given organization.
        // Both return null, and the second records its target in asked.
        DirectorySyncOrganizationLicenseGate.Configure(
            () => Task.FromResult<CloudOrganizationEntitlement?>(null),
            target => { asked = target; return Task.FromResult<CloudOrganizationEntitlement?>(null); });
        // The closure reads asked when called, so it reports the organization queried by the
        // command that ran after setup.
        return () => asked;
    }

    /// <summary>
    /// Two new organizations, so every page starts with a source and a destination already chosen.
    /// </summary>
    private static CompareViewModel ComparePage() =>
        new() { SelectedSourceOrganization = Organization("Source"), SelectedDestinationOrganization = Organization("Destination") };

    // A comparison needs licensed connectors, so the rows it yields are handed to the page the way
    // the comparison hands them (its own SetPreviewItems).
    private static void ShowComparison(CompareViewModel page, params (SyncAction Action, string Name)[] rows) =>
        typeof(CompareViewModel).GetMethod("SetPreviewItems", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page,
        [
            rows.Select(row => new SyncPreviewItem
            {
                Action = row.Action,
                SourceUser = new DirectoryUser { DisplayName = row.Name, Email = row.Name.Replace(' ', '.').ToLowerInvariant() + "@source.example" },
                IsSelected = row.Action is SyncAction.Create or SyncAction.Update
            }).ToList()
        ]);

    [AvaloniaFact]
    public async Task A_comparison_is_refused_without_a_usable_Directory_Sync_licence()
    {
        var licenceAsked = SessionWithoutLicence();
        var page = ComparePage();

        // Run through the command's ExecuteAsync, so the refusal passes through the page's own
        // status handling.
        await page.CompareDirectoriesCommand.ExecuteAsync(null);

        // Assert.Same shows the licence was asked for the very source instance the page holds.
        Assert.Same(page.SelectedSourceOrganization, licenceAsked());
        // Nothing is previewed after the refusal, and the status reports the failure.
        Assert.Empty(page.PreviewItems);
        Assert.Equal("Comparison failed.", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Applying_selected_changes_is_refused_without_a_usable_Directory_Sync_licence()
    {
        var licenceAsked = SessionWithoutLicence();
        var page = ComparePage();
        // One Create row, which ShowComparison marks selected, so Apply has a selected change to
        // attempt.
        ShowComparison(page, (SyncAction.Create, "Ada Lovelace"));

        await page.ApplySelectedChangesCommand.ExecuteAsync(null);

        Assert.Same(page.SelectedSourceOrganization, licenceAsked());
        // The sync history has no run, so the refused apply recorded nothing.
        Assert.Empty(await new SyncHistoryService().LoadRunsAsync());
        // The applying flag is cleared after the refusal.
        Assert.False(page.IsApplyingChanges);
    }

    [AvaloniaFact]
    public void The_sort_button_switches_the_rows_between_name_and_action_order()
    {
        var page = ComparePage();
        // Rows arrive in neither name nor action order.
        ShowComparison(page, (SyncAction.Update, "Bea Update"), (SyncAction.Create, "Cy Create"), (SyncAction.Create, "Al Create"));
        // Name order is alphabetical: Al, Bea, Cy.
        Assert.Equal(["Al Create", "Bea Update", "Cy Create"], page.PreviewItems.Select(item => item.Name));

        page.ToggleSortCommand.Execute(null);

        Assert.Equal("Sort: Action", page.SortModeText);
        // Action order puts both Create rows ahead of the Update row, and Al still comes before
        // Cy.
        Assert.Equal(["Al Create", "Cy Create", "Bea Update"], page.PreviewItems.Select(item => item.Name));
    }

    [AvaloniaFact]
    public void Swapping_the_direction_clears_the_comparison_so_Apply_has_nothing_stale_to_write()
    {
        var page = ComparePage();
        ShowComparison(page, (SyncAction.Create, "Ada Lovelace"));

        (page.SelectedSourceOrganization, page.SelectedDestinationOrganization) = (page.SelectedDestinationOrganization, page.SelectedSourceOrganization);

        // The tuple assignment swaps the direction. The page then drops its preview, leaving no
        // row for Apply to write.
        Assert.Empty(page.PreviewItems);
        Assert.False(page.CanApplySelectedChanges);
    }

    [AvaloniaFact]
    public void Inverting_the_selection_while_only_selected_rows_show_unchecks_them_all()
    {
        var page = ComparePage();
        ShowComparison(page, (SyncAction.Create, "Ada Lovelace"), (SyncAction.Update, "Bea Update"));
        // ShowComparison selects both Create and Update rows, so both rows show while only
        // selected rows are listed.
        page.SelectedOnly = true;

        page.InvertSelectionCommand.Execute(null);

        // Inverting unchecks both rows, and the selected-only list then shows nothing.
        Assert.Empty(page.PreviewItems);
    }

    [AvaloniaFact]
    public async Task Without_a_signed_in_session_the_overview_has_no_default_pair_to_check()
    {
        // No session or gate is configured here, so the overview has no default pair to check.
        var page = new DirectorySyncOverviewViewModel();

        await page.RefreshCommand.ExecuteAsync(null);

        // The status names the missing defaults, and the busy flag is cleared after the refresh.
        Assert.Equal("Default organizations have not been configured.", page.StatusText);
        Assert.False(page.IsBusy);
    }

    [AvaloniaFact]
    public async Task The_history_page_lists_the_recorded_sync_runs_and_their_totals()
    {
        var now = DateTimeOffset.Now;
        // A single run with Created = 3 is recorded through the service, so the page's total
        // equals that run's count.
        await new SyncHistoryService().AddRunAsync(new SyncRunRecord { StartedAt = now.AddMinutes(-1), FinishedAt = now, Direction = "Northwind → Contoso", Result = "Success", Created = 3 });
        var page = new DirectorySyncHistoryViewModel();

        await page.RefreshCommand.ExecuteAsync(null);

        // The run is read back from the sandbox's history file, with its direction kept as stored.
        Assert.Equal("Northwind → Contoso", Assert.Single(page.Runs).Direction);
        Assert.Equal(3, page.TotalCreated);
    }

    [AvaloniaFact]
    public async Task Saving_the_settings_stores_the_default_sync_pair()
    {
        var (northwind, contoso) = (Organization("Northwind"), Organization("Contoso"));
        // Both organizations are saved first, so the settings page can store them by id.
        await new OrganizationProfileService().SaveAsync(new OrganizationConfigurationDocument { Organizations = [northwind, contoso] });
        // Contoso is the source and Northwind the destination, the reverse of the save order, so
        // the stored ids show which one was chosen.
        var page = new DirectorySyncSettingsViewModel(new SettingsViewModel()) { DefaultSourceOrganization = contoso, DefaultDestinationOrganization = northwind };

        await page.SaveCommand.ExecuteAsync(null);

        var stored = await new OrganizationProfileService().LoadAsync();
        // The defaults are stored as the Guids' string form.
        Assert.Equal((contoso.Id.ToString(), northwind.Id.ToString()), (stored.DefaultSourceOrganizationId, stored.DefaultDestinationOrganizationId));
        Assert.StartsWith("Directory Sync settings saved", page.StatusText);
    }

    [AvaloniaFact]
    public void The_Directory_Sync_pages_open_in_their_views()
    {
        // Each page's view faults are joined with those of the dialogs it can open, built through
        // the given factories, and asserted together so one run reports every failing page.
        PageViews.AssertNone(PageViews.Faults(new DirectorySyncOverviewViewModel())
            .Concat(PageViews.Faults(new CompareViewModel(), () => new ApplyChangesDialog("Contoso", 1, 2, 3)))
            .Concat(PageViews.Faults(new DirectorySyncUsersViewModel(), () => new DirectorySyncUserDetailsDialog()))
            .Concat(PageViews.Faults(new ContactsViewModel(), () => new ContactDetailsDialog()))
            .Concat(PageViews.Faults(new NeverSyncViewModel(), () => new NeverSyncReasonDialog(2)))
            .Concat(PageViews.Faults(new DirectorySyncHistoryViewModel()))
            .Concat(PageViews.Faults(new DirectorySyncSettingsViewModel(new SettingsViewModel()))));
    }
}

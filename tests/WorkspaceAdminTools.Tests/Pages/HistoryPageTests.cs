/*
 * Drives the History page view model in demo mode. The constructor starts a simulated Owner
 * session and Dispose resets it. The DemoModeRuntime collection stops other tests from using that
 * runtime at the same time. Each test builds the page the way the main view model does, refreshes
 * it, and checks listing order, search filtering, saved filter presets, the refused cloud audit
 * export, mention replies and the Calendar tab.
 */
using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

[Collection("DemoModeRuntime")]
public sealed class HistoryPageTests : IDisposable
{
    public HistoryPageTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    // The page as MainViewModel builds it; its constructor starts the first load.
    private static HistoryViewModel CreatePage()
    {
        var identity = new GoogleIdentityService();
        return new HistoryViewModel(identity, new AdministrativeCloudAuditService(identity));
    }

    [AvaloniaFact]
    public async Task Browsing_lists_the_simulated_history_newest_first()
    {
        var page = CreatePage();
        await page.RefreshAsync();

        // The expected rows are the simulated history filtered by the page's own visibility mode,
        // so the count follows whatever mode the page starts in.
        var visible = DemoModeRuntime.Current.History.Where(item => AuditVisibilityService.IsVisible(item.Action, page.AuditVisibilityMode)).ToList();
        Assert.Equal(visible.Count, page.AdministrativeOperations.Count);
        // Newest first is checked by comparing the first row's timestamp with the largest
        // timestamp in the source.
        Assert.Equal(visible.Max(item => item.Timestamp), page.AdministrativeOperations[0].Timestamp);
    }

    [AvaloniaFact]
    public async Task The_search_filter_keeps_only_matching_actions()
    {
        var page = CreatePage();
        await page.RefreshAsync();
        var total = page.AdministrativeOperations.Count;
        // The last row's action becomes the search term. The Count < total check needs at least
        // one row that does not contain it.
        var term = page.AdministrativeOperations[^1].Action;

        page.SearchText = term;

        Assert.NotEmpty(page.AdministrativeOperations);
        Assert.True(page.AdministrativeOperations.Count < total);
        // The term may match any of the joined fields, ignoring case, not only the action.
        Assert.All(page.AdministrativeOperations, item => Assert.Contains(term, string.Join(" ", item.Organization, item.ActorDisplayName,
            item.ActorEmail, item.Action, item.Target, item.SecondaryTarget, item.Connector, item.ResultDisplay, item.Summary, item.TimestampDisplay), StringComparison.OrdinalIgnoreCase));
    }

    [AvaloniaFact]
    public void A_saved_filter_is_kept_restored_and_deleted()
    {
        // A random eight-character suffix keeps the preset name unique, because presets are
        // persisted and read back by HistoryFilterPresetService.Load.
        var name = "Pages test " + Guid.NewGuid().ToString("N")[..8];
        var page = CreatePage();
        page.SearchText = "Suspend";
        page.BeginSaveFilterCommand.Execute(null);
        page.NewFilterName = name;
        page.SaveFilterCommand.Execute(null);

        // A second page instance shows the filter was stored, not just held in the first page's
        // memory.
        var reopened = CreatePage();
        reopened.SelectedSavedFilter = reopened.SavedFilters.Single(item => item.Name == name);
        Assert.Equal("Suspend", reopened.SearchText);

        reopened.DeleteSavedFilterCommand.Execute(null);
        Assert.DoesNotContain(HistoryFilterPresetService.Load(), item => item.Name == name);
    }

    [AvaloniaFact]
    public async Task Cloud_audit_export_is_refused_in_demo_mode()
    {
        var page = CreatePage();
        await page.RefreshAsync();

        Assert.False(page.CanExportCloudAudit);
        await Assert.ThrowsAsync<InvalidOperationException>(page.ExportCloudAuditAsync);
    }

    [AvaloniaFact]
    public async Task A_reply_to_a_mention_is_added_to_the_audit_history()
    {
        var page = CreatePage();
        await page.RefreshAsync();
        // The first mention is taken, so the simulated data must hold at least one.
        page.SelectedMentionNotification = page.MentionNotifications[0];
        page.MentionReplyText = "Reviewed, extension approved.";

        await page.ReplyToMentionCommand.ExecuteAsync(null);
        // The second refresh reloads the list so the entry the reply added can be found.
        await page.RefreshAsync();

        Assert.Contains(page.AdministrativeOperations, item => item.Action == "Audit comment added" && item.Summary == "Reviewed, extension approved.");
        // After a successful reply, the reply box is empty.
        Assert.Equal("", page.MentionReplyText);
    }

    [AvaloniaFact]
    public async Task A_Calendar_permission_action_of_the_active_organization_shows_on_the_Calendar_tab()
    {
        // Reset undoes the constructor's demo session, so this test runs outside demo mode against
        // the context set below.
        DemoModeRuntime.Reset();
        // AppState is disposed when the test ends.
        using var state = new AppState();
        // Without a domain the page asks the cloud nothing, which would need a Google session.
        var organization = new OrganizationProfile { Name = "Calendar " + Guid.NewGuid().ToString("N")[..8] };
        AppState.SetContext(new OrganizationContextSnapshot { Organizations = [organization], ActiveOrganization = organization });
        await new SyncHistoryService().SaveCalendarStateAsync(new CalendarSyncState
        {
            SourceOrganizationId = organization.Id, SourceOrganizationName = organization.DisplayName, SourceUserEmail = "ana@calendar.example",
            DestinationOrganizationId = Guid.NewGuid(), DestinationOrganizationName = "Partner", DestinationDomain = "partner.example",
            LastVerifiedAt = DateTimeOffset.UtcNow, LastResult = "Free/busy shared"
        });

        // The constructor starts a load; the loop waits for it before the explicit refresh.
        var page = CreatePage();
        while (page.IsBusy) await Task.Delay(10);
        await page.RefreshAsync();

        Assert.Equal("ana@calendar.example", Assert.Single(page.CalendarActions).SourceUserEmail);
    }
}

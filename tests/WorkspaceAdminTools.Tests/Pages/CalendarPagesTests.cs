/*
 * Exercises the Calendar admin pages through DemoDesk. Permission add and delete run in the second
 * demo organization. Event search runs on scripted gam replies with no shell, and a last test
 * opens every calendar page in its view. OpenOwenCalendarAsync is the common start for the
 * permission tests: it opens the permissions page, sets Owen's mailbox, waits for the page's own
 * load to end, and only then selects the simulated calendar. Otherwise that load could still be
 * running when a test acts.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Calendar pages' simulated branches stand only in the standalone Demo: permission changes run
// in the second demo organization, whose GAM runner answers without the host, and the event search
// reads a GAM organization through the sandbox's scripted gam.
[Collection("Process state")]
public sealed class CalendarPagesTests
{
    /// <summary>
    /// Picks the second demo organization; OpenAsync switches the shell's selected organization
    /// only when the domain differs from "demo.example".
    /// </summary>
    private const string Domain = "demo2.example";
    private static readonly string Owen = DemoDesk.User("owen.bennett", Domain), Zoe = DemoDesk.User("zoe.martin", Domain);

    private static async Task<CalendarAdminViewModel> OpenOwenCalendarAsync(DemoDesk desk)
    {
        var page = desk.Open<CalendarAdminViewModel>(desk.Main.ShowCalendarPermissionsNavCommand);
        page.UserEmail = Owen;
        // Setting UserEmail starts the page's own load, so the calendar is selected only after
        // IsBusy clears.
        await desk.WaitUntilAsync(() => !page.IsBusy);
        // The simulated organization's calendar for the mailbox stands for the one the list offers.
        page.SelectedCalendar = DemoModeRuntime.Current.Calendars[Owen][0];
        return page;
    }

    [AvaloniaFact]
    public async Task Adding_a_calendar_permission_from_its_dialog_grants_the_role_on_the_selected_calendar()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = await OpenOwenCalendarAsync(desk);
        // The fill is registered before the click, so AnswerDialogs finds the dialog's single
        // TextBox, enters Zoe and presses Add as soon as the page opens it.
        desk.Fill<Window>(dialog =>
        {
            dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = Zoe;
            DemoDesk.Click(dialog, "Add");
        });

        // Clicked through the shown view, so the button's Click handlers run before its command,
        // as in the program.
        DemoDesk.Click(desk.ShowView(page), "Add permission");

        // The history row is written once the change has run. Waiting afterwards for IsBusy lets
        // the page's follow-up work end before the desk is disposed.
        var record = await desk.WaitForHistoryAsync("Add Calendar Permission");
        await desk.WaitUntilAsync(() => !page.IsBusy);
        // The secondary target joins scope, address and role as "user:<email>=reader". Reader is
        // granted even though the dialog's role was left untouched.
        Assert.Equal(("user:" + Zoe + "=reader", true), (record.SecondaryTarget, record.Success));
    }

    [AvaloniaFact]
    public async Task Deleting_the_selected_calendar_permission_removes_it()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = await OpenOwenCalendarAsync(desk);
        // The entry is built and added to the list by hand, so deleting needs no earlier grant;
        // the command acts on SelectedPermission.
        page.SelectedPermission = new WorkspaceCalendarAcl("user:" + Zoe, "user", Zoe, "reader");
        page.Permissions.Add(page.SelectedPermission);

        await desk.RunAsync(page.DeletePermissionCommand);

        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal(("Remove Calendar Permission", "user:" + Zoe, true), (record.Action, record.SecondaryTarget, record.Success));
        // The page drops the entry from its own list once the removal has run.
        Assert.Empty(page.Permissions);
    }

    [AvaloniaFact]
    public async Task Searching_events_lists_the_events_of_the_users_calendar()
    {
        // One scripted reply lists a single owner calendar for Ann and the other lists one event.
        // Each reply answers the gam calls that match its pattern.
        using var desk = await DemoDesk.OpenGamAsync(
            ("print calendars", "id,summary,accessRole,timeZone,primary\nann@example.com,Ann Lee,owner,UTC,True"),
            ("print events", "id,summary,start,end,organizer,status\nev1,Budget review,2026-12-14T10:00:00Z,2026-12-14T11:00:00Z,ann@example.com,confirmed"));
        // OpenGamAsync builds no shell, so the page is made with new, as the shell makes it, in
        // Events mode.
        var page = new CalendarAdminViewModel(CalendarToolMode.Events);
        page.UserEmail = "ann@example.com";

        await desk.RunAsync(page.LoadCalendarsCommand);

        Assert.Equal(("ev1", "Budget review"), (Assert.Single(page.Events).Id, page.Events[0].Summary));
        // The events read targets the user's calendar and carries a timeMin bound; the test does
        // not check the bound's value.
        Assert.Contains(desk.Machine.GamCalls, c => c.StartsWith("calendar ann@example.com print events timeMin"));
    }

    [AvaloniaFact]
    public async Task Every_calendar_page_opens_in_its_view()
    {
        using var desk = await DemoDesk.OpenAsync();

        // ShowInViews returns one entry per page whose view failed to build or load, or logged a
        // binding warning. An empty list therefore covers all five pages.
        Assert.Empty(desk.ShowInViews(desk.Main.ShowCalendarCommand, desk.Main.ShowCalendarPermissionsNavCommand, desk.Main.ShowUserCalendarsNavCommand,
            desk.Main.ShowCalendarResourcesNavCommand, desk.Main.ShowCalendarEventsNavCommand));
    }
}

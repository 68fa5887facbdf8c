/*
 * Drives the Gmail delegation and vacation page view models in the in-app demo and checks both
 * what the page shows and what the simulated organization's state in DemoModeRuntime.Current holds
 * afterwards. Most tests open a demo desk, reach the page through the main shell's navigation
 * command, set a mailbox, run one command through desk.RunAsync and then assert. One test instead
 * starts a GAM sandbox with a canned "show delegates" reply and builds the page directly. The
 * assertions read process-wide runtime state, so the class sits in the "Process state" xUnit
 * collection, whose tests do not run in parallel with each other.
 */
using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Delegation and vacation pages in the in-app demo: their jobs run on the simulated organization.
[Collection("Process state")]
public sealed class GmailMailboxTests
{
    /// <summary>
    /// Shared mailbox addresses. The tests below rely on Alex starting with one delegate
    /// (aisha.khan) and a disabled responder, and on Priya starting with an enabled "Out of office"
    /// responder.
    /// </summary>
    private static readonly string Alex = DemoDesk.User("alex.morgan"), Priya = DemoDesk.User("priya.shah");

    [AvaloniaFact]
    public async Task Viewing_a_mailbox_lists_its_delegates()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailDelegationViewModel>(desk.Main.ShowGmailDelegationNavCommand);
        page.UserEmail = Alex;

        await desk.RunAsync(page.ViewDelegatesCommand);

        // The default demo organization gives Alex exactly one delegate, so the whole list is
        // compared rather than just checking that the address is in it.
        Assert.Equal([DemoDesk.User("aisha.khan")], page.Delegates.Select(d => d.Email));
    }

    [AvaloniaFact]
    public async Task Viewing_the_delegates_of_a_mailbox_chosen_from_the_suggestions_lists_them()
    {
        using var desk = await DemoDesk.OpenGamAsync(("show delegates", "User,delegateAddress\nann@example.com,bob@example.com"));
        // The mailbox is set in the "Name | address" form that a suggestion inserts, so the test
        // checks that the page still lists delegates when given this form.
        var page = new GmailDelegationViewModel { UserEmail = "Ann Lee | ann@example.com" };

        await desk.RunAsync(page.ViewDelegatesCommand);

        // The delegate list fills asynchronously after the command, so the test waits for it
        // before asserting.
        await desk.WaitUntilAsync(() => page.Delegates.Any());
        Assert.Equal(["bob@example.com"], page.Delegates.Select(d => d.Email));
    }

    [AvaloniaFact]
    public async Task Adding_a_delegate_chosen_from_the_suggestions_grants_access_and_writes_history()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailDelegationViewModel>(desk.Main.ShowGmailDelegationNavCommand);
        page.UserEmail = Alex;
        // The suggestion entry is picked by its display-name prefix; Single fails the test if the
        // demo offers no Marcus Lee entry or more than one.
        page.DelegateEmail = page.DelegateSuggestions.Single(s => s.StartsWith("Marcus Lee"));

        await desk.RunAsync(page.AddDelegateCommand);

        Assert.Contains(page.Delegates, d => d.Email == DemoDesk.User("marcus.lee"));
        // Index 0 is expected to hold the record this add has just written.
        Assert.Equal("Gmail delegate added", DemoModeRuntime.Current.History[0].Action);
    }

    [AvaloniaFact]
    public async Task Removing_the_selected_delegate_revokes_its_access()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailDelegationViewModel>(desk.Main.ShowGmailDelegationNavCommand);
        page.UserEmail = Alex;
        // Delegates are loaded first because the selection has to come from the page's own list;
        // Single relies on Alex's one seeded delegate.
        await desk.RunAsync(page.ViewDelegatesCommand);
        page.SelectedDelegate = page.Delegates.Single();

        await desk.RunAsync(page.RemoveSelectedDelegateCommand);

        Assert.Empty(page.Delegates);
        // The check reads the simulated store itself, not just the page list, so a removal that
        // only changed the UI would fail here.
        Assert.Empty(DemoModeRuntime.Current.GmailDelegates[Alex]);
    }

    [AvaloniaFact]
    public async Task A_declined_confirmation_changes_no_delegation()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailDelegationViewModel>(desk.Main.ShowGmailDelegationNavCommand);
        page.UserEmail = Alex;
        await desk.RunAsync(page.ViewDelegatesCommand);
        page.SelectedDelegate = page.Delegates.Single();
        // Setting desk.Answer to false before running the command is how this test declines the
        // confirmation prompt.
        desk.Answer = false;

        await desk.RunAsync(page.RemoveSelectedDelegateCommand);

        // The one seeded delegate is still there, which shows the declined prompt left the store
        // unchanged.
        Assert.Single(DemoModeRuntime.Current.GmailDelegates[Alex]);
    }

    [AvaloniaFact]
    public async Task Choosing_a_mailbox_loads_its_vacation_responder()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailVacationViewModel>(desk.Main.ShowGmailVacationNavCommand);

        // No command is run here; setting UserEmail on its own starts the load that the wait below
        // watches for.
        page.UserEmail = Priya;

        await desk.WaitUntilAsync(() => page.AutoReplyEnabled);
        Assert.Equal("Out of office", page.VacationSubject);
    }

    [AvaloniaFact]
    public async Task Applying_a_vacation_responder_stores_it_for_the_mailbox()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailVacationViewModel>(desk.Main.ShowGmailVacationNavCommand);
        page.UserEmail = Alex;
        // Waiting until the load reports Disabled ensures Alex's loaded values are in place before
        // the edits below are made.
        await desk.WaitUntilAsync(() => page.VacationLoadStatus.Contains("Disabled"));
        page.AutoReplyEnabled = true;
        page.VacationSubject = "Away";

        await desk.RunAsync(page.ApplyVacationCommand);

        var stored = DemoModeRuntime.Current.VacationSettings[Alex];
        Assert.True(stored.Enabled);
        Assert.Equal("Away", stored.Subject);
    }

    [AvaloniaFact]
    public async Task Disabling_the_vacation_responder_turns_it_off()
    {
        using var desk = await DemoDesk.OpenAsync();
        var page = desk.Open<GmailVacationViewModel>(desk.Main.ShowGmailVacationNavCommand);
        page.UserEmail = Priya;
        // The enabled responder has to be loaded before disabling it, or the final
        // AutoReplyEnabled check could pass without the disable having done anything.
        await desk.WaitUntilAsync(() => page.AutoReplyEnabled);

        await desk.RunAsync(page.DisableVacationCommand);

        Assert.False(DemoModeRuntime.Current.VacationSettings[Priya].Enabled);
        Assert.False(page.AutoReplyEnabled);
    }
}

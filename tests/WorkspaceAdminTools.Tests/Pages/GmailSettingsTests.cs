/*
 * Exercises the forwarding, Send-As, signature, filter and POP/IMAP page view models against the
 * second demo organization, reaching each page through the main shell's navigation command with
 * Owen's mailbox set. Change tests run one command and then check the newest administrative
 * history record through AssertLastChangeAsync. Read-only tests instead assert that desk.Messages
 * stayed empty and that the page fields hold the values read back. Several tests assign a
 * hand-built model to SelectedForwardingAddress, SelectedAlias or SelectedFilter instead of
 * loading one, so the command acts on that item alone.
 */
using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Forwarding, Send-As, signature, filter and POP/IMAP pages hold their simulated branches for the
// standalone Demo only; in the in-app demo they run on the second demo organization's GAM
// connector, whose runner simulates every command, and the services write their history.
[Collection("Process state")]
public sealed class GmailSettingsTests
{
    /// <summary>
    /// Every test here works in the second demo organization on owen.bennett's mailbox, so every
    /// history record checked must target him.
    /// </summary>
    private const string Domain = "demo2.example";
    private static readonly string Owen = DemoDesk.User("owen.bennett", Domain);

    /// <summary>
    /// The action, target, secondary target and success fields are compared as one tuple, so a
    /// failure shows all four at once; the target is always Owen because every change is made on
    /// his mailbox.
    /// </summary>
    private static async Task AssertLastChangeAsync(string action, string secondaryTarget)
    {
        var record = await DemoDesk.LastHistoryAsync();
        Assert.Equal((action, Owen, secondaryTarget, true), (record.Action, record.Target, record.SecondaryTarget, record.Success));
    }

    [AvaloniaFact]
    public async Task Listing_forwarding_reads_the_mailbox_through_its_connector()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailForwardingViewModel>(desk.Main.ShowGmailForwardingNavCommand);
        page.UserEmail = Owen;

        await desk.RunAsync(page.ViewForwardingAddressesCommand);

        // desk.Messages staying empty shows the page raised no message while reading through the
        // connector.
        Assert.Empty(desk.Messages);
        Assert.Equal("Active forwarding: none", page.ForwardingSummary);
    }

    [AvaloniaFact]
    public async Task Adding_a_forwarding_address_registers_it()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailForwardingViewModel>(desk.Main.ShowGmailForwardingNavCommand);
        page.UserEmail = Owen;
        // The add command follows the begin step that opens the add form; the final assertion
        // shows that a successful add closes the form again.
        page.BeginAddForwardingAddressCommand.Execute(null);
        page.ForwardingAddress = "records@partner.example";

        await desk.RunAsync(page.AddForwardingAddressCommand);

        await AssertLastChangeAsync("Add Gmail Forwarding Address", "records@partner.example");
        Assert.False(page.IsAddingForwardingAddress);
    }

    [AvaloniaFact]
    public async Task Removing_the_selected_forwarding_address_unregisters_it()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailForwardingViewModel>(desk.Main.ShowGmailForwardingNavCommand);
        page.UserEmail = Owen;
        // The address is built here rather than loaded, so only this item's email reaches the
        // remove command and the history record.
        page.SelectedForwardingAddress = new GmailForwardingAddress("records@partner.example", "See GAM output");

        await desk.RunAsync(page.RemoveSelectedForwardingAddressCommand);

        await AssertLastChangeAsync("Remove Gmail Forwarding Address", "records@partner.example");
    }

    [AvaloniaFact]
    public async Task Adding_a_send_as_alias_creates_it_and_reloads_the_identities()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailSendAsViewModel>(desk.Main.ShowGmailSendAsNavCommand);
        page.UserEmail = Owen;
        page.BeginAddAliasCommand.Execute(null);
        (page.AliasEmail, page.DisplayName) = ("desk@demo2.example", "Service Desk");

        await desk.RunAsync(page.AddAliasCommand);

        await AssertLastChangeAsync("Add Gmail Send-As Alias", "desk@demo2.example");
        // After the add, the page reloads its identities; the check looks for Owen's own address
        // in the reloaded list, not for the new alias.
        Assert.Contains(page.Aliases, a => a.Email == Owen);
    }

    [AvaloniaFact]
    public async Task Removing_the_selected_send_as_alias_deletes_it()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailSendAsViewModel>(desk.Main.ShowGmailSendAsNavCommand);
        page.UserEmail = Owen;
        // Builds an alias with status "accepted" and both flags false; only its address is
        // expected to appear in the history record.
        page.SelectedAlias = new GmailSendAsAlias("desk@demo2.example", "Service Desk", "accepted", false, false);

        await desk.RunAsync(page.RemoveSelectedAliasCommand);

        await AssertLastChangeAsync("Remove Gmail Send-As Alias", "desk@demo2.example");
    }

    [AvaloniaFact]
    public async Task Choosing_a_mailbox_loads_its_send_as_identities_for_the_signature()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailSignatureViewModel>(desk.Main.ShowGmailSignatureNavCommand);

        page.UserEmail = Owen;

        // SelectedSendAsAddress becoming Owen shows that the identities have loaded and his
        // address was selected.
        await desk.WaitUntilAsync(() => page.SelectedSendAsAddress == Owen);
        // In this organization Owen's own address is his only send-as identity.
        Assert.Equal([Owen], page.SendAsAddresses);
    }

    [AvaloniaFact]
    public async Task Applying_a_signature_updates_the_identity()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailSignatureViewModel>(desk.Main.ShowGmailSignatureNavCommand);
        page.UserEmail = Owen;
        // The signature applies to the selected identity, so the test waits for that selection
        // before editing and applying.
        await desk.WaitUntilAsync(() => page.SelectedSendAsAddress == Owen);
        page.SignatureHtml = "<b>Owen Bennett</b>";

        await desk.RunAsync(page.ApplySignatureCommand);

        await AssertLastChangeAsync("Update Gmail Signature", Owen);
    }

    [AvaloniaFact]
    public async Task Creating_a_filter_sends_its_criteria_and_action()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailFiltersViewModel>(desk.Main.ShowGmailFiltersNavCommand);
        page.UserEmail = Owen;
        (page.From, page.SelectedAction) = ("billing@vendor.example", "Star");

        await desk.RunAsync(page.CreateFilterCommand);

        // The recorded secondary target starts with the chosen action, "Star", followed by a
        // colon.
        await AssertLastChangeAsync("Create Gmail Filter", "Star:");
    }

    [AvaloniaFact]
    public async Task Deleting_the_selected_filter_removes_it()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailFiltersViewModel>(desk.Main.ShowGmailFiltersNavCommand);
        page.UserEmail = Owen;
        // A hand-built filter whose id, FILTER-7, is what the delete is expected to record as the
        // secondary target.
        page.SelectedFilter = new GmailFilter("FILTER-7", "from:(billing@vendor.example)", "Star");

        await desk.RunAsync(page.DeleteFilterCommand);

        await AssertLastChangeAsync("Delete Gmail Filter", "FILTER-7");
    }

    [AvaloniaFact]
    public async Task Loading_protocols_shows_the_mailbox_pop_and_imap_settings()
    {
        using var desk = await DemoDesk.OpenAsync(Domain);
        var page = desk.Open<GmailProtocolsViewModel>(desk.Main.ShowGmailProtocolsNavCommand);
        page.UserEmail = Owen;

        await desk.RunAsync(page.LoadSettingsCommand);

        Assert.Empty(desk.Messages);
        Assert.True(page.ImapEnabled);
        // The simulated settings read back have IMAP on, the POP access window "disabled" and the
        // IMAP expunge behaviour "archive".
        Assert.Equal(("disabled", "archive"), (page.PopAccessWindow, page.ImapExpungeBehavior));
    }
}

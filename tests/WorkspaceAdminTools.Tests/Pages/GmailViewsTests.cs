/*
 * Opens the Gmail overview and each Gmail page through the main shell's commands and shows each
 * one in its view, expecting ShowInViews to report nothing for any of them.
 */
using Avalonia.Headless.XUnit;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

[Collection("Process state")]
public sealed class GmailViewsTests
{
    [AvaloniaFact]
    public async Task Every_gmail_page_opens_in_its_view()
    {
        using var desk = await DemoDesk.OpenAsync();
        var shell = desk.Main;

        // The overview command and the eight page commands are passed together, so one empty
        // result covers all nine.
        Assert.Empty(desk.ShowInViews(shell.ShowGmailCommand, shell.ShowGmailDelegationNavCommand, shell.ShowGmailVacationNavCommand,
            shell.ShowGmailForwardingNavCommand, shell.ShowGmailSendAsNavCommand, shell.ShowGmailSignatureNavCommand,
            shell.ShowGmailFiltersNavCommand, shell.ShowGmailProtocolsNavCommand, shell.ShowGmailArchiveNavCommand));
    }
}

/*
 * Helpers shared by the page tests. UseActiveOrganization installs a context that holds a single
 * organization. ConfirmAsync runs a command that raises a confirmation dialog and answers it. To
 * do so, it shows and registers a main window to own the dialog, starts the command, and pumps the
 * UI dispatcher until the dialog appears.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

internal static class PageTestSupport
{
    /// <summary>
    /// The active organization is set on the context directly (AppState.SetContext); the test's
    /// own AppState puts the context back.
    /// </summary>
    public static OrganizationProfile UseActiveOrganization(string domain)
    {
        // The same profile fills every list of the snapshot, so it is at once the only, enabled,
        // configured and active organization.
        var organization = new OrganizationProfile { Name = "Test " + domain, Domain = domain, ConnectorType = ConnectorType.GoogleApi };
        AppState.SetContext(new OrganizationContextSnapshot
        {
            Organizations = [organization],
            EnabledOrganizations = [organization],
            ConfiguredOrganizations = [organization],
            ActiveOrganization = organization
        });
        return organization;
    }

    /// <summary>Runs a command that asks DialogService for confirmation, and confirms it.</summary>
    public static async Task ConfirmAsync(Func<Task> command)
    {
        var owner = new Window();
        owner.Show();
        using var state = new AppState();
        AppState.UseMainWindow(owner);
        try
        {
            var running = command();
            ConfirmationDialog? dialog = null;
            // Polls at most 200 times with 10 ms pauses, about two seconds, running dispatcher
            // jobs each time so the command can reach the point where it shows the dialog.
            for (var attempt = 0; attempt < 200 && dialog is null; attempt++)
            {
                Dispatcher.UIThread.RunJobs();
                dialog = owner.OwnedWindows.OfType<ConfirmationDialog>().FirstOrDefault();
                if (dialog is null) await Task.Delay(10);
            }
            Assert.NotNull(dialog);
            // Closing with true answers the confirmation; awaiting running afterwards lets the
            // command finish and rethrows any exception it raised.
            dialog.Close(true);
            await running;
        }
        finally
        {
            // Closing the owner in finally means a failed wait or command never leaves the window
            // open.
            owner.Close();
        }
    }
}

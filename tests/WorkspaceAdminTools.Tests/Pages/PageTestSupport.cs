using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

internal static class PageTestSupport
{
    /// <summary>
    /// The program fills the organization context from a signed-in cloud session, which tests
    /// cannot have; the active organization is set on the context directly instead.
    /// </summary>
    public static OrganizationProfile UseActiveOrganization(string domain)
    {
        var organization = new OrganizationProfile { Name = "Test " + domain, Domain = domain, ConnectorType = ConnectorType.GoogleApi };
        SetContext(new OrganizationContextSnapshot
        {
            Organizations = [organization],
            EnabledOrganizations = [organization],
            ConfiguredOrganizations = [organization],
            ActiveOrganization = organization
        });
        return organization;
    }

    public static void ClearActiveOrganization() => SetContext(new OrganizationContextSnapshot());

    // As the context service does on a change: the snapshot, then the pages' organization scope.
    private static void SetContext(OrganizationContextSnapshot snapshot)
    {
        typeof(OrganizationContextService).GetField("_current", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(OrganizationContextService.Instance, snapshot);
        typeof(OrganizationContextService).Assembly.GetType("WorkspaceAdminTools.Services.Organizations.OrganizationViewIsolation")!
            .GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [snapshot.ActiveOrganization?.Id]);
    }

    /// <summary>Runs a command that asks DialogService for confirmation, and confirms it.</summary>
    public static async Task ConfirmAsync(Func<Task> command)
    {
        var owner = new Window();
        owner.Show();
        // DialogService asks the desktop lifetime for its owner window; the headless test
        // application has none and refuses a lifetime once set up, so its field is set directly.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = owner, ShutdownMode = ShutdownMode.OnExplicitShutdown });
        try
        {
            var running = command();
            ConfirmationDialog? dialog = null;
            for (var attempt = 0; attempt < 200 && dialog is null; attempt++)
            {
                Dispatcher.UIThread.RunJobs();
                dialog = owner.OwnedWindows.OfType<ConfirmationDialog>().FirstOrDefault();
                if (dialog is null) await Task.Delay(10);
            }
            Assert.NotNull(dialog);
            dialog.Close(true);
            await running;
        }
        finally
        {
            lifetime.SetValue(Application.Current, null);
            owner.Close();
        }
    }
}

/*
 * Exercises the demo services directly: per-organization demo state and how a reset reseeds it,
 * the self-test encryption round trip and tamper check of the demo package, and the independent
 * demo launcher's dialogs when no Demo folder sits beside the test host. Each test ends demo mode
 * in Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.Views.Dialogs;
using Xunit;

namespace WorkspaceAdminTools.Tests.Cloud;

// The Demo services without the isolation gate, which this test project never activates.
[Collection("DemoModeRuntime")]
public sealed class DemoServicesTests : IDisposable
{
    public void Dispose() => DemoModeRuntime.Reset();

    [Fact]
    public void Each_demo_organization_keeps_its_own_state_and_a_reset_reseeds_only_the_current_one()
    {
        // Current is demo2.example's state, and the actor is that organization's Administrator
        // persona.
        DemoModeRuntime.Start("Administrator", "demo2.example");
        var seededUsers = DemoModeRuntime.Current.Users.Count;
        DemoModeRuntime.Current.Users.Clear();
        // demo.example's contacts are emptied so the test can show that a reset of the current
        // organization leaves the other organization alone.
        DemoModeRuntime.ForOrganization("demo.example").SharedContacts.Clear();

        DemoModeRuntime.ResetCurrentOrganization();

        // Only demo2.example is reseeded to its original user count; demo.example stays empty, and
        // the role and actor survive the reset.
        Assert.Equal(seededUsers, DemoModeRuntime.Current.Users.Count);
        Assert.Empty(DemoModeRuntime.ForOrganization("demo.example").SharedContacts);
        Assert.Equal("Administrator", DemoModeRuntime.Role);
        Assert.Equal("devon.reed@demo2.example", DemoModeRuntime.ActorEmail);
    }

    [Fact]
    public void An_encrypted_demo_package_opens_again_unchanged()
    {
        var content = Encoding.UTF8.GetBytes("organizations.json");

        var package = DemoEncryptedPackageService.EncryptForSelfTest(content);

        // The last content.Length bytes of the package differ from the plaintext, so the content
        // is not stored readable at the end.
        Assert.NotEqual(content, package[^content.Length..]);
        Assert.Equal(content, DemoEncryptedPackageService.DecryptForSelfTest(package));
    }

    [Fact]
    public void An_altered_demo_package_is_refused()
    {
        var package = DemoEncryptedPackageService.EncryptForSelfTest(Encoding.UTF8.GetBytes("organizations.json"));
        package[^1] ^= 0x01;

        // Flipping one bit of the final byte must make decryption fail; ThrowsAny also accepts
        // subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => DemoEncryptedPackageService.DecryptForSelfTest(package));
    }

    [AvaloniaFact]
    public async Task Without_the_Demo_program_beside_the_host_the_launcher_offers_the_download_and_starts_nothing()
    {
        // Precondition: no Demo folder beside the test host, so the launcher must report that the
        // Demo is not installed.
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Demo")));
        var owner = new Window();
        owner.Show();
        // DialogService finds its owner through the desktop lifetime.
        using var state = new AppState();
        AppState.UseMainWindow(owner);
        try
        {
            var asked = new List<string>();
            // Started without awaiting so the loop below can pump the UI thread and answer each
            // dialog as it appears.
            var launching = IndependentDemoLauncher.LaunchAsync();
            // Runs at most 400 rounds of about 5 ms each, roughly two seconds, before giving up on
            // the launch completing.
            for (var i = 0; i < 400 && !launching.IsCompleted; i++)
            {
                Dispatcher.UIThread.RunJobs();
                // ToList takes a snapshot because closing a dialog changes OwnedWindows while it
                // is being iterated.
                foreach (var dialog in owner.OwnedWindows.OfType<ConfirmationDialog>().ToList())
                {
                    var title = ((ConfirmationDialogData)dialog.DataContext!).Title;
                    asked.Add(title);
                    // Launch is confirmed; the offer to open the downloads page is declined.
                    dialog.Close(title == "Launch Demo?");
                }
                await Task.Delay(5);
            }

            Assert.False(await launching);
            // Exactly two dialogs were shown, in this order; false from the launcher means nothing
            // was started.
            Assert.Equal(["Launch Demo?", "Demo is not installed"], asked);
        }
        finally
        {
            owner.Close();
        }
    }
}

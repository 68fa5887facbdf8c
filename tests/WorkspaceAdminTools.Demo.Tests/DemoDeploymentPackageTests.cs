/*
 * Exercises the Demo edition's deployment package from start to finish. A simulated Owner session
 * gets an identity map entry and a shared storage location, and the package is exported. The local
 * state is then deleted or renamed, and an import followed by RestorePendingAsync must bring every
 * part back. A second test opens the demo import dialog by reflection and checks which enabled
 * check boxes it offers.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Views.Pages;
using Xunit;

namespace WorkspaceAdminTools.Demo.Tests;

// The Settings page's Demo branch of Export / Import Deployment Package, through
// DemoEncryptedPackageService as the page calls it (the restore is the import dialog's apply).
public sealed class DemoDeploymentPackageTests
{
    [AvaloniaFact]
    public async Task A_demo_package_restores_the_profiles_identity_map_and_storage_it_was_exported_with()
    {
        // The gate is activated with the role read from WAT_DEMO_ROLE before any runtime state is
        // touched, and Reset followed by Start gives this test a fresh simulated session on
        // demo.example.
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoModeRuntime.Reset();
        DemoModeRuntime.Start("Owner", "demo.example");
        var profiles = new OrganizationProfileService();
        var identity = WatIdentityMapService.Current;
        // Disabled organizations are included, so the first entry is picked whether or not the
        // simulation enables it.
        var organization = (await profiles.GetOrganizationsAsync(includeDisabled: true))[0];
        var watId = await identity.GetOrCreateOpaqueIdAsync(organization, "User", "person@demo.example", "Demo Person");
        await identity.ConfigureSharedLocationAsync(organization.Id, "/Demo Storage/WAT Identity", "DemoPassword-123!");
        var window = new Window();

        Assert.NotNull(await DemoEncryptedPackageService.ExportAsync(window));
        // The identity data is deleted and the organization renamed after the export, so each
        // assertion below fails unless the restore really rewrote that state.
        await identity.DeleteOrganizationDataAsync(organization.Id);
        var document = await profiles.LoadAsync();
        document.Organizations.Single(item => item.Id == organization.Id).Name = "Renamed";
        await profiles.SaveAsync(document);

        Assert.NotNull(await DemoEncryptedPackageService.ImportAsync(window));
        // All three restore flags are passed as true, asking the restore for every category it
        // takes.
        var result = await DemoEncryptedPackageService.RestorePendingAsync(true, true, true);

        Assert.Equal("person@demo.example", await identity.ResolveSourceKeyAsync(organization.Id, watId));
        Assert.Equal("/Demo Storage/WAT Identity", await identity.GetSharedLocationAsync(organization.Id));
        Assert.Equal(organization.Name, (await profiles.GetOrganizationsAsync(includeDisabled: true)).Single(item => item.Id == organization.Id).Name);
        // Configuration Only leaves the sync password out.
        Assert.True(result.PasswordReentryRequired);
    }

    // A Demo package carries no notification settings or role permissions, so the import dialog
    // offers no choice for them that the restore would ignore.
    [AvaloniaFact]
    public async Task The_demo_import_dialog_offers_no_choice_the_restore_ignores()
    {
        var owner = new Window();
        owner.Show();
        // The method is non-public and static, so it is looked up with NonPublic | Static and
        // invoked with a null target.
        var show = typeof(SettingsView).GetMethod("ShowDemoDeploymentImportDialogAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        var shown = (Task)show.Invoke(null, ["demo.watbackup", owner])!;
        var dialog = Assert.Single(owner.OwnedWindows);

        // Only enabled boxes count, because a disabled box is shown but cannot be chosen.
        var offered = dialog.GetLogicalDescendants().OfType<CheckBox>().Where(box => box.IsEnabled).Select(box => box.Content as string).ToArray();

        Assert.DoesNotContain("Notification settings and email templates", offered);
        Assert.DoesNotContain("Role and task permission configuration", offered);
        dialog.Close();
        // The dialog is closed before its task is awaited, since the task comes from showing that
        // dialog.
        await shown;
        owner.Close();
    }
}

using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

[Collection("Process state")]
public sealed class DeploymentAndIdentityTests : IDisposable
{
    private const string Password = "Correct-Horse7!";
    private readonly Sandbox _box = new();

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task A_package_opens_with_its_password_and_not_with_another()
    {
        // This creates source/sub and keeps the source folder's path.
        var source = Directory.CreateDirectory(Path.Combine(_box.Root, "source", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "sub", "settings.json"), """{"a":1}""");
        var package = Path.Combine(_box.Root, "out", "deployment.watpkg");
        var service = new EncryptedDeploymentPackageService();
        await service.ExportDirectoryAsync(source, package, Password);

        var opened = await service.ImportAsync(package, Path.Combine(_box.Root, "right"), Password);
        var wrongFolder = Path.Combine(_box.Root, "wrong");
        // A wrong password must throw and must leave no extraction folder behind.
        await Assert.ThrowsAsync<DeploymentPackageException>(() => service.ImportAsync(package, wrongFolder, "Wrong-Horse7!xx"));

        Assert.Equal("""{"a":1}""", File.ReadAllText(Path.Combine(opened.ExtractionDirectory, "sub", "settings.json")));
        Assert.False(Directory.Exists(wrongFolder));
    }

    [Fact]
    public async Task An_exported_deployment_lists_only_the_chosen_organizations_when_inspected()
    {
        var chosen = _box.GamOrganization("chosen.example");
        await new OrganizationProfileService().AddAsync(chosen);
        await new OrganizationProfileService().AddAsync(_box.GamOrganization("other.example"));
        // Only the chosen organization gets an identity-map entry. The export must count it and
        // nothing from the other organization.
        await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(chosen, "user", "ann@chosen.example", "Ann");
        var path = Path.Combine(_box.Root, "deployment.watpkg");

        var export = await new DeploymentPackageService().ExportAsync(path, Password, "owner@chosen.example", null, null, [chosen]);
        var inspection = await new DeploymentPackageService().InspectAsync(path, Password);

        Assert.Equal((1, 1), (export.Organizations, export.IdentityMapEntries));
        Assert.Equal("chosen.example", Assert.Single(inspection.Manifest.Organizations).Domain);
        Assert.Equal(1, inspection.Manifest.IdentityMapEntries);
    }

    [Fact]
    public async Task A_restored_deployment_brings_back_the_organization_its_gam_configuration_and_identity_map()
    {
        // The sign-in is needed because the gam run at the end goes through the authorization
        // guard.
        _box.SignIn();
        _box.Reply("info domain", "Customer ID: C01");
        var organization = _box.GamOrganization();
        await new OrganizationProfileService().AddAsync(organization);
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "user", "ann@example.com", "Ann");
        var package = Path.Combine(_box.Root, "deployment.watpkg");
        await new DeploymentPackageService().ExportAsync(package, Password, null, null, null, [organization]);
        var extracted = await new EncryptedDeploymentPackageService().ImportAsync(package, Path.Combine(_box.Root, "extracted"), Password);
        // The organization is removed, so the restore has to re-create it with the same Id.
        await new OrganizationProfileService().RemoveAsync(organization.Id);

        await new DeploymentRestoreService().RestoreAsync(extracted.ExtractionDirectory, Password);

        var restored = Assert.Single(await new OrganizationProfileService().GetOrganizationsAsync());
        Assert.Equal(organization.Id, restored.Id);
        Assert.True(File.Exists(restored.Gam.ManagedConfigurationBundlePath));
        Assert.Equal("ann@example.com", await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, watId));
        // The GAM configuration now lives in the managed bundle: the scripted gam reads its replies from there.
        Directory.Delete(_box.GamFolder, true);
        // The sandbox's gam is used for the run; the configuration comes from the restored bundle.
        restored.Gam.ExecutablePath = organization.Gam.ExecutablePath;
        var run = await new WorkspaceAdminTools.Services.Connectors.GamCommandRunner().RunAsync(restored, ["info", "domain"]);
        Assert.Equal("Customer ID: C01", run.StandardOutput.Trim());
    }

    [Fact]
    public async Task An_address_keeps_its_opaque_id_and_resolves_back()
    {
        var organization = _box.GamOrganization();
        var map = WatIdentityMapService.Current;

        var first = await map.GetOrCreateOpaqueIdAsync(organization, "user", "Ann@Example.com", "Ann");
        // A different case and surrounding spaces still give the same id. The resolved key is
        // trimmed and lower-cased.
        var again = await map.GetOrCreateOpaqueIdAsync(organization, "user", " ann@example.com ", "Ann");
        var other = await map.GetOrCreateOpaqueIdAsync(organization, "user", "bob@example.com", "Bob");

        Assert.StartsWith("USR-", first);
        Assert.Equal(first, again);
        Assert.NotEqual(first, other);
        Assert.Equal("ann@example.com", await map.ResolveSourceKeyAsync(organization.Id, first));
        // The map file must not hold the address in plain text.
        var stored = Directory.GetFiles(Path.Combine(_box.Root, "config", "WorkspaceAdminTools", "identity-map"), "*.map");
        Assert.DoesNotContain("ann@example.com", File.ReadAllText(Assert.Single(stored)));
    }
}

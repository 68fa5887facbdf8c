/*
 * Exports a deployment package holding one organization into a sandbox, then checks two things.
 * The package opens only with its password, and its organizations stay locked until their provider
 * signs in. ExportNorthwindAsync first saves the profile through OrganizationProfileService, then
 * exports it with DeploymentPackageService and returns the file path the package reports. Each
 * test uses a fresh sandbox that Dispose removes.
 */
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Tests.Services;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Settings page's deployment export and import, on a sandboxed application data folder and
// keychain.
[Collection("Process state")]
public sealed class SettingsDeploymentTests : IDisposable
{
    /// <summary>
    /// The same password serves export and inspection; the wrong-password check uses a different
    /// string.
    /// </summary>
    private const string Password = "Package-Pass1!";
    private readonly Sandbox _sandbox = new();

    // The application data folder is found only once it exists.
    public SettingsDeploymentTests() => Directory.CreateDirectory(Path.Combine(_sandbox.Root, "config"));

    public void Dispose() => _sandbox.Dispose();

    private async Task<string> ExportNorthwindAsync()
    {
        var organization = new OrganizationProfile { Name = "Northwind", Domain = "northwind.example", ConnectorType = ConnectorType.GoogleApi };
        // Saving first places the profile among the stored organizations, which the export packs.
        await new OrganizationProfileService().SaveAsync(new OrganizationConfigurationDocument { Organizations = [organization] });
        var path = Path.Combine(_sandbox.Root, "backup.watbackup");
        var package = await new DeploymentPackageService().ExportAsync(path, Password, "owner@northwind.example", null, null, [organization]);
        // The package summary must count exactly the one exported organization.
        Assert.Equal(1, package.Organizations);
        return package.FilePath;
    }

    [Fact]
    public async Task Export_packs_the_stored_organizations_into_a_package_only_its_password_opens()
    {
        var path = await ExportNorthwindAsync();

        var inspected = await new DeploymentPackageService().InspectAsync(path, Password);

        Assert.Equal("Northwind", Assert.Single(inspected.Manifest.Organizations).DisplayName);
        // Any exception type is accepted for the wrong password, so the test does not fix which
        // error the decryption raises.
        await Assert.ThrowsAnyAsync<Exception>(() => new DeploymentPackageService().InspectAsync(path, "Wrong-Pass12!"));
    }

    [Fact]
    public async Task An_imported_package_stays_locked_until_its_provider_signs_in()
    {
        var path = await ExportNorthwindAsync();
        var guard = new DeploymentPackageGuardService();

        var inspected = await new DeploymentPackageService().InspectAsync(path, Password);

        // The GoogleApi connector appears in the manifest as the provider "Google".
        Assert.Equal(["Google"], inspected.Manifest.Providers);
        // No Google session is signed in, so no connected organization can be chosen and the guard
        // returns null; unlocking then throws with a message naming the provider.
        Assert.Null(await guard.OpenConnectedOrganizationSelectionAsync(path, Password));
        var locked = await Assert.ThrowsAsync<InvalidOperationException>(() => guard.UnlockAsync(path, Password));
        Assert.Contains("Google", locked.Message);
    }
}

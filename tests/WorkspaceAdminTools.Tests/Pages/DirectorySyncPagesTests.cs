using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The Directory Sync gates are process-wide, so these tests share the collection and clear them afterwards.
[Collection("DemoModeRuntime")]
public sealed class DirectorySyncPagesTests : IDisposable
{
    public void Dispose()
    {
        DirectorySyncRuntimeGate.Clear();
        OrganizationExecutionAuthorizationGuard.Clear();
        DirectorySyncOrganizationLicenseGate.Clear();
    }

    [AvaloniaFact]
    public async Task A_comparison_is_refused_without_a_usable_Directory_Sync_licence()
    {
        DirectorySyncRuntimeGate.Configure(() => true);
        OrganizationExecutionAuthorizationGuard.Configure((_, _) => null);
        OrganizationProfile? licenceChecked = null;
        DirectorySyncOrganizationLicenseGate.Configure(
            () => Task.FromResult<CloudOrganizationEntitlement?>(null),
            target => { licenceChecked = target; return Task.FromResult<CloudOrganizationEntitlement?>(null); });
        var page = new CompareViewModel
        {
            SelectedSourceOrganization = new OrganizationProfile { Id = Guid.NewGuid(), Name = "Source", Domain = "source.example" },
            SelectedDestinationOrganization = new OrganizationProfile { Id = Guid.NewGuid(), Name = "Destination", Domain = "destination.example" }
        };

        await page.CompareDirectoriesCommand.ExecuteAsync(null);

        Assert.Same(page.SelectedSourceOrganization, licenceChecked);
        Assert.Empty(page.PreviewItems);
        Assert.Equal("Comparison failed.", page.StatusText);
    }

    [Fact]
    public void Only_the_exact_stale_contact_counts_as_affected()
    {
        static IxmelixFinding Finding(string name) =>
            new("user@corp.example", "Regular Contact", name, "daniel.hale@corp.example", "people/1", true, true, "");

        Assert.True(IxmelixViewModel.IsExactAffectedFinding(Finding(" Carol Whitfield "), "Daniel.Hale@corp.example"));
        Assert.False(IxmelixViewModel.IsExactAffectedFinding(Finding("Carol W."), "daniel.hale@corp.example"));
    }
}

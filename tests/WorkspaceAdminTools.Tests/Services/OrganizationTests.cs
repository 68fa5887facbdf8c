using WorkspaceAdminTools.Services.Organizations;
using Xunit;

namespace WorkspaceAdminTools.Tests.Services;

[Collection("Process state")]
public sealed class OrganizationProfileServiceTests : IDisposable
{
    private readonly Sandbox _box = new();

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task Saved_organizations_are_read_back_and_disabled_ones_only_on_request()
    {
        var disabled = _box.GamOrganization("second.example");
        disabled.IsEnabled = false;
        await new OrganizationProfileService().AddAsync(_box.GamOrganization("first.example"));
        await new OrganizationProfileService().AddAsync(disabled);

        var enabled = await new OrganizationProfileService().GetOrganizationsAsync();
        var all = await new OrganizationProfileService().GetOrganizationsAsync(includeDisabled: true);

        // DocumentPath falls under Root because the sandbox points XDG_CONFIG_HOME there.
        Assert.StartsWith(_box.Root, OrganizationProfileService.DocumentPath);
        Assert.True(File.Exists(OrganizationProfileService.DocumentPath));
        Assert.Equal("first.example", Assert.Single(enabled).Domain);
        // Organizations are read back in the order they were added.
        Assert.Equal(new[] { "first.example", "second.example" }, all.Select(item => item.Domain));
        Assert.Equal(disabled.Id, all[1].Id);
        Assert.Equal(disabled.Gam.ExecutablePath, all[1].Gam.ExecutablePath);
    }

    [Fact]
    public async Task A_second_organization_for_the_same_domain_is_refused()
    {
        var service = new OrganizationProfileService();
        await service.AddAsync(_box.GamOrganization("example.com"));

        // Case and a trailing dot do not make a new domain, and a different name does not matter.
        var again = _box.GamOrganization("Example.COM.");
        again.Name = "Other name";
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddAsync(again));

        // includeDisabled ensures that no second entry is hidden from the count.
        Assert.Single(await service.GetOrganizationsAsync(includeDisabled: true));
    }

    [Fact]
    public async Task Removing_an_organization_clears_the_defaults_that_name_it()
    {
        var service = new OrganizationProfileService();
        var source = _box.GamOrganization("source.example");
        var destination = _box.GamOrganization("destination.example");
        await service.AddAsync(source);
        await service.AddAsync(destination);
        await service.SetDefaultsAsync(source.Id, destination.Id);
        await service.SetCalendarFreeBusyEnabledAsync(source.Id, destination.Id, true);

        await service.RemoveAsync(source.Id);
        var document = await service.LoadAsync();

        // Only defaults naming the removed organization are cleared. The destination default
        // stays, and the free/busy pair involving the source is dropped.
        Assert.Null(document.DefaultSourceOrganizationId);
        Assert.Equal(destination.Id.ToString(), document.DefaultDestinationOrganizationId);
        Assert.Empty(document.CalendarFreeBusyPairs);
        Assert.Equal(destination.Id, Assert.Single(document.Organizations).Id);
    }
}

public sealed class FeatureAvailabilityTests : IDisposable
{
    /// <summary>
    /// Each test uses its own temp file. This class is outside the Process state collection and may
    /// run in parallel.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "wat-diagnostics-" + Guid.NewGuid().ToString("N") + ".json");

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void A_feature_without_its_credential_is_blocked_and_a_failed_test_is_shown()
    {
        var organization = new WorkspaceAdminTools.Models.Organizations.OrganizationProfile
        {
            Name = "Example", Domain = "example.com", ConnectorType = WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi,
            GoogleApi = new() { DirectoryServiceAccountPath = "/keys/directory.json", AdministratorEmail = "admin@example.com" }
        };
        var store = new OrganizationDiagnosticStateStore(_file);
        store.Save(new()
        {
            [organization.Id] = new() { Results = [new() { Key = "directory", Status = WorkspaceAdminTools.Core.Connectors.Diagnostics.ConnectorDiagnosticStatus.Failed, Message = "HTTP 403" }] }
        });
        var service = new FeatureAvailabilityService(store);

        var gmail = service.Get(organization, "gmail-delegation", "Delegation");
        var directory = service.Get(organization, "directory", "Users", requireAdmin: true);

        Assert.False(gmail.CanUse);
        // A failed diagnostic does not block the feature. The feature is shown as unverified, with
        // the failure's message.
        Assert.True(directory.CanUse);
        Assert.False(directory.Verified);
        Assert.Contains("HTTP 403", directory.Message);
    }
}

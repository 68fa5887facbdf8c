using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Shared contacts come from the destination's connector, which the Directory Sync licence gate
// guards; no stand-in grants that licence, so loading is tested where the gate refuses it.
[Collection("Process state")]
public sealed class ContactsPageTests : IDisposable
{
    public void Dispose() => DirectorySyncOrganizationLicenseGate.Clear();

    [AvaloniaFact]
    public async Task Loading_shared_contacts_is_refused_without_a_usable_Directory_Sync_licence()
    {
        using var desk = await DemoDesk.OpenAsync();
        DirectorySyncOrganizationLicenseGate.Configure(
            () => Task.FromResult<CloudOrganizationEntitlement?>(null),
            _ => Task.FromResult<CloudOrganizationEntitlement?>(null));
        var page = desk.Open<ContactsViewModel>(desk.Main.ShowDirectorySyncContactsCommand);

        await desk.WaitUntilAsync(() => desk.Messages.Count > 0);

        Assert.Equal($"Unable to Load Shared Contacts: {page.SelectedOrganization} does not have a currently usable Directory Sync add-on.", Assert.Single(desk.Messages));
        Assert.Equal("Shared contact loading failed.", page.StatusText);
    }
}

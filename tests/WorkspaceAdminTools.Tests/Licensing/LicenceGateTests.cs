/*
 * Checks the organization licence gate in MainViewModel and the Directory Sync licence gate. Gate
 * builds a one-organization context with a chosen entitlement and plants a cloud session in the
 * private _cloudSession field through reflection. It then invokes the private
 * ShowLicenseGateIfRequired and returns the shell together with whether the organization may open.
 * Dispose clears the app state, the demo runtime and both static gates, so settings from one test
 * do not reach the next.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Licensing;

// MainViewModel decides the organization licence gate from the cloud session and the active
// entitlement, which only a signed-in cloud session fills; both are set on the shell directly.
[Collection("DemoModeRuntime")]
public sealed class LicenceGateTests : IDisposable
{
    private readonly AppState _state = new();

    public void Dispose()
    {
        // Disposes the AppState that this test instance created.
        _state.Dispose();
        DemoModeRuntime.Reset();
        OrganizationExecutionAuthorizationGuard.Clear();
        DirectorySyncOrganizationLicenseGate.Clear();
    }

    private static (MainViewModel Shell, bool Allowed) Gate(CloudOrganizationEntitlement entitlement, bool disabledForAll = false)
    {
        // Uses the same domain, gate.example, as the organization in the planted cloud session.
        var organization = new OrganizationProfile { Name = "Northwind", Domain = "gate.example" };
        AppState.SetContext(new OrganizationContextSnapshot
        {
            Organizations = [organization], EnabledOrganizations = [organization], ConfiguredOrganizations = [organization],
            ActiveOrganization = organization, ActiveEntitlement = entitlement
        });
        var shell = new MainViewModel();
        // GetField returns null if the field is renamed, and the null-forgiving call then fails
        // with NullReferenceException.
        typeof(MainViewModel).GetField("_cloudSession", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(shell, new CloudSession
        {
            Organizations = [new CloudSessionOrganization { OrganizationId = "org-1", PrimaryDomain = "gate.example", Role = "Owner", DisabledForAll = disabledForAll }]
        });
        // True means no gate page was shown and the organization may open.
        var allowed = (bool)typeof(MainViewModel).GetMethod("ShowLicenseGateIfRequired", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(shell, null)!;
        return (shell, allowed);
    }

    /// <summary>
    /// An active licence using 2 of its 5 seats.
    /// </summary>
    private static CloudOrganizationEntitlement Usable => new() { Status = "Active", IsUsable = true, SeatCount = 5, UsedSeats = 2 };

    [AvaloniaTheory]
    [InlineData("expired", typeof(ExpiredLicenseViewModel))]
    [InlineData("over seat", typeof(OverSeatLicenseViewModel))]
    [InlineData("disabled", typeof(DisabledOrganizationGateViewModel))]
    public void An_expired_over_seat_or_disabled_organization_is_gated(string state, Type gatePage)
    {
        // "disabled" keeps the usable entitlement, so only the session's DisabledForAll flag can
        // trigger that gate; "over seat" is still usable but has 3 seats in use against 2.
        var entitlement = state switch
        {
            "expired" => new CloudOrganizationEntitlement { Status = "Expired", IsUsable = false, ExpiresUtc = DateTime.UtcNow.AddDays(-1) },
            "over seat" => new CloudOrganizationEntitlement { Status = "Active", IsUsable = true, IsOverSeat = true, SeatCount = 2, UsedSeats = 3 },
            _ => Usable
        };

        var (shell, allowed) = Gate(entitlement, disabledForAll: state == "disabled");

        Assert.False(allowed);
        Assert.True(shell.IsLicenseGateVisible);
        // Each cause leads to its own gate page.
        Assert.IsType(gatePage, shell.Navigation.CurrentPage);
    }

    [AvaloniaFact]
    public void While_the_expired_licence_gate_shows_no_other_page_opens()
    {
        var (shell, _) = Gate(new CloudOrganizationEntitlement { Status = "Expired", IsUsable = false });

        // Trying to open Settings must leave the expired gate as the current page.
        shell.ShowSettingsCommand.Execute(null);

        Assert.IsType<ExpiredLicenseViewModel>(shell.Navigation.CurrentPage);
    }

    [AvaloniaFact]
    public void A_usable_licence_opens_the_organization()
    {
        var (shell, allowed) = Gate(Usable);

        Assert.True(allowed);
        Assert.False(shell.IsLicenseGateVisible);
    }

    [Fact]
    public async Task Directory_Sync_is_refused_for_an_organization_whose_licence_has_lapsed()
    {
        // Status is Active and both the licence and its add-on are usable, but ExpiresUtc is a
        // minute in the past, so expiry alone must cause the refusal.
        var lapsed = new CloudOrganizationEntitlement
        {
            Status = "Active", IsUsable = true, ExpiresUtc = DateTime.UtcNow.AddMinutes(-1),
            AddOns = [new CloudOrganizationAddOnEntitlement { ProductCode = "DIRECTORYSYNC", IsUsable = true }]
        };
        // Both delegates, the one without arguments and the one given an organization, answer with
        // the lapsed entitlement.
        DirectorySyncOrganizationLicenseGate.Configure(() => Task.FromResult<CloudOrganizationEntitlement?>(lapsed), _ => Task.FromResult<CloudOrganizationEntitlement?>(lapsed));

        var refusal = await DirectorySyncOrganizationLicenseGate.ValidateExecutionAsync(new OrganizationProfile { Name = "Northwind", Domain = "gate.example" });

        // The refusal is the message itself, naming the organization.
        Assert.Equal("Northwind does not have a currently usable Directory Sync add-on.", refusal);
    }
}

/*
 * Drives the three licence gate view models (expired licence, over seat and disabled organization)
 * in demo mode. Each gate's action delegate is wired to a real cloud client or to the
 * organizations view model, so each test sees how the gate reacts when its backend refuses or
 * answers. The constructor starts demo mode as an Owner of demo.example and Dispose resets it.
 * xUnit builds a new instance for each test, so every test starts from a fresh simulated runtime,
 * and the shared collection keeps these tests from running beside others that use the same static
 * runtime.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// The gates are joined here as MainViewModel joins them, in demo mode: the simulated cloud answers
// what it simulates, and real cloud requests are refused.
[Collection("DemoModeRuntime")]
public sealed class LicenceGatePageTests : IDisposable
{
    /// <summary>
    /// The identity service is shared by the gates and clients of a single test; because each test
    /// gets its own class instance, no service carries over between tests.
    /// </summary>
    private readonly GoogleIdentityService _identity = new();

    public LicenceGatePageTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    [Fact]
    public async Task An_expired_licence_inquiry_that_cannot_reach_the_cloud_keeps_the_draft()
    {
        // The inquiry goes through WorkspaceAuditApiClient, which makes a real cloud request; demo
        // mode refuses it, and the test checks how the gate reports that refusal.
        var gate = new ExpiredLicenseViewModel
        {
            SubmitInquiryAction = (email, type, description, organizationId, cancellationToken) =>
                new WorkspaceAuditApiClient(_identity).SubmitLicenseInquiryAsync(organizationId, email, type, description, cancellationToken)
        };
        gate.Configure("org-1", "Demo", "demo.example", "Expired", DateTime.UtcNow.AddDays(-1), "owner@demo.example");
        gate.Description = "Please renew.";

        await gate.SubmitInquiryCommand.ExecuteAsync(null);

        Assert.StartsWith("License inquiry could not be submitted", gate.StatusText);
        // The typed description must survive the failed submit, so the user does not lose the
        // draft.
        Assert.Equal("Please renew.", gate.Description);
        // The busy flag must be released on the failure path as well as on success.
        Assert.False(gate.IsBusy);
    }

    [Fact]
    public async Task The_over_seat_gate_lists_the_seat_holders_to_an_owner_only()
    {
        var ownerGate = new OverSeatLicenseViewModel(_identity, () => Task.CompletedTask);
        var adminGate = new OverSeatLicenseViewModel(_identity, () => Task.CompletedTask);
        // Both gates get the same organization and seat figures; only isOwner differs, so any
        // difference in the asserts comes from the role alone.
        ownerGate.Configure("DEMO-ORG-1", "Demo", "demo.example", 1, 3, isOwner: true);
        adminGate.Configure("DEMO-ORG-1", "Demo", "demo.example", 1, 3, isOwner: false);

        // Only the owner gate is refreshed, so the admin gate's empty list and its status message
        // come from Configure alone.
        await ownerGate.RefreshMembersAsync();
        ownerGate.SelectedMember = ownerGate.CountedMembers[0];

        Assert.All(ownerGate.CountedMembers, member => Assert.Contains(member.Role, new[] { "Owner", "Administrator" }));
        // The seats shown as used must equal the number of listed members, so the count and the
        // list agree.
        Assert.Equal(ownerGate.CountedMembers.Count, ownerGate.UsedSeats);
        Assert.True(ownerGate.CanDeactivateSelected);
        Assert.Empty(adminGate.CountedMembers);
        Assert.False(adminGate.CanDeactivateSelected);
        Assert.Equal("Contact an organization Owner.", adminGate.StatusText);
    }

    [Fact]
    public async Task Enabling_a_disabled_organization_without_cloud_ownership_is_refused()
    {
        // The profile starts disabled for all; the final assert checks that the refused enable
        // leaves the flag set.
        var organization = new OrganizationProfile { Name = "Demo", Domain = "demo.example", DisabledForAll = true };
        var organizations = new OrganizationsViewModel(_identity, () => Task.CompletedTask, _ => false);
        var gate = new DisabledOrganizationGateViewModel
        {
            EnableOrganizationAction = () => organizations.SetOrganizationDisabledForAllAsync(organization, false)
        };
        gate.Configure("Demo", "demo.example", "owner@demo.example", DateTime.UtcNow);

        await gate.EnableOrganizationCommand.ExecuteAsync(null);

        Assert.StartsWith("Could not enable organization", gate.StatusText);
        Assert.True(organization.DisabledForAll);
    }
}

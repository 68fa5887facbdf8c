/*
 * Gates a Directory Sync run on a live entitlement lookup for the target organization, using
 * resolver delegates held in static fields shared by the whole process. Configure must run before
 * ValidateExecutionAsync; until then, or after Clear, validation returns a not-initialized
 * message. Validation returns null when the run may proceed and a user-facing reason otherwise.
 */
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Authorization;

public static class DirectorySyncOrganizationLicenseGate
{
    private static Func<Task<CloudOrganizationEntitlement?>>? _activeEntitlementResolver;
    private static Func<OrganizationProfile, Task<CloudOrganizationEntitlement?>>? _organizationEntitlementResolver;

    public static void Configure(
        Func<Task<CloudOrganizationEntitlement?>> activeEntitlementResolver,
        Func<OrganizationProfile, Task<CloudOrganizationEntitlement?>> organizationEntitlementResolver)
    {
        // If the second argument is null, the first resolver has already been stored when the
        // exception is thrown.
        _activeEntitlementResolver = activeEntitlementResolver ?? throw new ArgumentNullException(nameof(activeEntitlementResolver));
        _organizationEntitlementResolver = organizationEntitlementResolver ?? throw new ArgumentNullException(nameof(organizationEntitlementResolver));
    }

    public static void Clear()
    {
        _activeEntitlementResolver = null;
        _organizationEntitlementResolver = null;
    }

    public static async Task<string?> ValidateExecutionAsync(OrganizationProfile target)
    {
        if (_organizationEntitlementResolver is null)
        {
            return "Directory Sync live entitlement verification has not been initialized.";
        }

        CloudOrganizationEntitlement? entitlement;
        try
        {
            entitlement = await _organizationEntitlementResolver(target);
        }
        catch
        {
            return $"WAT could not verify the current license for {target.DisplayName}.";
        }

        if (!DirectorySyncEntitlementPolicy.IsUsable(entitlement))
        {
            return $"{target.DisplayName} does not have a currently usable Directory Sync add-on.";
        }

        return null;
    }
}

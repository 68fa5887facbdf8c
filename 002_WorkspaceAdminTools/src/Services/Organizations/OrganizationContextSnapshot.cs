/*
 * Holds organization state as init-only properties: profile lists, entitlements keyed by
 * organization id, a default source and destination pair, and the active organization with its
 * entitlement. Computed properties turn these into display text and yes/no flags, so callers need
 * no further lookups. Unset lists and the dictionary start empty rather than null.
 */
using System;
using System.Collections.Generic;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Organizations;

public sealed class OrganizationContextSnapshot
{
    public long Revision { get; init; }

    public IReadOnlyList<OrganizationProfile> Organizations { get; init; } = Array.Empty<OrganizationProfile>();

    public IReadOnlyList<OrganizationProfile> EnabledOrganizations { get; init; } = Array.Empty<OrganizationProfile>();

    public IReadOnlyList<OrganizationProfile> DirectorySyncOrganizations { get; init; } = Array.Empty<OrganizationProfile>();

    public IReadOnlyDictionary<Guid, CloudOrganizationEntitlement> EntitlementsByOrganizationId { get; init; } =
        new Dictionary<Guid, CloudOrganizationEntitlement>();

    public IReadOnlyList<OrganizationProfile> ConfiguredOrganizations { get; init; } = Array.Empty<OrganizationProfile>();

    public OrganizationProfile? DefaultSourceOrganization { get; init; }

    public OrganizationProfile? DefaultDestinationOrganization { get; init; }

    public OrganizationProfile? ActiveOrganization { get; init; }

    public CloudOrganizationEntitlement? ActiveEntitlement { get; init; }

    public string ActiveEntitlementStatus
    {
        get
        {
            // With no active entitlement the status reads "Unknown".
            return ActiveEntitlement?.Status ?? "Unknown";
        }
    }

    public bool ActiveOrganizationIsLicensed
    {
        get
        {
            // Comparing with true makes a missing entitlement count as not licensed.
            return ActiveEntitlement?.IsUsable == true;
        }
    }

    public string DefaultSyncDisplayName
    {
        get
        {
            // If either side is unset, callers get prompt text instead of a pair name.
            if (DefaultSourceOrganization == null || DefaultDestinationOrganization == null)
            {
                return "Select default organizations";
            }

            return DefaultSourceOrganization.DisplayName + " ↔ " + DefaultDestinationOrganization.DisplayName;
        }
    }

    public bool HasValidDefaultPair
    {
        get
        {
            // Both sides must be set and have different ids, so the same organization on both
            // sides is not a valid pair.
            return DefaultSourceOrganization != null
                && DefaultDestinationOrganization != null
                && DefaultSourceOrganization.Id != DefaultDestinationOrganization.Id;
        }
    }
}

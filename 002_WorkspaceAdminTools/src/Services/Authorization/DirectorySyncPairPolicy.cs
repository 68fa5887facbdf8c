/*
 * Checks a chosen source and destination organization pair. It returns null when the pair is
 * valid, or a message when either side is missing or both share the same Id.
 */
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Authorization;

public static class DirectorySyncPairPolicy
{
    public static string? Validate(
        OrganizationProfile? activeOrganization,
        OrganizationProfile? source,
        OrganizationProfile? destination)
    {
        if (source is null || destination is null)
        {
            return "Choose both a source and destination organization.";
        }

        if (source.Id == destination.Id)
        {
            return "Source and destination must be different organizations.";
        }

        return null;
    }
}

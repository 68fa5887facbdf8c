/*
 * Finds the one enabled organization, other than the destination, whose normalized domain equals
 * the domain of an email address. It returns null when the email is malformed or when no
 * organization matches or more than one does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Organizations;

public static class OrganizationDomainResolver
{
    public static OrganizationProfile? ResolveSourceForEmail(
        string? email,
        Guid destinationOrganizationId,
        IEnumerable<OrganizationProfile> organizations)
    {
        ArgumentNullException.ThrowIfNull(organizations);
        var separator = email?.LastIndexOf('@') ?? -1;
        if (separator < 1 || separator >= email!.Length - 1) return null;
        var emailDomain = OrganizationProfileValidator.NormalizeDomain(email[(separator + 1)..]);
        if (string.IsNullOrWhiteSpace(emailDomain)) return null;

        var matches = organizations
            .Where(item => item.IsEnabled && item.Id != destinationOrganizationId)
            .Where(item => string.Equals(OrganizationProfileValidator.NormalizeDomain(item.Domain), emailDomain, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}

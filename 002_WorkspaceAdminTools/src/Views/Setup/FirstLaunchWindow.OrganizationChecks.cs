/*
 * Answers per-organization questions for the first-launch window by checking its shared id sets
 * and cloud session: whether a profile was added after opening, whether it needs notification
 * setup, and which cloud organization it matches.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    private bool IsNewOrganization(OrganizationProfile organization)
    {
        return !_organizationsPresentWhenOpened.Contains(organization.Id);
    }

    private bool RequiresNotificationSetup(OrganizationProfile item)
    {
        return _organizationsRequiringNotificationSetup.Contains(item.Id);
    }

    private string? FindCloudOrganizationId(OrganizationProfile organization)
    {
        // Read the field once so the null check and the lookup use the same session.
        var session = _setupCloudSession;
        if (session == null)
        {
            return null;
        }

        // Matches on normalized domains, ignoring case; the first match wins, and it returns null
        // if none matches.
        return session.Organizations
            .FirstOrDefault(cloudOrganization => string.Equals(
                OrganizationProfileValidator.NormalizeDomain(cloudOrganization.PrimaryDomain),
                OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                StringComparison.OrdinalIgnoreCase))
            ?.OrganizationId;
    }
}

/*
 * Picks which organization profiles get the identity setup step, and finds a profile's
 * organization id in the current cloud session by matching normalized domains ignoring case.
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
    private bool ShouldShowIdentitySetup(OrganizationProfile item)
    {
        return _organizationsRequiringNotificationSetup.Contains(item.Id);
    }

    private string? ResolveVisibleOrganizationId(OrganizationProfile organization)
    {
        CloudSession? session = _setupCloudSession;
        // Without a cloud session there is nothing to match against, so no id is returned.
        if (session is null)
        {
            return null;
        }

        // The first domain match wins, and a missing match gives null.
        return session.Organizations
            .FirstOrDefault(cloudOrganization => string.Equals(
                OrganizationProfileValidator.NormalizeDomain(cloudOrganization.PrimaryDomain),
                OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                StringComparison.OrdinalIgnoreCase))?.OrganizationId;
    }
}

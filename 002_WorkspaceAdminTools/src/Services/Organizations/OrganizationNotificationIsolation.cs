/*
 * Decides whether a cloud audit comment notification belongs to the currently active organization.
 */
using System;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.Services.Organizations;

internal static class OrganizationNotificationIsolation
{
    internal static bool BelongsToCurrent(WorkspaceAdminTools.Services.Cloud.CloudAuditCommentNotification notification)
    {
        // Demo mode accepts every notification without checking organization.
        if (DemoModeRuntime.IsActive) return true;
        var contextService = OrganizationContextService.Instance;
        var organization = contextService.Current.ActiveOrganization;
        // Requires an active organization accepted by view isolation, and a non-blank notification
        // id that case-insensitively equals its resolved cloud id.
        return organization is not null &&
            OrganizationViewIsolation.AcceptsContext(organization.Id) &&
            !string.IsNullOrWhiteSpace(notification.OrganizationId) &&
            string.Equals(contextService.ResolveCloudOrganizationId(organization), notification.OrganizationId, StringComparison.OrdinalIgnoreCase);
    }
}

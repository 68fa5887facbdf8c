/*
 * Wraps a ConnectorManager and adds gates before a connector is created: the directory sync
 * runtime gate, the PerformAdminActions authorization policy, then the awaited organization
 * license check. The first failing gate throws UnauthorizedAccessException with that gate's
 * message. Only after all three pass does ConnectorManager.CreateConnector run its own Demo Mode
 * and validation checks. Validate and SupportsCalendarAcl forward to the wrapped manager
 * unchanged.
 */
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using System.Collections.Generic;
using WorkspaceAdminTools.Core.Connectors;
using System;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

public sealed class DirectorySyncConnectorManager
{
    private readonly ConnectorManager _inner = new();

    public async Task<IOrganizationConnector> CreateConnectorAsync(OrganizationProfile organization)
    {
        string? synchronizationFailure = DirectorySyncRuntimeGate.Validate();
        if (synchronizationFailure != null)
            throw new UnauthorizedAccessException(synchronizationFailure);
        string? policyFailure = OrganizationExecutionAuthorizationGuard.Validate(organization, OrganizationPermission.PerformAdminActions);
        if (policyFailure != null)
            throw new UnauthorizedAccessException(policyFailure);
        string? licenseFailure = await DirectorySyncOrganizationLicenseGate.ValidateExecutionAsync(organization);
        if (licenseFailure != null)
            throw new UnauthorizedAccessException(licenseFailure);
        return _inner.CreateConnector(organization);
    }

    public IReadOnlyList<string> Validate(OrganizationProfile organization)
        => _inner.Validate(organization);

    public bool SupportsCalendarAcl(OrganizationProfile organization)
        => _inner.SupportsCalendarAcl(organization);
}

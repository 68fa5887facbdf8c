/*
 * Wraps ConnectorManager so that a directory-sync connector is created only after three gates pass
 * in order: the directory-sync runtime gate, authorization for PerformAdminActions, and the
 * organization's license check. Each failure is raised as an UnauthorizedAccessException carrying
 * that gate's message. Validation and calendar ACL queries pass straight through without the
 * gates.
 */
using WorkspaceAdminTools.Core.Configuration;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.Services.Connectors;

public sealed class DirectorySyncConnectorManager
{
    private readonly ConnectorManager _inner = new();

    public async Task<IOrganizationConnector> CreateConnectorAsync(OrganizationProfile organization)
    {
        string? runtimeFailure = DirectorySyncRuntimeGate.Validate();
        if (runtimeFailure != null) throw new UnauthorizedAccessException(runtimeFailure);

        string? authorizationFailure = OrganizationExecutionAuthorizationGuard.Validate(
            organization,
            OrganizationPermission.PerformAdminActions);
        if (authorizationFailure != null)
            throw new UnauthorizedAccessException(authorizationFailure);

        string? licenseFailure = await DirectorySyncOrganizationLicenseGate.ValidateExecutionAsync(organization);
        if (licenseFailure != null)
            throw new UnauthorizedAccessException(licenseFailure);

        return _inner.CreateConnector(organization);
    }

    public IReadOnlyList<string> Validate(OrganizationProfile organization) => _inner.Validate(organization);
    public bool SupportsCalendarAcl(OrganizationProfile organization) => _inner.SupportsCalendarAcl(organization);
}

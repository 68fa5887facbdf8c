/*
 * Reads, creates and deletes the organizational-unit governance records (Management Groups) of one
 * organization through the cloud API. A read first applies the demo-role access check, then
 * migrates any record that has a legacy record id but no ManagementGroupId: it copies the legacy
 * emails, sends the record and deletes the legacy entry, then reads the list again. Records that
 * need no migration are hydrated before they are returned. Writes and deletes need the demo Owner
 * role while demo isolation is active.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    public async Task<IReadOnlyList<CloudOrganizationalUnitGovernance>> GetOrganizationalUnitGovernanceAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // In demo mode this check runs before the local organization lookup or any HTTP call.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive
            && !WorkspaceAdminTools.Services.Demo.DemoRoleNavigationPolicy.For(
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Role).HasOrganizationAccess)
        {
            throw new UnauthorizedAccessException(
                "The selected Demo role has no organization Management Group access.");
        }

        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(
            HttpMethod.Get,
            "api/organizations/" + organizationId + "/organizational-units");
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content
            .ReadFromJsonAsync<List<CloudOrganizationalUnitGovernance>>(cancellationToken)
            ?? [];
        // ToArray takes a snapshot of the matching records, so the awaited calls in the loop do
        // not run over a live query.
        var migrated = false;
        foreach (var value in values
            .Where(x => string.IsNullOrWhiteSpace(x.ManagementGroupId)
                && !string.IsNullOrWhiteSpace(x.LegacyRecordId))
            .ToArray())
        {
            // The id is kept in a local variable so the delete below uses the legacy id as it came
            // from the response.
            var legacyRecordId = value.LegacyRecordId;
            value.OwnerEmail = value.LegacyOwnerEmail;
            value.AdministratorEmails = value.LegacyAdministratorEmails;
            value.MemberEmails = value.LegacyMemberEmails;
            await PrepareManagementGroupForCloudAsync(organization, value, cancellationToken);
            await SendManagementGroupAsync(organizationId, value, cancellationToken);
            // An empty management group id together with the legacy id removes the old record by
            // its legacy key.
            await DeleteManagementGroupRecordAsync(
                organizationId, "", legacyRecordId, cancellationToken);
            migrated = true;
        }

        if (migrated)
        {
            // The repeated read returns records in their migrated form and hydrates them itself,
            // so this call skips the hydration loop below.
            return await GetOrganizationalUnitGovernanceAsync(organizationId, cancellationToken);
        }

        foreach (var value in values)
        {
            await HydrateManagementGroupAsync(organization, value, cancellationToken);
        }

        return values;
    }

    public async Task UpsertOrganizationalUnitGovernanceAsync(
        string organizationId,
        CloudOrganizationalUnitGovernance value,
        CancellationToken cancellationToken = default)
    {
        // The role check runs first, so a rejected demo call changes no cloud state.
        RequireDemoManagementGroupOwner();
        var organization = ResolveLocalOrganization(organizationId);
        await PrepareManagementGroupForCloudAsync(organization, value, cancellationToken);
        await SendManagementGroupAsync(organizationId, value, cancellationToken);
        await WatIdentityMapService.Current.TrySyncSharedAsync(
            organization.Id, cancellationToken);
    }

    public async Task DeleteOrganizationalUnitGovernanceAsync(
        string organizationId,
        string path,
        CancellationToken cancellationToken = default)
    {
        RequireDemoManagementGroupOwner();
        // The lookup goes through the full read, so it can trigger migration too, and it takes the
        // first path that matches without regard to case.
        var governance = (await GetOrganizationalUnitGovernanceAsync(
            organizationId, cancellationToken))
            .FirstOrDefault(x => string.Equals(
                x.OrganizationalUnitPath,
                path,
                StringComparison.OrdinalIgnoreCase));
        if (governance == null)
        {
            throw new InvalidOperationException("Management Group was not found.");
        }

        // This is the reverse of the legacy delete: the record is addressed by its
        // ManagementGroupId, with an empty legacy id.
        await DeleteManagementGroupRecordAsync(
            organizationId,
            governance.ManagementGroupId,
            "",
            cancellationToken);
    }

    private static void RequireDemoManagementGroupOwner()
    {
        // This check is stricter than the read check because the role name must equal "Owner"
        // regardless of case, and it does nothing outside demo isolation.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive
            && !string.Equals(
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Role,
                "Owner",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                "Only an organization Owner can configure Demo Management Groups. No Demo cloud state was changed.");
        }
    }

}

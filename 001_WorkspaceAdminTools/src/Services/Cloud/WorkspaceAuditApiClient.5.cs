using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Sends the value exactly as given. No identity mapping happens here, so opaque IDs must
    /// already be set.
    /// </summary>
    private async Task SendGenericAsync(
        string organizationId,
        CloudGenericIdGovernance value,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/generic-ids");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteGenericIdAsync(
        string organizationId,
        string email,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        // The email is mapped the same way as on upload, so it yields the opaque ID the record was
        // stored under. The email also serves as the display value.
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", email, email, cancellationToken);
        // An empty legacy ID makes the delete address the record by WatId.
        await DeleteGenericRecordAsync(organizationId, watId, "", cancellationToken);
    }

    private async Task DeleteGenericRecordAsync(
        string organizationId,
        string watId,
        string legacyRecordId,
        CancellationToken cancellationToken)
    {
        // A legacy record ID takes precedence. With an empty one the record is addressed by its
        // opaque ID. The endpoint receives exactly one of the two.
        var query = !string.IsNullOrWhiteSpace(legacyRecordId)
            ? "legacyRecordId=" + Uri.EscapeDataString(legacyRecordId)
            : "watId=" + Uri.EscapeDataString(watId);
        using var request = CreateRequest(
            HttpMethod.Delete,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/generic-ids?{query}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudFreelancerGovernance>> GetFreelancersAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/freelancers");
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content
            .ReadFromJsonAsync<List<CloudFreelancerGovernance>>(cancellationToken)
            ?? [];
        var migrated = false;
        // Legacy records have no WatId but still hold the plaintext email. Their legacy fields are
        // copied into the working fields, so they go through the same mapping as a normal upsert.
        foreach (var value in values
            .Where(x => string.IsNullOrWhiteSpace(x.WatId)
                && !string.IsNullOrWhiteSpace(x.LegacyEmail))
            .ToArray())
        {
            // Captured before preparation, because PrepareFreelancerForCloudAsync clears
            // LegacyRecordId, and the delete below needs the old ID to remove the legacy record.
            var legacyRecordId = value.LegacyRecordId;
            value.Email = value.LegacyEmail;
            value.DisplayName = value.LegacyDisplayName;
            value.AssignedPmEmail = value.LegacyAssignedPmEmail;
            await PrepareFreelancerForCloudAsync(organization, value, cancellationToken);
            // The upload comes before the delete, so the legacy record is removed only after its
            // opaque-ID replacement was sent.
            await SendFreelancerAsync(organizationId, value, cancellationToken);
            await DeleteFreelancerRecordAsync(
                organizationId, "", legacyRecordId, cancellationToken);
            migrated = true;
        }

        if (migrated)
        {
            // Refetches so the caller gets the server's copy of the migrated records. Migrated
            // records now carry a WatId, so the next pass no longer selects them for migration.
            return await GetFreelancersAsync(organizationId, cancellationToken);
        }

        foreach (var value in values)
        {
            await HydrateFreelancerAsync(organization, value, cancellationToken);
        }

        return values;
    }

    public async Task UpsertFreelancerAsync(
        string organizationId,
        CloudFreelancerGovernance value,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        // After this call the caller's object holds the opaque IDs and has empty legacy fields.
        await PrepareFreelancerForCloudAsync(organization, value, cancellationToken);
        await SendFreelancerAsync(organizationId, value, cancellationToken);
        await WatIdentityMapService.Current.TrySyncSharedAsync(
            organization.Id, cancellationToken);
    }

    /// <summary>
    /// Sends the value exactly as given. Callers run PrepareFreelancerForCloudAsync first.
    /// </summary>
    private async Task SendFreelancerAsync(
        string organizationId,
        CloudFreelancerGovernance value,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/freelancers");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteFreelancerAsync(
        string organizationId,
        string email,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", email, email, cancellationToken);
        // An empty legacy ID makes the delete address the record by WatId.
        await DeleteFreelancerRecordAsync(organizationId, watId, "", cancellationToken);
    }

    private async Task DeleteFreelancerRecordAsync(
        string organizationId,
        string watId,
        string legacyRecordId,
        CancellationToken cancellationToken)
    {
        var query = !string.IsNullOrWhiteSpace(legacyRecordId)
            ? "legacyRecordId=" + Uri.EscapeDataString(legacyRecordId)
            : "watId=" + Uri.EscapeDataString(watId);
        using var request = CreateRequest(
            HttpMethod.Delete,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/freelancers?{query}");
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudAccountGovernanceSettings> GetAccountGovernanceSettingsAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/settings");
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var value = await response.Content
            .ReadFromJsonAsync<CloudAccountGovernanceSettings>(cancellationToken)
            ?? new CloudAccountGovernanceSettings();
        // Migrates only when no opaque PMO IDs exist yet and legacy emails are present. The update
        // clears LegacyPmoEmails, so the refetch does not enter this branch again.
        if (value.PmoWatIds.Count == 0 && value.LegacyPmoEmails.Count > 0)
        {
            value.PmoEmails = value.LegacyPmoEmails;
            await UpdateAccountGovernanceSettingsAsync(organizationId, value, cancellationToken);
            return await GetAccountGovernanceSettingsAsync(organizationId, cancellationToken);
        }

        // Rebuilt from the opaque IDs on every read. IDs that resolve to blank are dropped, so the
        // list can be shorter than PmoWatIds.
        value.PmoEmails = [];
        foreach (var watId in value.PmoWatIds)
        {
            var resolved = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
                organization.Id, watId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                value.PmoEmails.Add(resolved);
            }
        }
        return value;
    }

    public async Task UpdateAccountGovernanceSettingsAsync(
        string organizationId,
        CloudAccountGovernanceSettings value,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        value.PmoWatIds = [];
        // Blank entries are skipped and duplicates differing only in case are collapsed. The first
        // spelling of each email is the one that is mapped.
        foreach (var email in value.PmoEmails
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            value.PmoWatIds.Add(await WatIdentityMapService.Current
                .GetOrCreateOpaqueIdAsync(
                    organization, "User", email, email, cancellationToken));
        }
        // Cleared so the PUT carries no plaintext PMO emails. The caller's object is changed in
        // place.
        value.LegacyPmoEmails = [];
        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/settings");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Runs only after the PUT succeeded, so the shared identity map is synced for IDs the
        // server now references.
        await WatIdentityMapService.Current.TrySyncSharedAsync(
            organization.Id, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudAccountActionItem>> GetAccountActionCenterAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/action-center");
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content
            .ReadFromJsonAsync<List<CloudAccountActionItem>>(cancellationToken)
            ?? [];
        foreach (var value in values)
        {
            // Each item costs three map lookups: the account's email, the account's display name
            // and the decision owner's email.
            value.AccountEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
                organization.Id, value.AccountWatId, cancellationToken);
            value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(
                organization.Id, value.AccountWatId, cancellationToken);
            value.DecisionOwnerEmail = await WatIdentityMapService.Current
                .ResolveSourceKeyAsync(
                    organization.Id,
                    value.DecisionOwnerWatId,
                    cancellationToken);
        }
        return values;
    }

    public async Task<IReadOnlyList<CloudLifecycleReminderPreview>> GetLifecycleReminderPreviewAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(
            HttpMethod.Get,
            $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/reminder-preview");
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content
            .ReadFromJsonAsync<List<CloudLifecycleReminderPreview>>(cancellationToken)
            ?? [];
        foreach (var value in values)
        {
            // Only the account email is resolved. The preview carries no other opaque IDs that are
            // mapped here.
            value.AccountEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
                organization.Id, value.AccountWatId, cancellationToken);
        }
        return values;
    }

    public async Task<IReadOnlyList<CloudOrganizationalUnitGovernance>> GetOrganizationalUnitGovernanceAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // Reads are gated by the Demo role's organization access, while writes require the Owner
        // role through RequireDemoManagementGroupOwner.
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
        var migrated = false;
        // Unlike freelancers, a group counts as legacy when it lacks a ManagementGroupId but has a
        // legacy record ID.
        foreach (var value in values
            .Where(x => string.IsNullOrWhiteSpace(x.ManagementGroupId)
                && !string.IsNullOrWhiteSpace(x.LegacyRecordId))
            .ToArray())
        {
            // Same order as the freelancer migration: keep the legacy ID, upload the mapped group,
            // then delete the old record by that ID.
            var legacyRecordId = value.LegacyRecordId;
            value.OwnerEmail = value.LegacyOwnerEmail;
            value.AdministratorEmails = value.LegacyAdministratorEmails;
            value.MemberEmails = value.LegacyMemberEmails;
            await PrepareManagementGroupForCloudAsync(organization, value, cancellationToken);
            await SendManagementGroupAsync(organizationId, value, cancellationToken);
            await DeleteManagementGroupRecordAsync(
                organizationId, "", legacyRecordId, cancellationToken);
            migrated = true;
        }

        if (migrated)
        {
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
        // Checked before any identity mapping or request, so a Demo role other than Owner changes
        // nothing, as the exception message states.
        RequireDemoManagementGroupOwner();
        var organization = ResolveLocalOrganization(organizationId);
        await PrepareManagementGroupForCloudAsync(organization, value, cancellationToken);
        await SendManagementGroupAsync(organizationId, value, cancellationToken);
        await WatIdentityMapService.Current.TrySyncSharedAsync(
            organization.Id, cancellationToken);
    }

    /// <summary>
    /// Sends the value exactly as given. Callers run PrepareManagementGroupForCloudAsync first.
    /// </summary>
    private async Task SendManagementGroupAsync(
        string organizationId,
        CloudOrganizationalUnitGovernance value,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Put,
            "api/organizations/" + organizationId + "/organizational-units");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteOrganizationalUnitGovernanceAsync(
        string organizationId,
        string path,
        CancellationToken cancellationToken = default)
    {
        RequireDemoManagementGroupOwner();
        // Looks the group up through the full read, which also runs any pending migration, so
        // ManagementGroupId is filled in before the delete. Paths match case-insensitively and the
        // first match wins.
        var governance = (await GetOrganizationalUnitGovernanceAsync(
            organizationId, cancellationToken))
            .FirstOrDefault(x => string.Equals(
                x.OrganizationalUnitPath,
                path,
                StringComparison.OrdinalIgnoreCase));
        // An unknown path is an error rather than a silent no-op.
        if (governance == null)
        {
            throw new InvalidOperationException("Management Group was not found.");
        }

        await DeleteManagementGroupRecordAsync(
            organizationId,
            governance.ManagementGroupId,
            "",
            cancellationToken);
    }

    private static void RequireDemoManagementGroupOwner()
    {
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

    private async Task DeleteManagementGroupRecordAsync(
        string organizationId,
        string managementGroupId,
        string legacyRecordId,
        CancellationToken cancellationToken)
    {
        // Same rule as for the other record types: a legacy ID wins, otherwise the management
        // group ID is used.
        var query = !string.IsNullOrWhiteSpace(legacyRecordId)
            ? "legacyRecordId=" + Uri.EscapeDataString(legacyRecordId)
            : "managementGroupId=" + Uri.EscapeDataString(managementGroupId);
        using var request = CreateRequest(
            HttpMethod.Delete,
            "api/organizations/" + organizationId + "/organizational-units?" + query);
        using var response = await _httpClient
            .SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Maps a cloud organization ID back to the local profile that owns the identity map, comparing
    /// case-insensitively. This throws before any request is sent when no local profile matches.
    /// </summary>
    private static WorkspaceAdminTools.Models.Organizations.OrganizationProfile ResolveLocalOrganization(
        string cloudOrganizationId)
    {
        var context = OrganizationContextService.Instance;
        return context.Current.ConfiguredOrganizations
            .FirstOrDefault(x => string.Equals(
                context.ResolveCloudOrganizationId(x),
                cloudOrganizationId,
                StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                "The cloud organization is not mapped to a local WAT organization profile.");
    }

    /// <summary>
    /// Same contract as the freelancer preparation: the emails become opaque IDs and the legacy
    /// fields are blanked in place.
    /// </summary>
    private static async Task PrepareGenericForCloudAsync(
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile organization,
        CloudGenericIdGovernance value,
        CancellationToken cancellationToken)
    {
        value.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.Email, value.DisplayName, cancellationToken);
        value.OwnerWatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.OwnerEmail, value.OwnerEmail, cancellationToken);
        value.LegacyEmail = value.LegacyDisplayName = value.LegacyOwnerEmail
            = value.LegacyRecordId = "";
    }

    /// <summary>
    /// Resolves the generic ID's and owner's opaque IDs back to emails and the display name.
    /// </summary>
    private static async Task HydrateGenericAsync(
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile organization,
        CloudGenericIdGovernance value,
        CancellationToken cancellationToken)
    {
        value.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
            organization.Id, value.WatId, cancellationToken);
        value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(
            organization.Id, value.WatId, cancellationToken);
        value.OwnerEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
            organization.Id, value.OwnerWatId, cancellationToken);
    }

    /// <summary>
    /// Replaces the freelancer's and PM's emails with opaque IDs and blanks every legacy field, so
    /// the upload carries opaque IDs instead of the legacy plaintext. The caller's object is
    /// mutated.
    /// </summary>
    private static async Task PrepareFreelancerForCloudAsync(
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile organization,
        CloudFreelancerGovernance value,
        CancellationToken cancellationToken)
    {
        value.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.Email, value.DisplayName, cancellationToken);
        // The PM email is passed as its own display value, so the map holds no separate name for
        // the PM.
        value.AssignedPmWatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.AssignedPmEmail, value.AssignedPmEmail, cancellationToken);
        value.LegacyEmail = value.LegacyDisplayName = value.LegacyAssignedPmEmail
            = value.LegacyRecordId = "";
    }

    /// <summary>
    /// The reverse of PrepareFreelancerForCloudAsync. The opaque IDs from the server are resolved
    /// into email and display name for local use.
    /// </summary>
    private static async Task HydrateFreelancerAsync(
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile organization,
        CloudFreelancerGovernance value,
        CancellationToken cancellationToken)
    {
        value.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
            organization.Id, value.WatId, cancellationToken);
        value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(
            organization.Id, value.WatId, cancellationToken);
        value.AssignedPmEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
            organization.Id, value.AssignedPmWatId, cancellationToken);
    }

}

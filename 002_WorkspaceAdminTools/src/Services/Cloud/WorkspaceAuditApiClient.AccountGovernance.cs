/*
 * Account-governance and licensing-product calls of the audit API client. Each method builds a
 * request with CreateRequest, sends it through the shared _httpClient, passes the response to
 * EnsureSuccessAsync, and only then reads any JSON body. Governance records on the server are
 * keyed by wat ids, while callers work with emails. Reads turn wat ids back into emails through
 * WatIdentityMapService.Current, and the settings write and the deletes look up wat ids for
 * emails. Reads of generic ids, freelancers and settings also migrate rows that still carry only
 * legacy email fields: they are rewritten in the new form, the legacy data is removed, and the
 * data is fetched again.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Posts the product as JSON and returns the server's copy. A body that deserializes to null
    /// raises InvalidOperationException instead of returning null.
    /// </summary>
    public async Task<CloudLicenseProduct> CreateLicenseProductAsync(SaveCloudLicenseProduct product, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/products");
        request.Content = JsonContent.Create(product);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicenseProduct>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing product.");
    }

    public async Task<CloudLicenseProduct> UpdateLicenseProductAsync(string productId, SaveCloudLicenseProduct product, CancellationToken cancellationToken = default)
    {
        // EscapeDataString keeps characters such as '/' or '?' in the id inside one path segment,
        // so they cannot change the route.
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/products/{Uri.EscapeDataString(productId)}");
        request.Content = JsonContent.Create(product);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicenseProduct>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing product.");
    }

    /// <summary>
    /// Sends a DELETE on the product path and reads nothing back, so the outcome rests only on
    /// EnsureSuccessAsync.
    /// </summary>
    public async Task ArchiveLicenseProductAsync(string productId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/products/{Uri.EscapeDataString(productId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the organization's generic ids after HydrateGenericAsync has filled them in, first
    /// migrating any rows that have only legacy fields.
    /// </summary>
    public async Task<IReadOnlyList<CloudGenericIdGovernance>> GetGenericIdsAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/generic-ids");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null body is treated as an empty list, which skips both loops and returns an
        // empty result.
        var values = await response.Content.ReadFromJsonAsync<List<CloudGenericIdGovernance>>(cancellationToken) ?? [];
        var migrated = false;
        // A row needs migration when it has no wat id but still has a legacy email. ToArray
        // snapshots the matches before the loop starts awaiting calls that change server data.
        foreach (var value in values.Where(x => string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyEmail)).ToArray())
        {
            // The legacy id is captured up front and used for the delete after the record has been
            // rewritten and sent.
            var legacyRecordId = value.LegacyRecordId;
            // Copies the legacy email, display name and owner into the current fields, so
            // PrepareGenericForCloudAsync works from the same inputs as a newly entered record.
            value.Email = value.LegacyEmail;
            value.DisplayName = value.LegacyDisplayName;
            value.OwnerEmail = value.LegacyOwnerEmail;
            await PrepareGenericForCloudAsync(organization, value, cancellationToken);
            // The new record is written before the legacy one is deleted. If the delete fails, the
            // entry is duplicated rather than lost.
            await SendGenericAsync(organizationId, value, cancellationToken);
            // An empty wat id with a non-blank legacy id makes DeleteGenericRecordAsync build a
            // legacyRecordId query instead of a watId one.
            await DeleteGenericRecordAsync(organizationId, string.Empty, legacyRecordId, cancellationToken);
            migrated = true;
        }
        // After any migration the list is fetched again, so the caller gets the rows as the server
        // now stores them rather than the locally rewritten objects.
        if (migrated)
            return await GetGenericIdsAsync(organizationId, cancellationToken);
        // Hydration runs only on a pass with no migration, so each item returned is hydrated once.
        foreach (var value in values)
            await HydrateGenericAsync(organization, value, cancellationToken);
        return values;
    }

    /// <summary>
    /// Prepares the record against the local organization and PUTs it. Only after that request has
    /// been checked does it ask the identity map to sync shared data for the organization's Id.
    /// </summary>
    public async Task UpsertGenericIdAsync(string organizationId, CloudGenericIdGovernance value, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        await PrepareGenericForCloudAsync(organization, value, cancellationToken);
        await SendGenericAsync(organizationId, value, cancellationToken);
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }

    /// <summary>
    /// The body is an object with a single boolean "enabled" property, and the management group id
    /// is escaped into the path.
    /// </summary>
    public async Task SetManagementGroupCoreSyncAsync(string organizationId, string managementGroupId, bool enabled, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/organizational-units/{Uri.EscapeDataString(managementGroupId)}/core-sync");
        request.Content = JsonContent.Create(new { enabled });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Sends every generic id and freelancer, as read and hydrated here, back to the server one at
    /// a time, and returns how many were sent. For example, 3 generic ids and 2 freelancers give 5.
    /// Because the reads run first, any legacy rows have already been migrated.
    /// </summary>
    public async Task<int> PublishReadableAccountGovernanceAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var generic = await GetGenericIdsAsync(organizationId, cancellationToken);
        var freelancers = await GetFreelancersAsync(organizationId, cancellationToken);
        foreach (var value in generic) await SendGenericAsync(organizationId, value, cancellationToken);
        foreach (var value in freelancers) await SendFreelancerAsync(organizationId, value, cancellationToken);
        return generic.Count + freelancers.Count;
    }

    /// <summary>
    /// One PUT to the collection endpoint, used alike by upserts, migration and publishing.
    /// </summary>
    private async Task SendGenericAsync(string organizationId, CloudGenericIdGovernance value, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/generic-ids");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Deletes by wat id. The identity map service supplies the wat id for the email, which is
    /// passed as both key arguments, and the empty legacy id selects the watId query form.
    /// </summary>
    public async Task DeleteGenericIdAsync(string organizationId, string email, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", email, email, cancellationToken);
        await DeleteGenericRecordAsync(organizationId, watId, string.Empty, cancellationToken);
    }

    private async Task DeleteGenericRecordAsync(string organizationId, string watId, string legacyRecordId, CancellationToken cancellationToken)
    {
        // A blank legacy id selects ?watId=..., otherwise ?legacyRecordId=... is used. Only one
        // parameter is ever sent, and its value is escaped for the query string.
        var watParameter = string.IsNullOrWhiteSpace(legacyRecordId) ? $"watId={Uri.EscapeDataString(watId)}" : $"legacyRecordId={Uri.EscapeDataString(legacyRecordId)}";
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/generic-ids?{watParameter}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Follows the same read, migrate, re-read and hydrate flow as GetGenericIdsAsync, but for
    /// freelancer rows. The legacy assigned PM email takes the place of the owner email.
    /// </summary>
    public async Task<IReadOnlyList<CloudFreelancerGovernance>> GetFreelancersAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/freelancers");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<CloudFreelancerGovernance>>(cancellationToken) ?? [];
        var migrated = false;
        foreach (var value in values.Where(x => string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyEmail)).ToArray())
        {
            var legacyRecordId = value.LegacyRecordId;
            value.Email = value.LegacyEmail;
            value.DisplayName = value.LegacyDisplayName;
            value.AssignedPmEmail = value.LegacyAssignedPmEmail;
            await PrepareFreelancerForCloudAsync(organization, value, cancellationToken);
            await SendFreelancerAsync(organizationId, value, cancellationToken);
            // Removes the legacy freelancer row by its captured id once the migrated copy has been
            // sent.
            await DeleteFreelancerRecordAsync(organizationId, string.Empty, legacyRecordId, cancellationToken);
            migrated = true;
        }
        if (migrated)
            return await GetFreelancersAsync(organizationId, cancellationToken);
        foreach (var value in values)
            await HydrateFreelancerAsync(organization, value, cancellationToken);
        return values;
    }

    /// <summary>
    /// Works like UpsertGenericIdAsync for freelancers: prepare, PUT, then sync the identity map
    /// for the organization.
    /// </summary>
    public async Task UpsertFreelancerAsync(string organizationId, CloudFreelancerGovernance value, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        await PrepareFreelancerForCloudAsync(organization, value, cancellationToken);
        await SendFreelancerAsync(organizationId, value, cancellationToken);
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }

    private async Task SendFreelancerAsync(string organizationId, CloudFreelancerGovernance value, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/freelancers");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteFreelancerAsync(string organizationId, string email, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        // Resolves the email to a wat id in the same way as DeleteGenericIdAsync, so the
        // freelancer row is deleted through the watId query form.
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", email, email, cancellationToken);
        await DeleteFreelancerRecordAsync(organizationId, watId, string.Empty, cancellationToken);
    }

    private async Task DeleteFreelancerRecordAsync(string organizationId, string watId, string legacyRecordId, CancellationToken cancellationToken)
    {
        // Builds the query as DeleteGenericRecordAsync does, but against the freelancers endpoint.
        var watParameter = string.IsNullOrWhiteSpace(legacyRecordId) ? $"watId={Uri.EscapeDataString(watId)}" : $"legacyRecordId={Uri.EscapeDataString(legacyRecordId)}";
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/freelancers?{watParameter}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the settings with PmoEmails rebuilt from the stored PMO wat ids. A null body becomes
    /// a default settings object.
    /// </summary>
    public async Task<CloudAccountGovernanceSettings> GetAccountGovernanceSettingsAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/settings");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var value = await response.Content.ReadFromJsonAsync<CloudAccountGovernanceSettings>(cancellationToken) ?? new();
        // This is the migration case: no wat ids are stored yet, but legacy emails are present.
        // The emails are saved through UpdateAccountGovernanceSettingsAsync, which converts them
        // to wat ids and clears the legacy list. The settings are then read again, so the result
        // comes from the resolve branch below.
        if (value.PmoWatIds.Count == 0 && value.LegacyPmoEmails.Count > 0)
        {
            value.PmoEmails = value.LegacyPmoEmails;
            await UpdateAccountGovernanceSettingsAsync(organizationId, value, cancellationToken);
            return await GetAccountGovernanceSettingsAsync(organizationId, cancellationToken);
        }
        // PmoEmails is rebuilt from scratch so it reflects only the wat ids. An id whose resolved
        // email is blank is dropped, so this list can be shorter than PmoWatIds.
        value.PmoEmails = [];
        foreach (var watId in value.PmoWatIds)
        {
            var email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, watId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(email)) value.PmoEmails.Add(email);
        }
        return value;
    }

    /// <summary>
    /// PmoWatIds is replaced from PmoEmails before sending, so on a save the emails decide which
    /// wat ids are stored.
    /// </summary>
    public async Task UpdateAccountGovernanceSettingsAsync(string organizationId, CloudAccountGovernanceSettings value, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        value.PmoWatIds = [];
        // Blank entries are skipped and case-insensitive duplicates collapse. For example, ["A@x",
        // "a@x", " "] yields a single wat id.
        foreach (var email in value.PmoEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            value.PmoWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", email, email, cancellationToken));
        // Emptying the legacy list stops the next GetAccountGovernanceSettingsAsync from taking
        // the migration branch again.
        value.LegacyPmoEmails = [];
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/settings");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Identity sync runs only after the settings PUT has been checked.
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }

    /// <summary>
    /// Fills each action item's account email, display name and decision owner email from its two
    /// wat ids. This takes three awaited identity-map lookups per item, run one after another.
    /// </summary>
    public async Task<IReadOnlyList<CloudAccountActionItem>> GetAccountActionCenterAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/action-center");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<CloudAccountActionItem>>(cancellationToken) ?? [];
        foreach (var value in values)
        {
            value.AccountEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.AccountWatId, cancellationToken);
            value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(organization.Id, value.AccountWatId, cancellationToken);
            value.DecisionOwnerEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.DecisionOwnerWatId, cancellationToken);
        }
        return values;
    }

    /// <summary>
    /// Like the action center read, except that only the account email is resolved for each preview
    /// item.
    /// </summary>
    public async Task<IReadOnlyList<CloudLifecycleReminderPreview>> GetLifecycleReminderPreviewAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/reminder-preview");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<CloudLifecycleReminderPreview>>(cancellationToken) ?? [];
        foreach (var value in values)
            value.AccountEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.AccountWatId, cancellationToken);
        return values;
    }

    /// <summary>
    /// PUTs a management group's governance record to the organization's organizational-units
    /// collection.
    /// </summary>
    private async Task SendManagementGroupAsync(string organizationId, CloudOrganizationalUnitGovernance value, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/organizational-units");
        request.Content = JsonContent.Create(value);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}

using System.Net.Http.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    public async Task<IReadOnlyList<CloudLicenseAdmin>> GetLicenseAdminsAsync(CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Demo mode lists admins only after this availability check. The add and remove calls
            // below have no demo branch and always send their requests.
            DemoModeRuntime.EnsureOperationAvailable(false);
            // Demo admins are personas whose role contains "License", in any case, across every
            // sample organization. The same email in two organizations gives one admin, and the
            // first one found wins.
            return DemoOrganizationCatalog.GetProfiles()
                .SelectMany(profile => DemoModeRuntime.ForOrganization(profile.Domain).Personas)
                .Where(persona => persona.Role.Contains("License", StringComparison.OrdinalIgnoreCase))
                .Select(persona => new CloudLicenseAdmin
                {
                    Email = persona.Email,
                    IsActive = true,
                    IsIdentityBound = true
                })
                .DistinctBy(admin => admin.Email, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        using var request = CreateRequest(HttpMethod.Get, "api/licensing/admins");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null body yields an empty list rather than null, and the list getters below all
        // do the same. The single-object reads throw instead, because callers expect a value.
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseAdmin>>(cancellationToken) ?? new List<CloudLicenseAdmin>();
    }

    public async Task AddLicenseAdminAsync(string email, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/admins");
        request.Content = JsonContent.Create(new { Email = email });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RemoveLicenseAdminAsync(string email, CancellationToken cancellationToken = default)
    {
        // The email travels in the query string, so it is escaped. A "+" in an address would
        // otherwise be read as a space.
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/admins?email={Uri.EscapeDataString(email)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudOrganizationEntitlement> GetOrganizationEntitlementAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // The demo entitlement is built from the id alone. No organization lookup takes place
        // here, so any id is passed to the builder.
        if (DemoModeRuntime.IsActive)
        {
            return BuildDemoEntitlement(organizationId);
        }

        // Each id placed in a path is escaped, so a "/" or "?" in it cannot change the route.
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/entitlement");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganizationEntitlement>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty entitlement response.");
    }

    public async Task<IReadOnlyList<CloudLicensingOrganization>> GetLicensingOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Sample organizations use their domain as both the code and the primary domain, and
            // the Guid-style Id as a string for OrganizationId.
            return DemoOrganizationCatalog.GetProfiles()
                .Select(profile => new CloudLicensingOrganization
                {
                    OrganizationId = profile.Id.ToString(),
                    OrganizationCode = profile.Domain,
                    DisplayName = profile.DisplayName,
                    PrimaryDomain = profile.Domain
                })
                .ToArray();
        }

        using var request = CreateRequest(HttpMethod.Get, "api/licensing/licenses/organizations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicensingOrganization>>(cancellationToken) ?? new List<CloudLicensingOrganization>();
    }

    public async Task<IReadOnlyList<CloudIssuedLicenseAddOn>> GetIssuedLicenseAddOnsAsync(
        string licenseId,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // In demo mode a license id maps back to at most one profile, the one whose derived
            // demo license id matches, ignoring case. An unknown id gives an empty list, not an
            // error.
            return DemoOrganizationCatalog.GetProfiles()
                .Where(profile => string.Equals(DemoLicenseId(profile.Id.ToString()), licenseId, StringComparison.OrdinalIgnoreCase))
                .Select(profile => BuildDemoIssuedLicenseAddOn(profile.Id.ToString(), licenseId))
                .ToArray();
        }

        using var request = CreateRequest(HttpMethod.Get, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudIssuedLicenseAddOn>>(cancellationToken) ?? new List<CloudIssuedLicenseAddOn>();
    }

    public async Task AssignIssuedLicenseAddOnAsync(
        string licenseId,
        AssignCloudLicenseAddOnRequest addOn,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons");
        request.Content = JsonContent.Create(addOn);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SetIssuedLicenseAddOnStatusAsync(
        string licenseId,
        string addOnAssignmentId,
        string status,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Put,
            $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons/{Uri.EscapeDataString(addOnAssignmentId)}/status");
        request.Content = JsonContent.Create(new { Status = status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudIssuedLicense>> GetIssuedLicensesAsync(
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            IEnumerable<OrganizationProfile> profiles = DemoOrganizationCatalog.GetProfiles();
            // A null, empty or whitespace organization id means no filter, both in demo mode and
            // in the query string below.
            if (!string.IsNullOrWhiteSpace(organizationId))
            {
                // The demo filter compares the profile Id as a string, ignoring case, so callers
                // must pass the same string form that GetLicensingOrganizationsAsync returns.
                profiles = profiles.Where(profile => profile.Id.ToString().Equals(organizationId, StringComparison.OrdinalIgnoreCase));
            }

            return profiles.Select(profile => BuildDemoIssuedLicense(profile)).ToArray();
        }

        var url = "api/licensing/licenses";
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            url += $"?organizationId={Uri.EscapeDataString(organizationId)}";
        }

        using var request = CreateRequest(HttpMethod.Get, url);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudIssuedLicense>>(cancellationToken) ?? new List<CloudIssuedLicense>();
    }

    public async Task IssueLicenseAsync(IssueCloudLicenseRequest license, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/licenses");
        request.Content = JsonContent.Create(license);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SetIssuedLicenseStatusAsync(string licenseId, string status, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/status");
        request.Content = JsonContent.Create(new { Status = status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateIssuedLicenseExpirationAsync(
        string licenseId,
        DateTime? expiresUtc,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/expiration");
        // A null expiry is sent as JSON null. The request still goes out, so the server decides
        // what a missing expiry means.
        request.Content = JsonContent.Create(new { ExpiresUtc = expiresUtc });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudLicensePlan>> GetLicensePlansAsync(
        string? productId = null,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            return BuildDemoLicensePlans(productId);
        }

        var url = "api/licensing/plans";
        if (!string.IsNullOrWhiteSpace(productId))
        {
            url += $"?productId={Uri.EscapeDataString(productId)}";
        }

        using var request = CreateRequest(HttpMethod.Get, url);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicensePlan>>(cancellationToken) ?? new List<CloudLicensePlan>();
    }

    public async Task<CloudLicensePlan> CreateLicensePlanAsync(
        SaveCloudLicensePlan plan,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/plans");
        request.Content = JsonContent.Create(plan);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicensePlan>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing plan.");
    }

    public async Task<CloudLicensePlan> UpdateLicensePlanAsync(
        string planId,
        SaveCloudLicensePlan plan,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/plans/{Uri.EscapeDataString(planId)}");
        request.Content = JsonContent.Create(plan);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicensePlan>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing plan.");
    }

    public async Task ArchiveLicensePlanAsync(string planId, CancellationToken cancellationToken = default)
    {
        // Archiving uses DELETE on the plan resource, and the product archive below works the same
        // way.
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/plans/{Uri.EscapeDataString(planId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudLicenseProduct>> GetLicenseProductsAsync(CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            return BuildDemoLicenseProducts();
        }

        using var request = CreateRequest(HttpMethod.Get, "api/licensing/products");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseProduct>>(cancellationToken) ?? new List<CloudLicenseProduct>();
    }

    public async Task<CloudLicenseProduct> CreateLicenseProductAsync(
        SaveCloudLicenseProduct product,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/products");
        request.Content = JsonContent.Create(product);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicenseProduct>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing product.");
    }

    public async Task<CloudLicenseProduct> UpdateLicenseProductAsync(
        string productId,
        SaveCloudLicenseProduct product,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/products/{Uri.EscapeDataString(productId)}");
        request.Content = JsonContent.Create(product);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicenseProduct>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing product.");
    }

    public async Task ArchiveLicenseProductAsync(string productId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/products/{Uri.EscapeDataString(productId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudGenericIdGovernance>> GetGenericIdsAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // The local organization is resolved before any request, so an unknown id fails before the
        // server is contacted.
        var organization = ResolveLocalOrganization(organizationId);

        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/account-governance/generic-ids");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<CloudGenericIdGovernance>>(cancellationToken)
            ?? new List<CloudGenericIdGovernance>();

        var promoted = false;
        // Records with no WatId but a LegacyEmail still live in the older store; each one is
        // copied into the current fields, written to the cloud record, and only then is its old
        // record deleted. The array snapshot keeps the loop off the list while the fields change.
        foreach (var value in values.Where(x => string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyEmail)).ToArray())
        {
            // The legacy record id is read before any step runs, so the delete that follows
            // targets the original record even if the prepare or send steps change the value.
            var legacyRecordId = value.LegacyRecordId;
            value.Email = value.LegacyEmail;
            value.DisplayName = value.LegacyDisplayName;
            value.OwnerEmail = value.LegacyOwnerEmail;
            await PrepareGenericForCloudAsync(organization, value, cancellationToken);
            await SendGenericAsync(organizationId, value, cancellationToken);
            // The delete runs only after the send has succeeded, because a failed send throws
            // first. That way a failure never leaves an account in neither store; at worst it is
            // in both.
            await DeleteGenericRecordAsync(organizationId, "", legacyRecordId, cancellationToken);
            promoted = true;
        }

        // After any promotion the list is fetched again rather than patched, so the result shows
        // the server's view of the promoted records. The second pass finds no legacy-only entries
        // unless the delete left one behind, and that would repeat the promotion.
        if (promoted)
        {
            return await GetGenericIdsAsync(organizationId, cancellationToken);
        }

        // Hydration runs only on a list with no pending promotions, so every record passed to it
        // is already in its current form.
        foreach (var value in values)
        {
            await HydrateGenericAsync(organization, value, cancellationToken);
        }

        return values;
    }

    public async Task UpsertGenericIdAsync(
        string organizationId,
        CloudGenericIdGovernance value,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        await PrepareGenericForCloudAsync(organization, value, cancellationToken);
        await SendGenericAsync(organizationId, value, cancellationToken);
        // The shared identity map is synced only after the cloud write succeeds, so a rejected
        // upsert never reaches the map.
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }
}

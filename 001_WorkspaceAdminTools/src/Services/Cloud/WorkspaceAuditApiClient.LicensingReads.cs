/*
 * Read-only licensing queries for the audit API client. Each method answers from the demo
 * organization catalog while demo mode is active. Otherwise it sends a GET request and
 * deserializes the JSON body. Every HTTP path follows the same order: CreateRequest builds the
 * request, the shared _httpClient sends it, and EnsureSuccessAsync checks the response before any
 * content is read. List reads turn a null JSON body into an empty list, while the entitlement read
 * throws instead.
 */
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
            // Only this demo branch checks operation availability before building its data; the
            // other demo branches return data directly.
            DemoModeRuntime.EnsureOperationAvailable(false);
            // Flattens the personas of every demo organization and keeps those whose role contains
            // "License" in any casing. DistinctBy on email, ignoring case, keeps the first
            // occurrence, so a persona listed under two organizations yields one admin.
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
        // The status check comes before deserialization so that only a response passing
        // EnsureSuccessAsync has its body parsed.
        await EnsureSuccessAsync(response, cancellationToken);
        // A body of JSON null deserializes to null and is replaced with an empty list, so callers
        // never receive null.
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseAdmin>>(cancellationToken) ?? new List<CloudLicenseAdmin>();
    }

    public async Task<CloudOrganizationEntitlement> GetOrganizationEntitlementAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            return BuildDemoEntitlement(organizationId);
        }

        // Escaping keeps an id from altering the path; for example "a/b" is sent as "a%2Fb" rather
        // than adding a segment.
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/entitlement");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the list reads, there is no empty fallback for a single entitlement, so a null
        // body raises an exception.
        return await response.Content.ReadFromJsonAsync<CloudOrganizationEntitlement>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty entitlement response.");
    }

    public async Task<IReadOnlyList<CloudLicensingOrganization>> GetLicensingOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Produces one licensing organization per demo profile, using the domain as both the
            // organization code and the primary domain.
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
            // Keeps profiles whose derived demo license id matches licenseId, ignoring case. An
            // unknown id therefore yields an empty array rather than an error.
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

    public async Task<IReadOnlyList<CloudIssuedLicense>> GetIssuedLicensesAsync(
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            IEnumerable<OrganizationProfile> profiles = DemoOrganizationCatalog.GetProfiles();
            // A null, empty or whitespace organizationId means no filter, so every demo profile
            // gets a license.
            if (!string.IsNullOrWhiteSpace(organizationId))
            {
                // Matches against the string form of the profile Id, ignoring case.
                profiles = profiles.Where(profile => profile.Id.ToString().Equals(organizationId, StringComparison.OrdinalIgnoreCase));
            }

            return profiles.Select(profile => BuildDemoIssuedLicense(profile)).ToArray();
        }

        var url = "api/licensing/licenses";
        // The query parameter is added only for a non-blank id, matching the demo branch. For
        // example, "org 1" becomes "?organizationId=org%201".
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            url += $"?organizationId={Uri.EscapeDataString(organizationId)}";
        }

        using var request = CreateRequest(HttpMethod.Get, url);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudIssuedLicense>>(cancellationToken) ?? new List<CloudIssuedLicense>();
    }

    public async Task<IReadOnlyList<CloudLicensePlan>> GetLicensePlansAsync(
        string? productId = null,
        CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // productId is passed through unchanged, possibly null, so product filtering in demo
            // mode happens inside BuildDemoLicensePlans.
            return BuildDemoLicensePlans(productId);
        }

        var url = "api/licensing/plans";
        // A blank productId requests all plans, because no query string is appended.
        if (!string.IsNullOrWhiteSpace(productId))
        {
            url += $"?productId={Uri.EscapeDataString(productId)}";
        }

        using var request = CreateRequest(HttpMethod.Get, url);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicensePlan>>(cancellationToken) ?? new List<CloudLicensePlan>();
    }

    public async Task<IReadOnlyList<CloudLicenseProduct>> GetLicenseProductsAsync(CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Demo mode never reaches the HTTP client, so no request is built or sent.
            return BuildDemoLicenseProducts();
        }

        using var request = CreateRequest(HttpMethod.Get, "api/licensing/products");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseProduct>>(cancellationToken) ?? new List<CloudLicenseProduct>();
    }
}

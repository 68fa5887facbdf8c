/*
 * Licensing administration calls against the audit API, split into inquiries, license admins, the
 * demo licensing PIN, issued licenses with their add-ons, and license plans. Every method follows
 * one path: CreateRequest builds a request from an HTTP method and a relative route, a JSON body
 * is attached where the call carries data, the shared _httpClient sends it, and EnsureSuccessAsync
 * receives the response before any body is read. Methods that return data deserialize the response
 * body with System.Text.Json. The request and response are declared with using, so both are
 * disposed when each method ends.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    public async Task SubmitLicenseInquiryAsync(
        string organizationId,
        string email,
        string inquiryType,
        string description,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/license-inquiries");
        // The anonymous object's property names become the JSON field names, so renaming a
        // parameter here also renames the field the API receives.
        request.Content = JsonContent.Create(new
        {
            email,
            inquiryType,
            description
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudRegisteredLicensingOrganization>> GetRegisteredLicensingOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/licensing/organizations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // ReadFromJsonAsync returns null when the body is the JSON literal null, and the fallback
        // turns that into an empty list so callers never receive null.
        return await response.Content.ReadFromJsonAsync<List<CloudRegisteredLicensingOrganization>>(cancellationToken)
               ?? [];
    }

    public async Task<CloudRegisteredLicensingOrganizationDetail> GetRegisteredLicensingOrganizationAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // Uri.EscapeDataString keeps the identifier inside one path segment, for example "a/b"
        // becomes "a%2Fb" instead of adding a route level.
        using var request = CreateRequest(HttpMethod.Get, $"api/licensing/organizations/{Uri.EscapeDataString(organizationId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A single detail has no sensible empty value, so a null body becomes an exception rather
        // than a null return.
        return await response.Content.ReadFromJsonAsync<CloudRegisteredLicensingOrganizationDetail>(cancellationToken)
               ?? throw new InvalidOperationException(
                   "Audit API returned an empty licensing organization detail.");
    }

    public async Task<IReadOnlyList<CloudLicenseInquiry>> GetLicenseInquiriesAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/licensing/inquiries");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // As with the organization list, a JSON null body yields an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseInquiry>>(cancellationToken)
               ?? [];
    }

    public async Task<CloudLicenseInquiry> UpdateLicenseInquiryAsync(
        string inquiryId,
        string status,
        string? internalNote,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(
            HttpMethod.Patch,
            $"api/licensing/inquiries/{Uri.EscapeDataString(inquiryId)}");
        // JsonContent.Create with default options writes null properties too, so a null
        // internalNote is sent as "internalNote": null rather than being left out.
        request.Content = JsonContent.Create(new
        {
            status,
            internalNote
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The PATCH response body is read back as the updated inquiry, and a null body throws
        // instead of returning null.
        return await response.Content.ReadFromJsonAsync<CloudLicenseInquiry>(cancellationToken)
               ?? throw new InvalidOperationException("Audit API returned an empty license inquiry.");
    }

    public async Task AddLicenseAdminAsync(string email, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/admins");
        // The address travels in the JSON body here, while removal sends it in the query string.
        request.Content = JsonContent.Create(new { email });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RemoveLicenseAdminAsync(string email, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/admins?email={Uri.EscapeDataString(email)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ChangeDemoLicensingPinAsync(string newPin, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, "api/demo/licensing-pin/admin");
        // The anonymous member is named pin, so the JSON field is "pin" even though the parameter
        // is newPin.
        request.Content = JsonContent.Create(new { pin = newPin });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task AssignIssuedLicenseAddOnAsync(
        string licenseId,
        AssignCloudLicenseAddOnRequest addOn,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons");
        // The caller's request object is serialized as it is, so its property names define the
        // JSON that the add-ons endpoint receives.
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
        // Both identifiers are escaped separately, so each one stays within its own path segment.
        using var request = CreateRequest(HttpMethod.Put,
            $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons/{Uri.EscapeDataString(addOnAssignmentId)}/status");
        request.Content = JsonContent.Create(new { status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task IssueLicenseAsync(
        IssueCloudLicenseRequest license,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/licenses");
        // Nothing is read from the response, so completing without an exception is the only result
        // the caller gets.
        request.Content = JsonContent.Create(license);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SetIssuedLicenseStatusAsync(
        string licenseId,
        string status,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/status");
        // The status string is passed through unchecked, so any value is sent and only the server
        // decides whether it is accepted.
        request.Content = JsonContent.Create(new { status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateIssuedLicenseExpirationAsync(
        string licenseId,
        DateTime? expiresUtc,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/expiration");
        // A null expiresUtc is serialized as "expiresUtc": null, so the PUT always carries the
        // field whether or not a date is given.
        request.Content = JsonContent.Create(new { expiresUtc });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudLicensePlan> CreateLicensePlanAsync(
        SaveCloudLicensePlan plan,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/plans");
        request.Content = JsonContent.Create(plan);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Create and update both return the plan as the server sends it back, and a null body
        // throws InvalidOperationException.
        return await response.Content.ReadFromJsonAsync<CloudLicensePlan>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing plan.");
    }

    public async Task<CloudLicensePlan> UpdateLicensePlanAsync(
        string planId,
        SaveCloudLicensePlan plan,
        CancellationToken cancellationToken = default)
    {
        // The same SaveCloudLicensePlan payload used for creation is sent with PUT to the escaped
        // plan route.
        using var request = CreateRequest(HttpMethod.Put, $"api/licensing/plans/{Uri.EscapeDataString(planId)}");
        request.Content = JsonContent.Create(plan);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicensePlan>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty licensing plan.");
    }

    public async Task ArchiveLicensePlanAsync(string planId, CancellationToken cancellationToken = default)
    {
        // The plan is addressed by its escaped id with DELETE and no body, and the method returns
        // nothing.
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/plans/{Uri.EscapeDataString(planId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}

using System.Net.Http.Json;
using System.Text.Json;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Sends a new feedback report and returns the server's stored copy of it, deserialized from
    /// the response.
    /// </summary>
    public async Task<CloudFeedbackReport> SubmitFeedbackAsync(
        string type,
        string subject,
        string description,
        string applicationVersion,
        string platform,
        string diagnostics,
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // The request and the response are both disposed when the method exits. The result is
        // fully deserialized before that point, so nothing returned depends on either object
        // staying alive.
        using var request = CreateRequest(HttpMethod.Post, "api/feedback");
        // The anonymous object's property names become the JSON field names, so renaming a
        // parameter changes the wire contract.
        request.Content = JsonContent.Create(new
        {
            type,
            subject,
            description,
            applicationVersion,
            platform,
            diagnostics,
            organizationId
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The status check runs before the body is deserialized, so a response body is only read
        // as a report once that check has passed.
        await EnsureSuccessAsync(response, cancellationToken);
        // ReadFromJsonAsync returns null when the body is the JSON literal null. This throws
        // instead, so the method never hands a null report to callers.
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken)
            ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    /// <summary>
    /// Fetches all feedback reports visible to the caller. The result is never null.
    /// </summary>
    public async Task<IReadOnlyList<CloudFeedbackReport>> GetFeedbackReportsAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/feedback");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // List endpoints turn a JSON null body into an empty list. Callers can rely on a non-null
        // result and only need to test for zero items.
        return await response.Content.ReadFromJsonAsync<List<CloudFeedbackReport>>(cancellationToken)
               ?? [];
    }

    public async Task<CloudFeedbackReport> UpdateFeedbackReportAsync(
        string reportId,
        string status,
        CancellationToken cancellationToken = default)
    {
        // The report id is escaped so that a slash, '?' or '#' inside it stays part of one path
        // segment and cannot change which resource is addressed.
        using var request = CreateRequest(HttpMethod.Put, $"api/feedback/{Uri.EscapeDataString(reportId)}");
        request.Content = JsonContent.Create(new { status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken)
               ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    public async Task<CloudFeedbackReport> AddFeedbackCommentAsync(
        string reportId,
        string text,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/feedback/{Uri.EscapeDataString(reportId)}/comments");
        request.Content = JsonContent.Create(new { text });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken)
               ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    public async Task<CloudFeedbackReport> EditFeedbackCommentAsync(
        string reportId,
        string itemId,
        string text,
        CancellationToken cancellationToken = default)
    {
        // The report id and the comment item id are each escaped on their own, for the same reason
        // as in the other report paths.
        using var request = CreateRequest(HttpMethod.Put,
            $"api/feedback/{Uri.EscapeDataString(reportId)}/comments/{Uri.EscapeDataString(itemId)}");
        request.Content = JsonContent.Create(new { text });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudFeedbackReport>(cancellationToken)
               ?? throw new InvalidOperationException("The feedback API returned an empty response.");
    }

    /// <summary>
    /// Posts an inquiry on behalf of an organization. Nothing from the response body is used.
    /// </summary>
    public async Task SubmitLicenseInquiryAsync(
        string organizationId,
        string email,
        string inquiryType,
        string description,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/license-inquiries");
        request.Content = JsonContent.Create(new
        {
            email,
            inquiryType,
            description
        });
        // Only the status is checked. Any body the server returns is ignored.
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudRegisteredLicensingOrganization>> GetRegisteredLicensingOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/licensing/organizations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudRegisteredLicensingOrganization>>(cancellationToken)
               ?? [];
    }

    /// <summary>
    /// Unlike the list call, this method throws rather than returning an empty value when the body
    /// is null.
    /// </summary>
    public async Task<CloudRegisteredLicensingOrganizationDetail> GetRegisteredLicensingOrganizationAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/licensing/organizations/{Uri.EscapeDataString(organizationId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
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
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseInquiry>>(cancellationToken)
               ?? [];
    }

    public async Task<CloudLicenseInquiry> UpdateLicenseInquiryAsync(
        string inquiryId,
        string status,
        string? internalNote,
        CancellationToken cancellationToken = default)
    {
        // PATCH sends only status and internalNote. With default serializer options a null
        // internalNote is written as an explicit JSON null, not left out.
        using var request = CreateRequest(
            HttpMethod.Patch,
            $"api/licensing/inquiries/{Uri.EscapeDataString(inquiryId)}");
        request.Content = JsonContent.Create(new
        {
            status,
            internalNote
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudLicenseInquiry>(cancellationToken)
               ?? throw new InvalidOperationException("Audit API returned an empty license inquiry.");
    }

    public async Task<IReadOnlyList<CloudLicenseAdmin>> GetLicenseAdminsAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/licensing/admins");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicenseAdmin>>(cancellationToken)
               ?? [];
    }

    public async Task AddLicenseAdminAsync(string email, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/admins");
        request.Content = JsonContent.Create(new { email });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RemoveLicenseAdminAsync(string email, CancellationToken cancellationToken = default)
    {
        // DELETE sends no body here, so the email goes in the query string. It is escaped so that
        // '+', '&' or '@' reach the server unchanged.
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/admins?email={Uri.EscapeDataString(email)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Replaces the demo licensing PIN. The new value is sent in the request body, not in the URL.
    /// </summary>
    public async Task ChangeDemoLicensingPinAsync(string newPin, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, "api/demo/licensing-pin/admin");
        // The parameter is sent under the field name "pin", not "newPin", because the anonymous
        // property is renamed explicitly.
        request.Content = JsonContent.Create(new { pin = newPin });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Reads one organization's entitlement. This method throws on a null body rather than
    /// returning a default entitlement.
    /// </summary>
    public async Task<CloudOrganizationEntitlement> GetOrganizationEntitlementAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{Uri.EscapeDataString(organizationId)}/entitlement");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganizationEntitlement>(cancellationToken)
               ?? throw new InvalidOperationException("Audit API returned an empty entitlement response.");
    }

    public async Task<IReadOnlyList<CloudLicensingOrganization>> GetLicensingOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/licensing/licenses/organizations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicensingOrganization>>(cancellationToken)
               ?? [];
    }

    /// <summary>
    /// Lists the add-ons assigned to one issued license. The result is empty, never null, when the
    /// body is null.
    /// </summary>
    public async Task<IReadOnlyList<CloudIssuedLicenseAddOn>> GetIssuedLicenseAddOnsAsync(
        string licenseId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudIssuedLicenseAddOn>>(cancellationToken)
               ?? [];
    }

    public async Task AssignIssuedLicenseAddOnAsync(
        string licenseId,
        AssignCloudLicenseAddOnRequest addOn,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons");
        // The request object is serialized as-is, so its public property names and types define
        // the JSON body.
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
        // Both ids are escaped separately, so each one stays a single segment of the nested path.
        using var request = CreateRequest(HttpMethod.Put,
            $"api/licensing/licenses/{Uri.EscapeDataString(licenseId)}/addons/{Uri.EscapeDataString(addOnAssignmentId)}/status");
        request.Content = JsonContent.Create(new { status });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudIssuedLicense>> GetIssuedLicensesAsync(
        string? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        var path = "api/licensing/licenses";
        // A null, empty or whitespace-only organization id is treated as no filter, and licenses
        // for every organization are requested.
        if (!string.IsNullOrWhiteSpace(organizationId))
            path += $"?organizationId={Uri.EscapeDataString(organizationId)}";

        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudIssuedLicense>>(cancellationToken)
               ?? [];
    }

    public async Task IssueLicenseAsync(
        IssueCloudLicenseRequest license,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/licenses");
        // The whole IssueCloudLicenseRequest becomes the body. Nothing from the response is read,
        // so the caller gets no issued id back.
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
        // A null expiresUtc is serialized as JSON null. A non-null value is written in ISO 8601
        // form, and its DateTimeKind decides the suffix: Utc adds "Z" and Unspecified adds no
        // offset. Callers should therefore pass values whose Kind is Utc.
        request.Content = JsonContent.Create(new { expiresUtc });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<CloudLicensePlan>> GetLicensePlansAsync(
        string? productId = null,
        CancellationToken cancellationToken = default)
    {
        var path = "api/licensing/plans";
        // As with the license list, a blank product id means no filter, so plans for all products
        // are requested.
        if (!string.IsNullOrWhiteSpace(productId))
            path += $"?productId={Uri.EscapeDataString(productId)}";

        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudLicensePlan>>(cancellationToken) ?? [];
    }

    public async Task<CloudLicensePlan> CreateLicensePlanAsync(
        SaveCloudLicensePlan plan,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/licensing/plans");
        // Create and update share SaveCloudLicensePlan. Create uses POST to the collection and
        // update uses PUT to the plan's own path.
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
        // Archiving is sent as an HTTP DELETE on the plan's path. No response body is read.
        using var request = CreateRequest(HttpMethod.Delete, $"api/licensing/plans/{Uri.EscapeDataString(planId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}

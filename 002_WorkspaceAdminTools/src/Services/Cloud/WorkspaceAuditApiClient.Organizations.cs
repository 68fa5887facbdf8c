/*
 * Sends organization-level requests to the audit API for ICloudOrganizationClient. These cover
 * listing, creating, deleting and repairing organizations, and updating notification, security,
 * feature-control, identity-map storage and deployment-key settings. Most methods follow one
 * sequence: build a request with CreateRequest for a path under api/organizations, attach a JSON
 * body made from an anonymous object, send it on the shared _httpClient, pass the response to
 * EnsureSuccessAsync, and only then read any JSON result. The user sync first resolves an opaque
 * identity id for each email through WatIdentityMapService before posting. The feature-control
 * update skips HTTP entirely when demo mode is active.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Resolves the local organization once, gets or creates an opaque identity id for every user's
    /// email, then posts the full user list with those ids attached. The result comes from the
    /// response body.
    /// </summary>
    public async Task<CoreDirectorySyncRelayResult> SyncCoreDirectoryUsersAsync(
        string organizationId,
        IReadOnlyList<DirectoryUser> users,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        // Keys are compared ignoring case, so two users whose emails differ only in case share one
        // entry, and the later call's id overwrites the earlier one. A null Email would make the
        // dictionary indexer throw.
        var identityIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Ids are fetched one user at a time, each awaited in list order. An empty list makes no
        // identity calls and posts an empty users array.
        foreach (var user in users)
        {
            identityIds[user.Email] = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization,
                "User",
                user.Email,
                user.DisplayName,
                cancellationToken);
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-integration/users/sync");
        // The Select is deferred, so the identityIds lookups run when the body is serialized. That
        // works only because the loop above has already filled an entry for every user's email.
        // The anonymous-type property names become the JSON field names.
        request.Content = JsonContent.Create(new
        {
            users = users.Select(user => new
            {
                id = user.Id,
                watIdentityId = identityIds[user.Email],
                email = user.Email,
                displayName = user.DisplayName,
                firstName = user.FirstName,
                lastName = user.LastName,
                organizationalUnit = user.OrganizationalUnit,
                department = user.Department,
                title = user.Title,
                suspended = user.Suspended,
                isEnrolledInTwoStepVerification = user.IsEnrolledInTwoStepVerification,
                lastLogin = user.LastLogin
            })
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A success response whose body deserializes to null is treated as an error rather than
        // returned as an empty result.
        return await response.Content.ReadFromJsonAsync<CoreDirectorySyncRelayResult>(cancellationToken)
            ?? throw new InvalidOperationException("WAT returned an empty Core directory sync result.");
    }

    public async Task<IReadOnlyList<CloudOrganization>> GetOrganizationsAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/organizations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the single-object calls, a null body here yields an empty list instead of an
        // exception.
        return await response.Content.ReadFromJsonAsync<List<CloudOrganization>>(cancellationToken)
               ?? new List<CloudOrganization>();
    }

    public async Task<OrganizationProvisioningRepairResult> RepairOrganizationProvisioningAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/repair-provisioning");
        // Posts an empty JSON object so the request carries a body even though no fields are
        // needed.
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<OrganizationProvisioningRepairResult>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty provisioning repair result.");
    }

    /// <summary>
    /// Sends the confirmation text in the body of the DELETE. Nothing is returned; success is
    /// judged only by EnsureSuccessAsync returning.
    /// </summary>
    public async Task DeleteOrganizationAsync(string organizationId, string confirmation, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}");
        // Surrounding whitespace is trimmed before sending, so "  name " is sent as "name". A null
        // confirmation throws here before any request is made.
        request.Content = JsonContent.Create(new { confirmation = confirmation.Trim() });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateOrganizationDisabledForAllAsync(string organizationId, bool disabled, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/disabled-for-all");
        // Serializes to a single boolean field, for example {"disabled":true}.
        request.Content = JsonContent.Create(new { disabled });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudOrganization> CreateOrganizationAsync(
        string displayName,
        string primaryDomain,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/organizations");
        // Both values are trimmed, and the domain is also lowercased, so " Example.COM " is sent
        // as "example.com".
        request.Content = JsonContent.Create(new
        {
            displayName = displayName.Trim(),
            primaryDomain = primaryDomain.Trim().ToLowerInvariant()
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty organization.");
    }

    /// <summary>
    /// Asks the API to verify the notification send-as setup and returns the organization as the
    /// API reports it afterwards.
    /// </summary>
    public async Task<CloudOrganization> VerifyNotificationSendAsAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notifications/send-as/verify");
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty organization.");
    }

    public async Task<CloudOrganization> TestNotificationDeliveryAsync(
        string organizationId,
        string testRecipient,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notifications/test");
        // The recipient is passed through unchanged, with no trimming or format check on this
        // side.
        request.Content = JsonContent.Create(new { testRecipient });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty organization.");
    }

    public async Task<CloudOrganization> UpdateNotificationSendAsAsync(
        string organizationId,
        string sendingUser,
        string sendAsAddress,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/notifications/send-as");
        // Sends both values as given. The returned organization reflects whatever the API stored.
        request.Content = JsonContent.Create(new { sendingUser, sendAsAddress });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty organization.");
    }

    public async Task UpdateInactivityTimeoutAsync(
        string organizationId,
        int inactivityTimeoutMinutes,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/security/inactivity-timeout");
        // No range check happens here; the minute count is sent as given and any limit is enforced
        // by the API.
        request.Content = JsonContent.Create(new { inactivityTimeoutMinutes });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateOrganizationFeatureControlsAsync(
        string organizationId,
        IReadOnlyCollection<string> disabledTaskPermissions,
        CancellationToken cancellationToken = default)
    {
        // In demo mode the change is applied to in-memory demo state and no request is sent.
        if (Services.Demo.DemoModeRuntime.IsActive)
        {
            // The write guard runs before the profile lookup, so a disallowed write stops here
            // even for an unknown id.
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // Matches the profile whose Id, rendered as a string, equals organizationId ignoring
            // case. The first match wins.
            var demoOrganization = Services.Demo.DemoOrganizationCatalog.GetProfiles()
                .FirstOrDefault(item =>
                    string.Equals(item.Id.ToString(), organizationId, StringComparison.OrdinalIgnoreCase));
            if (demoOrganization is null)
                throw new InvalidOperationException("The Demo organization was not found.");

            // Demo state is keyed by the profile's Domain, not by its id. ToList stores a new
            // list, so later changes to the caller's collection do not reach the demo state.
            Services.Demo.DemoModeRuntime.ForOrganization(demoOrganization.Domain).DisabledTaskPermissions =
                disabledTaskPermissions.ToList();
            return;
        }

        // Outside demo mode the permission names are sent as a JSON array under
        // disabledTaskPermissions.
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/feature-controls");
        request.Content = JsonContent.Create(new { disabledTaskPermissions });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudIdentityMapStoragePointer> GetIdentityMapStoragePointerAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/identity-map-storage");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body yields a default-constructed pointer instead of an exception, so callers
        // always receive an object.
        return await response.Content.ReadFromJsonAsync<CloudIdentityMapStoragePointer>(cancellationToken)
            ?? new CloudIdentityMapStoragePointer();
    }

    public async Task UpdateIdentityMapStoragePointerAsync(
        string organizationId,
        string sharedDriveId,
        string spreadsheetId,
        string schemaVersion,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/identity-map-storage");
        // All three values are sent together in one PUT, with no trimming or checking on this
        // side.
        request.Content = JsonContent.Create(new { sharedDriveId, spreadsheetId, schemaVersion });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DeploymentKeyDeliveryResult> SendDeploymentEncryptionKeyAsync(
        string organizationId,
        string recipientEmail,
        string encryptionKey,
        bool directEmail = false,
        CancellationToken cancellationToken = default)
    {
        // Asks the API to deliver the encryption key to the recipient. The key travels in the
        // request body.
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/deployment-key-deliveries");
        request.Content = JsonContent.Create(new
        {
            recipientEmail,
            encryptionKey,
            deliveryMode = directEmail ? "DirectEmail" : "SecureLink"
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DeploymentKeyDeliveryResult>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty deployment-key delivery result.");
    }

    /// <summary>
    /// Turns notification emails on or off and returns the organization as updated by the API.
    /// </summary>
    public async Task<CloudOrganization> UpdateNotificationEmailPreferenceAsync(
        string organizationId,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/notifications/enabled");
        request.Content = JsonContent.Create(new { enabled });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty organization.");
    }

    public async Task<CloudOrganization> UpdateNotificationConfigurationAsync(
        string organizationId,
        string notificationAddress,
        string addressType,
        string backingGroup,
        string securityNotificationEmail,
        string provisioningStatus,
        IReadOnlyList<string>? notificationRecipients = null,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/notifications");
        request.Content = JsonContent.Create(new
        {
            notificationAddress,
            addressType,
            backingGroup,
            securityNotificationEmail,
            notificationRecipients = (notificationRecipients ?? Array.Empty<string>()).ToArray(),
            provisioningStatus
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty organization.");
    }
}

using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Models.Organizations;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// This prepares a governance record for upload. Every email is replaced by an opaque id, and
    /// the legacy readable fields are cleared so no addresses reach the server.
    /// </summary>
    private static async Task PrepareManagementGroupForCloudAsync(OrganizationProfile organization, CloudOrganizationalUnitGovernance value, CancellationToken cancellationToken)
    {
        // An existing group id is kept, and one is minted only when it is blank. This keeps the
        // identity stable across saves.
        if (string.IsNullOrWhiteSpace(value.ManagementGroupId))
            value.ManagementGroupId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "ManagementGroup", value.OrganizationalUnitPath, value.DisplayName, cancellationToken);
        // A null parent is normalized to an empty string.
        value.ParentManagementGroupId = (value.ParentManagementGroupId ?? "").Trim();
        // A blank owner email gives an empty id instead of minting an identity for a blank key.
        value.OwnerWatId = string.IsNullOrWhiteSpace(value.OwnerEmail) ? "" : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", value.OwnerEmail, value.OwnerEmail, cancellationToken);
        // Each id list is rebuilt from scratch, so ids from earlier runs do not pile up. Blank
        // entries are skipped, and emails that differ only in case are mapped once. For example,
        // "A@x" and "a@x" produce one id.
        value.AdministratorWatIds = new List<string>();
        foreach (var address in value.AdministratorEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            value.AdministratorWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", address, address, cancellationToken));
        value.MemberWatIds = new List<string>();
        foreach (var address in value.MemberEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            value.MemberWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", address, address, cancellationToken));
        value.GoogleGroupWatIds = new List<string>();
        // Group addresses are mapped under the "Group" kind and user addresses under "User". The
        // same address can therefore get a different id in each kind.
        foreach (var address in value.GoogleGroupEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            value.GoogleGroupWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "Group", address, address, cancellationToken));
        value.DirectOnlyGoogleGroupWatIds = new List<string>();
        foreach (var address in value.DirectOnlyGoogleGroupEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            value.DirectOnlyGoogleGroupWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "Group", address, address, cancellationToken));
        // The legacy fields are cleared last, after all the ids exist, so the upload carries only
        // opaque data.
        value.LegacyOwnerEmail = value.LegacyRecordId = "";
        value.LegacyAdministratorEmails = new List<string>();
        value.LegacyMemberEmails = new List<string>();
    }

    /// <summary>
    /// This is the reverse of PrepareManagementGroupForCloudAsync. Opaque ids are turned back into
    /// emails, and ids that resolve to a blank value are dropped from the lists.
    /// </summary>
    private static async Task HydrateManagementGroupAsync(OrganizationProfile organization, CloudOrganizationalUnitGovernance value, CancellationToken cancellationToken)
    {
        // The owner is assigned without a blank check, unlike the list entries below.
        value.OwnerEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.OwnerWatId, cancellationToken);
        value.AdministratorEmails = new List<string>();
        foreach (var watId in value.AdministratorWatIds)
        {
            var address = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, watId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(address)) value.AdministratorEmails.Add(address);
        }
        value.MemberEmails = new List<string>();
        foreach (var watId in value.MemberWatIds)
        {
            var address = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, watId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(address)) value.MemberEmails.Add(address);
        }
        value.GoogleGroupEmails = new List<string>();
        foreach (var watId in value.GoogleGroupWatIds)
        {
            var address = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, watId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(address)) value.GoogleGroupEmails.Add(address);
        }
        value.DirectOnlyGoogleGroupEmails = new List<string>();
        foreach (var watId in value.DirectOnlyGoogleGroupWatIds)
        {
            var address = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, watId, cancellationToken);
            if (!string.IsNullOrWhiteSpace(address)) value.DirectOnlyGoogleGroupEmails.Add(address);
        }
    }

    public async Task<IReadOnlyList<CloudSensitiveUser>> GetSensitiveUsersAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/sensitive-users");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<CloudSensitiveUser>>(cancellationToken) ?? new();

        // One-time self-healing migration for records created by the
        // pre-opaque-ID API. Recover email/name first, write an opaque
        // server record beside it, then remove the readable record and
        // reload the list.
        var migrated = false;
        // A record needs migrating only when it has a legacy id and no opaque id. ToArray takes a
        // snapshot of the matches, so the list being enumerated is not the one the loop body works
        // on.
        foreach (var value in values.Where(x => string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyRecordId)).ToArray())
        {
            // The legacy email, name and "added by" fields are copied into the normal fields
            // first, because the opaque ids are derived from them.
            value.Email = value.LegacyEmail;
            value.DisplayName = value.LegacyDisplayName;
            value.AddedByEmail = value.LegacyAddedByEmail;
            value.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", value.Email, value.DisplayName, cancellationToken);
            // An empty "added by" email gives an empty id rather than minting an identity for a
            // blank key.
            value.AddedByWatId = string.IsNullOrWhiteSpace(value.AddedByEmail) ? "" : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", value.AddedByEmail, value.AddedByEmail, cancellationToken);
            await SendSensitiveUserAsync(organizationId, value.WatId, value.AddedByWatId, cancellationToken);
            // The opaque record is posted before the readable one is deleted. If the delete fails,
            // the entry still exists under its new identity, and the next load retries the
            // migration instead of losing the user.
            await DeleteSensitiveUserRecordAsync(organizationId, "", value.LegacyRecordId, cancellationToken);
            migrated = true;
        }
        // The list is reloaded from the server so the returned data reflects the new opaque
        // records. The recursion ends once no entries remain that have a legacy id without a
        // WatId. If the server keeps returning such records, it will not end.
        if (migrated) return await GetSensitiveUsersAsync(organizationId, cancellationToken);

        // Plain records reach this point with only opaque ids. The readable fields are filled from
        // the local identity map, and an id the map cannot resolve yields whatever the resolver
        // returns for it.
        foreach (var value in values)
        {
            value.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.WatId, cancellationToken);
            value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(organization.Id, value.WatId, cancellationToken);
            value.AddedByEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.AddedByWatId, cancellationToken);
        }
        return values;
    }

    public async Task AddSensitiveUserAsync(string organizationId, string email, string displayName, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", email, displayName, cancellationToken);
        var addedByEmail = _identity.CurrentUser?.Email ?? "";
        var addedByDisplayName = _identity.CurrentUser?.DisplayName ?? addedByEmail;
        var addedByWatId = string.IsNullOrWhiteSpace(addedByEmail) ? "" : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", addedByEmail, addedByDisplayName, cancellationToken);
        try
        {
            await SendSensitiveUserAsync(organizationId, watId, addedByWatId, cancellationToken);
        }
        catch (CloudApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest && ex.Message.Contains("valid user email", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The deployed WAT Sensitive Users API is out of date. It is still expecting the pre-cleanup email-based Sensitive Users format. Deploy the current WAT Audit API, then refresh Sensitive Users. WAT will not fall back to sending customer email addresses to the server.", ex);
        }
        // The shared identity map is synced only after the server has accepted the record. If the
        // post throws, this step is skipped.
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }

    private async Task SendSensitiveUserAsync(string organizationId, string watId, string addedByWatId, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/sensitive-users");
        // Only opaque ids go into the body. The email and display name stay in the local identity
        // map.
        request.Content = JsonContent.Create(new { WatId = watId, AddedByWatId = addedByWatId });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudSensitiveUserPolicy> GetSensitiveUserPolicyAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/sensitive-users/policy");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 or 405 response means the server has no policy endpoint, and callers get a default
        // policy instead of an error.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            return new CloudSensitiveUserPolicy();
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body on a successful response is an error and is not treated as a default.
        return await response.Content.ReadFromJsonAsync<CloudSensitiveUserPolicy>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty Sensitive Users policy.");
    }
    public async Task UpdateSensitiveUserPolicyAsync(string organizationId, CloudSensitiveUserPolicy policy, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/sensitive-users/policy");
        request.Content = JsonContent.Create(policy);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RemoveSensitiveUserAsync(string organizationId, string email, CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        // The opaque id is looked up or created from the email. An email never seen before gets a
        // new id minted here before the delete is sent.
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", email, email, cancellationToken);
        await DeleteSensitiveUserRecordAsync(organizationId, watId, "", cancellationToken);
    }

    /// <summary>
    /// Removes the exact loaded record. Opaque WAT IDs remain the normal
    /// identity, while LegacyRecordId handles a record stored before the
    /// API recognized a WatId. Never construct a record id from a friendly email.
    /// </summary>
    public async Task RemoveSensitiveUserAsync(string organizationId, CloudSensitiveUser value, CancellationToken cancellationToken = default)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        // Order matters here. A legacy id wins, because an unmigrated record on the server can be
        // found only by that id. The WatId comes next, and the email is the last resort.
        if (!string.IsNullOrWhiteSpace(value.LegacyRecordId))
        {
            await DeleteSensitiveUserRecordAsync(organizationId, "", value.LegacyRecordId, cancellationToken);
            return;
        }
        if (!string.IsNullOrWhiteSpace(value.WatId))
        {
            await DeleteSensitiveUserRecordAsync(organizationId, value.WatId, "", cancellationToken);
            return;
        }
        if (!string.IsNullOrWhiteSpace(value.Email))
        {
            await RemoveSensitiveUserAsync(organizationId, value.Email, cancellationToken);
            return;
        }
        throw new InvalidOperationException("This Sensitive Users record predates the current identity-map format and has no removable identity. Redeploy the current WAT Audit API, refresh the page, then remove the migrated record.");
    }

    private async Task DeleteSensitiveUserRecordAsync(string organizationId, string watId, string legacyRecordId, CancellationToken cancellationToken)
    {
        // Exactly one key goes into the query. A non-blank legacy id takes precedence, and
        // otherwise the WatId is sent, escaped, even if it is empty.
        var query = string.IsNullOrWhiteSpace(legacyRecordId)
            ? $"watId={Uri.EscapeDataString(watId)}"
            : $"legacyRecordId={Uri.EscapeDataString(legacyRecordId)}";
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/sensitive-users?{query}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudSession> GetSessionAsync(CancellationToken cancellationToken = default)
    {
        // In demo mode, the session, members and invitations come from local data and no HTTP call
        // is made.
        if (DemoModeRuntime.IsActive)
            return BuildDemoSession();
        using var request = CreateRequest(HttpMethod.Get, "api/identity/session");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudSession>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty session.");
    }

    public async Task<IReadOnlyList<CloudMember>> GetMembersAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
            return GetDemoState(organizationId).Personas
                .Where(persona => !persona.Role.Contains("License", StringComparison.OrdinalIgnoreCase))
                .Select(ToDemoMember)
                .ToArray();
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/members");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudMember>>(cancellationToken) ?? new();
    }

    public async Task<CloudInvitation> CreateInvitationAsync(string organizationId, string email, string role, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            // Demo writes go through EnsureOrganizationWriteAllowed and then return without any
            // network call.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return new CloudInvitation
            {
                InvitationId = $"DEMO-INV-{Guid.NewGuid():N}"[..17].ToUpperInvariant(),
                OrganizationId = organizationId,
                Email = email.Trim(),
                Role = role,
                InvitedByUserId = $"DEMO-USER-{DemoModeRuntime.CurrentPersona.Id}",
                CreatedUtc = DateTime.UtcNow,
                Accepted = false,
                Revoked = false,
                Status = "Pending"
            };
        }
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/invitations");
        request.Content = JsonContent.Create(new { Email = email, Role = role });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudInvitation>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty invitation.");
    }

    public async Task<IReadOnlyList<CloudInvitation>> GetInvitationsAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
            return Array.Empty<CloudInvitation>();
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/invitations");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<CloudInvitation>>(cancellationToken) ?? new();
    }

    public async Task RevokeInvitationAsync(string organizationId, string invitationId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/invitations/{Uri.EscapeDataString(invitationId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ChangeRoleAsync(string organizationId, string userId, string role, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        // Unlike the restore and transfer calls, userId is not escaped here.
        using var request = CreateRequest(HttpMethod.Patch, $"api/organizations/{organizationId}/members/{userId}/role");
        request.Content = JsonContent.Create(new { Role = role });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RemoveMemberAsync(string organizationId, string userId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/members/{userId}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Restores a removed/deactivated membership with an explicit,
    /// current console role.
    /// </summary>
    public async Task RestoreMemberAccessAsync(string organizationId, string userId, string role, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/restore");
        request.Content = JsonContent.Create(new { Role = role });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task TransferOwnershipAsync(string organizationId, string userId, CancellationToken cancellationToken = default)
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            return;
        }
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/members/{Uri.EscapeDataString(userId)}/transfer-ownership");
        // An empty JSON object is sent because the request carries a body even though there are no
        // fields.
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<CloudRecoveryStatus> GetRecoveryStatusAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/recovery/status");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudRecoveryStatus>(cancellationToken)
            ?? throw new InvalidOperationException("Audit API returned an empty recovery status.");
    }
}

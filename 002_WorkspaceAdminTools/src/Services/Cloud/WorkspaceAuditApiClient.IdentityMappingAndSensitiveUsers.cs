/*
 * Converts between the local, email-based view of users, groups and management groups and the
 * opaque ids the cloud Audit API stores, and manages sensitive-user records over HTTP. Prepare
 * methods swap emails for ids from WatIdentityMapService.Current and blank the Legacy fields
 * before upload. Hydrate methods map ids read back from the server to emails again.
 * GetSensitiveUsersAsync also migrates records that carry only a legacy record id: it re-posts
 * each one with ids, deletes the legacy copy, then reads the list again. HTTP calls go through
 * CreateRequest and _httpClient, and ResolveLocalOrganization maps a cloud organization id to its
 * local OrganizationProfile.
 */
using System.Net.Http.Json;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// Deletes one management group record by query selector. A non-blank legacyRecordId takes
    /// precedence over managementGroupId. Both values are escaped, so characters such as '&amp;' or
    /// '=' cannot split the query. Example: legacyRecordId "" and managementGroupId "a b" give
    /// "?managementGroupId=a%20b".
    /// </summary>
    private async Task DeleteManagementGroupRecordAsync(
        string organizationId,
        string managementGroupId,
        string legacyRecordId,
        CancellationToken cancellationToken)
    {
        var selector = !string.IsNullOrWhiteSpace(legacyRecordId)
            ? "legacyRecordId=" + Uri.EscapeDataString(legacyRecordId)
            : "managementGroupId=" + Uri.EscapeDataString(managementGroupId);
        using var request = CreateRequest(HttpMethod.Delete,
            $"api/organizations/{organizationId}/organizational-units?{selector}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Picks the configured local profile whose resolved cloud id equals the given id, ignoring
    /// case. If none matches it throws, so callers that invoke it first fail before sending any
    /// request for an unmapped organization.
    /// </summary>
    private static OrganizationProfile ResolveLocalOrganization(string cloudOrganizationId)
    {
        var context = OrganizationContextService.Instance;
        return context.Current.ConfiguredOrganizations
                   .FirstOrDefault(x => string.Equals(context.ResolveCloudOrganizationId(x), cloudOrganizationId,
                       StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException("The cloud organization is not mapped to a local WAT organization profile.");
    }

    /// <summary>
    /// Replaces the user's and owner's emails with opaque ids before upload. The owner email is
    /// passed as both the source key and the display name. The Legacy fields are then set to "", so
    /// the sent record carries no legacy email, name or record id.
    /// </summary>
    private static async Task PrepareGenericForCloudAsync(
        OrganizationProfile organization,
        CloudGenericIdGovernance value,
        CancellationToken cancellationToken)
    {
        value.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.Email, value.DisplayName, cancellationToken);
        value.OwnerWatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.OwnerEmail, value.OwnerEmail, cancellationToken);
        value.LegacyRecordId = value.LegacyEmail = value.LegacyDisplayName = value.LegacyOwnerEmail = "";
    }

    /// <summary>
    /// Reverses PrepareGenericForCloudAsync by resolving WatId to email and display name, and
    /// OwnerWatId to the owner email. The Legacy fields are not restored.
    /// </summary>
    private static async Task HydrateGenericAsync(OrganizationProfile organization, CloudGenericIdGovernance value,
        CancellationToken cancellationToken)
    {
        value.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.WatId, cancellationToken);
        value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(organization.Id, value.WatId, cancellationToken);
        value.OwnerEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.OwnerWatId, cancellationToken);
    }

    /// <summary>
    /// Same pattern as the generic record, with the assigned PM in place of the owner. The PM's
    /// email doubles as its display name.
    /// </summary>
    private static async Task PrepareFreelancerForCloudAsync(
        OrganizationProfile organization,
        CloudFreelancerGovernance value,
        CancellationToken cancellationToken)
    {
        value.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.Email, value.DisplayName, cancellationToken);
        value.AssignedPmWatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", value.AssignedPmEmail, value.AssignedPmEmail, cancellationToken);
        value.LegacyRecordId = value.LegacyEmail = value.LegacyDisplayName = value.LegacyAssignedPmEmail = "";
    }

    /// <summary>
    /// Resolves the freelancer and assigned-PM ids back to emails, and the freelancer id to a
    /// display name.
    /// </summary>
    private static async Task HydrateFreelancerAsync(OrganizationProfile organization, CloudFreelancerGovernance value,
        CancellationToken cancellationToken)
    {
        value.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.WatId, cancellationToken);
        value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(organization.Id, value.WatId, cancellationToken);
        value.AssignedPmEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.AssignedPmWatId, cancellationToken);
    }

    /// <summary>
    /// Fills in ids for a management group before upload. ManagementGroupId is generated only when
    /// blank, keyed by OrganizationalUnitPath under the "ManagementGroup" kind, so an id that is
    /// already set is kept.
    /// </summary>
    private static async Task PrepareManagementGroupForCloudAsync(
        OrganizationProfile organization,
        CloudOrganizationalUnitGovernance value,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(value.ManagementGroupId))
        {
            value.ManagementGroupId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "ManagementGroup", value.OrganizationalUnitPath,
                value.DisplayName, cancellationToken);
        }
        // A null parent id becomes "", and surrounding whitespace is removed.
        value.ParentManagementGroupId = (value.ParentManagementGroupId ?? "").Trim();
        // A blank owner email yields an empty OwnerWatId instead of an id for an empty key.
        value.OwnerWatId = string.IsNullOrWhiteSpace(value.OwnerEmail)
            ? ""
            : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "User", value.OwnerEmail, value.OwnerEmail, cancellationToken);

        // Each id list is rebuilt from scratch. Blank emails are dropped and duplicates are
        // removed ignoring case, so ["A@x", "a@x", " "] yields a single id.
        value.AdministratorWatIds = [];
        foreach (var email in value.AdministratorEmails.Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            value.AdministratorWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "User", email, email, cancellationToken));

        value.MemberWatIds = [];
        foreach (var email in value.MemberEmails.Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            value.MemberWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "User", email, email, cancellationToken));

        // Group lists use the "Group" kind rather than "User", so group emails get ids of their
        // own kind.
        value.GoogleGroupWatIds = [];
        foreach (var email in value.GoogleGroupEmails.Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            value.GoogleGroupWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "Group", email, email, cancellationToken));
        value.DirectOnlyGoogleGroupWatIds = [];
        foreach (var email in value.DirectOnlyGoogleGroupEmails.Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            value.DirectOnlyGoogleGroupWatIds.Add(await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "Group", email, email, cancellationToken));
        // Keeps the cleaned group emails in plain form next to their ids.
        // HydrateManagementGroupAsync starts from this list when it rebuilds GoogleGroupEmails.
        value.DefaultGoogleGroupEmails = value.GoogleGroupEmails.Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Clears the legacy owner, administrator and member fields so only the id-based form is
        // sent.
        value.LegacyRecordId = value.LegacyOwnerEmail = "";
        value.LegacyAdministratorEmails = [];
        value.LegacyMemberEmails = [];
    }

    /// <summary>
    /// Rebuilds the email lists from the stored ids. Any id that resolves to a blank email is
    /// skipped, so a hydrated list can be shorter than its id list.
    /// </summary>
    private static async Task HydrateManagementGroupAsync(
        OrganizationProfile organization,
        CloudOrganizationalUnitGovernance value,
        CancellationToken cancellationToken)
    {
        value.OwnerEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.OwnerWatId, cancellationToken);
        value.AdministratorEmails = [];
        foreach (var id in value.AdministratorWatIds)
        {
            var email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, id, cancellationToken);
            if (!string.IsNullOrWhiteSpace(email)) value.AdministratorEmails.Add(email);
        }
        value.MemberEmails = [];
        foreach (var id in value.MemberWatIds)
        {
            var email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, id, cancellationToken);
            if (!string.IsNullOrWhiteSpace(email)) value.MemberEmails.Add(email);
        }

        // Starts from the stored plain group emails, then appends each resolved group id only when
        // it is not already present, ignoring case. Example: defaults ["G@x"] plus an id that
        // resolves to "g@x" leaves the list as ["G@x"].
        value.GoogleGroupEmails = (value.DefaultGoogleGroupEmails ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var id in value.GoogleGroupWatIds)
        {
            var email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, id, cancellationToken);
            if (!string.IsNullOrWhiteSpace(email) && !value.GoogleGroupEmails.Contains(email, StringComparer.OrdinalIgnoreCase))
                value.GoogleGroupEmails.Add(email);
        }
        // Unlike GoogleGroupEmails, direct-only groups are rebuilt from ids alone and are not
        // deduplicated.
        value.DirectOnlyGoogleGroupEmails = [];
        foreach (var id in value.DirectOnlyGoogleGroupWatIds)
        {
            var email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, id, cancellationToken);
            if (!string.IsNullOrWhiteSpace(email)) value.DirectOnlyGoogleGroupEmails.Add(email);
        }
    }

    /// <summary>
    /// Resolves the local organization before the request, so an unmapped organization fails
    /// without any network call. A null JSON body is treated as an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CloudSensitiveUser>> GetSensitiveUsersAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get,
            $"api/organizations/{organizationId}/sensitive-users");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<CloudSensitiveUser>>(cancellationToken)
                     ?? [];

        var migrated = false;
        // Migrates records that have a LegacyRecordId but no WatId. ToArray takes a snapshot of
        // the filtered records before the loop. Each record's legacy plain fields are copied into
        // the current ones, ids are created for the user and for whoever added them, and a new
        // id-based record is posted. The legacy copy is then deleted by its record id.
        foreach (var value in values.Where(x => string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyRecordId)).ToArray())
        {
            value.Email = value.LegacyEmail;
            value.DisplayName = value.LegacyDisplayName;
            value.AddedByEmail = value.LegacyAddedByEmail;
            value.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", value.Email, value.DisplayName, cancellationToken);
            value.AddedByWatId = string.IsNullOrWhiteSpace(value.AddedByEmail) ? ""
                : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", value.AddedByEmail, value.AddedByEmail, cancellationToken);
            await SendSensitiveUserAsync(organizationId, value.WatId, value.AddedByWatId, cancellationToken);
            await DeleteSensitiveUserRecordAsync(organizationId, "", value.LegacyRecordId, cancellationToken);
            migrated = true;
        }
        // After any migration the method calls itself to read the server list again. The returned
        // records then come from the server, not from the locally edited objects. The recursion
        // stops once a read finds no legacy-only records.
        if (migrated)
            return await GetSensitiveUsersAsync(organizationId, cancellationToken);

        // Maps each record's ids back to email, display name and added-by email for the caller.
        foreach (var value in values)
        {
            value.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.WatId, cancellationToken);
            value.DisplayName = await WatIdentityMapService.Current.ResolveDisplayAsync(organization.Id, value.WatId, cancellationToken);
            value.AddedByEmail = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, value.AddedByWatId, cancellationToken);
        }
        return values;
    }

    /// <summary>
    /// Marks a user as sensitive, sending only opaque ids. The adder is taken from
    /// _identity.CurrentUser. The adder's display name falls back to their email, and a missing
    /// email gives an empty addedByWatId.
    /// </summary>
    public async Task AddSensitiveUserAsync(
        string organizationId,
        string email,
        string displayName,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", email, displayName, cancellationToken);
        var addedByEmail = _identity.CurrentUser?.Email ?? "";
        var addedByDisplayName = _identity.CurrentUser?.DisplayName ?? addedByEmail;
        var addedByWatId = string.IsNullOrWhiteSpace(addedByEmail)
            ? ""
            : await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                organization, "User", addedByEmail, addedByDisplayName, cancellationToken);
        try
        {
            await SendSensitiveUserAsync(organizationId, watId, addedByWatId, cancellationToken);
        }
        catch (CloudApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.BadRequest
                                           && ex.Message.Contains("valid user email",
                                               StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The deployed WAT Sensitive Users API is out of date. It is still expecting the pre-cleanup " +
                "email-based Sensitive Users format. Deploy the current WAT Audit API, then refresh Sensitive Users. " +
                "WAT will not fall back to sending customer email addresses to the server.", ex);
        }
        // Runs only after the post succeeds. It uses the local organization id, not the cloud one.
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }

    /// <summary>
    /// Posts a JSON object with just the two ids; no email or display name leaves the client.
    /// </summary>
    private async Task SendSensitiveUserAsync(
        string organizationId,
        string watId,
        string addedByWatId,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post,
            $"api/organizations/{organizationId}/sensitive-users");
        request.Content = JsonContent.Create(new { watId, addedByWatId });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// A 404 or 405 response returns a default policy instead of an error. That check runs before
    /// EnsureSuccessAsync, which would otherwise reject those codes. A successful response with a
    /// null body throws.
    /// </summary>
    public async Task<CloudSensitiveUserPolicy> GetSensitiveUserPolicyAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get,
            $"api/organizations/{organizationId}/sensitive-users/policy");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
            return new CloudSensitiveUserPolicy();

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudSensitiveUserPolicy>(cancellationToken)
               ?? throw new InvalidOperationException("Audit API returned an empty Sensitive Users policy.");
    }

    /// <summary>
    /// Sends the whole policy object with PUT, replacing the server copy.
    /// </summary>
    public async Task UpdateSensitiveUserPolicyAsync(
        string organizationId,
        CloudSensitiveUserPolicy policy,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put,
            $"api/organizations/{organizationId}/sensitive-users/policy");
        request.Content = JsonContent.Create(policy);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Finds the user's id through GetOrCreateOpaqueIdAsync with the email as both key and display
    /// name, then deletes by that id.
    /// </summary>
    public async Task RemoveSensitiveUserAsync(
        string organizationId,
        string email,
        CancellationToken cancellationToken = default)
    {
        var organization = ResolveLocalOrganization(organizationId);
        var watId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
            organization, "User", email, email, cancellationToken);
        await DeleteSensitiveUserRecordAsync(organizationId, watId, "", cancellationToken);
    }

    /// <summary>
    /// Chooses the delete key in order: LegacyRecordId, then WatId, then Email through the email
    /// overload. A record with none of these throws. Example: a record with both a LegacyRecordId
    /// and a WatId is removed by its legacy id only.
    /// </summary>
    public async Task RemoveSensitiveUserAsync(
        string organizationId,
        CloudSensitiveUser value,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(value);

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

        throw new InvalidOperationException(
            "This Sensitive Users record predates the current identity-map format and has no removable identity. " +
            "Redeploy the current WAT Audit API, refresh the page, then remove the migrated record.");
    }

    /// <summary>
    /// Uses the same selector rule as DeleteManagementGroupRecordAsync: a non-blank legacyRecordId
    /// wins, otherwise watId is used. Callers pass "" for whichever key they are not using.
    /// </summary>
    private async Task DeleteSensitiveUserRecordAsync(
        string organizationId,
        string watId,
        string legacyRecordId,
        CancellationToken cancellationToken)
    {
        var selector = !string.IsNullOrWhiteSpace(legacyRecordId)
            ? "legacyRecordId=" + Uri.EscapeDataString(legacyRecordId)
            : "watId=" + Uri.EscapeDataString(watId);
        using var request = CreateRequest(HttpMethod.Delete,
            $"api/organizations/{organizationId}/sensitive-users?{selector}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}

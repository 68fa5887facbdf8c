using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Services.Cloud
{
    public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
    {
        public async Task<byte[]> GetAuditExportAsync(
            string organizationId,
            CloudAuditQuery query,
            CancellationToken cancellationToken = default)
        {
            // The export is always capped at 5000 events; no query field can raise it.
            var parameters = new List<string> { "maxEvents=5000" };
            AddParameter("actor", query.Actor);
            AddParameter("category", query.Category);
            AddParameter("result", query.Result);
            AddParameter("target", query.Target);
            // Dates go out as UTC round-trip strings, for example 2024-01-02T03:04:05.0000000Z,
            // whatever offset the caller's DateTimeOffset had.
            if (query.FromUtc.HasValue)
                AddParameter("fromUtc", query.FromUtc.Value.UtcDateTime.ToString("O"));
            if (query.ToUtc.HasValue)
                AddParameter("toUtc", query.ToUtc.Value.UtcDateTime.ToString("O"));

            using var request = CreateRequest(HttpMethod.Get,
                $"api/organizations/{organizationId}/audit/export?{string.Join("&", parameters)}");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // Returns the raw body bytes; this client does not parse the export format.
            return await response.Content.ReadAsByteArrayAsync(cancellationToken);

            void AddParameter(string name, string? value)
            {
                // Null, empty and whitespace values are left out instead of sent as empty filters.
                // Values are percent-escaped so '&' or '=' inside a filter cannot split the query.
                if (!string.IsNullOrWhiteSpace(value))
                    parameters.Add($"{name}={Uri.EscapeDataString(value)}");
            }
        }

        public async Task<IReadOnlyList<NeverSyncEntry>> GetNeverSyncEntriesAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            // Resolved before the request so an unknown organization fails without a network call.
            // The local organization is also needed for id creation and reverse lookup.
            var organization = ResolveLocalOrganization(organizationId);
            using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/never-sync");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            var values = await response.Content.ReadFromJsonAsync<List<NeverSyncEntry>>(cancellationToken)
                ?? [];

            var migratedAny = false;
            // Legacy rows carry only an email. Each gets an opaque id keyed by that email, so a
            // repeated call maps the same address to the same id.
            foreach (var legacyEntry in values.Where(x =>
                string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyEmail)))
            {
                // Email is set before the id is created because the id lookup uses it as both
                // source key and display value.
                legacyEntry.Email = legacyEntry.LegacyEmail;
                legacyEntry.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                    organization,
                    "User",
                    legacyEntry.Email!,
                    legacyEntry.Email!,
                    cancellationToken);
                migratedAny = true;
            }

            if (migratedAny)
            {
                await ReplaceNeverSyncEntriesAsync(organizationId, values, cancellationToken);
                // Re-reads instead of returning the local list so the caller sees what the server
                // stored after migration. If the server keeps echoing blank WatIds with a
                // LegacyEmail, this recursion does not end.
                return await GetNeverSyncEntriesAsync(organizationId, cancellationToken);
            }

            // Only runs when no row needed migration. Email is always overwritten from the
            // identity map, so the server's copy of Email is never what the caller sees.
            foreach (var entry in values)
            {
                entry.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(
                    organization.Id, entry.WatId, cancellationToken);
            }

            return values;
        }

        public async Task ReplaceNeverSyncEntriesAsync(
            string organizationId,
            IReadOnlyCollection<NeverSyncEntry> entries,
            CancellationToken cancellationToken = default)
        {
            var organization = ResolveLocalOrganization(organizationId);
            // Entries are changed in place. A caller's objects gain a WatId even if the PUT later
            // fails.
            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry.WatId) && !string.IsNullOrWhiteSpace(entry.Email))
                {
                    entry.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(
                        organization,
                        "User",
                        entry.Email!,
                        entry.Email!,
                        cancellationToken);
                }
            }

            using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/never-sync");
            request.Content = JsonContent.Create(new
            {
                entries = entries.Where(x => !string.IsNullOrWhiteSpace(x.WatId)).Select(entry => new
                {
                    watId = entry.WatId,
                    reason = entry.Reason,
                    addedAt = entry.AddedAt,
                })
            });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // Runs only after the server has accepted the list, so newly created ids are shared
            // only for stored entries.
            await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
        }

        public async Task<CoreDirectorySyncRelayResult> SyncCoreDirectoryUsersAsync(
            string organizationId,
            IReadOnlyList<DirectoryUser> users,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/core-integration/users/sync");
            request.Content = JsonContent.Create(new
            {
                users = users.Select(user => new
                {
                    id = user.Id, email = user.Email, displayName = user.DisplayName,
                    firstName = user.FirstName, lastName = user.LastName,
                    organizationalUnit = user.OrganizationalUnit, department = user.Department,
                    title = user.Title, suspended = user.Suspended,
                    isEnrolledInTwoStepVerification = user.IsEnrolledInTwoStepVerification,
                    lastLogin = user.LastLogin
                })
            });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // A null JSON body counts as an error here, unlike the list endpoints, which turn null
            // into an empty list.
            return await response.Content.ReadFromJsonAsync<CoreDirectorySyncRelayResult>(cancellationToken)
                ?? throw new InvalidOperationException("WAT returned an empty Core directory sync result.");
        }

        public async Task<IReadOnlyList<CloudOrganization>> GetOrganizationsAsync(
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(HttpMethod.Get, "api/organizations");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // A literal null body becomes an empty list rather than an exception.
            return await response.Content.ReadFromJsonAsync<List<CloudOrganization>>(cancellationToken)
                   ?? [];
        }

        public async Task<OrganizationProvisioningRepairResult> RepairOrganizationProvisioningAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(
                HttpMethod.Post,
                $"api/organizations/{organizationId}/repair-provisioning");
            // An empty JSON object is sent so the POST has a JSON body even though there are no
            // fields.
            request.Content = JsonContent.Create(new { });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<OrganizationProvisioningRepairResult>(cancellationToken)
                ?? throw new InvalidOperationException("Audit API returned an empty provisioning repair result.");
        }

        public async Task DeleteOrganizationAsync(
            string organizationId,
            string confirmation,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}");
            request.Content = JsonContent.Create(new
            {
                confirmation = confirmation.Trim(),
            });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
        }

        public async Task<CloudOrganization> CreateOrganizationAsync(
            string displayName,
            string primaryDomain,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(HttpMethod.Post, "api/organizations");
            request.Content = JsonContent.Create(new
            {
                displayName = displayName.Trim(),
                primaryDomain = primaryDomain.Trim().ToLowerInvariant(),
            });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
                   ?? throw new InvalidOperationException("Audit API returned an empty organization.");
        }

        public async Task<CloudOrganization> VerifyNotificationSendAsAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notifications/send-as/verify");
            // Empty JSON body, as for the repair call.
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
            // The anonymous member name becomes the JSON property name, so renaming the parameter
            // renames the wire field.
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
            // As above, the parameter names are the JSON property names.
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
            using var request = CreateRequest(
                HttpMethod.Put,
                $"api/organizations/{organizationId}/security/inactivity-timeout");
            // The minutes value is sent unchecked; zero or a negative value goes to the server as
            // is.
            request.Content = JsonContent.Create(new { inactivityTimeoutMinutes });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
        }

        /// <summary>
        /// This method never calls the API. It only updates demo state and works only for demo
        /// organizations.
        /// </summary>
        public Task UpdateOrganizationFeatureControlsAsync(
            string organizationId,
            IReadOnlyCollection<string> disabledTaskPermissions,
            CancellationToken cancellationToken = default)
        {
            // Throws before any lookup when demo writes are not allowed.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            // The id matches case-insensitively against the profile Guid's string form, so an id
            // in upper case still finds its profile.
            var demoOrganization = DemoOrganizationCatalog.GetProfiles()
                .FirstOrDefault(item =>
                    string.Equals(item.Id.ToString(), organizationId, StringComparison.OrdinalIgnoreCase));
            if (demoOrganization is null)
                throw new InvalidOperationException("The Demo organization was not found.");

            DemoModeRuntime.ForOrganization(demoOrganization.Domain).DisabledTaskPermissions =
                disabledTaskPermissions.ToList();
            return Task.CompletedTask;
        }

        public async Task<DeploymentKeyDeliveryResult> SendDeploymentEncryptionKeyAsync(
            string organizationId,
            string recipientEmail,
            string encryptionKey,
            bool directEmail = false,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(
                HttpMethod.Post,
                $"api/organizations/{organizationId}/deployment-key-deliveries");
            request.Content = JsonContent.Create(new
            {
                recipientEmail,
                encryptionKey,
                deliveryMethod = directEmail ? "DirectEmail" : "SecureLink"
            });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<DeploymentKeyDeliveryResult>(cancellationToken)
                   ?? throw new InvalidOperationException("Audit API returned an empty deployment-key delivery result.");
        }

        public async Task<CloudOrganization> UpdateNotificationEmailPreferenceAsync(
            string organizationId,
            bool enabled,
            CancellationToken cancellationToken = default)
        {
            using var request = CreateRequest(HttpMethod.Put,
                $"api/organizations/{organizationId}/notifications/enabled");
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
            using var request = CreateRequest(HttpMethod.Put,
                $"api/organizations/{organizationId}/notifications");
            request.Content = JsonContent.Create(new
            {
                notificationAddress,
                addressType,
                backingGroup,
                securityNotificationEmail,
                notificationRecipients = (notificationRecipients ?? []).ToArray(),
                provisioningStatus,
            });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<CloudOrganization>(cancellationToken)
                   ?? throw new InvalidOperationException("Audit API returned an empty organization.");
        }

        public async Task<IReadOnlyList<CloudNotificationTemplate>> GetNotificationTemplatesAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            // In demo mode no HTTP call is made; templates come from in-memory state.
            if (DemoModeRuntime.IsActive)
            {
                var demoState = GetDemoState(organizationId);
                var organizationName = GetDemoOrganizationName(organizationId, demoState.Domain);
                // Clones are returned so callers cannot change the stored demo templates. The
                // organization name is passed in for the clone.
                return demoState.NotificationTemplates.Values
                    .Select(item => CloneTemplate(item, organizationName))
                    .ToArray();
            }

            using var request = CreateRequest(
                HttpMethod.Get,
                $"api/organizations/{organizationId}/notifications/templates");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<List<CloudNotificationTemplate>>(cancellationToken)
                   ?? new List<CloudNotificationTemplate>();
        }

        public async Task<CloudNotificationTemplate> UpdateNotificationTemplateAsync(
            string organizationId,
            string templateKey,
            string subject,
            string body,
            CancellationToken cancellationToken = default)
        {
            if (DemoModeRuntime.IsActive)
            {
                // Checked only on the demo path; the real API path relies on the server to refuse
                // writes.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoState = GetDemoState(organizationId);
                // An unknown key creates a new template whose display name is the key itself.
                var current = demoState.NotificationTemplates.TryGetValue(templateKey, out var existing)
                    ? existing
                    : new CloudNotificationTemplate { Key = templateKey, DisplayName = templateKey };
                current.Subject = subject;
                current.Body = body;
                // Marked customized on every save, even if subject and body are unchanged.
                current.IsCustomized = true;
                demoState.NotificationTemplates[templateKey] = current;
                return CloneTemplate(current, GetDemoOrganizationName(organizationId, demoState.Domain));
            }

            using var request = CreateRequest(
                HttpMethod.Put,
                $"api/organizations/{organizationId}/notifications/templates/{Uri.EscapeDataString(templateKey)}");
            request.Content = JsonContent.Create(new { subject, body });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<CloudNotificationTemplate>(cancellationToken)
                   ?? throw new InvalidOperationException("Audit API returned an empty notification template.");
        }
    }
}

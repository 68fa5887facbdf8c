/*
 * Reads and updates an organization's notification templates, either from in-memory demo state or
 * through the audit HTTP API. Each method first checks DemoModeRuntime.IsActive. When it is
 * active, the method works on the organization's demo state dictionary, keyed by template key, and
 * returns results through CloneTemplate. Otherwise it builds a request, sends it and checks the
 * status with EnsureSuccessAsync before reading JSON.
 */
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
        public async Task<IReadOnlyList<CloudNotificationTemplate>> GetNotificationTemplatesAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            if (DemoModeRuntime.IsActive)
            {
                var demoState = GetDemoState(organizationId);
                var organizationName = GetDemoOrganizationName(organizationId, demoState.Domain);
                // Each stored template passes through CloneTemplate with the demo organization
                // name, in the dictionary's value order.
                return demoState.NotificationTemplates.Values
                    .Select(item => CloneTemplate(item, organizationName))
                    .ToArray();
            }

            using var request = CreateRequest(
                HttpMethod.Get,
                $"api/organizations/{organizationId}/notifications/templates");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // A JSON null body becomes an empty list, so callers never receive null here.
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
                // Called before the demo state is read or changed.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoState = GetDemoState(organizationId);
                // An unknown key starts a new template whose display name is the key itself, while
                // a known key's object is changed in place.
                var current = demoState.NotificationTemplates.TryGetValue(templateKey, out var existing)
                    ? existing
                    : new CloudNotificationTemplate { Key = templateKey, DisplayName = templateKey };
                current.Subject = subject;
                current.Body = body;
                current.IsCustomized = true;
                // For a known key this stores the same object again, and for a new key it adds the
                // entry.
                demoState.NotificationTemplates[templateKey] = current;
                return CloneTemplate(current, GetDemoOrganizationName(organizationId, demoState.Domain));
            }

            using var request = CreateRequest(
                HttpMethod.Put,
                $"api/organizations/{organizationId}/notifications/templates/{Uri.EscapeDataString(templateKey)}");
            request.Content = JsonContent.Create(new { subject, body });
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // Unlike the list read, a JSON null here throws instead of falling back to a default.
            return await response.Content.ReadFromJsonAsync<CloudNotificationTemplate>(cancellationToken)
                   ?? throw new InvalidOperationException("Audit API returned an empty notification template.");
        }
    }
}

/*
 * Wraps an organization-scoped cloud API over HTTP. It covers directory lookup, batched
 * deployment-key deliveries, a notification relay that is claimed and then completed, audit events
 * (write, paged read, integrity, lifecycle, export) and the never-sync list. Every call follows
 * the same path: build the request through CreateRequest, which refuses to run in Demo Mode; send
 * it on the shared _httpClient; let EnsureSuccessAsync reject failures; then read the JSON body.
 * The never-sync methods also go through WatIdentityMapService, so emails stay local and only
 * opaque WAT ids travel to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.NeverSync;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;
namespace WorkspaceAdminTools.Services.Cloud;

public sealed partial class WorkspaceAuditApiClient : ICloudOrganizationClient
{
    /// <summary>
    /// A null query is sent as an empty escaped q parameter. A missing JSON body yields an empty
    /// list rather than an exception.
    /// </summary>
    public async Task<IReadOnlyList<CloudDirectoryLookupItem>> SearchDirectoryLookupAsync(string organizationId, string query, CancellationToken cancellationToken = default) { var uri = $"api/organizations/{organizationId}/directory-lookup?q={Uri.EscapeDataString(query ?? string.Empty)}"; using var request = CreateRequest(HttpMethod.Get, uri); using var response = await _httpClient.SendAsync(request, cancellationToken); await EnsureSuccessAsync(response, cancellationToken); return await response.Content.ReadFromJsonAsync<List<CloudDirectoryLookupItem>>(cancellationToken) ?? new(); }
    public async Task<DeploymentKeyDeliveryBatchResult> SendDeploymentEncryptionKeyBatchAsync(string organizationId, IReadOnlyCollection<string> recipientEmails, string encryptionKey, bool directEmail = false, CancellationToken cancellationToken = default) {
        var recipients = recipientEmails.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Select(x => new DeploymentKeyRecipientRequest { RecipientEmail = x.Trim(), RequestId = Guid.NewGuid().ToString("D") }).ToArray();
        // The limit applies to the filtered count, not the raw input. Twelve addresses with three
        // case-only duplicates leave nine, which passes. The check throws before any request is
        // built.
        if (recipients.Length is < 1 or > 10) throw new ArgumentOutOfRangeException(nameof(recipientEmails), "Choose between 1 and 10 deployment-key recipients.");
        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/deployment-key-deliveries/batch");
        // The boolean is mapped to the two delivery mode strings the endpoint receives. The same
        // key goes to every recipient in the batch.
        request.Content = JsonContent.Create(new { EncryptionKey = encryptionKey, DeliveryMode = directEmail ? "DirectEmail" : "SecureLink", Recipients = recipients });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the list calls, a null batch result is treated as an error, because callers need
        // the per-recipient outcome.
        return await response.Content.ReadFromJsonAsync<DeploymentKeyDeliveryBatchResult>(cancellationToken) ?? throw new InvalidOperationException("Audit API returned an empty deployment-key batch result.");
    }
    public async Task<IReadOnlyList<DeploymentKeyOutstandingDelivery>> GetOutstandingDeploymentKeyDeliveriesAsync(string organizationId, CancellationToken cancellationToken = default) {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/deployment-key-deliveries");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body becomes an empty list, so "nothing outstanding" and "no content" look the
        // same to callers.
        return await response.Content.ReadFromJsonAsync<List<DeploymentKeyOutstandingDelivery>>(cancellationToken) ?? new();
    }
    public async Task<DeploymentKeyRevokeResult> RevokeOutstandingDeploymentKeyDeliveryAsync(string organizationId, string deliveryId, CancellationToken cancellationToken = default) {
        // The delivery id is escaped because it is placed in the path segment.
        using var request = CreateRequest(HttpMethod.Delete, $"api/organizations/{organizationId}/deployment-key-deliveries/{Uri.EscapeDataString(deliveryId)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DeploymentKeyRevokeResult>(cancellationToken) ?? throw new InvalidOperationException("Audit API returned an empty deployment-key revoke result.");
    }
    /// <summary>
    /// Every request in this class is created here. When DemoModeRuntime.IsActive is true, the
    /// throw happens before any HttpRequestMessage exists, so no network traffic leaves in demo
    /// mode.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string uri) { if (Services.Demo.DemoModeRuntime.IsActive) throw new InvalidOperationException("Real WAT cloud requests are disabled while Demo Mode is active."); return new HttpRequestMessage(method, uri); }
    /// <summary>
    /// Claiming is a POST with no body. The returned items are then expected to be finished one by
    /// one with CompleteNotificationRelayAsync using their relay ids.
    /// </summary>
    public async Task<IReadOnlyList<CloudNotificationRelayItem>> ClaimNotificationRelayAsync(string organizationId, CancellationToken cancellationToken = default) { using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notification-relay/claim"); using var response = await _httpClient.SendAsync(request, cancellationToken); await EnsureSuccessAsync(response, cancellationToken); return await response.Content.ReadFromJsonAsync<List<CloudNotificationRelayItem>>(cancellationToken) ?? new(); }
    /// <summary>
    /// Reports the outcome of one claimed relay item. Nothing is read back, so a success status is
    /// the only confirmation.
    /// </summary>
    public async Task CompleteNotificationRelayAsync(string organizationId, string relayId, bool success, string result, CancellationToken cancellationToken = default) { using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/notification-relay/{Uri.EscapeDataString(relayId)}/complete"); request.Content = JsonContent.Create(new { Success = success, Result = result }); using var response = await _httpClient.SendAsync(request, cancellationToken); await EnsureSuccessAsync(response, cancellationToken); }
    public async Task<CloudAuditEvent> WriteAuditEventAsync(string organizationId, string eventId, DateTimeOffset occurredUtc, string action, string category, string target, string details, string result, CancellationToken cancellationToken = default) {

        using var request = CreateRequest(HttpMethod.Post, $"api/organizations/{organizationId}/audit");
        // The caller supplies EventId and OccurredUtc, so the event's identity and time come from
        // the client rather than the moment the server receives it.
        request.Content = JsonContent.Create(new { EventId = eventId, OccurredUtc = occurredUtc, Action = action, Category = category, Target = target, Details = details, Result = result });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudAuditEvent>(cancellationToken) ?? throw new InvalidOperationException("Audit API returned an empty audit event.");
    }

    public async Task<CloudAuditEventPage> GetAuditEventsPageAsync(string organizationId, CloudAuditQuery query, CancellationToken cancellationToken = default) {
        // The page size is clamped into 1..100 before sending, so a Limit of 0 becomes 1 and 250
        // becomes 100.
        var parameters = new List<string> { $"limit={Math.Clamp(query.Limit, 1, 100)}" };
        // Filters that are null or whitespace are left out entirely rather than sent empty. The
        // others are URL-escaped.
        void Add(string key, string value) { if (!string.IsNullOrWhiteSpace(value)) parameters.Add($"{key}={Uri.EscapeDataString(value)}"); }
        Add("cursor", query.Cursor); Add("actor", query.Actor); Add("category", query.Category); Add("result", query.Result); Add("target", query.Target);
        // Both bounds are converted to UTC and written in round-trip "O" form. A +02:00 offset is
        // therefore shifted two hours and sent with a trailing Z.
        if (query.FromUtc is { } fromUtc) Add("fromUtc", fromUtc.UtcDateTime.ToString("O"));
        if (query.ToUtc is { } toUtc) Add("toUtc", toUtc.UtcDateTime.ToString("O"));
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit/page?{string.Join("&", parameters)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body becomes an empty page instead of an exception.
        return await response.Content.ReadFromJsonAsync<CloudAuditEventPage>(cancellationToken) ?? new CloudAuditEventPage();
    }

    public async Task<CloudAuditIntegrity> VerifyAuditIntegrityAsync(string organizationId, CancellationToken cancellationToken = default) {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit/integrity");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudAuditIntegrity>(cancellationToken) ?? throw new InvalidOperationException("Audit API returned an empty integrity result.");
    }

    public async Task<CloudAuditLifecycle> GetAuditLifecycleAsync(string organizationId, CancellationToken cancellationToken = default) {
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit/lifecycle");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CloudAuditLifecycle>(cancellationToken) ?? throw new InvalidOperationException("Audit API returned an empty lifecycle policy.");
    }

    public async Task<byte[]> GetAuditExportAsync(string organizationId, CloudAuditQuery query, CancellationToken cancellationToken = default) {
        // Export has no cursor or Limit; instead it always asks for at most 5000 events, with the
        // same filters as the paged query.
        var parameters = new List<string> { "maxEvents=5000" };
        void Add(string key, string value) { if (!string.IsNullOrWhiteSpace(value)) parameters.Add($"{key}={Uri.EscapeDataString(value)}"); }
        Add("actor", query.Actor); Add("category", query.Category); Add("result", query.Result); Add("target", query.Target);
        if (query.FromUtc is { } fromUtc) Add("fromUtc", fromUtc.UtcDateTime.ToString("O"));
        if (query.ToUtc is { } toUtc) Add("toUtc", toUtc.UtcDateTime.ToString("O"));
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/audit/export?{string.Join("&", parameters)}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The export body is returned as raw bytes with no parsing, so its format is whatever the
        // endpoint sends.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<NeverSyncEntry>> GetNeverSyncEntriesAsync(string organizationId, CancellationToken cancellationToken = default) {
        // The local organization is resolved before any request, because the identity map calls
        // below need it.
        var organization = ResolveLocalOrganization(organizationId);
        using var request = CreateRequest(HttpMethod.Get, $"api/organizations/{organizationId}/never-sync");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var values = await response.Content.ReadFromJsonAsync<List<NeverSyncEntry>>(cancellationToken) ?? new List<NeverSyncEntry>();

        // Migration: legacy email-keyed never-sync rows become opaque WAT records.
        var changed = false;
        // Legacy rows carry only LegacyEmail and no WatId. Each one is copied into Email and given
        // an opaque user id, created if the map has none yet.
        foreach (var entry in values.Where(x => string.IsNullOrWhiteSpace(x.WatId) && !string.IsNullOrWhiteSpace(x.LegacyEmail))) {
            entry.Email = entry.LegacyEmail;
            entry.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", entry.Email!, entry.Email!, cancellationToken);
            changed = true;
        }
        // After any migration, the whole list is written back and then read again. The recursion
        // stops on a read where no row needs migrating.
        if (changed) {
            await ReplaceNeverSyncEntriesAsync(organizationId, values, cancellationToken);
            return await GetNeverSyncEntriesAsync(organizationId, cancellationToken);
        }
        // For the returned list, each Email is rebuilt from WatId through the identity map,
        // replacing whatever Email the row held.
        foreach (var entry in values)
            entry.Email = await WatIdentityMapService.Current.ResolveSourceKeyAsync(organization.Id, entry.WatId, cancellationToken);
        return values;
    }

    public async Task ReplaceNeverSyncEntriesAsync(string organizationId, IReadOnlyCollection<NeverSyncEntry> entries, CancellationToken cancellationToken = default) {
        var organization = ResolveLocalOrganization(organizationId);
        // The caller's entry objects are changed in place. An entry that has an Email but no WatId
        // receives a newly mapped id before upload.
        foreach (var entry in entries) {
            if (string.IsNullOrWhiteSpace(entry.WatId) && !string.IsNullOrWhiteSpace(entry.Email))
                entry.WatId = await WatIdentityMapService.Current.GetOrCreateOpaqueIdAsync(organization, "User", entry.Email!, entry.Email!, cancellationToken);
        }
        using var request = CreateRequest(HttpMethod.Put, $"api/organizations/{organizationId}/never-sync");
        // Only WatId, Reason and AddedAt are sent, never emails. Entries still lacking a WatId,
        // such as those with neither id nor email, are silently left out of the replacement.
        request.Content = JsonContent.Create(new { Entries = entries.Where(x => !string.IsNullOrWhiteSpace(x.WatId)).Select(entry => new { WatId = entry.WatId!, Reason = entry.Reason, AddedAt = entry.AddedAt }) });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // If the PUT fails, EnsureSuccessAsync throws here and the shared identity sync below is
        // skipped.
        await EnsureSuccessAsync(response, cancellationToken);
        // Shared copy updates after local commit.
        await WatIdentityMapService.Current.TrySyncSharedAsync(organization.Id, cancellationToken);
    }
}

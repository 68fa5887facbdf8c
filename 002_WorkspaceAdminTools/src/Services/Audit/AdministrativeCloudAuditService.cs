/*
 * Stores each audit event in a local outbox under the signed-in actor's subject, then tries to
 * deliver pending items to the cloud audit API. RecordAsync enqueues and starts SyncNowAsync
 * without waiting. SyncNowAsync runs one pass at a time through _syncLock. Each pass reads up to
 * 100 due items, matches each one to a cloud organization by domain, and records the outcome in
 * the store as synced, retry with backoff, blocked or permanent.
 */
using System.Net;
using WorkspaceAdminTools.Models.Audit;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Logging;

namespace WorkspaceAdminTools.Services.Audit;

public sealed class AdministrativeCloudAuditService : IAdministrativeCloudAuditWriter
{
    private readonly GoogleIdentityService _identity;
    private readonly WorkspaceAuditApiClient _client;
    private readonly AuditOutboxStore _store;
    /// <summary>
    /// Tried with a zero timeout, so a second caller skips the pass instead of queuing behind the
    /// first.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public AdministrativeCloudAuditService(GoogleIdentityService identity, AuditOutboxStore? store = null)
    {
        _identity = identity;
        _client = new WorkspaceAuditApiClient(identity);
        _store = store ?? new AuditOutboxStore(null, null);
        // A side effect of construction: the identity is also handed to CloudAuditHistoryService's
        // static configuration.
        CloudAuditHistoryService.ConfigureIdentity(identity);
    }

    public async Task RecordAsync(string eventId, DateTimeOffset occurredUtc, OrganizationProfile organization,
        string action, string category, string target, string details, string result, CancellationToken cancellationToken = default)
    {
        var actor = _identity.CurrentUser?.GoogleSubject ?? "";
        // With no signed-in subject, the event is dropped rather than stored.
        if (string.IsNullOrWhiteSpace(actor)) return;
        var capturedUtc = DateTimeOffset.UtcNow;
        await _store.EnqueueAsync(new AuditOutboxItem
        {
            EventId = eventId, OrganizationLocalReference = organization.Id.ToString("D"),
            OrganizationDomain = organization.Domain.Trim(), ActorGoogleSubject = actor,
            Action = action, Category = category, Target = target, Details = details, Result = result,
            OccurredUtc = occurredUtc, CreatedUtc = capturedUtc, SyncStatus = AuditOutboxStatus.Pending
        });
        // Not awaited, so RecordAsync returns once the item is stored. If a pass is already
        // running, this call returns at once and the item stays Pending for a later pass.
        _ = SyncNowAsync();
    }

    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        // An early return happens before the try block, so the lock is released only when it was
        // actually acquired.
        if (!_identity.IsSignedIn || string.IsNullOrWhiteSpace(_identity.CurrentIdToken) || !await _syncLock.WaitAsync(0, cancellationToken)) return;
        IReadOnlyList<AuditOutboxItem> due = Array.Empty<AuditOutboxItem>();
        try
        {
            await _store.ReactivateBlockedAsync(_identity.CurrentUser!.GoogleSubject);
            // Runs after ReactivateBlockedAsync, so that call's changes are seen by this pass. At
            // most 100 items are handled per pass.
            due = await _store.GetDueAsync(DateTimeOffset.UtcNow, 100);
            // Fetched once per pass. A transient failure here reaches the outer catch, which
            // reschedules every fetched item.
            var organizations = await _client.GetOrganizationsAsync(cancellationToken);
            foreach (var item in due)
            {
                // Items recorded by another administrator are blocked, using an ordinal subject
                // comparison.
                if (!string.Equals(item.ActorGoogleSubject, _identity.CurrentUser?.GoogleSubject, StringComparison.Ordinal))
                {
                    await _store.MarkBlockedAsync(item.EventId, "Sign in as the administrator who performed this action to synchronize it.");
                    continue;
                }
                var organization = ResolveOrganization(item.OrganizationDomain, organizations);
                if (organization is null)
                {
                    await _store.MarkBlockedAsync(item.EventId, "No authorized cloud organization matches the local organization domain.");
                    continue;
                }
                // The transient filter is checked first. Transient failures raise RetryCount and
                // set the next attempt to now plus Backoff. Access denial blocks the item, and any
                // other error marks it permanent.
                try
                {
                    var accepted = await _client.WriteAuditEventAsync(organization.OrganizationId, item.EventId,
                        item.OccurredUtc, item.Action, item.Category, item.Target, item.Details, item.Result, cancellationToken);
                    // A default server timestamp falls back to local now. Otherwise its value is
                    // relabelled as UTC without any shift.
                    await _store.MarkSyncedAsync(item.EventId, organization.OrganizationId, accepted.AuditEventId,
                        accepted.ServerReceivedUtc == default ? DateTimeOffset.UtcNow : new DateTimeOffset(DateTime.SpecifyKind(accepted.ServerReceivedUtc, DateTimeKind.Utc)));
                }
                catch (Exception exception) when (IsTransient(exception))
                { var retry = item.RetryCount + 1; await _store.MarkPendingAsync(item.EventId, retry, DateTimeOffset.UtcNow + Backoff(retry), SafeError(exception)); }
                catch (CloudAccessDeniedException)
                { await _store.MarkBlockedAsync(item.EventId, "Authorization no longer permits audit delivery for this organization."); }
                catch (Exception exception)
                { await _store.MarkPermanentAsync(item.EventId, SafeError(exception)); }
            }
        }
        catch (Exception exception) when (IsTransient(exception))
        {
            // If the failure came before GetDueAsync returned, due is still empty and nothing is
            // rescheduled.
            foreach (var item in due)
            { var retry = item.RetryCount + 1; await _store.MarkPendingAsync(item.EventId, retry, DateTimeOffset.UtcNow + Backoff(retry), SafeError(exception)); }
            ApplicationLog.Information($"Audit outbox sync deferred ({exception.GetType().Name}).");
        }
        catch (CloudAccessDeniedException)
        {
            // Items keep their current state, since denial at this level marks nothing.
            ApplicationLog.Information("Audit outbox sync blocked by current authorization.");
        }
        finally { _syncLock.Release(); }
    }

    public Task<IReadOnlyList<AuditOutboxItem>> LoadOutboxAsync()
        => _store.LoadAllAsync();

    /// <summary>
    /// Retry is clamped to 1..11, doubled from 5 seconds and capped at one hour. Retry 1 gives 10
    /// s, 3 gives 40 s, 9 gives 2560 s, and 10 or more gives 3600 s. Retry 0 also gives 10 s.
    /// </summary>
    public static TimeSpan Backoff(int retry)
        => TimeSpan.FromSeconds(Math.Min(3600, Math.Pow(2, Math.Clamp(retry, 1, 11)) * 5));

    /// <summary>
    /// Both sides are trimmed and compared ignoring case, and the first match wins. An organization
    /// with a null PrimaryDomain never matches.
    /// </summary>
    public static CloudOrganization? ResolveOrganization(string domain,
        IEnumerable<CloudOrganization> organizations)
        => organizations.FirstOrDefault(x => string.Equals(x.PrimaryDomain?.Trim(), domain.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Timeouts (408), throttling (429), any 5xx status, network errors and TaskCanceledException,
    /// token cancellation included, all count as retryable.
    /// </summary>
    private static bool IsTransient(Exception e) => e is HttpRequestException or TaskCanceledException ||
        (e is CloudApiException c && (c.StatusCode == HttpStatusCode.RequestTimeout || c.StatusCode == HttpStatusCode.TooManyRequests || c.StatusCode >= HttpStatusCode.InternalServerError));
    /// <summary>
    /// Stores only a status code or exception type name, never the exception message.
    /// </summary>
    private static string SafeError(Exception e) => e switch
    {
        CloudApiException c => $"Cloud API returned status {(int)c.StatusCode}.",
        HttpRequestException => "Network connection failed.",
        TaskCanceledException => "Request timed out.",
        _ => "Delivery failed (" + e.GetType().Name + ")."
    };
}

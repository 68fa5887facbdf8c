/*
 * Manages free/busy calendar sharing from source-organization users to a destination
 * organization's domain. It records per-user state in a store keyed by source organization Id,
 * user email and destination organization Id. ApplyAsync reads earlier state, removes an earlier
 * managed reader rule, asks the connector to ensure access and saves the outcome. RemoveAsync
 * calls the connector only when the saved state is marked as managed.
 */
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;
using WorkspaceAdminTools.Models.History;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.History;

namespace WorkspaceAdminTools.Services.Calendar;

public sealed class CalendarFreeBusySyncRequest
{
    public string UserEmail { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool ContactSyncSucceeded { get; init; }
}

public sealed class CalendarFreeBusySyncService
{
    private readonly ICalendarSyncStateStore _stateStore;

    public CalendarFreeBusySyncService(ICalendarSyncStateStore stateStore)
    {
        _stateStore = stateStore;
    }

    public async Task<IReadOnlyDictionary<string, CalendarFreeBusyResult>> ApplyAsync(
        OrganizationProfile source,
        OrganizationProfile destination,
        ICalendarSharingConnector connector,
        IEnumerable<CalendarFreeBusySyncRequest> requests,
        bool globallyEnabled)
    {
        // Keys ignore case, so two requests whose emails differ only in case share one entry and
        // the later one wins. A disabled run, or a connector without calendar ACL support, returns
        // this empty dictionary.
        var results = new Dictionary<string, CalendarFreeBusyResult>(StringComparer.OrdinalIgnoreCase);
        if (!globallyEnabled || !connector.SupportsCalendarAcl)
        {
            return results;
        }

        foreach (var request in requests)
        {
            // A user whose request is disabled or whose contact sync failed gets no entry and no
            // state change.
            if (!request.Enabled || !request.ContactSyncSucceeded)
            {
                continue;
            }

            var previous = await _stateStore.GetCalendarStateAsync(source.Id, request.UserEmail, destination.Id);
            // A managed rule recorded with the role reader is removed before access is ensured. If
            // that removal fails, its result is reported and the saved state is left as it was.
            if (previous?.ManagedByWorkspaceAdminTools == true
                && string.Equals(previous.Role, "reader", StringComparison.OrdinalIgnoreCase))
            {
                var cleanup = await connector.RemoveManagedFreeBusyAccessAsync(
                    request.UserEmail,
                    destination.Domain,
                    previous.AclRuleId);
                if (!cleanup.IsSuccess)
                {
                    results[request.UserEmail] = cleanup;
                    continue;
                }
            }

            var result = await connector.EnsureFreeBusyAccessAsync(request.UserEmail, destination.Domain);
            // State stays marked as managed when the earlier state was managed and the connector
            // returned either no rule Id or the same one. For example, earlier rule Id "r1" and a
            // result with an empty rule Id and ManagedByWorkspaceAdminTools false still yield
            // managed true.
            var sameManagedAcl = previous?.ManagedByWorkspaceAdminTools == true
                && (string.IsNullOrWhiteSpace(result.AclRuleId)
                    || string.Equals(previous.AclRuleId, result.AclRuleId, StringComparison.Ordinal));
            var managedByWorkspaceAdminTools = result.ManagedByWorkspaceAdminTools || sameManagedAcl;
            var now = DateTimeOffset.UtcNow;
            // An empty rule Id from the connector keeps the earlier one. CreatedAt keeps the
            // earlier value, falls back to now only when the rule is managed, and otherwise may be
            // null.
            await _stateStore.SaveCalendarStateAsync(new CalendarSyncState
            {
                SourceOrganizationId = source.Id,
                SourceOrganizationName = source.DisplayName,
                SourceUserEmail = request.UserEmail,
                DestinationOrganizationId = destination.Id,
                DestinationOrganizationName = destination.DisplayName,
                DestinationDomain = destination.Domain,
                CalendarId = result.CalendarId,
                AclRuleId = string.IsNullOrWhiteSpace(result.AclRuleId) ? previous?.AclRuleId ?? string.Empty : result.AclRuleId,
                Role = result.Role,
                ManagedByWorkspaceAdminTools = managedByWorkspaceAdminTools,
                Status = result.Status,
                CreatedAt = managedByWorkspaceAdminTools ? previous?.CreatedAt ?? now : previous?.CreatedAt,
                LastVerifiedAt = now,
                LastError = result.Error,
                LastResult = result.Message,
            });

            results[request.UserEmail] = result;
        }

        return results;
    }

    public async Task<CalendarFreeBusyResult> RemoveAsync(
        OrganizationProfile source,
        OrganizationProfile destination,
        string userEmail,
        ICalendarSharingConnector connector)
    {
        var state = await _stateStore.GetCalendarStateAsync(source.Id, userEmail, destination.Id);
        // Without managed state the connector is not called, nothing is saved, and a Removed
        // result is returned.
        if (state?.ManagedByWorkspaceAdminTools != true)
        {
            return new CalendarFreeBusyResult
            {
                Status = CalendarFreeBusyStatus.Removed,
                Message = "ACL removal skipped because permission was not created by WorkspaceAdminTools.",
            };
        }

        var result = await connector.RemoveManagedFreeBusyAccessAsync(userEmail, state.DestinationDomain, state.AclRuleId);
        state.Status = result.Status;
        state.LastVerifiedAt = DateTimeOffset.UtcNow;
        state.LastError = result.Error;
        state.LastResult = result.Message;
        // The managed flag clears only on success, so a failed removal stays eligible for a later
        // attempt.
        if (result.IsSuccess)
        {
            state.ManagedByWorkspaceAdminTools = false;
        }

        await _stateStore.SaveCalendarStateAsync(state);
        return result;
    }
}

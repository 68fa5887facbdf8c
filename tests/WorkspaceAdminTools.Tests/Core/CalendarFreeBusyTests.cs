/*
 * Covers the Google API connector's calendar free/busy handling: which result statuses count as
 * success, that EnsureFreeBusyAccessAsync rejects a full address as destination, and that
 * GetFreeBusyAccessAsync reports Unsupported when no calendar key is configured.
 */
using WorkspaceAdminTools.Core.Configuration;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using Xunit;

namespace WorkspaceAdminTools.Tests.Core;

public sealed class CalendarFreeBusyTests
{
    [Fact]
    public void Existing_broader_calendar_access_counts_as_success()
    {
        // The connectors leave a broader share in place and report it; the sync must not show it
        // as an error.
        Assert.True(new CalendarFreeBusyResult { Status = CalendarFreeBusyStatus.ExistingBroaderAccess }.IsSuccess);
        // A failed result is still not a success.
        Assert.False(new CalendarFreeBusyResult { Status = CalendarFreeBusyStatus.Failed }.IsSuccess);
    }

    [Fact]
    public async Task A_destination_that_is_an_address_is_refused_before_any_credential_is_used()
    {
        var connector = new GoogleApiConnector(new Organization
        {
            Configuration = new ConnectorConfiguration { ConnectorType = ConnectorType.GoogleApi, Domain = "contoso.com" }
        });

        // The destination is expected to be a domain such as fabrikam.com; an address is refused
        // with ArgumentException before any credential is used.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            connector.EnsureFreeBusyAccessAsync("ann@contoso.com", "someone@fabrikam.com"));
    }

    [Fact]
    public async Task Without_a_calendar_key_free_busy_is_reported_unsupported()
    {
        var connector = new GoogleApiConnector(new Organization
        {
            Configuration = new ConnectorConfiguration { ConnectorType = ConnectorType.GoogleApi, Domain = "contoso.com" }
        });

        // The configuration names only the connector type and domain, with no calendar key, so the
        // query reports Unsupported instead of failing.
        var result = await connector.GetFreeBusyAccessAsync("ann@contoso.com", "fabrikam.com");

        Assert.Equal(CalendarFreeBusyStatus.Unsupported, result.Status);
    }
}

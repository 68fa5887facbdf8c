/*
 * Flags describing which user, shared-contact, calendar and Gmail operations a connector
 * definition supports, and which setup features it offers.
 */
namespace WorkspaceAdminTools.Core.Connectors.Definitions;

public sealed class ConnectorCapabilities
{
    public bool CanReadUsers { get; init; }

    public bool CanReadSharedContacts { get; init; }

    public bool CanCreateSharedContacts { get; init; }

    public bool CanUpdateSharedContacts { get; init; }

    public bool CanDeleteSharedContacts { get; init; }

    public bool SupportsCalendarAcl { get; init; }

    public bool SupportsInteractiveAuthentication { get; init; }

    public bool SupportsCustomEndpoints { get; init; }

    public bool SupportsConnectionTesting { get; init; }

    public bool SupportsGmailDelegation { get; init; }

    public bool SupportsGmailVacation { get; init; }
}

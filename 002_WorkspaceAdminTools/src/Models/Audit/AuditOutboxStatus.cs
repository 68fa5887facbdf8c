/*
 * Lists the states that an audit outbox entry can take.
 */
namespace WorkspaceAdminTools.Models.Audit;

public enum AuditOutboxStatus
{
    Pending,
    Syncing,
    Synced,
    Blocked,
    FailedPermanent
}

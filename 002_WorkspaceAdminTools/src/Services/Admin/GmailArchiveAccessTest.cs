/*
 * Carries the state of one archive access test against a group: the organization, group, actor and
 * tester, the tester's prior role and member etag, a status that starts as "Prepared", and expiry
 * and retry timing. Each new instance gets its own Id, a GUID written as 32 hex digits without
 * hyphens.
 */
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class GmailArchiveAccessTest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public OrganizationProfile Organization { get; set; } = new();
    public string GroupEmail { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string ActorEmail { get; set; } = "";
    public string TesterEmail { get; set; } = "";
    public string TesterId { get; set; } = "";
    public string MemberEtag { get; set; } = "";
    public string OriginalRole { get; set; } = "";
    public string Status { get; set; } = "Prepared";
    public string Detail { get; set; } = "";
    public bool CreatedByTest { get; set; }
    public string OwnerSession { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public int RetryCount { get; set; }
}

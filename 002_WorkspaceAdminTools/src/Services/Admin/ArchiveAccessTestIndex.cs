/*
 * Immutable entry tying group and actor emails to an organization, with a status.
 */
namespace WorkspaceAdminTools.Services.Admin;

/// <summary>
/// Record equality compares all six positional values, the CreatedByTest flag included.
/// </summary>
internal sealed record ArchiveAccessTestIndex(string Id, string OrganizationId, string GroupEmail, string ActorEmail, string Status, bool CreatedByTest);

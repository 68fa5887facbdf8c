/*
 * Describes core service data. Immutable records cover an operation on a management group's Google
 * group membership, a Google executor's availability and an automation request with its approval
 * decision and execution outcome. A mutable class records where an identity map is stored.
 */
namespace WorkspaceAdminTools.Services.Cloud;

public sealed record CloudManagementGroupGoogleOperation(
    string Id,
    string OperationId,
    string ManagementGroupId,
    string? MemberWatId,
    string GroupEmail,
    string Action);

public sealed record CloudGoogleExecutorStatus(
    bool Available,
    DateTimeOffset? LastSeenAt,
    string ExecutorId);

/// <summary>
/// The decision and execution fields are nullable, so a request can exist before anyone has decided
/// on it or run it.
/// </summary>
public sealed record CloudCoreAutomationRequest(
    Guid RequestId,
    Guid OrganizationId,
    Guid CommandId,
    string Operation,
    string PayloadJson,
    string Status,
    DateTimeOffset RequestedAt,
    DateTimeOffset? EffectiveAt,
    string RequestedBy,
    string? DecidedBy,
    string? DecisionRemarks,
    DateTimeOffset? DecidedAt,
    string? ApprovedPayloadJson,
    string? ExecutionStatus,
    string? ExecutionError,
    DateTimeOffset? ExecutedAt);

public sealed class CloudIdentityMapStoragePointer
{
    public string SharedDriveId { get; set; } = "";
    public string SpreadsheetId { get; set; } = "";
    public string SchemaVersion { get; set; } = "";
}

/*
 * Enums and immutable positional records describe local operations: how an organization is bound,
 * and what each operation kind declares about authority, platform and idempotency. They also give
 * the shapes of execution results, lifecycle jobs, bridge capabilities and bridge events, and hold
 * data only, with no behavior.
 */
using System;
using System.Collections.Generic;

namespace WorkspaceAdminTools.Services.CoreIntegration;

public enum CoreOrganizationBindingMode
{
    None,
    LocalAndCore,
    CoreOnly
}

public enum CoreLocalOperationKind
{
    DirectoryAction,
    Mailbox,
    Dlp,
    MigrationCutoverCompany,
    MigrationCutoverMailbox,
    Quarantine,
    Timeline,
    TenantAudit,
    ToolConfiguration,
    EvidencePackage,
    DailyCompliance
}

public enum CoreLocalAuthority
{
    NativeServices,
    PowerShellBridge
}

public enum CoreExecutionPlatform
{
    Windows,
    MacOS,
    Linux,
    All
}

public enum CoreIdempotencyScope
{
    Organization,
    WatOrganization,
    GlobalIdentifier,
    LocalOnly
}

public sealed record CoreOrganizationBinding(
    Guid OrganizationId,
    Guid WatOrganizationId,
    CoreOrganizationBindingMode Mode);

/// <summary>
/// The three support flags default to true, so a contract built from only the first four arguments
/// claims lease recovery, reconciliation and streaming progress.
/// </summary>
public sealed record CoreOperationContract(
    CoreLocalOperationKind Kind,
    CoreLocalAuthority Authority,
    CoreExecutionPlatform Platform,
    CoreIdempotencyScope IdempotencyScope,
    bool SupportsLeaseRecovery = true,
    bool SupportsReconciliation = true,
    bool SupportsStreamingProgress = true);

/// <summary>
/// Being a record, two results compare equal only when every field matches, including PayloadHash
/// and OccurredAt.
/// </summary>
public sealed record CoreExecutionResult(
    Guid OrganizationId,
    Guid WatOrganizationId,
    Guid RequestId,
    string PayloadHash,
    Guid TraceId,
    CoreExecutionStatus Status,
    string ResultCode,
    DateTimeOffset OccurredAt);

/// <summary>
/// ExecutorLeaseId is optional and stays null when not passed, apart from the required LeaseId.
/// </summary>
public sealed record CoreLifecycleJob(
    Guid CommandId,
    Guid LeaseId,
    CoreExecutionEnvelope Execution,
    string State,
    string ProviderReference,
    Guid? ExecutorLeaseId = null);

public sealed record CoreBridgeCapability(
    CoreLocalOperationKind Kind,
    bool Available,
    bool RequiresAdministrator,
    string Reason);

public sealed record CoreBridgeEvent(
    CoreLocalOperationKind Kind,
    Guid TraceId,
    Guid RequestId,
    string Level,
    string MessageTemplate,
    IReadOnlyDictionary<string, object?> Context);

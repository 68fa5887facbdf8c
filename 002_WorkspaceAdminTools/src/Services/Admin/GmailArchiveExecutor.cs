/*
 * Declares the callback that runs a Gmail archive job, with checkpoint and progress sinks, a pause
 * probe and cancellation.
 */
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

public delegate Task<GmailArchiveResult> GmailArchiveExecutor(
    OrganizationProfile org,
    GmailArchiveJobState job,
    Func<GmailArchiveCheckpoint, Task> checkpoint,
    IProgress<GmailArchiveProgress> progress,
    Func<bool> shouldPause,
    CancellationToken ct);

/*
 * Runs Gmail archive jobs from a persistent, crash-resumable queue. Each job is saved as a
 * GUID-named JSON checkpoint plus an append-only journal, and the queue order is saved in an index
 * file. A single pump loop runs one mailbox copy pass at a time, while up to four group-import
 * workers and separate conversion workers run alongside it. All of them share the `_jobs`
 * dictionary and the `_queue` lists under `_stateLock`, and checkpoint writes are serialized
 * through `_saveGate` and `_snapshotLock`. The constructor loads and normalizes saved state first;
 * `Start`, `RunImmediately` or `ResumeApprovedQueue` then capture authorization and call
 * `EnsurePump`.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;
using JobState = WorkspaceAdminTools.Services.Admin.GmailArchiveJobState;
using QueueState = WorkspaceAdminTools.Services.Admin.GmailArchiveQueueState;

namespace WorkspaceAdminTools.Services.Admin;

public sealed class GmailArchiveJobManager
{
    /// <summary>
    /// Process-wide instance created on first use by the private constructor, which wires the
    /// production folder and hooks and then schedules `ResumeApprovedQueue` on the thread pool.
    /// </summary>
    private static readonly Lazy<GmailArchiveJobManager> Shared = new(() => new GmailArchiveJobManager());
    public static GmailArchiveJobManager Instance => Shared.Value;
    /// <summary>
    /// `_folder` holds every checkpoint, journal, audit, index and heartbeat file. `_execute`
    /// performs one archive pass, for the mailbox or the group, and is shared by the pump and the
    /// group workers.
    /// </summary>
    private readonly string _folder; private readonly GmailArchiveExecutor _execute;
    private readonly Func<OrganizationProfile?> _organization;
    /// <summary>
    /// Organization under which the pump and group workers currently run. A queued job of any other
    /// organization pauses the queue instead of running.
    /// </summary>
    private OrganizationProfile? _runOrganization;
    /// <summary>
    /// Factory that captures per-session authorization for an organization. Its product is stored
    /// in `_archiveAuthorization` and is invoked for each job run when no restored scope is used.
    /// </summary>
    private readonly Func<OrganizationProfile, Func<GmailArchiveJobState, IDisposable>>? _captureArchiveAuthorization;
    private Func<GmailArchiveJobState, IDisposable>? _archiveAuthorization;
    private readonly Dictionary<string, JobState> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// IDs of jobs whose encrypted cache was already cleared in this process, so the cleanup in
    /// `CleanupMimeCache` succeeds at most once per job.
    /// </summary>
    private readonly HashSet<string> _cleanedMimeCaches = new(StringComparer.Ordinal);
    /// <summary>
    /// IDs of jobs with a running conversion task. `TryAdd` serves as the claim, so at most one
    /// conversion worker exists per job.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _conversionWorkers = new();
    private readonly GmailArchiveService _service = new();
    /// <summary>
    /// One-slot gate that serializes journal appends and `SaveAsync` snapshots coming from the
    /// pump, the group workers and the conversion workers.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// `_stateLock` guards `_queue`, `_jobs`, `_current` and `_groupWorkers`. `_heartbeatLock`
    /// guards the heartbeat and UI-notice throttling. `_snapshotLock` guards the file writes in
    /// `SaveSync`. The two notice fields remember the last job and status that were announced.
    /// </summary>
    private readonly object _stateLock = new(), _heartbeatLock = new(), _snapshotLock = new(); private string _lastNoticeJob = "", _lastNoticeStatus = "";
    /// <summary>
    /// Maps a job ID to the status and retry signature last written to its audit file, so an audit
    /// line is appended only when that signature changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _auditState = new(StringComparer.Ordinal);
    /// <summary>
    /// Running group-import workers keyed by job ID, each paired with its own cancellation source.
    /// The entry count is bounded by `MaximumConcurrentGroups`.
    /// </summary>
    private readonly Dictionary<string, (Task Task, CancellationTokenSource Cancel)> _groupWorkers = new();
    /// <summary>
    /// `_executing` is true only while `RunAsync` runs a mailbox pass, and `_pumping` keeps the
    /// pump loop single. `_pauseRequested` feeds the executor's pause callback, and `_preempting`
    /// marks a pause caused by `RunImmediately`. `_gracefullyPaused` records whether the last
    /// mailbox result reported Paused. `_loadError` blocks every mutation and index save.
    /// </summary>
    private CancellationTokenSource? _cts; private JobState? _current; private QueueState _queue = new(); private volatile bool _executing, _pauseRequested, _cancelRequested; private bool _preempting, _loadError, _gracefullyPaused, _pumping;
    /// <summary>
    /// These timestamps throttle full snapshots to one every 2 seconds, heartbeats to one every 5
    /// seconds and UI notices to one per second.
    /// </summary>
    private DateTimeOffset _lastSnapshot, _lastHeartbeat, _lastUiNotice; public string QueueMessage { get; private set; } = "";
    private readonly Func<GmailArchiveJobState, OrganizationProfile?>? _restoreApproval;
    private readonly Action<OrganizationProfile, GmailArchiveJobState>? _approveJob;
    private readonly Func<OrganizationProfile, GmailArchiveJobState, IDisposable>? _restoredScope;
    private readonly Action? _installWatchdog;
    /// <summary>
    /// Delay used by the pump between retry checks. It can be injected, and defaults to
    /// `Task.Delay`.
    /// </summary>
    private readonly Func<TimeSpan, Task> _retryDelay;
    /// <summary>
    /// Stream on `scheduler.lock`, opened without sharing and kept open for the instance's
    /// lifetime. A non-null lease marks this instance as the exclusive scheduler.
    /// </summary>
    private FileStream? _processLease;
    /// <summary>
    /// When true, group imports run in separate workers via `StartGroupWorker` rather than only
    /// inside the mailbox job's pass.
    /// </summary>
    private readonly bool _parallelGroupRuns;
    private readonly Func<OrganizationProfile, GmailArchiveJobState, CancellationToken, Task>? _verifyArchiveGroup;
    /// <summary>
    /// True only when this instance holds the lease and its folder resolves to the default
    /// application-data job folder. Cache deletion and conversions are gated on it, so instances
    /// built on other folders never touch them.
    /// </summary>
    private bool OwnsProductionCache => _processLease is not null && Path.GetFullPath(_folder) == Path.GetFullPath(Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "gmail-archive-jobs"));

    /// <summary>
    /// Clears a job's encrypted MIME cache once. Unless `cleared` is true, the job must be fully
    /// finished: status Completed, no pending copies, no group uploads, no failures on either side,
    /// and a Completed group when a group target exists. The job ID is recorded only after success,
    /// so a failed attempt is retried on a later call or at the next startup.
    /// </summary>
    private void CleanupMimeCache(GmailArchiveJobState job, bool cleared = false, bool startup = false)
    {
        if (_cleanedMimeCaches.Contains(job.JobId) ||
            !OwnsProductionCache ||
            (!cleared && (job.Status != "Completed" || job.PendingMessageIds.Count != 0 || job.Group.Uploads.Count != 0 || job.Failures.Count != 0 || job.Group.Failures.Count != 0 || (job.GroupTarget.Length > 0 && job.Group.Status != "Completed")))) return;
        try
        {
            GmailArchiveMimeCache.For(job.JobId).Clear(!startup);
            // Journal compaction runs only for finished jobs, not for cleared ones, and happens
            // before the job is marked as cleaned.
            if (!cleared) ArchiveCompletedJournalCompaction.TryCompact(PathFor(job.JobId), job);
            _cleanedMimeCaches.Add(job.JobId);
        }
        catch (Exception ex)
        {
            ApplicationLog.Error("Encrypted archive cache cleanup will retry at next startup. Resume metadata was retained.", ex);
        }
    }
    /// <summary>
    /// Startup maintenance for the production owner. It walks every checkpoint file, registers jobs
    /// with pending conversion in `_jobs` even when the queue index does not list them, trims each
    /// job's cache, and then attempts full cleanup. Checkpoints marked Cleared are skipped, because
    /// `ReadJob` returns null for them.
    /// </summary>
    private void MaintainMimeCaches()
    {
        if (_loadError) return;
        foreach (string path in Directory.EnumerateFiles(_folder, "*.json"))
        {
            // Only files named as a 32-digit GUID in "N" format are job checkpoints, so the index,
            // heartbeat and other JSON files are ignored.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _)) continue;
            try
            {
                JobState? job = ReadJob(path);
                if (job is null) continue;
                // `TryAdd` keeps any instance that `Load` already placed in `_jobs`, so the queue
                // and the conversion worker share one object.
                if (ConversionPending(job)) _jobs.TryAdd(job.JobId, job);
                var cache = GmailArchiveMimeCache.For(job.JobId);
                cache.RemoveTemporaryFiles();
                // Messages already confirmed in the group no longer need their cached copies, so
                // only those entries are dropped here.
                cache.RemoveCompleted(job.Group.CompletedMessageIds);
                CleanupMimeCache(job, job.Status == "Cleared", true);
            }
            catch (Exception ex) { ApplicationLog.Error("Archive cache maintenance could not verify a job; files were retained.", ex); }
        }
    }

    internal bool IsConversionRunning(string id) => _conversionWorkers.ContainsKey(id);
    /// <summary>
    /// Lists every loaded job that asked for conversion, whatever its current conversion state.
    /// </summary>
    internal JobState[] ConversionJobs { get { lock (_stateLock) return _jobs.Values.Where(job => job.ConvertAfterCompletion).ToArray(); } }
    /// <summary>
    /// A conversion is pending only when it was requested, the archive ended as Completed,
    /// CompletedWithFailures or Failed, and the conversion is neither Completed nor Needs review.
    /// For example, a job with status Cleared or Running is never pending.
    /// </summary>
    private static bool ConversionPending(JobState job) => job.ConvertAfterCompletion && job.Status is "Completed" or "CompletedWithFailures" or "Failed" && job.ConversionState is not "Completed" and not "Needs review";
    /// <summary>
    /// Returns the in-memory job when loaded, and otherwise reads the checkpoint from disk,
    /// including Cleared ones. The ID is checked as a GUID first, so only a GUID file name is ever
    /// combined into the path.
    /// </summary>
    internal JobState GetFullJob(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid job ID.");
        lock (_stateLock) return _jobs.GetValueOrDefault(id) ?? ReadJob(PathFor(id), true) ?? throw new InvalidOperationException("The full job checkpoint is unavailable; no account changes can be approved.");
    }
    /// <summary>
    /// Validates a manual account conversion and returns the source directory ID to record. It
    /// needs a group-backed job whose status is terminal or Cleared, and at least one confirmed
    /// group copy unless the job has zero messages. It re-resolves the source user and refuses when
    /// that user differs from the recorded one.
    /// </summary>
    internal async Task<string> PrepareManualConversionAsync(OrganizationProfile org, string id)
    {
        JobState job = GetFullJob(id); Owner(org, job); Authorized(org); RequireConversionPermissions(org);
        if (job.GroupDirectoryId.Length == 0 || job.GroupTarget.Length == 0 || (!GmailArchiveJobHistory.IsTerminal(job.Status) && job.Status != "Cleared")) throw new InvalidOperationException("Finish the group archive before converting the account.");
        if (job.Group.CompletedMessageIds.Count == 0 && job.Total > 0) throw new InvalidOperationException("No group copies are confirmed. Finish or recover this archive before deleting its source account.");
        string source = job.SourceDirectoryId;
        if (!job.SourceUserDeleted)
        {
            // This step is skipped once the source user is recorded as deleted; in that case the
            // stored ID is used as is.
            string resolved = await new GmailArchiveConversion().ResolveSourceAsync(org, job.Source, job.CreatedAt, default);
            if (job.SourceDirectoryId.Length > 0 && job.SourceDirectoryId != resolved) throw new InvalidOperationException("The current source is a different user. Nothing was deleted.");
            source = resolved;
        }
        // Refuses when another unfinished job of the organization still uses this source or this
        // group.
        EnsureNoOtherArchiveNeedsSource(job);
        return source;
    }
    /// <summary>
    /// Applies a manual conversion approval after `PrepareManualConversionAsync`. The job and the
    /// permissions are checked again after the await, because state may have changed in the
    /// meantime. Then the conversion fields are set, approval is persisted through `_approveJob`,
    /// and the worker is started with `manual` true, so a paused queue does not hold it back.
    /// </summary>
    internal async Task ApproveManualConversionAsync(OrganizationProfile org, string id)
    {
        string resolved = await PrepareManualConversionAsync(org, id);
        JobState job = GetFullJob(id); Owner(org, job); Authorized(org); RequireConversionPermissions(org);
        // A Cleared job would never satisfy `ConversionPending`, so its terminal status is
        // restored first.
        if (job.Status == "Cleared")
        {
            string recordPath = Path.Combine(_folder, "history", id + ".json"); var record = File.Exists(recordPath) ? JsonSerializer.Deserialize<JobState>(File.ReadAllText(recordPath)) : null;
            // The status comes from the history record when that record is terminal. Otherwise it
            // is derived from the failures: for example, a missing record with 2 mailbox failures
            // yields CompletedWithFailures, and zero failures yields Completed.
            job.Status = record is not null && GmailArchiveJobHistory.IsTerminal(record.Status) ? record.Status : job.Failures.Count + job.Group.Failures.Count > 0 ? "CompletedWithFailures" : "Completed";
        }
        // Captures the prior conversion fields so they can be restored if the approval hook
        // throws.
        var old = (job.SourceDirectoryId, job.ConvertAfterCompletion, job.ConversionAllowErrors, job.ConversionState, job.ConversionDetail, job.ConversionNextAttemptAt);
        job.SourceDirectoryId = resolved; job.ConvertAfterCompletion = true; job.ConversionAllowErrors = true; job.ConversionState = job.SourceUserDeleted ? "Source deleted" : "Pending";
        job.ConversionNextAttemptAt = null;
        job.ConversionDetail = "Manual conversion approved, including the recorded missing or uncertain copies. Export failed email before deletion if it is needed.";
        // Restores every changed field before rethrowing, so a failed approval leaves the
        // in-memory job as it was.
        try { _approveJob?.Invoke(org, job); } catch { job.SourceDirectoryId = old.SourceDirectoryId; job.ConvertAfterCompletion = old.ConvertAfterCompletion; job.ConversionAllowErrors = old.ConversionAllowErrors; job.ConversionState = old.ConversionState; job.ConversionDetail = old.ConversionDetail; job.ConversionNextAttemptAt = old.ConversionNextAttemptAt; throw; }
        // `TryAdd` leaves an existing entry unchanged. When the job was already loaded,
        // `GetFullJob` returned that same instance, so no update is lost.
        await SaveAsync(job); lock (_stateLock) _jobs.TryAdd(id, job);
        StartConversionIfEligible(job, org, manual: true); QueueChanged?.Invoke();
    }
    internal static void RequireConversionPermissions(OrganizationProfile org)
    {
        // All three permissions are required. The first failing check throws with the guard's
        // message.
        foreach (var permission in new[] { OrganizationPermission.PerformAdminActions, OrganizationPermission.UsersSuspend, OrganizationPermission.GroupsChange }) if (OrganizationExecutionAuthorizationGuard.Validate(org, permission) is string error) throw new UnauthorizedAccessException(error);
    }
    private void EnsureNoOtherArchiveNeedsSource(JobState job)
    {
        // Blocks when any other job of the same organization still has current work and either
        // shares the source address (case-insensitive) or has the same group directory ID.
        lock (_stateLock) if (_jobs.Values.Any(other => other.JobId != job.JobId && other.OrganizationId == job.OrganizationId && GmailArchiveJobMetrics.HasCurrentWork(other) && (other.Source.Equals(job.Source, StringComparison.OrdinalIgnoreCase) || other.GroupDirectoryId == job.GroupDirectoryId))) throw new InvalidOperationException("Another unfinished archive needs this source user or group. Finish it before conversion.");
    }
    /// <summary>
    /// Copies the values to an array before starting conversion workers for every eligible loaded
    /// job.
    /// </summary>
    private void ResumeConversions() { foreach (var job in _jobs.Values.ToArray()) StartConversionIfEligible(job); }
    /// <summary>
    /// Starts a background conversion loop for one job, guarded by ownership, pending state, queue
    /// pause (ignored when `manual`) and the worker claim. The loop waits out retry times, runs the
    /// conversion in a restored scope with a 10-minute timeout, and turns exceptions into retry,
    /// pause or Needs review states. The `finally` block always releases the claim.
    /// </summary>
    private void StartConversionIfEligible(JobState job, OrganizationProfile? explicitOrg = null, bool manual = false)
    {
        if (!OwnsProductionCache || !ConversionPending(job) || (!manual && QueuePaused) || !_conversionWorkers.TryAdd(job.JobId, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // An explicit organization wins. Otherwise the saved approval is restored, and a
                // missing approval marks the job Needs review through the outer catch.
                OrganizationProfile org = explicitOrg ?? _restoreApproval?.Invoke(job) ?? throw new UnauthorizedAccessException("Sign in to approve archive conversion.");
                while (ConversionPending(job))
                {
                    // A pause is persisted with a message and ends the loop. A later resume calls
                    // `ResumeConversions` to start a new loop.
                    if (!manual && QueuePaused) { job.ConversionDetail = "Conversion paused. Resume archives to continue."; await SaveAsync(job); break; }
                    if (job.ConversionNextAttemptAt is DateTimeOffset next && next > DateTimeOffset.UtcNow)
                    {
                        // Sleeps at most 30 seconds per step so that pause state is rechecked and
                        // a heartbeat is written. For example, a retry due in 90 seconds is
                        // reached in three 30-second waits.
                        await Task.Delay((next - DateTimeOffset.UtcNow) > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : next - DateTimeOffset.UtcNow);
                        Pulse();
                        continue;
                    }
                    try
                    {
                        EnsureNoOtherArchiveNeedsSource(job);
                        using var scope = _restoredScope?.Invoke(org, job) ?? throw new UnauthorizedAccessException("A protected job-specific conversion approval is required.");
                        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                        // The save callback persists progress through the gate. The continue
                        // predicate lets manual runs ignore the queue pause.
                        await new GmailArchiveConversion().RunAsync(org, job, () => SaveAsync(job), () => manual || !QueuePaused, cancellation.Token);
                        QueueChanged?.Invoke();
                    }
                    catch (GmailArchiveTransientException error)
                    {
                        job.ConversionDetail = error.Message;
                        // Transient failures schedule the next attempt using the server's
                        // RetryAfter value, or one minute when none is given. The loop then waits
                        // for that time.
                        job.ConversionNextAttemptAt = DateTimeOffset.UtcNow + (error.RetryAfter ?? TimeSpan.FromMinutes(1));
                        await SaveAsync(job); QueueChanged?.Invoke();
                    }
                    catch (GmailArchivePausedException error)
                    {
                        job.ConversionDetail = error.Message; await SaveAsync(job); break;
                    }
                    catch (Exception error)
                    {
                        // Any other failure sets Needs review, which makes `ConversionPending`
                        // false and so ends the loop.
                        job.ConversionState = "Needs review"; job.ConversionDetail = error.Message; await SaveAsync(job); QueueChanged?.Invoke(); break;
                    }
                }
            }
            catch (Exception error)
            {
                job.ConversionState = "Needs review"; job.ConversionDetail = error.Message;
                try { await SaveAsync(job); } catch (Exception saveError) { ApplicationLog.Error("Archive conversion state could not be saved; its existing intent was preserved.", saveError); }
            }
            finally { _conversionWorkers.TryRemove(job.JobId, out _); QueueChanged?.Invoke(); }
        });
    }
    /// <summary>
    /// Collects the IDs of active jobs under the lock, then reads the history files on the thread
    /// pool so the lock is not held during file reads.
    /// </summary>
    internal async Task<IReadOnlyList<JobState>> GetRecentHistoryAsync(Guid organizationId)
    {
        HashSet<string> active;
        lock (_stateLock) active = _jobs.Values.Where(job => !GmailArchiveJobHistory.IsTerminal(job.Status) && job.Status != "Cleared").Select(job => job.JobId).ToHashSet(StringComparer.Ordinal);
        return await Task.Run(() => GmailArchiveJobHistory.Read(_folder, organizationId.ToString("D"), active, DateTimeOffset.UtcNow));
    }
    public event Action<JobState>? Changed; public event Action? QueueChanged;
    public JobState? Current => _current;
    /// <summary>
    /// Busy when a mailbox pass, a group worker or a conversion worker is running.
    /// </summary>
    public bool IsRunning { get { lock (_stateLock) return _executing || _groupWorkers.Count > 0 || _conversionWorkers.Count > 0; } }
    internal bool IsSchedulerActive { get { lock (_stateLock) return _pumping; } }
    public bool QueuePaused { get { lock (_stateLock) return _queue.Paused; } }
    /// <summary>
    /// Also true when only a pending conversion remains, even if every run list is empty.
    /// </summary>
    public bool HasQueue { get { lock (_stateLock) return _queue.QueuedJobIds.Count + _queue.ResumeJobIds.Count + _queue.ImmediateJobIds.Count + _queue.BackgroundGroupJobIds.Count > 0 || _jobs.Values.Any(ConversionPending); } }
    /// <summary>
    /// Indexes `_jobs` directly, which relies on `Load` and `Enqueue` keeping every queued ID
    /// loaded.
    /// </summary>
    public IReadOnlyList<JobState> QueuedJobs { get { lock (_stateLock) return _queue.QueuedJobIds.Select(id => _jobs[id]).ToArray(); } }
    /// <summary>
    /// Immediate jobs are listed before resumed ones, and the current job is excluded.
    /// </summary>
    public IReadOnlyList<JobState> ReturningJobs { get { lock (_stateLock) return _queue.ImmediateJobIds.Concat(_queue.ResumeJobIds).Where(id => id != _current?.JobId).Select(id => _jobs[id]).ToArray(); } }
    private string IndexPath => Path.Combine(_folder, "queue-state.json");
    private string PathFor(string id) => Path.Combine(_folder, id + ".json");
    /// <summary>
    /// Production wiring: the default folder, the Gmail executor, the active organization, the
    /// background approval hooks, an exclusive lease, parallel groups and group verification. After
    /// construction it schedules `ResumeApprovedQueue` on the thread pool.
    /// </summary>
    private GmailArchiveJobManager() : this(Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "gmail-archive-jobs"), ExecuteProductionAsync, () => OrganizationContextService.Instance.Current.ActiveOrganization, GmailArchiveExecutionAuthorization.Capture, GmailArchiveBackgroundApproval.Restore, GmailArchiveBackgroundApproval.Approve, GmailArchiveBackgroundApproval.Enter, GmailArchiveMacWatchdog.Install, exclusiveOwner: true, parallelGroupRuns: true, verifyArchiveGroup: (org, job, ct) => new GroupAdminService().VerifyArchiveGroupAsync(org, job.GroupTarget, ct, job.GroupDirectoryId)) => _ = Task.Run(ResumeApprovedQueue);
    /// <summary>
    /// Constructor for injected dependencies. When `restoreApproval` is left null, `Load` pauses
    /// the queue and `ResumeApprovedQueue` does nothing.
    /// </summary>
    public GmailArchiveJobManager(string folder, GmailArchiveExecutor execute, Func<OrganizationProfile?> organization,
        Func<OrganizationProfile, Func<GmailArchiveJobState, IDisposable>>? captureArchiveAuthorization = null,
        Func<GmailArchiveJobState, OrganizationProfile?>? restoreApproval = null, Action<OrganizationProfile, GmailArchiveJobState>? approveJob = null, Func<OrganizationProfile, GmailArchiveJobState, IDisposable>? restoredScope = null, Action? installWatchdog = null, Func<TimeSpan, Task>? retryDelay = null, bool exclusiveOwner = false, bool parallelGroupRuns = false, Func<OrganizationProfile, GmailArchiveJobState, CancellationToken, Task>? verifyArchiveGroup = null)
    {
        // Restricts the folder's permissions before any file inside it is opened or written.
        _folder = folder; _execute = execute; _organization = organization; _captureArchiveAuthorization = captureArchiveAuthorization; _parallelGroupRuns = parallelGroupRuns; _verifyArchiveGroup = verifyArchiveGroup; _restoreApproval = restoreApproval; _approveJob = approveJob; _restoredScope = restoredScope; _installWatchdog = installWatchdog; _retryDelay = retryDelay ?? (delay => Task.Delay(delay)); LocalStoragePermissions.RestrictDirectory(_folder);
        if (exclusiveOwner)
        {
            // Creates or opens the lock file without sharing and keeps it open. Its permissions
            // are restricted as well.
            _processLease = new FileStream(Path.Combine(_folder, "scheduler.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); LocalStoragePermissions.RestrictFile(Path.Combine(_folder, "scheduler.lock"));
        }
        // `Load` must finish before maintenance, because maintenance adds conversion jobs to
        // `_jobs` and reads jobs that `Load` has already normalized.
        Load(); if (_processLease is not null && Path.GetFullPath(_folder) == Path.GetFullPath(Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, "gmail-archive-jobs"))) MaintainMimeCaches();
    }
    /// <summary>
    /// Rebuilds in-memory state. It reads the index (falling back to its backup), loads every
    /// checkpoint the index references, falls back to the newest checkpoint when there is no index
    /// or an error, and adopts unindexed Queued checkpoints. It then normalizes statuses left over
    /// from a closed process. Any failure sets `_loadError`, which keeps every file untouched until
    /// a repair.
    /// </summary>
    private void Load()
    {
        bool hasIndex = File.Exists(IndexPath);
        if (!_loadError && hasIndex)
        {
            try
            {
                _queue = ReadIndex(IndexPath);
            }
            catch
            {
                // The backup is the previous index, copied by `AtomicWrite` before each
                // replacement.
                try { _queue = ReadIndex(IndexPath + ".bak"); QueueMessage = "Queue restored from its backup. Review the order before resuming."; }
                catch { _loadError = true; QueueMessage = "The queue could not be loaded. Its files were preserved; restore the queue backup before starting jobs."; }
            }
        }
        if (!_loadError && hasIndex)
        {
            try
            {
                // Gathers every ID from all lists plus the current job, drops blank entries and
                // duplicates, and loads each one. A malformed ID or a missing checkpoint puts the
                // whole queue into the load-error state.
                foreach (string id in _queue.QueuedJobIds.Concat(_queue.ResumeJobIds).Concat(_queue.ImmediateJobIds).Concat(_queue.BackgroundGroupJobIds).Concat(_queue.RecentGroupJobIds).Append(_queue.CurrentJobId ?? "").Where(id => id.Length > 0).Distinct(StringComparer.Ordinal))
                { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid job reference."); _jobs[id] = ReadJob(PathFor(id)) ?? throw new InvalidDataException("A queued checkpoint is missing."); }
                if (_queue.CurrentJobId is { } currentJob) _current = _jobs[currentJob];
            }
            catch { _loadError = true; QueueMessage = "A queued checkpoint could not be loaded. Queue files were preserved; repair the checkpoint before continuing."; }
        }
        // Without an index, or after an error, the most recently written checkpoint becomes
        // current so it can still be shown.
        if (!hasIndex || _loadError)
        {
            var newest = Directory.EnumerateFiles(_folder, "*.json")
                .Where(p => Guid.TryParseExact(Path.GetFileNameWithoutExtension(p), "N", out _))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            try { _current = newest is null ? null : ReadJob(newest); if (_current is not null) _jobs[_current.JobId] = _current; }
            catch { _loadError = true; QueueMessage = "The saved archive checkpoint could not be loaded. Files were preserved."; }
            // Only a missing index takes the fallback current ID; an index that failed to load
            // keeps its own value.
            if (!hasIndex) _queue.CurrentJobId = _current?.JobId;
        }
        // Adopts Queued checkpoints that the index does not reference, oldest write first. The
        // stored `JobId` must match the file name.
        if (!_loadError)
        foreach (string path in Directory.EnumerateFiles(_folder, "*.json").OrderBy(File.GetLastWriteTimeUtc))
        {
            string id = Path.GetFileNameWithoutExtension(path);
            if (!Guid.TryParseExact(id, "N", out _) || _jobs.ContainsKey(id)) continue;
            try { var job = ReadJob(path); if (job?.Status == "Queued" && job.JobId == id) { _jobs[id] = job; _queue.QueuedJobIds.Add(id); } }
            catch { _loadError = true; QueueMessage = "An unindexed queue checkpoint is corrupt. Files were preserved for recovery."; break; }
        }
        // Runs even after a load error. Cancelling becomes Cancelled, and any active status, or a
        // current job still Queued, becomes Interrupted so it can be recovered and resumed.
        foreach (var job in _jobs.Values)
        {
            if (job.Status == "Cancelling") { job.Status = "Cancelled"; SaveSync(job); continue; }
            if (job.Status is "Running" or "Pausing" or "GroupImporting" || (ReferenceEquals(job, _current) && job.Status == "Queued")) { job.Status = "Interrupted"; job.Summary = "WAT closed while this job was active. The approved queue will resume from its saved checkpoint."; SaveSync(job); }
        }
        // Finished jobs are removed from the three run lists. The background and recent group
        // lists keep them.
        if (!_loadError) foreach (var job in _jobs.Values.Where(j => j.Status is "Completed" or "CompletedWithFailures" or "Cancelled" or "Cleared").ToArray()) RemoveScheduled(job.JobId);
        // Without a way to restore saved approvals, nothing can resume unattended, so the queue
        // starts paused until `Start` is called.
        if (_restoreApproval is null) _queue.Paused = true;
        if (!_loadError) SaveIndex();
    }
    /// <summary>
    /// Resumes unattended after startup. It picks the current job when it is Interrupted,
    /// RetryScheduled or Queued; otherwise it takes the first ID in the order immediate, resume,
    /// queued, background group. It then restores that job's saved organization, installs an
    /// authorization that enters the restored scope per job, and starts the pump. Conversions are
    /// resumed in every case.
    /// </summary>
    public void ResumeApprovedQueue()
    {
        lock (_stateLock)
        {
            if (_loadError || _queue.Paused || _pumping || _restoreApproval is null) return;
            JobState? job = _current is { Status: "Interrupted" or "RetryScheduled" or "Queued" } ? _current :
                _queue.ImmediateJobIds.Concat(_queue.ResumeJobIds).Concat(_queue.QueuedJobIds).Concat(_queue.BackgroundGroupJobIds).Select(id => _jobs[id]).FirstOrDefault();
            if (job is null) { ResumeConversions(); return; }
            ResumeConversions();
            try
            {
                // A missing saved approval goes to the catch below, which pauses the queue with an
                // explanatory message.
                var org = _restoreApproval(job) ?? throw new UnauthorizedAccessException("No saved approval exists for this archive. Sign in and resume it.");
                _runOrganization = org;
                _archiveAuthorization = j =>
                {
                    var scope = _restoredScope?.Invoke(org, j);
                    return scope ?? throw new UnauthorizedAccessException("Saved archive scope is unavailable.");
                };
                // Only the current job needs to be placed at the front of the resume list, because
                // the other candidates are already in a run list.
                if (ReferenceEquals(job, _current)) { RemoveScheduled(job.JobId); _queue.ResumeJobIds.Insert(0, job.JobId); }
                EnsurePump();
            }
            catch (Exception ex) { _queue.Paused = true; QueueMessage = "Automatic archive recovery could not start: " + ex.Message; SaveIndex(); QueueChanged?.Invoke(); }
        }
    }
    /// <summary>
    /// Accepts only version 1 with all three run lists present. An ID that appears twice across
    /// those three lists is rejected; for example, the same ID in queued and resume throws, and
    /// `Load` then tries the backup.
    /// </summary>
    private static QueueState ReadIndex(string path)
    {
        var queue = JsonSerializer.Deserialize<QueueState>(File.ReadAllText(path)) ?? throw new InvalidDataException();
        if (queue.Version != 1 || queue.QueuedJobIds is null || queue.ResumeJobIds is null || queue.ImmediateJobIds is null) throw new InvalidDataException();
        string[] all = queue.QueuedJobIds.Concat(queue.ResumeJobIds).Concat(queue.ImmediateJobIds).ToArray();
        if (all.Length != all.Distinct(StringComparer.Ordinal).Count()) throw new InvalidDataException("Duplicate queue references.");
        return queue;
    }
    /// <summary>
    /// Returns null for an empty file or, unless requested, for a Cleared job. Otherwise it replays
    /// the journal over the snapshot, so checkpoints appended after the last snapshot write are
    /// restored.
    /// </summary>
    private JobState? ReadJob(string path, bool includeCleared = false)
    {
        var job = JsonSerializer.Deserialize<JobState>(File.ReadAllText(path));
        if (job?.Status == "Cleared" && !includeCleared) return null;
        if (job is not null) GmailArchiveCheckpointJournal.Replay(path + ".journal", job);
        return job;
    }
    /// <summary>
    /// Every mutating entry point calls this, so after a load error callers get the stored
    /// explanation instead of changing the files.
    /// </summary>
    private void Ready() { if (_loadError) throw new InvalidOperationException(QueueMessage); }
    /// <summary>
    /// Compares the job's organization ID with the organization's ID in "D" format, ignoring case.
    /// </summary>
    private static void Owner(OrganizationProfile org, JobState job) { if (!job.OrganizationId.Equals(org.Id.ToString("D"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Sign in to the organization that owns this archive job."); }
    /// <summary>
    /// The organization passed in must also be the one active in the application context.
    /// </summary>
    private void Authorized(OrganizationProfile org)
    {
        var active = _organization();
        if (active is null || active.Id != org.Id) throw new InvalidOperationException("Select and sign in to this organization before running its archive queue.");
    }
    /// <summary>
    /// Checks that an enqueue would be accepted, under the state lock, without creating a job.
    /// </summary>
    public void ValidateEnqueue(OrganizationProfile org, string source, string target, string root, bool mailboxEnabled = true, string groupTarget = "", IReadOnlyList<GmailArchiveSourceLabel>? selectedLabels = null)
    {
        lock (_stateLock) { Ready(); Authorized(org); ValidateEnqueueCore(org, source, target, root, mailboxEnabled, groupTarget, selectedLabels); }
    }
    /// <summary>
    /// Shared validation for `ValidateEnqueue` and `Enqueue`. It returns the normalized label list
    /// that the new job stores.
    /// </summary>
    private List<GmailArchiveSourceLabel> ValidateEnqueueCore(OrganizationProfile org, string source, string target, string root, bool mailboxEnabled, string groupTarget, IReadOnlyList<GmailArchiveSourceLabel>? selectedLabels)
    {
        // A source is always required. A group-only job needs a group target. A mailbox job needs
        // a target and a root label, and the target must differ from the source.
        if (string.IsNullOrWhiteSpace(source) || (!mailboxEnabled && string.IsNullOrWhiteSpace(groupTarget)) || (mailboxEnabled && (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(root) || source.Equals(target, StringComparison.OrdinalIgnoreCase)))) throw new ArgumentException("Choose different source and archive mailboxes and an archive label.");
        // Any saved, non-cleared mailbox job of the organization with the same target and root
        // label blocks a new one, even a finished job.
        if (mailboxEnabled && _jobs.Values.Any(j => j.MailboxEnabled && j.Status != "Cleared" && j.OrganizationId == org.Id.ToString("D") && j.Target.Equals(target, StringComparison.OrdinalIgnoreCase) && j.Root.Equals(root, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("This destination label already belongs to a saved job. Resume that job or choose a different archive label to prevent duplicate copies.");
        if (groupTarget.Length > 0 && org.ConnectorType != ConnectorType.GoogleApi) throw new InvalidOperationException("Group history requires the Google API connector.");
        // For group imports, only an unfinished job with the same source and group blocks a new
        // one.
        if (groupTarget.Length > 0 && _jobs.Values.Any(j => j.Source.Equals(source, StringComparison.OrdinalIgnoreCase) && j.GroupTarget.Equals(groupTarget, StringComparison.OrdinalIgnoreCase) && j.OrganizationId == org.Id.ToString("D") && j.Status is not ("Completed" or "CompletedWithFailures" or "Failed" or "Cancelled" or "Cleared")))
            throw new InvalidOperationException("This source and group already have an unfinished archive. Resume that job.");
        // Labels are deduplicated by ID and sorted by ordinal, so the same selection always yields
        // the same list.
        var labels = (selectedLabels ?? []).DistinctBy(x => x.Id).OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
        if (labels.Any(x => string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Name))) throw new ArgumentException("Select valid source labels.");
        if (labels.Count > 0 && org.ConnectorType != ConnectorType.GoogleApi) throw new InvalidOperationException("Selected-label archives require Google API.");
        return labels;
    }
    /// <summary>
    /// Creates and queues a job after validation. Group jobs inherit prior group progress, the
    /// job's approval is saved before the first write, and then the checkpoint and the index are
    /// written. The pump starts only if the queue is running for this same organization and no
    /// mailbox pass is executing.
    /// </summary>
    public JobState Enqueue(OrganizationProfile org, string source, string target, string root, bool mailboxEnabled = true, string groupTarget = "", string groupDirectoryId = "", IReadOnlyList<GmailArchiveSourceLabel>? selectedLabels = null, bool convertAfterCompletion = false, string sourceDirectoryId = "")
    {
        lock (_stateLock)
        {
            Ready(); Authorized(org); var labels = ValidateEnqueueCore(org, source, target, root, mailboxEnabled, groupTarget, selectedLabels);
            if (convertAfterCompletion)
            {
                RequireConversionPermissions(org);
                // Conversion needs the group and the source user identified by directory ID, and
                // needs all mail, so any label selection is refused.
                if (groupTarget.Length == 0 || groupDirectoryId.Length == 0 || sourceDirectoryId.Length == 0 || labels.Count > 0) throw new InvalidOperationException("Automatic conversion requires a verified group and source user, and all mail must be selected.");
            }
            var job = new JobState { OrganizationId = org.Id.ToString("D"), OrganizationName = org.DisplayName, Source = source, Target = target, Root = root, Status = "Queued", CheckpointVersion = 1, MailboxEnabled = mailboxEnabled, GroupTarget = groupTarget, GroupDirectoryId = groupDirectoryId, SelectedLabels = labels, ConvertAfterCompletion = convertAfterCompletion, SourceDirectoryId = sourceDirectoryId, ConversionState = convertAfterCompletion ? "Pending after archive" : "Not requested", InitiatedBy = AdministrativeHistoryService.CurrentActorEmail };
            if (groupTarget.Length > 0)
            {
                // Blocks synchronously because the state lock is held. This keeps snapshot writes
                // from overlapping the scan of other checkpoints.
                _saveGate.Wait();
                try { RestorePriorGroupCopies(job); }
                finally { _saveGate.Release(); }
            }
            // When the approval hook throws, nothing has been saved or queued yet.
            _approveJob?.Invoke(org, job);
            SaveSync(job); _jobs.Add(job.JobId, job); _queue.QueuedJobIds.Add(job.JobId); SaveIndex();
            if (!_queue.Paused && _runOrganization?.Id == org.Id && !_executing) EnsurePump();
            QueueChanged?.Invoke(); return job;
        }
    }

    /// <summary>
    /// Merges group progress from earlier jobs of the same organization and source, including
    /// Cleared checkpoints. The group matches by directory ID when both jobs have one, and by
    /// address otherwise. Jobs whose known source directory IDs differ are skipped. Confirmed
    /// copies are unioned, and unfinished uploads with their failures are carried over unless that
    /// message is already confirmed.
    /// </summary>
    private void RestorePriorGroupCopies(JobState job)
    {
        foreach (string path in Directory.EnumerateFiles(_folder, "*.json"))
        {
            string id = Path.GetFileNameWithoutExtension(path);
            if (!Guid.TryParseExact(id, "N", out _)) continue;
            JobState? prior = _jobs.GetValueOrDefault(id) ?? ReadJob(path, true);
            if (prior is null || prior.OrganizationId != job.OrganizationId || !prior.Source.Equals(job.Source, StringComparison.OrdinalIgnoreCase)) continue;
            bool sameGroup = job.GroupDirectoryId.Length > 0 && prior.GroupDirectoryId.Length > 0 ? prior.GroupDirectoryId == job.GroupDirectoryId : prior.GroupTarget.Equals(job.GroupTarget, StringComparison.OrdinalIgnoreCase);
            if (!sameGroup || (job.SourceDirectoryId.Length > 0 && prior.SourceDirectoryId.Length > 0 && job.SourceDirectoryId != prior.SourceDirectoryId)) continue;
            job.Group.CompletedMessageIds.UnionWith(prior.Group.CompletedMessageIds);
            // The check uses the union built so far, so an upload confirmed by an earlier-scanned
            // job is not carried over.
            foreach (var upload in prior.Group.Uploads.Where(u => !job.Group.CompletedMessageIds.Contains(u.Key)))
            {
                job.Group.Uploads.TryAdd(upload.Key, upload.Value);
                if (prior.Group.Failures.TryGetValue(upload.Key, out string? failure)) job.Group.Failures.TryAdd(upload.Key, failure);
            }
        }
        // Every inherited confirmed copy counts as a skipped duplicate. For example, 120 merged
        // IDs give 120.
        job.Group.SkippedDuplicates = job.Group.CompletedMessageIds.Count;
    }
    /// <summary>
    /// Creates a mailbox-only job with no group, labels or conversion.
    /// </summary>
    public JobState Create(OrganizationProfile org, string source, string target, string root) =>
        Enqueue(org, source, target, root);
    /// <summary>
    /// Starts or resumes the queue for one organization under the session's authorization. Every
    /// Queued or recoverable job of that organization is approved. A resumable current job is put
    /// at the front of the resume list; otherwise there must be some queued work. The call returns
    /// silently while a mailbox pass is already executing.
    /// </summary>
    public void Start(OrganizationProfile org)
    {
        lock (_stateLock)
        {
            Ready(); Authorized(org); if (_executing) return;
            var sessionAuthorization = _captureArchiveAuthorization?.Invoke(org);
            // Approve all current queued work for this organization.
            foreach (var j in _jobs.Values.Where(j => j.OrganizationId == org.Id.ToString("D") && (j.Status == "Queued" || GmailArchiveJobActions.CanRecover(j.Status)))) _approveJob?.Invoke(org, j);
            if (org.ConnectorType == ConnectorType.GoogleApi) _installWatchdog?.Invoke();
            if (_current is not null && (GmailArchiveJobActions.CanRecover(_current.Status) || _current.Status == "Queued"))
            {
                // The current job must belong to this organization and pass `Resumable` before it
                // is placed first.
                Owner(org, _current); Resumable(_current, org.ConnectorType == ConnectorType.GoogleApi); RemoveScheduled(_current.JobId); _queue.ResumeJobIds.Insert(0, _current.JobId);
            }
            else if (!HasQueue) throw new InvalidOperationException("There is no queued or paused archive to resume.");
            // A clone is stored so that later changes to the caller's profile do not affect queued
            // runs.
            _runOrganization = org.Clone();
            _archiveAuthorization = sessionAuthorization;
            _queue.Paused = false; QueueMessage = ""; SaveIndex(); EnsurePump(); ResumeConversions(); QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// Pauses the global queue. A running job becomes Pausing and sets `_pauseRequested`, which the
    /// executor's pause callback reads between copies. An idle Queued current job is marked Paused
    /// at once. The pump exits at its next check.
    /// </summary>
    public void Pause()
    {
        lock (_stateLock)
        {
            Ready(); _queue.Paused = true;
            if (_executing && _current is { } active) { _pauseRequested = true; _preempting = false; active.Status = "Pausing"; active.Summary = "Finishing in-flight copies before pausing. Confirmed progress will be retained."; Notify(active); }
            else if (_current is { Status: "Queued" } idle) { idle.Status = "Paused"; idle.Summary = "Paused at a saved checkpoint. Resume when ready."; SaveSync(idle); Notify(idle); }
            SaveIndex(); QueueChanged?.Invoke();
        }
    }

    /// <summary>
    /// Runs one job next, ahead of the rest. The job goes to the front of the immediate list, and a
    /// different current job that is running or recoverable goes to the front of the resume list. A
    /// running job is preempted through a pause request, with `_preempting` set so that `PumpAsync`
    /// does not pause the whole queue when that job stops gracefully.
    /// </summary>
    public void RunImmediately(OrganizationProfile org, string jobId)
    {
        lock (_stateLock)
        {
            Ready(); Authorized(org);
            if (!_jobs.TryGetValue(jobId, out var job)) throw new InvalidOperationException("The queued job no longer exists.");
            // Asking again for the job already executing is a no-op.
            Owner(org, job); if (ReferenceEquals(job, _current) && _executing) return;
            if (job.Status != "Queued" && !GmailArchiveJobActions.CanRecover(job.Status)) throw new InvalidOperationException("This job is not available to run.");
            Resumable(job, org.ConnectorType == ConnectorType.GoogleApi);
            var sessionAuthorization = _captureArchiveAuthorization?.Invoke(org);
            foreach (var parent in _jobs.Values.Where(j => j.OrganizationId == org.Id.ToString("D") && (j.Status == "Queued" || GmailArchiveJobActions.CanRecover(j.Status)))) _approveJob?.Invoke(org, parent);
            if (org.ConnectorType == ConnectorType.GoogleApi) _installWatchdog?.Invoke();
            // Clears the backoff so the pump treats the job as due at once.
            job.RequestedImmediately = true; job.NextAttemptAt = null; job.RetryCount = 0;
            RemoveScheduled(jobId); _queue.ImmediateJobIds.Insert(0, jobId);
            if (_current is not null && _current.JobId != jobId && (_executing || GmailArchiveJobActions.CanRecover(_current.Status)))
            {
                if (!_queue.ResumeJobIds.Contains(_current.JobId)) _queue.ResumeJobIds.Insert(0, _current.JobId);
                if (_executing) { _preempting = true; _pauseRequested = true; _current.Status = "Pausing"; _current.Summary = "Finishing in-flight copies, then running the immediate job. This job will resume automatically afterward."; Notify(_current); }
            }
            _runOrganization = org.Clone();
            _archiveAuthorization = sessionAuthorization;
            _queue.Paused = false; QueueMessage = ""; SaveIndex(); EnsurePump(); ResumeConversions(); QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// Swaps a queued job with its neighbour. Only a direction of 1 or -1 is accepted, and moves
    /// past either end are ignored. For example, [a, b, c] with c moved by -1 becomes [a, c, b].
    /// </summary>
    public void MoveQueued(string id, int direction)
    {
        lock (_stateLock)
        {
            Ready(); int index = _queue.QueuedJobIds.IndexOf(id); int target = index + direction;
            if ((direction != -1 && direction != 1) || index < 0 || target < 0 || target >= _queue.QueuedJobIds.Count) return;
            (_queue.QueuedJobIds[index], _queue.QueuedJobIds[target]) = (_queue.QueuedJobIds[target], _queue.QueuedJobIds[index]);
            SaveIndex(); QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// Acts only on jobs in the queued list; any other ID returns silently. The job is kept on
    /// disk, marked Cancelled.
    /// </summary>
    public void RemoveQueued(string id)
    {
        lock (_stateLock)
        {
            Ready(); if (!_queue.QueuedJobIds.Remove(id)) return; var job = _jobs[id];
            job.Status = "Cancelled"; job.Summary = "Removed from the queue before running."; SaveSync(job); SaveIndex(); QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// Cancels a job that is waiting in any run list or the background group list. An executing
    /// mailbox pass or a running group worker is refused, and is handled by `CancelJob` instead.
    /// </summary>
    public void CancelScheduled(OrganizationProfile org, string id)
    {
        lock (_stateLock)
        {
            Ready(); Authorized(org); if (!_jobs.TryGetValue(id, out var job)) throw new InvalidOperationException("The saved job no longer exists."); Owner(org, job);
            // Evaluated as (current and executing) or running a group worker.
            if (_current?.JobId == id && _executing || _groupWorkers.ContainsKey(id)) throw new InvalidOperationException("This job is active. Use its active-job controls.");
            if (!_queue.QueuedJobIds.Contains(id) && !_queue.ResumeJobIds.Contains(id) && !_queue.ImmediateJobIds.Contains(id) && !_queue.BackgroundGroupJobIds.Contains(id)) throw new InvalidOperationException("This job is no longer waiting to run.");
            RemoveScheduled(id); _queue.BackgroundGroupJobIds.Remove(id); job.Status = "Cancelled"; if (job.GroupTarget.Length > 0) job.Group.Status = "Cancelled"; job.FinishedAt = DateTimeOffset.UtcNow;
            job.Summary = "Saved job cancelled. Existing copies and checkpoints are retained.";
            SaveSync(job); SaveIndex(); QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// The pump skips jobs whose mailbox side was paused or cancelled through destination controls.
    /// </summary>
    private static bool MailboxEligible(JobState job) => !job.MailboxPaused && !job.MailboxCancelled;
    /// <summary>
    /// Pauses, resumes or cancels the mailbox side, the group side, or both, of one job. With
    /// "Both", a side that is already cancelled is left out. Resume and the other actions update
    /// flags, statuses and list membership differently, and the job is then saved, announced and
    /// the pump is nudged.
    /// </summary>
    public void ControlDestination(OrganizationProfile org, string id, string destination, string action)
    {
        if (destination is not ("Mailbox" or "Group" or "Both") || action is not ("Pause" or "Resume" or "Cancel")) throw new ArgumentException("Unknown destination control.");
        lock (_stateLock)
        {
            Ready(); Authorized(org); if (!_jobs.TryGetValue(id, out var job)) throw new InvalidOperationException("The archive no longer exists."); Owner(org, job);
            // A side is affected only if the job has it. For example, "Group" on a mailbox-only
            // job affects nothing.
            bool mailbox = destination is "Mailbox" or "Both" && job.MailboxEnabled && !(destination == "Both" && job.MailboxCancelled); bool group = destination is "Group" or "Both" && job.GroupTarget.Length > 0 && !(destination == "Both" && job.GroupCancelled);
            if (action == "Resume")
            {
                Resumable(job, org.ConnectorType == ConnectorType.GoogleApi);
                if ((mailbox && job.MailboxCancelled) || (group && job.GroupCancelled)) throw new InvalidOperationException("Cancelled destinations cannot resume. Create a new archive to copy again.");
                // When the whole queue was paused, every sibling job of the organization gets its
                // unfinished sides flagged paused first, so unpausing the queue restarts only the
                // chosen destination.
                if (_queue.Paused)
                {
                    foreach (var sibling in _jobs.Values.Where(j => j.OrganizationId == job.OrganizationId))
                    {
                        if (!sibling.MailboxFinished && !sibling.MailboxCancelled) sibling.MailboxPaused = true;
                        if (sibling.Group.Status is not ("Completed" or "Failed" or "Cancelled")) sibling.GroupPaused = true;
                        SaveSync(sibling);
                    }
                }
                _approveJob?.Invoke(org, job);
                // Captures fresh session authorization and re-approves the job, because resuming
                // can start work immediately.
                _archiveAuthorization = _captureArchiveAuthorization?.Invoke(org);
                _runOrganization = org.Clone();
                _queue.Paused = false;
                if (mailbox)
                {
                    job.MailboxPaused = false; job.NextAttemptAt = null;
                    // An unfinished mailbox goes back to the resume list as Queued.
                    if (!job.MailboxFinished) { RemoveScheduled(id); _queue.ResumeJobIds.Add(id); job.Status = "Queued"; }
                }
                if (group)
                {
                    // The Failed state is written, with its failures, to the checkpoint and
                    // history before the failures are cleared for the new attempt.
                    if (job.Group.Status == "Failed") { SaveSync(job); job.Group.Failures.Clear(); job.Group.Status = "Waiting"; }
                    job.GroupPaused = false; job.Group.NextAttemptAt = null; if (job.Group.Status is not ("Completed" or "Failed")) { job.Group.Status = "Waiting"; if (!_queue.BackgroundGroupJobIds.Contains(id)) _queue.BackgroundGroupJobIds.Add(id); }
                }
            }
            else
            {
                // A mailbox that is currently executing only becomes Pausing here; `RunAsync`
                // applies the final Paused or Cancelled state when its pass returns.
                if (mailbox && !job.MailboxFinished) { job.MailboxPaused = action == "Pause"; job.MailboxCancelled = action == "Cancel"; job.Status = _current?.JobId == id && _executing ? "Pausing" : action == "Pause" ? "Paused" : "Cancelled"; }
                if (group && job.Group.Status is not ("Completed" or "Failed")) { job.GroupPaused = action == "Pause"; job.GroupCancelled = action == "Cancel"; job.Group.Status = _groupWorkers.ContainsKey(id) ? "Pausing" : action == "Pause" ? "Paused" : "Cancelled"; }
                // A paused mailbox stays listed for resume; the pump skips it while
                // `MailboxPaused` is set.
                if (mailbox && !job.MailboxCancelled && !_queue.ResumeJobIds.Contains(id)) _queue.ResumeJobIds.Add(id);
                if (group && job.Group.Status is not ("Completed" or "Failed" or "Cancelled") && !_queue.BackgroundGroupJobIds.Contains(id)) _queue.BackgroundGroupJobIds.Add(id);
                // A cancelled mailbox that is not running leaves the run lists. The job ends
                // Cancelled unless an unfinished, uncancelled group still keeps it in the
                // background list.
                if (mailbox && job.MailboxCancelled && !(_current?.JobId == id && _executing)) { RemoveScheduled(id); if (job.GroupTarget.Length > 0 && !job.GroupCancelled && job.Group.Status is not ("Completed" or "Failed" or "Cancelled")) { if (!_queue.BackgroundGroupJobIds.Contains(id)) _queue.BackgroundGroupJobIds.Add(id); } else { job.Status = "Cancelled"; job.FinishedAt = DateTimeOffset.UtcNow; } }
                // A cancelled group that is not running moves to the recent list for display. The
                // whole job ends once its mailbox side is absent, cancelled or finished.
                if (group && job.GroupCancelled && !_groupWorkers.ContainsKey(id)) { _queue.BackgroundGroupJobIds.Remove(id); if (!_queue.RecentGroupJobIds.Contains(id)) _queue.RecentGroupJobIds.Add(id); if (!job.MailboxEnabled || job.MailboxCancelled || job.MailboxFinished) { job.Status = "Cancelled"; job.FinishedAt = DateTimeOffset.UtcNow; RemoveScheduled(id); } }
            }
            // Calling the pump even after a pause is harmless; it exits at once when the queue is
            // paused.
            SaveSync(job); SaveIndex(); Notify(job); QueueChanged?.Invoke(); EnsurePump();
        }
    }
    /// <summary>
    /// Routes cancellation: the current job goes to `Cancel`, a job with a running group worker
    /// gets its token cancelled, and waiting jobs go to `CancelScheduled`.
    /// </summary>
    public void CancelJob(OrganizationProfile org, string id)
    {
        lock (_stateLock)
        {
            Ready(); Authorized(org); if (!_jobs.TryGetValue(id, out var job)) throw new InvalidOperationException("The archive no longer exists."); Owner(org, job);
            if (_current?.JobId == id) { Cancel(); return; }
            if (_groupWorkers.TryGetValue(id, out var worker)) { RemoveScheduled(id); job.Status = "Cancelling"; job.Group.Status = "Cancelling"; job.Summary = "Cancelling after in-flight copies stop. Existing copies are retained."; worker.Cancel.Cancel(); SaveIndex(); Notify(job); QueueChanged?.Invoke(); }
            else CancelScheduled(org, id);
        }
    }
    /// <summary>
    /// Cancels the current job. When it has a group worker, that worker is cancelled, along with
    /// the mailbox pass if one is executing. Otherwise an executing job becomes Cancelling and its
    /// token is cancelled, with `_cancelRequested` making `RunAsync` finish it as Cancelled. An
    /// idle job is cancelled on the spot.
    /// </summary>
    public void Cancel()
    {
        lock (_stateLock)
        {
            var job = _current; if (job is null || (!GmailArchiveJobActions.CanCancel(job.Status) && job.Status != "Pausing")) return;
            if (_groupWorkers.TryGetValue(job.JobId, out var worker)) { RemoveScheduled(job.JobId); worker.Cancel.Cancel(); if (_executing) { _cancelRequested = true; _cts?.Cancel(); } SaveIndex(); QueueChanged?.Invoke(); return; }
            RemoveScheduled(job.JobId); _cancelRequested = true; _preempting = false;
            if (_executing) { job.Status = "Cancelling"; job.Summary = "Cancelling after in-flight requests stop. Archived messages are retained."; Notify(job); _cts?.Cancel(); }
            else { job.Status = "Cancelled"; job.FinishedAt = DateTimeOffset.Now; job.Summary = "Job cancelled. Archived messages are untouched."; SaveSync(job); Notify(job); }
            SaveIndex(); QueueChanged?.Invoke();
        }
    }

    /// <summary>
    /// Asks the service which of the current job's uncertain pending copies actually reached the
    /// target. Checkpoints of version 0 are refused.
    /// </summary>
    public async Task<IReadOnlyList<GmailArchiveRecoveryItem>> CheckRecoveryAsync(OrganizationProfile org)
    {
        var pending = RecoveryJob(org);
        if (pending.CheckpointVersion == 0) throw new InvalidOperationException("This older checkpoint needs manual review before resuming.");
        return await _service.CheckPendingAsync(org, pending.Source, pending.Target, pending.Root, pending.PendingMessageIds.ToArray());
    }
    /// <summary>
    /// Applies the user's copied or not-copied decision for each pending message. The decisions
    /// must cover the pending set exactly: the same count, and every pending ID present. Otherwise
    /// the checkpoint changed after the check.
    /// </summary>
    public async Task ApplyRecoveryAsync(OrganizationProfile org, string jobId, IReadOnlyDictionary<string, bool> decisions)
    {
        JobState job = RecoveryJob(org);
        if (job.JobId != jobId || job.CheckpointVersion == 0 || job.PendingMessageIds.Count != decisions.Count || job.PendingMessageIds.Any(id => !decisions.ContainsKey(id)))
            throw new InvalidOperationException("The checkpoint changed. Check the pending copies again.");
        // Each decision is journaled through the same path as live copies, so it survives a
        // restart and resolves that pending entry.
        foreach (var decision in decisions) await RecordCheckpointAsync(job, new GmailArchiveCheckpoint(decision.Key, decision.Value, null, false));
        job.Completed = job.CompletedMessageIds.Count; job.Failed = job.Failures.Count; job.Summary = "Recovery decisions saved. Ready to resume.";
        await SaveAsync(job); Notify(job);
    }
    /// <summary>
    /// Recovery is allowed only for the current job while no mailbox pass is executing, and only
    /// when its status is recoverable.
    /// </summary>
    private JobState RecoveryJob(OrganizationProfile org)
    {
        lock (_stateLock)
        {
            Ready(); Authorized(org);
            var job = _current;
            if (job is null || _executing || !GmailArchiveJobActions.CanRecover(job.Status)) throw new InvalidOperationException("Pause the job before recovering it.");
            Owner(org, job); return job;
        }
    }

    /// <summary>
    /// Blocks resuming a job that needs review, or an older checkpoint that has messages, or one
    /// with uncertain pending copies. Pending copies are allowed only when `autoRecovery` is true,
    /// which callers pass for the Google API connector.
    /// </summary>
    private static void Resumable(JobState job, bool autoRecovery = false)
    {
            if (job.Status == "NeedsReview" || (job.PendingMessageIds.Count > 0 && !autoRecovery) || (job.CheckpointVersion == 0 && job.Total > 0))
                throw new InvalidOperationException("This job needs recovery before it can resume. Uncertain copies were not retried.");
    }

    /// <summary>
    /// Removes the idle current job from the queue and from memory after recording its history. The
    /// job must have no group or conversion worker and a clearable status.
    /// </summary>
    public void Clear()
    {
        lock (_stateLock)
        {
            Ready(); var job = _current;
            if (job is null || _executing || _groupWorkers.ContainsKey(job.JobId) || _conversionWorkers.ContainsKey(job.JobId) || !GmailArchiveJobActions.CanClear(job.Status)) throw new InvalidOperationException("Cancel or finish this job before clearing it.");
            GmailArchiveJobHistory.Record(_folder, job);
            // Preserve a completed mailbox record while its independent group import or
            // conversion continues. Its encrypted cache is reclaimed once group work finishes.
            if (job.GroupTarget.Length > 0)
            {
                // The full checkpoint is kept and marked Cleared, so `RestorePriorGroupCopies` and
                // manual conversion can still read it.
                job.Status = "Cleared";
                SaveSync(job);
            }
            else
            {
                // A mailbox-only job keeps just a stub with its ID and Cleared status, and its
                // journal is deleted.
                SaveSync(new JobState { JobId = job.JobId, Status = "Cleared" });
                string journal = PathFor(job.JobId) + ".journal"; if (File.Exists(journal)) File.Delete(journal);
            }
            // Forced cleanup ignores the completion rules that normal cleanup checks.
            CleanupMimeCache(job, true);
            RemoveScheduled(job.JobId); _queue.RecentGroupJobIds.Remove(job.JobId); _jobs.Remove(job.JobId); _current = null; _queue.CurrentJobId = null; SaveIndex(); QueueChanged?.Invoke();
        }
    }
    /// <summary>
    /// Removes the job from the three run lists only; the background and recent group lists are
    /// untouched.
    /// </summary>
    private void RemoveScheduled(string id) { _queue.QueuedJobIds.Remove(id); _queue.ResumeJobIds.Remove(id); _queue.ImmediateJobIds.Remove(id); }
    /// <summary>
    /// Called with `_stateLock` held. It first starts any pending group workers, then starts the
    /// pump task only if none is running.
    /// </summary>
    private void EnsurePump()
    {
        ResumeGroupWorkers();
        if (_pumping) return; _pumping = true; _ = Task.Run(PumpAsync);
    }
    /// <summary>
    /// The scheduler loop. It waits for retry times, chooses the next due mailbox job by list
    /// priority, checks the organization and resumability, hands group-only work to group workers,
    /// and runs one mailbox pass. After the pass it places the job back according to its status.
    /// Any exception escaping the loop, such as a failed save, stops the queue and sets
    /// `_loadError` until restart.
    /// </summary>
    private async Task PumpAsync()
    {
        try
        {
        while (true)
        {
            TimeSpan sleep; lock (_stateLock)
            {
                if (_queue.Paused || _loadError) { _pumping = false; return; }
                var due = new[] { _queue.ImmediateJobIds, _queue.ResumeJobIds, _queue.QueuedJobIds }.SelectMany(x => x.Select(id => _jobs[id])).Where(MailboxEligible).ToArray();
                // Sleeps only when every eligible job is waiting for a future attempt. For
                // example, jobs due in 40 and 10 seconds give a 10-second sleep; one job without a
                // time gives zero.
                sleep = due.Length > 0 && due.All(j => j.NextAttemptAt is DateTimeOffset d && d > DateTimeOffset.UtcNow) ? due.Min(j => j.NextAttemptAt!.Value) - DateTimeOffset.UtcNow : TimeSpan.Zero;
            }
            // Waits at most 30 seconds at a time so that pauses and new immediate jobs are
            // noticed.
            if (sleep > TimeSpan.Zero) { if (_current is not null) Notify(_current); await _retryDelay(sleep > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : sleep); continue; }
            JobState job; OrganizationProfile org;
            lock (_stateLock)
            {
                if (_queue.Paused || _loadError) { _pumping = false; return; }
                // The first list, in the order immediate, resume, queued, that has an eligible and
                // due job wins. With none due, the pump stops until it is started again.
                var ids = new[] { _queue.ImmediateJobIds, _queue.ResumeJobIds, _queue.QueuedJobIds }
                    .FirstOrDefault(items => items.Any(id => MailboxEligible(_jobs[id]) && (_jobs[id].NextAttemptAt is not DateTimeOffset d || d <= DateTimeOffset.UtcNow)));
                if (ids is null) { _pumping = false; return; }
                int index = ids.FindIndex(id => MailboxEligible(_jobs[id]) && (_jobs[id].NextAttemptAt is not DateTimeOffset d || d <= DateTimeOffset.UtcNow));
                if (index < 0) { string deferred = ids[0]; ids.RemoveAt(0); ids.Add(deferred); continue; }
                job = _jobs[ids[index]];
                OrganizationProfile? selected = _organization();
                // The job must belong to the run organization. When no restored-scope hook exists,
                // the organization selected in the application must still be the same one and be
                // enabled.
                if (_runOrganization is null || job.OrganizationId != _runOrganization.Id.ToString("D") ||
                    (_restoredScope is null && selected is not null &&
                     (selected.Id != _runOrganization.Id || !selected.IsEnabled || selected.DisabledForAll)))
                {
                    _queue.Paused = true;
                    QueueMessage = "Queue paused. Sign in to the organization for the next job before continuing.";
                    SaveIndex(); QueueChanged?.Invoke(); _pumping = false; return;
                }
                org = _runOrganization;
                // The ID leaves its list before running; the code after the pass re-inserts it as
                // its status requires.
                ids.RemoveAt(index); _current = job; _queue.CurrentJobId = job.JobId;
                // A job that cannot resume is marked Paused with the reason, and the whole queue
                // pauses.
                try { Resumable(job, org.ConnectorType == ConnectorType.GoogleApi); }
                catch (Exception ex) { job.Status = "Paused"; job.Summary = ex.Message; _queue.Paused = true; SaveSync(job); SaveIndex(); Notify(job); QueueChanged?.Invoke(); _pumping = false; return; }
                // A job with nothing left for the mailbox goes straight to a group worker and does
                // not occupy the mailbox slot.
                if (_parallelGroupRuns && job.GroupTarget.Length > 0 && (!job.MailboxEnabled || job.MailboxFinished))
                {
                    job.Status = "GroupImporting";
                    if (!_queue.BackgroundGroupJobIds.Contains(job.JobId)) _queue.BackgroundGroupJobIds.Add(job.JobId);
                    StartGroupWorker(org, job); SaveIndex(); QueueChanged?.Invoke(); continue;
                }
                // Clears the per-run flags before each pass so a previous job's pause or cancel
                // does not carry over.
                _pauseRequested = _cancelRequested = _preempting = _gracefullyPaused = false;
                _executing = true; _cts = new CancellationTokenSource(); SaveIndex(); QueueChanged?.Invoke();
            }
            await RunAsync(org, job, _cts.Token);
            lock (_stateLock)
            {
                _executing = false; _cts.Dispose(); _cts = null;
                // The mailbox side finished first, so the group side continues in its own worker.
                if (job.Status == "GroupImporting")
                {
                    // The mailbox destination completed first. The group worker acquires only
                    // its own cursor/upload state and resumes independently.
                    RemoveScheduled(job.JobId);
                    if (!_queue.BackgroundGroupJobIds.Contains(job.JobId)) _queue.BackgroundGroupJobIds.Add(job.JobId);
                    StartGroupWorker(org, job);
                }
                // A retried job goes to the back of the queued list. A job with more batches goes
                // to the front of the resume list, so its batches continue back to back.
                if (job.Status == "RetryScheduled") { RemoveScheduled(job.JobId); _queue.QueuedJobIds.Add(job.JobId); }
                else if (job.Status == "Queued") { RemoveScheduled(job.JobId); _queue.ResumeJobIds.Insert(0, job.JobId); }
                if (job.Status is "Completed" or "CompletedWithFailures" or "Cancelled") RemoveScheduled(job.JobId);
                // A Paused, Failed or NeedsReview pass pauses the whole queue unless the mailbox
                // side itself was paused or cancelled. The exception is a graceful preemption
                // pause, which lets the queue run the immediate job, unless uncertain copies
                // remain on a connector other than Google API.
                if (job.Status is "Paused" or "Failed" or "NeedsReview") { if (!job.MailboxPaused && !job.MailboxCancelled) { if (!_preempting || !_gracefullyPaused || job.Status != "Paused" || (job.PendingMessageIds.Count > 0 && org.ConnectorType != ConnectorType.GoogleApi)) _queue.Paused = true; } }
                SaveIndex(); QueueChanged?.Invoke(); if (_queue.Paused) { _pumping = false; return; }
            }
        }
        }
        catch (Exception ex)
        {
            lock (_stateLock)
            {
                // Stops everything and blocks further saves, leaving the files as they are for
                // manual restoration.
                _queue.Paused = true; _loadError = true; _pumping = false; _executing = false; _cts?.Cancel(); _cts?.Dispose(); _cts = null;
                QueueMessage = "Queue stopped because its checkpoint or queue state could not be saved. Local files were preserved. Restore local storage and reopen WAT before resuming. " + ex.Message;
                if (_current is { } job) { job.Status = "Failed"; job.Summary = QueueMessage; Notify(job); }
                QueueChanged?.Invoke();
            }
        }
    }
    /// <summary>
    /// Runs one mailbox pass for the job and maps the result or exception to a job status.
    /// Afterwards, destination controls and cancellation override that status, and the job is
    /// saved. The baseline counts taken here decide whether the pass made progress.
    /// </summary>
    private async Task RunAsync(OrganizationProfile org, JobState job, CancellationToken ct)
    {
        int baseline = job.CompletedMessageIds.Count, pending = job.PendingMessageIds.Count;
        try
        {
            // With the Google API connector and a restored-scope hook, the job's own restored
            // scope is entered; otherwise the session authorization is used. A null result makes
            // the `using` do nothing.
            using var archiveAuthorization = org.ConnectorType == ConnectorType.GoogleApi && _restoredScope is not null
                ? _restoredScope(org, job) : _archiveAuthorization?.Invoke(job);
            job.HeartbeatAt = DateTimeOffset.UtcNow; job.NextAttemptAt = null; job.Status = "Running"; job.StartedAt ??= DateTimeOffset.Now; job.FinishedAt = null; job.Summary = "Archive running. Copies are checkpointed."; await SaveAsync(job); Notify(job);
            var progress = new InlineProgress(p =>
            {
                job.HeartbeatAt = DateTimeOffset.UtcNow;
                job.Total = Math.Max(job.Total, p.Total);
                job.Completed = p.Completed;
                job.Failed = p.Failed;
                // A "Checking uncertain" summary is kept until the executor reports a status of
                // its own.
                if (job.Status == "Running" && (p.Status is not null || !job.Summary.StartsWith("Checking uncertain", StringComparison.Ordinal)))
                    job.Summary = p.Status ?? $"Copied {p.Completed:N0} of {p.Total:N0} messages. Failures: {p.Failed:N0}.";
                Notify(job);
            });
            // Checkpoints are journaled per message. The pause callback stops the pass at a global
            // pause request or at a mailbox-level pause or cancel.
            var result = await _execute(org, job, cp => RecordCheckpointAsync(job, cp), progress, () => _pauseRequested || job.MailboxPaused || job.MailboxCancelled, ct);
            _gracefullyPaused = result.Paused;
            // The group worker can start as soon as discovery is complete, even while mailbox
            // batches remain.
            if (_parallelGroupRuns && !result.Paused && job.DiscoveryComplete && job.GroupTarget.Length > 0 && job.Group.Status is not ("Completed" or "Failed"))
                lock (_stateLock) { if (!_queue.BackgroundGroupJobIds.Contains(job.JobId)) _queue.BackgroundGroupJobIds.Add(job.JobId); StartGroupWorker(org, job); }
            if (!result.Paused && (result.RetryRequired || result.MoreWork || job.PendingMessageIds.Count > 0))
            {
                if (result.MoreWork) lock (_stateLock)
                {
                    // An explicit immediate request can preempt between batches. A paused global
                    // queue must not be silently resumed when the selected job requests more work.
                    bool paused = _queue.Paused && !_preempting;
                    // A queue that is paused, and not for a preemption, keeps the job Paused
                    // instead of continuing silently.
                    job.Status = paused ? "Paused" : "Queued"; job.RetryCount = 0;
                    job.Summary = paused ? "Paused at a saved checkpoint. Resume when ready." : "Batch checkpoint saved. Continuing automatically.";
                }
                else
                {
                    // The backoff restarts when this attempt made progress. For example, 50
                    // confirmed before and 60 after resets the retry count to 0, so the next delay
                    // is 5 seconds.
                    if (job.CompletedMessageIds.Count > baseline || job.PendingMessageIds.Count < pending) job.RetryCount = 0;
                    ScheduleRetry(job, job.PendingMessageIds.Count > 0 ? $"Checking {job.PendingMessageIds.Count:N0} uncertain copies before another attempt. Confirmed copies are retained." : "Retrying messages not yet confirmed as copied. Confirmed messages will be skipped.");
                }
            }
            else if (_parallelGroupRuns && !result.Paused && job.MailboxEnabled && job.GroupTarget.Length > 0)
            {
                // A source mailbox's terminal failures do not prevent the independent group
                // import. Retain failed-mail status while its destination continues.
                job.MailboxFinished = true; job.Failed = result.Failed;
                // When the group side has already ended, the job ends now; otherwise it stays
                // GroupImporting until the group worker finishes it.
                if (job.Group.Status is "Completed" or "Failed" or "Cancelled")
                {
                    job.Status = job.GroupCancelled ? "Cancelled" : job.Group.Status == "Completed" && job.Failures.Count == 0 ? "Completed" : "CompletedWithFailures";
                    job.FinishedAt = DateTimeOffset.UtcNow;
                    job.Summary = "Both destinations finished. Copies only; source account and original emails are unchanged.";
                }
                else { job.Status = "GroupImporting"; job.Summary = "Mailbox copying finished. Group history continues independently."; }
            }
            else
            {
                job.RetryCount = 0;
                // Without parallel group runs, any failure marks a job with a group target Failed,
                // while a mailbox-only job becomes CompletedWithFailures.
                job.Status = result.Paused ? "Paused" : result.Failed == 0 ? "Completed" : job.GroupTarget.Length > 0 ? "Failed" : "CompletedWithFailures";
                job.Completed = job.CompletedMessageIds.Count; job.Failed = result.Failed;
                job.Summary = result.Paused && job.Group.Status == "Paused" && !string.IsNullOrWhiteSpace(job.Group.Activity)
                    ? "Group import paused: " + job.Group.Activity
                    : result.Paused ? _preempting ? "Paused for an immediate job; this job will resume automatically afterward." : "Paused at a saved checkpoint. Resume when ready." : result.Summary;
                if (!result.Paused) job.FinishedAt = DateTimeOffset.Now;
            }
        }
        catch (GmailArchiveTransientException retry) { ScheduleRetry(job, retry.Message, retry.RetryAfter); }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException) { ScheduleRetry(job, ex.Message); }
        catch (GmailArchivePausedException ex) { job.Status = "Paused"; job.Summary = ex.Message; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { ScheduleRetry(job, "Request timed out; resuming automatically from checkpoints."); }
        catch (OperationCanceledException) { job.Status = "Paused"; job.Summary = "Archive interrupted. Recover uncertain copies before resuming."; }
        catch (Exception ex) { job.Status = "Failed"; job.FinishedAt = DateTimeOffset.UtcNow; job.Summary = "Archive stopped: " + ex.Message; }
        // Destination controls override the result. A paused mailbox returns to the resume list,
        // and an unpaused, uncancelled group side continues in its worker.
        if (job.MailboxPaused || job.MailboxCancelled)
        {
            job.Status = job.MailboxCancelled ? "Cancelled" : "Paused"; job.Summary = job.MailboxCancelled ? "Mailbox cancelled. Copied messages and checkpoints retained." : "Mailbox paused at a saved checkpoint.";
            lock (_stateLock)
            {
                if (!job.MailboxCancelled && !_queue.ResumeJobIds.Contains(job.JobId)) _queue.ResumeJobIds.Add(job.JobId);
                if (job.GroupTarget.Length > 0 && !job.GroupPaused && !job.GroupCancelled)
                {
                    if (!_queue.BackgroundGroupJobIds.Contains(job.JobId)) _queue.BackgroundGroupJobIds.Add(job.JobId);
                    StartGroupWorker(org, job);
                    if (job.MailboxCancelled && job.Group.Status is not ("Completed" or "Failed" or "Cancelled")) job.Status = "GroupImporting";
                }
            }
        }
        // An explicit cancel wins over every other outcome of the pass.
        if (_cancelRequested) { job.Status = "Cancelled"; job.FinishedAt = DateTimeOffset.Now; job.Summary = "Job cancelled. Archived messages are untouched."; }
        await SaveAsync(job); Notify(job);
    }
    /// <summary>
    /// Exponential backoff: the count is capped at 16, and the delay is 5 × 2^(count−1) seconds
    /// capped at 300, giving 5, 10, 20, 40, 80, 160, then 300 seconds. A server's RetryAfter value
    /// replaces this delay. `NextAttemptAt` only ever moves later, never earlier.
    /// </summary>
    private static void ScheduleRetry(JobState job, string reason, TimeSpan? retryAfter = null) { job.RetryCount = Math.Min(job.RetryCount + 1, 16); var delay = retryAfter ?? TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, job.RetryCount - 1))); if (job.NextAttemptAt is null || DateTimeOffset.UtcNow + delay > job.NextAttemptAt) job.NextAttemptAt = DateTimeOffset.UtcNow + delay; job.Status = "RetryScheduled"; job.FinishedAt = null; job.Summary = reason + " Next attempt: " + job.NextAttemptAt.Value.ToLocalTime().ToString("T"); }
    /// <summary>
    /// Writes the scheduler heartbeat at most every 5 seconds, and only from the lease holder. It
    /// records the process ID, the process start time and the current time, without a backup file.
    /// </summary>
    internal void Pulse()
    {
        lock (_heartbeatLock) if (_processLease is not null && DateTimeOffset.UtcNow - _lastHeartbeat > TimeSpan.FromSeconds(5))
        { AtomicWrite(Path.Combine(_folder, "scheduler-heartbeat.json"), new GmailArchiveSchedulerHeartbeat(Environment.ProcessId, Process.GetCurrentProcess().StartTime.ToUniversalTime(), DateTimeOffset.UtcNow), backup: false); _lastHeartbeat = DateTimeOffset.UtcNow; }
    }
    /// <summary>
    /// Writes a heartbeat, checks whether the job can start conversion, and raises UI events at
    /// most once per second unless the job or its status changed. `Changed` fires only for the
    /// current job; jobs with group workers raise `QueueChanged`.
    /// </summary>
    private void Notify(JobState job)
    {
        Pulse();
        StartConversionIfEligible(job);
        bool announce; lock (_heartbeatLock) { announce = _lastNoticeJob != job.JobId || _lastNoticeStatus != job.Status || DateTimeOffset.UtcNow - _lastUiNotice >= TimeSpan.FromSeconds(1); if (announce) { _lastUiNotice = DateTimeOffset.UtcNow; _lastNoticeJob = job.JobId; _lastNoticeStatus = job.Status; } }
        if (announce) { if (ReferenceEquals(_current, job)) Changed?.Invoke(job); lock (_stateLock) if (_groupWorkers.ContainsKey(job.JobId)) QueueChanged?.Invoke(); }
    }
    /// <summary>
    /// Appends the checkpoint to the journal before applying it in memory, so a crash between the
    /// two steps is repaired by replay. Full snapshots are written at most every 2 seconds. The
    /// gate serializes this with other saves.
    /// </summary>
    private async Task RecordCheckpointAsync(JobState job, GmailArchiveCheckpoint checkpoint)
    {
        await _saveGate.WaitAsync();
        try
        {
            job.HeartbeatAt = DateTimeOffset.UtcNow;
            await GmailArchiveCheckpointJournal.AppendAsync(PathFor(job.JobId) + ".journal", checkpoint);
            lock (_snapshotLock)
            {
                GmailArchiveCheckpointJournal.Apply(job, checkpoint);
                if (DateTimeOffset.UtcNow - _lastSnapshot > TimeSpan.FromSeconds(2))
                {
                    SaveSync(job);
                    _lastSnapshot = DateTimeOffset.UtcNow;
                }
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }
    /// <summary>
    /// Gated save for async paths. Callers that hold `_stateLock` call `SaveSync` directly.
    /// </summary>
    private async Task SaveAsync(JobState job) { await _saveGate.WaitAsync(); try { SaveSync(job); } finally { _saveGate.Release(); } }
    /// <summary>
    /// Atomically writes the checkpoint and records history on a best-effort basis. Completed jobs
    /// try cache cleanup. An audit line is appended only when the status, group status or retry
    /// counts differ from the last audit. For example, the signature "Running|Waiting|0|0" repeated
    /// writes nothing.
    /// </summary>
    private void SaveSync(JobState job)
    {
        lock (_snapshotLock)
        {
            AtomicWrite(PathFor(job.JobId), job);
            try { GmailArchiveJobHistory.Record(_folder, job); }
            catch (Exception ex) { ApplicationLog.Error("Archive history could not be saved; the job checkpoint was retained.", ex); }
            if (job.Status == "Completed") CleanupMimeCache(job);
            string signature = job.Status + "|" + job.Group.Status + "|" + job.RetryCount + "|" + job.Group.RetryCount;
            if (_auditState.TryGetValue(job.JobId, out string? previous) && previous == signature) return;
            string entry = JsonSerializer.Serialize(new { Timestamp = DateTimeOffset.UtcNow, job.JobId, job.OrganizationId, job.InitiatedBy, job.Source, job.Target, job.Root, job.GroupTarget, job.GroupDirectoryId, SelectedLabels = job.SelectedLabels.Select(x => x.Id).ToArray(), job.Status, GroupStatus = job.Group.Status, job.StartedAt, job.FinishedAt, MailboxCopies = job.CompletedMessageIds.Count, GroupMailboxCopies = job.Group.CompletedMessageIds.Count, Failures = job.Failures.Count, GroupFailures = job.Group.Failures.Count, PendingCopies = job.PendingMessageIds.Count, GroupUploads = job.Group.Uploads.Count, job.RetryCount, GroupRetries = job.Group.RetryCount });
            string auditPath = PathFor(job.JobId) + ".audit";
            // The audit file is append-only and flushed to disk for each entry.
            using (var stream = new FileStream(auditPath, FileMode.Append, FileAccess.Write, FileShare.Read)) { LocalStoragePermissions.RestrictFile(auditPath); stream.Write(Encoding.UTF8.GetBytes(entry + "\n")); stream.Flush(true); }
            _auditState[job.JobId] = signature;
        }
    }
    /// <summary>
    /// After a load error the index is left exactly as found; otherwise the previous version is
    /// kept as its backup.
    /// </summary>
    private void SaveIndex() { if (_loadError) return; AtomicWrite(IndexPath, _queue, backup: true); }
    /// <summary>
    /// Writes to a temporary file and flushes it to disk, optionally copies the old file to `.bak`,
    /// then renames the temporary file over the target. Readers therefore see either the whole old
    /// file or the whole new one.
    /// </summary>
    private static void AtomicWrite<T>(string path, T value, bool backup = false)
    {
        string temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { LocalStoragePermissions.RestrictFile(temporary); JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true }); stream.Flush(true); }
        if (backup && File.Exists(path)) { File.Copy(path, path + ".bak", overwrite: true); LocalStoragePermissions.RestrictFile(path + ".bak"); }
        File.Move(temporary, path, overwrite: true);
    }
    public IReadOnlyList<JobState> ActiveGroupJobs
    {
        // Lists running or waiting group jobs together with recently cancelled ones, without
        // duplicates and only for jobs still loaded.
        get { lock (_stateLock) return _queue.BackgroundGroupJobIds.Concat(_queue.RecentGroupJobIds).Distinct().Where(_jobs.ContainsKey).Select(id => _jobs[id]).ToArray(); }
    }

    public int MaximumConcurrentGroups
    {
        // Clamped to the range 1 to 4, whatever value the saved index holds.
        get { lock (_stateLock) return Math.Clamp(_queue.MaximumConcurrentGroups, 1, 4); }
    }
    public void SetMaximumConcurrentGroups(int value)
    {
        if (value is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(value), "Choose 1 to 4 concurrent destination groups.");
        lock (_stateLock) { Ready(); _queue.MaximumConcurrentGroups = value; SaveIndex(); ResumeGroupWorkers(); QueueChanged?.Invoke(); }
    }
    /// <summary>
    /// Starts a group import worker when the job's group side is runnable, the queue is running,
    /// the worker limit is not reached, and no running worker targets the same group by address or
    /// directory ID. Called with `_stateLock` held.
    /// </summary>
    private void StartGroupWorker(OrganizationProfile org, JobState job)
    {
        if (job.GroupPaused || job.GroupCancelled || _queue.Paused || _groupWorkers.ContainsKey(job.JobId) || job.Group.Status is "Completed" or "Failed") return;
        int limit = Math.Clamp(_queue.MaximumConcurrentGroups, 1, 4);
        if (_groupWorkers.Count >= limit) return;
        bool differentGroup = !_groupWorkers.Keys.Any(id =>
            _jobs[id].GroupTarget.Equals(job.GroupTarget, StringComparison.OrdinalIgnoreCase) || (job.GroupDirectoryId.Length > 0 && _jobs[id].GroupDirectoryId.Equals(job.GroupDirectoryId, StringComparison.Ordinal)));
        if (!differentGroup) return;
        if (!_queue.BackgroundGroupJobIds.Contains(job.JobId)) _queue.BackgroundGroupJobIds.Add(job.JobId);
        var cancel = new CancellationTokenSource();
        // A placeholder entry is registered before the task starts, so the job already counts
        // against the limit and the same-group check.
        _groupWorkers[job.JobId] = (Task.CompletedTask, cancel);
        // The worker gets its own clone of the organization.
        var task = Task.Run(() => RunGroupWorkerAsync(org.Clone(), job, cancel.Token));
        _groupWorkers[job.JobId] = (task, cancel);
        SaveIndex();
    }
    /// <summary>
    /// Tries to start a worker for each background job of the run organization. Jobs over the limit
    /// stay listed until the next call.
    /// </summary>
    private void ResumeGroupWorkers()
    {
        if (!_parallelGroupRuns || _runOrganization is null || _queue.Paused) return;
        foreach (string id in _queue.BackgroundGroupJobIds.ToArray())
            if (_jobs.TryGetValue(id, out var job) && job.OrganizationId == _runOrganization.Id.ToString("D")) StartGroupWorker(_runOrganization, job);
    }
    /// <summary>
    /// Runs one group import pass and maps the result to the group status, verifying the finished
    /// group when a verifier exists. It then ends the whole job if the mailbox side is no longer
    /// active. The worker's entry is removed at the end.
    /// </summary>
    private async Task RunGroupWorkerAsync(OrganizationProfile org, JobState job, CancellationToken ct)
    {
        try
        {
            using var archiveAuthorization = org.ConnectorType == ConnectorType.GoogleApi && _restoredScope is not null ? _restoredScope(org, job) : _archiveAuthorization?.Invoke(job);
            // The job shows GroupImporting only while its mailbox side is enabled and not
            // cancelled.
            job.HeartbeatAt = DateTimeOffset.UtcNow; job.NextAttemptAt = null; job.Group.Status = "Starting"; job.Status = job.MailboxEnabled && !job.MailboxCancelled ? "GroupImporting" : job.Status; await SaveAsync(job); Notify(job);
            var progress = new InlineProgress(p => { job.Total = Math.Max(job.Total, p.Total); job.Group.ProcessedCount = p.Completed; job.Group.Activity = p.Status ?? $"Imported {p.Completed:N0} of {p.Total:N0} messages."; job.HeartbeatAt = DateTimeOffset.UtcNow; Notify(job); });
            // The pass stops at a global queue pause as well as at a group-level pause or cancel.
            var result = await _execute(org, job, cp => RecordCheckpointAsync(job, cp), progress, () => QueuePaused || job.GroupPaused || job.GroupCancelled, ct);
            if (job.GroupCancelled) { job.Group.Status = "Cancelled"; job.Group.FinishedAt = DateTimeOffset.Now; job.Summary = "Group cancelled. Existing copies and checkpoints are retained."; }
            else if (result.Paused) { job.Group.Status = job.GroupPaused ? "Paused" : "Waiting"; job.Summary = job.GroupPaused ? "Group archive paused at a saved checkpoint." : "Global queue paused; group history will resume at its checkpoint."; }
            else if (result.RetryRequired || result.MoreWork || job.PendingMessageIds.Count > 0)
            {
                // The group backoff resets when the mailbox has more confirmed copies than the
                // group or no copies remain pending.
                if (job.CompletedMessageIds.Count > job.Group.CompletedMessageIds.Count || job.PendingMessageIds.Count == 0) job.Group.RetryCount = 0;
                ScheduleGroupRetry(job, job.PendingMessageIds.Count > 0 ? $"Checking {job.PendingMessageIds.Count:N0} uncertain copies before another group attempt." : "Retrying group messages not yet confirmed.");
            }
            else if (result.Failed > 0 && result.Copied == 0) { job.Group.Status = "Failed"; job.Group.Activity = result.Summary; job.Group.FinishedAt = DateTimeOffset.Now; }
            else if (_verifyArchiveGroup is not null) { job.Group.Status = "Verifying"; job.Group.Activity = "Checking the finished archive group’s metadata."; Notify(job); try { await _verifyArchiveGroup(org, job, ct); } catch (Exception error) { job.Group.Status = "Failed"; job.Group.Activity = $"Archive built, but metadata verification did not pass: {error.Message}"; job.Group.FinishedAt = DateTimeOffset.Now; } if (job.Group.Status != "Failed") { job.Group.Status = "Completed"; job.Group.Activity = $"Archive group complete and verified: all mail plus basic members and {result.Failed:N0} mail-copy skips."; job.Group.FinishedAt = DateTimeOffset.Now; } }
            else { job.Group.Status = "Completed"; job.Group.Activity = $"Archive group complete: all mail plus basic members and {result.Failed:N0} mail-copy skips."; }
            // When a source-only legacy archive is accounted complete, its temporary ciphertext
            // hand-off cache is no longer recovery state and can be reclaimed automatically.
            if (job.GroupTarget.Length == 0 && job.Status == "Completed" && job.Group.Status == "Completed")
            {
                var cache = GmailArchiveMimeCache.For(job.JobId);
                cache.RemoveTemporaryFiles();
                cache.RemoveCompleted(job.Group.CompletedMessageIds);
                job.Group.BytesStaged = 0;
                CleanupMimeCache(job);
            }
        }
        catch (GmailArchiveTransientException error) { ScheduleGroupRetry(job, error.Message, error.RetryAfter); }
        catch (GmailArchivePausedException error) { job.Group.Status = "Paused"; job.Group.Activity = error.Message; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { ScheduleGroupRetry(job, "Group import stopped; resuming at its checkpoint."); }
        catch (OperationCanceledException) { job.Group.Status = "Paused"; job.Group.Activity = "Group import interrupted. Recovery is retained."; }
        catch (Exception error) { job.Group.Status = "Failed"; job.Group.Activity = error.Message; job.Group.FinishedAt = DateTimeOffset.Now; }
        // Once the group is done and the mailbox side is off, finished or cancelled, the job ends.
        if (job.Status == "GroupImporting" && job.Group.Status is "Completed" or "Failed" or "Cancelled" && (!job.MailboxEnabled || job.MailboxFinished || job.MailboxCancelled))
        {
            // For example, a completed group with one mailbox failure, or with a cancelled
            // mailbox, yields CompletedWithFailures; a cancelled group yields Cancelled.
            job.Status = job.GroupCancelled ? "Cancelled" : job.Group.Status == "Completed" && job.Failures.Count == 0 && !job.MailboxCancelled ? "Completed" : "CompletedWithFailures";
            job.FinishedAt = DateTimeOffset.UtcNow;
            job.Summary = "Archive finished. Copies only; source account and original emails are unchanged.";
        }
        // A worker that is no longer registered skips the final save.
        if (_groupWorkers.ContainsKey(job.JobId)) await SaveAsync(job);
        Notify(job); lock (_stateLock) _groupWorkers.Remove(job.JobId);
    }
    /// <summary>
    /// Uses the group's own retry counter with the same backoff as `ScheduleRetry`, but writes the
    /// shared `NextAttemptAt`, which only moves later.
    /// </summary>
    private void ScheduleGroupRetry(JobState job, string reason, TimeSpan? retryAfter = null)
    {
        job.Group.RetryCount = Math.Min(job.Group.RetryCount + 1, 16);
        var delay = retryAfter ?? TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, job.Group.RetryCount - 1)));
        if (job.NextAttemptAt is null || DateTimeOffset.UtcNow + delay > job.NextAttemptAt) job.NextAttemptAt = DateTimeOffset.UtcNow + delay;
        job.Group.Status = "RetryScheduled"; job.Group.Activity = reason + " Next attempt: " + job.NextAttemptAt.Value.ToLocalTime().ToString("T");
    }
    /// <summary>
    /// Production executor. For jobs with both destinations it routes raw reads of source messages
    /// through an encrypted cache, so the group pass can reuse what the mailbox pass fetched. It
    /// then runs one resumable pass. `GroupPhase` decides whether the pass is for the mailbox or
    /// the group; a group-only job always runs the group pass.
    /// </summary>
    private static async Task<GmailArchiveResult> ExecuteProductionAsync(OrganizationProfile org, JobState job, Func<GmailArchiveCheckpoint, Task> checkpoint, IProgress<GmailArchiveProgress> progress, Func<bool> pause, CancellationToken ct)
    {
        var api = new GoogleGmailApiClient();
        var cache = job.GroupTarget.Length > 0 && job.MailboxEnabled ? GmailArchiveMimeCache.For(job.JobId) : null;
        var service = new GmailArchiveService(async (o, user, method, url, scope, body, token) =>
        {
            // Only GET requests with `format=raw` for the source user are cached.
            bool raw = cache is not null && method == HttpMethod.Get && user.Equals(job.Source, StringComparison.OrdinalIgnoreCase) && url.Contains("?format=raw", StringComparison.Ordinal);
            // Takes the segment after "/messages/" and before the query, unescaped. For example,
            // ".../messages/m%2D1?format=raw" gives "m-1".
            string id = raw ? Uri.UnescapeDataString(url.Split("/messages/", 2)[1].Split('?', 2)[0]) : "";
            // A cached copy is returned only when the request passes the connector guard, and it
            // is returned as a successful response.
            if (raw && ConnectorRequestGuard.ValidateGmailApi(o, user, method, url, scope, body) is null && cache!.Read(id) is { } encrypted)
                return (encrypted, new WorkspaceAdminTools.Models.Admin.AdministrativeOperationResult(true, 200, "", "", "Read encrypted archive hand-off cache", "Google API"));
            var response = await api.SendAsync(o, user, method, url, scope, body, token);
            // Successful raw responses are stored for later reuse.
            if (raw && response.Result.Success && response.Json is not null) cache!.Put(id, response.Json);
            return response;
        });
        // The mailbox pass includes pending uncertain IDs and no group target. The group pass has
        // no pending IDs and does include the group target.
        bool mailboxPass = job.MailboxEnabled && !job.GroupPhase;
        return await service.ArchiveResumableAsync(org, job.Source, job.Target, job.Root,
            new GmailArchiveResumeState(job.CompletedMessageIds.ToArray(), mailboxPass ? job.PendingMessageIds.ToArray() : Array.Empty<string>(),
                job.DiscoveredMessageIds.ToArray(), job.DiscoveryPageToken, job.DiscoveryComplete,
                job.Failures.Keys.Where(id => !job.PendingMessageIds.Contains(id)).ToArray(), job.Group,
                mailboxPass ? "" : job.GroupTarget, mailboxPass, job.SelectedLabels, job.DiscoveryLabelIndex, job.LastRecoveryMessageId, new Dictionary<string, int>(job.ConfirmationChecks, StringComparer.Ordinal)),
            async cp =>
            {
                await checkpoint(cp);
                // A message confirmed in the group no longer needs its cached copy.
                if (cp.Destination == "Group" && cp.Success) cache?.Remove(cp.MessageId);
            }, progress, job.GroupPhase || !job.MailboxEnabled ? 1 : 4, ct, pause);
    }
    /// <summary>
    /// Calls the callback synchronously on the reporting thread, unlike `Progress&lt;T&gt;`, which
    /// posts to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<GmailArchiveProgress> report) : IProgress<GmailArchiveProgress>
    {
        public void Report(GmailArchiveProgress value) => report(value);
    }
}

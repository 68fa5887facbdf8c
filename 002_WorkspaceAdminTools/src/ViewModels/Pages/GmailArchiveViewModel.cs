/*
 * Drives a page that sets up, queues, watches and recovers Gmail mailbox archive jobs for the
 * active organization. Form choices are captured into a draft and checked: an optional preview,
 * then preflight and, when conversion is requested, resolution of the source account. The draft is
 * checked again after every await before the job is handed to the shared job manager. The
 * manager's Changed and QueueChanged events come back through OnJobChanged and OnQueueChanged,
 * which move to the UI thread and rebuild the queue rows, progress text and button flags. Each
 * action opens an organization view operation and drops its results once the active organization
 * changes, and OwnsJob keeps jobs of other organizations out of view.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Logging;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailArchiveViewModel : GmailViewModel {
    /// <summary>
    /// Job manager shared with the rest of the app; the parameterless constructor passes
    /// GmailArchiveJobManager.Instance. This view model reads its queues and state and subscribes
    /// to its events, but jobs are created, started and stopped only through its methods.
    /// </summary>
    private readonly GmailArchiveJobManager _jobs;

    /// <summary>
    /// Forced back to false when group transfer is turned off or Detailed mode is turned on. It is
    /// copied into every captured draft.
    /// </summary>
    [ObservableProperty] private bool _convertAfterCompletion;
    /// <summary>
    /// Message count from the last successful preview. HasPreview is reset to false by source,
    /// destination, root, mode and label changes, so an outdated count is hidden.
    /// </summary>
    [ObservableProperty] private long _previewMessageCount;
    [ObservableProperty] private bool _hasPreview;
    /// <summary>
    /// Re-entry guard for preview and scheduling. Its change handler re-evaluates CanUseArchiveForm
    /// and the CanExecute of the three form commands.
    /// </summary>
    [ObservableProperty] private bool _isArchiveFormBusy;
    [ObservableProperty] private int _progressPercent;
    [ObservableProperty] private bool _hasArchiveJob;
    [ObservableProperty] private bool _canResumeArchive;
    [ObservableProperty] private bool _canCancelArchive;
    [ObservableProperty] private bool _canClearArchive;
    [ObservableProperty] private bool _canPauseArchive;
    [ObservableProperty] private bool _canContinueQueue;
    [ObservableProperty] private bool _hasReturningJobs;
    /// <summary>
    /// True while recovery checks or decisions are in flight. It is cleared only when the operation
    /// is still current, or by ResetOrganizationBusyState after an organization switch.
    /// </summary>
    [ObservableProperty] private bool _isRecovering;
    [ObservableProperty] private bool _hasRecoveryReview;
    /// <summary>
    /// Id of the job whose uncertain copies are listed in RecoveryItems. ResumeArchive sets it, and
    /// ApplyRecovery refuses to run while it is null.
    /// </summary>
    private string? _recoveryJobId;
    /// <summary>
    /// Latest job state reported from a background thread. The throttled UI-thread refresh renders
    /// whatever is stored here when its timer fires.
    /// </summary>
    private GmailArchiveJobState? _pendingArchiveRefresh;
    /// <summary>
    /// A 0/1 flag, swapped with Interlocked, so that only one throttled job refresh is scheduled at
    /// a time.
    /// </summary>
    private int _archiveRefreshPosted;

    protected override bool UsesMailboxSelectionScope => false;

    /// <summary>
    /// Proxies the manager's limit, so the setter raises the change notification itself.
    /// OnQueueChanged re-raises it in case the manager's value changed elsewhere.
    /// </summary>
    public int MaximumConcurrentGroups {
        get => _jobs.MaximumConcurrentGroups;
        set {
            _jobs.SetMaximumConcurrentGroups(value);
            OnPropertyChanged(nameof(MaximumConcurrentGroups));
        }
    }

    protected override OrganizationPermission UserSuggestionPermission =>
        OrganizationPermission.GmailProtocolsView;

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail email archive";
    /// <summary>
    /// CanExecute source for the preview, add-to-queue and run-immediately commands.
    /// </summary>
    public bool CanUseArchiveForm => !IsArchiveFormBusy;

    /// <summary>
    /// Snapshots the form into a draft. The target mailbox and group are resolved only when their
    /// toggle is on and are otherwise empty. The root is trimmed of whitespace and then of slashes,
    /// so " /Archive/team/ " becomes "Archive/team". In Detailed mode SelectedArchiveLabels can
    /// throw from here.
    /// </summary>
    private GmailArchiveDraft CaptureArchiveDraft() {
        return new GmailArchiveDraft(
            ResolveUserEmail(),
            TransferToMailbox ? ResolveUserEmail(TargetMailbox) : "",
            (ArchiveRoot ?? "").Trim().Trim('/'),
            TransferToMailbox,
            TransferToGroup ? ResolveUserEmail(TargetGroup) : "",
            SelectedArchiveLabels().ToArray(),
            ConvertAfterCompletion);
    }

    /// <summary>
    /// Compares a draft taken before async checks with a fresh capture. It throws if the user
    /// edited the form during the awaits, so results or jobs are never based on choices that are no
    /// longer on screen.
    /// </summary>
    private void EnsureArchiveDraftUnchanged(GmailArchiveDraft draft) {
        if (!draft.Matches(CaptureArchiveDraft()))
            throw new InvalidOperationException("The archive choices changed during checks. Review them and try again.");
    }

    public GmailArchiveViewModel() : this(GmailArchiveJobManager.Instance) {
    }

    /// <summary>
    /// Fixed options offered for MaximumConcurrentGroups.
    /// </summary>
    public IReadOnlyList<int> GroupConcurrencyChoices { get; } = [1, 2, 3, 4];

    readonly GmailArchiveService _archive = new();

    readonly GmailArchivePreflightService _preflight = new();
    public ObservableCollection<GmailArchiveLabel> PreviewLabels { get; } = [];
    public ObservableCollection<string> ArchiveMailboxSuggestions { get; } = [];

    [ObservableProperty] string _targetMailbox = "";
    [ObservableProperty] string _archiveRoot = "";
    [ObservableProperty] string _archiveStatus = "Choose the source and destination, then add to queue. Quick checks run automatically; preview is optional.";
    [ObservableProperty] private bool _showArchivePageStatus = true;
    [ObservableProperty] string _queueStatus = "";
    /// <summary>
    /// QueuedJobs and ReturningJobs are rebuilt by OnQueueChanged only when their job signatures
    /// differ from the manager's view.
    /// </summary>
    public ObservableCollection<GmailArchiveQueueRow> QueuedJobs { get; } = [];
    public ObservableCollection<GmailArchiveQueueRow> ReturningJobs { get; } = [];
    [ObservableProperty] private string _resumeArchiveText = "Recover / Resume";
    [ObservableProperty] private string _archiveJobContext = "";

    /// <summary>
    /// One row per uncertain copy of the recovering job. Each row's DecisionIndex must be 1 or 2
    /// before ApplyRecovery proceeds.
    /// </summary>
    public ObservableCollection<GmailArchiveRecoveryRow> RecoveryItems { get; } = [];
    [ObservableProperty] private string _archiveJobStatus = "";
    /// <summary>
    /// Delays off-thread job refreshes by 500 ms, so a burst of manager events collapses into one
    /// render of the newest state.
    /// </summary>
    readonly DispatcherTimer _archiveRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Key "JobId|summary" of the last pause shown, so the same pause reason opens the permission
    /// popup only once.
    /// </summary>
    string _lastArchivePauseNotice = "";
    /// <summary>
    /// Subscribes to manager and organization events. If the manager's current job belongs to the
    /// active organization, the form is refilled from that job and rendered. The queue view is then
    /// built for the active organization.
    /// </summary>
    internal GmailArchiveViewModel(GmailArchiveJobManager jobs) {
        _jobs = jobs;
        _jobs.Changed += OnJobChanged;
        _jobs.QueueChanged += OnQueueChanged;
        // Any organization switch re-runs the queue refresh, which hides jobs of the previous
        // organization.
        OrganizationContextService.Instance.ContextChanged += (_, _) => OnQueueChanged();
        var current = _jobs.Current;
        if (current is not null && OwnsJob(current)) {
            TargetMailbox = current.Target;
            UserEmail = current.Source;
            ArchiveRoot = current.Root;
            OnJobChanged(current);
        }
        OnQueueChanged();
    }
    /// <summary>
    /// Default archive folder: the text before the first '@', trimmed. Input without '@' is
    /// returned whole and trimmed.
    /// </summary>
    internal static string DefaultArchiveRoot(string email) => email.Split('@', 2)[0].Trim();
    /// <summary>
    /// A new source invalidates the preview and any loaded labels. The archive root is overwritten
    /// with the default only when the resolved value looks like an email address.
    /// </summary>
    protected override void OnUserChanged(string value) {
        HasPreview = false;
        ResetSourceLabelSelection();
        EnsureArchiveMailboxSuggestions();
        if (!string.IsNullOrWhiteSpace(value)) {
            string resolved = ResolveUserEmail(value);
            if (LooksLikeEmailAddress(resolved))
                ArchiveRoot = DefaultArchiveRoot(resolved);
        }
    }

    /// <summary>
    /// Fills the TO-mailbox suggestion list when it is empty.
    /// </summary>
    public void EnsureArchiveMailboxSuggestions() {
        // Only seeds an empty list. Filtering while typing is handled by OnTargetMailboxChanged.
        if (ArchiveMailboxSuggestions.Count == 0) FilterUserSuggestions(TargetMailbox, ArchiveMailboxSuggestions);
    }

    /// <summary>
    /// Compares the job with the active organization's id, which is null when none is selected.
    /// </summary>
    bool OwnsJob(GmailArchiveJobState job) => GmailArchiveOrganizationView.BelongsTo(OrganizationContextService.Instance.Current.ActiveOrganization?.Id, job);
    /// <summary>
    /// Guards queue row callbacks: the id must be in the queued or returning lists and belong to
    /// the active organization.
    /// </summary>
    bool OwnsScheduledJob(string id) => _jobs.QueuedJobs.Concat(_jobs.ReturningJobs).Any(job => job.JobId == id && OwnsJob(job));

    /// <summary>
    /// Renders the manager's current job into the single-job panel. Calls from other threads store
    /// the state and return; the UI thread renders it after the throttle delay.
    /// </summary>
    void OnJobChanged(GmailArchiveJobState j) {
        if (!Dispatcher.UIThread.CheckAccess()) {
            _pendingArchiveRefresh = j;
            // Exchange returns the previous value, so only the caller that flips 0 to 1 posts.
            // Later calls only replace _pendingArchiveRefresh.
            if (Interlocked.Exchange(ref _archiveRefreshPosted, 1) == 0) Dispatcher.UIThread.Post(() => {
                EventHandler tick = null!;
                // The handler removes itself and resets the flag before rendering, so the next
                // background change can schedule a new tick.
                tick = (_, _) => { _archiveRefreshTimer.Stop(); _archiveRefreshTimer.Tick -= tick; Interlocked.Exchange(ref _archiveRefreshPosted, 0); if (_pendingArchiveRefresh is { } pending) OnJobChanged(pending); };
                _archiveRefreshTimer.Tick += tick;
                _archiveRefreshTimer.Start();
            });
            return;
        }
        // Runs before the ownership check, so the paused flag and parallel group rows update for
        // every job change, not only the current job's.
        ShowResumeArchives = _jobs.QueuePaused;
        UpdateParallelGroups();
        // Events for jobs other than the current one, or for jobs of another organization, stop
        // here.
        if (_jobs.Current?.JobId != j.JobId || !OwnsJob(j)) return;
        if (!BeginOrganizationViewOperation().IsCurrent) {
            return;
        }
        HasArchiveJob = true;
        // Resume is offered only while nothing is running. It also needs either a recoverable
        // status or a job still queued behind a paused queue.
        CanResumeArchive = !_jobs.IsRunning && (WorkspaceAdminTools.Services.Admin.GmailArchiveJobActions.CanRecover(j.Status) || (_jobs.QueuePaused && j.Status == "Queued"));
        CanPauseArchive = (_jobs.IsRunning || j.Status == "Queued") && !_jobs.QueuePaused;
        CanCancelArchive = WorkspaceAdminTools.Services.Admin.GmailArchiveJobActions.CanCancel(j.Status) || j.Status == "Pausing";
        CanClearArchive = WorkspaceAdminTools.Services.Admin.GmailArchiveJobActions.CanClear(j.Status);
        // Pending message ids mean some copies are uncertain, so the button leads into recovery
        // review.
        ResumeArchiveText = j.PendingMessageIds.Count > 0 ? "Recover / Resume" : "Resume archive";
        // For example, 3 labels with both destinations give "3 selected labels · SRC → TGT · ROOT
        // + GROUP". Empty destination parts are dropped before joining.
        ArchiveJobContext = (j.SelectedLabels.Count == 0 ? "All mail · " : $"{j.SelectedLabels.Count} selected labels · ")
            + j.Source + " → " + string.Join(" + ", new[]
            {
                j.MailboxEnabled ? j.Target + " · " + j.Root : "",
                j.GroupTarget
            }.Where(v => v.Length > 0));
        // Once the job runs again, the recovery review and pause key are cleared, so a later pause
        // with the same text alerts again.
        if (j.Status is "Running" or "GroupImporting") {
            _lastArchivePauseNotice = "";
            HasRecoveryReview = false;
            RecoveryItems.Clear();
        }
        UpdateDestinationProgress(j);
        // When the group import is the part that paused, its activity text explains the pause
        // better than the job summary.
        string summary = j.Group.Status == "Paused" && !string.IsNullOrWhiteSpace(j.Group.Activity)
            ? j.Group.Activity : j.Summary;
        if (j.Status == "Paused" && !string.IsNullOrWhiteSpace(summary)) {
            string notificationKey = j.JobId + "|" + summary;
            if (_lastArchivePauseNotice != notificationKey) {
                _lastArchivePauseNotice = notificationKey;
                // The summary is wrapped in a paused exception so the shared permission-help
                // mapping can recognise it. A popup follows only when help is found and none is
                // already open.
                var help = WorkspaceAdminTools.Services.Admin.GmailArchivePermissionHelp.From(
                    new WorkspaceAdminTools.Services.Admin.GmailArchivePausedException(summary, false));
                if (help is not null) {
                    ArchiveStatus = "Archive paused: " + help.Summary;
                    ShowArchivePageStatus = true;
                    // Reuses the help text but replaces the sentence about running archives,
                    // because in this case the archive itself is paused.
                    var pausedGuidance = help with {
                        Summary = "Archive paused: " + help.Summary,
                        Steps = help.Steps.Replace(
                            "Your running archives have not been paused or cancelled by this message.",
                            "This archive is paused. Confirmed copies and recovery checkpoints are saved. Fix the access issue, then resume.")
                    };
                    if (!_permissionPopupVisible) _ = ShowPermissionPopupAsync(pausedGuidance);
                }
            }
        }
        // Mailbox progress is floored, so 99.6 shows as 99 until the job truly reaches 100.
        // Group-only progress is rounded: 333 of 1000 gives 33, and a Total of 0 gives 0.
        ProgressPercent = j.MailboxEnabled
            ? (int)Math.Floor(WorkspaceAdminTools.Services.Admin.GmailArchiveJobMetrics.MailboxPercent(j))
            : j.Total == 0 ? 0 : (int)Math.Round(
                (double)j.Group.ProcessedCount * 100 / j.Total);
        // A job waiting in a paused queue shows "Paused" instead of "Queued". Running jobs are
        // split by whether the summary reports checking uncertain copies.
        ArchiveJobStatus = _jobs.QueuePaused && j.Status == "Queued" ? "Paused" : j.Status switch {
            "Running" when !j.Summary.StartsWith("Checking uncertain", StringComparison.Ordinal) => "Copying email",
            "Running" => "Verifying uncertain copies",
            "GroupImporting" => "Importing group history",
            "RetryScheduled" => "Automatic retry scheduled",
            _ => j.Status
        };
        // Jobs with checkpoint version 0 and a known total replace the status with a warning to
        // reconcile the destination before any retry.
        if (j.CheckpointVersion == 0 && j.Total > 0)
            ArchiveJobStatus = j.Status + " — " + j.Summary +
                " This older job has no saved message checkpoints; reconcile the destination before retrying.";
    }
    /// <summary>
    /// Read-only count preview. Group destinations first check the migration scope and the group
    /// itself. After the await, the draft is compared again so a preview for changed choices is not
    /// shown, and errors surface only while the operation is current.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseArchiveForm))]
    private async Task PreviewArchive() {
        if (IsArchiveFormBusy) return;
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null) { ShowQueueError(new InvalidOperationException("Select an organization first.")); return; }
        IsArchiveFormBusy = true;
        ShowArchivePageStatus = true;
        ArchiveStatus = "Preparing optional message-count preview…";
        try {
            operation.ThrowIfStale();
            var draft = CaptureArchiveDraft();
            draft.Validate(org);
            HasPreview = false;
            if (draft.GroupTarget.Length > 0) {
                await operation.Await(CheckGroupArchiveDelegationAsync(org));
                await operation.Await(_archiveGroups.VerifyArchiveGroupAsync(org, draft.GroupTarget));
            }
            var preview = await operation.Await(_archive.PreviewAsync(org, draft.Source, draft.Root,
                selectedLabels: draft.SelectedLabels));
            EnsureArchiveDraftUnchanged(draft);
            PreviewLabels.Clear();
            foreach (var label in preview.Labels) PreviewLabels.Add(label);
            PreviewMessageCount = preview.MessageCount;
            HasPreview = true;
            ArchiveStatus = $"Preview ready: {preview.MessageCount:N0} messages and " +
                $"{preview.Labels.Count:N0} mapped labels. No changes have been made.";
        }
        catch (StaleOrganizationViewException) { }
        catch (Exception ex) { if (operation.IsCurrent) ShowQueueError(new InvalidOperationException("Preview failed: " + ex.Message)); }
        finally { IsArchiveFormBusy = false; }
    }
    /// <summary>
    /// Raised after a job is enqueued and before it is started or prioritised.
    /// </summary>
    public event Action? ArchiveQueued;

    /// <summary>
    /// Rebuilds the queue view for the active organization. Off-thread calls post one UI refresh,
    /// with a flag merging repeated posts but without the timer used for job changes.
    /// </summary>
    void OnQueueChanged() {
        if (!Dispatcher.UIThread.CheckAccess()) {
            if (Interlocked.Exchange(ref _queueRefreshPosted, 1) == 0) Dispatcher.UIThread.Post(() => {
                Interlocked.Exchange(ref _queueRefreshPosted, 0);
                OnQueueChanged();
            });
            return;
        }
        // A stale view hides the job panel and leaves the rows as they are.
        if (!BeginOrganizationViewOperation().IsCurrent) {
            HasArchiveJob = false;
            return;
        }
        var view = GmailArchiveOrganizationView.Create(OrganizationContextService.Instance.Current.ActiveOrganization?.Id,
            _jobs.Current, _jobs.QueuedJobs, _jobs.ReturningJobs);
        var queued = view.Queued;
        OnPropertyChanged(nameof(MaximumConcurrentGroups));
        // Archiving to a group is offered only for organizations using the Google API connector.
        CanArchiveToGroup = OrganizationContextService.Instance.Current.ActiveOrganization?.ConnectorType ==
            WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi;
        ShowResumeArchives = _jobs.QueuePaused;
        UpdateParallelGroups();
        RequestHistoryRefresh();
        // Rows are compared by signature and replaced only when the sequence differs, so unchanged
        // lists are not cleared on every manager event.
        bool queueChanged = !QueuedJobs.Select(row => row.Signature).SequenceEqual(queued.Select(GmailArchiveQueueRow.SignatureFor));
        bool returningChanged = !ReturningJobs.Select(row => row.Signature).SequenceEqual(view.Returning.Select(GmailArchiveQueueRow.SignatureFor));
        if (queueChanged) QueuedJobs.Clear();
        if (returningChanged) ReturningJobs.Clear();
        if (queueChanged)
            for (int i = 0; i < queued.Length; i++) QueuedJobs.Add(new(queued[i], i, queued.Length, true, QueueMove, QueueRemove, QueueRunNow));
        if (returningChanged)
            foreach (var job in view.Returning) ReturningJobs.Add(new(job, 0, 0, false, QueueMove, QueueRemove, QueueRunNow));
        HasReturningJobs = ReturningJobs.Count > 0;
        // Continue is offered when the manager is idle, there is queued, returning or active group
        // work, and the current job is not waiting for recovery.
        CanContinueQueue = !_jobs.IsRunning && (QueuedJobs.Count + ReturningJobs.Count + ParallelGroups.Count(v => v.IsActive)) > 0 &&
            (_jobs.Current is null || !WorkspaceAdminTools.Services.Admin.GmailArchiveJobActions.CanRecover(_jobs.Current.Status));
        // The manager's own message is shown only when the current job belongs to this
        // organization; otherwise counts and the queue mode are shown.
        QueueStatus = _jobs.Current is not null && OwnsJob(_jobs.Current) && !string.IsNullOrEmpty(_jobs.QueueMessage)
            ? _jobs.QueueMessage
            : $"{QueuedJobs.Count} queued · {ReturningJobs.Count} priority / returning · {(_jobs.QueuePaused ? "Paused" : "Automatic processing on")}. Confirmed messages are skipped; uncertain messages get two checks before recopying.";
        HasArchiveJob = _jobs.Current is not null && OwnsJob(_jobs.Current);
        // With no owned current job, all job action flags and texts are cleared instead of
        // rendering.
        if (_jobs.Current is not null && OwnsJob(_jobs.Current))
            OnJobChanged(_jobs.Current);
        else {
            CanResumeArchive = CanCancelArchive = CanClearArchive = CanPauseArchive = false;
            ArchiveJobContext = ArchiveJobStatus = "";
            ShowArchivePageStatus = true;
        }
    }
    /// <summary>
    /// Moves a queued row by the given direction. Manager errors go to the status line and
    /// permission popup.
    /// </summary>
    private void QueueMove(string id, int direction) {
        if (!OwnsScheduledJob(id) || !BeginOrganizationViewOperation().IsCurrent) return;
        try { _jobs.MoveQueued(id, direction); } catch (Exception ex) { ShowQueueError(ex); }
    }
    /// <summary>
    /// Cancels a waiting or returning job after confirmation. The inner catch reports manager
    /// errors, while organization staleness falls through to the outer catch and is ignored.
    /// </summary>
    private async Task QueueRemove(string id) {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            if (!OwnsScheduledJob(id)) return;
            if (!await operation.Await(WorkspaceAdminTools.Services.DialogService.ConfirmAsync("Cancel this saved archive?",
            "Cancel this waiting or returning job. Messages already copied and its saved checkpoints will be retained. The active archive will keep running.",
            "Cancel job"))) return;
            try {
                var org = OrganizationContextService.Instance.Current.ActiveOrganization;
                if (org is not null) _jobs.CancelScheduled(org, id);
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException) { ShowQueueError(ex); }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Asks the manager to pause the active job and run this one first, after confirmation.
    /// Ownership is checked before the dialog opens.
    /// </summary>
    private async Task QueueRunNow(string id) {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            if (!OwnsScheduledJob(id)) return;
            var org = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (org is null) return;
            if (!await operation.Await(WorkspaceAdminTools.Services.DialogService.ConfirmAsync("Run this archive immediately?",
            "Finish in-flight copies and pause the current archive, run this job, then automatically return to the interrupted job and the remaining queue.",
            "Run immediately"))) return;
            try { _jobs.RunImmediately(org, id); } catch (Exception ex) when (ex is not StaleOrganizationViewException) { ShowQueueError(ex); }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Maps the exception to permission help when it can. The status shows the help summary or the
    /// raw message, and the popup opens only if help exists and none is open.
    /// </summary>
    private void ShowQueueError(Exception ex) { var h = WorkspaceAdminTools.Services.Admin.GmailArchivePermissionHelp.From(ex); ArchiveStatus = h?.Summary ?? ex.Message; ShowArchivePageStatus = true; if (h is not null && !_permissionPopupVisible) _ = ShowPermissionPopupAsync(h); }
    /// <summary>
    /// Stops a second permission popup while one is shown. ShowPermissionPopupAsync holds it true
    /// for the dialog's lifetime.
    /// </summary>
    private bool _permissionPopupVisible;

    /// <summary>
    /// Callers discard this task, so display failures are logged here instead of being rethrown.
    /// </summary>
    private async Task ShowPermissionPopupAsync(WorkspaceAdminTools.Services.Admin.GmailArchivePermissionHelp help) {
        _permissionPopupVisible = true;
        try { await WorkspaceAdminTools.Services.DialogService.ShowArchivePermissionErrorAsync(help, OrganizationContextService.Instance.Current.ActiveOrganization); }
        catch (Exception ex) { ApplicationLog.Error("Archive permission help could not be shown.", ex); }
        finally { _permissionPopupVisible = false; }
    }
    /// <summary>
    /// Pauses the manager, but only for a current job owned by the active organization and a
    /// current view.
    /// </summary>
    [RelayCommand]
    private void PauseArchive() {
        var j = _jobs.Current;
        if (j is null || !OwnsJob(j)) return;
        var operation = BeginOrganizationViewOperation();
        if (!operation.IsCurrent) return;
        try { _jobs.Pause(); } catch (Exception ex) { ShowQueueError(ex); }
    }
    [ObservableProperty] private bool _transferToGroup;
    [ObservableProperty] private bool _canArchiveToGroup;

    [ObservableProperty] private bool _hasMailboxProgress;
    [ObservableProperty] private bool _hasGroupProgress;
    [ObservableProperty] private bool _canTestGroupHistory;
    [ObservableProperty] private string _mailboxDestination = "";
    [ObservableProperty] private string _groupDestination = "";
    [ObservableProperty] private string _mailboxProgressText = "";
    [ObservableProperty] private string _groupProgressText = "";
    [ObservableProperty] private string _archiveActivity = "";
    [ObservableProperty] private double _mailboxPercent;
    [ObservableProperty] private double _groupPercent;
    [ObservableProperty] private bool _hasParallelGroups;
    public ObservableCollection<string> GroupSuggestions { get; } = [];
    public ObservableCollection<ArchiveGroupRunRow> ParallelGroups { get; } = [];
    private readonly GroupAdminService _archiveGroups = new();
    /// <summary>
    /// Every group of the organization as "Name | Email". GroupSuggestions is filtered from this
    /// list as the user types.
    /// </summary>
    private readonly List<string> _allArchiveGroups = [];

    [ObservableProperty] private bool _transferToMailbox = true;

    [ObservableProperty] private bool _showResumeArchives;
    /// <summary>
    /// Off-thread queue refresh flag used with Interlocked in OnQueueChanged.
    /// </summary>
    int _queueRefreshPosted;
    [ObservableProperty] private string _targetGroup = "";
    /// <summary>
    /// Queues the job behind the active work. ScheduleArchive does the checks and the outer
    /// operation ignores organization staleness.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseArchiveForm))]
    private async Task StartArchive() {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            await operation.Await(ScheduleArchive(false));
        } catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Same as StartArchive but asks the manager to run the new job before the active one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseArchiveForm))]
    private async Task RunImmediately() {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            await operation.Await(ScheduleArchive(true));
        } catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Order matters: validate the draft, pre-check the queue, and run preflight, which returns the
    /// group id. For conversion, check permissions and resolve the source account id. After the
    /// awaits, the draft and queue are validated again because either may have changed. Then
    /// confirm, check the draft once more, and enqueue.
    /// </summary>
    private async Task ScheduleArchive(bool immediately) {
        if (IsArchiveFormBusy) return;
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null) { ShowQueueError(new InvalidOperationException("Select an organization first.")); return; }
        IsArchiveFormBusy = true;
        ShowArchivePageStatus = true;
        ArchiveStatus = "Checking mailbox access, destination permissions and saved jobs…";
        try {
            operation.ThrowIfStale();
            var draft = CaptureArchiveDraft();
            draft.Validate(org);
            _jobs.ValidateEnqueue(org, draft.Source, draft.Target, draft.Root, draft.MailboxEnabled, draft.GroupTarget, draft.SelectedLabels);
            var groupId = await operation.Await(_preflight.CheckAsync(org, draft));
            string sourceDirectoryId = "";
            // Conversion needs its permissions and the source account's directory id settled
            // before queueing, because the id is stored with the job.
            if (draft.ConvertAfterCompletion) {
                GmailArchiveJobManager.RequireConversionPermissions(org);
                sourceDirectoryId = await operation.Await(new GmailArchiveConversion().ResolveSourceAsync(org, draft.Source, DateTimeOffset.UtcNow));
            }
            EnsureArchiveDraftUnchanged(draft);
            _jobs.ValidateEnqueue(org, draft.Source, draft.Target, draft.Root, draft.MailboxEnabled, draft.GroupTarget, draft.SelectedLabels);
            ArchiveStatus = "Quick checks passed. Review the archive before adding it.";
            // Builds the confirmation text. For a mailbox-only, all-mail job without conversion it
            // reads "Copy S to T under R. Copy all mail. This does not delete…" followed by the
            // queue sentence.
            string action = "Copy " + draft.Source + " to " +
                (draft.MailboxEnabled ? draft.Target + " under " + draft.Root : "") +
                (draft.MailboxEnabled && draft.GroupTarget.Length > 0 ? " and " : "") +
                (draft.GroupTarget.Length > 0 ? "the private conversation history of " + draft.GroupTarget : "") +
                (draft.SelectedLabels.Count == 0 ? ". Copy all mail. " : ". Copy only messages in the selected labels (including checked nested children). ") +
                (draft.ConvertAfterCompletion
                    ? "After every selected destination finishes with no errors, delete the source Google user (including its original data) and make its email the group primary address. New or unconfirmed messages block automatic deletion. "
                    : "This does not delete the user account or any original email. ") +
                (immediately
                    ? "Pause the current job after in-flight copies finish, run this archive, then return to the interrupted job and queue."
                    : "Add this job to the queue. The active archive keeps running. Approved Google API jobs resume after restart.");
            if (!await operation.Await(WorkspaceAdminTools.Services.DialogService.ConfirmHighImpactAsync(
                immediately ? "Run archive immediately?" : "Add archive to queue?", org.DisplayName,
                draft.Source, action, immediately ? "Run immediately" : "Add to queue", "Quick access and configuration checks passed. No test messages were copied. Progress and queue order are saved locally. Google permissions, storage or quotas can still change before or during the run."))) {
            // Declining the confirmation leaves the queue and the active archive unchanged.
            ArchiveStatus = "Nothing queued. The active archive was not changed.";
            return;
        }
            EnsureArchiveDraftUnchanged(draft);
            var job = _jobs.Enqueue(org, draft.Source, draft.Target, draft.Root, draft.MailboxEnabled, draft.GroupTarget, groupId, draft.SelectedLabels, draft.ConvertAfterCompletion, sourceDirectoryId);
            HasPreview = false;
            PreviewLabels.Clear();
            ArchiveQueued?.Invoke();
            // A non-priority job starts the manager only when it is idle and has no current job,
            // or a current job that could be cleared.
            if (immediately) _jobs.RunImmediately(org, job.JobId);
            else if (!_jobs.IsRunning && (_jobs.Current is null || GmailArchiveJobActions.CanClear(_jobs.Current.Status))) _jobs.Start(org);
            ArchiveStatus = immediately
                ? "Priority job requested. The interrupted job will return automatically."
                : "Archive added to the saved queue.";
        } catch (StaleOrganizationViewException) { }
        catch (Exception ex) { if (operation.IsCurrent) ShowQueueError(ex); }
        finally { IsArchiveFormBusy = false; }
    }

    /// <summary>
    /// If the current job is recoverable and has pending message ids, uncertain copies are loaded
    /// for review; otherwise the manager is simply started. For Google API organizations that
    /// review happens only in the CompletedWithFailures state.
    /// </summary>
    [RelayCommand]
    private async Task ResumeArchive() {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            var j = _jobs.Current;
            // A missing current job is allowed and leads straight to Start. Only a job of another
            // organization stops here.
            if (j is not null && !OwnsJob(j)) return;
            var org = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (org is null) return;
            try {
                IsRecovering = true;
                RecoveryItems.Clear();
                HasRecoveryReview = false;
                if (_jobs.Current is { } failedCopy && GmailArchiveJobActions.CanRecover(failedCopy.Status) &&
                    failedCopy.PendingMessageIds.Count > 0 && (org.ConnectorType != ConnectorType.GoogleApi ||
                    failedCopy.Status == "CompletedWithFailures")) {
                    _recoveryJobId = failedCopy.JobId;
                    foreach (var item in await operation.Await(_jobs.CheckRecoveryAsync(org)))
                        RecoveryItems.Add(new(item));
                    HasRecoveryReview = true;
                    ArchiveStatus = "Review each uncertain copy below. Nothing has been retried or removed.";
                    ShowArchivePageStatus = true;
                } else {
                    _jobs.Start(org);
                }
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException) {
                ArchiveStatus = "Recovery could not finish: " + ex.Message;
                ShowArchivePageStatus = true;
            }
            finally {
                if (operation.IsCurrent)
                    IsRecovering = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Sends the user's recovery choices and restarts the manager. Every row needs decision 1
    /// (already copied) or 2 (retry), and an empty list is rejected.
    /// </summary>
    [RelayCommand]
    private async Task ApplyRecovery() {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            var org = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (org is null || _recoveryJobId is null) return;
            if (RecoveryItems.Count == 0 || RecoveryItems.Any(row => row.DecisionIndex is not 1 and not 2)) {
                ArchiveStatus = "Choose a decision for every uncertain copy before resuming.";
                ShowArchivePageStatus = true;
                return;
            }
            // With five rows, three set to 1 and two set to 2, the dialog states 3 already copied
            // and 2 to retry.
            int alreadyCopied = RecoveryItems.Count(row => row.DecisionIndex == 1);
            int retryMessages = RecoveryItems.Count(row => row.DecisionIndex == 2);
            if (!await operation.Await(WorkspaceAdminTools.Services.DialogService.ConfirmAsync("Apply recovery decisions?",
                $"Mark {alreadyCopied} message(s) already copied and allow {retryMessages} message(s) to retry. " +
                "Only choose Retry after checking that the message is missing from the destination archive; retrying an existing copy can duplicate it. " +
                "All other confirmed copies will be skipped.", "Apply and resume"))) return;
            try {
                IsRecovering = true;
                // The map sends true for copied and false for retry. A repeated MessageId makes
                // ToDictionary throw, which the catch reports as a failed recovery.
                await operation.Await(_jobs.ApplyRecoveryAsync(org!, _recoveryJobId,
                    RecoveryItems.ToDictionary(row => row.MessageId, row => row.DecisionIndex == 1)));
                HasRecoveryReview = false;
                RecoveryItems.Clear();
                _jobs.Start(org!);
            }
            catch (Exception ex) when (ex is not StaleOrganizationViewException) {
                ArchiveStatus = "Recovery could not finish: " + ex.Message;
                ShowArchivePageStatus = true;
            }
            finally {
                if (operation.IsCurrent)
                    IsRecovering = false;
            }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Stops the current job after confirmation. Copied messages and the checkpoint stay until
    /// ClearArchive, and the recovery review is dropped.
    /// </summary>
    [RelayCommand]
    private async Task CancelArchive() {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            var current = _jobs.Current;
            if (current is not null && !OwnsJob(current))
                return;
            // The flag computed in OnJobChanged is rechecked here because the command itself has
            // no CanExecute.
            if (!CanCancelArchive)
                return;
            if (!await operation.Await(WorkspaceAdminTools.Services.DialogService.ConfirmAsync(
                "Cancel archive job?",
                "Stop this job and keep all messages already copied. " +
                "The checkpoint will remain until you choose Clear job. No archived emails will be deleted.",
                "Cancel job")))
                return;
            _jobs.Cancel();
            HasRecoveryReview = false;
            RecoveryItems.Clear();
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Removes the current job's local tracking and checkpoint after confirmation, then resets the
    /// panel. Copied mail is not touched.
    /// </summary>
    [RelayCommand]
    private async Task ClearArchive() {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            var current = _jobs.Current;
            if (current is not null && !OwnsJob(current))
                return;
            if (!CanClearArchive)
                return;
            if (!await operation.Await(WorkspaceAdminTools.Services.DialogService.ConfirmAsync(
                "Clear archive job?",
                "Remove this job’s local tracking and recovery checkpoint. All emails already copied to the archive remain untouched. This job will no longer be available to resume.",
                "Clear job")))
                return;
            try {
                _jobs.Clear();
                HasArchiveJob = false;
                HasRecoveryReview = false;
                RecoveryItems.Clear();
                HasPreview = false;
                ArchiveStatus = "Job cleared. Archived emails were left untouched.";
                ShowArchivePageStatus = true;
            } catch (Exception ex) when (ex is not StaleOrganizationViewException) {
                ArchiveStatus = ex.Message;
                ShowArchivePageStatus = true;
            }
        }
        catch (StaleOrganizationViewException) { }
    }
    /// <summary>
    /// Passes a getter for the current text so the queued filter can use the latest value, not the
    /// one typed when it was queued.
    /// </summary>
    partial void OnTargetMailboxChanged(string value) {
        HasPreview = false;
        QueueUserSuggestionFilter(value, ArchiveMailboxSuggestions, () => TargetMailbox);
    }
    partial void OnArchiveRootChanged(string value) { HasPreview = false; }
    /// <summary>
    /// Keeps the command buttons in step with the busy flag, since CanUseArchiveForm is computed.
    /// </summary>
    partial void OnIsArchiveFormBusyChanged(bool value) {
        OnPropertyChanged(nameof(CanUseArchiveForm));
        PreviewArchiveCommand.NotifyCanExecuteChanged();
        StartArchiveCommand.NotifyCanExecuteChanged();
        RunImmediatelyCommand.NotifyCanExecuteChanged();
    }
    partial void OnTransferToMailboxChanged(bool value) { HasPreview = false; }
    /// <summary>
    /// Turning group transfer off also turns conversion off. Turning it on loads the group list in
    /// the background.
    /// </summary>
    partial void OnTransferToGroupChanged(bool value) {
        HasPreview = false;
        if (!value) ConvertAfterCompletion = false;
        if (value) _ = LoadArchiveGroupsAsync();
    }
    /// <summary>
    /// Filtering runs through the shared suggestion filter. Its results are posted to the UI thread
    /// wrapped in GuardOrganizationCallback.
    /// </summary>
    partial void OnTargetGroupChanged(string value) {
        HasPreview = false;
        ArchiveGroupSuggestionFilter.Queue(
            value,
            GroupSuggestions,
            () => TargetGroup,
            () => _allArchiveGroups,
            action => Dispatcher.UIThread.Post(GuardOrganizationCallback(action)));
    }
    private void FilterArchiveGroups() => ArchiveGroupSuggestionFilter.Refresh(TargetGroup, GroupSuggestions, _allArchiveGroups);
    /// <summary>
    /// Drops the cached directory data for the active organization so the next load fetches groups
    /// again.
    /// </summary>
    [RelayCommand]
    private async Task RefreshArchiveGroups() {
        var value = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (value is not null)
            GroupAdminService.InvalidateDirectoryCache(value.Id);
        await LoadArchiveGroupsAsync();
    }
    /// <summary>
    /// Loads groups only while group transfer is on. A failed result is turned into an exception so
    /// the same catch reports it.
    /// </summary>
    private async Task LoadArchiveGroupsAsync() {
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org == null || !TransferToGroup) return;
        try {
            var (groups, result) = await operation.Await(
                _archiveGroups.ListGroupsAsync(org, OrganizationPermission.GroupsView));
            if (!result.Success) throw new InvalidOperationException(result.StandardError);
            _allArchiveGroups.Clear();
            _allArchiveGroups.AddRange(groups.Select(g => g.Name + " | " + g.Email));
            FilterArchiveGroups();
        } catch (StaleOrganizationViewException) {
            return;
        } catch (Exception ex) {
            ArchiveStatus = "Groups could not be loaded. " + ex.Message;
            ShowArchivePageStatus = true;
        }
    }
    /// <summary>
    /// Opens a dialog to create a group named after the selected source employee. The owner field
    /// gets user suggestions through a temporary collection. On success, group transfer is turned
    /// on, groups are reloaded, and the new group is added if the listing lacks it before being
    /// selected.
    /// </summary>
    [RelayCommand]
    private async Task CreateArchiveGroup() {
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null) return;
        var employee = ResolveUserEmail();
        if (!LooksLikeEmailAddress(employee)) {
            ShowQueueError(new InvalidOperationException("Select the source employee first."));
            return;
        }
        var (firstName, lastName, _) = ResolveArchiveEmployeeName(employee);
        try {
            var request = new ArchiveGroupCreationViewModel(org, firstName, lastName,
                value => {
                    var suggestions = new ObservableCollection<string>();
                    FilterUserSuggestions(value, suggestions);
                    return suggestions.ToArray();
                });
            var created = await operation.Await(DialogService.CreateArchiveGroupAsync(request));
            if (created is null || !created.Ready) return;
            // Setting this also starts a background load through OnTransferToGroupChanged, before
            // the awaited load below.
            TransferToGroup = true;
            await operation.Await(LoadArchiveGroupsAsync());
            var displayed = created.Request.Name + " | " + created.Request.Email;
            if (!_allArchiveGroups.Contains(displayed)) _allArchiveGroups.Add(displayed);
            TargetGroup = displayed;
            FilterArchiveGroups();
            ArchiveStatus = "✓ Google Group created: " + created.Request.Email +
                ". Owner: " + created.Request.Owner + ". Ready for copying.";
            ShowArchivePageStatus = true;
        } catch (StaleOrganizationViewException) {
            return;
        } catch (Exception ex) { ShowQueueError(ex); }
    }
    /// <summary>
    /// Checks that the directory service account can use the Groups Migration scope on behalf of
    /// the organization's administrator, and throws setup guidance if not.
    /// </summary>
    private async Task CheckGroupArchiveDelegationAsync(OrganizationProfile org) {
        var client = new GoogleApiProbeClient();
        var result = await client.CheckAuthorizationAsync(org, "groups-migration",
            org.GoogleApi.AdministratorEmail, "https://www.googleapis.com/auth/apps.groups.migration");
        if (!result.Success)
            throw new InvalidOperationException("Group archive authorization is not ready. Open Organization → API setup / scopes. Enable Groups Migration API and authorize apps.groups.migration on the Directory service account. " + result.Message);
    }
    /// <summary>
    /// Fills both destination panels from one job snapshot. Group percent is clamped to 0–100, so
    /// 250 of 1000 gives 25, and a Total of 0 gives 0.
    /// </summary>
    private void UpdateDestinationProgress(GmailArchiveJobState job) {
        HasMailboxProgress = job.MailboxEnabled;
        HasGroupProgress = job.GroupTarget.Length > 0;
        CanTestGroupHistory = WorkspaceAdminTools.Services.Admin.GmailArchiveHistoryAccess.CanTest(job);
        MailboxDestination = job.Target;
        GroupDestination = job.GroupTarget;
        int mailboxCopied = WorkspaceAdminTools.Services.Admin.GmailArchiveJobMetrics.MailboxCopied(job);
        int mailboxFailed = WorkspaceAdminTools.Services.Admin.GmailArchiveJobMetrics.MailboxFailed(job);
        MailboxPercent = WorkspaceAdminTools.Services.Admin.GmailArchiveJobMetrics.MailboxPercent(job);
        GroupPercent = job.Total == 0 ? 0 : Math.Clamp(100d * job.Group.ProcessedCount / job.Total, 0, 100);
        MailboxProgressText = $"{mailboxCopied:N0} / {job.Total:N0} copied · " +
            $"{mailboxFailed:N0} failed · {job.PendingMessageIds.Count:N0} awaiting confirmation";
        GroupProgressText = $"{job.Group.ProcessedCount:N0} / {job.Total:N0} imported · " +
            $"{job.Group.Failures.Count:N0} failed · {job.Group.SkippedDuplicates:N0} duplicates skipped · {job.Group.Status}";
        // A paused job shows the group's activity when the group part paused, and the job summary
        // otherwise. A job waiting in a paused queue gets the checkpoint notice.
        ArchiveActivity = job.Status == "Paused"
            ? "Paused: " + (job.Group.Status == "Paused" && !string.IsNullOrWhiteSpace(job.Group.Activity) ? job.Group.Activity : job.Summary)
            : _jobs.QueuePaused && job.Status == "Queued"
                ? "Queue paused at a saved checkpoint. Resume the archive to continue."
                : job.Status switch {
                    "Running" when !job.Summary.StartsWith("Checking uncertain", StringComparison.Ordinal) =>
                        "Copying original email. Source messages and account remain unchanged.",
                    "Running" => "Checking saved copy outcomes before continuing…",
                    "GroupImporting" => "Group history is importing. Other eligible archive jobs may run at the same time.",
                    "RetryScheduled" => "Waiting for the next automatic retry. All confirmed progress is saved.",
                    "Completed" => "All selected destinations finished. Verify the copies before following the account-deletion checklist.",
                    "Paused" => "Paused at a saved checkpoint. Original emails are unchanged.",
                    _ => job.Summary
                };
    }
    /// <summary>
    /// Keeps one row per job that has current work: active group jobs plus the current job, limited
    /// to the active organization and deduplicated by id. Rows are reused by JobId, and rows for
    /// jobs that left the set are removed.
    /// </summary>
    private void UpdateParallelGroups() {
        var org = OrganizationContextService.Instance.Current.ActiveOrganization?.Id;
        var jobs = _jobs.ActiveGroupJobs
            .Concat(_jobs.Current is null ? [] : [_jobs.Current])
            .Where(j => GmailArchiveOrganizationView.BelongsTo(org, j) && WorkspaceAdminTools.Services.Admin.GmailArchiveJobMetrics.HasCurrentWork(j))
            .DistinctBy(j => j.JobId)
            .ToArray();
        foreach (var stale in ParallelGroups.Where(row => jobs.All(j => j.JobId != row.JobId)).ToArray())
            ParallelGroups.Remove(stale);
        foreach (var job in jobs) {
            var row = ParallelGroups.FirstOrDefault(row => row.JobId == job.JobId);
            if (row is null) { row = new ArchiveGroupRunRow(job.JobId); ParallelGroups.Add(row); }
            row.Update(job, _jobs.QueuePaused);
        }
        HasParallelGroups = ParallelGroups.Count > 0;
    }
    /// <summary>
    /// Opens the Google Admin console address in the system's default handler through the shell.
    /// </summary>
    [RelayCommand] private void OpenGoogleAdmin() => Process.Start(new ProcessStartInfo("https://admin.google.com/") { UseShellExecute = true });
    /// <summary>
    /// Opens the access test only for an owned current job that GmailArchiveHistoryAccess allows
    /// testing.
    /// </summary>
    [RelayCommand]
    private async Task TestArchiveAccess() {
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null || _jobs.Current is not { } job || !OwnsJob(job)
            || !WorkspaceAdminTools.Services.Admin.GmailArchiveHistoryAccess.CanTest(job))
            return;
        try { await operation.Await(DialogService.ShowArchiveAccessTestAsync(org, job)); }
        catch (StaleOrganizationViewException) { }
        catch (Exception ex) { ShowQueueError(ex); }
    }
    /// <summary>
    /// The group used is the explicit parameter, then the form's group when group transfer is on,
    /// then the owned current job's group target.
    /// </summary>
    [RelayCommand]
    private async Task ShowArchiveUserInstructions(string? groupEmail) {
        var operation = BeginOrganizationViewOperation();
        try {
            operation.ThrowIfStale();
            string archiveGroup = groupEmail ?? (TransferToGroup ? ResolveUserEmail(TargetGroup) : "");
            if (archiveGroup.Length == 0 && _jobs.Current is { } job && OwnsJob(job))
                archiveGroup = job.GroupTarget;
            await operation.Await(DialogService.ShowArchiveUserGuideAsync(archiveGroup));
        }
        catch (StaleOrganizationViewException) { }
        catch (Exception ex) { ShowQueueError(ex); }
    }
    /// <summary>
    /// Opens details only for an owned current job.
    /// </summary>
    [RelayCommand] private async Task ShowArchiveDetails() { if (_jobs.Current is { } job && OwnsJob(job)) await DialogService.ShowArchiveDetailsAsync(job); }
    public ObservableCollection<ArchiveCompletedJobRow> CompletedJobs { get; } = [];
    [ObservableProperty] private string _completedJobsStatus = "Loading saved jobs…";
    /// <summary>
    /// Last history signature seen. RequestHistoryRefresh reloads only when it changes.
    /// </summary>
    string _historySignature = "";
    /// <summary>
    /// The signature is built from the organization id and a key per current, active group and
    /// conversion job. Unfinished jobs all key as "active", so progress ticks don't reload history,
    /// while reaching a terminal state or changing conversion state does.
    /// </summary>
    private void RequestHistoryRefresh() {
        string Key(GmailArchiveJobState job) => job.JobId + ":" + (GmailArchiveJobHistory.IsTerminal(job.Status)
            ? job.Status + job.FinishedAt + job.ConversionState + job.ConversionDetail + job.ConversionNextAttemptAt + _jobs.IsConversionRunning(job.JobId)
            : "active");
        var signature = OrganizationContextService.Instance.Current.ActiveOrganization?.Id + "|" +
            (_jobs.Current is null ? "" : Key(_jobs.Current)) + "|" + string.Join(";", _jobs.ActiveGroupJobs.Concat(_jobs.ConversionJobs).DistinctBy(job => job.JobId).Select(Key));
        if (signature == _historySignature) return;
        _historySignature = signature;
        // Started without awaiting; the generation check inside discards loads that a newer
        // refresh has replaced.
        RefreshCompletedJobs();
    }
    /// <summary>
    /// Incremented by each refresh and by the organization reset. A load that finishes after a
    /// newer one started drops its results.
    /// </summary>
    int _historyGeneration;
    [RelayCommand]
    private async Task RefreshCompletedJobs() {
        var generation = Interlocked.Increment(ref _historyGeneration);
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        // The list is cleared before loading, so an organization without history never shows
        // another's rows.
        CompletedJobs.Clear();
        if (org is null) {
            CompletedJobsStatus = "Select an organization to see its saved jobs.";
            return;
        }
        CompletedJobsStatus = "Loading saved jobs…";
        try {
            var jobs = await operation.Await(_jobs.GetRecentHistoryAsync(org.Id));
            if (generation != _historyGeneration) return;
            foreach (var job in jobs)
                CompletedJobs.Add(new(job, _jobs.IsConversionRunning));
            CompletedJobsStatus = jobs.Count == 0
                ? "No completed, failed or cancelled jobs in the last 30 days."
                : $"{jobs.Count:N0} completed, failed or cancelled jobs in the last 30 days. Details include recorded message failures.";
        } catch (StaleOrganizationViewException) {
            return;
        } catch (Exception ex) {
            if (generation == _historyGeneration && operation.IsCurrent)
                CompletedJobsStatus = "Saved job history could not be loaded. Retry Refresh. " + ex.Message;
        }
    }

    [ObservableProperty] private bool _detailedMode;
    [ObservableProperty] private bool _isLoadingSourceLabels;
    public ObservableCollection<ArchiveSourceLabelRow> SourceLabelChoices { get; } = [];
    /// <summary>
    /// Case-insensitive substring match on the label name. Notifications are raised by hand
    /// whenever the source list or search text changes.
    /// </summary>
    public IEnumerable<ArchiveSourceLabelRow> FilteredSourceLabelChoices =>
        SourceLabelChoices.Where(x => x.Name.Contains(SourceLabelSearch, StringComparison.OrdinalIgnoreCase));
    [ObservableProperty] private string _sourceLabelSearch = "";
    [ObservableProperty] private string _labelSelectionStatus =
        "Select a source employee, then load labels.";
    /// <summary>
    /// Source address the loaded labels belong to. SelectedArchiveLabels refuses to build a draft
    /// when it differs from the current source.
    /// </summary>
    string _labelsForSource = "";
    /// <summary>
    /// While one check is being applied to descendants, further check callbacks return early, so
    /// the cascade does not run again.
    /// </summary>
    bool _selectingLabelTree;

    /// <summary>
    /// Clears loaded labels so they cannot be applied to a different source.
    /// </summary>
    private void ResetSourceLabelSelection() {
        HasPreview = false;
        SourceLabelChoices?.Clear();
        _labelsForSource = "";
        LabelSelectionStatus = "Select a source employee, then load labels.";
        OnPropertyChanged(nameof(FilteredSourceLabelChoices));
    }

    /// <summary>
    /// Detailed mode turns conversion off and loads labels the first time it is enabled.
    /// </summary>
    partial void OnDetailedModeChanged(bool value) {
        HasPreview = false;
        if (value) ConvertAfterCompletion = false;
        if (value && SourceLabelChoices.Count == 0) _ = LoadSourceLabels();
    }

    partial void OnSourceLabelSearchChanged(string value) => OnPropertyChanged(nameof(FilteredSourceLabelChoices));

    /// <summary>
    /// Loads the source's labels into check rows. Results are discarded if the source employee
    /// changed during the await, and a failure clears the list and shows the error.
    /// </summary>
    [RelayCommand]
    private async Task LoadSourceLabels() {
        var operation = BeginOrganizationViewOperation();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        var source = ResolveUserEmail();
        if (org is null || !LooksLikeEmailAddress(source)) {
            LabelSelectionStatus = "Choose the source employee first.";
            return;
        }
        try {
            IsLoadingSourceLabels = true;
            HasPreview = false;
            LabelSelectionStatus = "Loading source labels…";
            var labels = await operation.Await(_archive.ListSourceLabelsAsync(org, source));
            if (source != ResolveUserEmail()) return;
            SourceLabelChoices.Clear();
            foreach (var x in labels) SourceLabelChoices.Add(new(x, OnSourceLabelChecked));
            _labelsForSource = source;
            LabelSelectionStatus = "Check one or more labels. Checking a parent also checks its nested children.";
            OnPropertyChanged(nameof(FilteredSourceLabelChoices));
        } catch (StaleOrganizationViewException) {
            return;
        } catch (Exception ex) {
            ResetSourceLabelSelection();
            LabelSelectionStatus = ex.Message;
        } finally {
            if (operation.IsCurrent)
                IsLoadingSourceLabels = false;
        }
    }

    /// <summary>
    /// Applies a parent's check state to its nested children, then invalidates the preview and
    /// updates the selected count.
    /// </summary>
    private void OnSourceLabelChecked(ArchiveSourceLabelRow row) {
        if (_selectingLabelTree) return;
        _selectingLabelTree = true;
        try { ArchiveSourceLabelRow.ApplyToDescendants(SourceLabelChoices, row); }
        finally { _selectingLabelTree = false; }
        HasPreview = false;
        LabelSelectionStatus = $"{SourceLabelChoices.Count(x => x.IsSelected):N0} labels selected. Shared messages will be copied once.";
    }

    /// <summary>
    /// Outside Detailed mode, an empty list means all mail. In Detailed mode it throws if labels
    /// belong to another source or none are checked.
    /// </summary>
    private IReadOnlyList<GmailArchiveSourceLabel> SelectedArchiveLabels() {
        if (!DetailedMode) return [];
        if (_labelsForSource != ResolveUserEmail())
            throw new InvalidOperationException("Reload labels for this source employee before preparing this archive.");
        var selected = SourceLabelChoices.Where(x => x.IsSelected)
            .Select(x => new GmailArchiveSourceLabel(x.Id, x.Name)).ToArray();
        if (selected.Length == 0)
            throw new InvalidOperationException("Select at least one label, or turn off Detailed mode to copy all mail.");
        return selected;
    }

    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Returns the whole page to defaults when the organization changes. It bumps the history
    /// generation so pending loads are ignored, and posts a queue refresh to rebuild the view for
    /// the new organization after the reset finishes.
    /// </summary>
    protected override void ResetOrganizationViewState() {
        base.ResetOrganizationViewState();
        UserEmail = "";
        MailboxDestination = GroupDestination = MailboxProgressText = GroupProgressText = ArchiveActivity = "";
        ConvertAfterCompletion = false;
        PreviewLabels?.Clear();
        ArchiveMailboxSuggestions?.Clear();
        QueuedJobs?.Clear();
        ParallelGroups?.Clear();
        GroupSuggestions?.Clear();
        _allArchiveGroups?.Clear();
        TransferToMailbox = true;
        TransferToGroup = false;
        TargetGroup = "";
        HasParallelGroups = false;
        DetailedMode = false;
        SourceLabelSearch = "";
        ResetSourceLabelSelection();
        ReturningJobs?.Clear();
        RecoveryItems?.Clear();
        TargetMailbox = "";
        ArchiveRoot = "";
        ArchiveStatus = "Choose the source and destination, then add to queue. Quick checks run automatically; preview is optional.";
        CompletedJobs?.Clear();
        _historySignature = "";
        _historyGeneration++;
        CompletedJobsStatus = "Select an organization to see its saved jobs.";
        CanTestGroupHistory = false;
        HasMailboxProgress = false;
        HasGroupProgress = false;
        PreviewMessageCount = 0;
        HasPreview = false;
        ProgressPercent = 0;
        HasArchiveJob = false;
        ShowArchivePageStatus = true;
        CanResumeArchive = false;
        CanCancelArchive = false;
        CanClearArchive = false;
        CanPauseArchive = false;
        CanContinueQueue = false;
        HasReturningJobs = false;
        QueueStatus = "";
        IsRecovering = false;
        HasRecoveryReview = false;
        ResumeArchiveText = "Recover / Resume";
        ArchiveJobContext = "";
        ArchiveJobStatus = "";
        Dispatcher.UIThread.Post(OnQueueChanged);
    }

    /// <summary>
    /// Also clears the recovery flag, which the recovery commands leave set when their operation
    /// went stale.
    /// </summary>
    protected override void ResetOrganizationBusyState() {
        base.ResetOrganizationBusyState();
        IsRecovering = false;
    }
}

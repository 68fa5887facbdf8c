/*
 * Scans the Google contacts of a Workspace organization's users for entries that pair the
 * IxmelixEmail address with one fixed display name, and offers repairs for what it finds. The
 * directory user list is scanned in batches of 100, with up to four users at a time. Findings and
 * affected users build up across batches, and the cursor fields let later batches resume where the
 * last one stopped. From the results the page can add or remove the signed-in admin as a Contacts
 * delegate, delete regular contacts, or remove a Directory alias from the ChristineEmail account.
 * Every long action goes through RunBusyAsync, which runs only while the page is active and only
 * one action at a time. Changing the organization cancels the running action and clears all
 * results.
 */
using System.Collections.ObjectModel;
using static System.Environment;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public partial class IxmelixViewModel : ViewModelBase
{
    /// <summary>
    /// Shared organization context; the constructor subscribes to its ContextChanged event to
    /// follow organization switches.
    /// </summary>
    private readonly OrganizationContextService _organizationContext =
        OrganizationContextService.Instance;
    private readonly IxmelixDiagnosticService _service = new();

    /// <summary>
    /// Every finding from single-user and batch scans, in scan order; RecalculateCounts derives
    /// MatchedUsers and SafeRepairCount from it.
    /// </summary>
    public ObservableCollection<IxmelixFinding> Findings { get; } = [];
    /// <summary>
    /// Affected users from the latest batch only; cleared at the start of each batch and targeted
    /// by the batch delegation commands.
    /// </summary>
    public ObservableCollection<IxmelixAffectedUser> CurrentBatchAffectedUsers { get; } = [];
    /// <summary>
    /// Affected users from every completed batch of the current run; targeted by the all-results
    /// delegation commands.
    /// </summary>
    public ObservableCollection<IxmelixAffectedUser> AffectedUsers { get; } = [];
    public ObservableCollection<string> ManualUserSuggestions { get; } = [];
    public ObservableCollection<string> ManualDelegateSuggestions { get; } = [];
    /// <summary>
    /// Users per scan batch; also caps how many suggestions FilterManualSuggestions shows.
    /// </summary>
    private const int ScanBatchSize = 100;
    /// <summary>
    /// Initial count of the semaphore in ScanNextBatchCoreAsync, so at most this many user scans of
    /// one batch are in flight.
    /// </summary>
    private const int MaximumParallelScans = 4;

    /// <summary>
    /// Cancellation source for the action RunBusyAsync is running; null when idle, and cancelled by
    /// Cancel, Deactivate and an organization switch.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Directory addresses used only to fill the manual suggestion lists.
    /// </summary>
    private IReadOnlyList<string> _directoryEmails = [];
    /// <summary>
    /// Snapshot of the user list for the current scan run, indexed by the cursor fields below.
    /// </summary>
    private IReadOnlyList<string> _scanUsers = [];
    /// <summary>
    /// Index in _scanUsers of the next user still to scan; when it equals the count, the run is
    /// finished.
    /// </summary>
    private int _nextUserIndex;
    /// <summary>
    /// Index where the current run began, so ScannedUsers counts only users from the requested
    /// start batch on.
    /// </summary>
    private int _scanStartIndex;
    /// <summary>
    /// Id of the organization the results belong to; ApplyActiveOrganization compares against it to
    /// tell a real switch from a repeat notification.
    /// </summary>
    private Guid? _activeOrganizationId;
    /// <summary>
    /// Set by ActivateAsync and cleared by Deactivate; context changes are ignored and RunBusyAsync
    /// refuses to start while it is false.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Stored trimmed and lower-cased; while empty, both delegation-change guards are false.
    /// </summary>
    private string _authenticatedAdminEmail = string.Empty;

    [ObservableProperty] private string _organizationName = "No organization selected";
    [ObservableProperty] private string _ixmelixEmail = "daniel.hale@corp.example";
    [ObservableProperty] private string _christineEmail = "carol.whitfield@corp.example";
    [ObservableProperty] private string _affectedUserEmail = string.Empty;
    [ObservableProperty] private string _directoryStatus = "Run Directory analysis first.";
    [ObservableProperty] private string _peopleScopeStatus = "People API scopes have not been tested.";
    [ObservableProperty] private string _statusText = "Ready.";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private IxmelixFinding? _selectedFinding;
    [ObservableProperty] private bool _canRemoveChristineAlias;
    [ObservableProperty] private int _scannedUsers;
    [ObservableProperty] private int _matchedUsers;
    [ObservableProperty] private int _safeRepairCount;
    [ObservableProperty] private int _startBatchNumber = 1;
    [ObservableProperty] private string _manualUserEmail = string.Empty;
    [ObservableProperty] private string _manualDelegateEmail = string.Empty;
    [ObservableProperty] private int _totalUsers;
    [ObservableProperty] private int _currentBatchNumber;
    [ObservableProperty] private int _currentBatchScanned;
    [ObservableProperty] private int _currentBatchAffected;
    [ObservableProperty] private bool _isBatchComplete;
    [ObservableProperty] private bool _hasMoreUsers;

    public string AuthenticatedAdminEmail => _authenticatedAdminEmail;
    /// <summary>
    /// Same condition as CanScanAllRemaining: a finished batch, users left and no action running.
    /// </summary>
    public bool CanContinueScan => IsBatchComplete && HasMoreUsers && !IsBusy;
    public bool CanScanAllRemaining => IsBatchComplete && HasMoreUsers && !IsBusy;
    /// <summary>
    /// Computed from several sources, so NotifyBatchActionState must raise its change notice
    /// whenever any input changes.
    /// </summary>
    public bool CanChangeBatchDelegation =>
        IsBatchComplete && CurrentBatchAffectedUsers.Count > 0 &&
        !string.IsNullOrWhiteSpace(_authenticatedAdminEmail) && !IsBusy;
    public bool CanChangeAllDelegation =>
        IsBatchComplete && AffectedUsers.Count > 0 &&
        !string.IsNullOrWhiteSpace(_authenticatedAdminEmail) && !IsBusy;
    public bool CanAddManualDelegation =>
        IsValidEmail(ManualUserEmail) && IsValidEmail(ManualDelegateEmail) && !IsBusy;
    public bool HasSelectedFinding => SelectedFinding is not null;
    public bool CanRepairSelected => SelectedFinding?.CanDelete == true && !IsBusy;
    public bool CanRepairAll => SafeRepairCount > 0 && !IsBusy;

    /// <summary>
    /// Three required scope strings, one per line, for display on the page.
    /// </summary>
    public string RequiredPeopleScopes =>
        "https://www.googleapis.com/auth/contacts" + NewLine +
        "https://www.googleapis.com/auth/contacts.other.readonly" + NewLine +
        "https://www.googleapis.com/auth/admin.contact.delegation";

    /// <summary>
    /// Shows the current organization at once, but the ContextChanged handler only reacts while the
    /// page is active; ActivateAsync re-reads the context to catch changes missed in between.
    /// </summary>
    public IxmelixViewModel()
    {
        OrganizationProfile? activeOrganization = _organizationContext.Current.ActiveOrganization;
        _activeOrganizationId = activeOrganization?.Id;
        ApplyOrganization(activeOrganization);
        _organizationContext.ContextChanged += (_, args) =>
        {
            if (_isActive)
                ApplyActiveOrganization(args.Snapshot.ActiveOrganization);
        };
    }

    /// <summary>
    /// Entry point when the page is shown. A second call while already active does nothing;
    /// otherwise it marks the page active, applies the current organization and loads directory
    /// suggestions.
    /// </summary>
    public async Task ActivateAsync()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            // Each method takes its own operation from the base class; ThrowIfStale and
            // operation.Await throw StaleOrganizationViewException, which the outer catch turns
            // into a quiet return.
            operation.ThrowIfStale();

            if (_isActive)
                return;

            _isActive = true;
            ApplyActiveOrganization(_organizationContext.Current.ActiveOrganization);
            await operation.Await(LoadDirectorySuggestionsAsync());
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Cancels any running action but keeps results, so they are still there when the page is
    /// activated again.
    /// </summary>
    public void Deactivate()
    {
        if (!_isActive)
            return;

        _isActive = false;
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// The displayed name is always refreshed, but results are only discarded when the organization
    /// id actually changes. For example, a rename of the same organization keeps all findings.
    /// </summary>
    private void ApplyActiveOrganization(OrganizationProfile? nextOrganization)
    {
        ApplyOrganization(nextOrganization);
        if (_activeOrganizationId == nextOrganization?.Id)
            return;

        _activeOrganizationId = nextOrganization?.Id;
        // The running action is cancelled before its collections are cleared, so it does not go on
        // working for the previous organization.
        _operationCancellation?.Cancel();
        Findings.Clear();
        CurrentBatchAffectedUsers.Clear();
        AffectedUsers.Clear();
        _scanUsers = [];
        _directoryEmails = [];
        ManualUserSuggestions.Clear();
        ManualDelegateSuggestions.Clear();
        _nextUserIndex = 0;
        _scanStartIndex = 0;
        SelectedFinding = null;
        DirectoryStatus = "Organization changed. Run Directory analysis again.";
        PeopleScopeStatus = "People API scopes have not been tested.";
        ResetCounts();
    }

    public void SetAuthenticatedAdminEmail(string email)
    {
        // Null becomes empty, and mixed-case input is stored lower-cased, so the address in
        // confirmation text and delegate calls is normalized.
        _authenticatedAdminEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        OnPropertyChanged(nameof(AuthenticatedAdminEmail));
        // The delegation guards read this field, so their change notices must be raised by hand.
        NotifyBatchActionState();
    }

    /// <summary>
    /// Fills both manual suggestion lists from the directory. It does nothing while inactive or
    /// without a usable organization.
    /// </summary>
    public async Task LoadDirectorySuggestionsAsync()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            if (!_isActive)
                return;

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

            try
            {
                // Any failure other than a stale operation is swallowed, so _directoryEmails and
                // the suggestions keep their previous contents.
                _directoryEmails = await operation.Await(
                    _service.GetDirectoryUserEmailsAsync(organization));
                FilterManualSuggestions(ManualUserEmail, ManualUserSuggestions);
                FilterManualSuggestions(ManualDelegateEmail, ManualDelegateSuggestions);
            }
            catch (Exception exception) when (
                exception is not StaleOrganizationViewException)
            {
            }
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Adds one delegate for one user, both typed by hand. It rechecks CanAddManualDelegation
    /// because the command can run even if the bound guard was stale.
    /// </summary>
    [RelayCommand]
    private async Task AddManualDelegation()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null || !CanAddManualDelegation)
                return;

            // The task permission check happens before confirmation, so a user without the right
            // never sees the confirm dialog.
            if (!OrganizationPermissionService.HasActivePermission(
                OrganizationPermission.GmailDelegationChange))
            {
                await operation.Await(DialogService.ShowAsync(
                    "Contact delegation",
                    "Your current task permissions do not allow delegation changes."));
                return;
            }

            // Both addresses are normalized the same way as the admin address before they are
            // shown and sent.
            string user = ManualUserEmail.Trim().ToLowerInvariant();
            string delegateEmail = ManualDelegateEmail.Trim().ToLowerInvariant();
            bool confirmed = await operation.Await(DialogService.ConfirmAsync(
                "Add Contacts delegate",
                $"Add {delegateEmail} as a Google Contacts delegate for {user}?",
                "Add delegate"));
            if (!confirmed)
                return;

            await operation.Await(RunBusyAsync(
                $"Adding {delegateEmail} as Contacts delegate for {user}...",
                async cancellationToken =>
                {
                    await operation.Await(_service.AddContactDelegateAsync(
                        organization, user, delegateEmail, cancellationToken));
                    StatusText = $"Added {delegateEmail} as a Google Contacts delegate for {user}.";
                }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Rebuilds target from _directoryEmails using a case-insensitive substring match, keeping at
    /// most 100 entries. An empty query lists the first 100 addresses; for example, a query of
    /// "ANN" matches any address containing "ann".
    /// </summary>
    private void FilterManualSuggestions(string query, ObservableCollection<string> target)
    {
        string normalized = (query ?? string.Empty).Trim();
        target.Clear();
        foreach (string email in _directoryEmails.Where(email =>
            normalized.Length == 0 ||
            email.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            .Take(ScanBatchSize))
        {
            target.Add(email);
        }
    }

    private static bool IsValidEmail(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Contains('@') &&
        value.IndexOf('@') > 0 &&
        value.LastIndexOf('.') > value.IndexOf('@') + 1;

    /// <summary>
    /// Cancels only through the token RunBusyAsync handed to the action; with no action running,
    /// the source is null and nothing happens.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _operationCancellation?.Cancel();

    /// <summary>
    /// Checks the Directory records of the IxmelixEmail and ChristineEmail accounts and writes a
    /// yes/no summary to DirectoryStatus. The flags it sets gate RemoveChristineAlias.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeDirectory()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

            await operation.Await(RunBusyAsync("Analyzing Directory API records...", async cancellationToken =>
            {
                IxmelixDirectoryAnalysis analysis = await operation.Await(_service.AnalyzeDirectoryAsync(
                    organization, IxmelixEmail, ChristineEmail, cancellationToken));
                DirectoryStatus = analysis.Summary + NewLine +
                    "Daniel primary correct: " + YesNo(analysis.IxmelixPrimaryCorrect) + ". " +
                    "Daniel name correct: " + YesNo(analysis.IxmelixNameCorrect) + ". " +
                    "Carol editable Daniel alias: " + YesNo(analysis.ChristineHasIxmelixAlias) + ". " +
                    "Carol non-editable Daniel alias: " + YesNo(analysis.ChristineHasIxmelixNonEditableAlias) + ".";
                // Removal is allowed only when Carol holds Daniel's editable alias and Daniel's
                // primary is already correct, so the address is never left without an owner.
                CanRemoveChristineAlias = analysis.ChristineHasIxmelixAlias && analysis.IxmelixPrimaryCorrect;
                StatusText = CanRemoveChristineAlias
                    ? "Directory analysis found a removable stale alias on Carol."
                    : "Directory analysis completed.";
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Checks People API access by scanning one user for IxmelixEmail, treating the first finding
    /// whose Source is "Error" as the failure.
    /// </summary>
    [RelayCommand]
    private async Task TestPeopleScopes()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

        // A blank AffectedUserEmail falls back to the organization's Google API administrator
        // address.
        string testUser = AffectedUserEmail.Trim();
        if (string.IsNullOrWhiteSpace(testUser))
            testUser = organization.GoogleApi.AdministratorEmail;

            await operation.Await(RunBusyAsync("Testing People API access as " + testUser + "...", async cancellationToken =>
            {
                IxmelixUserScanResult result = await operation.Await(_service.ScanUserAsync(
                    organization, testUser, IxmelixEmail, cancellationToken));
                IxmelixFinding? authorizationError = result.Findings.FirstOrDefault(
                    item => item.Source == "Error");

                if (authorizationError is null)
                {
                    PeopleScopeStatus = "People API access succeeded as " + testUser + ". Required DWD scopes are available.";
                    StatusText = "People API scope test passed.";
                }
                else
                {
                    PeopleScopeStatus = authorizationError.Detail;
                    StatusText = "People API scope test found an authorization/API problem.";
                }
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Scans one typed user and replaces that user's earlier findings instead of adding duplicates.
    /// AffectedUsers and the batch cursor are left alone.
    /// </summary>
    [RelayCommand]
    private async Task ScanAffectedUser()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

        string user = AffectedUserEmail.Trim();
        if (string.IsNullOrWhiteSpace(user))
        {
            await operation.Await(DialogService.ShowAsync(
                "Daniel diagnostic",
                "Enter the email address of an affected user first."));
            return;
        }

            await operation.Await(RunBusyAsync("Scanning " + user + "...", async cancellationToken =>
            {
                IxmelixUserScanResult result = await operation.Await(_service.ScanUserAsync(
                    organization, user, IxmelixEmail, cancellationToken));
                // ToArray takes a copy of the matching findings first, because removing items from
                // Findings while enumerating it directly would throw.
                foreach (IxmelixFinding finding in Findings
                    .Where(item => string.Equals(item.UserEmail, result.UserEmail, StringComparison.OrdinalIgnoreCase))
                    .ToArray())
                {
                    Findings.Remove(finding);
                }
                foreach (IxmelixFinding finding in result.Findings)
                    Findings.Add(finding);

                RecalculateCounts();
                StatusText = result.Findings.Count == 0
                    ? $"No personal/Other Contact entry for {IxmelixEmail} was found for {user}."
                    : $"Found {result.Findings.Count:N0} result(s) for {user}.";
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Starts a new scan run. The dialog comes first; the old results are cleared only after the
    /// user list has loaded, so a failed load keeps them.
    /// </summary>
    [RelayCommand]
    private async Task ScanAllUsers()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

        bool confirmed = await operation.Await(DialogService.ConfirmAsync(
            "Scan all organization users",
            $"This loads the active-user list, then starts at batch {Math.Max(1, StartBatchNumber):N0} with at most 100 users per batch. Earlier batches will be skipped. Results remain accumulated when you continue to later batches. No contacts or delegations will be changed by scanning.",
            "Start first batch"));
        if (!confirmed)
            return;

            await operation.Await(RunBusyAsync("Loading active Directory users...", async cancellationToken =>
            {
                IReadOnlyList<string> users = await operation.Await(_service.GetDirectoryUserEmailsAsync(
                    organization, cancellationToken));
                Findings.Clear();
                CurrentBatchAffectedUsers.Clear();
                AffectedUsers.Clear();
                SelectedFinding = null;
                ResetCounts();
                _scanUsers = users;
                TotalUsers = users.Count;
                // Ceiling division with a floor of 1. With 250 users, (250 + 99) / 100 = 3
                // batches; a requested start batch of 5 is clamped to 3, giving start index 200.
                // With 0 users there is one empty batch.
                int numberOfBatches = Math.Max(1, (users.Count + ScanBatchSize - 1) / ScanBatchSize);
                int requestedBatch = Math.Clamp(StartBatchNumber, 1, numberOfBatches);
                StartBatchNumber = requestedBatch;
                _scanStartIndex = Math.Min((requestedBatch - 1) * ScanBatchSize, users.Count);
                _nextUserIndex = _scanStartIndex;
                // One less than the requested batch, because ScanNextBatchCoreAsync increments it
                // before scanning.
                CurrentBatchNumber = requestedBatch - 1;
                await operation.Await(ScanNextBatchCoreAsync(organization, cancellationToken));
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Scans the next batch only when the previous one finished and users remain.
    /// </summary>
    [RelayCommand]
    private async Task ContinueScan()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null || !CanContinueScan)
                return;

            await operation.Await(RunBusyAsync("Scanning the next batch...", cancellationToken =>
                ScanNextBatchCoreAsync(organization, cancellationToken)));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Runs batches back to back inside one busy action until the cursor reaches the end.
    /// CurrentBatchAffectedUsers ends holding only the last batch, while AffectedUsers holds all of
    /// them.
    /// </summary>
    [RelayCommand]
    private async Task ScanAllRemaining()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null || !CanScanAllRemaining)
                return;

            await operation.Await(RunBusyAsync("Scanning all remaining active users...", async cancellationToken =>
            {
                // Each pass moves _nextUserIndex forward through ScanNextBatchCoreAsync;
                // cancellation ends the loop by throwing out of the action.
                while (_nextUserIndex < _scanUsers.Count)
                    await operation.Await(ScanNextBatchCoreAsync(organization, cancellationToken));
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Scans users from _nextUserIndex up to 100 further, then publishes the results. It must run
    /// inside RunBusyAsync, which supplies the token and the busy flag.
    /// </summary>
    private async Task ScanNextBatchCoreAsync(
        OrganizationProfile organization, CancellationToken cancellationToken)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            int start = _nextUserIndex;
            int end = Math.Min(start + ScanBatchSize, _scanUsers.Count);
            int batchNumber = CurrentBatchNumber;
            // The batch number is advanced before scanning, so findings and affected users from
            // this batch carry the new number.
            CurrentBatchNumber = batchNumber + 1;
            CurrentBatchScanned = 0;
            CurrentBatchAffected = 0;
            IsBatchComplete = false;
            // Both flags are cleared while scanning, so Continue, Scan all remaining and the
            // delegation commands stay disabled until the batch finishes.
            HasMoreUsers = false;
            CurrentBatchAffectedUsers.Clear();
            StatusText = $"Batch {CurrentBatchNumber:N0}: scanning {end - start:N0} users, up to {MaximumParallelScans:N0} at a time...";

            using SemaphoreSlim concurrency = new(MaximumParallelScans);
            // ToArray starts every user task at once; the semaphore then lets only four past
            // WaitAsync at a time. Each result keeps its index so the order can be restored
            // afterwards.
            var tasks = Enumerable.Range(start, end - start).Select(async index =>
            {
                string user = _scanUsers[index];
                await operation.Await(concurrency.WaitAsync(cancellationToken));
                try
                {
                    IxmelixUserScanResult result = await operation.Await(ScanUserWithRetryAsync(
                        organization, user, cancellationToken));
                    return (Index: index, User: user, Result: result);
                }
                finally
                {
                    // Release sits in finally so a scan that throws still frees its slot for a
                    // waiting user.
                    if (operation.IsCurrent)
                        concurrency.Release();
                }
            }).ToArray();

            (int Index, string User, IxmelixUserScanResult Result)[] batchResults;
            try
            {
                // If any task fails, for example on cancellation, nothing from this batch is
                // published and _nextUserIndex stays at the batch start. The flags are set again
                // so the buttons come back, and the exception is rethrown to RunBusyAsync.
                batchResults = await operation.Await(Task.WhenAll(tasks));
            }
            catch (Exception exception) when (
                exception is not StaleOrganizationViewException)
            {
                IsBatchComplete = true;
                HasMoreUsers = _nextUserIndex < _scanUsers.Count;
                NotifyBatchActionState();
                throw;
            }

            // Tasks finish in any order; sorting by index adds findings in directory order and
            // moves the cursor forward monotonically.
            foreach ((int index, string user, IxmelixUserScanResult userResult) in batchResults.OrderBy(item => item.Index))
            {
                foreach (IxmelixFinding finding in userResult.Findings)
                    Findings.Add(finding);

                IxmelixFinding[] exactMatches = userResult.Findings.Where(
                    finding => IsExactAffectedFinding(finding, IxmelixEmail))
                    .ToArray();
                // Only findings that pass IsExactAffectedFinding make a user affected; other
                // findings are kept in Findings but target no delegation.
                if (exactMatches.Length > 0)
                {
                    IxmelixAffectedUser affected = new(
                        user,
                        CurrentBatchNumber,
                        string.Join(", ", exactMatches.Select(item => item.Source).Distinct()),
                        "Not delegated");
                    CurrentBatchAffectedUsers.Add(affected);
                    AffectedUsers.Add(affected);
                }

                _nextUserIndex = index + 1;
                // Counts from the run's start index. Starting at batch 3 (index 200), after user
                // 249 the cursor is 250 and ScannedUsers is 50.
                ScannedUsers = _nextUserIndex - _scanStartIndex;
                CurrentBatchScanned = index - start + 1;
            }

            CurrentBatchAffected = CurrentBatchAffectedUsers.Count;
            IsBatchComplete = true;
            HasMoreUsers = _nextUserIndex < _scanUsers.Count;
            RecalculateCounts();
            NotifyBatchActionState();
            StatusText =
                $"Batch {CurrentBatchNumber:N0} complete: {CurrentBatchScanned:N0} users checked, {CurrentBatchAffected:N0} affected. " +
                $"{ScannedUsers:N0} users scanned in this run " +
                $"(starting at batch {Math.Max(1, _scanStartIndex / ScanBatchSize + 1):N0}); " +
                $"{MatchedUsers:N0} affected in all completed batches." +
                (HasMoreUsers ? " Select Continue or Scan all remaining." : " All active users are covered.");
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Scans one user with up to three attempts, waiting 500 ms after the first and 1000 ms after
    /// the second. A retry happens on a transient error, whether thrown or returned as an Error
    /// finding. On the third attempt the result is returned as it is, and a non-transient exception
    /// becomes a single Error finding, so one user cannot fail the whole batch.
    /// </summary>
    private async Task<IxmelixUserScanResult> ScanUserWithRetryAsync(
        OrganizationProfile organization, string user, CancellationToken cancellationToken)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    IxmelixUserScanResult result = await operation.Await(_service.ScanUserAsync(
                        organization, user, IxmelixEmail, cancellationToken));
                    if (!result.Findings.Any(finding =>
                        finding.Source == "Error" && IsTransientScanError(finding.Detail)) || attempt == 3)
                    {
                        return result;
                    }
                }
                catch (OperationCanceledException exception) when (
                    !(exception is StaleOrganizationViewException))
                {
                    throw;
                }
                catch (Exception exception) when (
                    attempt < 3 &&
                    IsTransientScanError(exception.Message) &&
                    exception is not StaleOrganizationViewException)
                {
                }
                catch (Exception exception) when (
                    exception is not StaleOrganizationViewException)
                {
                    return new IxmelixUserScanResult(user, [
                        IxmelixFinding.Error(user, "User scan failed", exception.Message)
                    ]);
                }

                await operation.Await(Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken));
            }

            throw new InvalidOperationException("The user scan retry loop ended unexpectedly.");
        }
        catch (StaleOrganizationViewException)
        {
            return null!;
        }
    }

    /// <summary>
    /// Matches status codes and phrases as case-insensitive substrings of the message, so any text
    /// containing "503" or "rateLimit" counts as transient.
    /// </summary>
    private static bool IsTransientScanError(string message) => new[] {
        "429", "500", "502", "503", "504", "rateLimit", "backendError", "temporarily unavailable"
    }.Any(token => message.Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The affected rule: not an error entry, a display name exactly "Carol Whitfield" after trimming,
    /// with ordinal case-sensitive comparison, and one of the comma-separated addresses equal to
    /// the target, ignoring case. Affected-user lists, MatchedUsers and the delegation targets all
    /// depend on this rule.
    /// </summary>
    public static bool IsExactAffectedFinding(IxmelixFinding finding, string targetEmail) =>
        finding.Source != "Error" &&
        string.Equals(finding.DisplayName.Trim(), "Carol Whitfield", StringComparison.Ordinal) &&
        finding.EmailAddresses.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(email => string.Equals(email, targetEmail.Trim(), StringComparison.OrdinalIgnoreCase));

    [RelayCommand]
    private Task AddBatchDelegation() => ChangeBatchDelegationAsync(add: true);

    [RelayCommand]
    private Task RemoveBatchDelegation() => ChangeBatchDelegationAsync(add: false);

    [RelayCommand]
    private Task AddAllDelegation() => ChangeDelegationAsync(add: true, allResults: true);

    [RelayCommand]
    private Task RemoveAllDelegation() => ChangeDelegationAsync(add: false, allResults: true);

    /// <summary>
    /// Thin wrapper that targets only the latest batch's affected users.
    /// </summary>
    private async Task ChangeBatchDelegationAsync(bool add)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            await operation.Await(
                ChangeDelegationAsync(add, allResults: false));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Adds or removes the signed-in admin as Contacts delegate for each affected user. The guard,
    /// permission check and confirmation all come before any change is made.
    /// </summary>
    private async Task ChangeDelegationAsync(bool add, bool allResults)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null || (allResults
                ? !CanChangeAllDelegation
                : !CanChangeBatchDelegation))
            {
                return;
            }

            if (!OrganizationPermissionService.HasActivePermission(
                OrganizationPermission.GmailDelegationChange))
            {
                await operation.Await(DialogService.ShowAsync(
                    "Contact delegation",
                    "Your current task permissions do not allow delegation changes."));
                return;
            }

            // Keeps the first entry per address, ignoring case, so each user gets one call even if
            // listed twice.
            IxmelixAffectedUser[] targets = (allResults ? AffectedUsers : CurrentBatchAffectedUsers)
                .GroupBy(item => item.UserEmail, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            string verb = add ? "add" : "remove";
            bool confirmed = await operation.Await(DialogService.ConfirmAsync(
                add ? "Add Contacts delegate" : "Remove Contacts delegate",
                $"{(add ? "Add" : "Remove")} {_authenticatedAdminEmail} as a Google Contacts delegate for {targets.Length:N0} affected user(s) " +
                $"{(allResults ? "across all completed batches" : $"in completed batch {CurrentBatchNumber:N0}")}?\n\n" +
                $"Only users with the exact Carol Whitfield / {IxmelixEmail} match will be targeted. Each user is handled independently.",
                add ? "Add delegate" : "Remove delegate"));
            if (!confirmed)
                return;

            await operation.Await(RunBusyAsync("Starting contact delegation " + verb + "...", async cancellationToken =>
            {
                int succeeded = 0;
                int failed = 0;
                for (int index = 0; index < targets.Length; index++)
                {
                    IxmelixAffectedUser target = targets[index];
                    StatusText = $"Contact delegation {index + 1:N0} of {targets.Length:N0}: {target.UserEmail}";
                    // Each user is handled in its own try, so a failed user is recorded with its
                    // error and the loop goes on to the next user.
                    try
                    {
                        if (add)
                            await operation.Await(_service.AddContactDelegateAsync(
                                organization, target.UserEmail, _authenticatedAdminEmail, cancellationToken));
                        else
                            await operation.Await(_service.RemoveContactDelegateAsync(
                                organization, target.UserEmail, _authenticatedAdminEmail, cancellationToken));

                        ReplaceBatchUser(target, add ? "Delegate added" : "Delegate removed");
                        succeeded++;
                    }
                    catch (Exception exception) when (
                        exception is not StaleOrganizationViewException)
                    {
                        ReplaceBatchUser(target, "Error: " + exception.Message);
                        failed++;
                    }
                }

                StatusText =
                    $"Contact delegation {verb} complete: {succeeded:N0} succeeded, {failed:N0} failed. " +
                    "Review each user's status below.";
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Writes a new status into both lists for a delegation target. The with expression makes a
    /// copy carrying the status, and assigning it by index raises a replace notification so the row
    /// refreshes.
    /// </summary>
    private void ReplaceBatchUser(IxmelixAffectedUser target, string status)
    {
        // Looked up by equality with the snapshot taken before the loop; AffectedUsers is searched
        // by batch number and address instead.
        int batchIndex = CurrentBatchAffectedUsers.IndexOf(target);
        if (batchIndex >= 0)
            CurrentBatchAffectedUsers[batchIndex] = target with { DelegationStatus = status };

        IxmelixAffectedUser? all = AffectedUsers.FirstOrDefault(item =>
            item.BatchNumber == target.BatchNumber &&
            string.Equals(item.UserEmail, target.UserEmail, StringComparison.OrdinalIgnoreCase));
        if (all is not null)
        {
            int allIndex = AffectedUsers.IndexOf(all);
            AffectedUsers[allIndex] = all with { DelegationStatus = status };
        }
    }

    /// <summary>
    /// Deletes the selected finding's contact after confirmation. Findings with CanDelete false
    /// only get an explanation dialog.
    /// </summary>
    [RelayCommand]
    private async Task RepairSelected()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            IxmelixFinding? finding = SelectedFinding;
            if (organization is null || finding is null)
                return;

        if (!finding.CanDelete)
        {
            await operation.Await(DialogService.ShowAsync(
                "Daniel diagnostic",
                "This record is read-only through the People API. Other Contacts cannot be deleted through the API."));
            return;
        }

        bool confirmed = await operation.Await(DialogService.ConfirmAsync(
            "Delete selected stale contact",
            $"Delete this user-owned Google Contact?\n\nUser: {finding.UserEmail}\nName: {finding.DisplayName}\nEmail: {finding.EmailAddresses}\n\nThis does not delete Daniel's Workspace account or Directory profile.",
            "Delete contact"));
        if (!confirmed)
            return;

            await operation.Await(RunBusyAsync("Deleting stale contact for " + finding.UserEmail + "...", async cancellationToken =>
            {
                await operation.Await(_service.DeleteRegularContactAsync(organization, finding, cancellationToken));
                Findings.Remove(finding);
                SelectedFinding = null;
                RecalculateCounts();
                StatusText = "Deleted the selected regular Contact for " + finding.UserEmail + ". Re-test Gmail autocomplete after Google propagates the change.";
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Deletes every finding flagged SafeBatchRepair, one at a time, collecting failures instead of
    /// stopping at the first one.
    /// </summary>
    [RelayCommand]
    private async Task RepairAllSafe()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

        IxmelixFinding[] repairs = Findings
            .Where(item => item.SafeBatchRepair)
            .GroupBy(item => item.UserEmail + "\n" + item.ResourceName,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        if (repairs.Length == 0)
        {
            await operation.Await(DialogService.ShowAsync(
                "Daniel diagnostic",
                $"There are no conservative batch-repair matches. Batch repair only includes regular Contacts whose email is exactly Daniel's and whose displayed name is exactly Carol Whitfield."));
            return;
        }

        bool confirmed = await operation.Await(DialogService.ConfirmAsync(
            "Repair all safe matches",
            $"Delete {repairs.Length:N0} user-owned regular Contact record(s) that exactly map {IxmelixEmail} to Carol Whitfield?" +
            "\n\n" +
            "Other Contacts, Directory profiles, and non-exact matches will not be changed.",
            "Repair safe matches"));
        if (!confirmed)
            return;

            await operation.Await(RunBusyAsync("Repairing exact stale contacts...", async cancellationToken =>
            {
                int completed = 0;
                List<string> failed = [];
                foreach (IxmelixFinding finding in repairs)
                {
                    // Checked between deletions, outside the per-item try, so Cancel stops the
                    // loop and RunBusyAsync reports cancellation.
                    cancellationToken.ThrowIfCancellationRequested();
                    StatusText = $"Repairing {completed + 1:N0} of {repairs.Length:N0}: {finding.UserEmail}";
                    try
                    {
                        await operation.Await(_service.DeleteRegularContactAsync(organization, finding, cancellationToken));
                        Findings.Remove(finding);
                        completed++;
                    }
                    catch (Exception exception) when (
                        exception is not StaleOrganizationViewException)
                    {
                        failed.Add(finding.UserEmail + ": " + exception.Message);
                    }
                }

                RecalculateCounts();
                StatusText = failed.Count == 0
                    ? $"Repair completed. Deleted {completed:N0} exact stale regular Contact record(s)."
                    : $"Repair completed with errors. Deleted {completed:N0}; failed {failed.Count:N0}.";
                if (failed.Count > 0)
                {
                    // Shows at most 20 failure lines to keep the dialog short.
                    await operation.Await(DialogService.ShowAsync(
                        "Daniel batch repair",
                        string.Join(NewLine + NewLine, failed.Take(20))));
                }
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Removes the IxmelixEmail alias from the ChristineEmail account, only when the last Directory
    /// analysis set CanRemoveChristineAlias.
    /// </summary>
    [RelayCommand]
    private async Task RemoveChristineAlias()
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            OrganizationProfile? organization = RequireOrganization();
            if (organization is null)
                return;

        if (!CanRemoveChristineAlias)
        {
            await operation.Await(DialogService.ShowAsync(
                "Daniel diagnostic",
                "Run Directory analysis first. This action is only enabled when Carol currently has Daniel's exact address as an editable alias and Daniel's primary address is already correct."));
            return;
        }

        bool confirmed = await operation.Await(DialogService.ConfirmAsync(
            "Remove stale Directory alias",
            $"Remove {IxmelixEmail} as an editable alias from {ChristineEmail}?" +
            "\n\n" +
            "This action only targets that exact alias.",
            "Remove alias"));
        if (!confirmed)
            return;

            await operation.Await(RunBusyAsync("Removing stale Directory alias...", async cancellationToken =>
            {
                await operation.Await(_service.RemoveIxmelixAliasFromChristineAsync(
                    organization, IxmelixEmail, ChristineEmail, cancellationToken));
                // Cleared right after removal so the command cannot run twice on the same
                // analysis.
                CanRemoveChristineAlias = false;
                StatusText = "The exact stale Directory alias was removed. Run Directory analysis again.";
                await operation.Await(AnalyzeDirectory());
            }));
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    /// <summary>
    /// Clears scan results and the cursor, but keeps directory suggestions, DirectoryStatus and
    /// StartBatchNumber.
    /// </summary>
    [RelayCommand]
    private void ClearResults()
    {
        Findings.Clear();
        CurrentBatchAffectedUsers.Clear();
        AffectedUsers.Clear();
        _scanUsers = [];
        _nextUserIndex = 0;
        _scanStartIndex = 0;
        SelectedFinding = null;
        ResetCounts();
        StatusText = "Results cleared.";
    }

    /// <summary>
    /// Returns the active organization only if it uses the Google API connector. Otherwise it shows
    /// a dialog without awaiting it and returns null, and every caller then stops.
    /// </summary>
    private OrganizationProfile? RequireOrganization()
    {
        OrganizationProfile? organization = _organizationContext.Current.ActiveOrganization;
        if (organization is null)
        {
            _ = DialogService.ShowAsync("Daniel diagnostic", "Select an organization first.");
            return null;
        }

        if (organization.ConnectorType != Core.Connectors.ConnectorType.GoogleApi)
        {
            _ = DialogService.ShowAsync(
                "Daniel diagnostic",
                "This temporary page is API-only. Select Example Org or another organization configured with the Google API connector.");
            return null;
        }

        return organization;
    }

    /// <summary>
    /// Runs one action with a fresh cancellation token. It returns without running if another
    /// action is busy or the page is inactive, so a call made from inside a running action does
    /// nothing.
    /// </summary>
    private async Task RunBusyAsync(string startingStatus, Func<CancellationToken, Task> action)
    {
        OrganizationViewOperation operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            if (IsBusy || !_isActive)
                return;

            // Disposes any leftover source before replacing it.
            _operationCancellation?.Dispose();
            _operationCancellation = new CancellationTokenSource();
            try
            {
                IsBusy = true;
                StatusText = startingStatus;
                await operation.Await(action(_operationCancellation.Token));
            }
            catch (OperationCanceledException exception) when (
                !(exception is StaleOrganizationViewException))
            {
                StatusText = "Operation cancelled.";
            }
            catch (Exception exception) when (
                exception is not StaleOrganizationViewException)
            {
                StatusText = "Operation failed.";
                await operation.Await(DialogService.ShowAsync("Daniel diagnostic", exception.Message));
            }
            finally
            {
                // Busy state and the token are released only if this operation is still current.
                if (operation.IsCurrent)
                {
                    IsBusy = false;
                    _operationCancellation.Dispose();
                    _operationCancellation = null;
                }
            }
        }
        catch (StaleOrganizationViewException)
        {
            return;
        }
    }

    private void ApplyOrganization(OrganizationProfile? organization)
    {
        OrganizationName = organization?.DisplayName ?? "No organization selected";
    }

    /// <summary>
    /// MatchedUsers counts distinct users, ignoring case: two exact findings for one user count
    /// once. SafeRepairCount counts findings, not users.
    /// </summary>
    private void RecalculateCounts()
    {
        MatchedUsers = Findings
            .Where(item => IsExactAffectedFinding(item, IxmelixEmail))
            .Select(item => item.UserEmail)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        SafeRepairCount = Findings.Count(item => item.SafeBatchRepair);
    }

    /// <summary>
    /// Leaves StartBatchNumber alone, so the next run starts from the same requested batch.
    /// </summary>
    private void ResetCounts()
    {
        ScannedUsers = 0;
        MatchedUsers = 0;
        SafeRepairCount = 0;
        TotalUsers = 0;
        CurrentBatchNumber = 0;
        CurrentBatchScanned = 0;
        CurrentBatchAffected = 0;
        IsBatchComplete = false;
        HasMoreUsers = false;
    }

    /// <summary>
    /// These properties are computed, so the generated setters do not notify for them; every input
    /// change must call this.
    /// </summary>
    private void NotifyBatchActionState()
    {
        OnPropertyChanged(nameof(CanContinueScan));
        OnPropertyChanged(nameof(CanScanAllRemaining));
        OnPropertyChanged(nameof(CanChangeBatchDelegation));
        OnPropertyChanged(nameof(CanChangeAllDelegation));
    }

    /// <summary>
    /// Busy state feeds every action guard, so all of them are re-announced.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRepairSelected));
        OnPropertyChanged(nameof(CanRepairAll));
        NotifyBatchActionState();
        OnPropertyChanged(nameof(CanAddManualDelegation));
    }

    partial void OnSelectedFindingChanged(IxmelixFinding? value)
    {
        OnPropertyChanged(nameof(HasSelectedFinding));
        OnPropertyChanged(nameof(CanRepairSelected));
    }

    partial void OnSafeRepairCountChanged(int value) =>
        OnPropertyChanged(nameof(CanRepairAll));

    /// <summary>
    /// Each keystroke re-filters suggestions and re-evaluates the manual delegation guard.
    /// </summary>
    partial void OnManualUserEmailChanged(string value)
    {
        FilterManualSuggestions(value, ManualUserSuggestions);
        OnPropertyChanged(nameof(CanAddManualDelegation));
    }

    partial void OnManualDelegateEmailChanged(string value)
    {
        FilterManualSuggestions(value, ManualDelegateSuggestions);
        OnPropertyChanged(nameof(CanAddManualDelegation));
    }

    partial void OnIsBatchCompleteChanged(bool value) => NotifyBatchActionState();

    partial void OnHasMoreUsersChanged(bool value) => NotifyBatchActionState();

    private static string YesNo(bool value) => value ? "YES" : "no";

    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Restores every observable field and collection to its declared starting value.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        Findings?.Clear();
        CurrentBatchAffectedUsers?.Clear();
        AffectedUsers?.Clear();
        ManualUserSuggestions?.Clear();
        ManualDelegateSuggestions?.Clear();
        OrganizationName = "No organization selected";
        IxmelixEmail = "daniel.hale@corp.example";
        ChristineEmail = "carol.whitfield@corp.example";
        AffectedUserEmail = string.Empty;
        DirectoryStatus = "Run Directory analysis first.";
        PeopleScopeStatus = "People API scopes have not been tested.";
        StatusText = "Ready.";
        IsBusy = false;
        SelectedFinding = null;
        CanRemoveChristineAlias = false;
        ScannedUsers = 0;
        MatchedUsers = 0;
        SafeRepairCount = 0;
        StartBatchNumber = 1;
        ManualUserEmail = string.Empty;
        ManualDelegateEmail = string.Empty;
        TotalUsers = 0;
        CurrentBatchNumber = 0;
        CurrentBatchScanned = 0;
        CurrentBatchAffected = 0;
        IsBatchComplete = false;
        HasMoreUsers = false;
    }

    /// <summary>
    /// Clears only the busy flag and leaves results in place.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsBusy = false;
    }
}

/*
 * Drives a page that checks every Google Workspace user in an organization for contact entries
 * tied to one target address, through IxmelixDiagnosticService, and can then remove a Directory
 * alias, delete matching regular Contacts, or add and remove Contacts delegation. Commands first
 * get the active organization from RequireOrganization and then do their work inside RunBusyAsync,
 * which allows one operation at a time and owns the shared CancellationTokenSource. The
 * organization-wide scan loads the active user list once, then walks it in batches of
 * ScanBatchSize with _nextUserIndex as the cursor, adding results to Findings and exact matches to
 * both affected-user collections. The page only acts while activated: ActivateAsync and Deactivate
 * toggle _isActive, and a change of organization clears all accumulated scan state. The computed
 * Can* properties are refreshed by hand from the generated change hooks and
 * NotifyBatchActionState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
    /// Users per scan batch. It also converts StartBatchNumber into a start index and back, so both
    /// directions depend on this one value.
    /// </summary>
    private const int ScanBatchSize = 100;
    /// <summary>
    /// Upper bound on user scans running at once within a batch, enforced by the SemaphoreSlim in
    /// ScanNextBatchCoreAsync.
    /// </summary>
    private const int MaximumParallelScans = 4;
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly IxmelixDiagnosticService _service = new();
    /// <summary>
    /// Non-null only while RunBusyAsync is running an action. Cancel, Deactivate and an
    /// organization change cancel through it, and while it is null those calls do nothing.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Directory user list used only to fill the two manual-entry suggestion lists. It stays
    /// unchanged if loading fails.
    /// </summary>
    private IReadOnlyList<string> _directoryEmails = [];
    public ObservableCollection<IxmelixFinding> Findings { get; } = [];
    /// <summary>
    /// Affected users from the batch just scanned. It is cleared at the start of every batch, while
    /// AffectedUsers keeps rows from all batches of the run.
    /// </summary>
    public ObservableCollection<IxmelixAffectedUser> CurrentBatchAffectedUsers { get; } = [];
    public ObservableCollection<IxmelixAffectedUser> AffectedUsers { get; } = [];
    public ObservableCollection<string> ManualUserSuggestions { get; } = [];
    public ObservableCollection<string> ManualDelegateSuggestions { get; } = [];
    /// <summary>
    /// Snapshot of active user emails taken when a full scan starts. Batch scans index into it
    /// through _nextUserIndex.
    /// </summary>
    private IReadOnlyList<string> _scanUsers = [];
    /// <summary>
    /// Index of the next user to scan in _scanUsers. It advances only while the results of a
    /// finished batch are applied, so a batch that throws leaves it unchanged.
    /// </summary>
    private int _nextUserIndex;
    /// <summary>
    /// Index where the current run began, derived from the clamped start batch. ScannedUsers is
    /// counted relative to it.
    /// </summary>
    private int _scanStartIndex;
    private Guid? _activeOrganizationId;
    /// <summary>
    /// Set by ActivateAsync and cleared by Deactivate. While it is false, context changes,
    /// directory loading and RunBusyAsync do nothing.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Stored trimmed and lowercased. An empty value disables both bulk delegation actions.
    /// </summary>
    private string _authenticatedAdminEmail = string.Empty;
    [ObservableProperty] private string _organizationName = "No organization selected";
    [ObservableProperty] private string _ixmelixEmail = "daniel.hale@corp.example";
    [ObservableProperty] private string _christineEmail = "nora.quill@corp.example";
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
    /// These flags are computed rather than stored observable fields, so NotifyBatchActionState or
    /// a change hook must raise their notifications whenever an input changes.
    /// </summary>
    public bool CanContinueScan => IsBatchComplete && HasMoreUsers && !IsBusy;
    public bool CanScanAllRemaining => IsBatchComplete && HasMoreUsers && !IsBusy;
    /// <summary>
    /// The count of CurrentBatchAffectedUsers raises no notification for this flag. It is
    /// re-evaluated when a batch finishes, when IsBusy flips, or when the admin email is set.
    /// </summary>
    public bool CanChangeBatchDelegation => IsBatchComplete && CurrentBatchAffectedUsers.Count > 0 && !string.IsNullOrWhiteSpace(_authenticatedAdminEmail) && !IsBusy;
    public bool CanChangeAllDelegation => IsBatchComplete && AffectedUsers.Count > 0 && !string.IsNullOrWhiteSpace(_authenticatedAdminEmail) && !IsBusy;
    public bool CanAddManualDelegation => IsValidEmail(ManualUserEmail) && IsValidEmail(ManualDelegateEmail) && !IsBusy;
    public bool HasSelectedFinding => SelectedFinding is not null;
    public bool CanRepairSelected => SelectedFinding?.CanDelete == true && !IsBusy;
    public bool CanRepairAll => SafeRepairCount > 0 && !IsBusy;
    /// <summary>
    /// Newline-joined list of the OAuth scopes that the People API calls need, shown on the page.
    /// </summary>
    public string RequiredPeopleScopes => string.Join(
        Environment.NewLine,
        "https://www.googleapis.com/auth/contacts",
        "https://www.googleapis.com/auth/contacts.other.readonly",
        "https://www.googleapis.com/auth/admin.contact.delegation");

    /// <summary>
    /// Records the current organization id before subscribing. The first ApplyActiveOrganization
    /// call from ActivateAsync then sees the same id and keeps state instead of clearing it.
    /// </summary>
    public IxmelixViewModel()
    {
        var organization = _organizationContext.Current.ActiveOrganization;
        _activeOrganizationId = organization?.Id;
        ApplyOrganization(organization);
        // Events that arrive while the page is inactive are dropped. ActivateAsync rereads the
        // current organization, so a change made in the meantime is still picked up.
        _organizationContext.ContextChanged += (_, e) =>
        {
            if (!_isActive)
            {
                return;
            }

            var next = e.Snapshot.ActiveOrganization;
            ApplyActiveOrganization(next);
        };
    }

    /// <summary>
    /// Calls made while already active return at once, so directory suggestions load only on the
    /// transition to active.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (_isActive)
        {
            return;
        }

        _isActive = true;
        ApplyActiveOrganization(_organizationContext.Current.ActiveOrganization);
        await LoadDirectorySuggestionsAsync();
    }

    public void Deactivate()
    {
        if (!_isActive)
        {
            return;
        }

        _isActive = false;
        // Cancels any running operation, which RunBusyAsync then reports as cancelled.
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// The displayed name is refreshed every time. Scan results, suggestions and statuses are reset
    /// only when the organization id actually differs, including a switch to or from no
    /// organization.
    /// </summary>
    private void ApplyActiveOrganization(OrganizationProfile? nextOrganization)
    {
        ApplyOrganization(nextOrganization);
        if (_activeOrganizationId == nextOrganization?.Id)
        {
            return;
        }

        _activeOrganizationId = nextOrganization?.Id;
        // Cancelling first stops a running scan before the collections it writes to are cleared.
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

    /// <summary>
    /// Normalizing here lets the delegation calls and confirmation texts use the stored address as
    /// it is.
    /// </summary>
    public void SetAuthenticatedAdminEmail(string? email)
    {
        _authenticatedAdminEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        OnPropertyChanged(nameof(AuthenticatedAdminEmail));
        NotifyBatchActionState();
    }

    /// <summary>
    /// Requires the page to be active and a Google API organization. Any service failure is
    /// swallowed and leaves the previous list in place.
    /// </summary>
    public async Task LoadDirectorySuggestionsAsync()
    {
        if (!_isActive)
        {
            return;
        }

        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }
        try
        {
            _directoryEmails = await _service.GetDirectoryUserEmailsAsync(organization);
            // Reapplies what the user has already typed, so both suggestion lists reflect the new
            // directory list at once.
            FilterManualSuggestions(ManualUserEmail, ManualUserSuggestions);
            FilterManualSuggestions(ManualDelegateEmail, ManualDelegateSuggestions);
        }
        catch
        {
            // Manual entry remains available if directory discovery is unavailable.
        }
    }

    /// <summary>
    /// Checks, in order, for a usable organization, two addresses that pass IsValidEmail, the
    /// delegation-change permission and a confirmation, and only then makes a single add call. Both
    /// addresses are trimmed and lowercased first.
    /// </summary>
    [RelayCommand]
    private async Task AddManualDelegation()
    {
        var organization = RequireOrganization();
        if (organization is null || !CanAddManualDelegation)
        {
            return;
        }

        if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailDelegationChange))
        {
            await DialogService.ShowAsync("Contact delegation", "Your current task permissions do not allow delegation changes.");
            return;
        }

        var user = ManualUserEmail.Trim().ToLowerInvariant();
        var delegateEmail = ManualDelegateEmail.Trim().ToLowerInvariant();
        if (!await DialogService.ConfirmAsync("Add Contacts delegate", $"Add {delegateEmail} as a Google Contacts delegate for {user}?", "Add delegate"))
        {
            return;
        }

        await RunBusyAsync($"Adding {delegateEmail} as Contacts delegate for {user}...", async cancellationToken =>
        {
            await _service.AddContactDelegateAsync(organization, user, delegateEmail, cancellationToken);
            StatusText = $"Added {delegateEmail} as a Google Contacts delegate for {user}.";
        });
    }

    /// <summary>
    /// Rebuilds target from _directoryEmails. An empty query keeps the first 100 entries; otherwise
    /// entries containing the query case-insensitively are kept, also capped at 100.
    /// </summary>
    private void FilterManualSuggestions(string? query, ObservableCollection<string> target)
    {
        var normalized = (query ?? string.Empty).Trim();
        target.Clear();
        foreach (var email in _directoryEmails
            .Where(email => normalized.Length == 0 || email.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            .Take(100))
        {
            target.Add(email);
        }
    }

    private static bool IsValidEmail(string? value) => !string.IsNullOrWhiteSpace(value)
        && value.Contains('@')
        && value.IndexOf('@') > 0
        && value.LastIndexOf('.') > value.IndexOf('@') + 1;

    [RelayCommand]
    private void Cancel() => _operationCancellation?.Cancel();

    [RelayCommand]
    private async Task AnalyzeDirectory()
    {
        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }

        await RunBusyAsync("Analyzing Directory API records...", async cancellationToken =>
        {
            // The removal command is enabled only when the editable alias exists and the primary
            // address is already reported correct, so that removal cannot take the address from a
            // record that still needs it.
            var analysis = await _service.AnalyzeDirectoryAsync(organization, IxmelixEmail, ChristineEmail, cancellationToken);
            DirectoryStatus = analysis.Summary + Environment.NewLine + "Daniel primary correct: " + YesNo(analysis.IxmelixPrimaryCorrect) + ". Daniel name correct: " + YesNo(analysis.IxmelixNameCorrect) + ". Nora editable Daniel alias: " + YesNo(analysis.ChristineHasIxmelixAlias) + ". Nora non-editable Daniel alias: " + YesNo(analysis.ChristineHasIxmelixNonEditableAlias) + ".";
            CanRemoveChristineAlias = analysis.ChristineHasIxmelixAlias && analysis.IxmelixPrimaryCorrect;
            StatusText = CanRemoveChristineAlias ? "Directory analysis found a removable stale alias on Nora." : "Directory analysis completed.";
        });
    }

    [RelayCommand]
    private async Task TestPeopleScopes()
    {
        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }

        // Falls back to the organization's configured administrator when no affected user is
        // entered.
        var testUser = AffectedUserEmail.Trim();
        if (string.IsNullOrWhiteSpace(testUser))
        {
            testUser = organization.GoogleApi.AdministratorEmail;
        }

        await RunBusyAsync("Testing People API access as " + testUser + "...", async cancellationToken =>
        {
            // Uses an ordinary user scan as the probe. Only the first finding with Source "Error"
            // decides the outcome, and its Detail becomes the scope status.
            var result = await _service.ScanUserAsync(organization, testUser, IxmelixEmail, cancellationToken);
            var error = result.Findings.FirstOrDefault(item => item.Source == "Error");
            if (error is null)
            {
                PeopleScopeStatus = "People API access succeeded as " + testUser + ". Required DWD scopes are available.";
                StatusText = "People API scope test passed.";
            }
            else
            {
                PeopleScopeStatus = error.Detail;
                StatusText = "People API scope test found an authorization/API problem.";
            }
        });
    }

    [RelayCommand]
    private async Task ScanAffectedUser()
    {
        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }

        var user = AffectedUserEmail.Trim();
        if (string.IsNullOrWhiteSpace(user))
        {
            await DialogService.ShowAsync("Daniel diagnostic", "Enter the email address of an affected user first.");
            return;
        }

        await RunBusyAsync($"Scanning {user}...", async cancellationToken =>
        {
            var result = await _service.ScanUserAsync(organization, user, IxmelixEmail, cancellationToken);
            // Removes this user's earlier findings first, compared case-insensitively, so scanning
            // a user again replaces their results instead of duplicating them. ToArray snapshots
            // the matches so the collection can change inside the loop.
            foreach (var existing in Findings.Where(item => string.Equals(item.UserEmail, result.UserEmail, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                Findings.Remove(existing);
            }

            foreach (var finding in result.Findings)
            {
                Findings.Add(finding);
            }

            RecalculateCounts();
            StatusText = result.Findings.Count == 0 ? $"No personal/Other Contact entry for {IxmelixEmail} was found for {user}." : $"Found {result.Findings.Count:N0} result(s) for {user}.";
        });
    }

    [RelayCommand]
    private async Task ScanAllUsers()
    {
        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }

        // The prompt shows Math.Max(1, StartBatchNumber) because clamping to the real number of
        // batches can only happen after the user list has loaded.
        if (!await DialogService.ConfirmAsync("Scan all organization users", $"This loads the active-user list, then starts at batch {Math.Max(1, StartBatchNumber):N0} with at most 100 users per batch. Earlier batches will be skipped. Results remain accumulated when you continue to later batches. No contacts or delegations will be changed by scanning.", "Start first batch"))
        {
            return;
        }

        await RunBusyAsync("Loading active Directory users...", async cancellationToken =>
        {
            var users = await _service.GetDirectoryUserEmailsAsync(organization, cancellationToken);
            // Earlier results are cleared only after the user list has loaded, so a failed load
            // keeps them.
            Findings.Clear();
            CurrentBatchAffectedUsers.Clear();
            AffectedUsers.Clear();
            SelectedFinding = null;
            ResetCounts();
            _scanUsers = users;
            TotalUsers = _scanUsers.Count;
            // Ceiling division with a floor of one. For 250 users, (250 + 99) / 100 = 3 batches,
            // and a requested batch 5 clamps to 3, which gives start index 200. With zero users
            // there is still one batch, the start index is 0, and the scan completes at once with
            // HasMoreUsers false.
            var totalBatches = Math.Max(1, (_scanUsers.Count + ScanBatchSize - 1) / ScanBatchSize);
            var requestedBatch = Math.Clamp(StartBatchNumber, 1, totalBatches);
            // Writes the clamped value back so the page shows the batch that actually runs.
            StartBatchNumber = requestedBatch;
            _scanStartIndex = Math.Min((requestedBatch - 1) * ScanBatchSize, _scanUsers.Count);
            _nextUserIndex = _scanStartIndex;
            // Set one below the requested batch because ScanNextBatchCoreAsync increments it
            // before scanning.
            CurrentBatchNumber = requestedBatch - 1;
            await ScanNextBatchCoreAsync(organization, cancellationToken);
        });
    }

    [RelayCommand]
    private async Task ContinueScan()
    {
        var organization = RequireOrganization();
        if (organization is null || !CanContinueScan)
        {
            return;
        }

        await RunBusyAsync("Scanning the next batch...", cancellationToken => ScanNextBatchCoreAsync(organization, cancellationToken));
    }

    [RelayCommand]
    private async Task ScanAllRemaining()
    {
        var organization = RequireOrganization();
        if (organization is null || !CanScanAllRemaining)
        {
            return;
        }

        await RunBusyAsync("Scanning all remaining active users...", async cancellationToken =>
        {
            // Runs batch after batch until the cursor reaches the end. A cancellation or an
            // exception inside a batch propagates out and ends the loop.
            while (_nextUserIndex < _scanUsers.Count)
            {
                await ScanNextBatchCoreAsync(organization, cancellationToken);
            }
        });
    }

    /// <summary>
    /// Scans from _nextUserIndex up to ScanBatchSize users further, and applies results only after
    /// every user in the batch has finished. Each user's findings go to Findings, users with an
    /// exact affected finding become rows in both affected collections, and the cursor and counters
    /// advance user by user.
    /// </summary>
    private async Task ScanNextBatchCoreAsync(OrganizationProfile organization, CancellationToken cancellationToken)
    {
        var start = _nextUserIndex;
        var end = Math.Min(start + ScanBatchSize, _scanUsers.Count);
        CurrentBatchNumber++;
        CurrentBatchScanned = 0;
        CurrentBatchAffected = 0;
        IsBatchComplete = false;
        HasMoreUsers = false;
        CurrentBatchAffectedUsers.Clear();
        StatusText = $"Batch {CurrentBatchNumber:N0}: scanning {end - start:N0} users, up to {MaximumParallelScans:N0} at a time...";
        // ToArray starts every task at once, but each one waits on the semaphore, so at most
        // MaximumParallelScans scans are in flight. The release in finally frees a slot even when
        // a scan throws.
        using var concurrency = new SemaphoreSlim(MaximumParallelScans);
        var tasks = Enumerable.Range(start, end - start).Select(async index =>
        {
            var user = _scanUsers[index];
            // Waiting with the token lets a cancelled batch stop the tasks that are still queued
            // for a slot.
            await concurrency.WaitAsync(cancellationToken);
            try
            {
                var result = await ScanUserWithRetryAsync(organization, user, cancellationToken);
                return (index, user, result);
            }
            finally
            {
                concurrency.Release();
            }
        }).ToArray();
        (int Index, string User, IxmelixUserScanResult Result)[] results;
        try
        {
            results = await Task.WhenAll(tasks);
        }
        catch
        {
            // If any task throws, including on cancellation, the batch is marked complete and
            // HasMoreUsers is recomputed from the unchanged cursor, so Continue scans the same
            // range again. The exception is rethrown for RunBusyAsync to report.
            IsBatchComplete = true;
            HasMoreUsers = _nextUserIndex < _scanUsers.Count;
            NotifyBatchActionState();
            throw;
        }

        // Ordering by the original index keeps Findings and the affected rows in directory order,
        // whatever the order in which the scans finished.
        foreach (var item in results.OrderBy(item => item.Index))
        {
            var (index, user, result) = item;
            foreach (var finding in result.Findings)
            {
                Findings.Add(finding);
            }

            // Only findings that pass IsExactAffectedFinding create a row. Other findings,
            // including errors, still go into Findings.
            var finalResults = result.Findings.Where(finding => IsExactAffectedFinding(finding, IxmelixEmail)).ToArray();
            if (finalResults.Length > 0)
            {
                // The Source labels of the matching findings are joined without duplicates, and
                // every new row starts as "Not delegated".
                var row = new IxmelixAffectedUser(
                    user,
                    CurrentBatchNumber,
                    string.Join(", ", finalResults.Select(item => item.Source).Distinct()),
                    "Not delegated");
                CurrentBatchAffectedUsers.Add(row);
                AffectedUsers.Add(row);
            }

            _nextUserIndex = index + 1;
            // Both counters are relative to a start point. A run that starts at batch 3 (index
            // 200) shows ScannedUsers = 250 - 200 = 50 and CurrentBatchScanned = 249 - 200 + 1 =
            // 50 after index 249 is applied.
            ScannedUsers = _nextUserIndex - _scanStartIndex;
            CurrentBatchScanned = index - start + 1;
        }

        CurrentBatchAffected = CurrentBatchAffectedUsers.Count;
        IsBatchComplete = true;
        HasMoreUsers = _nextUserIndex < _scanUsers.Count;
        RecalculateCounts();
        NotifyBatchActionState();
        // The start batch is recomputed from the start index, for example 200 / 100 + 1 = 3.
        StatusText = $"Batch {CurrentBatchNumber:N0} complete: {CurrentBatchScanned:N0} users checked, {CurrentBatchAffected:N0} affected. "
            + $"{ScannedUsers:N0} users scanned in this run (starting at batch {Math.Max(1, (_scanStartIndex / ScanBatchSize) + 1):N0}); {MatchedUsers:N0} affected in all completed batches."
            + (HasMoreUsers ? " Select Continue or Scan all remaining." : " All active users are covered.");
    }

    /// <summary>
    /// Makes up to three attempts. A result that holds an "Error" finding with transient text is
    /// retried, except on the third attempt, when it is returned as it is. A thrown transient
    /// exception is retried on attempts 1 and 2. Any other exception, or a transient one on attempt
    /// 3, becomes a single error finding for that user instead of failing the batch. Cancellation
    /// always propagates.
    /// </summary>
    private async Task<IxmelixUserScanResult> ScanUserWithRetryAsync(OrganizationProfile organization, string user, CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var result = await _service.ScanUserAsync(organization, user, IxmelixEmail, cancellationToken);
                var hasTransientError = result.Findings.Any(finding => finding.Source == "Error"
                    && IsTransientScanError(finding.Detail));
                if (!hasTransientError || attempt == 3)
                {
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (attempt < 3 && IsTransientScanError(exception.Message))
            {
                // Retry below with modest backoff.
            }
            catch (Exception exception)
            {
                return new IxmelixUserScanResult(user, [IxmelixFinding.Error(user, "User scan failed", exception.Message)]);
            }

            // Backoff grows linearly, 500 ms after the first attempt and 1000 ms after the second,
            // and the token can cancel the delay itself.
            await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken);
        }

        throw new InvalidOperationException("The user scan retry loop ended unexpectedly.");
    }

    /// <summary>
    /// A case-insensitive substring test against HTTP status codes and Google error words. A token
    /// found anywhere in the text counts.
    /// </summary>
    private static bool IsTransientScanError(string message) =>
        new[] { "429", "500", "502", "503", "504", "rateLimit", "backendError", "temporarily unavailable" }
            .Any(token => message.Contains(token, StringComparison.OrdinalIgnoreCase));

    public static bool IsExactAffectedFinding(IxmelixFinding finding, string targetEmail)
    {
        if (finding.Source == "Error" || !string.Equals(finding.DisplayName.Trim(), "Nora Quill", StringComparison.Ordinal))
        {
            return false;
        }

        return finding.EmailAddresses
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(email => string.Equals(email, targetEmail.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private Task AddBatchDelegation() => ChangeBatchDelegationAsync(add: true);

    [RelayCommand]
    private Task RemoveBatchDelegation() => ChangeBatchDelegationAsync(add: false);

    [RelayCommand]
    private Task AddAllDelegation() => ChangeDelegationAsync(add: true, allResults: true);

    [RelayCommand]
    private Task RemoveAllDelegation() => ChangeDelegationAsync(add: false, allResults: true);

    private async Task ChangeBatchDelegationAsync(bool add) => await ChangeDelegationAsync(add, allResults: false);

    /// <summary>
    /// Applies one add or one remove for each affected user, and always uses the signed-in admin
    /// address as the delegate. It first checks the organization, the matching Can* flag, the
    /// permission and a confirmation.
    /// </summary>
    private async Task ChangeDelegationAsync(bool add, bool allResults)
    {
        var organization = RequireOrganization();
        if (organization is null || (allResults ? !CanChangeAllDelegation : !CanChangeBatchDelegation))
        {
            return;
        }

        if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailDelegationChange))
        {
            await DialogService.ShowAsync("Contact delegation", "Your current task permissions do not allow delegation changes.");
            return;
        }

        // Deduplicates by user email case-insensitively and keeps the first row, so a user listed
        // twice is changed once.
        var targets = (allResults ? AffectedUsers : CurrentBatchAffectedUsers)
            .GroupBy(item => item.UserEmail, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        var verb = add ? "add" : "remove";
        var title = add ? "Add Contacts delegate" : "Remove Contacts delegate";
        var message = $"{(add ? "Add" : "Remove")} {_authenticatedAdminEmail} as a Google Contacts delegate for {targets.Length:N0} affected user(s) {(allResults ? "across all completed batches" : $"in completed batch {CurrentBatchNumber:N0}")}?\n\n"
            + $"Only users with the exact Nora Quill / {IxmelixEmail} match will be targeted. Each user is handled independently.";
        if (!await DialogService.ConfirmAsync(title, message, add ? "Add delegate" : "Remove delegate"))
        {
            return;
        }

        await RunBusyAsync("Starting contact delegation " + verb + "...", async cancellationToken =>
        {
            var succeeded = 0;
            var failed = 0;
            // Users are handled one at a time. A failure for one user is written to that user's
            // row and the loop moves on, while cancellation ends the whole operation through
            // RunBusyAsync.
            for (var index = 0; index < targets.Length; index++)
            {
                var target = targets[index];
                StatusText = $"Contact delegation {index + 1:N0} of {targets.Length:N0}: {target.UserEmail}";
                try
                {
                    if (add)
                    {
                        await _service.AddContactDelegateAsync(organization, target.UserEmail, _authenticatedAdminEmail, cancellationToken);
                    }
                    else
                    {
                        await _service.RemoveContactDelegateAsync(organization, target.UserEmail, _authenticatedAdminEmail, cancellationToken);
                    }

                    ReplaceBatchUser(target, add ? "Delegate added" : "Delegate removed");
                    succeeded++;
                }
                catch (Exception exception)
                {
                    ReplaceBatchUser(target, "Error: " + exception.Message);
                    failed++;
                }
            }

            StatusText = $"Contact delegation {verb} complete: {succeeded:N0} succeeded, {failed:N0} failed. Review each user's status below.";
        });
    }

    /// <summary>
    /// A status change is made by copying the row with a with expression and assigning the copy
    /// through the indexer, which raises a replace notification. The current-batch row is found
    /// with IndexOf on target, and the all-batches row by batch number and case-insensitive email.
    /// </summary>
    private void ReplaceBatchUser(IxmelixAffectedUser target, string status)
    {
        var currentIndex = CurrentBatchAffectedUsers.IndexOf(target);
        if (currentIndex >= 0)
        {
            CurrentBatchAffectedUsers[currentIndex] = target with { DelegationStatus = status };
        }

        var existing = AffectedUsers
            .FirstOrDefault(item => item.BatchNumber == target.BatchNumber && string.Equals(item.UserEmail, target.UserEmail, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            var allIndex = AffectedUsers.IndexOf(existing);
            AffectedUsers[allIndex] = existing with { DelegationStatus = status };
        }
    }

    /// <summary>
    /// Refuses findings whose CanDelete is false, with a message. Otherwise it makes one confirmed
    /// delete, removes the finding locally and recalculates the counts.
    /// </summary>
    [RelayCommand]
    private async Task RepairSelected()
    {
        var organization = RequireOrganization();
        var finding = SelectedFinding;
        if (organization is null || finding is null)
        {
            return;
        }

        if (!finding.CanDelete)
        {
            await DialogService.ShowAsync("Daniel diagnostic", "This record is read-only through the People API. Other Contacts cannot be deleted through the API.");
            return;
        }

        if (!await DialogService.ConfirmAsync("Delete selected stale contact", $"Delete this user-owned Google Contact?\n\nUser: {finding.UserEmail}\nName: {finding.DisplayName}\nEmail: {finding.EmailAddresses}\n\nThis does not delete Daniel's Workspace account or Directory profile.", "Delete contact"))
        {
            return;
        }

        await RunBusyAsync("Deleting stale contact for " + finding.UserEmail + "...", async cancellationToken =>
        {
            await _service.DeleteRegularContactAsync(organization, finding, cancellationToken);
            Findings.Remove(finding);
            SelectedFinding = null;
            RecalculateCounts();
            StatusText = "Deleted the selected regular Contact for " + finding.UserEmail + ". Re-test Gmail autocomplete after Google propagates the change.";
        });
    }

    [RelayCommand]
    private async Task RepairAllSafe()
    {
        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }

        // Takes findings flagged SafeBatchRepair and deduplicates them by user email and resource
        // name, joined with a newline and compared case-insensitively. One contact record is
        // therefore deleted once even if it appears twice in Findings.
        var repairs = Findings.Where(item => item.SafeBatchRepair)
            .GroupBy(item => item.UserEmail + "\n" + item.ResourceName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        if (repairs.Length == 0)
        {
            await DialogService.ShowAsync("Daniel diagnostic", "There are no conservative batch-repair matches. Batch repair only includes regular Contacts whose email is exactly Daniel's and whose displayed name is exactly Nora Quill.");
            return;
        }

        if (!await DialogService.ConfirmAsync("Repair all safe matches", $"Delete {repairs.Length:N0} user-owned regular Contact record(s) that exactly map {IxmelixEmail} to Nora Quill?\n\nOther Contacts, Directory profiles, and non-exact matches will not be changed.", "Repair safe matches"))
        {
            return;
        }

        await RunBusyAsync("Repairing exact stale contacts...", async cancellationToken =>
        {
            var completed = 0;
            var failed = new List<string>();
            foreach (var finding in repairs)
            {
                // Cancellation is checked between deletes. A failed delete is collected and the
                // loop continues.
                cancellationToken.ThrowIfCancellationRequested();
                StatusText = $"Repairing {completed + 1:N0} of {repairs.Length:N0}: {finding.UserEmail}";
                try
                {
                    await _service.DeleteRegularContactAsync(organization, finding, cancellationToken);
                    Findings.Remove(finding);
                    completed++;
                }
                catch (Exception exception)
                {
                    failed.Add(finding.UserEmail + ": " + exception.Message);
                }
            }

            RecalculateCounts();
            StatusText = failed.Count == 0 ? $"Repair completed. Deleted {completed:N0} exact stale regular Contact record(s)." : $"Repair completed with errors. Deleted {completed:N0}; failed {failed.Count:N0}.";
            if (failed.Count > 0)
            {
                // The dialog lists at most the first 20 failures, separated by blank lines.
                await DialogService.ShowAsync("Daniel batch repair", string.Join(Environment.NewLine + Environment.NewLine, failed.Take(20)));
            }
        });
    }

    [RelayCommand]
    private async Task RemoveChristineAlias()
    {
        var organization = RequireOrganization();
        if (organization is null)
        {
            return;
        }

        // The flag comes from the last Directory analysis and is cleared after a removal, so every
        // removal needs a fresh analysis.
        if (!CanRemoveChristineAlias)
        {
            await DialogService.ShowAsync("Daniel diagnostic", "Run Directory analysis first. This action is only enabled when Nora currently has Daniel's exact address as an editable alias and Daniel's primary address is already correct.");
            return;
        }

        if (!await DialogService.ConfirmAsync("Remove stale Directory alias", $"Remove {IxmelixEmail} as an editable alias from {ChristineEmail}?\n\nThis action only targets that exact alias.", "Remove alias"))
        {
            return;
        }

        await RunBusyAsync("Removing stale Directory alias...", async cancellationToken =>
        {
            await _service.RemoveIxmelixAliasFromChristineAsync(organization, IxmelixEmail, ChristineEmail, cancellationToken);
            CanRemoveChristineAlias = false;
            StatusText = "The exact stale Directory alias was removed. Run Directory analysis again.";
            await AnalyzeDirectory();
        });
    }

    /// <summary>
    /// Resets scan state the way an organization change does, but keeps the directory suggestions
    /// and the Directory and scope status texts.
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
    /// Returns the active organization only when it uses the Google API connector. Otherwise it
    /// starts a message dialog without awaiting it and returns null, and callers then simply
    /// return.
    /// </summary>
    private OrganizationProfile? RequireOrganization()
    {
        var organization = _organizationContext.Current.ActiveOrganization;
        if (organization is null)
        {
            _ = DialogService.ShowAsync("Daniel diagnostic", "Select an organization first.");
            return null;
        }

        if (organization.ConnectorType != GoogleAccessMethod.GoogleApi)
        {
            _ = DialogService.ShowAsync("Daniel diagnostic", "This temporary page is API-only. Select Larkspur or another organization configured with the Google API connector.");
            return null;
        }

        return organization;
    }

    /// <summary>
    /// Runs one action at a time, and a call made while busy or inactive is ignored without notice.
    /// Each action gets a new CancellationTokenSource. Cancellation only sets a status, any other
    /// exception sets a status and shows its message, and the source is disposed and cleared in
    /// finally.
    /// </summary>
    private async Task RunBusyAsync(string startingStatus, Func<CancellationToken, Task> action)
    {
        if (IsBusy || !_isActive)
        {
            return;
        }

        _operationCancellation?.Dispose();
        _operationCancellation = new CancellationTokenSource();
        try
        {
            IsBusy = true;
            StatusText = startingStatus;
            await action(_operationCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Operation cancelled.";
        }
        catch (Exception exception)
        {
            StatusText = "Operation failed.";
            await DialogService.ShowAsync("Daniel diagnostic", exception.Message);
        }
        finally
        {
            IsBusy = false;
            _operationCancellation.Dispose();
            _operationCancellation = null;
        }
    }

    private void ApplyOrganization(OrganizationProfile? organization)
    {
        OrganizationName = organization?.DisplayName ?? "No organization selected";
    }

    /// <summary>
    /// MatchedUsers counts distinct users (case-insensitively) that have an exact affected finding,
    /// while SafeRepairCount counts every finding flagged SafeBatchRepair, not users.
    /// </summary>
    private void RecalculateCounts()
    {
        MatchedUsers = Findings.Where(item => IsExactAffectedFinding(item, IxmelixEmail)).Select(item => item.UserEmail).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        SafeRepairCount = Findings.Count(item => item.SafeBatchRepair);
    }

    /// <summary>
    /// Clearing the batch flags here also runs their change hooks, which disables Continue and the
    /// delegation actions.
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

    private void NotifyBatchActionState()
    {
        OnPropertyChanged(nameof(CanContinueScan));
        OnPropertyChanged(nameof(CanScanAllRemaining));
        OnPropertyChanged(nameof(CanChangeBatchDelegation));
        OnPropertyChanged(nameof(CanChangeAllDelegation));
    }

    /// <summary>
    /// IsBusy feeds every Can* flag, so each of them must be raised again when it changes.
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

    partial void OnSafeRepairCountChanged(int value)
    {
        OnPropertyChanged(nameof(CanRepairAll));
    }

    /// <summary>
    /// Typing filters the suggestions again and re-checks whether the manual add is allowed.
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

    partial void OnIsBatchCompleteChanged(bool value)
    {
        NotifyBatchActionState();
    }

    partial void OnHasMoreUsersChanged(bool value)
    {
        NotifyBatchActionState();
    }

    private static string YesNo(bool value) => value ? "YES" : "no";
}

/*
 * Handles the organizations page commands: toggling an organization on or off, choosing the
 * default source and destination, and running connection diagnostics. Diagnostic results live in
 * two places. DiagnosticResults is the visible list for the selected organization.
 * _diagnosticStates holds each organization's status, last-tested time and results, and every
 * change to it is written through _diagnosticStateStore. A test captures the organization it
 * started with, so progress and final results keep going to that organization's stored state after
 * the user selects another one. Demo mode takes a separate path that fills in simulated passing
 * results without calling the diagnostics service.
 */
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Only sets a status message; no organization data is created.
    /// </summary>
    [RelayCommand]
    private void AddOrganization() => StatusText = "The Add Organization wizard will be connected in the next phase.";

    [RelayCommand]
    private void EditSelectedOrganization()
    {
        if (SelectedOrganization is null) { StatusText = "Select an organization to edit."; return; }
        // Like adding, editing only reports a message and changes nothing.
        StatusText = $"Editing {SelectedOrganization.DisplayName} will be connected in the next phase.";
    }

    [RelayCommand]
    private async Task ToggleSelectedOrganization()
    {
        if (SelectedOrganization is null) { StatusText = "Select an organization first."; return; }
        // The flipped flag is set on the object Clone returns, and that object is what UpdateAsync
        // receives and what the history entry records.
        var updated = SelectedOrganization.Clone();
        updated.IsEnabled = !updated.IsEnabled;
        await _organizationService.UpdateAsync(updated);
        // The history action name follows the new state, so enabling records "Enable Organization
        // Configuration" and disabling records "Disable Organization Configuration".
        await _history.RecordAsync(updated.IsEnabled ? "Enable Organization Configuration" : "Disable Organization Configuration", updated, updated.Domain, null, LocalConfigurationResult());
        await RefreshAsync();
        // RefreshAsync rebuilds Organizations, so the selection is matched again by Id to an item
        // in the refreshed list. If no Id matches, SelectedOrganization keeps whatever value it
        // had after the refresh.
        foreach (var candidate in Organizations)
        {
            if (candidate.Id == updated.Id) { SelectedOrganization = candidate; break; }
        }
        StatusText = updated.IsEnabled ? $"{updated.DisplayName} enabled." : $"{updated.DisplayName} disabled.";
    }

    [RelayCommand]
    private async Task SetSelectedAsDefaultSource()
    {
        if (SelectedOrganization is null) { StatusText = "Select an organization first."; return; }
        var document = await _organizationService.LoadAsync();
        // A missing or unparseable stored destination becomes Guid.Empty, which the next check
        // treats as "no destination".
        var destinationId = document.DefaultDestinationOrganizationId is not null && Guid.TryParse(document.DefaultDestinationOrganizationId, out var currentDestination)
            ? currentDestination : Guid.Empty;
        // Source and destination must differ. If there is no destination, or it is the
        // organization being made source, the first other enabled organization in Organizations
        // takes its place. Example: with A and C enabled and B disabled, making A the source while
        // A is also the destination moves the destination to C. If A is the only enabled
        // organization, nothing is saved.
        if (destinationId == Guid.Empty || destinationId == SelectedOrganization.Id)
        {
            var replacement = Organizations.FirstOrDefault(organization => organization.IsEnabled && organization.Id != SelectedOrganization.Id);
            if (replacement is null) { StatusText = "At least two enabled organizations are required."; return; }
            destinationId = replacement.Id;
        }
        // Both defaults are written in one call, so a replacement chosen above is stored together
        // with the new source.
        await _organizationService.SetDefaultsAsync(SelectedOrganization.Id, destinationId);
        await _history.RecordAsync("Set Default Source Organization", SelectedOrganization, SelectedOrganization.Domain, null, LocalConfigurationResult());
        // Re-reads the stored defaults so the default names and the selected-is-default flags
        // match what was just saved.
        await RefreshDefaultSelectionStateAsync();
        StatusText = $"{SelectedOrganization.DisplayName} is now the default source organization.";
    }

    [RelayCommand]
    private async Task SetSelectedAsDefaultDestination()
    {
        if (SelectedOrganization is null) { StatusText = "Select an organization first."; return; }
        var document = await _organizationService.LoadAsync();
        // Mirror of the source command: the current source is kept unless it is missing or equals
        // the new destination.
        var sourceId = document.DefaultSourceOrganizationId is not null && Guid.TryParse(document.DefaultSourceOrganizationId, out var currentSource)
            ? currentSource : Guid.Empty;
        if (sourceId == Guid.Empty || sourceId == SelectedOrganization.Id)
        {
            var replacement = Organizations.FirstOrDefault(organization => organization.IsEnabled && organization.Id != SelectedOrganization.Id);
            if (replacement is null) { StatusText = "At least two enabled organizations are required."; return; }
            sourceId = replacement.Id;
        }
        // The argument order is source first, then destination.
        await _organizationService.SetDefaultsAsync(sourceId, SelectedOrganization.Id);
        await _history.RecordAsync("Set Default Destination Organization", SelectedOrganization, SelectedOrganization.Domain, null, LocalConfigurationResult());
        await RefreshDefaultSelectionStateAsync();
        StatusText = $"{SelectedOrganization.DisplayName} is now the default destination organization.";
    }

    /// <summary>
    /// Changes the page selection to the given organization before testing it. Success means
    /// ConnectionStatus starts with "Passed", ignoring case. If a test is already running, the
    /// inner call returns at once and the status is usually "Testing...", so the result is false.
    /// </summary>
    public async Task<bool> TestOrganizationAsync(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        SelectedOrganization = organization;
        await TestSelectedOrganization();
        return ConnectionStatus is not null && ConnectionStatus.StartsWith("Passed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fixed successful result attached to history entries for changes that only touch local
    /// configuration, with no remote call behind them.
    /// </summary>
    private static AdministrativeOperationResult LocalConfigurationResult() => new(true, 0, "", "", "Local organization configuration updated", "Local configuration");

    [RelayCommand]
    private async Task TestSelectedOrganization()
    {
        // The organization is captured here so that the callbacks and the final writes below use
        // the tested organization even if the selection changes while awaiting.
        var organization = SelectedOrganization;
        if (organization is null) { ConnectionStatus = "Not tested"; StatusText = "No organization is selected."; return; }
        // Re-entry guard: a second invocation during a running test returns without touching any
        // status.
        if (IsTestingConnection) { return; }
        try
        {
            IsTestingConnection = true;
            ConnectionStatus = "Testing...";
            // The visible list is reset to the six NotRun placeholders and saved at once. Until
            // progress arrives, the stored state for this organization is that placeholder set
            // with "Testing...".
            ResetDiagnosticResults();
            PersistCurrentDiagnosticState(organization.Id);
            StatusText = $"Testing {organization.DisplayName}...";
            // Demo mode never calls the connector or the diagnostics service; it only runs the
            // authorization check and builds simulated results.
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.SetOrganization(organization.Domain);
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
                // The diagnostics scope stays open for the rest of the demo block. A non-blank
                // error from Validate is thrown, and the catch below turns it into "Connection
                // failed".
                using var diagnosticScope = WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard.BeginConnectionDiagnostics();
                var authorizationError = WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard
                    .Validate(organization, WorkspaceAdminTools.Services.Authorization.OrganizationPermission.PerformAdminActions);
                if (!string.IsNullOrWhiteSpace(authorizationError)) { throw new UnauthorizedAccessException(authorizationError); }
                // The placeholders are cleared because the demo list differs from them: it adds a
                // "domain" entry, giving seven results, all Passed and sharing one completion
                // time.
                DiagnosticResults.Clear();
                var completedAt = DateTimeOffset.UtcNow;
                foreach (var (key, name, message) in new (string Key, string Name, string Message)[]
                {
                    ("domain", "Workspace domain", $"Verified simulated Workspace domain {organization.Domain}."),
                    ("directory", "Directory Users", "Simulated Directory Users read access is available."),
                    ("gmail-delegation", "Gmail Delegation", "Simulated Gmail Delegation read access is available."),
                    ("gmail-settings", "Gmail Settings", "Simulated Gmail Settings read access is available."),
                    ("calendar", "Calendar", "Simulated Calendar read access is available."),
                    ("drive", "Drive", "Simulated Drive read access is available."),
                    ("reports", "Reports", "Simulated Reports read access is available.")
                })
                {
                    DiagnosticResults.Add(new ConnectorDiagnosticResult { Key = key, Name = name, Description = $"Tests {name} read access.", Status = ConnectorDiagnosticStatus.Passed, Message = message, SuggestedAction = "No remediation is required.", CompletedAt = completedAt });
                }
                ConnectionStatus = "Passed — simulated connector and required capabilities are available.";
                LastTested = DateTime.Now.ToString("g");
                TestedUserCount = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current.Users.Count;
                TestedSharedContactCount = 8;
                StatusText = $"{organization.DisplayName}: simulated {organization.ConnectorDisplayName} connection passed.";
                // The final demo state is saved here; the return skips the real path, but the
                // finally block still clears IsTestingConnection.
                PersistCurrentDiagnosticState(organization.Id);
                return;
            }
            // If no capabilities are registered, or the connector cannot test, the test stops
            // early. The placeholder results are saved with a failure or unsupported status.
            var capabilities = _connectorManager.GetCapabilities(organization.ConnectorType);
            if (capabilities is null) { ConnectionStatus = "Connection failed"; StatusText = $"No connector capabilities are registered for {organization.ConnectorDisplayName}."; PersistCurrentDiagnosticState(organization.Id); return; }
            if (!capabilities.SupportsConnectionTesting) { ConnectionStatus = "Testing is not supported"; StatusText = $"{organization.ConnectorDisplayName} does not support connection testing."; PersistCurrentDiagnosticState(organization.Id); return; }
            // The progress callback may run off the UI thread, so each update is posted to the
            // dispatcher. Stored progress is always updated for the tested organization, but the
            // visible fields change only while it is still selected.
            var diagnostics = await _diagnosticsService.RunAsync(organization, (message, result) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateStoredDiagnosticProgress(organization.Id, message, result);
                    if (SelectedOrganization?.Id != organization.Id) { return; }
                    ConnectionStatus = message;
                    StatusText = $"{organization.DisplayName}: {message}";
                    UpdateDiagnosticProgress(message, result);
                });
            });
            // Results are merged into the visible list only if the user has not moved to another
            // organization while the test ran. The stored state below is still written for the
            // tested organization regardless.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Each returned result replaces the visible entry with the same name, or is
                // appended if no entry has that name.
                if (SelectedOrganization?.Id != organization.Id) { return; }
                foreach (var result in diagnostics)
                {
                    ReplaceDiagnostic(result);
                }
            });
            // Only Passed and Failed are counted, so any other status counts toward neither.
            // Example: six results with five Passed and one Failed give "5 diagnostic(s) passed, 1
            // failed". That first failure's name and the first line of its message form the final
            // status.
            var passed = diagnostics.Count(result => result.Status == ConnectorDiagnosticStatus.Passed);
            var failed = diagnostics.Count(result => result.Status == ConnectorDiagnosticStatus.Failed);
            var firstFailure = diagnostics.FirstOrDefault(result => result.Status == ConnectorDiagnosticStatus.Failed);
            var finalConnectionStatus = firstFailure is null
                ? "Passed — all required capabilities are available."
                : $"Failed — {firstFailure.Name}: {FirstLine(firstFailure.Message)}";
            var finalLastTested = DateTime.Now.ToString("g");
            // The visible status and time change only if the tested organization is still
            // selected. StatusText below is updated in either case.
            if (SelectedOrganization?.Id == organization.Id)
            {
                ConnectionStatus = finalConnectionStatus;
                LastTested = finalLastTested;
            }
            StatusText = $"{organization.DisplayName}: {passed} diagnostic(s) passed, {failed} failed.";
            // The final diagnostics replace whatever the progress callbacks stored for this
            // organization, including entries they never matched.
            _diagnosticStates[organization.Id] = new OrganizationDiagnosticState
            {
                ConnectionStatus = finalConnectionStatus,
                LastTested = finalLastTested,
                Results = diagnostics.ToList()
            };
            _diagnosticStateStore.Save(_diagnosticStates);
        }
        catch (Exception exception)
        {
            // The visible fields are overwritten whatever is selected now, but they are saved
            // under the tested organization's Id only while it is still the selection.
            ConnectionStatus = "Connection failed";
            LastTested = DateTime.Now.ToString("g");
            TestedUserCount = 0;
            TestedSharedContactCount = 0;
            StatusText = $"Unable to connect to {organization.DisplayName}: {exception.Message}";
            if (SelectedOrganization?.Id == organization.Id) { PersistCurrentDiagnosticState(organization.Id); }
        }
        finally
        {
            // Runs on every exit path, including the demo return and exceptions, so the next test
            // is not blocked.
            IsTestingConnection = false;
        }
    }

    /// <summary>
    /// With no selection the visible list is left empty. Otherwise it holds the six real-path
    /// placeholders; the demo-only "domain" entry is not among them.
    /// </summary>
    private void ResetDiagnosticResults()
    {
        DiagnosticResults.Clear();
        if (SelectedOrganization is null)
        {
            return;
        }

        var diagnostics = new[]
        {
            ("directory", "Directory Users"),
            ("gmail-delegation", "Gmail Delegation"),
            ("gmail-settings", "Gmail Settings"),
            ("calendar", "Calendar"),
            ("drive", "Drive"),
            ("reports", "Reports")
        };

        foreach (var (key, name) in diagnostics)
        {
            DiagnosticResults.Add(new ConnectorDiagnosticResult
            {
                Key = key,
                Name = name,
                Description = $"Tests {name} read access.",
                Status = ConnectorDiagnosticStatus.NotRun,
                Message = "Not tested. Click Test connection to run this diagnostic."
            });
        }
    }

    private void RestoreDiagnosticResults(OrganizationProfile? organization)
    {
        DiagnosticResults.Clear();
        // A stored state is restored whole, including its status text and time. Without one,
        // ConnectionStatus and LastTested keep their current values and only the list is reset.
        if (organization is not null && _diagnosticStates.TryGetValue(organization.Id, out var state))
        {
            ConnectionStatus = state.ConnectionStatus;
            LastTested = state.LastTested;
            foreach (var result in state.Results)
                DiagnosticResults.Add(result);
            return;
        }

        ResetDiagnosticResults();
    }

    private void PersistCurrentDiagnosticState(Guid organizationId)
    {
        // Snapshots the visible list into a new List, so later edits to DiagnosticResults do not
        // change the stored entry. The whole dictionary is saved on each call.
        _diagnosticStates[organizationId] = new OrganizationDiagnosticState
        {
            ConnectionStatus = ConnectionStatus,
            LastTested = LastTested,
            Results = DiagnosticResults.ToList()
        };
        _diagnosticStateStore.Save(_diagnosticStates);
    }

    private void UpdateStoredDiagnosticProgress(Guid organizationId, string message, ConnectorDiagnosticResult? result)
    {
        // Progress can arrive for an organization with no stored state yet; it then starts from a
        // fresh placeholder list.
        if (!_diagnosticStates.TryGetValue(organizationId, out var state))
        {
            state = new OrganizationDiagnosticState { Results = CreateDefaultDiagnostics() };
            _diagnosticStates[organizationId] = state;
        }
        // With a result, the entry is matched by name, ignoring case. Without one, it is the first
        // entry whose name appears in the message, so "Checking Drive access" marks Drive as
        // Running. If nothing matches, only the stored status text changes, and a result with a
        // new name is not added.
        var existing = state.Results.FirstOrDefault(item => result is not null
            ? string.Equals(item.Name, result.Name, StringComparison.OrdinalIgnoreCase)
            : message.Contains(item.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            var index = state.Results.IndexOf(existing);
            state.Results[index] = result ?? new ConnectorDiagnosticResult
            {
                Key = existing.Key,
                Name = existing.Name,
                Description = existing.Description,
                Status = ConnectorDiagnosticStatus.Running,
                Message = message,
                SuggestedAction = existing.SuggestedAction,
                IsRequired = existing.IsRequired
            };
        }
        state.ConnectionStatus = message;
        _diagnosticStateStore.Save(_diagnosticStates);
    }

    /// <summary>
    /// Builds the same six placeholders as ResetDiagnosticResults, as a new list for stored state
    /// rather than the visible collection.
    /// </summary>
    private static List<ConnectorDiagnosticResult> CreateDefaultDiagnostics() =>
        new[]
        {
            ("directory", "Directory Users"),
            ("gmail-delegation", "Gmail Delegation"),
            ("gmail-settings", "Gmail Settings"),
            ("calendar", "Calendar"),
            ("drive", "Drive"),
            ("reports", "Reports")
        }.Select(item => new ConnectorDiagnosticResult
        {
            Key = item.Item1,
            Name = item.Item2,
            Description = $"Tests {item.Item2} read access.",
            Status = ConnectorDiagnosticStatus.NotRun,
            Message = "Not tested. Click Test connection to run this diagnostic."
        }).ToList();

    /// <summary>
    /// The visible-list counterpart of the stored progress update. A full result is replaced or
    /// appended by name, while a bare message marks the first entry whose name it contains as
    /// Running.
    /// </summary>
    private void UpdateDiagnosticProgress(string message, ConnectorDiagnosticResult? result)
    {
        if (result is not null)
        {
            ReplaceDiagnostic(result);
            return;
        }

        var existing = DiagnosticResults.FirstOrDefault(item => message.Contains(item.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is null) return;
        var index = DiagnosticResults.IndexOf(existing);
        DiagnosticResults[index] = new ConnectorDiagnosticResult
        {
            Key = existing.Key,
            Name = existing.Name,
            Description = existing.Description,
            Status = ConnectorDiagnosticStatus.Running,
            Message = message,
            SuggestedAction = existing.SuggestedAction,
            IsRequired = existing.IsRequired
        };
    }

    private void ReplaceDiagnostic(ConnectorDiagnosticResult result)
    {
        // Names are compared ignoring case, so a result named "drive" replaces the "Drive"
        // placeholder instead of being added.
        var existing = DiagnosticResults.FirstOrDefault(item => string.Equals(item.Name, result.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            DiagnosticResults.Add(result);
            return;
        }

        var index = DiagnosticResults.IndexOf(existing);
        DiagnosticResults[index] = result;
    }

    /// <summary>
    /// "Quota exceeded\r\nDetails" yields "Quota exceeded". An empty message, or one made only of
    /// line breaks, yields the fallback text.
    /// </summary>
    private static string FirstLine(string value) =>
        value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "No reason was returned.";

    private async Task RefreshDefaultSelectionStateAsync()
    {
        var document = await _organizationService.LoadAsync();
        // A null or unparseable id leaves Guid.Empty, which matches no organization unless one has
        // an empty Id, so the name shows "Not selected".
        Guid.TryParse(document.DefaultSourceOrganizationId, out var sourceId);
        Guid.TryParse(document.DefaultDestinationOrganizationId, out var destinationId);
        var sourceOrganization = Organizations.FirstOrDefault(organization => organization.Id == sourceId);
        var destinationOrganization = Organizations.FirstOrDefault(organization => organization.Id == destinationId);
        DefaultSourceName = sourceOrganization?.DisplayName ?? "Not selected";
        DefaultDestinationName = destinationOrganization?.DisplayName ?? "Not selected";
        IsSelectedDefaultSource = SelectedOrganization is not null && SelectedOrganization.Id == sourceId;
        IsSelectedDefaultDestination = SelectedOrganization is not null && SelectedOrganization.Id == destinationId;
    }

    /// <summary>
    /// Shortcut to the current demo data used by the demo refresh helpers below.
    /// </summary>
    private WorkspaceAdminTools.Services.Demo.DemoOrganizationState DemoState =>
        WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current;
    private void DemoRefreshSuggestions()
    {
        _accountGovernanceDirectoryUsers.Clear(); _accountGovernanceUsersByEmail.Clear(); _accountGovernanceUsersByDisplayName.Clear();
        // In the email map a later user with the same email replaces an earlier one. The
        // display-name map keeps the first user with each non-blank name and skips blank names.
        foreach (var user in DemoState.Users) { _accountGovernanceDirectoryUsers.Add(user); _accountGovernanceUsersByEmail[user.Email] = user; if (!string.IsNullOrWhiteSpace(user.DisplayName) && !_accountGovernanceUsersByDisplayName.ContainsKey(user.DisplayName)) _accountGovernanceUsersByDisplayName[user.DisplayName] = user; }
        // Filtering with an empty string refills each suggestion list from the rebuilt lookups.
        // Email-based and display-name-based lists use their matching filter.
        FilterAccountGovernanceEmailSuggestions(string.Empty, GenericIdEmailSuggestions); FilterAccountGovernanceDisplayNameSuggestions(string.Empty, GenericIdDisplayNameSuggestions); FilterAccountGovernanceEmailSuggestions(string.Empty, GenericIdOwnerSuggestions); FilterAccountGovernanceEmailSuggestions(string.Empty, FreelancerEmailSuggestions); FilterAccountGovernanceDisplayNameSuggestions(string.Empty, FreelancerDisplayNameSuggestions); FilterAccountGovernanceEmailSuggestions(string.Empty, FreelancerPmSuggestions);
        AccountGovernanceManagementGroupSuggestions.Clear(); GenericIdManagementGroupSuggestions.Clear(); FreelancerManagementGroupSuggestions.Clear();
        // Group names are sorted ignoring case and added in that order to all three group
        // suggestion lists.
        foreach (var group in DemoState.ManagementGroups.Select(x => x.DisplayName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) { AccountGovernanceManagementGroupSuggestions.Add(group); GenericIdManagementGroupSuggestions.Add(group); FreelancerManagementGroupSuggestions.Add(group); }
    }

    private Task DemoRefreshManagementGroupsAsync()
    {
        // Copies the demo groups into the master list, then mirrors them into OrganizationalUnits
        // before decoration. The work is synchronous and returns a completed task.
        _allManagementGroups.Clear(); _allManagementGroups.AddRange(DemoState.ManagementGroups);
        OrganizationalUnits.Clear(); foreach (var group in _allManagementGroups) OrganizationalUnits.Add(group);
        DecorateManagementGroups(); OuStatus = $"Loaded {OrganizationalUnits.Count:N0} Management Groups.";
        return Task.CompletedTask;
    }
}

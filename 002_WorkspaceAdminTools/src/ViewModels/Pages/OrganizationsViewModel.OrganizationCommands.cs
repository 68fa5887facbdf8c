/*
 * Runs the Organizations page's profile commands: adding, configuring, updating, enabling or
 * disabling, choosing default source and destination, repairing cloud provisioning, and testing
 * connections. Most async methods open a view operation with BeginOrganizationViewOperation, pass
 * their awaits through orgScope.Await, and catch StaleOrganizationViewException to end quietly
 * once the operation is no longer current. Profile writes go through the organization service, and
 * RefreshAsync then reloads the list. When cloud organization services are present, adding or
 * reconfiguring a profile first checks the cloud organizations by primary domain. Diagnostic
 * results are kept per organization id in _diagnosticStates, which is saved through
 * _diagnosticStateStore and copied back into the visible list by RestoreDiagnosticResults.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using System.Collections.Generic;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Route-owned view model for the Organizations page.
///
/// Owns the profile list, saved diagnostic state, and explicit connectivity test
/// commands. Transport, credential, and directory access workflows are delegated
/// to their respective services.
/// </summary>
public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Finds the cloud organization whose domain matches the selected profile and asks the cloud
    /// client to repair its provisioning. It returns null when the view operation goes stale. It
    /// throws InvalidOperationException when nothing is selected, when the user is not an Owner,
    /// when the client is not a WorkspaceAuditApiClient, or when no usable cloud match exists.
    /// </summary>
    public async Task<OrganizationProvisioningRepairResult?> RepairSelectedOrganizationProvisioningAsync(
        CancellationToken cancellationToken = default)
    {
        // The scope is taken before any check, so both awaited cloud calls below are tied to it. A
        // run that is no longer current ends in the catch and returns null.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            var organization = SelectedOrganization ?? throw new InvalidOperationException("Select an organization first.");

            if (!_isCloudOwner(organization))
            {
                throw new InvalidOperationException(
                    "Only an Owner of this organization can repair provisioning.");
            }

            // The pattern match both checks the type and binds client, because
            // GetOrganizationsAsync and RepairOrganizationProvisioningAsync are called here on
            // that concrete type.
            if (_cloudOrganizations is not WorkspaceAuditApiClient client)
            {
                throw new InvalidOperationException(
                    "Cloud organization services are unavailable.");
            }

            var organizations = await orgScope.Await(client.GetOrganizationsAsync(cancellationToken));
            // Both domains are trimmed of whitespace and of leading '@' characters and compared
            // ignoring case. For example, " @Example.com" on one side matches "example.com" on the
            // other.
            var cloudOrganization =
                organizations.FirstOrDefault(
                    item =>
                        string.Equals(
                            item.PrimaryDomain.Trim().TrimStart('@'),
                            organization.Domain.Trim().TrimStart('@'),
                            StringComparison.OrdinalIgnoreCase));

            // A match with a blank OrganizationId is handled like no match, because the repair
            // request is sent by that id.
            if (cloudOrganization is null ||
                string.IsNullOrWhiteSpace(
                    cloudOrganization.OrganizationId))
            {
                throw new InvalidOperationException(
                    "The selected organization is not available in the cloud session.");
            }

            return await orgScope.Await(client.RepairOrganizationProvisioningAsync(
                cloudOrganization.OrganizationId,
                cancellationToken));
        }
        catch (StaleOrganizationViewException)
        {
            // Only staleness is turned into null; every other exception reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Saves a profile by adding it when no stored profile matches, or by updating the match under
    /// the stored id. In demo mode the domain must pass the demo gate, and matching uses id or
    /// domain. Otherwise matching uses the trimmed domain or the trimmed name, and an update also
    /// requires the cloud to list the domain. If it does not, OrganizationRecoveryRequiredException
    /// is thrown.
    /// </summary>
    public async Task ConfigureOrganizationAsync(OrganizationProfile organization)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            ArgumentNullException.ThrowIfNull(organization);
            if (DemoIsolationGate.IsActive)
            {
                DemoIsolationGate.AssertAllowedDemoDomain(organization.Domain);
                // Demo matching compares ids, or exact domains ignoring case without trimming.
                // These demo calls are awaited directly rather than through orgScope.Await.
                var demoExisting = (await _organizationService.LoadAsync()).Organizations.FirstOrDefault(item =>
                    item.Id == organization.Id || string.Equals(item.Domain, organization.Domain, StringComparison.OrdinalIgnoreCase));
                if (demoExisting is null)
                {
                    await _organizationService.AddAsync(organization);
                }
                else
                {
                    // Copying the stored id onto the incoming profile makes the update target the
                    // entry that matched by domain, even when the incoming id differs.
                    organization.Id = demoExisting.Id;
                    await _organizationService.UpdateAsync(organization);
                }
                await RefreshAsync();
                return;
            }
            var document = await orgScope.Await(_organizationService.LoadAsync());

            // Either a domain match or a name match is enough. A profile with a changed domain but
            // an existing name therefore updates that entry. Two null names or two null domains
            // also compare equal here.
            var existing = document.Organizations.FirstOrDefault(item =>
                string.Equals(item.Domain?.Trim(), organization.Domain?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Name?.Trim(), organization.Name?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                // With no match, the work is handed to AddOrganizationAsync, which runs its own
                // service validation and cloud creation steps.
                await orgScope.Await(AddOrganizationAsync(organization));
                return;
            }

            // Validation runs here only on the update path; the add path relies on
            // ValidateAddAsync instead.
            var errors = OrganizationProfileValidator.Validate(organization);

            if (errors.Count > 0)
            {
                throw new InvalidOperationException(string.Join(" ", errors));
            }

            organization.Id = existing.Id;

            // Unlike the repair lookup, this domain comparison does not trim. A cloud domain
            // missing from the list blocks the update before anything is written locally. When the
            // domain is found, the cloud session is refreshed first.
            if (_cloudOrganizations is not null)
            {
                var cloudOrganizations =
                    await orgScope.Await(_cloudOrganizations
                        .GetOrganizationsAsync());

                var available =
                    cloudOrganizations.Any(item =>
                        string.Equals(
                            item.PrimaryDomain,
                            organization.Domain,
                            StringComparison.OrdinalIgnoreCase));

                if (!available)
                {
                    throw new OrganizationRecoveryRequiredException(
                        organization.Domain);
                }
                if (_refreshCloudSession is not null)
                {
                    await orgScope.Await(_refreshCloudSession());
                }
            }
            // The local store is written only after the cloud checks pass, and the list is
            // reloaded afterwards.
            await orgScope.Await(_organizationService.UpdateAsync(organization));
            await orgScope.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Saves an edited profile over the stored profile with the same id, then reloads the list.
    /// </summary>
    public async Task UpdateOrganizationAsync(Guid organizationId, OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // The id argument replaces whatever id the profile carried, so the caller decides which
        // stored entry is overwritten. This method opens no view operation, so staleness never
        // cancels it.
        organization.Id = organizationId;
        var errors = OrganizationProfileValidator.Validate(organization);
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", errors));
        }

        await _organizationService.UpdateAsync(organization);
        await RefreshAsync();
    }

    /// <summary>
    /// Validates a new profile with the service and makes sure the cloud lists its domain, creating
    /// the cloud organization when it is missing. It then refreshes the cloud session, stores the
    /// profile locally and reloads. In demo mode, only the demo domain gate, validation, the local
    /// add and the reload run, and those awaits bypass orgScope.
    /// </summary>
    public async Task AddOrganizationAsync(
        OrganizationProfile organization)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            ArgumentNullException.ThrowIfNull(organization);
            if (DemoIsolationGate.IsActive)
            {
                DemoIsolationGate.AssertAllowedDemoDomain(organization.Domain);
                await _organizationService.ValidateAddAsync(organization);
                await _organizationService.AddAsync(organization);
                await RefreshAsync();
                return;
            }

            await orgScope.Await(
                _organizationService
                    .ValidateAddAsync(
                        organization));

            if (_cloudOrganizations is not null)
            {
                var cloudOrganizations =
                    await orgScope.Await(_cloudOrganizations.GetOrganizationsAsync());

                var available =
                    cloudOrganizations.Any(item =>
                        string.Equals(
                            item.PrimaryDomain,
                            organization.Domain,
                            StringComparison.OrdinalIgnoreCase));

                // A domain the cloud does not list is created there from the display name and
                // domain. A 409 Conflict from that call becomes
                // OrganizationRecoveryRequiredException, with the cloud error as the inner
                // exception. The filter excludes StaleOrganizationViewException, so a stale signal
                // still reaches the outer catch.
                if (!available)
                {
                    try
                    {
                        await orgScope.Await(
                            _cloudOrganizations.CreateOrganizationAsync(
                                organization.DisplayName,
                                organization.Domain));
                    }
                    catch (CloudApiException exception)
                        when (
                            exception.StatusCode ==
                            HttpStatusCode.Conflict &&
                            !(exception is
                                StaleOrganizationViewException))
                    {
                        throw new OrganizationRecoveryRequiredException(
                            organization.Domain,
                            exception);
                    }
                }

                if (_refreshCloudSession is not null)
                {
                    await orgScope.Await(_refreshCloudSession());
                }
            }

            // The local add runs last, so a failed cloud step leaves nothing stored locally.
            await orgScope.Await(_organizationService.AddAsync(organization));
            await orgScope.Await(RefreshAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Applies context changes on the UI thread through a guarded callback. A snapshot whose
    /// revision no longer equals the current context revision is dropped, so an older event queued
    /// behind a newer one cannot move the selection.
    /// </summary>
    private void OnOrganizationContextChanged(
        object? sender,
        OrganizationContextChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(GuardOrganizationCallback(() =>
        {
            if (e.Snapshot.Revision !=
                _organizationContext.Current.Revision)
            {
                return;
            }

            var activeId =
                e.Snapshot.ActiveOrganization?.Id;

            // With no active organization in the snapshot, the current selection is left
            // unchanged.
            if (activeId is null)
            {
                return;
            }

            var updated =
                Organizations.FirstOrDefault(
                    organization =>
                        organization.Id == activeId.Value);

            if (updated is null)
            {
                // The active organization is not in the loaded list yet. A reload is started
                // without awaiting, and the selection is not set in this call.
                _ = RefreshAsync();
                return;
            }

            if (updated is not null &&
                SelectedOrganization?.Id != updated.Id)
            {
                // The selection is reassigned only when the id differs, so an event for the
                // organization already selected changes nothing.
                SelectedOrganization = updated;
            }
        }));
    }
    /// <summary>
    /// This is false with no selection, so _isCloudOwner is only asked about a real profile.
    /// </summary>
    public bool IsRepairProvisioningVisible =>
        SelectedOrganization is not null &&
        _isCloudOwner(SelectedOrganization);

    /// <summary>
    /// The heading falls back to the plain title when nothing is selected; otherwise the
    /// organization name is prefixed.
    /// </summary>
    public string NotificationDeliveryHeading =>
        SelectedOrganization is null
            ? "Notification Delivery"
            : $"{SelectedOrganization.Name} Notification Delivery";

    public string ConnectionStatusHeading =>
        SelectedOrganization is null
            ? "Connection Status"
            : $"{SelectedOrganization.Name} Connection Status";

    /// <summary>
    /// Unlike IsRepairProvisioningVisible, this passes SelectedOrganization to _isCloudOwner even
    /// when it is null.
    /// </summary>
    public bool IsSelectedOrganizationOwner =>
        _isCloudOwner(SelectedOrganization);

    private async Task RefreshGovernanceAfterOrganizationSelectionAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            // Give a governance load that is already running a short time to finish
            // before loading the current section.
            orgScope.ThrowIfStale();
            // This polls at most 40 times at 50 ms each, so it waits about two seconds at most.
            // After that it carries on even if the earlier load is still running.
            for (var attempt = 0; attempt < 40 && IsGovernanceSectionLoading; attempt++)
            {
                await orgScope.Await(Task.Delay(50));
            }

            // Only the Generic IDs and Freelancers sections are reloaded, and only when an
            // organization is selected.
            if (SelectedOrganization is not null &&
                (IsGenericIdsSection || IsFreelancersSection))
            {
                await orgScope.Await(LoadCurrentGovernanceSectionAsync());
            }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// CommunityToolkit's RelayCommand generates a bindable command from this method. When no
    /// action is assigned, invoking it does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenSensitiveUsers()
    {
        OpenSensitiveUsersAction?.Invoke();
    }

    /// <summary>
    /// Selects the organizations that should be shown to the current
    /// signed-in user. When a list of authorized cloud organizations is
    /// available, configured local organizations are retained only when
    /// that list holds the same domain.
    /// </summary>
    internal static OrganizationProfile[] VisibleOrganizationProfiles(
        IEnumerable<OrganizationProfile> configured,
        IReadOnlyList<WorkspaceAdminTools.Services.Cloud.CloudOrganization>? authorized)
    {
        // A null authorized list gives null domains, so every configured profile is kept. An empty
        // list gives an empty set and keeps none. With authorized ["Example.com"], a configured
        // "example.com" is kept and "other.org" is dropped, assuming NormalizeDomain maps those
        // values to themselves.
        var domains = authorized?
            .Select(item => NormalizeDomain(item.PrimaryDomain))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return configured
            .Where(item => domains is null ||
                domains.Contains(NormalizeDomain(item.Domain)))
            .ToArray();
    }

    [RelayCommand]
    private void AddOrganization()
    {
        StatusText = "The Add Organization wizard will be connected in the next phase.";
    }

    [RelayCommand]
    private void EditSelectedOrganization()
    {
        if (SelectedOrganization is null)
        {
            StatusText = "Select an organization to edit.";
            return;
        }

        StatusText = $"Editing {SelectedOrganization.DisplayName} will be connected in the next phase.";
    }

    /// <summary>
    /// For a cloud Owner with cloud services, this flips DisabledForAll through
    /// SetOrganizationDisabledForAllAsync and returns. Otherwise it flips the local IsEnabled flag,
    /// saves, records history, reloads and reselects. Any failure other than staleness is reported
    /// in StatusText.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSelectedOrganization()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (SelectedOrganization is null)
            {
                StatusText = "Select an organization first.";
                return;
            }

            var updated = SelectedOrganization.Clone();

            if (_cloudOrganizations is not null &&
                _isCloudOwner(SelectedOrganization))
            {
                // The cloud path passes a default cancellation token, and it sets no StatusText or
                // local history here.
                await orgScope.Await(
                    SetOrganizationDisabledForAllAsync(
                        SelectedOrganization,
                        !SelectedOrganization.DisabledForAll,
                        default));

                return;
            }

            // The flag is flipped on the clone, and that clone is what gets saved and recorded.
            updated.IsEnabled = !updated.IsEnabled;
            await orgScope.Await(_organizationService.UpdateAsync(updated));
            await orgScope.Await(_history.RecordAsync(updated.IsEnabled ?
                    "Enable Organization Configuration" :
                    "Disable Organization Configuration",
                updated, updated.Domain, null, LocalConfigurationResult()));
            await orgScope.Await(RefreshAsync());

            // After the reload, the entry with the same id is looked up and selected. If none is
            // found, the selection stays as RefreshAsync left it.
            foreach (var organization in Organizations)
            {
                if (organization.Id == updated.Id)
                {
                    SelectedOrganization = organization;
                    break;
                }
            }

            StatusText = updated.IsEnabled
                ? $"{updated.DisplayName} enabled."
                : $"{updated.DisplayName} disabled.";
        }
        catch (StaleOrganizationViewException)
        {
        }
        catch (Exception exception)
        {
            StatusText = $"Could not change organization status. {exception.Message}";
        }
    }

    /// <summary>
    /// Makes the selected organization the default source, while keeping a default destination that
    /// differs from it. Nothing is saved when no other enabled organization exists.
    /// </summary>
    [RelayCommand]
    private async Task SetSelectedAsDefaultSource()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (SelectedOrganization is null)
            {
                StatusText = "Select an organization first.";
                return;
            }

            var document = await orgScope.Await(_organizationService.LoadAsync());
            Guid defaultDestinationId;
            // A missing or unparsable stored destination id becomes Guid.Empty.
            var destinationId = Guid.TryParse(document.DefaultDestinationOrganizationId,
                out defaultDestinationId) ? defaultDestinationId : Guid.Empty;

            // An empty destination, or one equal to the new source, is replaced by the first
            // enabled other organization in the list. Example: with A selected, stored destination
            // A and list [A, B enabled], the destination becomes B. If only A is enabled, the
            // message is shown and nothing is saved.
            if (destinationId == Guid.Empty || destinationId == SelectedOrganization.Id)
            {
                var alternate = Organizations.FirstOrDefault(organization =>
                    organization.IsEnabled && organization.Id != SelectedOrganization.Id);

                if (alternate is null)
                {
                    StatusText = "At least two enabled organizations are required.";
                    return;
                }

                destinationId = alternate.Id;
            }

            // Both defaults are saved as one pair. History is recorded afterwards, and then the
            // default-selection state is refreshed.
            await orgScope.Await(_organizationService.SetDefaultsAsync(SelectedOrganization.Id, destinationId));
            await orgScope.Await(_history.RecordAsync("Set Default Source Organization",
                SelectedOrganization, SelectedOrganization.Domain, null, LocalConfigurationResult()));
            await orgScope.Await(RefreshDefaultSelectionStateAsync());
            StatusText = $"{SelectedOrganization.DisplayName} is now the default source organization.";
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// This mirrors SetSelectedAsDefaultSource with the roles swapped. The stored source is kept
    /// unless it is empty or equals the selection.
    /// </summary>
    [RelayCommand]
    private async Task SetSelectedAsDefaultDestination()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            if (SelectedOrganization is null)
            {
                StatusText = "Select an organization first.";
                return;
            }

            var document = await orgScope.Await(_organizationService.LoadAsync());
            Guid defaultSourceId;
            var sourceId = Guid.TryParse(document.DefaultSourceOrganizationId,
                out defaultSourceId) ? defaultSourceId : Guid.Empty;

            if (sourceId == Guid.Empty || sourceId == SelectedOrganization.Id)
            {
                var alternate = Organizations.FirstOrDefault(organization =>
                    organization.IsEnabled && organization.Id != SelectedOrganization.Id);

                if (alternate is null)
                {
                    StatusText = "At least two enabled organizations are required.";
                    return;
                }

                sourceId = alternate.Id;
            }

            await orgScope.Await(_organizationService.SetDefaultsAsync(sourceId, SelectedOrganization.Id));
            await orgScope.Await(_history.RecordAsync("Set Default Destination Organization",
                SelectedOrganization, SelectedOrganization.Domain, null, LocalConfigurationResult()));
            await orgScope.Await(RefreshDefaultSelectionStateAsync());
            StatusText = $"{SelectedOrganization.DisplayName} is now the default destination organization.";
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Selects the profile, runs the same test as the command, and reads the outcome from
    /// ConnectionStatus. It returns true for "Connected" or any status starting with "Passed", so
    /// the demo and full-pass results both return true. Any status starting with "Failed" returns
    /// false, as does staleness.
    /// </summary>
    public async Task<bool> TestOrganizationAsync(
        OrganizationProfile organization)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
            ArgumentNullException.ThrowIfNull(organization);
            SelectedOrganization = organization;
            await orgScope.Await(TestSelectedOrganization());

            return string.Equals(
                ConnectionStatus,
                "Connected",
                StringComparison.OrdinalIgnoreCase) ||
                ConnectionStatus?.StartsWith("Passed", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (StaleOrganizationViewException)
        {
            return false;
        }
    }

    /// <summary>
    /// This is a fixed successful result with exit code 0, recorded in history for changes that
    /// only touch local configuration.
    /// </summary>
    private static AdministrativeOperationResult LocalConfigurationResult() =>
        new(
            Success: true,
            ExitCode: 0,
            StandardOutput: "",
            StandardError: "",
            CommandPreview: "Local organization configuration updated",
            ConnectorMethod: "Local configuration");

    /// <summary>
    /// Tests the selected organization's connector and keeps its diagnostic state. The outer try
    /// absorbs staleness. The inner try reports every other failure as "Connection failed", and its
    /// finally block clears IsTestingConnection.
    /// </summary>
    [RelayCommand]
    private async Task TestSelectedOrganization()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        var organization = SelectedOrganization;
        if (organization is null)
        {
            ConnectionStatus = "Not tested";
            StatusText = "No organization is selected.";
            return;
        }

        // IsTestingConnection acts as a reentry guard, so a second call during a test returns with
        // no changes.
        if (IsTestingConnection)
        {
            return;
        }

        try
        {
            // The placeholder rows and the "Testing..." status are saved straight away. The saved
            // state for this organization therefore shows a test in progress until the run
            // finishes.
            IsTestingConnection = true;
            ConnectionStatus = "Testing...";
            ResetDiagnosticResults();
            PersistCurrentDiagnosticState(organization.Id);
            StatusText = $"Testing {organization.DisplayName}...";
            // Demo mode checks operation availability and admin-action authorization. It then
            // fills seven passed rows sharing one completion time and takes the user count from
            // the demo runtime.
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.SetOrganization(organization.Domain);
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOperationAvailable(false);
                // The using declaration disposes the diagnostics scope when the demo block ends,
                // including on the authorization throw below.
                using var diagnosticScope = WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard.BeginConnectionDiagnostics();
                var authorizationError = WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard
                    .Validate(organization, WorkspaceAdminTools.Services.Authorization.OrganizationPermission.PerformAdminActions);
                // An authorization error is raised as UnauthorizedAccessException, which the catch
                // below reports as "Connection failed".
                if (!string.IsNullOrWhiteSpace(authorizationError)) { throw new UnauthorizedAccessException(authorizationError); }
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
                PersistCurrentDiagnosticState(organization.Id);
                return;
            }

            // A missing capability set, or one without connection testing, ends the run with its
            // status saved and no diagnostics started.
            var capabilities = _connectorManager.GetCapabilities(organization.ConnectorType);

            if (capabilities is null)
            {
                ConnectionStatus = "Connection failed";
                StatusText = $"No connector capabilities are registered for {organization.ConnectorDisplayName}.";
                PersistCurrentDiagnosticState(organization.Id);
                return;
            }

            if (!capabilities.SupportsConnectionTesting)
            {
                ConnectionStatus = "Testing is not supported";
                StatusText = $"{organization.ConnectorDisplayName} does not support connection testing.";
                PersistCurrentDiagnosticState(organization.Id);
                return;
            }

            // The service reports progress through this callback, which is posted to the UI thread
            // and ignored once the scope is no longer current. Stored progress is always updated
            // for the tested organization. The visible fields change only while it is still
            // selected, so switching selection mid-test does not overwrite another organization's
            // display.
            var diagnostics = await orgScope.Await(_diagnosticsService!.RunAsync(
                organization,
                (message, result) => Dispatcher.UIThread.Post(GuardOrganizationCallback(() =>
                {
                    if (!orgScope.IsCurrent)
                    {
                        return;
                    }
                    UpdateStoredDiagnosticProgress(organization.Id, message, result);
                    if (SelectedOrganization?.Id == organization.Id)
                    {
                        ConnectionStatus = message;
                        StatusText = $"{organization.DisplayName}: {message}";
                        UpdateDiagnosticProgress(message, result);
                    }
                }))));

            // InvokeAsync is awaited, so final rows are applied on the UI thread before the counts
            // below. They are applied only if the tested organization is still selected.
            await orgScope.Await(Dispatcher.UIThread.InvokeAsync(GuardOrganizationCallback(() =>
            {
                if (SelectedOrganization?.Id != organization.Id)
                {
                    return;
                }
                foreach (var result in diagnostics)
                {
                    ReplaceDiagnostic(result);
                }
            })));

            // Results with any other status count as neither passed nor failed. Example: 5 passed,
            // 1 failed and 1 skipped gives "5 diagnostic(s) passed, 1 failed."
            var passed = diagnostics.Count(result => result.Status == ConnectorDiagnosticStatus.Passed);
            var failed = diagnostics.Count(result => result.Status == ConnectorDiagnosticStatus.Failed);
            var firstFailure = diagnostics.FirstOrDefault(result => result.Status == ConnectorDiagnosticStatus.Failed);

            // The status names only the first failure, using the first line of its message.
            var finalConnectionStatus = firstFailure is null
                ? "Passed — all required capabilities are available."
                : $"Failed — {firstFailure.Name}: {FirstLine(firstFailure.Message)}";
            var finalLastTested = DateTime.Now.ToString("g");
            // The visible status and time change only for the selected organization, while
            // StatusText is set either way.
            if (SelectedOrganization?.Id == organization.Id)
            {
                ConnectionStatus = finalConnectionStatus;
                LastTested = finalLastTested;
            }
            StatusText = $"{organization.DisplayName}: {passed} diagnostic(s) passed, {failed} failed.";
            // The saved state is built from the final values and the service's results, not from
            // the visible list. It is therefore correct even if the user moved to another
            // organization during the run.
            _diagnosticStates[organization.Id] = new OrganizationDiagnosticState
            {
                ConnectionStatus = finalConnectionStatus,
                LastTested = finalLastTested,
                Results = diagnostics.ToList()
            };
            _diagnosticStateStore.Save(_diagnosticStates);
        }
        catch (Exception exception) when (exception is not StaleOrganizationViewException)
        {
            // Failure resets the tested counts but keeps the placeholder rows. The saved state
            // takes the failure while this organization is still selected.
            ConnectionStatus = "Connection failed";
            LastTested = DateTime.Now.ToString("g");
            TestedUserCount = 0;
            TestedSharedContactCount = 0;
            StatusText = $"Unable to connect to {organization.DisplayName}: {exception.Message}";
            if (SelectedOrganization?.Id == organization.Id)
            {
                PersistCurrentDiagnosticState(organization.Id);
            }
        }
        finally
        {
            // A run that is no longer current leaves IsTestingConnection to whichever operation is
            // now current.
            if (orgScope.IsCurrent)
            {
                IsTestingConnection = false;
            }
        }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Replaces the visible rows with six NotRun placeholders, one per capability, or leaves the
    /// list empty when nothing is selected. Unlike the demo results, there is no workspace domain
    /// row.
    /// </summary>
    private void ResetDiagnosticResults()
    {
        DiagnosticResults.Clear();

        if (SelectedOrganization is null)
        {
            return;
        }

        foreach (var (key, name) in new[]
        {
            ("directory", "Directory Users"),
            ("gmail-delegation", "Gmail Delegation"),
            ("gmail-settings", "Gmail Settings"),
            ("calendar", "Calendar"),
            ("drive", "Drive"),
            ("reports", "Reports")
        })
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

    /// <summary>
    /// Shows the saved state for the organization when one exists: its status, last-tested time and
    /// rows. Otherwise it falls back to placeholders, leaving ConnectionStatus and LastTested as
    /// they were.
    /// </summary>
    private void RestoreDiagnosticResults(OrganizationProfile? organization)
    {
        DiagnosticResults.Clear();
        if (organization is not null &&
            _diagnosticStates.TryGetValue(organization.Id, out var state))
        {
            ConnectionStatus = state.ConnectionStatus;
            LastTested = state.LastTested;
            foreach (var result in state.Results)
            {
                DiagnosticResults.Add(result);
            }

            return;
        }

        ResetDiagnosticResults();
    }

    /// <summary>
    /// Snapshots the visible status, time and rows under the given id, replacing any earlier entry,
    /// and saves the whole dictionary on each call. Callers must make sure the visible fields
    /// belong to that organization.
    /// </summary>
    private void PersistCurrentDiagnosticState(Guid organizationId)
    {
        _diagnosticStates[organizationId] = new OrganizationDiagnosticState
        {
            ConnectionStatus = ConnectionStatus,
            LastTested = LastTested,
            Results = DiagnosticResults.ToList()
        };
        _diagnosticStateStore.Save(_diagnosticStates);
    }
}

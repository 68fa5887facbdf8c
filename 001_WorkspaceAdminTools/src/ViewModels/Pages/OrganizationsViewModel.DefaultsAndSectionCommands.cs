/*
 * Commands for the Organizations page: choosing the default source and destination organization,
 * testing a connection, saving Management Group records, configuring notification senders, and
 * refreshing or requesting licenses. Every command reads and writes the view model's shared state
 * (SelectedOrganization, the Ou* form fields, StatusMessage, IsBusy and the in-progress flags) and
 * hands persistence to _settingsFileService and the injected cloud, inventory and notification
 * services. Writes that could reach the Google side first pass through a gateway
 * (RmMutationGateway, RmNotificationGoogleBoundaryGateway or RmLicensingGoogleBoundaryGateway),
 * which decides whether the change may go out. Commands that may not go out either queue a pending
 * Google action or only keep a local record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Licensing;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Mail;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Core.Email;
using WorkspaceAdminTools.Services.Licensing;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed set of four governance status labels, built once and shared by every instance because
    /// the property is static. It is exposed read-only and has no setter.
    /// </summary>
    public static IReadOnlyList<string> GovernanceStatusOptions { get; } = new[]
    {
        "Active",
        "Pending Deactivation",
        "Review Due",
        "Deactivated"
    };

    /// <summary>
    /// Makes the selected organization the only source in the Organizations collection. When
    /// nothing is selected, it first picks the first enabled organization that is not in test mode,
    /// and otherwise the first enabled one. It then saves the role, reapplies guardrails and
    /// refreshes the demo view, in that order.
    /// </summary>
    [RelayCommand]
    private async Task SetSelectedAsDefaultSource()
    {
        if (SelectedOrganization is null)
        {
            SelectedOrganization = Organizations.FirstOrDefault(x => x.IsEnabled && !x.IsTestMode) ?? Organizations.FirstOrDefault(x => x.IsEnabled);
        }

        // This second null check is for the case where the fallback also found nothing, such as an
        // empty collection or no enabled organization.
        if (SelectedOrganization is null)
        {
            StatusMessage = "No organization selected. Add or enable an organization before making it the source.";
            return;
        }

        // Source flags are compared by reference, so only the selected instance keeps IsSource.
        // Its IsDestination is cleared so that one organization is never both source and
        // destination. The other organizations keep their destination flags.
        foreach (var organization in Organizations)
        {
            organization.IsSource = ReferenceEquals(organization, SelectedOrganization);
            if (organization.IsSource)
            {
                organization.IsDestination = false;
            }
        }

        // Only the selected organization's id is sent to the configuration service. This runs
        // after the in-memory flags are set, so guardrails and the demo view below see the new
        // roles.
        await _configurationService.SetOrganizationRolesAsync(SelectedOrganization.Id, isSource: true, isDestination: false);
        ApplyOrganizationGuardrails();
        RefreshDemoPresentation();
        StatusMessage = $"Default source set to {SelectedOrganization.DisplayName}.";
    }

    /// <summary>
    /// Mirror of the source command for the destination role. Its fallback prefers an enabled
    /// test-mode organization, then any enabled one, and it clears IsSource on the chosen
    /// organization.
    /// </summary>
    [RelayCommand]
    private async Task SetSelectedAsDefaultDestination()
    {
        if (SelectedOrganization is null)
        {
            SelectedOrganization = Organizations.FirstOrDefault(x => x.IsEnabled && x.IsTestMode) ?? Organizations.FirstOrDefault(x => x.IsEnabled);
        }

        if (SelectedOrganization is null)
        {
            StatusMessage = "No organization selected. Add or enable an organization before making it the destination.";
            return;
        }

        // Only the reference-equal selected organization keeps IsDestination, and it loses
        // IsSource. Source flags on the other organizations are left as they are.
        foreach (var organization in Organizations)
        {
            organization.IsDestination = ReferenceEquals(organization, SelectedOrganization);
            if (organization.IsDestination)
            {
                organization.IsSource = false;
            }
        }

        await _configurationService.SetOrganizationRolesAsync(SelectedOrganization.Id, isSource: false, isDestination: true);
        ApplyOrganizationGuardrails();
        RefreshDemoPresentation();
        StatusMessage = $"Default destination set to {SelectedOrganization.DisplayName}.";
    }

    /// <summary>
    /// Tests the selected organization. A non-demo organization gets live diagnostics, an inventory
    /// seed load and an identity summary. A "Demo Workspace" organization only reports on its saved
    /// preview snapshot, and no connector is called. A disabled or missing selection stops at once
    /// with a status message.
    /// </summary>
    [RelayCommand]
    private async Task TestSelectedOrganization()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "No organization selected. Select a source or destination organization, then choose Test Selected.";
            return;
        }

        if (!SelectedOrganization.IsEnabled)
        {
            StatusMessage = $"{SelectedOrganization.DisplayName} is disabled. Enable it before testing.";
            return;
        }

        // The mirror profile id falls back to "default" when no active profile is set, and is
        // trimmed, so that " default " and "default" key the same stored state.
        var magicMirrorId = (_settingsFileService.Current.MagicMirror.ActiveProfileId ?? "default").Trim();
        var baseMagicMirrorServices = _digitalTwinSchemaAdapter.GetOnboardingServices();
        // The transient scope is captured from the untouched base services before live counts are
        // overlaid. It is passed to UpdateMagicMirrorLiveValidationState later along with those
        // base services.
        var transientScope = DigitalTwinSchemaAdapter.GetTransientServiceScope(baseMagicMirrorServices);
        var services = ApplyLiveCloudObjectCounts(baseMagicMirrorServices, _settingsFileService.GetMagicMirrorLiveCountsSince(magicMirrorId));

        // Only platform types other than "Demo Workspace" (compared ignoring case) reach the live
        // connectors. Demo organizations fall to the snapshot branches below.
        if (!string.Equals(SelectedOrganization.PlatformType, "Demo Workspace", StringComparison.OrdinalIgnoreCase))
        {
            DigitalTwinSchemaAdapter.ApplyTransientServiceScope(_settingsFileService, magicMirrorId, transientScope);
            // The services list is scoped with the captured scope against its own freshly computed
            // scope. Live counts are then applied again, so the counts sit on the scoped list and
            // are not lost by the scoping step.
            services = DigitalTwinSchemaAdapter.ApplyTransientServiceScope(services, transientScope, DigitalTwinSchemaAdapter.GetTransientServiceScope(services));
            services = ApplyLiveCloudObjectCounts(services, _settingsFileService.GetMagicMirrorLiveCountsSince(magicMirrorId));

            // Budget in seconds for each connector call. The two diagnostics and the inventory
            // load are awaited one after another, so a test where all three time out waits about 4
            // + 4 + 4 = 12 seconds.
            const int connectorTimeoutSeconds = 4;
            // Races the task against a delay. It returns the task's result if the task finishes
            // first and null if the delay wins. The losing task is not cancelled, and a task that
            // faults before the delay rethrows through the second await.
            static async Task<T?> WithConnectorTimeoutAsync<T>(Task<T> task, int seconds) where T : class
            {
                var completed = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds)));
                return completed == task ? await task : null;
            }

            var liveResults = new List<ConnectorDiagnosticResult>();

            // A diagnostic already stored for this mirror profile is reused. Only when none is
            // stored is the live identity connector run under the timeout.
            var cloudIdentityResult = LoadReusableMagicMirrorDiagnostic(magicMirrorId, "Cloud Identity");
            if (cloudIdentityResult is not null)
            {
                liveResults.Add(cloudIdentityResult);
            }
            else
            {
                var identity = WithConnectorTimeoutAsync(
                    _cloudIdentityInventoryService.RunOnboardingDiagnosticAsync(
                        "Cloud Identity",
                        SelectedOrganization.PlatformType,
                        SelectedOrganization.Domain),
                    connectorTimeoutSeconds);
                var identityResult = await identity;
                // A timeout yields a pending diagnostic instead of a failure, so liveResults
                // always gets exactly one identity entry.
                liveResults.Add(identityResult ?? BuildPendingDiagnostic("Cloud Identity", $"Live diagnostics did not return inside {connectorTimeoutSeconds} seconds. The reusable baseline may still be in progress; check back shortly."));
            }

            // Licensing follows the same pattern as identity: a stored diagnostic is reused,
            // otherwise it is run live under the 4-second budget, and a null result becomes a
            // pending entry.
            var licensingResult = LoadReusableMagicMirrorDiagnostic(magicMirrorId, ServiceRecordNames.Licensing);
            if (licensingResult is not null)
            {
                liveResults.Add(licensingResult);
            }
            else
            {
                var licensing = WithConnectorTimeoutAsync(
                    _cloudLicensingInventoryService.RunOnboardingDiagnosticAsync(
                        ServiceRecordNames.Licensing,
                        SelectedOrganization.PlatformType,
                        SelectedOrganization.Domain),
                    connectorTimeoutSeconds);
                var licensingDiagnostic = await licensing;
                liveResults.Add(licensingDiagnostic ?? BuildPendingDiagnostic(ServiceRecordNames.Licensing, $"Live diagnostics did not return inside {connectorTimeoutSeconds} seconds. The reusable baseline may still be in progress; check back shortly."));
            }
            // Persists the scoped services, the two diagnostic results, the base services and the
            // transient scope for this mirror profile. shareWithSiblings is set to true.
            _settingsFileService.UpdateMagicMirrorLiveValidationState(
                magicMirrorId,
                services,
                liveResults,
                shareWithSiblings: true,
                baseServices: baseMagicMirrorServices,
                transientServiceScope: transientScope);

            // The inventory seed load uses the same helper, so a slow load becomes null rather
            // than a hang.
            var inventory = await WithConnectorTimeoutAsync(_inventoryService.LoadSeedInventoryAsync(), connectorTimeoutSeconds);
            string message;
            if (inventory is null)
            {
                message = "Test failed: inventory did not return inside 4 seconds. The organization was left unchanged.";
                // The trace records the failure with elapsedMs set to the whole budget, 4 × 1000 =
                // 4000 ms. TestSummary is not updated on this path, and the method returns before
                // the final status sync.
                _settingsFileService.AppendMagicMirrorDiagnosticTrace(SelectedOrganization.DisplayName, SelectedOrganization.PlatformType, "failed", message, "inventory seed budget elapsed", elapsedMs: connectorTimeoutSeconds * 1000);
                StatusMessage = message;
                RefreshDemoPresentation();
                return;
            }

            // The counts use the N0 format: a thousands separator and no decimals, so in an en-US
            // culture 12345 users reads "12,345 users".
            var cloudSummary = inventory.Identity is null
                ? "Identity not loaded"
                : $"{inventory.Identity.UserCount:N0} users, {inventory.Identity.GroupCount:N0} groups, {inventory.Identity.AdminRoleAssignmentCount:N0} admin assignments";
            message = $"Validation comparison complete for {SelectedOrganization.DisplayName}: {cloudSummary}.";
            TestSummary = message;
        }
        else if (SelectedOrganization.MagicMirror?.LastGeneratedAt is DateTimeOffset lastGeneratedAt)
        {
            // Minutes since the snapshot was generated, rounded and clamped at zero. A snapshot
            // from 100 seconds ago gives 1.67, which rounds to 2. A LastGeneratedAt in the future
            // would be negative and shows as 0.
            var minutesAgo = Math.Max(0, (int)Math.Round((DateTimeOffset.Now - lastGeneratedAt).TotalMinutes));
            TestSummary = $"Loaded the last saved local Demo preview snapshot for {SelectedOrganization.DisplayName}, generated {minutesAgo} minute(s) ago. No live connector was called.";
        }
        else
        {
            // Reached for a demo organization with no MagicMirror data or no LastGeneratedAt. Only
            // the summary text changes.
            TestSummary = $"Demo preview requested for {SelectedOrganization.DisplayName}. A representative in-memory workspace will be generated if Reports or Review is opened. No live connector was called.";
        }

        // TestSummary is copied into StatusMessage only when the status is blank or begins with
        // "Test", so an unrelated status message already on screen is kept.
        if (string.IsNullOrWhiteSpace(StatusMessage) || StatusMessage.StartsWith("Test", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = TestSummary;
        }
    }

    /// <summary>
    /// Starts a new Management Group draft under the currently selected unit. With no unit
    /// selected, the parent id passed is null. The detail text is guidance when
    /// RefreshCloudTopologyDisplay is null, and otherwise a draft summary built from the parent id
    /// the reset left in the form.
    /// </summary>
    [RelayCommand]
    private void NewOrganizationalUnit()
    {
        ResetOrganizationalUnitForm(targetParentId: SelectedOrganizationalUnit?.ManagementGroupId);
        OuModeDetail = RefreshCloudTopologyDisplay is null
            ? BuildNewOrganizationalUnitGuidance()
            : BuildOrganizationalUnitDraftSummary(targetParentId: NormalizeOptionalText(OuParentManagementGroupId), creating: true);
        StatusMessage = "Draft created from current Management Group unless you specify a top-level field.";
    }

    /// <summary>
    /// Reloads Management Groups for the selected organization, bypassing any cached copy.
    /// </summary>
    [RelayCommand]
    private async Task RefreshOrganizationalUnitsAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Choose an organization before refreshing Management Groups.";
            return;
        }

        // The projection-suppression flag is raised and the selected unit's id is stored before
        // the reload, and the finally block lowers the flag again even if the reload throws.
        _suppressOuProjection = true;
        _selectedOuId = SelectedOrganizationalUnit?.ManagementGroupId;
        try { await RefreshCloudOrganizationalUnitsForSelectedOrganizationAsync(forceReload: true); }
        finally { _suppressOuProjection = false; }
    }

    /// <summary>
    /// Saves the Management Group form. There are three outcomes. A live read-only source is saved
    /// through CloudOrganizationalUnitService. A governed organization whose gateway reason is
    /// NoGoogleSideEffectsAllowed is refused. Any other organization gets a local governance record
    /// only. Validation and the gateway routing run first, in that order.
    /// </summary>
    [RelayCommand]
    private async Task SaveOrganizationalUnitAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Choose an organization before saving a Management Group.";
            return;
        }

        if (CloudOrganizationalUnitService is null)
        {
            StatusMessage = "Management Group management is not available in this build.";
            return;
        }

        // Both the parent id and the name are normalized here. A blank parent becomes null, which
        // later marks the record as a root (IsRoot = parentId is null).
        var parentId = NormalizeOptionalText(OuParentManagementGroupId);
        var displayName = (OuDisplayName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            StatusMessage = "Enter a Management Group name before saving.";
            return;
        }

        // Name availability is checked against the parent and the current id, so a unit can keep
        // its own name when it is being updated. When the name is unavailable, the availability
        // text becomes the status.
        ApplyNameAvailabilityState(displayName, parentId, OuManagementGroupId);
        if (IsOrganizationalUnitNameUnavailable)
        {
            StatusMessage = OrganizationalUnitNameAvailability;
            return;
        }

        // The selection is copied into a local so that the whole save, including the awaits below,
        // works on one organization even if SelectedOrganization changes meanwhile.
        var selectedOrganization = SelectedOrganization;
        var organizationId = selectedOrganization.Id;
        // A non-blank OuManagementGroupId means an update. For a create, the request's
        // ManagementGroupId is null and both UpdateExisting and WasExistingGroup are false.
        var updateExisting = !string.IsNullOrWhiteSpace(OuManagementGroupId);
        // First request built straight from the form. The default path falls back to
        // DefaultOrganizationalUnitMapping for the organization's name and domain, and the
        // governance email is included only when RequireOuGovernanceEmail is set.
        var draft = new CloudOrganizationalUnitSaveRequest(
            ManagementGroupId: updateExisting ? OuManagementGroupId : null,
            DisplayName: displayName,
            ParentManagementGroupId: parentId,
            DefaultOrganizationalUnitPath: NormalizeOptionalText(OuDefaultOrganizationalUnitPath)
                ?? DefaultOrganizationalUnitMapping.Resolve(selectedOrganization.DisplayName, selectedOrganization.Domain),
            GovernanceEmail: RequireOuGovernanceEmail ? NormalizeOuGovernanceEmailOrNull(OuGovernanceEmail) : null,
            ReviewInterval: NormalizeReviewInterval(OuReviewInterval),
            GovernanceStatus: NormalizeGovernanceStatus(OuGovernanceStatusText),
            DecommissionDate: string.IsNullOrWhiteSpace(OuDecommissionDate) ? null : OuDecommissionDate,
            DeactivatedAt: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "DeactivatedAt"),
            DeactivationRequestedAt: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "DeactivationRequestedAt"),
            DeactivationRequestedBy: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "DeactivationRequestedBy"),
            ReviewedAt: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReviewedAt"),
            ReviewedBy: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReviewedBy"),
            ReactivatedAt: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReactivatedAt"),
            ReactivatedBy: MapGovernanceStatusSaveValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReactivatedBy"),
            AllowCreateUsers: OuAllowCreateUsers,
            AllowCreateGroups: OuAllowCreateGroups,
            AllowUpdateProfiles: OuAllowUpdateProfiles,
            AllowEditSameSourceDestination: OuAllowEditSameSourceDestination,
            UpdateExisting: updateExisting,
            WasExistingGroup: updateExisting);

        // The parent is looked up by the normalized parent id. A null id yields no parent, and
        // that skips the check below.
        var parentManagementGroup = FindOrganizationalUnitById(parentId);
        var headerStatus = NormalizeGovernanceStatus(OuGovernanceStatusText);
        // An update whose header status is Deactivated is rejected when its parent exists and the
        // parent's status is not of the Active execution class.
        if (updateExisting && string.Equals(headerStatus, GovernanceStatuses.Deactivated, StringComparison.OrdinalIgnoreCase) && parentManagementGroup is not null && OrganizationalUnitStatusExecutionGovernance.ResolveClass(parentManagementGroup.GovernanceStatus) != OrganizationalUnitStatusExecutionClass.Active)
        {
            StatusMessage = $"Parent Management Group '{parentManagementGroup.DisplayName}' is {NormalizeGovernanceStatus(parentManagementGroup.GovernanceStatus)}. Re-enable it before configuring children.";
            return;
        }

        // The gateway gets the same requested values plus the full group inventory, the existing
        // group (only when UpdatingOrganizationalUnit) and the parent. Its decision, including
        // Reason and TargetClassification, drives the branches below.
        var routedMutation = RmMutationGateway.RouteMutation(
            RmMutationGateway.MutationBoundaryX.OrganizationalUnitHeader,
            updateExisting ? RmActionKind.Update : RmActionKind.Create,
            selectedOrganization,
            inventoryManagementGroups: _allManagementGroups,
            existingManagementGroup: UpdatingOrganizationalUnit ? SelectedOrganizationalUnit : null,
            parentManagementGroup: parentManagementGroup,
            targetManagementGroupId: updateExisting ? OuManagementGroupId : null,
            requestedDisplayName: displayName,
            requestedParentManagementGroupId: parentId,
            requestedDefaultOrganizationalUnitPath: NormalizeOptionalText(OuDefaultOrganizationalUnitPath)
                ?? DefaultOrganizationalUnitMapping.Resolve(selectedOrganization.DisplayName, selectedOrganization.Domain),
            requestedGovernanceEmail: RequireOuGovernanceEmail ? NormalizeOuGovernanceEmailOrNull(OuGovernanceEmail) : null,
            requestedReviewInterval: NormalizeReviewInterval(OuReviewInterval),
            requestedGovernanceStatus: headerStatus,
            requestedDecommissionDate: string.IsNullOrWhiteSpace(OuDecommissionDate) ? null : OuDecommissionDate,
            requestedCreateUsers: OuAllowCreateUsers,
            requestedCreateGroups: OuAllowCreateGroups,
            requestedUpdateProfiles: OuAllowUpdateProfiles,
            requestedEditSameSourceDestination: OuAllowEditSameSourceDestination);
        // The first draft is replaced by the gateway's version, so the request sent to the cloud
        // service is the routed one, not the raw form values.
        draft = routedMutation.ToSaveRequest(updateExisting, wasExistingGroup: updateExisting);

        // Live read-only sources are saved directly through the cloud service. IsBusy is held
        // until the finally block, and the method returns whether or not the save succeeded.
        if (IsLiveReadOnlySource(selectedOrganization.Id))
        {
            IsBusy = true;
            try
            {
                StatusMessage = $"Saving {displayName} directly to Google Admin Settings...";
                // The null-forgiving operator relies on the CloudOrganizationalUnitService null
                // check near the top of this method.
                var governanceResult = await CloudOrganizationalUnitService!.SaveOrganizationalUnitAsync(selectedOrganization, draft);
                if (governanceResult.Success)
                {
                    EnsureCloudBackedOrganization(selectedOrganization);
                    _settingsFileService.UpsertCloudOrganizationalUnitGovernance(organizationId, governanceResult.ManagementGroup);
                    // On success, the returned group is stored locally and the overlay is marked
                    // changed. The sectioned inventory is then rebuilt with a 900 ms first-section
                    // timeout, and audit comments are reloaded before the form is cleared.
                    SetOptionalInventoryOverlay(_optionalInventoryOverlay, organizationId, SelectedOrganization, CloudOrganizationalUnitsStateChanged: true);
                    WorkspaceAdminTools.Services.Inventory.AppSettings.LastRefreshedAt = DateTimeOffset.Now;
                    ApplyCloudSectionedInventory(await _inventoryService.BuildSectionedInventoryAsync(firstSectionTimeout: TimeSpan.FromMilliseconds(900)));
                    await LoadCloudAuditCommentsAsync();
                    ResetOrganizationalUnitForm();
                    StatusMessage = $"Saved Management Group {displayName} in Google Admin Settings and refreshed local governance.";
                }
                else
                {
                    // On failure, the form is not reset, so the user can correct and retry. The
                    // service message is shown with " BUT: " collapsed to a single space.
                    StatusMessage = $"Google Admin Settings did not save Management Group {displayName}: {governanceResult.Message.Replace(" BUT: ", " ")}";
                }
            }
            finally
            {
                IsBusy = false;
            }

            return;
        }

        // An organization that already has local governance is blocked here when the gateway
        // reason is NoGoogleSideEffectsAllowed. An organization without governance passes on and
        // gets its first local record.
        if (_settingsFileService.HasCloudOrganizationalUnitGovernance(organizationId) && routedMutation.Reason == RmMutationGateway.BoundaryStatusX.NoGoogleSideEffectsAllowed)
        {
            StatusMessage = $"Google Admin Settings cannot be changed while {selectedOrganization.DisplayName} is {routedMutation.TargetClassification}. The workspace is not live, so metadata changes are prevented now; any future update must first be queued or submitted as a Google-side request.";
            return;
        }

        // Local-only save. HasManagementGroupUpdate is read before this upsert runs, so it shows
        // whether governance existed before this save. The path is built from the parent path, the
        // parent id, the name and the current id.
        var governance = _settingsFileService.UpsertCloudOrganizationalUnitGovernance(
            organizationId,
            new CloudOrganizationalUnitGovernance
            {
                ManagementGroupId = OuManagementGroupId,
                DisplayName = displayName,
                OrganizationalUnitPath = BuildCancellationSafeCloudOrganizationalUnitPath(
                    NormalizeOptionalText(OuParentPath),
                    parentId,
                    displayName,
                    selectedOrganization,
                    OuManagementGroupId),
                IsRoot = parentId is null,
                ParentManagementGroupId = parentId,
                DefaultOrganizationalUnitPath = NormalizeOptionalText(OuDefaultOrganizationalUnitPath) ?? NormalizeOptionalText(OuOrganizationalUnitPath),
                GovernanceEmail = RequireOuGovernanceEmail ? NormalizeOuGovernanceEmailOrNull(OuGovernanceEmail) : null,
                ReviewInterval = NormalizeReviewInterval(OuReviewInterval),
                DecommissionDate = string.IsNullOrWhiteSpace(OuDecommissionDate) ? null : OuDecommissionDate,
                GovernanceStatus = NormalizeGovernanceStatus(OuGovernanceStatusText),
                DeactivatedAt = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "DeactivatedAt"),
                DeactivationRequestedAt = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "DeactivationRequestedAt"),
                DeactivationRequestedBy = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "DeactivationRequestedBy"),
                ReviewedAt = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReviewedAt"),
                ReviewedBy = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReviewedBy"),
                ReactivatedAt = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReactivatedAt"),
                ReactivatedBy = MapGovernanceStatusSavedValue(OuGovernanceStatus, IsOuGovernanceStatusModified, "ReactivatedBy"),
                AllowCreateUsers = OuAllowCreateUsers,
                AllowCreateGroups = OuAllowCreateGroups,
                AllowUpdateProfiles = OuAllowUpdateProfiles,
                AllowEditSameSourceDestination = OuAllowEditSameSourceDestination,
                HasManagementGroupUpdate = _settingsFileService.HasCloudOrganizationalUnitGovernance(organizationId)
            },
            out var isNew);

        // The isNew result from the upsert picks the wording, "created" or "saved". Both messages
        // say the change has not reached Google.
        var resultMessage = isNew
            ? $"Local hierarchy record created for Management Group {displayName}; it has not been saved to Google yet."
            : $"Local hierarchy record saved for Management Group {displayName}; it has not been saved to Google yet.";

        EnsureCloudBackedOrganization(selectedOrganization);
        // The record returned by the first upsert is written again for the same organization
        // before the overlay, audit comments and form are refreshed.
        _settingsFileService.UpsertCloudOrganizationalUnitGovernance(organizationId, governance);
        SetOptionalInventoryOverlay(_optionalInventoryOverlay, organizationId, SelectedOrganization, CloudOrganizationalUnitsStateChanged: true);
        await LoadCloudAuditCommentsAsync();
        ResetOrganizationalUnitForm();
        StatusMessage = resultMessage;
    }

    /// <summary>
    /// Only sets a status message. No Management Group is changed.
    /// </summary>
    [RelayCommand]
    private async Task DeleteOrganizationalUnitAsync()
    {
        await Task.CompletedTask;
        StatusMessage = "Delete action has been removed because users and groups are missing. Use status management instead.";
    }

    /// <summary>
    /// Only updates StatusMessage. No other state is touched here.
    /// </summary>
    [RelayCommand]
    private void OpenNotificationAuthorization()
    {
        StatusMessage = "A Google verification web page was launched for Management Group notification sender authorization; listening for the completion callback.";
    }

    /// <summary>
    /// With no organization selected, this does nothing and leaves the status unchanged.
    /// </summary>
    [RelayCommand]
    private async Task LoadNotificationGroupsAsync()
    {
        if (SelectedOrganization is not null)
        {
            await LoadCloudAuditCommentsAsync();
        }
    }

    /// <summary>
    /// Configures the notification sender group. Input is validated by the notification gateway
    /// first. With an organization selected, the group is created through the administration
    /// service, or queued as a pending action when there is no service-account file. Without one,
    /// the address is applied locally with demo groups.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureNotificationAddressAsync()
    {
        var request = RmNotificationGoogleBoundaryGateway.BuildNotificationGroupCreateRequest(
            NotificationGroupEmail,
            NotificationGroupDisplayName,
            NotificationGroupDescription);
        if (!request.Valid)
        {
            StatusMessage = request.ValidationReason;
            return;
        }

        if (SelectedOrganization is not null)
        {
            // Finds the first connection profile for this organization that uses
            // "ServiceAccountJson" authentication. File.Exists returns false for a null path, so a
            // missing profile, a missing path and a missing file all take the queued branch.
            var directServiceAccountPath = _settingsFileService.Current.ConnectionProfiles
                .FirstOrDefault(profile => profile.OrganizationId == SelectedOrganization.Id && profile.AuthenticationMode == "ServiceAccountJson");
            if (!File.Exists(directServiceAccountPath?.ServiceAccountJsonPath))
            {
                // Without credentials, the request is recorded as a pending Google action
                // ("CreateGroup") instead of being dropped.
                _settingsFileService.AddPendingGoogleAction(EnsureGoogleGovernancePendingAction(SelectedOrganization, "NotificationGroup", request.NormalizedEmail, "CreateGroup"));
                StatusMessage = "Sender group configuration is disabled without an app-owned direct Google service account. No external request was opened.";
                return;
            }

            // The normalized email from the gateway is used, not the raw field. The resulting
            // groups and a note that no mail was sent are pushed to the view before the settings
            // are saved.
            var result = await _notificationGroupAdministrationService.EnsureNotificationGroupAsync(SelectedOrganization, request.NormalizedEmail, request.DisplayName, request.Description);
            SetNotificationGroups(SelectedOrganization.Id, result.ResultingGroups, request.NormalizedEmail, $"{result.Message}; no mailbox or mail message was sent.");
            SaveNotificationAddressSettings();
            return;
        }

        // Without a selected organization, groups are keyed by the default connection profile id
        // and filled from demo data.
        ApplyNotificationAddressToSelectedOrganization(request.NormalizedEmail);
        SetNotificationGroups(GoogleLicenseServiceBase.DefaultConnectionProfileId, LoadDemoNotificationGroups());
        SaveNotificationAddressSettings();
        StatusMessage = string.IsNullOrWhiteSpace(NotificationGroupDisplayName)
            ? $"Configured-sender notification address set to {request.NormalizedEmail}."
            : $"Configured-sender notification address set to {request.NormalizedEmail} using display name {NotificationGroupDisplayName}.";
    }

    /// <summary>
    /// Same credential gate as the sender group command, queued as "SendMailAs" when no
    /// service-account file exists. It requests a Send-As setup with treatAsAlias false and
    /// performApiCall true.
    /// </summary>
    [RelayCommand]
    private async Task SaveNotificationSendAsAsync()
    {
        var request = RmNotificationGoogleBoundaryGateway.BuildSendGmailAddressRequest(
            NotificationGroupEmail,
            NotificationGroupDisplayName);
        if (!request.Valid)
        {
            StatusMessage = request.ValidationReason;
            return;
        }

        if (SelectedOrganization is not null)
        {
            var directServiceAccountPath = _settingsFileService.Current.ConnectionProfiles
                .FirstOrDefault(profile => profile.OrganizationId == SelectedOrganization.Id && profile.AuthenticationMode == "ServiceAccountJson");
            if (!File.Exists(directServiceAccountPath?.ServiceAccountJsonPath))
            {
                _settingsFileService.AddPendingGoogleAction(EnsureGoogleGovernancePendingAction(SelectedOrganization, "NotificationGroup", request.NormalizedEmail, "SendMailAs"));
                StatusMessage = "Send-as configuration is disabled without an app-owned direct Google service account. No external request was opened.";
                return;
            }

            var result = await _notificationGroupAdministrationService.CreateSendAsAliasAsync(SelectedOrganization, request.NormalizedEmail, request.DisplayName, treatAsAlias: false, performApiCall: true);
            SetNotificationGroups(SelectedOrganization.Id, result.ResultingGroups);
            StatusMessage = result.Success ? "Configured sender supports this alias/group. To confirm mailbox verification state, click 'Verify Send-As' or 'Review Sender Auth'." : result.Message;
            return;
        }

        // With no organization selected, only the demo groups and local settings change. The
        // trailing completed-task await does not affect the result.
        SetNotificationGroups(GoogleLicenseServiceBase.DefaultConnectionProfileId, LoadDemoNotificationGroups());
        SaveNotificationAddressSettings();
        StatusMessage = $"Configured sender preference set to sendAs use for {request.NormalizedEmail}.";
        await Task.CompletedTask;
    }

    /// <summary>
    /// Repeats the Send-As call for an organization with a service-account file. Unlike the save
    /// command, it trims the raw email and display name and does not pass them through the
    /// gateway's validation.
    /// </summary>
    [RelayCommand]
    private async Task VerifyNotificationSendAsAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Verify Send-As requires a live source connection.";
            return;
        }

        var directServiceAccountPath = _settingsFileService.Current.ConnectionProfiles
            .FirstOrDefault(profile => profile.OrganizationId == SelectedOrganization.Id && profile.AuthenticationMode == "ServiceAccountJson");
        if (!File.Exists(directServiceAccountPath?.ServiceAccountJsonPath))
        {
            StatusMessage = "Verify Send-As is disabled without an app-owned direct Google service account. No external request was opened.";
            return;
        }

        var email = (NotificationGroupEmail ?? "").Trim();
        var displayName = (NotificationGroupDisplayName ?? "").Trim();
        var result = await _notificationGroupAdministrationService.CreateSendAsAliasAsync(SelectedOrganization, email, displayName, treatAsAlias: false, performApiCall: true);
        SetNotificationGroups(SelectedOrganization.Id, result.ResultingGroups);
        StatusMessage = result.Success ? "Configured sender supports this alias/group. To confirm mailbox verification state, click 'Verify Send-As' or 'Review Sender Auth'." : result.Message;
    }

    /// <summary>
    /// Applies the chosen email channel policy and refreshes the notification detail locally.
    /// Nothing is sent to Google by this command.
    /// </summary>
    [RelayCommand]
    private async Task SaveNotificationEmailPreferenceAsync()
    {
        ApplyEmailSenderPolicySelection(SelectedEmailChannel);
        RefreshGoogleNotificationDetail();
        await Task.CompletedTask;
        CommandNote("Email sender policy selection applied locally. Google-side sender authorization still controls whether configured sender, Send-As, or primary sender can be used.");
    }

    /// <summary>
    /// Runs a delivery diagnostic to a test recipient. The recipient is normalized and checked
    /// first. The diagnostic runs only for a selected organization that is a live read-only source,
    /// and both other cases show the same disabled message.
    /// </summary>
    [RelayCommand]
    private async Task TestNotificationDeliveryAsync()
    {
        var recipient = RmNotificationGoogleBoundaryGateway.NormalizeNotificationRecipient(NotificationGroupTestRecipient);
        if (!RmNotificationGoogleBoundaryGateway.IsValidRecipientEmail(recipient))
        {
            StatusMessage = "Enter a valid test recipient before sending a Gmail notification test.";
            return;
        }

        if (SelectedOrganization is not null)
        {
            if (IsLiveReadOnlySource(SelectedOrganization.Id))
            {
                IsBusy = true;
                try
                {
                    // IsBusy covers only the service call and the view update, and the finally
                    // block clears it even if the call throws.
                    var result = await _notificationGroupAdministrationService.TestNotificationGroupDeliveryAsync(SelectedOrganization, recipient);
                    SetNotificationGroups(SelectedOrganization.Id, result.ResultingGroups);
                    StatusMessage = $"Configured sender diagnostic: Gmail-advised {result.AttemptsMade} send attempt(s) to {recipient}; no mailbox or mail message was sent.";
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                StatusMessage = "Configured sender diagnostics are disabled without a connected organization and app-owned Gmail credential.";
            }
        }
        else
        {
            StatusMessage = "Configured sender diagnostics are disabled without a connected organization and app-owned Gmail credential.";
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Forwards to the shared status refresh and asks it to refresh the selected detail as well.
    /// </summary>
    [RelayCommand]
    private async Task RefreshNotificationGoogleStatusFromUiAsync()
        => await RefreshGoogleNotificationStatusAsync(refreshSelectedDetail: true);

    /// <summary>
    /// Refreshes the license section. The IsLicenseRefreshInProgress flag makes a second click
    /// while a refresh runs return immediately, and finally clears the flag on every exit.
    /// </summary>
    [RelayCommand]
    private async Task RefreshLicenseSectionAsync()
    {
        if (IsLicenseRefreshInProgress)
        {
            return;
        }

        IsLicenseRefreshInProgress = true;
        try
        {
            StatusMessage = "Refreshing Google license inventory for the connected organization...";
            var organizationId = SelectedOrganization?.Id;
            // A 900 ms floor is added only when an organization is selected, so a fast load does
            // not make the busy state flicker.
            Task? minimumFeedbackDelay = string.IsNullOrWhiteSpace(organizationId) ? null : Task.Delay(TimeSpan.FromMilliseconds(900));
            // The sectioned inventory build starts here and runs alongside the license load. The
            // bypass flag comes from ShouldBypassLiveInventoryCache for the selected organization.
            var refreshTask = _inventoryService.BuildSectionedInventoryAsync(ShouldBypassLiveInventoryCache(SelectedOrganization));
            if (!string.IsNullOrWhiteSpace(organizationId))
            {
                var loadTask = LoadLicensesAsync(organizationId);
                if (minimumFeedbackDelay is not null)
                {
                    // All three tasks are awaited together, so the detail refresh waits for at
                    // least 900 ms and for the slower of the two loads.
                    await Task.WhenAll(refreshTask, loadTask, minimumFeedbackDelay);
                }
                else
                {
                    await Task.WhenAll(refreshTask, loadTask);
                }
                RefreshLicenseDetail();
                StatusMessage = BuildLicenseUiSummary();
            }

            // The inventory is applied in both cases. With no organization selected, no licenses
            // are loaded and the "Refreshing..." status stays.
            ApplyCloudSectionedInventory(await refreshTask);
        }
        finally
        {
            IsLicenseRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Prepares an inquiry for the license matching the given type. If no license resolves, it asks
    /// the user to review the line and prepares nothing.
    /// </summary>
    [RelayCommand]
    private async Task OpenLicenseInquiry(string? licenseType)
    {
        var license = ResolveLicenseAction(licenseType);
        if (license is null)
        {
            StatusMessage = "Review the license line before starting an inquiry.";
            return;
        }

        PrepareLicenseInquiry(license);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Submits a license inquiry. The IsLicenseInquirySubmissionInProgress flag blocks repeat
    /// submits, and finally clears it even on the early returns. The steps are: check the
    /// organization, check the recipient through the licensing gateway, require a subject and body,
    /// then submit and refresh the derived views.
    /// </summary>
    [RelayCommand]
    private async Task SubmitLicenseInquiry()
    {
        if (IsLicenseInquirySubmissionInProgress)
        {
            return;
        }

        IsLicenseInquirySubmissionInProgress = true;
        try
        {
            var organizationId = SelectedOrganization?.Id;
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                StatusMessage = "Choose an organization before submitting a license request.";
                return;
            }

            // The recipient is resolved from the selected contact team and the typed recipient. If
            // the licensing gateway marks the external request as Blocked, nothing is submitted.
            var team = GetSelectedLicenseContactTeam();
            var recipient = ResolveLicenseRecipient(team, LicenseInquiryRecipient);
            if (RmLicensingGoogleBoundaryGateway.RouteLicenseAction(
                    RmLicensingGoogleBoundaryGateway.LicenseActionX.ExternalRequestDelegation,
                    selectedOrganization: SelectedOrganization,
                    selectedLicense: null,
                    action: LicenseInquiryAction,
                    recipient: recipient).Blocked)
            {
                StatusMessage = "License request does not have a review-ready recipient. Add a readable email address to the license contact before continuing.";
                return;
            }

            // Subject and body are trimmed first, so whitespace-only text counts as missing.
            var subject = LicenseInquirySubject?.Trim();
            if (string.IsNullOrWhiteSpace(subject))
            {
                StatusMessage = "License request does not have a subject. Add a subject before continuing.";
                return;
            }

            var body = LicenseInquiryBody?.Trim();
            if (string.IsNullOrWhiteSpace(body))
            {
                StatusMessage = "License request does not have a body. Add a request body before continuing.";
                return;
            }

            // Existing action requests from the stored CostSnapshot are turned into inquiries;
            // with no snapshot, an empty array is passed. The new request's product name falls
            // back to the action when the license type is null, and its destination label falls
            // back to a fixed text when the recipient is blank.
            var inquiry = await InquiryService.SubmitLicenseInquiryAsync(
                organizationId!,
                WorkspaceAdminTools.Services.Inventory.AppSettings.CostSnapshot?.ActionRequests.Select(PromotionActionInquiryPersistenceBoundary.ToInquiry) ?? Array.Empty<LicenseInquiry>(),
                LicenseInquiry.From(PromotionActionRequestBoundaryFactory.FromLicensing(new LicenseActionRequest(
                    OrganizationId: organizationId,
                    TargetToolId: "workspace.licenses",
                    Action: LicenseInquiryAction,
                    ProductName: LicenseInquiryLicenseType ?? LicenseInquiryAction,
                    Quantity: LicenseInquiryLicenseCount,
                    DestinationLabel: string.IsNullOrWhiteSpace(LicenseInquiryRecipient) ? "License administrator email" : LicenseInquiryRecipient.Trim(),
                    RequestedQuantity: LicenseInquiryLicenseCount,
                    DraftGrant: string.IsNullOrWhiteSpace(LicenseInquiryGrant) ? null : LicenseInquiryGrant.Trim(),
                    DraftSubject: string.IsNullOrWhiteSpace(LicenseInquirySubject) ? null : LicenseInquirySubject.Trim(),
                    DraftBody: string.IsNullOrWhiteSpace(LicenseInquiryBody) ? null : LicenseInquiryBody.Trim(),
                    ToRecipient: string.IsNullOrWhiteSpace(LicenseInquiryRecipient) ? null : LicenseInquiryRecipient.Trim(),
                    ContactTeam: team?.TeamName,
                    QueueOrigin: PromotionActionQueueOrigin.Licensing))));
            // The stored snapshot is replaced with one built from the returned action requests, so
            // the next submit sees this inquiry among the existing ones.
            WorkspaceAdminTools.Services.Inventory.AppSettings.CostSnapshot = WorkspaceAdminTools.Services.Cloud.LicenseActionRequestSnapshot.From(inquiry.ActionRequests);
            PopulateLicenseInquiryDefaults(SelectedApprovalLicense);
            // LicenseInquiries and LicenseActionPolicyRows are raised by hand because the snapshot
            // they reflect changed without their own setters running.
            OnPropertyChanged(nameof(LicenseInquiries));
            OnPropertyChanged(nameof(LicenseActionPolicyRows));
            RefreshLicenseDetail();
            StatusMessage = inquiry.StatusDescription;
        }
        finally
        {
            IsLicenseInquirySubmissionInProgress = false;
        }
    }
}

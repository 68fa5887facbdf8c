/*
 * Holds the selection and editor state behind the organizations page and the commands that act on
 * it, as one part of a larger view model class. The generated observable properties call change
 * handlers that re-raise dependent properties, queue suggestion filtering and, when a typed email
 * or display name matches a known user, auto-fill the editor. Commands set IsLoading around their
 * work, call CloudSettingsRepository, apply the returned records back onto the view model and
 * report through StatusMessage, MarkSaveSuccessAsync or ShowNeedsAttentionAsync. Changing
 * SelectedOrganization starts several background refreshes, and the governance and organization
 * commands re-resolve it before touching the backend.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Services;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Mention picked in the action center; OpenSelectedActionCenterMention does nothing while this
    /// is null.
    /// </summary>
    [ObservableProperty]
    private CloudAuditCommentNotification? _selectedActionCenterMention;

    partial void OnSelectedActionCenterMentionChanged(CloudAuditCommentNotification? value)
    {
        // The generated setter announces only SelectedActionCenterMention itself, so
        // HasSelectedActionCenterMention is re-raised here to keep bindings on it in step with the
        // selection.
        OnPropertyChanged(nameof(HasSelectedActionCenterMention));
    }

    [ObservableProperty]
    private CloudAccountActionItem? _selectedAccountActionItem;

    partial void OnSelectedAccountActionItemChanged(CloudAccountActionItem? value)
    {
        // Same pattern as the mention selection: HasSelectedAccountActionItem is re-announced on
        // every change of the selected action item.
        OnPropertyChanged(nameof(HasSelectedAccountActionItem));
    }

    [ObservableProperty]
    private CloudGenericIdGovernance? _selectedGenericId;

    /// <summary>
    /// GenericIdEditorStatusOptions is re-announced both here and when GenericIdStatus changes, so
    /// the offered options follow the selected record and the chosen status alike.
    /// </summary>
    partial void OnSelectedGenericIdChanged(CloudGenericIdGovernance? value)
    {
        OnPropertyChanged(nameof(GenericIdEditorStatusOptions));
    }

    [ObservableProperty]
    private string _genericIdEmail = "";

    /// <summary>
    /// The email and display-name handlers for generic ids and freelancers share one pattern: skip
    /// everything during auto-fill, queue a suggestion filter, then try an exact lookup of the
    /// trimmed text and auto-fill the editor on a hit.
    /// </summary>
    partial void OnGenericIdEmailChanged(string value)
    {
        // While the auto-fill flag is set, both the filter and the lookup are skipped, so values
        // written by auto-fill don't queue more filtering or start another lookup from inside the
        // handler.
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        // A getter is passed along with the value, so the queued filter can read the property's
        // text at the time it runs and not only the text at queue time.
        QueueAccountGovernanceEmailFilter(
            value,
            GenericIdEmailSuggestions,
            () => GenericIdEmail);
        // The text is trimmed before the lookup, so a leading or trailing space still matches a
        // stored key; a null value is treated as an empty string rather than throwing.
        if (_accountGovernanceUsersByEmail.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            // Auto-fill runs only on an exact key match; partial text only produces suggestions
            // through the filter queued above.
            ApplyGenericIdUserAutoFill(matchedUser);
        }
    }

    [ObservableProperty]
    private string _genericIdDisplayName = "";

    partial void OnGenericIdDisplayNameChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        // Display-name variant of the email handler: the suggestion filter uses the display-name
        // index and the lookup uses _accountGovernanceUsersByDisplayName.
        QueueAccountGovernanceDisplayNameFilter(
            value,
            GenericIdDisplayNameSuggestions,
            () => GenericIdDisplayName);
        if (_accountGovernanceUsersByDisplayName.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            ApplyGenericIdUserAutoFill(matchedUser);
        }
    }

    [ObservableProperty]
    private string _genericIdOwnerEmail = "";

    /// <summary>
    /// The owner email only feeds suggestions; unlike the account email it has no auto-fill guard
    /// and never triggers a user lookup.
    /// </summary>
    partial void OnGenericIdOwnerEmailChanged(string value)
    {
        QueueAccountGovernanceEmailFilter(
            value,
            GenericIdOwnerSuggestions,
            () => GenericIdOwnerEmail);
    }

    [ObservableProperty]
    private string _genericIdManagementGroup = "";

    partial void OnGenericIdManagementGroupChanged(string value)
    {
        // GenericIdCoreSyncNotice is re-raised before filtering because the management group is
        // typed here and the notice is announced again on each change of it.
        OnPropertyChanged(nameof(GenericIdCoreSyncNotice));
        // Management group suggestions are filtered with the shared
        // AccountGovernanceManagementGroupSuggestions list alongside the generic id specific list.
        QueueAccountGovernanceSuggestionFilter(
            value,
            GenericIdManagementGroupSuggestions,
            AccountGovernanceManagementGroupSuggestions,
            () => GenericIdManagementGroup);
    }

    [ObservableProperty]
    private DateTimeOffset? _genericIdShutdownDate;

    partial void OnGenericIdShutdownDateChanged(DateTimeOffset? value)
    {
        // GenericIdShutdownCalendarDate is announced again so the calendar control bound to it
        // follows the nullable shutdown date, including when it is cleared to null.
        OnPropertyChanged(nameof(GenericIdShutdownCalendarDate));
    }

    [ObservableProperty]
    private string _genericIdStatus = "Active";

    partial void OnGenericIdStatusChanged(string value)
    {
        OnPropertyChanged(nameof(GenericIdEditorStatusOptions));
    }

    [ObservableProperty]
    private CloudFreelancerGovernance? _selectedFreelancer;

    partial void OnSelectedFreelancerChanged(CloudFreelancerGovernance? value)
    {
    }

    [ObservableProperty]
    private string _freelancerEmail = "";

    /// <summary>
    /// Freelancer copy of the generic id email handler; a match fills the freelancer editor through
    /// ApplyFreelancerUserAutoFill.
    /// </summary>
    partial void OnFreelancerEmailChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        QueueAccountGovernanceEmailFilter(
            value,
            FreelancerEmailSuggestions,
            () => FreelancerEmail);
        if (_accountGovernanceUsersByEmail.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            ApplyFreelancerUserAutoFill(matchedUser);
        }
    }

    [ObservableProperty]
    private string _freelancerDisplayName = "";

    /// <summary>
    /// Freelancer copy of the display-name handler, guarded by the same shared auto-fill flag as
    /// the generic id handlers.
    /// </summary>
    partial void OnFreelancerDisplayNameChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        QueueAccountGovernanceDisplayNameFilter(
            value,
            FreelancerDisplayNameSuggestions,
            () => FreelancerDisplayName);
        if (_accountGovernanceUsersByDisplayName.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            ApplyFreelancerUserAutoFill(matchedUser);
        }
    }

    [ObservableProperty]
    private string _freelancerPmEmail = "";

    /// <summary>
    /// The PM email, like the generic id owner email, only drives suggestions and has no auto-fill.
    /// </summary>
    partial void OnFreelancerPmEmailChanged(string value)
    {
        QueueAccountGovernanceEmailFilter(
            value,
            FreelancerPmSuggestions,
            () => FreelancerPmEmail);
    }

    [ObservableProperty]
    private string _freelancerManagementGroup = "";

    partial void OnFreelancerManagementGroupChanged(string value)
    {
        // FreelancerCoreSyncNotice is re-announced first, then the management group suggestions
        // are filtered as for generic ids.
        OnPropertyChanged(nameof(FreelancerCoreSyncNotice));
        QueueAccountGovernanceSuggestionFilter(
            value,
            FreelancerManagementGroupSuggestions,
            AccountGovernanceManagementGroupSuggestions,
            () => FreelancerManagementGroup);
    }

    [ObservableProperty]
    private DateTimeOffset? _freelancerStartDate;

    partial void OnFreelancerStartDateChanged(DateTimeOffset? value)
    {
        // The start and deactivation dates each re-announce their own calendar projection so the
        // date pickers track the nullable values.
        OnPropertyChanged(nameof(FreelancerStartCalendarDate));
    }

    [ObservableProperty]
    private DateTimeOffset? _freelancerDeactivationDate;

    partial void OnFreelancerDeactivationDateChanged(DateTimeOffset? value)
    {
        OnPropertyChanged(nameof(FreelancerDeactivationCalendarDate));
    }

    [ObservableProperty]
    private OrganizationProfile? _selectedOrganization;

    /// <summary>
    /// Runs only when the generated setter sees a different value, so commands that reassign the
    /// same organization don't repeat this work. The refreshes started here are fire-and-forget:
    /// the handler returns before they finish, and their completion order isn't fixed.
    /// </summary>
    partial void OnSelectedOrganizationChanged(OrganizationProfile? value)
    {
        // The license data is refreshed only while the license section is showing.
        if (IsLicenseSection)
        {
            _ = RefreshLicenseSectionAsync();
        }

        // Organizational units are reloaded for every selection change, including a change to
        // null.
        _ = RefreshOrganizationalUnitsAsync();
        // Headings and the enable/disable state all depend on the selected organization, so each
        // is re-announced for its bindings.
        OnPropertyChanged(nameof(NotificationDeliveryHeading));
        OnPropertyChanged(nameof(ConnectionStatusHeading));
        OnPropertyChanged(nameof(IsSelectedGoogleApiOrganization));
        OnPropertyChanged(nameof(IsSelectedOrganizationDisabledForAll));
        OnPropertyChanged(nameof(CanDisableSelectedOrganizationForAll));
        OnPropertyChanged(nameof(CanEnableSelectedOrganizationForAll));
        OnPropertyChanged(nameof(OrganizationEnableDisableButtonText));
        OnPropertyChanged(nameof(SelectedOrganizationDisabledForAllStatus));
        // Connection test results are reset to placeholders first; RestoreDiagnosticResults runs
        // after them, so any values it restores for the new organization are not overwritten by
        // the reset.
        ConnectionStatus = "Not tested";
        LastTested = "Never";
        TestedUserCount = 0;
        TestedSharedContactCount = 0;
        RestoreDiagnosticResults(value);
        // Visibility of notification delivery is decided by the _isCloudOwner delegate for the new
        // value; the two owner-related flags are then re-announced.
        IsNotificationDeliveryVisible = _isCloudOwner(value);
        OnPropertyChanged(nameof(IsSelectedOrganizationOwner));
        OnPropertyChanged(nameof(IsRepairProvisioningVisible));
        _ = RefreshDefaultSelectionStateAsync();
        // Governance data is reloaded only when there is an organization and the generic ids or
        // freelancers section is open.
        if (value is not null && (IsGenericIdsSection || IsFreelancersSection))
        {
            _ = RefreshGovernanceAfterOrganizationSelectionAsync();
        }
        // Uses the visibility computed just above: a visible panel loads fresh delivery data, a
        // hidden one has its leftover state cleared so nothing from the previous organization
        // stays behind.
        if (IsNotificationDeliveryVisible)
        {
            _ = RefreshNotificationDeliveryAsync();
        }
        else
        {
            ClearNotificationDeliveryState();
        }
    }

    [ObservableProperty]
    private CloudOrganizationalUnitGovernance? _selectedOrganizationalUnit;

    partial void OnSelectedOrganizationalUnitChanged(CloudOrganizationalUnitGovernance? value)
    {
        // A null selection returns early and leaves the Ou* editor fields holding the previous
        // unit's values.
        if (value is null)
        {
            return;
        }

        OuPath = value.OrganizationalUnitPath;
        OuDisplayName = value.DisplayName;
        OuParentManagementGroupId = value.ParentManagementGroupId;
        OuOwnerEmail = value.OwnerEmail;
        // Administrators are joined on one line with a comma and space, while the member and group
        // lists below use one entry per line; two administrators become "first, second".
        OuAdministratorEmails = string.Join(", ", value.AdministratorEmails);
        OuMemberEmails = string.Join(Environment.NewLine, value.MemberEmails);
        OuGoogleGroupEmails = string.Join(Environment.NewLine, value.GoogleGroupEmails);
        OuDirectOnlyGoogleGroupEmails = string.Join(Environment.NewLine, value.DirectOnlyGoogleGroupEmails);
        OuSyncToCore = value.SyncToCore;
    }

    [ObservableProperty]
    private string _notificationSendingUser = "";

    /// <summary>
    /// The sending user, the send-as address, the send-as status and the busy flag all call
    /// NotifyNotificationCommandState, so whatever it re-evaluates follows each of these four
    /// values.
    /// </summary>
    partial void OnNotificationSendingUserChanged(string value)
    {
        NotifyNotificationCommandState();
    }

    [ObservableProperty]
    private string _notificationSendAsAddress = "";

    partial void OnNotificationSendAsAddressChanged(string value)
    {
        NotifyNotificationCommandState();
    }

    [ObservableProperty]
    private string _notificationSendAsStatus = "Not configured";

    partial void OnNotificationSendAsStatusChanged(string value)
    {
        NotifyNotificationCommandState();
    }

    [ObservableProperty]
    private bool _isNotificationManagementBusy;

    partial void OnIsNotificationManagementBusyChanged(bool value)
    {
        NotifyNotificationCommandState();
    }

    [ObservableProperty]
    private CloudOrganizationEntitlement? _selectedLicenseEntitlement;

    /// <summary>
    /// Each license display property is re-announced when the chosen entitlement changes, including
    /// to null.
    /// </summary>
    partial void OnSelectedLicenseEntitlementChanged(CloudOrganizationEntitlement? value)
    {
        OnPropertyChanged(nameof(HasLicenseDetails));
        OnPropertyChanged(nameof(LicenseStatusDisplay));
        OnPropertyChanged(nameof(LicenseTermDisplay));
        OnPropertyChanged(nameof(LicenseSeatDisplay));
        OnPropertyChanged(nameof(LicenseSeatCountDisplay));
    }

    [RelayCommand]
    private async Task SaveCoreAutomationPolicy()
    {
        if (SelectedOrganization is null)
        {
            return;
        }

        if (SelectedOrganization.ConfigurationKind is not OrganizationConfigurationKind.WorkspaceAdminToolsCore)
        {
            await ShowNeedsAttentionAsync("Availability is only managed in WorkspaceAdminToolsCore.");
            return;
        }

        // IsLoading is reset in finally, so it clears on success, on failure and on the early
        // returns inside try.
        IsLoading = true;
        try
        {
            // The draft is built from the current editor values by
            // CurrentCoreAutomationPolicyDraft.
            var result = await CloudSettingsRepository.SaveAutomationPolicyAsync(CurrentCoreAutomationPolicyDraft());
            // The schedule mode echoed back by the save is applied to the editor, so the shown
            // mode follows the saved policy rather than the draft.
            ApplyAutomationScheduleMode(result.Policy.ScheduleMode);
            // A blank or whitespace manager email in the saved policy picks the warning text;
            // otherwise the summary names the manager who receives approved changes.
            CoreApprovalRoutingSummary = string.IsNullOrWhiteSpace(result.Policy.ManagerEmail)
                ? "No manager is configured. Some automations may not run until a manager is added and approval is set to Required."
                : $"Approved changes are sent to {result.Policy.ManagerEmail}. No-change runs do not send email.";
            await MarkSaveSuccessAsync(result.Message);
        }
        catch (Exception ex)
        {
            await ShowNeedsAttentionAsync($"Could not save automation availability: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DecideCoreAutomationApproval(string decision)
    {
        if (SelectedPendingApproval is null)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // Only a null reason is replaced with the default text; an empty string is sent as it
            // is.
            var reason = OperationsApprovalReason ?? "Approved from Workspace Admin Tools.";
            // The decision text is compared ignoring case: "approve" or "Approve" approves, and
            // any other value, including an empty string, rejects.
            var approval = string.Equals(decision, "approve", StringComparison.OrdinalIgnoreCase)
                ? await CloudSettingsRepository.ApproveAutomationChangeAsync(SelectedPendingApproval.ApprovalId, reason, CloudSession.SignedInEmail)
                : await CloudSettingsRepository.RejectAutomationChangeAsync(SelectedPendingApproval.ApprovalId, reason, CloudSession.SignedInEmail);
            // The approvals list is reloaded from the backend before the decision result is
            // applied on top of it.
            await RefreshCoreAutomationApprovalsAsync();
            // The `as` cast passes null when the returned value is not a list of
            // CloudProvisioningApproval.
            ApplyAutomationApprovals(approval as IReadOnlyList<CloudProvisioningApproval>);
            await MarkSaveSuccessAsync(string.Equals(decision, "approve", StringComparison.OrdinalIgnoreCase)
                ? "Preflight approval recorded. Execute the approved change once when ready."
                : "Preflight approval rejected.");
        }
        catch (Exception ex)
        {
            // The list is reloaded on failure too, so the shown approvals match the backend even
            // when recording the decision threw.
            await RefreshCoreAutomationApprovalsAsync();
            await ShowNeedsAttentionAsync($"Could not record preflight approval: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RecoverCoreAutomationExecution(string outcome)
    {
        if (SelectedInterruptedExecution is null)
        {
            return;
        }

        // Confirmation is asked before IsLoading is set, so cancelling leaves no busy state
        // behind.
        var confirmed = await ConfirmAsync(
            CoreAutomationRecoveryConfirmTitle(outcome),
            CoreAutomationRecoveryConfirmMessage(outcome));
        if (!confirmed)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // As with approvals, only a null reason falls back to the default text.
            var reason = OperationsApprovalReason ?? "Recorded from Workspace Admin Tools.";
            var recovered = string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
                ? await CloudSettingsRepository.MarkAutomationExecutionRecoveredAsync(SelectedInterruptedExecution.ExecutionId, reason)
                : await CloudSettingsRepository.MarkAutomationExecutionRecoveryFailedAsync(SelectedInterruptedExecution.ExecutionId, reason);
            // Reload first, then apply the returned value, mirroring DecideCoreAutomationApproval.
            await RefreshCoreAutomationApprovalsAsync();
            ApplyAutomationApprovals(recovered as IReadOnlyList<CloudProvisioningApproval>);
            await MarkSaveSuccessAsync(CoreAutomationRecoverySuccessMessage(outcome));
        }
        catch (Exception ex)
        {
            await RefreshCoreAutomationApprovalsAsync();
            await ShowNeedsAttentionAsync($"Could not record recovery outcome: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenSelectedActionCenterMention()
    {
        if (SelectedActionCenterMention is null)
        {
            return;
        }

        // The mention is copied into a local so the navigation after the await uses the same
        // mention even if the selection changes meanwhile.
        var mention = SelectedActionCenterMention;
        IsLoading = true;
        try
        {
            // The mention is marked seen before navigating; if marking throws, the navigation is
            // skipped and a warning is shown.
            await MarkActionCenterMentionSeenAsync(mention);
            NavigateActionItemTarget(mention.TargetArea, mention.TargetObjectType, mention.TargetObjectId);
        }
        catch (Exception ex)
        {
            await ShowNeedsAttentionAsync($"Mentioned work was found, but the person record could not be opened: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewGenericId()
    {
        SelectedGenericId = null;
        GenericIdEmail = "";
        GenericIdDisplayName = "";
        // The owner defaults to the signed-in email unless the hint holds the "Not signed in"
        // text, in which case it stays empty.
        GenericIdOwnerEmail = SignedInEmailHint == "Not signed in" ? "" : SignedInEmailHint;
        GenericIdManagementGroup = "";
        GenericIdShutdownDate = null;
        // NotifyLabelBooleanChoices runs both before and after the editor flags are set, so the
        // label choices are announced for the cleared fields and again for the defaults.
        NotifyLabelBooleanChoices();
        // The first domain is pre-selected only when at least one exists; with none, the previous
        // SelectedGenericIdDomain stays as it was.
        if (Domains.Count > 0)
        {
            SelectedGenericIdDomain = Domains[0];
        }
        // New generic ids start workspace-eligible and included in auditing, with every other
        // before-state flag off.
        GenericIdWorkspaceEligible = true;
        GenericIdMailEnabled = false;
        GenericIdIsGroup = false;
        GenericIdIsDelegated = false;
        GenericIdRestrictedOrgUnit = false;
        GenericIdIncludeInWorkspaceAuditing = true;
        // Setting "Requested" goes through OnGenericIdStatusChanged when it differs from the
        // current status, which re-announces the editor status options.
        GenericIdStatus = "Requested";
        IsGenericIdEditorOpen = true;
        GenericIdEditorTitle = "New generic id";
        GenericIdSaveButtonText = "Save generic id";
        NotifyLabelBooleanChoices();
        StatusMessage = "Enter the generic id details.";
    }

    [RelayCommand]
    private void NewFreelancer()
    {
        SelectedFreelancer = null;
        FreelancerEmail = "";
        FreelancerDisplayName = "";
        FreelancerPmEmail = SignedInEmailHint == "Not signed in" ? "" : SignedInEmailHint;
        FreelancerManagementGroup = "";
        FreelancerStartDate = null;
        FreelancerDeactivationDate = null;
        NotifyLabelBooleanChoices();
        if (Domains.Count > 0)
        {
            SelectedFreelancerDomain = Domains[0];
        }
        FreelancerStatus = "Requested";
        IsFreelancerEditorOpen = true;
        FreelancerEditorTitle = "New freelancer";
        FreelancerSaveButtonText = "Save freelancer";
        NotifyLabelBooleanChoices();
        StatusMessage = "Enter the freelancer details.";
    }

    [RelayCommand]
    private void EditGenericId()
    {
        if (SelectedGenericId is null)
        {
            return;
        }

        LoadGenericIdEditorState(SelectedGenericId);
        IsGenericIdEditorOpen = true;
        StatusMessage = "Editing the selected generic id.";
    }

    [RelayCommand]
    private void EditFreelancer()
    {
        if (SelectedFreelancer is null)
        {
            return;
        }

        LoadFreelancerEditorState(SelectedFreelancer);
        IsFreelancerEditorOpen = true;
        StatusMessage = "Editing the selected freelancer.";
    }

    [RelayCommand]
    private void CancelGenericIdEdit()
    {
        // The editor is closed before its state is cleared.
        IsGenericIdEditorOpen = false;
        ClearGenericIdEditorState();
        StatusMessage = "Generic id edit cancelled.";
    }

    [RelayCommand]
    private void CancelFreelancerEdit()
    {
        IsFreelancerEditorOpen = false;
        ClearFreelancerEditorState();
        StatusMessage = "Freelancer edit cancelled.";
    }

    [RelayCommand]
    private async Task RefreshGenericIdsAsync()
    {
        IsLoading = true;
        // The Id is captured before the reload, because reloading can replace the objects the
        // selection points at.
        var selectedId = SelectedGenericId?.Id;
        GenericIdValidationMessage = "";
        try
        {
            // Reassigning the organization runs OnSelectedOrganizationChanged only when the
            // resolved value differs from the current one.
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                // With no organization the governance bindings are cleared; the return still
                // passes through finally, so IsLoading is reset.
                ClearGovernanceBindings();
                return;
            }

            await LoadGenericIdsAsync(SelectedOrganization);
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                // The selection is restored by case-insensitive Id match; when the record is gone,
                // FirstOrDefault gives null and the selection clears. A blank remembered Id leaves
                // the selection untouched here.
                SelectedGenericId = GenericIds.FirstOrDefault(item => string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            }
            StatusMessage = "Generic ids refreshed.";
        }
        catch (Exception ex)
        {
            // On failure the bindings are cleared so no list from an earlier load stays on screen
            // beside the error.
            ClearGovernanceBindings();
            GenericIdValidationMessage = $"Could not load generic ids. Check the database connection, the lifecycle schema, and whether the organization is registered. {ex.Message}";
            StatusMessage = GenericIdValidationMessage;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveGenericIdAsync()
    {
        IsLoading = true;
        GenericIdValidationMessage = "";
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                GenericIdValidationMessage = "Could not save: select an organization first. The selection clears when the selected organization can no longer be resolved.";
                StatusMessage = GenericIdValidationMessage;
                return;
            }

            // Runs before the record is built, so any editor values it sets are captured in the
            // record.
            PrepareGenericIdOwnershipDefaults();

            // Editor values are trimmed; dates become year-month-day text or an empty string when
            // unset; CreateAccount is true whenever a domain is selected. Audit and lifecycle
            // fields are copied from the selected record, or empty for a new one, so the editor
            // can't change them.
            var record = new CloudGenericIdGovernance
            {
                Id = SelectedGenericId?.Id,
                Email = GenericIdEmail.Trim(),
                DisplayName = GenericIdDisplayName.Trim(),
                CreateAccount = SelectedGenericIdDomain is not null,
                OwnerEmail = GenericIdOwnerEmail.Trim(),
                ManagementGroup = GenericIdManagementGroup.Trim(),
                ShutdownDate = GenericIdShutdownDate?.ToString("yyyy-MM-dd") ?? "",
                WorkspaceEligibleBefore = GenericIdWorkspaceEligible,
                GoogleAccountExistsBefore = SelectedGenericId?.GoogleAccountExistsBefore ?? false,
                MailEnabledBefore = GenericIdMailEnabled,
                IsGroupBefore = GenericIdIsGroup,
                IsDelegatedBefore = GenericIdIsDelegated,
                RestrictedOrgUnitBefore = GenericIdRestrictedOrgUnit,
                IncludeInWorkspaceAuditing = GenericIdIncludeInWorkspaceAuditing,
                Status = GenericIdStatus,
                CreatedBy = SelectedGenericId?.CreatedBy ?? "",
                CreatedDate = SelectedGenericId?.CreatedDate ?? "",
                LastUpdatedDate = SelectedGenericId?.LastUpdatedDate ?? "",
                DeletionDate = SelectedGenericId?.DeletionDate ?? "",
                ApprovalStatus = SelectedGenericId?.ApprovalStatus ?? "",
                LifecycleStateUpdatedBy = SelectedGenericId?.LifecycleStateUpdatedBy ?? "",
                LifecycleStateUpdatedDate = SelectedGenericId?.LifecycleStateUpdatedDate ?? "",
                Notes = SelectedGenericId?.Notes ?? ""
            };

            // The collection is ensured before the save result is applied to it.
            EnsureGenericIdsCollection();
            var existing = SelectedGenericId;
            // Existing and new records take the same repository call; the record's Id, null when
            // nothing was selected, is what tells them apart.
            if (existing is not null)
            {
                var replacement = await CloudSettingsRepository.SaveGenericIdAsync(SelectedOrganization, record);
                ApplyGenericIdSaveResult(replacement);
                IsGenericIdEditorOpen = false;
                ClearGenericIdEditorState();
                // The sync notice is read after the editor state is cleared, so it reflects the
                // cleared fields.
                StatusMessage = GenericIdCoreSyncNotice;
                await MarkSaveSuccessAsync(StatusMessage);
            }
            else
            {
                var replacement = await CloudSettingsRepository.SaveGenericIdAsync(SelectedOrganization, record);
                ApplyGenericIdSaveResult(replacement);
                IsGenericIdEditorOpen = false;
                ClearGenericIdEditorState();
                StatusMessage = GenericIdCoreSyncNotice;
                await MarkSaveSuccessAsync(StatusMessage);
            }
        }
        catch (Exception ex)
        {
            // The error is stored in the validation message, repeated in the status line and
            // raised as a warning.
            GenericIdValidationMessage = $"Could not save generic id. Check the lifecycle schema, read-only database mode, and backend API responses. {ex.Message}";
            StatusMessage = GenericIdValidationMessage;
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RequestGenericIdEarlyReviewAsync()
    {
        if (SelectedGenericId is null)
        {
            StatusMessage = "Select the generic id before asking for another review.";
            await ShowNeedsAttentionAsync(StatusMessage);
            return;
        }

        IsLoading = true;
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                GenericIdValidationMessage = "Select an organization before asking for another review. The selection clears when the selected organization can no longer be resolved.";
                StatusMessage = GenericIdValidationMessage;
                return;
            }

            // Uses the overload that sends field updates for the existing record; each timestamp
            // is UTC in round-trip "O" format, and the two UtcNow reads can differ by a few ticks.
            var replacement = await CloudSettingsRepository.SaveGenericIdAsync(
                SelectedOrganization,
                SelectedGenericId,
                new Dictionary<string, object?>
                {
                    ["early_review_requested_by"] = CloudSession.SignedInEmail,
                    ["early_review_requested_date"] = DateTime.UtcNow.ToString("O"),
                    ["last_updated_date"] = DateTime.UtcNow.ToString("O"),
                });
            // The record returned by the save replaces the local one, so the early-review fields
            // shown come from the backend.
            ApplyGenericIdSaveResult(replacement);
            StatusMessage = "Early review requested and logged for the manager dashboard.";
            await MarkSaveSuccessAsync(StatusMessage);
        }
        catch (Exception ex)
        {
            GenericIdValidationMessage = $"Could not request early review. {ex.Message}";
            StatusMessage = GenericIdValidationMessage;
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteGenericIdAsync()
    {
        if (SelectedGenericId is null)
        {
            return;
        }

        IsLoading = true;
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                StatusMessage = "Could not delete: select an organization first. The selection clears when the selected organization can no longer be resolved.";
                return;
            }

            // A sync message for the delete is shown while the call runs, then replaced by the
            // core sync notice on success.
            var message = BeginAccountGovernanceSyncMessage(GenericIdSyncNotice, "delete");
            StatusMessage = message;
            // The list is reloaded only after the delete completes; if the delete throws, neither
            // the reload nor the editor reset happens.
            await CloudSettingsRepository.DeleteGenericIdAsync(SelectedOrganization, SelectedGenericId);
            await LoadGenericIdsAsync(SelectedOrganization);
            IsGenericIdEditorOpen = false;
            ClearGenericIdEditorState();
            StatusMessage = GenericIdCoreSyncNotice;
            await MarkSaveSuccessAsync(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not delete generic id. Check the lifecycle schema and read-only database mode. {ex.Message}";
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshFreelancersAsync()
    {
        IsLoading = true;
        var selectedEmail = SelectedFreelancer?.Email;
        FreelancerValidationMessage = "";
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                ClearGovernanceBindings();
                return;
            }

            await LoadFreelancersAsync(SelectedOrganization);
            if (!string.IsNullOrWhiteSpace(selectedEmail))
            {
                // Case-insensitive email match; a freelancer whose email no longer appears leaves
                // the selection null.
                SelectedFreelancer = Freelancers.FirstOrDefault(item => string.Equals(item.Email, selectedEmail, StringComparison.OrdinalIgnoreCase));
            }
            StatusMessage = "Freelancers refreshed.";
        }
        catch (Exception ex)
        {
            ClearGovernanceBindings();
            FreelancerValidationMessage = $"Could not load freelancers. Check the database connection, the lifecycle schema, and whether the organization is registered. {ex.Message}";
            StatusMessage = FreelancerValidationMessage;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveFreelancerAsync()
    {
        IsLoading = true;
        FreelancerValidationMessage = "";
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                FreelancerValidationMessage = "Could not save: select an organization first. The selection clears when the selected organization can no longer be resolved.";
                StatusMessage = FreelancerValidationMessage;
                return;
            }

            // Same field mapping as the generic id save: trimmed editor text, year-month-day dates
            // or empty strings, and audit fields carried over from the selection.
            var record = new CloudFreelancerGovernance
            {
                Id = SelectedFreelancer?.Id,
                Email = FreelancerEmail.Trim(),
                DisplayName = FreelancerDisplayName.Trim(),
                CreateAccount = SelectedFreelancerDomain is not null,
                PmEmail = FreelancerPmEmail.Trim(),
                ManagementGroup = FreelancerManagementGroup.Trim(),
                StartDate = FreelancerStartDate?.ToString("yyyy-MM-dd") ?? "",
                DeactivationDate = FreelancerDeactivationDate?.ToString("yyyy-MM-dd") ?? "",
                Status = FreelancerStatus,
                CreatedBy = SelectedFreelancer?.CreatedBy ?? "",
                CreatedDate = SelectedFreelancer?.CreatedDate ?? "",
                LastUpdatedDate = SelectedFreelancer?.LastUpdatedDate ?? "",
                DeletionDate = SelectedFreelancer?.DeletionDate ?? "",
                ApprovalStatus = SelectedFreelancer?.ApprovalStatus ?? "",
                LifecycleStateUpdatedBy = SelectedFreelancer?.LifecycleStateUpdatedBy ?? "",
                LifecycleStateUpdatedDate = SelectedFreelancer?.LifecycleStateUpdatedDate ?? "",
                Notes = SelectedFreelancer?.Notes ?? ""
            };

            // As with generic ids, both branches save through the same call, and only the null or
            // existing Id separates a new freelancer from an update.
            EnsureFreelancersCollection();
            var existing = SelectedFreelancer;
            if (existing is not null)
            {
                var replacement = await CloudSettingsRepository.SaveFreelancerAsync(SelectedOrganization, record);
                ApplyFreelancerSaveResult(replacement);
                IsFreelancerEditorOpen = false;
                ClearFreelancerEditorState();
                StatusMessage = FreelancerCoreSyncNotice;
                await MarkSaveSuccessAsync(StatusMessage);
            }
            else
            {
                var replacement = await CloudSettingsRepository.SaveFreelancerAsync(SelectedOrganization, record);
                ApplyFreelancerSaveResult(replacement);
                IsFreelancerEditorOpen = false;
                ClearFreelancerEditorState();
                StatusMessage = FreelancerCoreSyncNotice;
                await MarkSaveSuccessAsync(StatusMessage);
            }
        }
        catch (Exception ex)
        {
            FreelancerValidationMessage = $"Could not save freelancer. Check the lifecycle schema, read-only database mode, and backend API responses. {ex.Message}";
            StatusMessage = FreelancerValidationMessage;
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RequestFreelancerEarlyReviewAsync()
    {
        if (SelectedFreelancer is null)
        {
            StatusMessage = "Select the freelancer before asking for another review.";
            await ShowNeedsAttentionAsync(StatusMessage);
            return;
        }

        IsLoading = true;
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                FreelancerValidationMessage = "Select an organization before asking for another review. The selection clears when the selected organization can no longer be resolved.";
                StatusMessage = FreelancerValidationMessage;
                return;
            }

            // Field-update save for an existing freelancer, using the same early-review keys and
            // UTC round-trip timestamps as the generic id version.
            var replacement = await CloudSettingsRepository.SaveFreelancerAsync(
                SelectedOrganization,
                SelectedFreelancer,
                new Dictionary<string, object?>
                {
                    ["early_review_requested_by"] = CloudSession.SignedInEmail,
                    ["early_review_requested_date"] = DateTime.UtcNow.ToString("O"),
                    ["last_updated_date"] = DateTime.UtcNow.ToString("O"),
                });
            ApplyFreelancerSaveResult(replacement);
            StatusMessage = "Early review requested and logged for the manager dashboard.";
            await MarkSaveSuccessAsync(StatusMessage);
        }
        catch (Exception ex)
        {
            FreelancerValidationMessage = $"Could not request early review. {ex.Message}";
            StatusMessage = FreelancerValidationMessage;
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SavePmoAsync()
    {
        IsLoading = true;
        FreelancerValidationMessage = "";
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                FreelancerValidationMessage = "Could not save PMO: select an organization first. The selection clears when the selected organization can no longer be resolved.";
                StatusMessage = FreelancerValidationMessage;
                return;
            }

            // The email and display name are trimmed before sending, and the domain comes from
            // PmoPrimaryDomainOrDefault.
            var config = await CloudSettingsRepository.SavePmoAsync(
                SelectedOrganization,
                PmoEmail.Trim(),
                PmoDisplayName.Trim(),
                PmoPrimaryDomainOrDefault());
            // Fields are overwritten with the saved values, so the editor shows what the backend
            // stored rather than what was typed.
            PmoEmail = config.PmoEmail;
            PmoDisplayName = config.PmoDisplayName;
            PmoValidationMessage = "PMO saved.";
            StatusMessage = "Freelancer PMO saved for the selected organization.";
            await MarkSaveSuccessAsync(StatusMessage);
        }
        catch (Exception ex)
        {
            FreelancerValidationMessage = $"Could not save PMO. Check the lifecycle schema and read-only database mode. {ex.Message}";
            StatusMessage = FreelancerValidationMessage;
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteFreelancerAsync()
    {
        if (SelectedFreelancer is null)
        {
            return;
        }

        IsLoading = true;
        try
        {
            SelectedOrganization = ResolveSelectedOrganization();
            if (SelectedOrganization is null)
            {
                StatusMessage = "Could not delete: select an organization first. The selection clears when the selected organization can no longer be resolved.";
                return;
            }

            // Freelancer delete follows the generic id order: show the sync message, delete,
            // reload, close and clear the editor, then show the core sync notice.
            var message = BeginAccountGovernanceSyncMessage(FreelancerSyncNotice, "delete");
            StatusMessage = message;
            await CloudSettingsRepository.DeleteFreelancerAsync(SelectedOrganization, SelectedFreelancer);
            await LoadFreelancersAsync(SelectedOrganization);
            IsFreelancerEditorOpen = false;
            ClearFreelancerEditorState();
            StatusMessage = FreelancerCoreSyncNotice;
            await MarkSaveSuccessAsync(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not delete freelancer. Check the lifecycle schema and read-only database mode. {ex.Message}";
            await ShowNeedsAttentionAsync(StatusMessage);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenSelectedAccountActionItemAsync()
    {
        if (SelectedAccountActionItem is null)
        {
            return;
        }

        // The item is captured so the checks after the await use the item that was clicked.
        var item = SelectedAccountActionItem;
        IsLoading = true;
        try
        {
            await MarkAccountActionSeenAsync(item);
            // Items in the "PMO" area, compared ignoring case, only show their reason and never
            // navigate.
            if (string.Equals(item.Area, "PMO", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = item.Reason;
            }
            else
            {
                NavigateActionItemTarget(item.TargetArea, item.TargetObjectType, item.TargetObjectId);
                // Without a target object id the status is the label alone; with one it reads
                // "label: reason".
                StatusMessage = string.IsNullOrWhiteSpace(item.TargetObjectId)
                    ? item.Label
                    : $"{item.Label}: {item.Reason}";
            }
        }
        catch (Exception ex)
        {
            await ShowNeedsAttentionAsync(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAccountActionCenterAsync()
    {
        // The organization is resolved before IsLoading is set, so the no-organization path
        // empties the action center without a busy state.
        SelectedOrganization = ResolveSelectedOrganization();
        if (SelectedOrganization is null)
        {
            ApplyAccountActionCenter([], []);
            return;
        }

        IsLoading = true;
        try
        {
            // The three calls run in order: the cloud organization supplies the Id the other two
            // need, and comments are requested only for the "Freelancers" area.
            var cloudOrg = await CloudSettingsRepository.GetOrCreateOrganizationAsync(SelectedOrganization);
            var actions = await CloudSettingsRepository.GetAccountActionsAsync(cloudOrg.Id);
            var comments = await CloudSettingsRepository.GetAccountActionCommentsAsync(cloudOrg.Id, "Freelancers");
            ApplyAccountActionCenter(actions, comments);
            StatusMessage = "People and work items refreshed.";
        }
        catch (Exception ex)
        {
            // On failure both lists are emptied so partial data from an earlier refresh doesn't
            // remain.
            ApplyAccountActionCenter([], []);
            await ShowNeedsAttentionAsync($"People and work items could not refresh: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshCoreScope()
    {
        IsLoading = true;
        try
        {
            // force: true is passed, and the summary it leaves in CoreScopeSummary becomes the
            // success message.
            await RefreshCoreScopeAsync(force: true);
            await MarkSaveSuccessAsync(CoreScopeSummary);
        }
        catch (Exception ex)
        {
            await ShowNeedsAttentionAsync($"Could not refresh Core status: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveCoreScope()
    {
        if (SelectedOrganization is null)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // With both scopes off, only the management group scope is saved as false and its
            // record applied, and the method returns early.
            if (!CoreManagementGroupScopeRequested && !CoreApprovedOrgUnitScopeRequested)
            {
                var record = await CloudSettingsRepository.SaveCoreManagementGroupScopeAsync(
                    SelectedOrganization,
                    false);
                ApplyScopeRecord(record);
                CoreScopeSummary = "Core administration scope is off.";
                StatusMessage = CoreScopeSummary;
                await MarkSaveSuccessAsync(StatusMessage);
                return;
            }

            // Otherwise the management group scope is saved first and its result discarded, then
            // the org unit request is saved and its record applied.
            await CloudSettingsRepository.SaveCoreManagementGroupScopeAsync(
                SelectedOrganization,
                CoreManagementGroupScopeRequested);
            var approval = await CloudSettingsRepository.SaveCoreApprovedOrgUnitScopeRequestAsync(
                SelectedOrganization,
                CoreApprovedOrgUnitScopeRequested);
            ApplyScopeRecord(approval);
            // The full scope is read back after both saves, so the summary in the status line
            // reflects the backend state after both writes.
            ApplyScopeApplyResult(await CloudSettingsRepository.GetCoreScopeAsync(SelectedOrganization));
            StatusMessage = CoreScopeSummary;
            await MarkSaveSuccessAsync(StatusMessage);
        }
        catch (Exception ex)
        {
            await ShowNeedsAttentionAsync($"Could not save Core administration scope: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RetrySelectedManagementGroupSync()
    {
        SelectedOrganization = ResolveSelectedOrganization();
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an account area first.";
            return;
        }

        // The retry runs only when CanRetrySelectedManagementGroupSync allows it; otherwise the
        // status line explains why nothing happened.
        if (!CanRetrySelectedManagementGroupSync)
        {
            StatusMessage = "This person is not waiting for a management group sync.";
            return;
        }

        IsLoading = true;
        try
        {
            // The retry is sent with the selected action item's area and object id.
            var target = await CloudSettingsRepository.RetryManagementGroupSyncAsync(
                SelectedOrganization,
                SelectedAccountActionItem!.Area,
                SelectedAccountActionItem.ObjectId);
            // A target area of "GenericIds", ignoring case, reloads generic ids; any other area
            // reloads freelancers.
            if (string.Equals(target.TargetArea, "GenericIds", StringComparison.OrdinalIgnoreCase))
            {
                await RefreshGenericIdsAsync();
            }
            else
            {
                await RefreshFreelancersAsync();
            }
            // The nested refresh clears IsLoading in its own finally and sets its own status,
            // which this message then replaces.
            StatusMessage = "Management group sync retry queued.";
        }
        catch (Exception ex)
        {
            await ShowNeedsAttentionAsync($"Could not queue management group sync retry: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task OpenCoreManagementGroups()
    {
        CloudNavigationIntents.Enqueue(new CloudNavigationIntent("Core:users", ManagementGroupsNavigationPath));
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SyncUsersToCore()
    {
        IsLoading = true;
        // The announcement lists the panels it concerns, and the later announcements name the
        // panels for each outcome.
        Announce("Refreshing identity visibility and checking Core directory access.", "OrganizationIdentityPanel", "OrganizationPrimaryActionPanel", "OrganizationStatusPanel");
        try
        {
            // Governance visibility is refreshed first; repair provisioning runs after it only
            // when IsRepairProvisioningEnabled is true.
            await RefreshGovernanceAfterOrganizationSelectionAsync();
            if (IsRepairProvisioningEnabled)
            {
                await RunRepairProvisioningAsync();
            }
            else
            {
                // With repair off, no change is made and the message states that Core sync is off.
                var message = "Identity visibility refreshed. Core sync is off, so no Google Workspace changes were made.";
                StatusMessage = message;
                Announce(message, "OrganizationUserLists", "OrganizationPrimaryActionPanel");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not refresh identity visibility. {ex.Message}";
            Announce(StatusMessage, "OrganizationStatusPanel", "OrganizationIdentityPanel");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenSensitiveUsers()
    {
        CloudNavigationIntents.Enqueue(new CloudNavigationIntent("Core:users", SensitiveUsersNavigationPath));
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // The current primary domain is remembered; with no selection, the earlier
            // _selectAfterReload value is kept.
            _selectAfterReload = SelectedOrganization?.PrimaryDomain ?? _selectAfterReload;
            await ReloadOrganizationsAndUsersAsync();
            // Reselection matches primary domain ignoring case. Without a match and with
            // SelectFallbackOrganization set, the first organization that is not connected and not
            // core report-only is chosen, else the first; with the flag off, the selection becomes
            // null.
            SelectedOrganization = Organizations.FirstOrDefault(item =>
                string.Equals(item.PrimaryDomain, _selectAfterReload, StringComparison.OrdinalIgnoreCase))
                ?? (SelectFallbackOrganization
                    ? Organizations.FirstOrDefault(item => item.Status != OrganizationStatus.Connected && !IsCoreReportOnlyOrganization(item))
                        ?? Organizations.FirstOrDefault()
                    : null);

            // Dependent governance loads only when allowed and an organization is selected, with
            // the checking flag set around the load.
            if (CanLoadSelectedOrganizationDependentGovernance && SelectedOrganization is not null)
            {
                IsCheckingDependentGovernance = true;
                await LoadDependentGovernanceAsync();
                IsCheckingDependentGovernance = false;
            }

            // The add panel is closed and the editing id cleared, so a reload never leaves a
            // half-open editor.
            IsAddPanelOpen = false;
            EditingOrganizationId = null;
            await CheckingCoreAccessAsync();
            StatusMessage = $"Loaded {Organizations.Count} account areas and {AllUsers.Count} organization users.";
        }
        catch (Exception ex)
        {
            // On failure every list and the selection are cleared rather than leaving data from an
            // earlier load.
            Organizations.Clear();
            AllUsers.Clear();
            FilteredUsers.Clear();
            SelectedOrganization = null;
            StatusMessage = $"Could not load organizations. Sign in and check the selected backend. {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddOrganization()
    {
        // The editor is cleared before the panel opens, so no values from an earlier edit appear.
        ClearEditor();
        IsAddPanelOpen = true;
        StatusMessage = "Ready for a new organization.";
        RequestOrganizationEditorFocus();
    }

    [RelayCommand]
    private void EditSelectedOrganization()
    {
        var selected = ResolveSelectedOrganization();
        if (selected is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        EditingOrganizationId = selected.Id;
        DomainText = selected.Domain;
        PrimaryDomain = selected.PrimaryDomain;
        TenantId = selected.TenantId;
        CloudIdentityCustomerId = selected.CloudIdentityCustomerId;
        GoogleSignInDomains = selected.GoogleSignInDomains;
        // The identity credential fields always start blank; saved secrets are not copied into the
        // editor.
        IdentityAccountUserName = "";
        IdentityAccountPassword = "";
        // A password is required only when the organization has no identity account email stored.
        PasswordRequired = string.IsNullOrWhiteSpace(selected.IdentityAccountEmail);
        Announce("Saved credentials are never shown. Leave the identity credential fields blank to keep the current account secret.", "OrganizationEditorPanel", "OrganizationCredentialsPanel", "OrganizationConfigurationPanel");
        GoogleServiceAccountEmail = selected.GoogleServiceAccountEmail;
        AdminSubject = selected.AdminSubject ?? "";
        // Service account JSON also starts empty, so an existing key is not shown.
        ServiceAccountJson = "";
        GoogleTestUser = selected.GoogleTestUser ?? "";
        // Null optional settings become empty strings, except the archive root, which falls back
        // to its placeholder.
        OuDemoArchiveRoot = selected.OuDemoArchiveRoot ?? OuDemoArchiveRootPlaceholder;
        MailDomain = selected.MailDomain ?? "";
        ManagementGroupId = selected.ManagementGroupId ?? "";
        OuRequireApprovalBeforeMove = selected.OuRequireApprovalBeforeMove;
        OuValidationMessage = "";
        IsAddPanelOpen = true;
        StatusMessage = $"Editing {selected.PrimaryDomain}.";
    }

    [RelayCommand]
    private async Task ToggleSelectedOrganization()
    {
        var selected = ResolveSelectedOrganization();
        if (selected is null)
        {
            StatusMessage = "Select an active organization first.";
            return;
        }

        // The resolved organization is assigned so the checks below read the state of the
        // organization being changed.
        SelectedOrganization = selected;
        IsLoading = true;
        BeginOrganizationStatusWork(selected, "Changing whether people can choose it");
        var changePresentation = BeginOrganizationWorkPresentation(
            "OrganizationEnablementButton",
            "Changing whether people can choose it");
        OrganizationWorkPresentationResult? changeResult = null;
        var changed = false;
        try
        {
            // The direction is chosen from the flag before the call: a disabled organization is
            // enabled, any other one is disabled.
            if (IsSelectedOrganizationDisabledForAll)
            {
                await CloudSettingsRepository.EnableOrganizationForAllAsync(selected, "Enabled from Workspace Admin Tools.");
                StatusMessage = $"Enabled {selected.PrimaryDomain} for all users.";
            }
            else
            {
                await CloudSettingsRepository.DisableOrganizationForAllAsync(selected, "Disabled from Workspace Admin Tools.");
                StatusMessage = $"Disabled {selected.PrimaryDomain} for all users.";
            }
            changed = true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not change organization status. {ex.Message}";
            changeResult = changePresentation.CompleteFailure(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }

        // On failure the presentation finishes with the failure result and the method stops.
        if (!changed)
        {
            await FinishOrganizationWorkPresentationAsync(changePresentation, changeResult);
            return;
        }

        // The flag is read again after the call; when it no longer reports disabled, the
        // presentation finishes with no explicit result.
        if (!IsSelectedOrganizationDisabledForAll)
        {
            await FinishOrganizationWorkPresentationAsync(changePresentation);
            return;
        }

        // When the organization now reports disabled, the presentation completes with the hidden
        // message, which also goes to the status line.
        changeResult = changePresentation.Complete("Organization is now hidden from people.");
        StatusMessage = changeResult.Message;
        await FinishOrganizationWorkPresentationAsync(changePresentation, changeResult);
    }

    [RelayCommand]
    private async Task SetSelectedAsDefaultSource()
    {
        var selected = ResolveSelectedOrganization();
        if (selected is null)
        {
            StatusMessage = "Select an organization to use as the default source.";
            return;
        }

        SelectedOrganization = selected;
        IsLoading = true;
        BeginOrganizationStatusWork(selected, "Changing the default organization source");
        var defaultPresentation = BeginOrganizationWorkPresentation(
            "OrganizationSetDefaultButton",
            "Changing the default organization source");
        OrganizationWorkPresentationResult? defaultResult = null;
        var changed = false;
        try
        {
            var setting = await CloudSettingsRepository.SetDefaultReportSourceAsync(selected);
            await LoadSettingsAsync();
            // When the returned setting can't be mapped back to an organization, the current
            // selection is kept.
            SelectedOrganization = ResolveOrganizationFromSetting(setting) ?? SelectedOrganization;
            StatusMessage = $"Default organization source is now {setting.ConnectionName}.";
            changed = true;
        }
        catch (Exception ex)
        {
            // On failure organizations and users are reloaded so the view shows backend state, and
            // the presentation gets a failure result.
            await ReloadOrganizationsAndUsersAsync();
            StatusMessage = $"Default organization source update stopped. {ex.Message}";
            defaultResult = defaultPresentation.CompleteFailure(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }

        // The success result uses the status text set inside the try, after IsLoading has been
        // cleared.
        if (changed)
        {
            defaultResult = defaultPresentation.Complete(StatusMessage);
        }

        await FinishOrganizationWorkPresentationAsync(defaultPresentation, defaultResult);
    }

    /// <summary>
    /// Maps the editor's schedule index to a policy: 1 is Paused, 2 is Custom, and any other index,
    /// including 0 or an unset value, is Continuous.
    /// </summary>
    private CoreAutomationPolicy CurrentCoreAutomationPolicyDraft()
    {
        var schedule = AutomationScheduleModeIndex switch
        {
            1 => CloudSettingsRepository.AutomationScheduleMode.Paused,
            2 => CloudSettingsRepository.AutomationScheduleMode.Custom,
            _ => CloudSettingsRepository.AutomationScheduleMode.Continuous
        };
        return CoreAutomationPolicy.CreateAvailability(
            AutomationApprovalRequired,
            OperationsManagerEmail,
            schedule,
            AutomationCustomMinutes,
            AutomationChangeReason);
    }

    /// <summary>
    /// Reverse of the draft mapping, compared after lower-casing: "Custom" gives 2, "paused" gives
    /// 1, and null or any unknown text gives 0.
    /// </summary>
    private void ApplyAutomationScheduleMode(string? mode)
    {
        AutomationScheduleModeIndex = mode?.ToLowerInvariant() switch
        {
            "paused" => 1,
            "custom" => 2,
            _ => 0
        };
        // AutomationCustomMinutesEnabled is re-announced because it changes with the schedule
        // mode.
        OnPropertyChanged(nameof(AutomationCustomMinutesEnabled));
    }

    /// <summary>
    /// These three helpers use the same case-insensitive "verified" test as
    /// RecoverCoreAutomationExecution, so the title, the prompt and the success text always agree
    /// with the outcome that was recorded.
    /// </summary>
    private static string CoreAutomationRecoveryConfirmTitle(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Mark recovered"
            : "Mark recovery failed";
    }

    private static string CoreAutomationRecoveryConfirmMessage(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Mark this completed execution as recovered? The system will not resume the source work automatically."
            : "Mark this interrupted execution as recovery failed? The source work will remain blocked until an operator resolves it.";
    }

    private static string CoreAutomationRecoverySuccessMessage(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Core recovery outcome recorded as recovered."
            : "Core recovery outcome recorded as failed.";
    }
}

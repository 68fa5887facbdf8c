/*
 * Keeps the organizations page consistent whenever one of its generated observable properties
 * changes. Handlers raise change notices for dependent computed properties, copy a selected
 * record's values into edit fields, and queue suggestion filtering for typed text. Typed or chosen
 * emails and display names are looked up in the account-governance user maps to auto-fill the
 * generic-ID or freelancer form. Selecting an organization resets the connection-test fields,
 * restores its diagnostics, and starts several refreshes without awaiting them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    partial void OnSelectedGenericIdEmailSuggestionChanged(string? value)
    {
        // Blank values are ignored, so clearing the selection changes nothing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The key is trimmed before lookup. The suggestion popup closes only on a match; if there
        // is no match, it stays open and the form is left as it is.
        if (_accountGovernanceUsersByEmail.TryGetValue(value.Trim(), out DirectoryUser? user))
        {
            ApplyGenericIdUserAutoFill(user);
            IsGenericIdEmailSuggestionOpen = false;
        }
    }

    partial void OnSelectedGenericIdDisplayNameSuggestionChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // This uses the display-name map rather than the email map, but otherwise works the same
        // as the email suggestion handler.
        if (_accountGovernanceUsersByDisplayName.TryGetValue(value.Trim(), out DirectoryUser? user))
        {
            ApplyGenericIdUserAutoFill(user);
            IsGenericIdDisplayNameSuggestionOpen = false;
        }
    }

    partial void OnSelectedFreelancerEmailSuggestionChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (_accountGovernanceUsersByEmail.TryGetValue(value.Trim(), out DirectoryUser? user))
        {
            ApplyFreelancerUserAutoFill(user);
            IsFreelancerEmailSuggestionOpen = false;
        }
    }

    partial void OnSelectedFreelancerDisplayNameSuggestionChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (_accountGovernanceUsersByDisplayName.TryGetValue(value.Trim(), out DirectoryUser? user))
        {
            ApplyFreelancerUserAutoFill(user);
            IsFreelancerDisplayNameSuggestionOpen = false;
        }
    }

    /// <summary>
    /// Each status toggle below raises a change notice for FilteredGenericIds, so bound views read
    /// the filtered list again.
    /// </summary>
    partial void OnShowGenericIdActiveChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdPendingDeactivationChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdReviewDueChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdDeactivatedChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdDeletedChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnSelectedCoreAutomationPolicyChanged(CloudCoreAutomationPolicy? value)
    {
        // A null selection leaves the current mode unchanged instead of resetting it.
        if (value is not null)
        {
            SelectedCoreAutomationMode = value.Mode;
        }
    }

    partial void OnSelectedCoreAutomationApprovalChanged(CloudCoreAutomationRequest? value)
    {
        // The editable payload prefers the approved JSON, then the original payload, then an empty
        // string. For example, a request with no approved payload shows its PayloadJson. The
        // remarks are cleared so they don't carry over to the next request.
        CoreAutomationApprovedPayloadJson = value?.ApprovedPayloadJson ?? value?.PayloadJson ?? "";
        CoreAutomationDecisionRemarks = "";
        OnPropertyChanged(nameof(HasSelectedCoreAutomationApproval));
    }

    partial void OnSelectedFailedCoreAutomationExecutionChanged(CloudCoreAutomationRequest? value)
    {
        // This writes the same payload and remarks fields as the approval handler, so whichever of
        // the two selections changed last decides what the editor shows.
        CoreAutomationApprovedPayloadJson = value?.ApprovedPayloadJson ?? value?.PayloadJson ?? "";
        CoreAutomationDecisionRemarks = "";
        OnPropertyChanged(nameof(HasSelectedFailedCoreAutomationExecution));
    }

    partial void OnSelectedActionCenterMentionChanged(CloudAuditCommentNotification? value)
    {
        OnPropertyChanged(nameof(HasSelectedActionCenterMention));
    }

    partial void OnSelectedAccountActionItemChanged(CloudAccountActionItem? value)
    {
        OnPropertyChanged(nameof(HasSelectedAccountActionItem));
    }

    partial void OnGenericIdEmailChanged(string value)
    {
        // While this flag is set, the handler returns before filtering or lookup. Properties
        // written during auto-fill therefore don't start another filter and lookup pass.
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        // The getter lambda returns the property's value at the time it is read, not the value
        // passed here.
        QueueAccountGovernanceEmailFilter(
            value,
            GenericIdEmailSuggestions,
            () => GenericIdEmail);
        // Typing a full email that matches a known user exactly, after trimming, fills the form
        // without choosing from the suggestions.
        if (_accountGovernanceUsersByEmail.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            ApplyGenericIdUserAutoFill(matchedUser);
        }
    }

    partial void OnGenericIdDisplayNameChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        QueueAccountGovernanceDisplayNameFilter(
            value,
            GenericIdDisplayNameSuggestions,
            () => GenericIdDisplayName);
        if (_accountGovernanceUsersByDisplayName.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            ApplyGenericIdUserAutoFill(matchedUser);
        }
    }

    partial void OnGenericIdOwnerEmailChanged(string value)
    {
        // The owner field only filters suggestions; it has no auto-fill lookup and no flag check.
        QueueAccountGovernanceEmailFilter(
            value,
            GenericIdOwnerSuggestions,
            () => GenericIdOwnerEmail);
    }

    partial void OnGenericIdShutdownDateChanged(DateTimeOffset? value)
    {
        // Refreshes the calendar-bound property that is derived from the shutdown date.
        OnPropertyChanged(nameof(GenericIdShutdownCalendarDate));
    }

    partial void OnSelectedFreelancerChanged(CloudFreelancerGovernance? value)
    {
    }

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
        // This mirrors the generic-ID email handler but fills the freelancer form.
        if (_accountGovernanceUsersByEmail.TryGetValue((value ?? "").Trim(), out var matchedUser))
        {
            ApplyFreelancerUserAutoFill(matchedUser);
        }
    }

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

    partial void OnFreelancerPmEmailChanged(string value)
    {
        QueueAccountGovernanceEmailFilter(
            value,
            FreelancerPmSuggestions,
            () => FreelancerPmEmail);
    }

    partial void OnFreelancerStartDateChanged(DateTimeOffset? value)
    {
        OnPropertyChanged(nameof(FreelancerStartCalendarDate));
    }

    partial void OnFreelancerDeactivationDateChanged(DateTimeOffset? value)
    {
        OnPropertyChanged(nameof(FreelancerDeactivationCalendarDate));
    }

    /// <summary>
    /// The async refreshes here are discarded tasks, so they run in parallel with the synchronous
    /// resets below and may finish in any order.
    /// </summary>
    partial void OnSelectedOrganizationChanged(OrganizationProfile? value)
    {
        // The license data is refreshed only while the license section is showing.
        if (IsLicenseSection)
        {
            _ = RefreshLicenseSectionAsync();
        }

        _ = RefreshOrganizationalUnitsAsync();
        OnPropertyChanged(nameof(NotificationDeliveryHeading));
        OnPropertyChanged(nameof(ConnectionStatusHeading));
        OnPropertyChanged(nameof(IsSelectedGoogleApiOrganization));
        OnPropertyChanged(nameof(IsSelectedOrganizationDisabledForAll));
        OnPropertyChanged(nameof(CanDisableSelectedOrganizationForAll));
        OnPropertyChanged(nameof(CanEnableSelectedOrganizationForAll));
        OnPropertyChanged(nameof(OrganizationEnableDisableButtonText));
        OnPropertyChanged(nameof(SelectedOrganizationDisabledForAllStatus));
        // The test results are reset to their defaults before RestoreDiagnosticResults runs, so
        // saved diagnostics for the new organization can replace them.
        ConnectionStatus = "Not tested";
        LastTested = "Never";
        TestedUserCount = 0;
        TestedSharedContactCount = 0;
        RestoreDiagnosticResults(value);
        // Visibility is set here before it is tested below, which decides whether to load delivery
        // settings or clear the previous organization's state.
        IsNotificationDeliveryVisible = _isCloudOwner(value);
        OnPropertyChanged(nameof(IsSelectedOrganizationOwner));
        OnPropertyChanged(nameof(IsRepairProvisioningVisible));
        _ = RefreshDefaultSelectionStateAsync();
        // The governance refresh needs a selected organization and one of the two governance
        // sections to be open.
        if (value is not null && (IsGenericIdsSection || IsFreelancersSection))
        {
            _ = RefreshGovernanceAfterOrganizationSelectionAsync();
        }
        if (IsNotificationDeliveryVisible)
        {
            _ = RefreshNotificationDeliveryAsync();
        }
        else
        {
            ClearNotificationDeliveryState();
        }
    }

    partial void OnSelectedOrganizationalUnitChanged(CloudOrganizationalUnitGovernance? value)
    {
        // A null selection returns early, so the OU edit fields keep their last values.
        if (value is null)
        {
            return;
        }

        OuPath = value.OrganizationalUnitPath;
        OuDisplayName = value.DisplayName;
        OuParentManagementGroupId = value.ParentManagementGroupId;
        OuOwnerEmail = value.OwnerEmail;
        // Administrator emails are joined with commas, while the member and group lists below are
        // joined one per line.
        OuAdministratorEmails = string.Join(", ", value.AdministratorEmails);
        OuMemberEmails = string.Join(Environment.NewLine, value.MemberEmails);
        OuGoogleGroupEmails = string.Join(Environment.NewLine, value.GoogleGroupEmails);
        OuDirectOnlyGoogleGroupEmails = string.Join(Environment.NewLine, value.DirectOnlyGoogleGroupEmails);
        OuSyncToCore = value.SyncToCore;
    }

    partial void OnNotificationSendingUserChanged(string value)
    {
        // A change to the sending user or send-as address affects both the command availability
        // and the displayed notification details.
        NotifyNotificationCommandState();
        NotifyNotificationDisplayState();
    }

    partial void OnNotificationSendAsAddressChanged(string value)
    {
        NotifyNotificationCommandState();
        NotifyNotificationDisplayState();
    }

    /// <summary>
    /// These address and status fields affect only the displayed notification state.
    /// </summary>
    partial void OnNotificationAddressChanged(string value) => NotifyNotificationDisplayState();

    partial void OnNotificationAddressTypeChanged(string value) => NotifyNotificationDisplayState();

    partial void OnNotificationBackingGroupChanged(string value) => NotifyNotificationDisplayState();

    partial void OnNotificationSecurityRecipientChanged(string value) => NotifyNotificationDisplayState();

    partial void OnNotificationGoogleStatusChanged(string value) => NotifyNotificationDisplayState();

    partial void OnNotificationSendAsStatusChanged(string value)
    {
        // The send-as status and the busy flag affect only which notification commands can run.
        NotifyNotificationCommandState();
    }

    partial void OnIsNotificationManagementBusyChanged(bool value)
    {
        NotifyNotificationCommandState();
    }

    partial void OnSelectedLicenseEntitlementChanged(CloudOrganizationEntitlement? value)
    {
        // Each of these license display properties is derived from the selected entitlement, so
        // all of them are notified together.
        OnPropertyChanged(nameof(HasLicenseDetails));
        OnPropertyChanged(nameof(LicenseStatusDisplay));
        OnPropertyChanged(nameof(LicenseTermDisplay));
        OnPropertyChanged(nameof(LicenseSeatDisplay));
        OnPropertyChanged(nameof(LicenseSeatCountDisplay));
    }

    partial void OnGenericIdManagementGroupChanged(string value)
    {
        // This filters against the shared AccountGovernanceManagementGroupSuggestions source
        // rather than the user maps, and does no auto-fill.
        QueueAccountGovernanceSuggestionFilter(value, GenericIdManagementGroupSuggestions, AccountGovernanceManagementGroupSuggestions, () => GenericIdManagementGroup);
    }

    partial void OnFreelancerManagementGroupChanged(string value)
    {
        // The freelancer management group uses the same shared source as the generic-ID one, but
        // fills its own suggestion list.
        QueueAccountGovernanceSuggestionFilter(value, FreelancerManagementGroupSuggestions, AccountGovernanceManagementGroupSuggestions, () => FreelancerManagementGroup);
    }
}

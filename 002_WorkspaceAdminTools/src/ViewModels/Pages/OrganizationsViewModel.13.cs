using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial string NotificationSendingUser { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationSendAsAddress { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationSendAsStatus { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationDeliveryStatus { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationTestRecipient { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationLastTestResult { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationLastTested { get; set; } = "";

    [ObservableProperty]
    public partial string NotificationManagementStatus { get; set; } = "";

    [ObservableProperty]
    public partial bool IsNotificationManagementBusy { get; set; }

    [ObservableProperty]
    public partial bool IsNotificationDeliveryAvailable { get; set; }

    [ObservableProperty]
    public partial bool IsNotificationDeliveryVisible { get; set; }

    /// <summary>
    /// Every section flag and the title texts derive from this value, so each needs its own
    /// notification; the generic ID and freelancer flags also refresh CanShowSensitiveUsersButton.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOrganizationSection))]
    [NotifyPropertyChangedFor(nameof(IsConnectionTestSection))]
    [NotifyPropertyChangedFor(nameof(IsOrganizationalUnitsSection))]
    [NotifyPropertyChangedFor(nameof(IsAccountActionCenterSection))]
    [NotifyPropertyChangedFor(nameof(IsCoreIntegrationSection))]
    [NotifyPropertyChangedFor(nameof(IsCoreAutomationSection))]
    [NotifyPropertyChangedFor(nameof(IsGenericIdsSection), nameof(CanShowSensitiveUsersButton))]
    [NotifyPropertyChangedFor(nameof(IsFreelancersSection), nameof(CanShowSensitiveUsersButton))]
    [NotifyPropertyChangedFor(nameof(IsNotificationsSection))]
    [NotifyPropertyChangedFor(nameof(IsLicenseSection))]
    [NotifyPropertyChangedFor(nameof(SectionTitle))]
    [NotifyPropertyChangedFor(nameof(SectionSubtitle))]
    public partial string CurrentSection { get; set; } = CloudAdminSections.Organization;

    [ObservableProperty]
    public partial CloudOrganizationEntitlement? SelectedLicenseEntitlement { get; set; }

    [ObservableProperty]
    public partial bool IsLicenseSectionBusy { get; set; }

    [ObservableProperty]
    public partial bool IsGovernanceSectionLoading { get; set; }

    [ObservableProperty]
    public partial string GovernanceLoadingText { get; set; } = "Loading account records...";

    [ObservableProperty]
    public partial string LicenseSectionStatus { get; set; } = "Loading your organization license status.";

    [ObservableProperty]
    public partial string LicenseInquiryEmail { get; set; } = "";

    [ObservableProperty]
    public partial string LicenseInquiryType { get; set; } = "";

    [ObservableProperty]
    public partial string LicenseInquiryDescription { get; set; } = "";

    [ObservableProperty]
    public partial bool IsLicenseInquiryBusy { get; set; }

    [ObservableProperty]
    public partial string LicenseInquiryStatus { get; set; } = "Send a license inquiry when you need more users, extended access, or a new Workspace Admin Hub seat.";

    partial void OnSelectedGenericIdEmailSuggestionChanged(string? value)
    {
        // Clearing the selection keeps the fields already filled in rather than blanking them.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Lookup uses the trimmed text, so suggestions with stray spaces still match; a value not
        // in the directory map leaves the form and the open suggestion list untouched.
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

        // Display names go through a separate map from emails; the popup closes only when a match
        // fills the form.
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

        // Freelancer autofill mirrors the generic ID handlers but writes to the freelancer form
        // fields.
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
    /// FilteredGenericIds is computed, so each status toggle must raise its change notification or
    /// the list will not refresh.
    /// </summary>
    partial void OnShowGenericIdActiveChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdPendingDeactivationChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdReviewDueChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdDeactivatedChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnShowGenericIdDeletedChanged(bool value) => OnPropertyChanged(nameof(FilteredGenericIds));

    partial void OnSelectedCoreAutomationPolicyChanged(CloudCoreAutomationPolicy? value)
    {
        // A null policy keeps the current mode, so deselecting does not reset the chosen mode.
        if (value is not null)
        {
            SelectedCoreAutomationMode = value.Mode;
        }
    }

    partial void OnSelectedCoreAutomationApprovalChanged(CloudCoreAutomationRequest? value)
    {
        // Prefers the approved payload over the original, so the editor shows what was approved
        // when both exist; clears to empty when selection is null, so no stale payload remains.
        CoreAutomationApprovedPayloadJson = value?.ApprovedPayloadJson ?? value?.PayloadJson ?? "";
        // Remarks are reset on every selection change, including to null, so a remark typed for
        // one request never carries over to another.
        CoreAutomationDecisionRemarks = "";
        OnPropertyChanged(nameof(HasSelectedCoreAutomationApproval));
    }

    partial void OnSelectedFailedCoreAutomationExecutionChanged(CloudCoreAutomationRequest? value)
    {
        // Shares the approval editor field with the approval selection, so selecting a failed
        // execution replaces whatever payload the approval list had loaded.
        CoreAutomationApprovedPayloadJson = value?.ApprovedPayloadJson ?? value?.PayloadJson ?? "";
        CoreAutomationDecisionRemarks = "";
        OnPropertyChanged(nameof(HasSelectedFailedCoreAutomationExecution));
    }
}

/*
 * Holds the state behind an organizations page: the selected organization, governance editors for
 * generic IDs and freelancers, core automation approvals, licensing, notification delivery and
 * management group fields, plus suggestion-popup and busy flags. The observable properties raise
 * change notifications for the view, while computed members such as the permission checks, the
 * filtered generic ID list and the approval counts are re-evaluated on every read.
 * ResetOrganizationViewState clears every list and restores defaults, then queues a refresh on the
 * UI thread that runs only if the organization view generation has not moved on meanwhile.
 * ResetOrganizationBusyState clears only the busy flags and leaves loaded data alone.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    bool _isApplyingAccountGovernanceAutoFill;

    /// <summary>
    /// The current pick in each email or display-name suggestion list for the generic ID and
    /// freelancer editors; a reset sets all four back to null.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedGenericIdEmailSuggestion { get; set; }

    [ObservableProperty]
    public partial string SelectedGenericIdDisplayNameSuggestion { get; set; }

    [ObservableProperty]
    public partial string SelectedFreelancerEmailSuggestion { get; set; }

    [ObservableProperty]
    public partial string SelectedFreelancerDisplayNameSuggestion { get; set; }

    /// <summary>
    /// Open state of each suggestion dropdown, one per editor field; a reset closes all eight so no
    /// popup stays open for a different organization.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGenericIdEmailSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsGenericIdDisplayNameSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsGenericIdOwnerSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsGenericIdManagementGroupSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsFreelancerEmailSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsFreelancerDisplayNameSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsFreelancerPmSuggestionOpen { get; set; }
    [ObservableProperty]
    public partial bool IsFreelancerManagementGroupSuggestionOpen { get; set; }

    /// <summary>
    /// Both permission flags query OrganizationPermissionService on each read and store nothing, so
    /// a binding only sees a change after a PropertyChanged event for the property.
    /// </summary>
    public bool CanChangeGenericIds => WorkspaceAdminTools.Services.Authorization.OrganizationPermissionService.HasActivePermission(WorkspaceAdminTools.Services.Authorization.OrganizationPermission.GenericIdsChange);
    public bool CanChangeFreelancers => WorkspaceAdminTools.Services.Authorization.OrganizationPermissionService.HasActivePermission(WorkspaceAdminTools.Services.Authorization.OrganizationPermission.FreelancersChange);

    /// <summary>
    /// Raises PropertyChanged for both permission flags so bound controls read HasActivePermission
    /// again; call this whenever the active permissions may have changed.
    /// </summary>
    public void RefreshAccountGovernancePermissionState()
    {
        OnPropertyChanged(nameof(CanChangeGenericIds));
        OnPropertyChanged(nameof(CanChangeFreelancers));
    }

    /// <summary>
    /// Filters for the generic ID list; after a reset, Deactivated and Deleted start hidden while
    /// Active, Pending Deactivation and Review Due start shown.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowGenericIdDeactivated { get; set; }
    [ObservableProperty]
    public partial bool ShowGenericIdDeleted { get; set; }

    /// <summary>
    /// A deferred LINQ query over GenericIds, evaluated again on every enumeration, so it reflects
    /// the collection and the Show flags as they are at read time.
    /// </summary>
    public IEnumerable<CloudGenericIdGovernance> FilteredGenericIds => GenericIds.Where(x => IsGenericIdStatusVisible(x.Status));

    /// <summary>
    /// Maps a status string to its Show flag: null becomes an empty string, surrounding spaces are
    /// trimmed and the match ignores case, so " review due " selects ShowGenericIdReviewDue.
    /// </summary>
    private bool IsGenericIdStatusVisible(string? status)
    {
        string value = (status ?? "").Trim();
        if (string.Equals(value, "Active", StringComparison.OrdinalIgnoreCase)) return ShowGenericIdActive;
        if (string.Equals(value, "Pending Deactivation", StringComparison.OrdinalIgnoreCase)) return ShowGenericIdPendingDeactivation;
        if (string.Equals(value, "Review Due", StringComparison.OrdinalIgnoreCase)) return ShowGenericIdReviewDue;
        if (string.Equals(value, "Deactivated", StringComparison.OrdinalIgnoreCase)) return ShowGenericIdDeactivated;
        if (string.Equals(value, "Deleted", StringComparison.OrdinalIgnoreCase)) return ShowGenericIdDeleted;
        // Empty, null or unrecognised statuses fall back to the Active filter, so such rows appear
        // exactly when active rows do.
        return ShowGenericIdActive;
    }

    /// <summary>
    /// Selections in the core automation policy, approval and failed-execution lists; each is null
    /// when nothing is picked, which the HasSelected members below test.
    /// </summary>
    [ObservableProperty]
    public partial CloudCoreAutomationPolicy SelectedCoreAutomationPolicy { get; set; }
    [ObservableProperty]
    public partial CloudCoreAutomationRequest SelectedCoreAutomationApproval { get; set; }
    [ObservableProperty]
    public partial CloudCoreAutomationRequest SelectedFailedCoreAutomationExecution { get; set; }

    [ObservableProperty]
    public partial CloudAuditCommentNotification SelectedActionCenterMention { get; set; }

    [ObservableProperty]
    public partial CloudAccountActionItem SelectedAccountActionItem { get; set; }

    [ObservableProperty]
    public partial CloudGenericIdGovernance SelectedGenericId { get; set; }
    /// <summary>
    /// Null means no shutdown date is set; a reset returns it to null.
    /// </summary>
    [ObservableProperty]
    public partial DateTimeOffset? GenericIdShutdownDate { get; set; }

    [ObservableProperty]
    public partial CloudFreelancerGovernance SelectedFreelancer { get; set; }

    [ObservableProperty]
    public partial bool IsGenericIdEditorOpen { get; set; }

    [ObservableProperty]
    public partial bool IsFreelancerEditorOpen { get; set; }
    /// <summary>
    /// Null start and deactivation dates mean the freelancer editor has no date chosen.
    /// </summary>
    [ObservableProperty]
    public partial DateTimeOffset? FreelancerStartDate { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? FreelancerDeactivationDate { get; set; }
    /// <summary>
    /// Separate busy flags let the account governance and core scope sections each show progress
    /// without blocking the other.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAccountGovernanceBusy { get; set; }
    [ObservableProperty]
    public partial bool IsCoreScopeBusy { get; set; }

    /// <summary>
    /// Readonly, so these references cannot be replaced after construction; the refresh-session and
    /// cloud-owner dependencies are delegates, so their behaviour comes from whatever was assigned.
    /// </summary>
    private readonly OrganizationProfileService _organizationService;
    private readonly ICloudOrganizationClient _cloudOrganizations;
    private readonly Func<Task> _refreshCloudSession;
    private readonly Func<OrganizationProfile, bool> _isCloudOwner;
    /// <summary>
    /// Diagnostic state per organization, keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, OrganizationDiagnosticState> _diagnosticStates;

    [ObservableProperty]
    public partial OrganizationProfile? SelectedOrganization { get; set; }
    [ObservableProperty]
    public partial bool IsBusy { get; set; }
    [ObservableProperty]
    public partial int EnabledOrganizationCount { get; set; }
    [ObservableProperty]
    public partial int DisabledOrganizationCount { get; set; }
    [ObservableProperty]
    public partial bool IsSelectedDefaultSource { get; set; }
    [ObservableProperty]
    public partial bool IsSelectedDefaultDestination { get; set; }
    [ObservableProperty]
    public partial int TestedUserCount { get; set; }
    [ObservableProperty]
    public partial int TestedSharedContactCount { get; set; }
    [ObservableProperty]
    public partial bool IsTestingConnection { get; set; }

    [ObservableProperty]
    public partial CloudOrganizationalUnitGovernance? SelectedOrganizationalUnit { get; set; }
    [ObservableProperty]
    public partial bool OuSyncToCore { get; set; }
    [ObservableProperty]
    public partial bool IsOuBusy { get; set; }

    [ObservableProperty]
    public partial bool NotificationUseExistingGroup { get; set; }
    [ObservableProperty]
    public partial bool IsNotificationProvisioningBusy { get; set; }
    [ObservableProperty]
    public partial bool NotificationGoogleVerified { get; set; }
    [ObservableProperty]
    public partial bool IsNotificationManagementBusy { get; set; }
    [ObservableProperty]
    public partial bool IsNotificationDeliveryAvailable { get; set; }
    [ObservableProperty]
    public partial bool IsNotificationDeliveryVisible { get; set; }

    /// <summary>
    /// Unlike the fields above this client is not readonly and can be reassigned.
    /// </summary>
    private WorkspaceAuditApiClient _organizationLicensingClient;

    [ObservableProperty]
    public partial CloudOrganizationEntitlement? SelectedLicenseEntitlement { get; set; }
    [ObservableProperty]
    public partial bool IsLicenseSectionBusy { get; set; }
    [ObservableProperty]
    public partial bool IsGovernanceSectionLoading { get; set; }
    [ObservableProperty]
    public partial bool IsLicenseInquiryBusy { get; set; }

    private int _licenseLoadGeneration;

    /// <summary>
    /// Returns true so this page is handled as organization-scoped.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Calls the base reset first, then empties every list, then restores default field values, and
    /// only after that queues a refresh.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        // Each Clear uses the null-conditional operator, so a collection that is still null is
        // skipped instead of throwing.
        DelegationReviewActions?.Clear();
        DelegationReviewStatus = "Select an organization to see delegate reviews.";
        AvailableLicenseAddOns?.Clear();
        NotificationAvailableGroups?.Clear();
        NotificationRecipients?.Clear();
        _accountGovernanceDirectoryUsers?.Clear();
        _accountGovernanceUsersByEmail?.Clear();
        _accountGovernanceUsersByDisplayName?.Clear();
        AccountGovernanceEmailSuggestions?.Clear();
        AccountGovernanceDisplayNameSuggestions?.Clear();
        AccountGovernanceManagementGroupSuggestions?.Clear();
        GenericIdEmailSuggestions?.Clear();
        GenericIdDisplayNameSuggestions?.Clear();
        GenericIdOwnerSuggestions?.Clear();
        GenericIdManagementGroupSuggestions?.Clear();
        FreelancerEmailSuggestions?.Clear();
        FreelancerDisplayNameSuggestions?.Clear();
        FreelancerPmSuggestions?.Clear();
        FreelancerManagementGroupSuggestions?.Clear();
        GenericIds?.Clear();
        Freelancers?.Clear();
        LifecycleReminderPreview?.Clear();
        AccountActionItems?.Clear();
        ActionCenterMentions?.Clear();
        CoreAutomationApprovals?.Clear();
        FailedCoreAutomationExecutions?.Clear();
        CoreAutomationPolicies?.Clear();
        _allManagementGroups?.Clear();
        OrganizationalUnits?.Clear();
        DiagnosticResults?.Clear();
        Organizations?.Clear();

        SelectedLicenseEntitlement = null;
        IsLicenseSectionBusy = false;
        IsGovernanceSectionLoading = false;
        GovernanceLoadingText = "";
        // Status texts go back to their prompt wording rather than empty, so the page tells the
        // user to pick an organization.
        LicenseSectionStatus = "Select an organization to review its license.";
        LicenseInquiryEmail = "";
        // The inquiry type returns to a fixed default category instead of being cleared.
        LicenseInquiryType = "License question";
        LicenseInquiryDescription = "";
        IsLicenseInquiryBusy = false;
        LicenseInquiryStatus = "";

        NotificationAddressToProvision = "";
        NotificationSecurityRecipientEdit = "";
        NotificationUseExistingGroup = false;
        SelectedNotificationBackingGroup = "";
        NotificationProvisioningStatus = "";
        IsNotificationProvisioningBusy = false;
        NotificationAddressType = "";
        NotificationGoogleStatus = "Not configured";
        NotificationGoogleVerified = false;
        NotificationBackingGroup = "";
        // Email notifications default to enabled, unlike the other notification flags, which reset
        // to false.
        NotificationEmailsEnabled = true;
        NotificationAddress = "";
        NotificationSecurityRecipient = "";
        NotificationSendingUser = "";
        NotificationSendAsAddress = "";
        // Send-as and delivery statuses use the literal "NotConfigured" as their reset value,
        // while the Google status uses the spaced text "Not configured".
        NotificationSendAsStatus = "NotConfigured";
        NotificationDeliveryStatus = "NotConfigured";
        NotificationTestRecipient = "";
        NotificationLastTestResult = "";
        NotificationLastTested = "Never";
        NotificationManagementStatus = "";
        IsNotificationManagementBusy = false;
        IsNotificationDeliveryAvailable = false;
        IsNotificationDeliveryVisible = false;

        SelectedGenericIdEmailSuggestion = null;
        SelectedGenericIdDisplayNameSuggestion = null;
        SelectedFreelancerEmailSuggestion = null;
        SelectedFreelancerDisplayNameSuggestion = null;
        IsGenericIdEmailSuggestionOpen = false;
        IsGenericIdDisplayNameSuggestionOpen = false;
        IsGenericIdOwnerSuggestionOpen = false;
        IsGenericIdManagementGroupSuggestionOpen = false;
        IsFreelancerEmailSuggestionOpen = false;
        IsFreelancerDisplayNameSuggestionOpen = false;
        IsFreelancerPmSuggestionOpen = false;
        IsFreelancerManagementGroupSuggestionOpen = false;
        // Restores the default generic ID filters: active, pending-deactivation and review-due
        // rows visible, deactivated and deleted rows hidden.
        ShowGenericIdActive = true;
        ShowGenericIdPendingDeactivation = true;
        ShowGenericIdReviewDue = true;
        ShowGenericIdDeactivated = false;
        ShowGenericIdDeleted = false;

        SelectedCoreAutomationPolicy = null;
        // Automation mode returns to ApprovalRequired after every reset.
        SelectedCoreAutomationMode = CloudCoreAutomationMode.ApprovalRequired;
        SelectedCoreAutomationApproval = null;
        SelectedFailedCoreAutomationExecution = null;
        CoreAutomationDecisionRemarks = "";
        CoreAutomationApprovedPayloadJson = "";
        SelectedActionCenterMention = null;
        SelectedAccountActionItem = null;

        SelectedGenericId = null;
        GenericIdEmail = "";
        GenericIdDisplayName = "";
        GenericIdPurpose = "";
        GenericIdOwnerEmail = "";
        GenericIdManagementGroup = "";
        // The validation frequency is held as text and resets to "90", not a number.
        GenericIdValidationFrequencyDays = "90";
        GenericIdShutdownDate = null;
        GenericIdStatus = "Active";
        GenericIdNotes = "";
        GenericIdPageStatus = "";

        SelectedFreelancer = null;
        FreelancerEmail = "";
        FreelancerDisplayName = "";
        FreelancerPmEmail = "";
        FreelancerManagementGroup = "";
        IsGenericIdEditorOpen = false;
        IsFreelancerEditorOpen = false;
        FreelancerStartDate = null;
        FreelancerDeactivationDate = null;
        FreelancerPurpose = "";
        FreelancerStatus = "Active";
        FreelancerNotes = "";
        PmoEmails = "";
        FreelancerPageStatus = "";
        IsAccountGovernanceBusy = false;

        SelectedOrganizationalUnit = null;
        // The management group path resets to "/" rather than an empty string.
        OuPath = "/";
        OuDisplayName = "";
        OuParentManagementGroupId = "";
        OuOwnerEmail = "";
        OuAdministratorEmails = "";
        OuMemberEmails = "";
        OuGoogleGroupEmails = "";
        OuDirectOnlyGoogleGroupEmails = "";
        OuSyncToCore = false;
        // OuStatus carries the prompt shown in the management group section until an organization
        // is chosen.
        OuStatus = "Select an organization to configure Management Groups.";
        IsOuBusy = false;

        SelectedOrganization = null;
        IsBusy = false;
        StatusText = "Select an organization to load its configuration.";
        EnabledOrganizationCount = 0;
        DisabledOrganizationCount = 0;
        IsSelectedDefaultSource = false;
        IsSelectedDefaultDestination = false;
        DefaultSourceName = "Not selected";
        DefaultDestinationName = "Not selected";
        ConnectionStatus = "Not tested";
        LastTested = "Never";
        TestedUserCount = 0;
        TestedSharedContactCount = 0;
        IsTestingConnection = false;

        // Captures the generation before posting. If OrganizationViewGeneration has changed by the
        // time the UI thread runs the callback, for example captured 5 but now 6, the queued
        // refresh is dropped so a stale reset does not reload over newer state.
        long refreshGeneration = OrganizationViewGeneration;
        Dispatcher.UIThread.Post(() =>
        {
            if (refreshGeneration == OrganizationViewGeneration)
                _ = RefreshAsync();
        });
    }

    /// <summary>
    /// Clears the busy flags of each section after the base clears its own, leaving lists and field
    /// values intact, so the controls they disable become usable again.
    /// </summary>
    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
        IsLicenseSectionBusy = false;
        IsGovernanceSectionLoading = false;
        IsLicenseInquiryBusy = false;
        IsNotificationProvisioningBusy = false;
        IsNotificationManagementBusy = false;
        IsAccountGovernanceBusy = false;
        IsOuBusy = false;
        IsBusy = false;
    }

    /// <summary>
    /// Counts and Has flags are read straight from the collections on each access and store no
    /// state of their own.
    /// </summary>
    public int PendingCoreAutomationApprovalCount => CoreAutomationApprovals.Count;
    public bool HasCoreAutomationApprovals => CoreAutomationApprovals.Count > 0;
    public bool HasNoCoreAutomationApprovals => CoreAutomationApprovals.Count == 0;

    public bool HasNoCoreAutomationPolicies => CoreAutomationPolicies.Count == 0;
    public bool HasFailedCoreAutomationExecutions => FailedCoreAutomationExecutions.Count > 0;
    public bool HasNoFailedCoreAutomationExecutions => FailedCoreAutomationExecutions.Count == 0;
    /// <summary>
    /// True once an approval is selected; the reset sets SelectedCoreAutomationApproval to null,
    /// which makes this false.
    /// </summary>
    public bool HasSelectedCoreAutomationApproval => SelectedCoreAutomationApproval is not null;
    public bool HasSelectedFailedCoreAutomationExecution => SelectedFailedCoreAutomationExecution is not null;
}

/*
 * Holds the bindable state for the organization settings page and the cloud actions that only an
 * Owner may take on a whole organization. The constructor wires in the injected services, loads
 * stored diagnostic states and can start a refresh. Each owner action opens a view operation and
 * checks ownership through the injected delegate. It then resolves the matching cloud organization
 * by domain, calls the cloud API and updates local data. If the view goes stale, the stale
 * exception is caught and the action ends quietly, keeping whatever steps already ran.
 * RefreshCloudPermissionState re-derives owner-dependent visibility once the owner check may give
 * a different answer.
 */
#nullable disable
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using Google.Apis.Admin.Directory.directory_v1;
using System.Text.Json;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Core.Connectors.Authentication;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.Views.Pages;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Autocomplete lists for the account governance, generic ID and freelancer forms; they start
    /// empty and are get-only, so their contents must be changed in place rather than by assigning
    /// a new collection.
    /// </summary>
    public ObservableCollection<string> AccountGovernanceEmailSuggestions { get; } = [];
    public ObservableCollection<string> AccountGovernanceDisplayNameSuggestions { get; } = [];
    public ObservableCollection<string> AccountGovernanceManagementGroupSuggestions { get; } = [];
    public ObservableCollection<string> GenericIdEmailSuggestions { get; } = [];
    public ObservableCollection<string> GenericIdDisplayNameSuggestions { get; } = [];
    public ObservableCollection<string> GenericIdOwnerSuggestions { get; } = [];
    public ObservableCollection<string> GenericIdManagementGroupSuggestions { get; } = [];
    public ObservableCollection<string> FreelancerEmailSuggestions { get; } = [];
    public ObservableCollection<string> FreelancerDisplayNameSuggestions { get; } = [];
    public ObservableCollection<string> FreelancerPmSuggestions { get; } = [];
    public ObservableCollection<string> FreelancerManagementGroupSuggestions { get; } = [];
    /// <summary>
    /// Filter toggles for the generic ID list by status; all three start on, so no entry is hidden
    /// at first.
    /// </summary>
    [ObservableProperty] private bool _showGenericIdActive = true;
    [ObservableProperty] private bool _showGenericIdPendingDeactivation = true;
    [ObservableProperty] private bool _showGenericIdReviewDue = true;
    public ObservableCollection<CloudGenericIdGovernance> GenericIds { get; } = [];
    public ObservableCollection<CloudFreelancerGovernance> Freelancers { get; } = [];
    public ObservableCollection<CloudLifecycleReminderPreview> LifecycleReminderPreview { get; } = [];
    public ObservableCollection<CloudAccountActionItem> AccountActionItems { get; } = [];
    public ObservableCollection<CloudAuditCommentNotification> ActionCenterMentions { get; } = [];
    public ObservableCollection<CloudCoreAutomationRequest> CoreAutomationApprovals { get; } = [];
    public ObservableCollection<CloudCoreAutomationRequest> FailedCoreAutomationExecutions { get; } = [];
    public ObservableCollection<CloudCoreAutomationPolicy> CoreAutomationPolicies { get; } = [];
    /// <summary>
    /// New core automation policies default to requiring approval before they run.
    /// </summary>
    [ObservableProperty] private CloudCoreAutomationMode _selectedCoreAutomationMode = CloudCoreAutomationMode.ApprovalRequired;
    [ObservableProperty] private string _coreAutomationDecisionRemarks = "";
    [ObservableProperty] private string _coreAutomationApprovedPayloadJson = "";
    [ObservableProperty] private string _genericIdEmail = "";
    [ObservableProperty] private string _genericIdDisplayName = "";
    [ObservableProperty] private string _genericIdPurpose = "";
    [ObservableProperty] private string _genericIdOwnerEmail = "";
    [ObservableProperty] private string _genericIdManagementGroup = "";
    /// <summary>
    /// Stored as text with a default of 90 days, so a value typed into the form must be parsed
    /// before it can be used as a day count.
    /// </summary>
    [ObservableProperty] private string _genericIdValidationFrequencyDays = "90";
    /// <summary>
    /// New generic IDs start as Active, as new freelancers do.
    /// </summary>
    [ObservableProperty] private string _genericIdStatus = "Active";
    [ObservableProperty] private string _genericIdNotes = "";
    [ObservableProperty] private string _genericIdPageStatus = "";
    [ObservableProperty] private string _freelancerEmail = "";
    [ObservableProperty] private string _freelancerDisplayName = "";
    [ObservableProperty] private string _freelancerPmEmail = "";
    [ObservableProperty] private string _freelancerManagementGroup = "";
    [ObservableProperty] private string _freelancerPurpose = "";
    [ObservableProperty] private string _freelancerStatus = "Active";
    [ObservableProperty] private string _freelancerNotes = "";
    [ObservableProperty] private string _pmoEmails = "";
    [ObservableProperty] private string _freelancerPageStatus = "";
    public ObservableCollection<CoreManagementGroupChoice> CoreManagementGroupChoices { get; } = [];
    [ObservableProperty] private string _coreScopeStatus = "";

    /// <summary>
    /// Shared singleton context; the constructor subscribes to its ContextChanged event, so the
    /// singleton holds a reference to this view model through that handler.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// These services are created per view model instance rather than passed in by the caller.
    /// </summary>
    private readonly ConnectorManager _connectorManager = new();
    private readonly OrganizationDiagnosticsService _diagnosticsService = new();
    private readonly OrganizationDiagnosticStateStore _diagnosticStateStore = new();
    private readonly AdministrativeHistoryService _history = new();
    public ObservableCollection<ConnectorDiagnosticResult> DiagnosticResults { get; } = [];

    public ObservableCollection<OrganizationProfile> Organizations { get; } = [];
    [ObservableProperty] private string _statusText = "Loading organizations...";
    [ObservableProperty] private string _defaultSourceName = "Not selected";
    [ObservableProperty] private string _defaultDestinationName = "Not selected";
    [ObservableProperty] private string _connectionStatus = "Not tested";
    [ObservableProperty] private string _lastTested = "Never";
    public ObservableCollection<DelegationReviewActionRow> DelegationReviewActions { get; } = [];
    [ObservableProperty] private string _delegationReviewStatus = "Refresh to load delegate reviews.";
    /// <summary>
    /// Ids of management groups the user has collapsed; the set ignores case, so ids that differ
    /// only in case count as one entry.
    /// </summary>
    private readonly HashSet<string> _collapsedManagementGroupIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CloudOrganizationalUnitGovernance> _allManagementGroups = [];
    private readonly UserAdminService _managementGroupUserAdminService = new();
    public ObservableCollection<CloudOrganizationalUnitGovernance> OrganizationalUnits { get; } = [];
    [ObservableProperty] private string _ouPath = "/";
    [ObservableProperty] private string _ouDisplayName = "";
    [ObservableProperty] private string _ouParentManagementGroupId = "";
    [ObservableProperty] private string _ouOwnerEmail = "";
    [ObservableProperty] private string _ouAdministratorEmails = "";
    [ObservableProperty] private string _ouMemberEmails = "";
    [ObservableProperty] private string _ouGoogleGroupEmails = "";
    [ObservableProperty] private string _ouDirectOnlyGoogleGroupEmails = "";
    [ObservableProperty] private string _ouStatus = "Select an organization to configure Management Groups.";
    [ObservableProperty] private string _notificationAddressToProvision = "";
    [ObservableProperty] private string _notificationSecurityRecipientEdit = "";
    [ObservableProperty] private string _selectedNotificationBackingGroup = "";
    [ObservableProperty] private string _notificationProvisioningStatus = "";
    public ObservableCollection<string> NotificationAvailableGroups { get; } = [];
    public ObservableCollection<string> NotificationRecipients { get; } = [];
    [ObservableProperty] private string _notificationAddressType = "";
    [ObservableProperty] private string _notificationGoogleStatus = "Not configured";
    [ObservableProperty] private string _notificationBackingGroup = "";
    [ObservableProperty] private bool _notificationEmailsEnabled = true;
    [ObservableProperty] private string _notificationAddress = "";
    [ObservableProperty] private string _notificationSecurityRecipient = "";
    [ObservableProperty] private string _notificationSendingUser = "";
    [ObservableProperty] private string _notificationSendAsAddress = "";
    [ObservableProperty] private string _notificationSendAsStatus = "NotConfigured";
    [ObservableProperty] private string _notificationDeliveryStatus = "NotConfigured";
    [ObservableProperty] private string _notificationTestRecipient = "";
    [ObservableProperty] private string _notificationLastTestResult = "";
    [ObservableProperty] private string _notificationLastTested = "Never";
    /// <summary>
    /// Every change to the current section raises change notifications for all the section flags,
    /// the sensitive-users button, the title and the subtitle, so views bound to them update
    /// together; the page opens on Organization.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsOrganizationSection), nameof(IsConnectionTestSection), nameof(IsOrganizationalUnitsSection), nameof(IsAccountActionCenterSection), nameof(IsCoreIntegrationSection), nameof(IsCoreAutomationSection), nameof(IsGenericIdsSection), nameof(CanShowSensitiveUsersButton), nameof(IsFreelancersSection), nameof(CanShowSensitiveUsersButton), nameof(IsNotificationsSection), nameof(IsLicenseSection), nameof(SectionTitle), nameof(SectionSubtitle))] private string _currentSection = "Organization";
    [ObservableProperty] private string _notificationManagementStatus = "";

    private readonly UserAdminService _accountGovernanceUserAdminService = new();
    private readonly BulkAdminService _accountGovernanceBulkAdminService = new();
    private readonly List<DirectoryUser> _accountGovernanceDirectoryUsers = [];
    private readonly Dictionary<string, DirectoryUser> _accountGovernanceUsersByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DirectoryUser> _accountGovernanceUsersByDisplayName = new(StringComparer.OrdinalIgnoreCase);
    [ObservableProperty] private string _governanceLoadingText = "";

    [ObservableProperty] private string _licenseSectionStatus = "Select an organization to review its license.";
    [ObservableProperty] private string _licenseInquiryEmail = "";
    public ObservableCollection<CloudOrganizationAvailableAddOn> AvailableLicenseAddOns { get; } = [];
    /// <summary>
    /// Fixed choices for the inquiry type picker; the default below is the first entry.
    /// </summary>
    public string[] LicenseInquiryTypes { get; } = ["License question", "License issue", "New license", "Add-on", "Billing", "Other"];
    [ObservableProperty] private string _licenseInquiryType = "License question";
    [ObservableProperty] private string _licenseInquiryDescription = "";
    [ObservableProperty] private string _licenseInquiryStatus = "";

    /// <summary>
    /// Takes the profile store, the cloud client and a session refresh callback from the caller.
    /// When no owner check is passed, every organization counts as not owned, so both owner-only
    /// actions below throw before any cloud call.
    /// </summary>
    internal OrganizationsViewModel(
        OrganizationProfileService organizationService,
        ICloudOrganizationClient cloudOrganizations,
        Func<Task> refreshCloudSession,
        bool autoRefresh,
        Func<OrganizationProfile, bool>? isCloudOwner = null)
    {
        _organizationService = organizationService;
        _cloudOrganizations = cloudOrganizations;
        _refreshCloudSession = refreshCloudSession;
        _isCloudOwner = isCloudOwner ?? (_ => false);
        // Diagnostic states are read synchronously from the local store before any refresh can
        // start.
        _diagnosticStates = _diagnosticStateStore.Load();
        _organizationContext.ContextChanged += OnOrganizationContextChanged;

        if (autoRefresh)
        {
            // Started without awaiting, so the constructor returns while loading continues; when
            // autoRefresh is false, the caller must load the page itself.
            _ = RefreshAsync();
        }
    }

    public void RefreshCloudPermissionState()
    {
        // Only this flag is assigned here; the other three are computed properties, so only change
        // notifications are raised for them.
        IsNotificationDeliveryVisible = _isCloudOwner(SelectedOrganization);
        OnPropertyChanged(nameof(IsRepairProvisioningVisible));
        OnPropertyChanged(nameof(IsSelectedOrganizationOwner));
        OnPropertyChanged(nameof(CanAccessOwnerOrganizationSections));
        // License data reloads only when its section is showing, while notification delivery
        // reloads every time; neither call is awaited.
        if (IsLicenseSection) _ = RefreshLicenseSectionAsync();
        _ = RefreshNotificationDeliveryAsync();
    }

    private async Task<CloudOrganization?> RequireSelectedCloudOrganizationAsync(OrganizationProfile organization, CancellationToken cancellationToken = default)
    {
        var view = BeginOrganizationViewOperation();
        try
        {
            view.ThrowIfStale();
            // The calls below are made on the concrete WorkspaceAuditApiClient type, so any other
            // ICloudOrganizationClient implementation is rejected here.
            if (_cloudOrganizations is not WorkspaceAuditApiClient client)
            {
                throw new InvalidOperationException("Cloud organization services are unavailable.");
            }

            var owned = await view.Await(client.GetOrganizationsAsync(cancellationToken));
            // If several cloud organizations share the same domain, the first one returned wins.
            var cloudOrganization = owned.FirstOrDefault(
                item => string.Equals(
                    item.PrimaryDomain.Trim().TrimStart('@'),
                    organization.Domain.Trim().TrimStart('@'),
                    StringComparison.OrdinalIgnoreCase));
            if (cloudOrganization is null || string.IsNullOrWhiteSpace(cloudOrganization.OrganizationId))
            {
                throw new InvalidOperationException("The organization is not available in the authenticated WAT cloud session.");
            }

            return cloudOrganization;
        }
        catch (StaleOrganizationViewException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes in this order: the cloud record, then identity map data, then local managed data,
    /// and finally the local profile. The confirmation text goes to the cloud call unchanged. If a
    /// later step throws, the earlier steps stay done.
    /// </summary>
    public async Task DeleteOrganizationPermanentlyAsync(OrganizationProfile organization, string confirmation, CancellationToken cancellationToken = default)
    {
        var view = BeginOrganizationViewOperation();
        try
        {
            view.ThrowIfStale();
            // The null check comes after the stale check, so a stale view returns quietly even
            // when the argument is null.
            ArgumentNullException.ThrowIfNull(organization);
            if (!_isCloudOwner(organization))
            {
                throw new InvalidOperationException("Only an active organization Owner can permanently delete an organization.");
            }

            if (_cloudOrganizations is not WorkspaceAuditApiClient client)
            {
                throw new InvalidOperationException("Cloud organization services are unavailable.");
            }
            var cloudOrganization = await view.Await(RequireSelectedCloudOrganizationAsync(organization, cancellationToken));
            await view.Await(client.DeleteOrganizationAsync(cloudOrganization.OrganizationId, confirmation, cancellationToken));
            await view.Await(WatIdentityMapService.Current.DeleteOrganizationDataAsync(organization.Id, cancellationToken));
            // Disabled organizations are included and this one is filtered out by Id, giving the
            // purge every organization that remains. The list is read before RemoveAsync deletes
            // the profile.
            var remainingOrganizations = (await view.Await(_organizationService.GetOrganizationsAsync(includeDisabled: true))).Where(item => item.Id != organization.Id).ToArray();
            _organizationService.PurgeOrganizationManagedData(organization, remainingOrganizations);
            await view.Await(_organizationService.RemoveAsync(organization.Id));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Disables or re-enables an organization for all users in the cloud, then mirrors the flag on
    /// the local profile and reloads the page before reporting the result.
    /// </summary>
    public async Task SetOrganizationDisabledForAllAsync(OrganizationProfile organization, bool disabled, CancellationToken cancellationToken = default)
    {
        var view = BeginOrganizationViewOperation();
        try
        {
            view.ThrowIfStale();
            ArgumentNullException.ThrowIfNull(organization);
            if (!_isCloudOwner(organization))
            {
                throw new InvalidOperationException("Only an active organization Owner can disable or enable an organization for all users.");
            }

            if (_cloudOrganizations is not WorkspaceAuditApiClient client)
            {
                throw new InvalidOperationException("Cloud organization services are unavailable.");
            }
            var cloudOrganization = await view.Await(RequireSelectedCloudOrganizationAsync(organization, cancellationToken));
            await view.Await(client.UpdateOrganizationDisabledForAllAsync(cloudOrganization.OrganizationId, disabled, cancellationToken));
            // The local copy changes only after the cloud call returns. On disable, the actor is
            // recorded as "you" with the current UTC time; on enable, both are cleared.
            organization.DisabledForAll = disabled;
            organization.DisabledForAllByEmail = disabled ? "you" : "";
            organization.DisabledForAllUtc = disabled ? DateTime.UtcNow : null;
            await view.Await(RefreshAsync());
            StatusText = disabled ? $"{organization.DisplayName} disabled for all users. Owners were notified." : $"{organization.DisplayName} enabled for all users.";
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
}

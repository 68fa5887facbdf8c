/*
 * Holds the organizations page's shared state (form fields, suggestion lists, governance and
 * notification collections, section switching) and the flows that add, reconcile, repair and
 * permanently delete organization profiles across the local profile service and the cloud
 * organization client. The constructor wires these services together, loads saved diagnostic
 * states, subscribes to organization context changes and can start a first refresh. Adding and
 * configuring both check the cloud list for the organization's domain and refresh the cloud
 * session before writing the local profile and reloading with RefreshAsync. In demo isolation mode
 * both skip the cloud entirely and only touch the local store. Context change events are posted to
 * the UI thread so the selected organization follows the shared active organization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// User service and directory caches for account governance. The two dictionaries index the
    /// same users by email and by display name.
    /// </summary>
    private readonly UserAdminService _accountGovernanceUserAdminService = new(null, null);
    private readonly List<DirectoryUser> _accountGovernanceDirectoryUsers = new();
    private readonly Dictionary<string, DirectoryUser> _accountGovernanceUsersByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DirectoryUser> _accountGovernanceUsersByDisplayName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Suggestion lists are observable collections, so the view picks up items as they are added or
    /// cleared without a property change.
    /// </summary>
    public ObservableCollection<string> AccountGovernanceEmailSuggestions { get; } = new();
    public ObservableCollection<string> AccountGovernanceDisplayNameSuggestions { get; } = new();
    public ObservableCollection<string> AccountGovernanceManagementGroupSuggestions { get; } = new();
    public ObservableCollection<string> GenericIdEmailSuggestions { get; } = new();
    public ObservableCollection<string> GenericIdDisplayNameSuggestions { get; } = new();
    public ObservableCollection<string> GenericIdOwnerSuggestions { get; } = new();
    public ObservableCollection<string> GenericIdManagementGroupSuggestions { get; } = new();
    public ObservableCollection<string> FreelancerEmailSuggestions { get; } = new();
    public ObservableCollection<string> FreelancerDisplayNameSuggestions { get; } = new();
    public ObservableCollection<string> FreelancerPmSuggestions { get; } = new();
    public ObservableCollection<string> FreelancerManagementGroupSuggestions { get; } = new();
    public ObservableCollection<CloudGenericIdGovernance> GenericIds { get; } = new();
    public ObservableCollection<CloudFreelancerGovernance> Freelancers { get; } = new();
    public ObservableCollection<CloudLifecycleReminderPreview> LifecycleReminderPreview { get; } = new();
    public ObservableCollection<CloudAccountActionItem> AccountActionItems { get; } = new();
    public ObservableCollection<CloudAuditCommentNotification> ActionCenterMentions { get; } = new();

    /// <summary>
    /// Each [ObservableProperty] field makes the CommunityToolkit generator emit a public property
    /// (here GenericIdEmail) that raises PropertyChanged on set.
    /// </summary>
    [ObservableProperty] private string _genericIdEmail = "";
    [ObservableProperty] private string _genericIdDisplayName = "";
    [ObservableProperty] private string _genericIdPurpose = "";
    [ObservableProperty] private string _genericIdOwnerEmail = "";
    [ObservableProperty] private string _genericIdManagementGroup = "";
    /// <summary>
    /// Kept as text with a default of "90", so any numeric use has to parse it first.
    /// </summary>
    [ObservableProperty] private string _genericIdValidationFrequencyDays = "90";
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

    /// <summary>
    /// Shared singleton instance, so a context change made elsewhere in the app reaches this view
    /// model through the ContextChanged subscription in the constructor.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    private readonly ConnectorManager _connectorManager = new();
    private readonly OrganizationDiagnosticsService _diagnosticsService = new();
    /// <summary>
    /// The constructor reads this store once into _diagnosticStates.
    /// </summary>
    private readonly OrganizationDiagnosticStateStore _diagnosticStateStore = new(null);
    private readonly AdministrativeHistoryService _history = new();
    public ObservableCollection<ConnectorDiagnosticResult> DiagnosticResults { get; } = new();
    public ObservableCollection<OrganizationProfile> Organizations { get; } = new();

    [ObservableProperty] private string _statusText = "Loading organizations...";
    [ObservableProperty] private string _defaultSourceName = "Not selected";
    [ObservableProperty] private string _defaultDestinationName = "Not selected";
    [ObservableProperty] private string _connectionStatus = "Not tested";
    [ObservableProperty] private string _lastTested = "Never";

    /// <summary>
    /// Case-insensitive set of management group ids, so an id differing only in letter case counts
    /// as the same group.
    /// </summary>
    private readonly HashSet<string> _collapsedManagementGroupIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CloudOrganizationalUnitGovernance> _allManagementGroups = new();
    private readonly UserAdminService _managementGroupUserAdminService = new(null, null);
    public ObservableCollection<CloudOrganizationalUnitGovernance> OrganizationalUnits { get; } = new();

    [ObservableProperty] private string _ouPath = "/";
    [ObservableProperty] private string _ouDisplayName = "";
    [ObservableProperty] private string _ouParentManagementGroupId = "";
    [ObservableProperty] private string _ouOwnerEmail = "";
    [ObservableProperty] private string _ouAdministratorEmails = "";
    [ObservableProperty] private string _ouMemberEmails = "";
    [ObservableProperty] private string _ouGoogleGroupEmails = "";
    [ObservableProperty] private string _ouDirectOnlyGoogleGroupEmails = "";
    [ObservableProperty] private string _ouStatus = "Select an organization to configure Management Groups.";

    public ObservableCollection<DemoEmailPreview> DemoNotificationOutbox { get; } = new();

    [ObservableProperty] private string _notificationAddressToProvision = "";
    [ObservableProperty] private string _notificationSecurityRecipientEdit = "";
    [ObservableProperty] private string _selectedNotificationBackingGroup = "";
    [ObservableProperty] private string _notificationProvisioningStatus = "";
    [ObservableProperty] private bool _notificationEmailsEnabled = true;
    public ObservableCollection<string> NotificationAvailableGroups { get; } = new();
    public ObservableCollection<string> NotificationRecipients { get; } = new();
    [ObservableProperty] private string _notificationAddressType = "";
    [ObservableProperty] private string _notificationGoogleStatus = "Not configured";
    [ObservableProperty] private string _notificationBackingGroup = "";
    [ObservableProperty] private string _notificationAddress = "";
    [ObservableProperty] private string _notificationSecurityRecipient = "";
    [ObservableProperty] private string _notificationSendingUser = "";
    [ObservableProperty] private string _notificationSendAsAddress = "";
    [ObservableProperty] private string _notificationSendAsStatus = "NotConfigured";
    [ObservableProperty] private string _notificationDeliveryStatus = "NotConfigured";
    [ObservableProperty] private string _notificationTestRecipient = "";
    [ObservableProperty] private string _notificationLastTestResult = "";
    [ObservableProperty] private string _notificationLastTested = "Never";
    [ObservableProperty] private string _notificationManagementStatus = "";

    /// <summary>
    /// CurrentSection drives which page section shows. Each NotifyPropertyChangedFor raises change
    /// events for a computed flag, title or subtitle, so bindings on those read-only properties
    /// refresh whenever the section string changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOrganizationSection))]
    [NotifyPropertyChangedFor(nameof(IsConnectionTestSection))]
    [NotifyPropertyChangedFor(nameof(IsOrganizationalUnitsSection))]
    [NotifyPropertyChangedFor(nameof(IsAccountActionCenterSection))]
    [NotifyPropertyChangedFor(nameof(IsGenericIdsSection))]
    [NotifyPropertyChangedFor(nameof(CanShowSensitiveUsersButton))]
    [NotifyPropertyChangedFor(nameof(IsFreelancersSection))]
    [NotifyPropertyChangedFor(nameof(CanShowSensitiveUsersButton))]
    [NotifyPropertyChangedFor(nameof(IsNotificationsSection))]
    [NotifyPropertyChangedFor(nameof(IsLicenseSection))]
    [NotifyPropertyChangedFor(nameof(SectionTitle))]
    [NotifyPropertyChangedFor(nameof(SectionSubtitle))]
    private string _currentSection = "Organization";
    [ObservableProperty] private string _governanceLoadingText = "";
    [ObservableProperty] private string _licenseSectionStatus = "Select an organization to review its license.";
    [ObservableProperty] private string _licenseInquiryEmail = "";
    [ObservableProperty] private string _licenseInquiryType = "License question";
    [ObservableProperty] private string _licenseInquiryDescription = "";
    [ObservableProperty] private string _licenseInquiryStatus = "";
    public ObservableCollection<WorkspaceAdminTools.Services.Cloud.CloudOrganizationAvailableAddOn> AvailableLicenseAddOns { get; } = new();
    /// <summary>
    /// Fixed choices for the inquiry type. The first entry matches the default of
    /// LicenseInquiryType.
    /// </summary>
    public string[] LicenseInquiryTypes { get; } =
    {
        "License question",
        "License issue",
        "New license",
        "Add-on",
        "Billing",
        "Other"
    };

    /// <summary>
    /// Takes the profile service, cloud client and session refresh callback used by the add,
    /// configure, repair and delete flows.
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
        // Without an ownership callback every organization counts as not owned, so the owner-only
        // actions throw and the owner-gated visibility flags stay false.
        _isCloudOwner = isCloudOwner ?? (_ => false);
        _diagnosticStates = _diagnosticStateStore.Load();
        // The handler is subscribed before the optional refresh starts, so a context change during
        // the first load is not missed.
        _organizationContext.ContextChanged += OnOrganizationContextChanged;
        // The refresh task is discarded rather than awaited, so the constructor returns before
        // organizations finish loading.
        if (autoRefresh)
            _ = RefreshAsync();
    }

    /// <summary>
    /// Recomputes owner-gated UI after cloud permissions change. IsRepairProvisioningVisible is a
    /// computed property, so it needs this explicit notification, and the delivery refresh runs
    /// without being awaited.
    /// </summary>
    public void RefreshCloudPermissionState()
    {
        IsNotificationDeliveryVisible = _isCloudOwner(SelectedOrganization);
        OnPropertyChanged(nameof(IsRepairProvisioningVisible));
        _ = RefreshNotificationDeliveryAsync();
    }

    /// <summary>
    /// Removes an organization in three steps: the cloud record first, then its identity map data,
    /// then the local profile. If the cloud delete throws, nothing local is removed. The
    /// confirmation text is passed to the cloud call as given.
    /// </summary>
    public async Task DeleteOrganizationPermanentlyAsync(
        OrganizationProfile organization,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // The owner check runs before any network call.
        if (!_isCloudOwner(organization))
            throw new InvalidOperationException("Only an active organization Owner can permanently delete an organization.");
        if (_cloudOrganizations is not WorkspaceAuditApiClient client)
            throw new InvalidOperationException("Cloud organization services are unavailable.");

        var cloudOrganizations = await client.GetOrganizationsAsync(cancellationToken);
        // Domains are compared after trimming whitespace and one or more leading '@' characters,
        // ignoring case. For example, " @Example.com" and "example.com" both become "example.com"
        // and match.
        var cloudOrganization = cloudOrganizations.FirstOrDefault(item =>
            string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), organization.Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        if (cloudOrganization is null || string.IsNullOrWhiteSpace(cloudOrganization.OrganizationId))
            throw new InvalidOperationException("The organization is not available in the authenticated WAT cloud session.");

        // Uses the cloud OrganizationId, not the local profile Id; the two later steps use the
        // local Id.
        await client.DeleteOrganizationAsync(cloudOrganization.OrganizationId, confirmation, cancellationToken);
        await WatIdentityMapService.Current.DeleteOrganizationDataAsync(organization.Id, cancellationToken);
        await _organizationService.RemoveAsync(organization.Id);
    }

    /// <summary>
    /// Same gate and domain lookup as the permanent delete, but applied to the currently selected
    /// organization, and the cloud client's repair result is returned to the caller.
    /// </summary>
    public async Task<OrganizationProvisioningRepairResult> RepairSelectedOrganizationProvisioningAsync(
        CancellationToken cancellationToken = default)
    {
        var organization = SelectedOrganization;
        if (organization is null)
            throw new InvalidOperationException("Select an organization first.");
        if (!_isCloudOwner(organization))
            throw new InvalidOperationException("Only an Owner of this organization can repair provisioning.");
        if (_cloudOrganizations is not WorkspaceAuditApiClient client)
            throw new InvalidOperationException("Cloud organization services are unavailable.");

        var cloudOrganizations = await client.GetOrganizationsAsync(cancellationToken);
        var cloudOrganization = cloudOrganizations.FirstOrDefault(item =>
            string.Equals(item.PrimaryDomain.Trim().TrimStart('@'), organization.Domain.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        if (cloudOrganization is null || string.IsNullOrWhiteSpace(cloudOrganization.OrganizationId))
            throw new InvalidOperationException("The selected organization is not available in the cloud session.");

        return await client.RepairOrganizationProvisioningAsync(cloudOrganization.OrganizationId, cancellationToken);
    }

    /// <summary>
    /// Saves a profile as either a new or an updated organization, choosing by whether a stored
    /// profile already matches.
    /// </summary>
    public async Task ConfigureOrganizationAsync(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        // Demo branch: the domain must pass the demo allow-list, a match is found by Id or domain,
        // and the cloud is never contacted.
        if (DemoIsolationGate.IsActive)
        {
            DemoIsolationGate.AssertAllowedDemoDomain(organization.Domain);
            var demoExisting = (await _organizationService.LoadAsync()).Organizations.FirstOrDefault(item =>
                item.Id == organization.Id || string.Equals(item.Domain, organization.Domain, StringComparison.OrdinalIgnoreCase));
            if (demoExisting is null)
            {
                await _organizationService.AddAsync(organization);
            }
            else
            {
                // Copying the stored Id makes UpdateAsync overwrite the existing record instead of
                // acting on the incoming profile's Id.
                organization.Id = demoExisting.Id;
                await _organizationService.UpdateAsync(organization);
            }
            await RefreshAsync();
            return;
        }

        // Outside demo mode a match is by trimmed domain or trimmed name, ignoring case, so either
        // one alone identifies the existing profile. With no match the call becomes a plain add.
        var existing = (await _organizationService.LoadAsync()).Organizations.FirstOrDefault(item =>
            string.Equals(item.Domain?.Trim(), organization.Domain?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Name?.Trim(), organization.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            await AddOrganizationAsync(organization);
            return;
        }

        // Validation errors are joined into one message separated by spaces.
        var errors = OrganizationProfileValidator.Validate(organization);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", errors));

        organization.Id = existing.Id;
        if (_cloudOrganizations is not null)
        {
            // The domain must appear in the cloud list for the signed-in account
            // (case-insensitive, untrimmed) before the local update; otherwise access is treated
            // as missing. The default CancellationToken means this call cannot be cancelled.
            var cloudOrganizations = await _cloudOrganizations.GetOrganizationsAsync(default);
            if (!cloudOrganizations.Any(item => string.Equals(item.PrimaryDomain, organization.Domain, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("This Google account is not currently authorized for " + organization.DisplayName + ". Ask an Owner to grant access or use organization recovery if normal access has been lost.");
            // The cloud session is refreshed before the local write, so the page reload that
            // follows reads the updated session.
            if (_refreshCloudSession is not null)
                await _refreshCloudSession();
        }

        await _organizationService.UpdateAsync(organization);
        await RefreshAsync();
    }

    /// <summary>
    /// Adds a new organization. In demo mode it only checks the demo domain, validates and stores
    /// locally.
    /// </summary>
    public async Task AddOrganizationAsync(OrganizationProfile organization)
    {
        ArgumentNullException.ThrowIfNull(organization);
        if (DemoIsolationGate.IsActive)
        {
            DemoIsolationGate.AssertAllowedDemoDomain(organization.Domain);
            await _organizationService.ValidateAddAsync(organization);
            await _organizationService.AddAsync(organization);
            await RefreshAsync();
            return;
        }

        // Validation runs before any cloud call, so an invalid profile never creates a cloud
        // organization.
        await _organizationService.ValidateAddAsync(organization);
        if (_cloudOrganizations is not null)
        {
            var cloudOrganizations = await _cloudOrganizations.GetOrganizationsAsync(default);
            // A cloud organization is created only when no cloud entry has this primary domain.
            // When it already exists for the account, it is reused.
            if (!cloudOrganizations.Any(item => string.Equals(item.PrimaryDomain, organization.Domain, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    await _cloudOrganizations.CreateOrganizationAsync(organization.DisplayName, organization.Domain, default);
                }
                catch (CloudApiException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new InvalidOperationException(
                        $"A Workspace Admin Tools organization already exists for {organization.Domain}, but this Google account does not currently have access to it. Ask an existing Owner to invite this account, or use organization recovery. A duplicate organization was not created.",
                        ex);
                }
            }
            if (_refreshCloudSession is not null)
                await _refreshCloudSession();
        }

        // The local profile is stored only after the cloud steps succeed; any exception above
        // skips it.
        await _organizationService.AddAsync(organization);
        await RefreshAsync();
    }

    /// <summary>
    /// ContextChanged may be raised off the UI thread, so the work is posted to Dispatcher.UIThread
    /// before touching the bound Organizations list and SelectedOrganization.
    /// </summary>
    private void OnOrganizationContextChanged(object? sender, OrganizationContextChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var activeId = e.Snapshot.ActiveOrganization?.Id;
            // A snapshot with no active organization leaves the selection unchanged.
            if (!activeId.HasValue)
                return;
            var match = Organizations.FirstOrDefault(organization => organization.Id == activeId.Value);
            // Selection changes only when the active Id is in the loaded list and differs from the
            // current selection, so an unknown Id or a repeat of the same Id sets nothing.
            if (match is not null && SelectedOrganization?.Id != match.Id)
                SelectedOrganization = match;
        });
    }

    /// <summary>
    /// Computed on each read rather than stored, so changes in selection or ownership must raise
    /// its PropertyChanged explicitly.
    /// </summary>
    public bool IsRepairProvisioningVisible =>
        SelectedOrganization is not null && _isCloudOwner(SelectedOrganization);

    /// <summary>
    /// Falls back to the generic heading when nothing is selected; otherwise the organization name
    /// is prefixed.
    /// </summary>
    public string NotificationDeliveryHeading =>
        SelectedOrganization is not null ? SelectedOrganization.Name + " Notification Delivery" : "Notification Delivery";

    public string ConnectionStatusHeading =>
        SelectedOrganization is not null ? SelectedOrganization.Name + " Connection Status" : "Connection Status";

    /// <summary>
    /// Waits for an in-progress governance load to end, polling up to 40 times every 50 ms (about 2
    /// seconds), then reloads only when an organization is selected and the Generic IDs or
    /// Freelancers section is showing. If loading is still running after the last poll, it
    /// continues anyway.
    /// </summary>
    private async Task RefreshGovernanceAfterOrganizationSelectionAsync()
    {
        for (int attempt = 0; attempt < 40 && IsGovernanceSectionLoading; attempt++)
            await Task.Delay(50);
        if (SelectedOrganization is not null && (IsGenericIdsSection || IsFreelancersSection))
            await LoadCurrentGovernanceSectionAsync();
    }

    /// <summary>
    /// [RelayCommand] generates OpenSensitiveUsersCommand. The null-conditional call makes it do
    /// nothing when no action has been assigned.
    /// </summary>
    [RelayCommand]
    private void OpenSensitiveUsers()
    {
        OpenSensitiveUsersAction?.Invoke();
    }
}

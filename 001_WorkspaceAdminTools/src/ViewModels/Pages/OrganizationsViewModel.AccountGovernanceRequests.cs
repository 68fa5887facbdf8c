/*
 * Drives the account-governance part of the organizations page: the Generic ID and Freelancer
 * request editors, their auto-fill from directory lookups, and opening items from the Action
 * Center. Each field marked [ObservableProperty] becomes a generated property, and the On…Changed
 * hooks defined here react to typing and selection. They queue suggestion filters and fill the
 * form from the email and display-name lookup dictionaries. Editor commands copy a selected row
 * into the form properties and record its request id. The save, early-review and deactivation
 * commands then send requests through CloudApiGovernanceViewDataSource, clear the form and reload
 * audit requests. Action Center commands load pending items, switch organization and section, and
 * then reuse the edit commands to show the chosen request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _licenseInquiryType = "";

    [ObservableProperty]
    private string _licenseInquiryDescription = "";

    [ObservableProperty]
    private bool _isLicenseInquiryBusy;

    [ObservableProperty]
    private string _licenseInquiryStatus = "";

    /// <summary>
    /// Besides the generated property, a change also raises GenericIdShutdownCalendarDate, so the
    /// calendar-facing view of the same date refreshes whenever this value is set or cleared.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GenericIdShutdownCalendarDate))]
    private DateTimeOffset? _genericIdShutdownDate;

    [ObservableProperty]
    private string _selectedGenericIdEmailSuggestion = "";

    [ObservableProperty]
    private string _selectedGenericIdDisplayNameSuggestion = "";

    [ObservableProperty]
    private string _selectedFreelancerEmailSuggestion = "";

    [ObservableProperty]
    private string _selectedFreelancerDisplayNameSuggestion = "";

    /// <summary>
    /// Setting the start date also raises FreelancerStartCalendarDate so the calendar binding
    /// follows it; EditFreelancer and NewFreelancer both write it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FreelancerStartCalendarDate))]
    private DateTimeOffset? _freelancerStartDate;

    /// <summary>
    /// Setting the deactivation date also raises FreelancerDeactivationCalendarDate, in the same
    /// way as the start date.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FreelancerDeactivationCalendarDate))]
    private DateTimeOffset? _freelancerDeactivationDate;

    [ObservableProperty]
    private OrganizationProfile? _selectedOrganization;

    /// <summary>
    /// A change also raises HasSelectedActionCenterMention; OpenSelectedActionCenterMention reads
    /// this value and returns without doing anything when it is null.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedActionCenterMention))]
    private CloudAuditCommentNotification? _selectedActionCenterMention;

    /// <summary>
    /// A change also raises HasSelectedAccountActionItem. RefreshAccountActionCenterAsync saves
    /// this item's key before reloading and reselects the matching item afterwards.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedAccountActionItem))]
    private CloudAccountActionItem? _selectedAccountActionItem;

    /// <summary>
    /// Picking an email suggestion looks up the trimmed value in the email dictionary. On a hit it
    /// fills the Generic ID form from that user and closes the dropdown. Blank or unknown values
    /// leave both the form and the dropdown unchanged.
    /// </summary>
    partial void OnSelectedGenericIdEmailSuggestionChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (_accountGovernanceUsersByEmail.TryGetValue(value.Trim(), out var user))
        {
            ApplyGenericIdUserAutoFill(user);
            IsGenericIdEmailSuggestionOpen = false;
        }
    }

    /// <summary>
    /// Same as the email suggestion hook, but the lookup uses the display-name dictionary and the
    /// display-name dropdown is closed on a hit.
    /// </summary>
    partial void OnSelectedGenericIdDisplayNameSuggestionChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (_accountGovernanceUsersByDisplayName.TryGetValue(value.Trim(), out var user))
        {
            ApplyGenericIdUserAutoFill(user);
            IsGenericIdDisplayNameSuggestionOpen = false;
        }
    }

    /// <summary>
    /// Freelancer counterpart of the Generic ID email suggestion hook: a match fills the Freelancer
    /// form and closes the Freelancer email dropdown.
    /// </summary>
    partial void OnSelectedFreelancerEmailSuggestionChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (_accountGovernanceUsersByEmail.TryGetValue(value.Trim(), out var user))
        {
            ApplyFreelancerUserAutoFill(user);
            IsFreelancerEmailSuggestionOpen = false;
        }
    }

    /// <summary>
    /// Freelancer display-name counterpart; an unmatched or blank selection changes nothing.
    /// </summary>
    partial void OnSelectedFreelancerDisplayNameSuggestionChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (_accountGovernanceUsersByDisplayName.TryGetValue(value.Trim(), out var user))
        {
            ApplyFreelancerUserAutoFill(user);
            IsFreelancerDisplayNameSuggestionOpen = false;
        }
    }

    /// <summary>
    /// While _isApplyingAccountGovernanceAutoFill is set, this returns at once, so field writes
    /// made during auto-fill neither queue another filter nor run the lookup again. Otherwise the
    /// typed text refreshes the email suggestions. If the trimmed text exactly matches a known
    /// email, the rest of the form is filled. Null is treated as an empty string.
    /// </summary>
    partial void OnGenericIdEmailChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        // The lambda reads GenericIdEmail when it is invoked, which can be later than this call,
        // rather than the value passed in.
        QueueAccountGovernanceEmailFilter(value, GenericIdEmailSuggestions, () => GenericIdEmail);
        if (_accountGovernanceUsersByEmail.TryGetValue((value ?? "").Trim(), out var user))
        {
            ApplyGenericIdUserAutoFill(user);
        }
    }

    /// <summary>
    /// Display-name counterpart of OnGenericIdEmailChanged, with the same auto-fill guard; a typed
    /// name that matches a known user fills the form.
    /// </summary>
    partial void OnGenericIdDisplayNameChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        QueueAccountGovernanceDisplayNameFilter(value, GenericIdDisplayNameSuggestions, () => GenericIdDisplayName);
        if (_accountGovernanceUsersByDisplayName.TryGetValue((value ?? "").Trim(), out var user))
        {
            ApplyGenericIdUserAutoFill(user);
        }
    }

    /// <summary>
    /// The owner email only filters its own suggestion list. It never auto-fills the form and has
    /// no auto-fill guard.
    /// </summary>
    partial void OnGenericIdOwnerEmailChanged(string value)
    {
        QueueAccountGovernanceEmailFilter(value, GenericIdOwnerSuggestions, () => GenericIdOwnerEmail);
    }

    /// <summary>
    /// The management-group dropdown is filtered against the shared
    /// AccountGovernanceManagementGroupSuggestions source, not against the user lookup
    /// dictionaries.
    /// </summary>
    partial void OnGenericIdManagementGroupChanged(string value)
    {
        QueueAccountGovernanceSuggestionFilter(value, GenericIdManagementGroupSuggestions, AccountGovernanceManagementGroupSuggestions, () => GenericIdManagementGroup);
    }

    /// <summary>
    /// Freelancer email typing: the same guard, filter and exact-match auto-fill as the Generic ID
    /// email field.
    /// </summary>
    partial void OnFreelancerEmailChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        QueueAccountGovernanceEmailFilter(value, FreelancerEmailSuggestions, () => FreelancerEmail);
        if (_accountGovernanceUsersByEmail.TryGetValue((value ?? "").Trim(), out var user))
        {
            ApplyFreelancerUserAutoFill(user);
        }
    }

    /// <summary>
    /// Freelancer display-name typing: the same guard, filter and exact-match auto-fill as the
    /// Generic ID display-name field.
    /// </summary>
    partial void OnFreelancerDisplayNameChanged(string value)
    {
        if (_isApplyingAccountGovernanceAutoFill)
        {
            return;
        }

        QueueAccountGovernanceDisplayNameFilter(value, FreelancerDisplayNameSuggestions, () => FreelancerDisplayName);
        if (_accountGovernanceUsersByDisplayName.TryGetValue((value ?? "").Trim(), out var user))
        {
            ApplyFreelancerUserAutoFill(user);
        }
    }

    /// <summary>
    /// Like the Generic ID owner field, the PM email only drives its suggestion list and never
    /// auto-fills.
    /// </summary>
    partial void OnFreelancerPmEmailChanged(string value)
    {
        QueueAccountGovernanceEmailFilter(value, FreelancerPmSuggestions, () => FreelancerPmEmail);
    }

    /// <summary>
    /// Filters Freelancer management groups against the same shared source used by the Generic ID
    /// form.
    /// </summary>
    partial void OnFreelancerManagementGroupChanged(string value)
    {
        QueueAccountGovernanceSuggestionFilter(value, FreelancerManagementGroupSuggestions, AccountGovernanceManagementGroupSuggestions, () => FreelancerManagementGroup);
    }

    /// <summary>
    /// Reacts to a new organization by resetting per-organization display state, then reloading
    /// whatever the current section and notification visibility call for.
    /// </summary>
    partial void OnSelectedOrganizationChanged(OrganizationProfile? value)
    {
        // This refresh is not awaited, like the other async calls in this handler, so the handler
        // returns while they run.
        RefreshOrganizationalUnitsAsync();
        OnPropertyChanged(nameof(NotificationDeliveryHeading));
        OnPropertyChanged(nameof(ConnectionStatusHeading));
        // Connection test display is reset to defaults first. RestoreDiagnosticResults then brings
        // back any stored results for the new organization, and the defaults remain when there are
        // none.
        ConnectionStatus = "Not tested";
        LastTested = "Never";
        TestedUserCount = 0;
        TestedSharedContactCount = 0;
        RestoreDiagnosticResults(value);
        // Notification delivery is shown only when the _isCloudOwner delegate accepts the new
        // organization. The same flag decides below whether delivery state is reloaded or cleared.
        IsNotificationDeliveryVisible = _isCloudOwner(value);
        OnPropertyChanged(nameof(IsRepairProvisioningVisible));
        RefreshDefaultSelectionStateAsync();
        // Governance lists are reloaded only for a non-null organization while a Generic ID or
        // Freelancer section is showing; other sections skip this step.
        if (value is not null && (IsGenericIdsSection || IsFreelancersSection))
        {
            RefreshGovernanceAfterOrganizationSelectionAsync();
        }

        if (IsNotificationDeliveryVisible)
        {
            RefreshNotificationDeliveryAsync();
            return;
        }

        ClearNotificationDeliveryState();
    }

    /// <summary>
    /// A null selection returns before touching the form, so the OU fields keep the previous unit's
    /// values.
    /// </summary>
    partial void OnSelectedOrganizationalUnitChanged(CloudOrganizationalUnitGovernance? value)
    {
        if (value is null)
        {
            return;
        }

        OuPath = value.OrganizationalUnitPath;
        OuDisplayName = value.DisplayName;
        OuParentManagementGroupId = value.ParentManagementGroupId;
        OuOwnerEmail = value.OwnerEmail;
        // Administrators are joined with a comma and space, so ["a@x", "b@x"] becomes "a@x, b@x".
        // Members and both group lists are written one address per line.
        OuAdministratorEmails = string.Join(", ", value.AdministratorEmails);
        OuMemberEmails = string.Join(Environment.NewLine, value.MemberEmails);
        OuGoogleGroupEmails = string.Join(Environment.NewLine, value.GoogleGroupEmails);
        OuDirectOnlyGoogleGroupEmails = string.Join(Environment.NewLine, value.DirectOnlyGoogleGroupEmails);
        OuSyncToCore = value.SyncToCore;
    }

    /// <summary>
    /// Each of these notification fields can change whether the notification commands may run, so
    /// every change re-evaluates their command state.
    /// </summary>
    partial void OnNotificationSendingUserChanged(string value)
    {
        NotifyNotificationCommandState();
    }

    partial void OnNotificationSendAsAddressChanged(string value)
    {
        NotifyNotificationCommandState();
    }

    partial void OnNotificationSendAsStatusChanged(string value)
    {
        NotifyNotificationCommandState();
    }

    partial void OnIsNotificationManagementBusyChanged(bool value)
    {
        NotifyNotificationCommandState();
    }

    /// <summary>
    /// The four license display properties are derived from the selected entitlement, so each is
    /// raised again whenever it changes, including to null.
    /// </summary>
    partial void OnSelectedLicenseEntitlementChanged(CloudOrganizationEntitlement? value)
    {
        OnPropertyChanged(nameof(LicenseStatusDisplay));
        OnPropertyChanged(nameof(LicenseTermDisplay));
        OnPropertyChanged(nameof(LicenseSeatDisplay));
        OnPropertyChanged(nameof(LicenseSeatCountDisplay));
    }

    /// <summary>
    /// Opens the change request that a selected mention points to. The mention's organization is
    /// switched in and the page moves to the changes section. If the request can't be found there,
    /// the previous organization and section come back.
    /// </summary>
    [RelayCommand]
    private async Task OpenSelectedActionCenterMention()
    {
        var mention = SelectedActionCenterMention;
        if (mention is null)
        {
            return;
        }

        // Account approver items are handed off to OpenAccountActionCenterMentionAsync. Only
        // CloudComment mentions continue here; any other kind stops with a message.
        if (mention.NavigationKind == "AccountApproverInboxItem")
        {
            await OpenAccountActionCenterMentionAsync(mention);
            return;
        }

        if (mention.NavigationKind != "CloudComment")
        {
            StatusMessage = "This mention cannot be opened from Action Center.";
            return;
        }

        // The mention's own organization takes priority, and the current selection is the
        // fallback; with neither, nothing changes apart from the message.
        var organization = mention.Organization ?? SelectedOrganization;
        if (organization is null)
        {
            StatusMessage = "Change request not available";
            return;
        }

        // The earlier organization and section are saved so the view can be put back if the
        // mentioned request is not found.
        var previousOrganization = SelectedOrganization;
        var previousSection = SelectedSectionKey;
        IsLoading = true;
        StatusMessage = "Opening request...";
        try
        {
            // Switching first and then refreshing loads the change requests for the mention's
            // organization.
            SelectedOrganization = organization;
            SelectedSectionKey = "changes";
            await RefreshAsync();
            // After the refresh, the matching profile from the reloaded list replaces the
            // mention's copy, falling back to that copy when none matches. The section key is set
            // again after this reassignment.
            var refreshed = _organizationProfiles().FirstOrDefault(org =>
                OrganizationMatches(org, organization)) ?? organization;
            SelectedOrganization = refreshed;
            SelectedSectionKey = "changes";

            // When the request is found, it is selected and the method returns with the earlier
            // state discarded.
            var targetItem = FindMentionedChangeRequest(mention);
            if (targetItem is not null)
            {
                SelectedChangeRequest = targetItem;
                StatusMessage = $"Request opened: {DisplayRequestTitle(targetItem)}.";
                return;
            }

            // Not found: the earlier section is restored, and the earlier organization too if
            // there was one. The page is then refreshed again so it shows data for that restored
            // state.
            SelectedSectionKey = previousSection;
            if (previousOrganization is not null)
            {
                SelectedOrganization = previousOrganization;
            }

            await RefreshAsync();
            StatusMessage = "Change request not available";
        }
        finally
        {
            // IsLoading is cleared on every path. Exceptions are not caught here and pass to the
            // caller after this runs.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens an account-approver mention by reloading the Action Center for the mention's
    /// organization and finding the matching pending item. The dashboard is rebuilt with only that
    /// item before it is applied, so the identity sections show just the opened request. The item
    /// is then selected and opened through OpenSelectedAccountActionItemAsync.
    /// </summary>
    private async Task OpenAccountActionCenterMentionAsync(CloudAuditCommentNotification mention)
    {
        if (mention.AccountApproverInboxItem is null)
        {
            StatusMessage = "This Action Center account item is no longer available.";
            return;
        }

        var organization = mention.Organization ?? SelectedOrganization;
        if (organization is null)
        {
            StatusMessage = "Account action not available.";
            return;
        }

        IsLoading = true;
        StatusMessage = "Opening account request...";
        try
        {
            var apiSource = new CloudApiGovernanceViewDataSource();
            var dashboard = await apiSource.LoadAccountActionCenterAsync(organization);
            var item = dashboard.Items.FirstOrDefault(candidate => AccountActionCenterMentionMatches(mention, candidate));
            // No matching pending item: the message is set and the full Action Center is reloaded
            // for the current selection.
            if (item is null)
            {
                StatusMessage = "This Action Center account item is no longer pending.";
                await RefreshAccountActionCenterAsync();
                return;
            }

            SelectedOrganization = organization;
            // Items of the GenericId kind go to the identities section, and every other kind goes
            // to freelancers.
            SelectedSectionKey = item.ActionKind == CloudAccountActionKinds.GenericId
                ? "identities"
                : "freelancers";
            ApplyAccountActionCenterToIdentitySections(new CloudAccountActionCenterDashboard(
                dashboard.Organizations,
                new[] { item },
                dashboard.LastRefreshed));

            // The item is looked up again in AccountActionItems by kind and request id, compared
            // case-insensitively, so the selection is an element of that list. If nothing matches,
            // the selection is null and the open call that follows returns at once.
            SelectedAccountActionItem = AccountActionItems.FirstOrDefault(candidate =>
                string.Equals(candidate.ActionKind, item.ActionKind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.RequestId, item.RequestId, StringComparison.OrdinalIgnoreCase));
            await OpenSelectedAccountActionItemAsync();
            StatusMessage = $"Account request opened: {item.DisplayName}.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Resets the Generic ID form for a new request. Clearing _editingGenericIdRequestId makes
    /// SaveGenericIdAsync create a request rather than update one.
    /// </summary>
    [RelayCommand]
    private void NewGenericId()
    {
        _editingGenericIdRequestId = null;
        SelectedGenericId = null;
        GenericIdEmail = "";
        ResetGenericIdSuggestions();
        GenericIdDisplayName = "";
        GenericIdPreferredAlias = "";
        // The management group defaults to the organization id plus a fixed suffix, so id ORG42
        // gives "ORG42 - See Management Group". That value is the only suggestion and is
        // preselected; with no organization it is empty.
        GenericIdManagementGroup = SelectedOrganization is null ? "" : $"{SelectedOrganization.OrganizationId} - See Management Group";
        GenericIdManagementGroupSuggestions.Clear();
        GenericIdManagementGroupSuggestions.Add(GenericIdManagementGroup);
        SelectedGenericIdManagementGroupSuggestion = GenericIdManagementGroup;
        IsGenericIdManagementGroupSuggestionOpen = false;
        // The owner defaults to CurrentUserEmail and is added as the only owner suggestion when it
        // is not blank, but it is not preselected.
        GenericIdOwnerEmail = CurrentUserEmail;
        GenericIdOwnerSuggestions.Clear();
        if (!string.IsNullOrWhiteSpace(GenericIdOwnerEmail))
        {
            GenericIdOwnerSuggestions.Add(GenericIdOwnerEmail);
        }
        SelectedGenericIdOwnerSuggestion = "";
        IsGenericIdOwnerSuggestionOpen = false;
        GenericIdUsagePurpose = "";
        GenericIdSecurityGroups.Clear();
        GenericIdShutdownDate = null;
        IsGenericIdEditorOpen = true;
        StatusMessage = "New Generic ID ready.";
    }

    /// <summary>
    /// Freelancer counterpart of NewGenericId. Unlike the owner field there, the PM email starts
    /// empty with no suggestions, and both the start and deactivation dates are cleared.
    /// </summary>
    [RelayCommand]
    private void NewFreelancer()
    {
        _editingFreelancerRequestId = null;
        SelectedFreelancer = null;
        FreelancerEmail = "";
        ResetFreelancerSuggestions();
        FreelancerDisplayName = "";
        FreelancerPreferredAlias = "";
        FreelancerManagementGroup = SelectedOrganization is null ? "" : $"{SelectedOrganization.OrganizationId} - See Management Group";
        FreelancerManagementGroupSuggestions.Clear();
        FreelancerManagementGroupSuggestions.Add(FreelancerManagementGroup);
        SelectedFreelancerManagementGroupSuggestion = FreelancerManagementGroup;
        IsFreelancerManagementGroupSuggestionOpen = false;
        FreelancerPmEmail = "";
        FreelancerPmSuggestions.Clear();
        SelectedFreelancerPmSuggestion = "";
        IsFreelancerPmSuggestionOpen = false;
        FreelancerSecurityGroups.Clear();
        FreelancerStartDate = null;
        FreelancerDeactivationDate = null;
        IsFreelancerEditorOpen = true;
        StatusMessage = "New Freelancer ready.";
    }

    /// <summary>
    /// Copies the selected Generic ID into the form and records its request id. That id puts
    /// SaveGenericIdAsync into its update path and enables early review and deactivation. Each
    /// suggestion list is reset to hold just the stored value, which is also preselected.
    /// </summary>
    [RelayCommand]
    private void EditGenericId()
    {
        if (SelectedGenericId is null)
        {
            StatusMessage = "Select a Generic ID first.";
            return;
        }

        _editingGenericIdRequestId = SelectedGenericId.RequestId;
        GenericIdEmail = SelectedGenericId.Email;
        ResetGenericIdSuggestions();
        GenericIdDisplayName = SelectedGenericId.DisplayName;
        GenericIdPreferredAlias = SelectedGenericId.PreferredAlias;
        GenericIdManagementGroup = SelectedGenericId.ManagementGroup;
        GenericIdManagementGroupSuggestions.Clear();
        GenericIdManagementGroupSuggestions.Add(SelectedGenericId.ManagementGroup);
        SelectedGenericIdManagementGroupSuggestion = SelectedGenericId.ManagementGroup;
        GenericIdOwnerEmail = SelectedGenericId.OwnerEmail;
        GenericIdOwnerSuggestions.Clear();
        GenericIdOwnerSuggestions.Add(SelectedGenericId.OwnerEmail);
        SelectedGenericIdOwnerSuggestion = SelectedGenericId.OwnerEmail;
        GenericIdUsagePurpose = SelectedGenericId.UsagePurpose;
        GenericIdSecurityGroups.Clear();
        foreach (var securityGroup in SelectedGenericId.RequestedSecurityGroups)
        {
            GenericIdSecurityGroups.Add(securityGroup);
        }
        // A shutdown date that is blank, can't be parsed, or is no later than one day after
        // DateTime.MinValue becomes null; for example, "0001-01-01" parses to MinValue and is
        // dropped. Any other date gets the local time zone's offset for that date.
        if (string.IsNullOrWhiteSpace(SelectedGenericId.ShutdownDate))
        {
            GenericIdShutdownDate = null;
        }
        else if (DateTime.TryParse(SelectedGenericId.ShutdownDate, out var shutdownDate)
                 && shutdownDate > DateTime.MinValue.AddDays(1))
        {
            GenericIdShutdownDate = new DateTimeOffset(shutdownDate, TimeZoneInfo.Local.GetUtcOffset(shutdownDate));
        }
        else
        {
            GenericIdShutdownDate = null;
        }

        IsGenericIdManagementGroupSuggestionOpen = false;
        IsGenericIdOwnerSuggestionOpen = false;
        IsGenericIdEditorOpen = true;
        StatusMessage = $"Editing Generic ID: {SelectedGenericId.DisplayName}.";
    }

    /// <summary>
    /// Freelancer counterpart of EditGenericId. The start and deactivation dates go through
    /// ParseCalendarDate instead of the inline parse used for the shutdown date.
    /// </summary>
    [RelayCommand]
    private void EditFreelancer()
    {
        if (SelectedFreelancer is null)
        {
            StatusMessage = "Select a Freelancer first.";
            return;
        }

        _editingFreelancerRequestId = SelectedFreelancer.RequestId;
        FreelancerEmail = SelectedFreelancer.Email;
        ResetFreelancerSuggestions();
        FreelancerDisplayName = SelectedFreelancer.DisplayName;
        FreelancerPreferredAlias = SelectedFreelancer.PreferredAlias;
        FreelancerManagementGroup = SelectedFreelancer.ManagementGroup;
        FreelancerManagementGroupSuggestions.Clear();
        FreelancerManagementGroupSuggestions.Add(SelectedFreelancer.ManagementGroup);
        SelectedFreelancerManagementGroupSuggestion = SelectedFreelancer.ManagementGroup;
        FreelancerPmEmail = SelectedFreelancer.ProjectManagerEmail;
        FreelancerPmSuggestions.Clear();
        FreelancerPmSuggestions.Add(SelectedFreelancer.ProjectManagerEmail);
        SelectedFreelancerPmSuggestion = SelectedFreelancer.ProjectManagerEmail;
        FreelancerSecurityGroups.Clear();
        foreach (var securityGroup in SelectedFreelancer.RequestedSecurityGroups)
        {
            FreelancerSecurityGroups.Add(securityGroup);
        }
        FreelancerStartDate = ParseCalendarDate(SelectedFreelancer.StartDate);
        FreelancerDeactivationDate = ParseCalendarDate(SelectedFreelancer.DeactivationDate);

        IsFreelancerManagementGroupSuggestionOpen = false;
        IsFreelancerPmSuggestionOpen = false;
        IsFreelancerEditorOpen = true;
        StatusMessage = $"Editing Freelancer: {SelectedFreelancer.DisplayName}.";
    }

    /// <summary>
    /// Only the edit id and editor visibility change, and the form keeps its values. With the id
    /// cleared, a later save would create a new request.
    /// </summary>
    [RelayCommand]
    private void CancelGenericIdEdit()
    {
        _editingGenericIdRequestId = null;
        IsGenericIdEditorOpen = false;
        StatusMessage = "Generic ID edit canceled.";
    }

    /// <summary>
    /// Freelancer counterpart: clears the edit id and closes the editor without clearing any field.
    /// </summary>
    [RelayCommand]
    private void CancelFreelancerEdit()
    {
        _editingFreelancerRequestId = null;
        IsFreelancerEditorOpen = false;
        StatusMessage = "Freelancer edit canceled.";
    }

    /// <summary>
    /// Loads Generic ID governance for the selected organization, filling directory suggestions
    /// before the list. Passing false tells PopulateGenericIds not to clear the account-governance
    /// suggestions that were just filled.
    /// </summary>
    [RelayCommand]
    private async Task RefreshGenericIdsAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization.";
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading Generic ID governance...";
        try
        {
            var apiSource = new CloudApiGovernanceViewDataSource();
            var data = await apiSource.LoadGenericIdGovernanceAsync(SelectedOrganization);
            PopulateGenericIdDirectorySuggestions(data);
            PopulateGenericIds(data, clearAccountGovernanceSuggestions: false);
            StatusMessage = $"{FormatCount(GenericIds.Count, "Generic ID")} ready.";
        }
        catch (Exception ex)
        {
            // On any failure the list is emptied, a dashboard refresh is started without awaiting
            // it, and the exception message is shown through FormatCloudFriendlyError.
            GenericIds.Clear();
            ObserveBackgroundTask(_dashboardViewModel.RefreshAsync());
            StatusMessage = FormatCloudFriendlyError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validates the form, then either submits an update for the request being edited or creates a
    /// new Generic ID request. On success it clears the form, reloads audit requests and refreshes
    /// the Action Center and the dashboard.
    /// </summary>
    [RelayCommand]
    private async Task SaveGenericIdAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        // The editor's date string is checked here, while the API form of the date is what gets
        // sent below.
        if (string.IsNullOrWhiteSpace(GenericIdEmail)
            || string.IsNullOrWhiteSpace(GenericIdDisplayName)
            || string.IsNullOrWhiteSpace(GenericIdOwnerEmail)
            || string.IsNullOrWhiteSpace(GenericIdUsagePurpose)
            || string.IsNullOrWhiteSpace(GenericIdShutdownEditorDate))
        {
            StatusMessage = "Email, display name, owner, usage purpose, and shutdown date are required.";
            return;
        }

        // Field presence is checked first; only then is the email's format checked by
        // ValidateManualGenericIdEmail, whose reason becomes the message.
        var emailValidation = ValidateManualGenericIdEmail(GenericIdEmail);
        if (!emailValidation.IsValid)
        {
            StatusMessage = emailValidation.Reason;
            return;
        }

        // A non-blank edit id selects the update path. The access block stops new requests and
        // edits alike, unlike the Freelancer save, which blocks only new requests.
        var isEditing = !string.IsNullOrWhiteSpace(_editingGenericIdRequestId);
        if (IsGenericIdAccessBlocked)
        {
            StatusMessage = "Save and request are available after company eligibility checks clear. Existing Generic ID changes remain read-only.";
            return;
        }

        IsLoading = true;
        StatusMessage = isEditing
            ? "Saving Generic ID update..."
            : "Submitting Generic ID request...";
        try
        {
            if (isEditing)
            {
                var apiSource = new CloudApiGovernanceViewDataSource();
                // The update carries the request id instead of an email, so a changed email is
                // validated above but not sent.
                await apiSource.CreateGenericIdUpdateRequestAsync(
                    _editingGenericIdRequestId!,
                    SelectedOrganization,
                    GenericIdDisplayName,
                    GenericIdPreferredAlias,
                    GenericIdManagementGroup,
                    GenericIdOwnerEmail,
                    GenericIdUsagePurpose,
                    GenericIdShutdownApiDate,
                    GenericIdSecurityGroups.ToList());
                // Set before the form is cleared, so the refreshes that follow this submission
                // prefer organization scope.
                _preferOrganizationScopeForNextRefresh = true;
                ClearGenericIdEditForm();
                // Only the first returned update is used to find a row in GenericIds by its
                // identity keys. If no row matches, the current selection stays as it was.
                var refreshedIds = await apiSource.LoadGenericIdUpdatesAsync(SelectedOrganization);
                if (refreshedIds.Count > 0)
                {
                    var editedId = FindViewRow(GenericIds, GenericIdEditIdentityKeys(refreshedIds.First()));
                    if (editedId is not null)
                    {
                        SelectedGenericId = editedId;
                    }
                }
                await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
                StatusMessage = "Generic ID update submitted.";
            }
            else
            {
                var apiSource = new CloudApiGovernanceViewDataSource();
                await apiSource.CreateGenericIdRequestAsync(
                    SelectedOrganization,
                    GenericIdEmail,
                    GenericIdDisplayName,
                    GenericIdPreferredAlias,
                    GenericIdManagementGroup,
                    GenericIdOwnerEmail,
                    GenericIdUsagePurpose,
                    GenericIdShutdownApiDate,
                    GenericIdSecurityGroups.ToList());
                _preferOrganizationScopeForNextRefresh = true;
                ClearGenericIdEditForm();
                await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
                StatusMessage = "New Generic ID requested. Saml will email a list of authentication options.";
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the command with a generic message and a debug trace, and the
            // return skips the refreshes that follow a success.
            StatusMessage = "Cloud service unavailable. The update could not be completed.";
            Debug.WriteLine(ex);
            return;
        }
        finally
        {
            IsLoading = false;
        }

        // Reached only after a successful submission. The Action Center refresh is awaited, while
        // the dashboard refresh runs in the background.
        await RefreshAccountActionCenterSilentlyAsync();
        ObserveBackgroundTask(_dashboardViewModel.RefreshAsync());
    }

    /// <summary>
    /// Requests an early review for the Generic ID being edited, sending its current shutdown date.
    /// It needs an organization and an open edit id, and then CanUseEarlyReviewAsync must allow it.
    /// A refusal returns before IsLoading is touched.
    /// </summary>
    [RelayCommand]
    private async Task RequestGenericIdEarlyReviewAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingGenericIdRequestId))
        {
            StatusMessage = "Open a Generic ID first.";
            return;
        }

        var apiSource = new CloudApiGovernanceViewDataSource();
        if (!await CanUseEarlyReviewAsync(apiSource, SelectedOrganization, "Generic ID"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Requesting early review...";
        try
        {
            await apiSource.CreateGenericIdEarlyReviewRequestAsync(_editingGenericIdRequestId!, SelectedOrganization, GenericIdShutdownApiDate);
            _preferOrganizationScopeForNextRefresh = true;
            ClearGenericIdEditForm();
            await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
            StatusMessage = "Early review requested.";
        }
        catch (WorkspaceToolsApiException ex)
        {
            StatusMessage = FriendlyNotificationError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }

        await RefreshAccountActionCenterSilentlyAsync();
    }

    /// <summary>
    /// Submits a deactivation request for the Generic ID being edited. Nothing is removed from the
    /// local list; the form is cleared and audit requests reload as for other submissions.
    /// </summary>
    [RelayCommand]
    private async Task DeleteGenericIdAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingGenericIdRequestId))
        {
            StatusMessage = "Open a Generic ID first.";
            return;
        }

        var apiSource = new CloudApiGovernanceViewDataSource();
        IsLoading = true;
        StatusMessage = "Submitting Generic ID deactivation...";
        try
        {
            await apiSource.CreateGenericIdDeactivationRequestAsync(_editingGenericIdRequestId!, SelectedOrganization);
            _preferOrganizationScopeForNextRefresh = true;
            ClearGenericIdEditForm();
            await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
            StatusMessage = "Generic ID deactivation submitted.";
        }
        catch (WorkspaceToolsApiException ex)
        {
            StatusMessage = FriendlyNotificationError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }

        await RefreshAccountActionCenterSilentlyAsync();
    }

    /// <summary>
    /// Freelancer counterpart of RefreshGenericIdsAsync: suggestions are filled before the list,
    /// and a failure gets the same clear, background dashboard refresh and friendly message.
    /// </summary>
    [RelayCommand]
    private async Task RefreshFreelancersAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization.";
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading Freelancer governance...";
        try
        {
            var apiSource = new CloudApiGovernanceViewDataSource();
            var data = await apiSource.LoadFreelancerGovernanceAsync(SelectedOrganization);
            PopulateFreelancerDirectorySuggestions(data);
            PopulateFreelancers(data, clearAccountGovernanceSuggestions: false);
            StatusMessage = $"{FormatCount(Freelancers.Count, "Freelancer")} ready.";
        }
        catch (Exception ex)
        {
            Freelancers.Clear();
            ObserveBackgroundTask(_dashboardViewModel.RefreshAsync());
            StatusMessage = FormatCloudFriendlyError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Same flow as SaveGenericIdAsync, using Freelancer fields: PM, start date and deactivation
    /// date take the place of owner, usage purpose and shutdown date.
    /// </summary>
    [RelayCommand]
    private async Task SaveFreelancerAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(FreelancerEmail)
            || string.IsNullOrWhiteSpace(FreelancerDisplayName)
            || string.IsNullOrWhiteSpace(FreelancerStartEditorDate)
            || string.IsNullOrWhiteSpace(FreelancerPmEmail)
            || string.IsNullOrWhiteSpace(FreelancerDeactivationEditorDate))
        {
            StatusMessage = "Email, legal display name, start date, PM, and deactivation date are required.";
            return;
        }

        var freelancerEmailValidation = ValidateManualFreelancerEmail(FreelancerEmail);
        if (!freelancerEmailValidation.IsValid)
        {
            StatusMessage = freelancerEmailValidation.Reason;
            return;
        }

        var isEditing = !string.IsNullOrWhiteSpace(_editingFreelancerRequestId);
        // Blocked access stops only new requests, so edits of an existing Freelancer still go
        // through.
        if (IsFreelancerAccessBlocked && !isEditing)
        {
            StatusMessage = "Save and request unlock after the Freelancer email passes organization, Organizational Unit, and name validation. Existing Freelancer management stays available.";
            return;
        }

        IsLoading = true;
        StatusMessage = isEditing
            ? "Saving Freelancer update..."
            : "Submitting Freelancer request...";
        try
        {
            if (isEditing)
            {
                var apiSource = new CloudApiGovernanceViewDataSource();
                // As with Generic IDs, the update sends the request id and no email.
                await apiSource.CreateFreelancerUpdateRequestAsync(
                    _editingFreelancerRequestId!,
                    SelectedOrganization,
                    FreelancerDisplayName,
                    FreelancerPreferredAlias,
                    FreelancerManagementGroup,
                    FreelancerPmEmail,
                    FreelancerStartApiDate,
                    FreelancerDeactivationApiDate,
                    FreelancerSecurityGroups.ToList());
                _preferOrganizationScopeForNextRefresh = true;
                ClearFreelancerEditForm();
                var refreshedFreelancers = await apiSource.LoadFreelancerUpdatesAsync(SelectedOrganization);
                if (refreshedFreelancers.Count > 0)
                {
                    var editedFreelancer = FindViewRow(Freelancers, FreelancerEditIdentityKeys(refreshedFreelancers.First()));
                    if (editedFreelancer is not null)
                    {
                        SelectedFreelancer = editedFreelancer;
                    }
                }
                await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
                StatusMessage = "Freelancer update submitted.";
            }
            else
            {
                var apiSource = new CloudApiGovernanceViewDataSource();
                await apiSource.CreateFreelancerRequestAsync(
                    SelectedOrganization,
                    FreelancerEmail,
                    FreelancerDisplayName,
                    FreelancerPreferredAlias,
                    FreelancerManagementGroup,
                    FreelancerPmEmail,
                    FreelancerStartApiDate,
                    FreelancerDeactivationApiDate,
                    FreelancerSecurityGroups.ToList());
                _preferOrganizationScopeForNextRefresh = true;
                ClearFreelancerEditForm();
                await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
                StatusMessage = "New Freelancer requested. Saml will email approval options to the Project Manager.";
            }
        }
        catch (Exception ex)
        {
            // Any failure skips the Action Center and dashboard refreshes below, the same as in
            // the Generic ID save.
            StatusMessage = "Cloud service unavailable. The update could not be completed.";
            Debug.WriteLine(ex);
            return;
        }
        finally
        {
            IsLoading = false;
        }

        await RefreshAccountActionCenterSilentlyAsync();
        ObserveBackgroundTask(_dashboardViewModel.RefreshAsync());
    }

    /// <summary>
    /// Early review for the Freelancer being edited, sending both its start and deactivation dates.
    /// It has the same preconditions and error handling as the Generic ID version.
    /// </summary>
    [RelayCommand]
    private async Task RequestFreelancerEarlyReviewAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingFreelancerRequestId))
        {
            StatusMessage = "Open a Freelancer first.";
            return;
        }

        var apiSource = new CloudApiGovernanceViewDataSource();
        if (!await CanUseEarlyReviewAsync(apiSource, SelectedOrganization, "Freelancer"))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Requesting early review...";
        try
        {
            await apiSource.CreateFreelancerEarlyReviewRequestAsync(_editingFreelancerRequestId!, SelectedOrganization, FreelancerStartApiDate, FreelancerDeactivationApiDate);
            _preferOrganizationScopeForNextRefresh = true;
            ClearFreelancerEditForm();
            await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
            StatusMessage = "Early review requested.";
        }
        catch (WorkspaceToolsApiException ex)
        {
            StatusMessage = FriendlyNotificationError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }

        await RefreshAccountActionCenterSilentlyAsync();
    }

    /// <summary>
    /// Reuses SaveFreelancerAsync unchanged, so it has the same validation, access rules, paths and
    /// messages.
    /// </summary>
    [RelayCommand]
    private async Task SavePmoAsync()
    {
        await SaveFreelancerAsync();
    }

    /// <summary>
    /// Submits a deactivation request for the Freelancer being edited; only
    /// WorkspaceToolsApiException is caught.
    /// </summary>
    [RelayCommand]
    private async Task DeleteFreelancerAsync()
    {
        if (SelectedOrganization is null)
        {
            StatusMessage = "Select an organization first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingFreelancerRequestId))
        {
            StatusMessage = "Open a Freelancer first.";
            return;
        }

        var apiSource = new CloudApiGovernanceViewDataSource();
        IsLoading = true;
        StatusMessage = "Submitting Freelancer deactivation...";
        try
        {
            await apiSource.CreateFreelancerDeactivationRequestAsync(_editingFreelancerRequestId!, SelectedOrganization);
            _preferOrganizationScopeForNextRefresh = true;
            ClearFreelancerEditForm();
            await RefreshOrganizationAuditRequestsAsync(apiSource, SelectedOrganization);
            StatusMessage = "Freelancer deactivation submitted.";
        }
        catch (WorkspaceToolsApiException ex)
        {
            StatusMessage = FriendlyNotificationError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }

        await RefreshAccountActionCenterSilentlyAsync();
    }

    /// <summary>
    /// Loads the full request behind the selected Action Center item into the matching editor.
    /// Pending items are shown as a waiting message instead of an open editor.
    /// </summary>
    [RelayCommand]
    private async Task OpenSelectedAccountActionItemAsync()
    {
        var item = SelectedAccountActionItem;
        if (item is null)
        {
            return;
        }

        var organization = ResolveAccountActionOrganization(item);
        if (organization is null)
        {
            StatusMessage = "Account action not available.";
            return;
        }

        IsLoading = true;
        StatusMessage = "Opening account request...";
        try
        {
            // Setting the organization runs OnSelectedOrganizationChanged before the section key
            // changes, so that handler's section check sees the section that was showing before.
            SelectedOrganization = organization;
            if (item.ActionKind == CloudAccountActionKinds.GenericId)
            {
                SelectedSectionKey = "identities";
                var apiSource = new CloudApiGovernanceViewDataSource();
                // Only this one request is loaded. It is passed to the suggestion builder as the
                // sole update, alongside an empty governance list.
                var selected = await apiSource.LoadGenericIdUpdateAsync(organization, item.RequestId);
                PopulateGenericIdDirectorySuggestions(new CloudGenericIdGovernanceData(Array.Empty<CloudGenericIdGovernance>(), new[] { selected }));
                SelectedGenericId = selected;
                // EditGenericId copies the row into the form and opens the editor. For pending
                // statuses the editor is closed again and the message shows where the action is
                // waiting.
                EditGenericId();
                if (IsPendingActionStatus(item.Status))
                {
                    IsGenericIdEditorOpen = false;
                    StatusMessage = $"Generic ID action is waiting: {DisplayActionLocation(item)}.";
                }
                else
                {
                    StatusMessage = $"Generic ID request opened: {selected.DisplayName}.";
                }
                return;
            }

            // Any kind other than GenericId is treated as a Freelancer request.
            SelectedSectionKey = "freelancers";
            var freelancerSource = new CloudApiGovernanceViewDataSource();
            var selectedFreelancer = await freelancerSource.LoadFreelancerUpdateAsync(organization, item.RequestId);
            PopulateFreelancerDirectorySuggestions(new CloudFreelancerGovernanceData(Array.Empty<CloudFreelancerGovernance>(), new[] { selectedFreelancer }));
            SelectedFreelancer = selectedFreelancer;
            EditFreelancer();
            if (IsPendingActionStatus(item.Status))
            {
                IsFreelancerEditorOpen = false;
                StatusMessage = $"Freelancer action is waiting: {DisplayActionLocation(item)}.";
            }
            else
            {
                StatusMessage = $"Freelancer request opened: {selectedFreelancer.DisplayName}.";
            }
        }
        catch (Exception ex)
        {
            // A load failure is shown as a friendly error and logged, and IsLoading is reset in
            // finally.
            StatusMessage = FormatCloudFriendlyError(ex.Message);
            Debug.WriteLine(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Case-insensitive match against three status values: "pending" and "OPEN" count, while
    /// "Approved" and null do not.
    /// </summary>
    private static bool IsPendingActionStatus(string status)
    {
        return string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Pending Cloud Queue", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Open", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reloads the Action Center, scopes it to the selected organization, applies it to the
    /// identity sections and reselects the item that was selected before. Mentions are loaded last.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAccountActionCenterAsync()
    {
        // Without sign-in the item list is emptied and nothing is loaded; the mentions list is
        // left as it was.
        if (BackendApi.RequiresSignIn)
        {
            StatusMessage = "Sign in to load Action Center.";
            AccountActionItems.Clear();
            return;
        }

        // The selected item's key is saved so the same item can be reselected after the list is
        // rebuilt.
        var previousKey = SelectedAccountActionItem is null
            ? ""
            : AccountActionItemKey(SelectedAccountActionItem);
        IsLoading = true;
        StatusMessage = "Loading Action Center...";
        try
        {
            var apiSource = new CloudApiGovernanceViewDataSource();
            var dashboard = await apiSource.LoadAccountActionCenterAsync(SelectedOrganization);
            // The organization list from this load replaces the _organizationProfiles source.
            // Later lookups, such as the one in OpenSelectedActionCenterMention, then use these
            // profiles.
            _organizationProfiles = () => dashboard.Organizations;
            var scopedDashboard = FilterAccountActionCenterForSelectedOrganization(dashboard);
            ApplyAccountActionCenterToIdentitySections(scopedDashboard);
            // Reselection first tries the rebuilt AccountActionItems by exact key, then the scoped
            // dashboard items through SameAccountActionItem. With no previous key, nothing is
            // selected.
            SelectedAccountActionItem = string.IsNullOrWhiteSpace(previousKey)
                ? null
                : AccountActionItems.FirstOrDefault(item => AccountActionItemKey(item) == previousKey)
                    ?? scopedDashboard.Items.FirstOrDefault(item => SameAccountActionItem(item, previousKey));
            // The count covers only items scoped to the selected organization, not the whole
            // dashboard.
            StatusMessage = $"Action Center ready: {FormatCount(scopedDashboard.Items.Count, "pending action")}.";
            // Mentions load last, so if that load throws, the catch also clears the account items
            // that were just applied.
            await LoadAccountActionCenterMentionsAsync(dashboard.Organizations);
        }
        catch (Exception ex)
        {
            AccountActionItems.Clear();
            ActionCenterMentions.Clear();
            ObserveBackgroundTask(_dashboardViewModel.RefreshAsync());
            StatusMessage = FormatCloudFriendlyError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}

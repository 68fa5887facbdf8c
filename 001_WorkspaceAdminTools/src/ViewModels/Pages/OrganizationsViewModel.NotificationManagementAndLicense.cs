/*
 * Drives the owner-only Notifications and License pages of the organizations screen, and handles
 * section selection for the page. The three notification commands each have two branches: while
 * DemoModeRuntime is active they edit the in-memory demo notification settings and outbox, and
 * otherwise they resolve the selected cloud organization, call _cloudOrganizations and pass the
 * reply to ApplyNotificationDeliveryState, which copies server state into the bound properties.
 * Commands report problems through status strings, while the editor-facing template and recipient
 * methods let exceptions reach their caller. IsNotificationManagementBusy and IsLicenseInquiryBusy
 * keep overlapping calls out. License loading and inquiries go through
 * _organizationLicensingClient after ResolveSelectedCloudOrganizationIdAsync maps the selected
 * profile to a cloud organization id.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using WorkspaceAdminTools.Diagnostics;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.UsersGroups;
using WorkspaceAdminTools.ViewModels.Dialogs;
using WorkspaceAdminTools.ViewModels.Users;
using Avalonia.Controls;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    #region Notification Management

    /// <summary>
    /// CommunityToolkit's RelayCommand turns this into an async command, and the editor reaches the
    /// same body through VerifyNotificationSendAsFromEditorAsync. The demo branch marks the
    /// simulated sender verified and never calls _cloudOrganizations.
    /// </summary>
    [RelayCommand]
    private async Task VerifyNotificationSendAsAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                // Runs first, so if it throws, none of the demo settings below change and only its
                // message is shown as the status.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                DemoModeRuntime.Current.NotificationSettings.SenderVerified = true;
                NotificationGoogleVerified = true;
                NotificationSendAsStatus = "Accepted";
                NotificationManagementStatus = "Simulated sender verified. No Google authorization request was made.";
            }
            catch (Exception ex) { NotificationManagementStatus = ex.Message; }
            // Sits outside the try so CanVerifyNotificationSendAs and CanTestNotificationDelivery
            // are re-read whether or not the demo write succeeded.
            NotifyNotificationCommandState();
            await Task.CompletedTask;
            return;
        }
        // Returns with no status message when there is no cloud service, no selection, or another
        // notification operation is still running; the busy flag is what keeps two calls from
        // overlapping.
        if (_cloudOrganizations is null || SelectedOrganization is null || IsNotificationManagementBusy)
        {
            return;
        }

        try
        {
            IsNotificationManagementBusy = true;
            // A null result is turned into an exception so it reaches the general catch, which
            // shows "Notification sender verification failed. The selected cloud organization
            // could not be resolved."
            var organization = await GetSelectedCloudOrganizationAsync();
            if (organization is null)
            {
                throw new InvalidOperationException("The selected cloud organization could not be resolved.");
            }

            var updated = await _cloudOrganizations.VerifyNotificationSendAsAsync(organization.OrganizationId);
            // The server reply replaces all local notification state, and its last test result
            // doubles as the status line.
            ApplyNotificationDeliveryState(updated);
            NotificationManagementStatus = updated.NotificationLastTestResult;
        }
        catch (CloudAccessDeniedException)
        {
            // Access denials get an Owner-specific message instead of the raw exception text; this
            // catch has to stay ahead of the general one.
            NotificationManagementStatus = "Only an active organization Owner can verify the notification sender.";
        }
        catch (Exception ex)
        {
            NotificationManagementStatus = "Notification sender verification failed. " + ex.Message;
        }
        finally { IsNotificationManagementBusy = false; NotifyNotificationCommandState(); }
    }

    /// <summary>
    /// Sends the current NotificationEmailsEnabled toggle; in demo mode it only writes the flag
    /// into the simulated settings. Turning emails off is reported as leaving audit recording in
    /// place.
    /// </summary>
    [RelayCommand]
    private async Task SaveNotificationEmailPreferenceAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                DemoModeRuntime.Current.NotificationSettings.EmailsEnabled = NotificationEmailsEnabled;
                NotificationManagementStatus = NotificationEmailsEnabled ? "Simulated email notifications enabled." : "Simulated email notifications disabled. Audit events remain available.";
            }
            catch (Exception ex) { NotificationManagementStatus = ex.Message; }
            await Task.CompletedTask;
            return;
        }

        if (_cloudOrganizations is null || SelectedOrganization is null || IsNotificationManagementBusy)
        {
            return;
        }

        // Captured before any await, so the value sent is the one the toggle held when the command
        // started, even if the bound property changes while the request is pending.
        var requestedValue = NotificationEmailsEnabled;

        try
        {
            IsNotificationManagementBusy = true;
            var organization = await GetSelectedCloudOrganizationAsync();
            if (organization is null)
            {
                throw new InvalidOperationException("The selected cloud organization could not be resolved.");
            }

            var updated = await _cloudOrganizations.UpdateNotificationEmailPreferenceAsync(organization.OrganizationId, requestedValue);
            ApplyNotificationDeliveryState(updated);
            // Reads the flag from the server reply rather than requestedValue, so the message
            // describes what was actually stored.
            NotificationManagementStatus = updated.NotificationEmailsEnabled
                ? "Email notifications enabled."
                : "Email notifications disabled. Audit and security events will continue to be recorded.";
        }
        catch (CloudAccessDeniedException)
        {
            NotificationManagementStatus = "Only an active organization Owner can change email notification delivery.";
        }
        catch (Exception ex)
        {
            NotificationManagementStatus = "Unable to update email notification preference: " + ex.Message;
            // After a non-permission failure, the delivery state is reloaded while the busy flag
            // is still set. An access denial skips this reload and leaves the toggle at the
            // requested value.
            await RefreshNotificationDeliveryAsync();
        }
        finally
        {
            // Only the busy flag is cleared here; on success, command-state notifications come
            // from ApplyNotificationDeliveryState.
            IsNotificationManagementBusy = false;
        }
    }

    /// <summary>
    /// The demo branch builds a preview message and puts it in the simulated outbox. The cloud
    /// branch asks the service to run a test and shows the result it returns.
    /// </summary>
    [RelayCommand]
    private async Task TestNotificationDeliveryAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var settings = DemoModeRuntime.Current.NotificationSettings;
                // The checks run in this order, so with emails off and an unverified sender, the
                // emails-off message is the one shown.
                if (!settings.EmailsEnabled)
                {
                    throw new InvalidOperationException("Simulated email notifications are turned off. No email preview was created.");
                }
                if (!settings.SenderVerified)
                {
                    throw new InvalidOperationException("Verify the simulated sender before testing delivery. No email preview was created.");
                }
                // A blank recipient falls back to the demo actor's email; a typed one is trimmed.
                var recipient = string.IsNullOrWhiteSpace(NotificationTestRecipient)
                    ? DemoModeRuntime.ActorEmail
                    : NotificationTestRecipient.Trim();
                // The sender is the configured address, or the sending user when the address is
                // blank.
                var preview = new DemoEmailPreview(
                    DateTimeOffset.Now,
                    string.IsNullOrWhiteSpace(settings.Address) ? settings.SendingUser : settings.Address,
                    recipient,
                    "Workspace Admin Tools test notification (Demo)",
                    $"This safe Demo preview shows the message that would be sent for {SelectedOrganization?.Name}. Direct email replies are not added to WAT comments.",
                    "Simulated delivery succeeded — no real email was sent.");
                // Inserted at index 0 so the outbox lists the newest preview first.
                settings.Outbox.Insert(0, preview);
                NotificationLastTested = preview.CreatedDisplay;
                NotificationLastTestResult = preview.Status;
                NotificationManagementStatus = $"Test notification added to the Demo outbox for {recipient}.";
                RefreshDemoNotificationOutbox();
            }
            catch (Exception ex)
            {
                // In demo mode a failure is also recorded as the last test result, not only in the
                // status line.
                NotificationLastTestResult = ex.Message;
                NotificationManagementStatus = "Notification test failed: " + ex.Message;
            }
            await Task.CompletedTask;
            return;
        }
        if (_cloudOrganizations is null || SelectedOrganization is null || IsNotificationManagementBusy)
        {
            return;
        }

        try
        {
            IsNotificationManagementBusy = true;
            var organization = await GetSelectedCloudOrganizationAsync();
            if (organization is null)
            {
                throw new InvalidOperationException("The selected cloud organization could not be resolved.");
            }

            // Unlike the demo branch, there is no fallback here: a blank recipient is passed to
            // the service as an empty string after Trim.
            var updated = await _cloudOrganizations.TestNotificationDeliveryAsync(organization.OrganizationId, NotificationTestRecipient.Trim());
            ApplyNotificationDeliveryState(updated);
            NotificationManagementStatus = updated.NotificationLastTestResult;
        }
        catch (CloudAccessDeniedException)
        {
            NotificationManagementStatus = "Only an active organization Owner can test notification delivery.";
        }
        catch (Exception ex)
        {
            // Only the status is set on failure; NotificationLastTestResult keeps its previous
            // value.
            NotificationManagementStatus = "Notification test failed: " + ex.Message;
        }
        finally
        {
            IsNotificationManagementBusy = false;
            NotifyNotificationCommandState();
        }
    }

    /// <summary>
    /// Copies a CloudOrganization reply into every bound notification property and derives the
    /// Google status fields from it. Each cloud command and SaveNotificationRecipientsAsync pass
    /// their server reply through here.
    /// </summary>
    private void ApplyNotificationDeliveryState(CloudOrganization organization)
    {
        NotificationEmailsEnabled = organization.NotificationEmailsEnabled;
        NotificationAddress = organization.NotificationAddress;
        NotificationAddressType = organization.NotificationAddressType;
        NotificationBackingGroup = organization.NotificationBackingGroup;
        NotificationProvisioningStatus = organization.NotificationProvisioningStatus;
        NotificationRecipients.Clear();
        foreach (var recipient in (organization.NotificationRecipients ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            NotificationRecipients.Add(recipient);
        }
        // Changing the collection does not raise a change for this computed property, so it is
        // raised by hand.
        OnPropertyChanged(nameof(NotificationRecipientsDisplay));
        NotificationSecurityRecipient = organization.SecurityNotificationEmail;
        NotificationSecurityRecipientEdit = organization.SecurityNotificationEmail;
        NotificationAddressToProvision = string.IsNullOrWhiteSpace(organization.NotificationAddress)
            ? (SelectedOrganization is null ? "" : "workspace-tools-notifications@" + SelectedOrganization.Domain.Trim().TrimStart('@').ToLowerInvariant())
            : organization.NotificationAddress;
        // Counts as verified only when an address exists and the provisioning status equals
        // Verified in any casing. Otherwise the Google status reads Not configured (no address) or
        // the configured-but-unverified text.
        NotificationGoogleVerified = !string.IsNullOrWhiteSpace(organization.NotificationAddress) && string.Equals(organization.NotificationProvisioningStatus, "Verified", StringComparison.OrdinalIgnoreCase);
        NotificationGoogleStatus = NotificationGoogleVerified ? "Verified in Google Workspace" : string.IsNullOrWhiteSpace(organization.NotificationAddress) ? "Not configured" : "Configured in WAT — Google status not verified";
        NotificationSendingUser = organization.NotificationSendingUser;
        NotificationSendAsAddress = organization.NotificationSendAsAddress;
        NotificationSendAsStatus = organization.NotificationSendAsStatus;
        NotificationDeliveryStatus = organization.NotificationDeliveryStatus;
        NotificationLastTestResult = organization.NotificationLastTestResult;
        // The UTC timestamp is shown in local time using the short general date/time pattern, or
        // Never when no test has run.
        NotificationLastTested = organization.NotificationLastTestUtc.HasValue
            ? organization.NotificationLastTestUtc.Value.ToLocalTime().ToString("g")
            : "Never";
        // Fills the test recipient only when it is blank, so a value the user typed survives a
        // refresh.
        if (string.IsNullOrWhiteSpace(NotificationTestRecipient))
        {
            NotificationTestRecipient = organization.SecurityNotificationEmail;
        }
        // Both notifications come last because the Can* and *Display properties are computed from
        // the fields set above.
        NotifyNotificationCommandState();
        NotifyNotificationDisplayState();
    }

    /// <summary>
    /// Gives the notification editor the current selection; it always mirrors SelectedOrganization.
    /// </summary>
    public WorkspaceAdminTools.Models.Organizations.OrganizationProfile? NotificationEditorOrganization => SelectedOrganization;

    /// <summary>
    /// This and the *FromEditor methods below let the separate editor call the command bodies
    /// directly, so those calls keep the same silent guards and status-string reporting.
    /// </summary>
    public async Task RefreshNotificationEditorAsync()
    {
        await RefreshNotificationDeliveryAsync();
    }


    /// <summary>
    /// Command wrapper so the UI can bind directly to RefreshNotificationGoogleStatusAsync.
    /// </summary>
    [RelayCommand]
    private async Task RefreshNotificationGoogleStatusFromUiAsync()
    {
        await RefreshNotificationGoogleStatusAsync();
    }

    public async Task ConfigureNotificationAddressFromEditorAsync()
    {
        await ConfigureNotificationAddressAsync();
    }

    public async Task SaveNotificationSendAsFromEditorAsync()
    {
        await SaveNotificationSendAsAsync();
    }

    public async Task VerifyNotificationSendAsFromEditorAsync()
    {
        await VerifyNotificationSendAsAsync();
    }

    public async Task TestNotificationDeliveryFromEditorAsync()
    {
        await TestNotificationDeliveryAsync();
    }

    /// <summary>
    /// The template methods throw InvalidOperationException instead of writing a status string, so
    /// the editor must catch it. An organization that cannot be resolved also throws rather than
    /// yielding an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CloudNotificationTemplate>> GetNotificationTemplatesForEditorAsync()
    {
        if (_cloudOrganizations is null)
        {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }

        var organization = await GetSelectedCloudOrganizationAsync()
            ?? throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        return await _cloudOrganizations.GetNotificationTemplatesAsync(organization.OrganizationId);
    }

    public async Task<CloudNotificationTemplate> SaveNotificationTemplateFromEditorAsync(
        string templateKey,
        string subject,
        string body)
    {
        if (_cloudOrganizations is null)
        {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var organization = await GetSelectedCloudOrganizationAsync()
            ?? throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        // Returns the service's reply to the caller unchanged.
        return await _cloudOrganizations.UpdateNotificationTemplateAsync(
            organization.OrganizationId,
            templateKey,
            subject,
            body);
    }

    /// <summary>
    /// Passes the editor's subject and body along with the key, not only the key.
    /// </summary>
    public async Task<CloudNotificationTemplateTestResult> TestNotificationTemplateFromEditorAsync(
        string templateKey,
        string subject,
        string body)
    {
        if (_cloudOrganizations is null)
        {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var organization = await GetSelectedCloudOrganizationAsync()
            ?? throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        return await _cloudOrganizations.TestNotificationTemplateAsync(
            organization.OrganizationId,
            templateKey,
            subject,
            body);
    }

    /// <summary>
    /// Returns no template, so the caller gets no updated content from this call.
    /// </summary>
    public async Task ResetNotificationTemplateFromEditorAsync(string templateKey)
    {
        if (_cloudOrganizations is null)
        {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var organization = await GetSelectedCloudOrganizationAsync()
            ?? throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        await _cloudOrganizations.ResetNotificationTemplateAsync(organization.OrganizationId, templateKey);
    }

    /// <summary>
    /// Replaces the recipient list and keeps the existing address, address type, backing group and
    /// provisioning status as they are. Exceptions propagate to the caller, and no busy flag is
    /// set.
    /// </summary>
    public async Task SaveNotificationRecipientsAsync(IEnumerable<string> recipients)
    {
        if (_cloudOrganizations is null || SelectedOrganization is null)
        {
            return;
        }

        var normalized = recipients
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty or all-blank list is rejected before any service call.
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("Add at least one notification recipient.");
        }

        var organization = await GetSelectedCloudOrganizationAsync()
            ?? throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        // The check reads the address on the resolved cloud organization, not the local fields, so
        // recipients can be saved only after an address exists there.
        if (string.IsNullOrWhiteSpace(organization.NotificationAddress))
        {
            throw new InvalidOperationException("Configure the notification Group or alias first.");
        }

        var updated = await _cloudOrganizations.UpdateNotificationConfigurationAsync(
            organization.OrganizationId,
            organization.NotificationAddress,
            organization.NotificationAddressType,
            organization.NotificationBackingGroup,
            normalized[0],
            organization.NotificationProvisioningStatus,
            normalized);
        ApplyNotificationDeliveryState(updated);
        // After the reply is applied, the local normalized list overwrites the recipients and
        // security recipient that ApplyNotificationDeliveryState set, so the UI shows exactly what
        // was sent.
        NotificationRecipients.Clear();
        foreach (var recipient in normalized)
        {
            NotificationRecipients.Add(recipient);
        }
        NotificationSecurityRecipient = normalized[0];
        NotificationSecurityRecipientEdit = normalized[0];
        NotifyNotificationDisplayState();
        OnPropertyChanged(nameof(NotificationRecipientsDisplay));
    }

    /// <summary>
    /// Raises change events for the computed *Display properties; call it after the fields they are
    /// built from have changed.
    /// </summary>
    private void NotifyNotificationDisplayState()
    {
        OnPropertyChanged(nameof(NotificationAddressDisplay));
        OnPropertyChanged(nameof(NotificationSecurityRecipientDisplay));
        OnPropertyChanged(nameof(NotificationSendingUserDisplay));
        OnPropertyChanged(nameof(NotificationSendAsDisplay));
        OnPropertyChanged(nameof(NotificationAddressTypeDisplay));
        OnPropertyChanged(nameof(NotificationGoogleStatusDisplay));
    }
    /// <summary>
    /// Raises change events for CanVerifyNotificationSendAs and CanTestNotificationDelivery so
    /// anything bound to them reads them again.
    /// </summary>
    private void NotifyNotificationCommandState()
    {
        OnPropertyChanged(nameof(CanVerifyNotificationSendAs));
        OnPropertyChanged(nameof(CanTestNotificationDelivery));
    }

    #endregion

    #region License and Support

    /// <summary>
    /// The view sets this to open the inquiry dialog. While it is null, OpenLicenseInquiry prepares
    /// the fields but shows nothing.
    /// </summary>
    public Func<Task>? ShowLicenseInquiryDialogAsync { get; set; }

    /// <summary>
    /// Section tests compare CurrentSection ordinally, so casing must match exactly; "license"
    /// would match none of them, and the title would fall back to Organization.
    /// </summary>
    public bool IsOrganizationSection => string.Equals(CurrentSection, "Organization", StringComparison.Ordinal);

    public bool IsOrganizationalUnitsSection => string.Equals(CurrentSection, "OrganizationalUnits", StringComparison.Ordinal);
    public bool IsAccountActionCenterSection => string.Equals(CurrentSection, "AccountActionCenter", StringComparison.Ordinal);
    public bool IsGenericIdsSection => string.Equals(CurrentSection, "GenericIds", StringComparison.Ordinal);
    public bool IsFreelancersSection => string.Equals(CurrentSection, "Freelancers", StringComparison.Ordinal);
    /// <summary>
    /// Hidden in Action Center, Generic IDs, Freelancers and License, and shown in every other
    /// section.
    /// </summary>
    public bool CanShowSensitiveUsersButton => !IsAccountActionCenterSection && !IsGenericIdsSection && !IsFreelancersSection && !IsLicenseSection;

    public bool IsConnectionTestSection => string.Equals(CurrentSection, "ConnectionTest", StringComparison.Ordinal);

    public bool IsNotificationsSection => string.Equals(CurrentSection, "Notifications", StringComparison.Ordinal);

    public bool IsLicenseSection => string.Equals(CurrentSection, "License", StringComparison.Ordinal);

    /// <summary>
    /// Owner-only sections need a selection and a true result from _isCloudOwner for it.
    /// SelectSection and the license and notification loaders all check this.
    /// </summary>
    public bool CanAccessOwnerOrganizationSections =>
        SelectedOrganization is not null &&
        _isCloudOwner(SelectedOrganization);

    /// <summary>
    /// Any unlisted or null section, including Organization itself, gets the Organization title and
    /// subtitle.
    /// </summary>
    public string SectionTitle =>
        CurrentSection switch
        {
            "OrganizationalUnits" => "Management Groups",
            "AccountActionCenter" => "Action Center",
            "GenericIds" => "Generic IDs",
            "Freelancers" => "Freelancers",
            "ConnectionTest" => "Connection Test",
            "Notifications" => "Notifications",
            "License" => "License",
            _ => "Organization"
        };

    public string SectionSubtitle =>
        CurrentSection switch
        {
            "OrganizationalUnits" => "Define WAT Management Groups independently from Google OUs for ownership, lifecycle routing, and reporting.",
            "AccountActionCenter" => "Review lifecycle items that require administrative attention.",
            "GenericIds" => "Track shared/generic accounts, required purpose and owner, validation cadence, and optional shutdown dates.",
            "Freelancers" => "Track freelancer ownership, assigned PM, PMO oversight, Management Group, and expected deactivation dates.",
            "ConnectionTest" => "Connection status, connector capability checks, and diagnostics.",
            "Notifications" => "Owner-only notification delivery, Send-As, recipients, and templates.",
            "License" => "Owner-only license details, assigned add-ons, available add-ons, and inquiries.",
            _ => "Organization profile, connector assignment, enabled status, and configuration."
        };

    /// <summary>
    /// Loads data only for the three governance sections; for any other section it just toggles the
    /// loading flag. A call made while a load is running returns at once.
    /// </summary>
    public async Task LoadCurrentGovernanceSectionAsync()
    {
        if (IsGovernanceSectionLoading) return;
        try
        {
            IsGovernanceSectionLoading = true;
            // Generic IDs and Freelancers load Management Groups first and then their own list,
            // one after the other.
            if (IsOrganizationalUnitsSection) { GovernanceLoadingText = "Loading Management Groups..."; await RefreshOrganizationalUnitsAsync(); }
            else if (IsGenericIdsSection) { GovernanceLoadingText = "Loading Generic IDs..."; await RefreshOrganizationalUnitsAsync(); await RefreshGenericIdsAsync(); }
            else if (IsFreelancersSection) { GovernanceLoadingText = "Loading Freelancers..."; await RefreshOrganizationalUnitsAsync(); await RefreshFreelancersAsync(); }
        }
        finally { IsGovernanceSectionLoading = false; GovernanceLoadingText = ""; }
    }

    /// <summary>
    /// Notifications and License fall back to Organization for non-owners, returning before any
    /// load starts.
    /// </summary>
    public void SelectSection(string section)
    {
        if ((string.Equals(section, "Notifications", StringComparison.Ordinal)
            || string.Equals(section, "License", StringComparison.Ordinal))
            && !CanAccessOwnerOrganizationSections)
        {
            CurrentSection = "Organization";
            return;
        }

        CurrentSection = section;

        // These loads start without being awaited, so SelectSection returns before they finish.
        // Notifications is not loaded here; RefreshNotificationsSectionAsync does that.
        if (IsConnectionTestSection && SelectedOrganization is not null)
        {
            _ = TestOrganizationAsync(SelectedOrganization);
        }

        if (IsAccountActionCenterSection)
        {
            _ = RefreshAccountActionCenterAsync();
        }

        if (IsLicenseSection)
        {
            _ = RefreshLicenseSectionAsync();
        }
    }

    /// <summary>
    /// Does nothing unless the Notifications section is showing. With no selection it first runs
    /// RefreshAsync, then checks the selection and ownership again before loading delivery state.
    /// </summary>
    public async Task RefreshNotificationsSectionAsync()
    {
        if (!IsNotificationsSection)
        {
            return;
        }

        if (SelectedOrganization is null)
        {
            await RefreshAsync();
        }

        if (SelectedOrganization is null || !CanAccessOwnerOrganizationSections)
        {
            return;
        }

        await RefreshNotificationDeliveryAsync();
    }

    /// <summary>
    /// Each license display is empty until an entitlement is set, except the status, which reads
    /// Not loaded.
    /// </summary>
    public string LicenseStatusDisplay =>
        SelectedLicenseEntitlement is null
            ? "Not loaded"
            : $"{SelectedLicenseEntitlement.ProductName} | {SelectedLicenseEntitlement.PlanName} | {SelectedLicenseEntitlement.Status}";

    public string LicenseTermDisplay =>
        SelectedLicenseEntitlement is null
            ? ""
            : $"Starts: {FormatDate(SelectedLicenseEntitlement.StartsUtc)}   Expires: {FormatDate(SelectedLicenseEntitlement.ExpiresUtc)}";

    public string LicenseSeatDisplay =>
        SelectedLicenseEntitlement is null
            ? ""
            : $"Assignment: {SelectedLicenseEntitlement.AssignmentModel}   Seats: {LicenseSeatCountDisplay}";

    /// <summary>
    /// A seat count of 0 means Unlimited. Other counts use the current culture's digit grouping, so
    /// 1500 shows as 1,500 under an English culture.
    /// </summary>
    public string LicenseSeatCountDisplay =>
        SelectedLicenseEntitlement is null
            ? ""
            : SelectedLicenseEntitlement.SeatCount == 0
                ? "Unlimited"
                : SelectedLicenseEntitlement.SeatCount.ToString("N0");

    /// <summary>
    /// Public and also a command; SelectSection starts it when License is chosen. When access or
    /// the licensing client is missing, and on any failure, the entitlement and add-on list are
    /// cleared so no earlier data remains.
    /// </summary>
    [RelayCommand]
    public async Task RefreshLicenseSectionAsync()
    {
        if (!CanAccessOwnerOrganizationSections || SelectedOrganization is null || _organizationLicensingClient is null)
        {
            SelectedLicenseEntitlement = null;
            AvailableLicenseAddOns.Clear();
            LicenseSectionStatus = "License details are available only to organization Owners.";
            return;
        }

        try
        {
            IsLicenseSectionBusy = true;
            LicenseSectionStatus = "Loading license details...";
            // Resolves without awaiting anything and throws when no mapping exists; that message
            // lands in the catch below.
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            var entitlement = await _organizationLicensingClient.GetOrganizationEntitlementAsync(organizationId);
            SelectedLicenseEntitlement = entitlement;
            // Cleared and refilled rather than replaced, so bindings keep the same collection
            // instance.
            AvailableLicenseAddOns.Clear();
            foreach (var addOn in entitlement.AvailableAddOns)
            {
                AvailableLicenseAddOns.Add(addOn);
            }

            LicenseSectionStatus = "License details are current.";
        }
        catch (Exception ex)
        {
            SelectedLicenseEntitlement = null;
            AvailableLicenseAddOns.Clear();
            LicenseSectionStatus = "License details could not be loaded: " + ex.Message;
        }
        finally
        {
            IsLicenseSectionBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenLicenseInquiry(string? inquiryContext)
    {
        if (!CanAccessOwnerOrganizationSections || SelectedOrganization is null)
        {
            return;
        }

        LicenseInquiryType = string.IsNullOrWhiteSpace(inquiryContext)
            ? "License question"
            : inquiryContext.StartsWith("Add-on:", StringComparison.Ordinal)
                ? "Add-on"
                : inquiryContext;
        LicenseInquiryDescription = string.IsNullOrWhiteSpace(inquiryContext)
            ? ""
            : inquiryContext.StartsWith("Add-on:", StringComparison.Ordinal)
                ? $"I would like information about {inquiryContext[7..].Trim()}."
                : "";
        // The previous status is cleared, but the contact email is left as it was.
        LicenseInquiryStatus = "";
        if (ShowLicenseInquiryDialogAsync is not null)
        {
            await ShowLicenseInquiryDialogAsync();
        }
    }

    [RelayCommand]
    private async Task SubmitLicenseInquiry()
    {
        if (IsLicenseInquiryBusy || !CanAccessOwnerOrganizationSections || SelectedOrganization is null || _organizationLicensingClient is null)
        {
            return;
        }

        // The email check only requires a non-blank value containing @, and the description must
        // be non-blank. Either failure sets a status and returns without sending a request.
        if (string.IsNullOrWhiteSpace(LicenseInquiryEmail) || !LicenseInquiryEmail.Contains('@', StringComparison.Ordinal))
        {
            LicenseInquiryStatus = "Enter a valid contact email.";
            return;
        }

        if (string.IsNullOrWhiteSpace(LicenseInquiryDescription))
        {
            LicenseInquiryStatus = "Enter a description.";
            return;
        }

        try
        {
            IsLicenseInquiryBusy = true;
            LicenseInquiryStatus = "Submitting license inquiry...";
            var organizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            // Email, type and description are trimmed before sending.
            await _organizationLicensingClient.SubmitLicenseInquiryAsync(
                organizationId,
                LicenseInquiryEmail.Trim(),
                LicenseInquiryType.Trim(),
                LicenseInquiryDescription.Trim(),
                CancellationToken.None);
            LicenseInquiryStatus = "License inquiry submitted. License inquiries are normally answered within 12 hours.";
        }
        catch (Exception ex)
        {
            LicenseInquiryStatus = "License inquiry could not be submitted: " + ex.Message;
        }
        finally
        {
            IsLicenseInquiryBusy = false;
        }
    }

    /// <summary>
    /// Awaits nothing: it validates and wraps the id in a completed task. Each failure throws
    /// InvalidOperationException with a user-readable message for the caller's catch.
    /// </summary>
    private Task<string> ResolveSelectedCloudOrganizationIdAsync(CancellationToken cancellationToken)
    {
        if (SelectedOrganization is null)
        {
            throw new InvalidOperationException("Select an organization first.");
        }
        if (_organizationLicensingClient is null)
        {
            throw new InvalidOperationException("Cloud organization services are unavailable.");
        }
        var organizationId = _organizationContext.ResolveCloudOrganizationId(SelectedOrganization);
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            throw new InvalidOperationException("WAT does not currently have a cloud organization mapping for " + SelectedOrganization.DisplayName + ".");
        }
        return Task.FromResult(organizationId);
    }

    /// <summary>
    /// A null date reads No expiration; any other date is converted to local time and shown as a
    /// long date.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        return value is null ? "No expiration" : value.Value.ToLocalTime().ToString("D");
    }

    /// <summary>
    /// CommunityToolkit generates public observable properties, such as
    /// SelectedGenericIdEmailSuggestion, from these fields.
    /// </summary>
    [ObservableProperty] private string selectedGenericIdEmailSuggestion = "";
    [ObservableProperty] private string selectedGenericIdDisplayNameSuggestion = "";

    [ObservableProperty] private string selectedFreelancerEmailSuggestion = "";
    #endregion
}

/*
 * Manages one organization's notification delivery: sender verification, the email on/off switch,
 * test sends, templates and recipients. It also picks which page section is shown and builds the
 * license text. Each notification command either changes the in-memory demo settings or calls
 * _cloudOrganizations for the resolved cloud organization. Cloud results pass through
 * ApplyNotificationDeliveryState, which copies them into bound properties and raises change
 * notifications. Most async members start with BeginOrganizationViewOperation, await through that
 * scope, and ignore StaleOrganizationViewException. IsNotificationManagementBusy stops the three
 * notification commands from overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// In demo mode this marks the simulated sender as verified. Otherwise it asks the cloud
    /// service to verify Send-As for the resolved organization and applies the organization it
    /// returns. [RelayCommand] generates VerifyNotificationSendAsCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task VerifyNotificationSendAsAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            try
            {
                // If demo writes are refused this throws, so none of the assignments below run and
                // the exception message becomes the status.
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                DemoModeRuntime.Current.NotificationSettings.SenderVerified = true;
                NotificationGoogleVerified = true;
                NotificationSendAsStatus = "Accepted";
                NotificationManagementStatus = "Simulated sender verified. No Google authorization request was made.";
            }
            catch (Exception ex) { NotificationManagementStatus = ex.Message; }
            // Runs on success and on failure, so the CanVerifyNotificationSendAs and
            // CanTestNotificationDelivery bindings are re-read either way.
            NotifyNotificationCommandState();
            await Task.CompletedTask;
            return;
        }
        // Stale-view exceptions from ThrowIfStale or orgScope.Await are kept out of the inner
        // catch filters. They reach the outer catch, which drops them and leaves status and busy
        // flag unchanged.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        // Returns silently with no status message when the service is missing, nothing is
        // selected, or another notification operation is running.
        if (_cloudOrganizations is null || SelectedOrganization is null || IsNotificationManagementBusy)
{
return;
}

        try
        {
            // Set before the first await, so a second click during the round trip sees the flag
            // and returns at the guard above.
            IsNotificationManagementBusy = true;
            var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync());
            // A null result means the selected profile has no matching cloud organization.
            // Throwing sends this case to the generic catch below, which turns it into a status
            // message.
            if (cloud is null)
            {
                throw new InvalidOperationException("The selected cloud organization could not be resolved.");
            }

            var updated = await orgScope.Await(_cloudOrganizations.VerifyNotificationSendAsAsync(
                cloud.OrganizationId));
            // The returned organization is applied before its NotificationLastTestResult is shown,
            // so status and fields come from the same server state.
            ApplyNotificationDeliveryState(updated);
            NotificationManagementStatus = updated.NotificationLastTestResult;
        }
        catch (CloudAccessDeniedException accessDenied) when (!(accessDenied is StaleOrganizationViewException))
        {
            NotificationManagementStatus = "Only an active organization Owner can verify the notification sender.";
        }
        catch (Exception exception) when (!(exception is StaleOrganizationViewException))
        {
            NotificationManagementStatus = $"Notification sender verification failed. {exception.Message}";
        }
        finally
        {
            // When the view has gone stale, the busy flag and command state are not touched here.
            if (orgScope.IsCurrent)
            {
            IsNotificationManagementBusy = false;
            NotifyNotificationCommandState();
}
        }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Sends the current value of the NotificationEmailsEnabled toggle to the service. The demo
    /// branch stores it in the simulated settings instead.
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

        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations == null) {
            return;
        }

        if (SelectedOrganization == null) {
            return;
        }

        if (IsNotificationManagementBusy) {
            return;
        }

        // Read before any await, so the value sent is the one at the moment of the click even if
        // the toggle changes during the call.
        var requestedValue = NotificationEmailsEnabled;

        try
        {
            IsNotificationManagementBusy = true;

            var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync()
);
            if (cloud == null) {
                throw new InvalidOperationException("The selected cloud organization could not be resolved.");
            }

            var updated = await orgScope.Await(_cloudOrganizations.UpdateNotificationEmailPreferenceAsync(
                cloud.OrganizationId,
                requestedValue));

            ApplyNotificationDeliveryState(updated);
            // The message follows the server's returned value, not requestedValue, so it describes
            // what was actually stored.
            NotificationManagementStatus = updated.NotificationEmailsEnabled
                ? "Email notifications enabled."
                : "Email notifications disabled. Audit and security events will continue to be recorded.";
        }
        catch (CloudAccessDeniedException accessDenied) when (!(accessDenied is StaleOrganizationViewException))
        {
            NotificationManagementStatus = "Only an active organization Owner can change email notification delivery.";
        }
        catch (Exception exception) when (!(exception is StaleOrganizationViewException))
        {
            NotificationManagementStatus = "Unable to update email notification preference: " + exception.Message;
            // After a failure, RefreshNotificationDeliveryAsync runs while
            // IsNotificationManagementBusy is still true, because the finally block runs only
            // after this await. The refresh also goes through the scope, so a view change here
            // ends at the outer catch.
            await orgScope.Await(RefreshNotificationDeliveryAsync());
        }
        finally
        {
            // Only clears the busy flag. The command-state notification on success comes from
            // ApplyNotificationDeliveryState.
            if (orgScope.IsCurrent)
            {
            IsNotificationManagementBusy = false;
}
        }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Demo mode needs emails enabled, then a verified sender, checked in that order. It then adds
    /// a preview message to the simulated outbox. The cloud path sends the trimmed test recipient
    /// to the service.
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
                if (!settings.EmailsEnabled)
                {
                    throw new InvalidOperationException("Simulated email notifications are turned off. No email preview was created.");
                }
                if (!settings.SenderVerified)
                {
                    throw new InvalidOperationException("Verify the simulated sender before testing delivery. No email preview was created.");
                }
                // A blank recipient falls back to the demo actor's email; otherwise the typed
                // value is used, trimmed.
                var recipient = string.IsNullOrWhiteSpace(NotificationTestRecipient)
                    ? DemoModeRuntime.ActorEmail
                    : NotificationTestRecipient.Trim();
                var preview = new DemoEmailPreview(
                    DateTimeOffset.Now,
                    string.IsNullOrWhiteSpace(settings.Address) ? settings.SendingUser : settings.Address,
                    recipient,
                    "Workspace Admin Tools test notification (Demo)",
                    $"This safe Demo preview shows the message that would be sent for {SelectedOrganization?.Name}. Direct email replies are not added to WAT comments.",
                    "Simulated delivery succeeded — no real email was sent.");
                // Inserting at index 0 keeps the outbox newest-first.
                settings.Outbox.Insert(0, preview);
                NotificationLastTested = preview.CreatedDisplay;
                NotificationLastTestResult = preview.Status;
                NotificationManagementStatus = $"Test notification added to the Demo outbox for {recipient}.";
                // Refreshes the outbox the page shows from the settings that were just changed.
                RefreshDemoNotificationOutbox();
            }
            catch (Exception ex)
            {
                // The failure text goes into both the last-test result and the status line, so the
                // test summary also shows why nothing was sent.
                NotificationLastTestResult = ex.Message;
                NotificationManagementStatus = "Notification test failed: " + ex.Message;
            }
            await Task.CompletedTask;
            return;
        }
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations is null || SelectedOrganization is null || IsNotificationManagementBusy)
{
return;
}

        try
        {
            IsNotificationManagementBusy = true;
            var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync());
            if (cloud is null)
            {
                throw new InvalidOperationException("The selected cloud organization could not be resolved.");
            }

            var updated = await orgScope.Await(_cloudOrganizations.TestNotificationDeliveryAsync(
                cloud.OrganizationId,
                NotificationTestRecipient.Trim()));
            // As with verification, the returned state is applied first and the server's last test
            // result becomes the status.
            ApplyNotificationDeliveryState(updated);
            NotificationManagementStatus = updated.NotificationLastTestResult;
        }
        catch (CloudAccessDeniedException accessDenied) when (!(accessDenied is StaleOrganizationViewException))
        {
            NotificationManagementStatus = "Only an active organization Owner can test notification delivery.";
        }
        catch (Exception exception) when (!(exception is StaleOrganizationViewException))
        {
            NotificationManagementStatus = $"Notification test failed: {exception.Message}";
        }
        finally
        {
            if (orgScope.IsCurrent)
            {
            IsNotificationManagementBusy = false;
            NotifyNotificationCommandState();
}
        }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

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

        // NotificationRecipientsDisplay is computed from the collection, so it is raised by hand
        // after the refill.
        OnPropertyChanged(nameof(NotificationRecipientsDisplay));
        NotificationSecurityRecipient = organization.SecurityNotificationEmail;
        NotificationSecurityRecipientEdit = organization.SecurityNotificationEmail;
        NotificationAddressToProvision = string.IsNullOrWhiteSpace(organization.NotificationAddress)
            ? (SelectedOrganization is null
                ? string.Empty
                : "workspace-tools-notifications@" + SelectedOrganization.Domain.Trim().TrimStart('@').ToLowerInvariant())
            : organization.NotificationAddress;
        // Counts as verified only when an address exists and the provisioning status is
        // "Verified", ignoring case. The status text then picks one of three cases: verified, no
        // address, or address without Google confirmation.
        NotificationGoogleVerified = !string.IsNullOrWhiteSpace(organization.NotificationAddress)
            && string.Equals(organization.NotificationProvisioningStatus, "Verified", StringComparison.OrdinalIgnoreCase);
        NotificationGoogleStatus = NotificationGoogleVerified
            ? "Verified in Google Workspace"
            : (string.IsNullOrWhiteSpace(organization.NotificationAddress) ? "Not configured" : "Configured in WAT — Google status not verified");
        NotificationSendingUser = organization.NotificationSendingUser;
        NotificationSendAsAddress = organization.NotificationSendAsAddress;
        NotificationSendAsStatus = organization.NotificationSendAsStatus;
        NotificationDeliveryStatus = organization.NotificationDeliveryStatus;
        NotificationLastTestResult = organization.NotificationLastTestResult;
        // Null means never tested. Otherwise the time is converted to local and shown with the
        // culture's general short date-time pattern ("g").
        NotificationLastTested = organization.NotificationLastTestUtc?.ToLocalTime().ToString("g") ?? "Never";
        // Only a blank test recipient is filled from the security email, so a recipient the user
        // typed survives each refresh.
        if (string.IsNullOrWhiteSpace(NotificationTestRecipient))
        {
            NotificationTestRecipient = organization.SecurityNotificationEmail;
        }

        NotifyNotificationCommandState();
        NotifyNotificationDisplayState();
    }

    public OrganizationProfile? NotificationEditorOrganization => SelectedOrganization;

    /// <summary>
    /// These public wrappers let the notification editor call the private commands and refreshes
    /// directly. Each opens its own view scope and ignores stale-view exceptions, so the caller
    /// sees normal completion when the organization view changed.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshNotificationEditorAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        await orgScope.Await(RefreshNotificationDeliveryAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    [RelayCommand]
    private async Task RefreshNotificationGoogleStatusFromUiAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        await orgScope.Await(RefreshNotificationGoogleStatusAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    public async System.Threading.Tasks.Task ConfigureNotificationAddressFromEditorAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        await orgScope.Await(ConfigureNotificationAddressAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    public async System.Threading.Tasks.Task SaveNotificationSendAsFromEditorAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        await orgScope.Await(SaveNotificationSendAsAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    public async System.Threading.Tasks.Task VerifyNotificationSendAsFromEditorAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        await orgScope.Await(VerifyNotificationSendAsAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    public async System.Threading.Tasks.Task TestNotificationDeliveryFromEditorAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        await orgScope.Await(TestNotificationDeliveryAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Unlike the commands, the template members throw InvalidOperationException when the service
    /// is missing or the organization cannot be resolved, so the editor must handle errors. A null
    /// return means the view went stale.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<CloudNotificationTemplate>?> GetNotificationTemplatesForEditorAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations == null) {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync()
        );
        if (cloud == null) {
            throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        }
        return await orgScope.Await(_cloudOrganizations.GetNotificationTemplatesAsync(cloud.OrganizationId));
        }
        catch (StaleOrganizationViewException)
        {
        return null;
        }
    }

    /// <summary>
    /// Passes the key, subject and body straight to the service and returns the saved template it
    /// reports.
    /// </summary>
    public async System.Threading.Tasks.Task<CloudNotificationTemplate?> SaveNotificationTemplateFromEditorAsync(string templateKey, string subject, string body)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations == null) {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync()
        );
        if (cloud == null) {
            throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        }
        return await orgScope.Await(_cloudOrganizations.UpdateNotificationTemplateAsync(cloud.OrganizationId, templateKey, subject, body));
        }
        catch (StaleOrganizationViewException)
        {
        return null;
        }
    }

    /// <summary>
    /// Sends the given subject and body to the service's template test and returns its result, or
    /// null when the view went stale.
    /// </summary>
    public async System.Threading.Tasks.Task<CloudNotificationTemplateTestResult?> TestNotificationTemplateFromEditorAsync(string templateKey, string subject, string body)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations == null) {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync()
        );
        if (cloud == null) {
            throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        }
        return await orgScope.Await(_cloudOrganizations.TestNotificationTemplateAsync(cloud.OrganizationId, templateKey, subject, body));
        }
        catch (StaleOrganizationViewException)
        {
        return null;
        }
    }

    /// <summary>
    /// Only calls the service. No local notification state is updated here, so the editor must
    /// reload templates itself if it needs the default text.
    /// </summary>
    public async System.Threading.Tasks.Task ResetNotificationTemplateFromEditorAsync(string templateKey)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations == null) {
            throw new InvalidOperationException("Cloud organization service is unavailable.");
        }
        var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync()
        );
        if (cloud == null) {
            throw new InvalidOperationException("The selected cloud organization could not be resolved.");
        }
        await orgScope.Await(_cloudOrganizations.ResetNotificationTemplateAsync(cloud.OrganizationId, templateKey));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    public async System.Threading.Tasks.Task SaveNotificationRecipientsAsync(System.Collections.Generic.IEnumerable<string> recipients)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (_cloudOrganizations == null || SelectedOrganization is null)
        {
            return;
        }

        var normalized = recipients.Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalized.Length == 0)
{
throw new InvalidOperationException("Add at least one notification recipient.");
}

        var cloud = await orgScope.Await(GetSelectedCloudOrganizationAsync());
        if (cloud == null)
{
throw new InvalidOperationException("The selected cloud organization could not be resolved.");
}

        // Recipients can only be saved once a notification Group or alias address exists on the
        // cloud organization.
        if (string.IsNullOrWhiteSpace(cloud.NotificationAddress))
{
throw new InvalidOperationException("Configure the notification Group or alias first.");
}

        var updated = await orgScope.Await(_cloudOrganizations.UpdateNotificationConfigurationAsync(
            cloud.OrganizationId,
            cloud.NotificationAddress,
            cloud.NotificationAddressType,
            cloud.NotificationBackingGroup,
            normalized[0],
            cloud.NotificationProvisioningStatus,
            normalized));

        // After applying the server state, recipients and security recipient are overwritten with
        // the normalized list, so the page shows exactly what was submitted. Non-stale exceptions
        // here propagate to the caller.
        ApplyNotificationDeliveryState(updated);
        NotificationRecipients.Clear();
        foreach (var entry in normalized)
{
NotificationRecipients.Add(entry);
}

        NotificationSecurityRecipient = normalized[0];
        NotificationSecurityRecipientEdit = normalized[0];
        NotifyNotificationDisplayState();
        OnPropertyChanged(nameof(NotificationRecipientsDisplay));
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Raises change notifications for the computed display strings, which have no notifications of
    /// their own.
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
    /// Lets bindings re-read whether the verify and test commands are currently allowed.
    /// </summary>
    private void NotifyNotificationCommandState()
    {
        OnPropertyChanged(nameof(CanVerifyNotificationSendAs));
        OnPropertyChanged(nameof(CanTestNotificationDelivery));
    }

    /// <summary>
    /// Section flags compare CurrentSection ordinally, so case matters: "notifications" matches
    /// none of them.
    /// </summary>
    public bool IsOrganizationSection => string.Equals(CurrentSection, "Organization", StringComparison.Ordinal);
    public bool IsOrganizationalUnitsSection => string.Equals(CurrentSection, "OrganizationalUnits", StringComparison.Ordinal);
    public bool IsAccountActionCenterSection => string.Equals(CurrentSection, "AccountActionCenter", StringComparison.Ordinal);
    public bool IsCoreIntegrationSection => string.Equals(CurrentSection, "CoreIntegration", StringComparison.Ordinal);
    public bool IsCoreAutomationSection => string.Equals(CurrentSection, "CoreAutomation", StringComparison.Ordinal);
    public bool IsGenericIdsSection => string.Equals(CurrentSection, "GenericIds", StringComparison.Ordinal);
    public bool IsFreelancersSection => string.Equals(CurrentSection, "Freelancers", StringComparison.Ordinal);
    /// <summary>
    /// The sensitive-users button is hidden in the Action Center, Generic IDs, Freelancers and
    /// License sections.
    /// </summary>
    public bool CanShowSensitiveUsersButton => !IsAccountActionCenterSection && !IsGenericIdsSection && !IsFreelancersSection && !IsLicenseSection;
    public bool IsConnectionTestSection => string.Equals(CurrentSection, "ConnectionTest", StringComparison.Ordinal);
    public bool IsNotificationsSection => string.Equals(CurrentSection, "Notifications", StringComparison.Ordinal);
    public bool IsLicenseSection => string.Equals(CurrentSection, "License", StringComparison.Ordinal);
    /// <summary>
    /// True when the current membership is marked Owner, or when _isCloudOwner reports ownership
    /// for the selected organization.
    /// </summary>
    public bool CanAccessOwnerOrganizationSections =>
        IsCurrentMembershipOwner ||
        (SelectedOrganization is not null && _isCloudOwner(SelectedOrganization));

    /// <summary>
    /// [ObservableProperty] generates the public IsCurrentMembershipOwner property with change
    /// notification.
    /// </summary>
    [ObservableProperty] private bool _isCurrentMembershipOwner;

    /// <summary>
    /// Any unlisted value, including "Organization" and null, falls to the discard arm.
    /// </summary>
    public string SectionTitle => CurrentSection switch
    {
        "OrganizationalUnits" => "Management Groups",
        "AccountActionCenter" => "Action Center",
        "CoreIntegration" => "Core Integration",
        "CoreAutomation" => "Core Automation",
        "GenericIds" => "Generic IDs",
        "Freelancers" => "Freelancers",
        "ConnectionTest" => "Connection Test",
        "Notifications" => "Notifications",
        "License" => "License",
        _ => "Organization"
    };

    public string SectionSubtitle => CurrentSection switch
    {
        "OrganizationalUnits" => "Define WAT Management Groups independently from Google OUs for ownership, lifecycle routing, and reporting.",
        "AccountActionCenter" => "Review queued requests that are waiting for an administrator decision.",
        "CoreIntegration" => "Connect this WAT organization to Core and control what directory data is published.",
        "CoreAutomation" => "Choose which Core-requested technical operations are off, automatic, or require approval.",
        "GenericIds" => "Track shared/generic accounts, required purpose and owner, validation cadence, and optional shutdown dates.",
        "Freelancers" => "Track freelancer ownership, assigned PM, PMO oversight, Management Group, and expected deactivation dates.",
        "ConnectionTest" => "Connection status, connector capability checks, and diagnostics.",
        "Notifications" => "Owner-only notification delivery, Send-As, recipients, and templates.",
        "License" => "Owner-only license details, assigned add-ons, available add-ons, and inquiries.",
        _ => "Organization profile, connector assignment, enabled status, and configuration."
    };

    /// <summary>
    /// Only four sections load data here; any other section just sets and clears the loading flag.
    /// Generic IDs and Freelancers refresh Management Groups first, then their own list. The early
    /// returns still run the finally, which resets the flag and text only while the scope is
    /// current.
    /// </summary>
    public async System.Threading.Tasks.Task LoadCurrentGovernanceSectionAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (IsGovernanceSectionLoading)
{
return;
}

        try
        {
            IsGovernanceSectionLoading = true;
            if (IsCoreIntegrationSection)
            {
                GovernanceLoadingText = "Loading Core integration groups...";
                await orgScope.Await(RefreshCoreScope());
                return;
            }

            if (IsOrganizationalUnitsSection)
            {
                GovernanceLoadingText = "Loading Management Groups...";
                await orgScope.Await(RefreshOrganizationalUnitsAsync());
                return;
            }

            if (IsGenericIdsSection)
            {
                GovernanceLoadingText = "Loading Generic IDs...";
                await orgScope.Await(RefreshOrganizationalUnitsAsync());
                await orgScope.Await(RefreshGenericIdsAsync());
                return;
            }

            if (IsFreelancersSection)
            {
                GovernanceLoadingText = "Loading Freelancers...";
                await orgScope.Await(RefreshOrganizationalUnitsAsync());
                await orgScope.Await(RefreshFreelancersAsync());
            }
        }
        finally
        {
            if (orgScope.IsCurrent)
            {
            IsGovernanceSectionLoading = false;
            GovernanceLoadingText = "";
}
        }
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Four owner-only sections redirect non-owners to "Organization" without running any loads.
    /// The connection test, Action Center refresh and license refresh are started without being
    /// awaited, so this method returns before they finish.
    /// </summary>
    public void SelectSection(string section)
    {
        if ((string.Equals(section, "Notifications", StringComparison.Ordinal)
             || string.Equals(section, "License", StringComparison.Ordinal)
             || string.Equals(section, "CoreIntegration", StringComparison.Ordinal)
             || string.Equals(section, "CoreAutomation", StringComparison.Ordinal))
            && !CanAccessOwnerOrganizationSections)
        {
            CurrentSection = "Organization";
            return;
        }

        CurrentSection = section;
        if (IsConnectionTestSection && SelectedOrganization is not null)
        {
            TestOrganizationAsync(SelectedOrganization);
        }

        if (IsAccountActionCenterSection)
        {
            RefreshAccountActionCenterAsync();
        }

        if (IsLicenseSection)
        {
            RefreshLicenseSectionAsync();
        }
    }

    /// <summary>
    /// Does nothing unless the Notifications section is shown. With no selection it runs a full
    /// RefreshAsync first, then checks selection and owner access again, because the refresh may
    /// still leave nothing selected.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshNotificationsSectionAsync()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (!IsNotificationsSection)
        {
            return;
        }

        if (SelectedOrganization is null)
{
await orgScope.Await(RefreshAsync());
}

        if (SelectedOrganization is null || !CanAccessOwnerOrganizationSections)
{
return;
}

        await orgScope.Await(RefreshNotificationDeliveryAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// The license displays return "Not loaded" or empty text until an entitlement is selected.
    /// </summary>
    public bool HasLicenseDetails => SelectedLicenseEntitlement is not null;
    public string LicenseStatusDisplay => SelectedLicenseEntitlement is null
        ? "Not loaded"
        : $"{SelectedLicenseEntitlement.ProductName} | {SelectedLicenseEntitlement.PlanName} | {SelectedLicenseEntitlement.Status}";
    public string LicenseTermDisplay => SelectedLicenseEntitlement is null
        ? ""
        : "Starts: " + FormatDate(SelectedLicenseEntitlement.StartsUtc) + "   Expires: " + FormatDate(SelectedLicenseEntitlement.ExpiresUtc);
    public string LicenseSeatDisplay => SelectedLicenseEntitlement is null
        ? ""
        : "Assignment: " + SelectedLicenseEntitlement.AssignmentModel + "   Seats: " + LicenseSeatCountDisplay;
    /// <summary>
    /// A seat count of 0 means unlimited. Other counts use culture-dependent grouping, so 1500
    /// shows as "1,500" under en-US.
    /// </summary>
    public string LicenseSeatCountDisplay => SelectedLicenseEntitlement is null
        ? ""
        : (SelectedLicenseEntitlement.SeatCount == 0 ? "Unlimited" : SelectedLicenseEntitlement.SeatCount.ToString("N0"));

    [RelayCommand]
    private async Task OpenLicenseInquiry(string? inquiryContext)
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        if (!CanAccessOwnerOrganizationSections || SelectedOrganization is null)
{
return;
}

        LicenseInquiryType = string.IsNullOrWhiteSpace(inquiryContext)
            ? "License question"
            : (inquiryContext.StartsWith("Add-on:", StringComparison.Ordinal) ? "Add-on" : inquiryContext);
        LicenseInquiryDescription = string.IsNullOrWhiteSpace(inquiryContext)
            ? ""
            : (inquiryContext.StartsWith("Add-on:", StringComparison.Ordinal)
                ? "I would like information about " + inquiryContext["Add-on:".Length..].Trim() + "."
                : "");
        LicenseInquiryStatus = "";
        if (ShowLicenseInquiryDialogAsync is not null)
{
await orgScope.Await(ShowLicenseInquiryDialogAsync());
}

        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Set by the view to show the inquiry dialog. While it is null, OpenLicenseInquiry still fills
    /// the form fields but shows nothing.
    /// </summary>
    public Func<Task>? ShowLicenseInquiryDialogAsync { get; set; }
}

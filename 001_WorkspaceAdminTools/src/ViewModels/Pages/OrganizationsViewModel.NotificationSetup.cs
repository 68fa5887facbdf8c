/*
 * Sets up notification email delivery for the selected organization in the organizations page view
 * model. It loads delivery state, checks the configured address against Google Workspace,
 * provisions a notification group or alias, saves the sending mailbox and opens the Google Admin
 * authorization page. Each action first checks a demo flag; when it is set, the action reads and
 * writes the in-memory demo runtime instead of calling services. Otherwise the action resolves the
 * selected organization in the cloud organization list by domain, calls GroupAdminService, and
 * copies the saved cloud values into the bound properties. Busy flags block re-entry, and
 * NotifyNotificationCommandState is raised after state changes so command availability follows.
 * The file also holds a check that keeps a management group's parent chain free of cycles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WorkspaceAdminTools.Services.Demo;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Rejects a proposed parent for a management group by throwing InvalidOperationException when
    /// the parent is the group itself, or when walking up the parents from the proposed parent
    /// reaches the group. If either id is blank the method returns at once, so clearing a parent is
    /// always accepted.
    /// </summary>
    private void ValidateManagementGroupParent(string managementGroupId, string parentManagementGroupId)
    {
        var id = (managementGroupId ?? "").Trim();
        var parent = (parentManagementGroupId ?? "").Trim();

        if (string.IsNullOrWhiteSpace(id) ||
            string.IsNullOrWhiteSpace(parent))
        {
            return;
        }

        // The comparison ignores case, so "MG-A" and "mg-a" count as the same group.
        if (string.Equals(
                id,
                parent,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "A Management Group cannot be its own parent.");
        }

        // Builds a case-insensitive lookup from management group id to unit. Units without an id
        // are skipped, and when ids repeat only the first unit is kept, so its parent is the one
        // the walk follows.
        var groups = OrganizationalUnits
            .Where(x =>
                !string.IsNullOrWhiteSpace(x.ManagementGroupId))
            .GroupBy(
                x => x.ManagementGroupId,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.First(),
                StringComparer.OrdinalIgnoreCase);

        // The walk starts at the proposed parent. For example, with id A, parent B, B's parent C
        // and C's parent A, the loop visits B and then C, finds that C's parent equals A, and
        // throws.
        var cursor = parent;
        var visited = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        while (!string.IsNullOrWhiteSpace(cursor))
        {
            // A parent id with no matching unit ends the walk and is treated as a root, so the
            // parent is accepted.
            if (!groups.TryGetValue(cursor, out var group))
            {
                break;
            }

            // The visited set stops the loop when a cycle already exists higher in the chain and
            // does not pass through the group being checked; without it the loop would never end.
            if (!visited.Add(cursor))
            {
                break;
            }

            var parentGroup =
                (group.ParentManagementGroupId ?? "").Trim();

            if (string.Equals(
                    parentGroup,
                    id,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "That parent would create a Management Group cycle.");
            }

            cursor = parentGroup;
        }
    }
    /// <summary>
    /// Bound list of simulated notification emails; RefreshDemoNotificationOutbox is its only
    /// writer.
    /// </summary>
    public ObservableCollection<DemoEmailPreview> DemoNotificationOutbox { get; } = new();

    /// <summary>
    /// Collection changes do not raise this computed property, so RefreshDemoNotificationOutbox
    /// raises it by name after it rebuilds the list.
    /// </summary>
    public bool HasDemoNotificationOutbox => DemoNotificationOutbox.Count > 0;
    /// <summary>
    /// Rebuilds the bound outbox from the demo runtime's outbox, newest CreatedUtc first, then
    /// announces the change to HasDemoNotificationOutbox.
    /// </summary>
    private void RefreshDemoNotificationOutbox()
    {
        DemoNotificationOutbox.Clear();
        foreach (var item in WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current.NotificationSettings.Outbox.OrderByDescending(x => x.CreatedUtc))
        {
            DemoNotificationOutbox.Add(item);
        }

        OnPropertyChanged(nameof(HasDemoNotificationOutbox));
    }
    /// <summary>
    /// Computed from NotificationRecipients with no automatic notification, so any code that
    /// changes that list raises OnPropertyChanged for this name, as the demo refresh and
    /// ClearNotificationDeliveryState do.
    /// </summary>
    public string NotificationRecipientsDisplay =>
        NotificationRecipients.Count > 0
            ? string.Join(", ", NotificationRecipients)
            : "Not configured";

    public bool IsNotificationAddressConfigured =>
        !string.IsNullOrWhiteSpace(NotificationAddress);

    public string NotificationGoogleStatusDisplay => NotificationGoogleStatus;

    public string NotificationAddressDisplay =>
        !string.IsNullOrWhiteSpace(NotificationAddress)
            ? NotificationAddress
            : "Not configured";

    public string NotificationSecurityRecipientDisplay =>
        !string.IsNullOrWhiteSpace(NotificationSecurityRecipient)
            ? NotificationSecurityRecipient
            : "Not configured";

    public string NotificationSendingUserDisplay =>
        !string.IsNullOrWhiteSpace(NotificationSendingUser)
            ? NotificationSendingUser
            : "Not configured";

    public string NotificationSendAsDisplay =>
        !string.IsNullOrWhiteSpace(NotificationSendAsAddress)
            ? NotificationSendAsAddress
            : "Not configured";

    /// <summary>
    /// Picks the address description. A blank address gives the not-configured text. A type of
    /// "GroupAlias" (case ignored) names the backing group. Any other type, including an empty one,
    /// shows as a dedicated group.
    /// </summary>
    public string NotificationAddressTypeDisplay =>
        string.IsNullOrWhiteSpace(NotificationAddress)
            ? "No Google Group or alias is configured."
            : string.Equals(
                NotificationAddressType,
                "GroupAlias",
                StringComparison.OrdinalIgnoreCase)
                ? $"Group alias on {NotificationBackingGroup}"
                : "Dedicated Google Group";

    public string NotificationAuthorizationClientId =>
        "YOUR_GOOGLE_CLIENT_ID";

    public string NotificationAuthorizationScopes =>
        NotificationAuthorizationInfo.Scopes;

    /// <summary>
    /// Verifying Send-As needs all five conditions. The address must already be verified against
    /// Google, and both the sending user and the Send-As address must be filled in.
    /// </summary>
    public bool CanVerifyNotificationSendAs =>
        IsNotificationDeliveryAvailable &&
        NotificationGoogleVerified &&
        !IsNotificationManagementBusy &&
        !string.IsNullOrWhiteSpace(NotificationSendingUser) &&
        !string.IsNullOrWhiteSpace(NotificationSendAsAddress);

    /// <summary>
    /// Test delivery is allowed only when NotificationSendAsStatus equals "Verified", ignoring
    /// case, besides delivery being available and no management action running.
    /// </summary>
    public bool CanTestNotificationDelivery =>
        IsNotificationDeliveryAvailable &&
        !IsNotificationManagementBusy &&
        string.Equals(NotificationSendAsStatus, "Verified", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fetches the full organization list on every call and returns the one whose PrimaryDomain
    /// matches the selected domain, ignoring case. Unlike the match in
    /// RefreshNotificationDeliveryAsync, it does not trim spaces or a leading '@'. Returns null
    /// when there is no service, no selection or no match.
    /// </summary>
    private async Task<CloudOrganization?> GetSelectedCloudOrganizationAsync()
    {
        if (_cloudOrganizations is null || SelectedOrganization is null)
        {
            return null;
        }

        var organizations = await _cloudOrganizations.GetOrganizationsAsync();
        return organizations.FirstOrDefault(organization =>
            string.Equals(
                organization.PrimaryDomain,
                SelectedOrganization.Domain,
                StringComparison.OrdinalIgnoreCase));
    }

    private async Task RefreshNotificationGoogleStatusAsync()
    {
        // Clears verification first, so every early return and every failure below leaves the
        // address unverified.
        NotificationGoogleVerified = false;
        if (SelectedOrganization is null)
        {
            NotificationGoogleStatus = "Not configured";
            return;
        }

        var address = NotificationAddress?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(address))
        {
            NotificationGoogleStatus = "Not configured";
            return;
        }

        // In demo mode EnsureOperationAvailable may throw; its message then becomes the status and
        // the address stays unverified.
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            try
            {
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOperationAvailable();
                NotificationGoogleVerified = true;
                NotificationGoogleStatus = "Verified simulated Google Group";
            }
            catch (Exception ex)
            {
                NotificationGoogleStatus = ex.Message;
            }
            NotifyNotificationCommandState();
            OnPropertyChanged(nameof(NotificationGoogleStatusDisplay));
            await Task.CompletedTask;
            return;
        }

        try
        {
            var groupService = new GroupAdminService();
            // Asks Google Workspace for the group at the configured address; the lookup may return
            // a group whose email differs from that address.
            var result = await groupService.GetGroupAsync(SelectedOrganization, address);
            // A failed lookup or an empty result counts as not found. This early return still runs
            // the finally block, so the display and command state update.
            if (!result.Result.Success || result.Group is null)
            {
                NotificationGoogleStatus = "Configured in WAT — not found in Google Workspace";
                return;
            }

            var actualEmail = result.Group.Email?.Trim().ToLowerInvariant() ?? string.Empty;
            var configuredEmail = address.Trim().ToLowerInvariant();
            if (string.Equals(actualEmail, configuredEmail, StringComparison.OrdinalIgnoreCase))
            {
                NotificationGoogleVerified = true;
                NotificationGoogleStatus = "Verified Google Group";
            }
            else
            {
                NotificationGoogleVerified = true;
                NotificationGoogleStatus =
                    $"Verified alias of {actualEmail}";
            }
        }
        catch (Exception ex)
        {
            NotificationGoogleStatus =
                $"Unable to verify Google Workspace address: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the early return and the exception path, so buttons
            // and the status text never keep the values they had before the refresh.
            NotifyNotificationCommandState();
            OnPropertyChanged(nameof(NotificationGoogleStatusDisplay));
        }
    }

    /// <summary>
    /// Decides whether the notification section is shown and usable, then fills its fields. In demo
    /// mode only the demo Owner role may use it. Otherwise the policy judges the caller's role in
    /// the matched cloud organization.
    /// </summary>
    private async Task RefreshNotificationDeliveryAsync()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            var demoNotificationSettings = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current.NotificationSettings;
            var demoIsOwner = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase);
            IsNotificationDeliveryVisible = demoIsOwner;
            IsNotificationDeliveryAvailable = demoIsOwner;
            if (!demoIsOwner)
            {
                ClearNotificationDeliveryState();
                return;
            }
            NotificationEmailsEnabled = demoNotificationSettings.EmailsEnabled;
            NotificationAddress = demoNotificationSettings.Address;
            NotificationAddressType = "Group";
            NotificationBackingGroup = demoNotificationSettings.Address;
            NotificationGoogleVerified = demoNotificationSettings.SenderVerified;
            NotificationGoogleStatus = demoNotificationSettings.SenderVerified ? "Verified simulated Google Group" : "Not verified";
            // The first demo recipient doubles as the security recipient; with no recipients it is
            // left empty.
            NotificationSecurityRecipient = demoNotificationSettings.Recipients.FirstOrDefault() ?? string.Empty;
            NotificationRecipients.Clear();
            foreach (var recipient in demoNotificationSettings.Recipients) NotificationRecipients.Add(recipient);
            NotificationSendingUser = demoNotificationSettings.SendingUser;
            NotificationSendAsAddress = demoNotificationSettings.Address;
            NotificationSendAsStatus = demoNotificationSettings.SenderVerified ? "Accepted" : "Pending";
            NotificationDeliveryStatus = demoNotificationSettings.SenderVerified ? "Ready (simulated)" : "Not configured";
            // Uses the first outbox entry in its stored order as the last test, or "Never" and a
            // default message when the outbox is empty.
            NotificationLastTested = demoNotificationSettings.Outbox.FirstOrDefault()?.CreatedDisplay ?? "Never";
            NotificationLastTestResult = demoNotificationSettings.Outbox.FirstOrDefault()?.Status ?? "No simulated delivery has been sent.";
            NotificationManagementStatus = "Demo Mode — delivery is shown in the local email outbox and no real email is sent.";
            OnPropertyChanged(nameof(NotificationRecipientsDisplay));
            OnPropertyChanged(nameof(IsNotificationAddressConfigured));
            RefreshDemoNotificationOutbox();
            NotifyNotificationCommandState();
            await Task.CompletedTask;
            return;
        }

        try
        {
            // Starts hidden and unavailable, so an early return or an exception never leaves the
            // section enabled from an earlier organization.
            IsNotificationDeliveryVisible = false;
            IsNotificationDeliveryAvailable = false;
            if (_cloudOrganizations is null ||
                SelectedOrganization is null ||
                string.IsNullOrWhiteSpace(SelectedOrganization.Domain))
            {
                ClearNotificationDeliveryState();
                return;
            }

            var organization = await _cloudOrganizations.GetOrganizationsAsync();
            // Both domains are trimmed and stripped of a leading '@' before the case-insensitive
            // match, so "@Example.com" matches "example.com".
            var selected = organization.FirstOrDefault(item =>
                string.Equals(
                    item.PrimaryDomain.Trim().TrimStart('@'),
                    SelectedOrganization.Domain.Trim().TrimStart('@'),
                    StringComparison.OrdinalIgnoreCase));
            // When no organization matches, the policy receives a null role.
            var canManageNotifications =
                WorkspaceAdminTools.Services.Authorization
                    .OrganizationNotificationAccessPolicy
                    .CanManageNotifications(selected?.Role);

            IsNotificationDeliveryVisible =
                canManageNotifications;
            // The section may be visible without being available, when the role allows it but no
            // organization matched. The check below then clears the fields and hides it again, so
            // in the end it is shown only when it is also usable.
            IsNotificationDeliveryAvailable =
                canManageNotifications &&
                selected is not null;

            if (!IsNotificationDeliveryAvailable ||
                selected is null)
            {
                ClearNotificationDeliveryState();
                IsNotificationDeliveryVisible = false;
                return;
            }

            // The flags are set again after ApplyNotificationDeliveryState, so both end true on
            // success whatever that call touched.
            ApplyNotificationDeliveryState(selected);
            IsNotificationDeliveryVisible = true;
            IsNotificationDeliveryAvailable = true;
        }
        catch
        {
            // Any failure, including a failed organization fetch, resets the fields and hides the
            // section rather than reporting an error.
            ClearNotificationDeliveryState();
            IsNotificationDeliveryVisible = false;
            IsNotificationDeliveryAvailable = false;
        }
    }

    /// <summary>
    /// Resets every notification field to its unconfigured default, clears the recipient, group and
    /// alias lists, and raises the computed properties that depend on them. Emails stay enabled by
    /// default.
    /// </summary>
    private void ClearNotificationDeliveryState()
    {
        NotificationEmailsEnabled = true;
        NotificationAddress = string.Empty;
        NotificationAddressType = string.Empty;
        NotificationBackingGroup = string.Empty;
        NotificationGoogleVerified = false;
        NotificationGoogleStatus = "Not configured";
        NotificationSecurityRecipient = string.Empty;
        NotificationAddressToProvision = SelectedOrganization is null
            ? string.Empty
            : $"workspace-tools-notifications@{SelectedOrganization.Domain.Trim().TrimStart('@').ToLowerInvariant()}";
        NotificationSecurityRecipientEdit = string.Empty;
        NotificationRecipients.Clear();
        OnPropertyChanged(nameof(NotificationRecipientsDisplay));
        NotificationUseExistingGroup = false;
        SelectedNotificationBackingGroup = string.Empty;
        NotificationProvisioningStatus = string.Empty;
        NotificationAvailableGroups.Clear();
        OnPropertyChanged(nameof(IsNotificationAddressConfigured));
        NotificationSendingUser = string.Empty;
        NotificationSendAsAddress = string.Empty;
        NotificationSendAsStatus = "NotConfigured";
        NotificationDeliveryStatus = "NotConfigured";
        NotificationTestRecipient = string.Empty;
        NotificationLastTestResult = string.Empty;
        NotificationLastTested = "Never";
        NotifyNotificationCommandState();
    }

    /// <summary>
    /// Opens Google Admin so a Workspace Super Admin can authorize the notification client for the
    /// selected domain and sending user. Only a status message is written; no verification happens
    /// here.
    /// </summary>
    [RelayCommand]
    private void OpenNotificationAuthorization()
    {
        if (SelectedOrganization is null)
        {
            NotificationManagementStatus = "Select an organization first.";
            return;
        }

        // In demo mode the action only reports what would happen, without starting a browser.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            NotificationManagementStatus = "Demo preview: " +
                "Google Admin would open the API client authorization page for this organization. No browser was opened and no authorization changed.";
            return;
        }

        try
        {
            var uri = NotificationAuthorizationInfo.BuildGoogleAdminAuthorizationUri(
                SelectedOrganization.Domain,
                NotificationSendingUser);

            // UseShellExecute must be true so the URL is handed to the default browser; without it
            // the runtime would try to run the URL as a program.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = uri.ToString(),
                    UseShellExecute = true
                });

            NotificationManagementStatus = "Google Admin opened. A Workspace Super Admin must review and authorize the Workspace Admin Tools notification client. After authorization, use Verify Send-As. If Google has not propagated the authorization yet, wait and retry.";
        }
        catch (Exception ex)
        {
            NotificationManagementStatus =
                "Unable to open Google Admin authorization: " +
                ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadNotificationGroupsAsync()
    {
        // Does nothing without a selected organization or while another provisioning action is
        // running.
        if (SelectedOrganization is null || IsNotificationProvisioningBusy)
        {
            return;
        }

        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            WorkspaceAdminTools.Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            NotificationAvailableGroups.Clear();
            // Demo groups are sorted ignoring case but not deduplicated; the live path below
            // removes blanks and duplicates.
            foreach (var group in WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current.Groups.Select(item => item.Email).OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
            {
                NotificationAvailableGroups.Add(group);
            }
            NotificationProvisioningStatus = $"Loaded {NotificationAvailableGroups.Count:N0} simulated group(s).";
            await Task.CompletedTask;
            return;
        }

        try
        {
            IsNotificationProvisioningBusy = true;
            NotificationProvisioningStatus =
                "Loading Google Groups...";

            var groupService = new GroupAdminService();
            var result = await groupService.ListGroupsAsync(
                SelectedOrganization);

            // On failure the earlier list is left in place, because it is cleared only after a
            // successful load.
            if (!result.Result.Success)
            {
                NotificationProvisioningStatus =
                    "Unable to load groups: " +
                    result.Result.StandardError;
                return;
            }

            NotificationAvailableGroups.Clear();

            // Blank emails are dropped and duplicates removed ignoring case, then the list is
            // sorted with the default comparer.
            foreach (var group in result.Groups
                         .Select(item => item.Email)
                         .Where(item => !string.IsNullOrWhiteSpace(item))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(item => item))
            {
                NotificationAvailableGroups.Add(group);
            }

            NotificationProvisioningStatus =
                $"Loaded {NotificationAvailableGroups.Count:N0} group(s).";
        }
        catch (Exception ex)
        {
            NotificationProvisioningStatus =
                "Unable to load groups: " +
                ex.Message;
        }
        finally
        {
            // Always clears the busy flag, including after the early return on failure.
            IsNotificationProvisioningBusy = false;
        }
    }

    /// <summary>
    /// Validates the requested notification address, creates a new group or adds the address as an
    /// alias of an existing group, confirms the result in Google, and only then saves the address
    /// to the cloud organization. An unconfirmed address is never saved.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureNotificationAddressAsync()
    {
        if (SelectedOrganization is null ||
            _cloudOrganizations is null ||
            IsNotificationProvisioningBusy)
        {
            return;
        }

        var notificationAddress = NotificationAddressToProvision
            .Trim()
            .ToLowerInvariant();

        var securityRecipient = NotificationSecurityRecipientEdit
            .Trim()
            .ToLowerInvariant();

        // Validation only checks that the address is not blank and contains '@': "alerts" is
        // rejected, while "a@b" passes.
        if (string.IsNullOrWhiteSpace(notificationAddress) || !notificationAddress.Contains('@'))
        {
            NotificationProvisioningStatus = "Enter a valid notification address.";
            return;
        }

        if (NotificationUseExistingGroup &&
            string.IsNullOrWhiteSpace(SelectedNotificationBackingGroup))
        {
            NotificationProvisioningStatus =
                "Select the existing Google Group that should receive the alias.";
            return;
        }

        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            try
            {
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
                var demoState = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current;
                // Demo mode adds a simulated group only when a new group is requested and no group
                // with that email exists yet; in alias mode only the settings change.
                if (!NotificationUseExistingGroup && !demoState.Groups.Any(item => item.Email.Equals(notificationAddress, StringComparison.OrdinalIgnoreCase)))
                {
                    demoState.Groups.Add(new WorkspaceAdminTools.Models.Admin.WorkspaceGroup(
                        notificationAddress,
                        "Workspace Admin Tools Notifications",
                        "Simulated notification delivery group",
                        1,
                        $"DEMO-GROUP-{Guid.NewGuid():N}"));
                }
                demoState.NotificationSettings.Address = notificationAddress;
                // The demo recipient list is replaced by the single new recipient only when one
                // was entered; a blank entry keeps the existing list.
                if (!string.IsNullOrWhiteSpace(securityRecipient)) demoState.NotificationSettings.Recipients = new List<string> { securityRecipient };
                NotificationAddress = notificationAddress;
                NotificationSecurityRecipient = securityRecipient;
                NotificationGoogleVerified = true;
                NotificationGoogleStatus = "Verified simulated Google Group";
                NotificationProvisioningStatus = NotificationUseExistingGroup
                    ? "Notification Group alias created and verified (simulated)."
                    : "Notification Group created and verified (simulated).";
                OnPropertyChanged(nameof(IsNotificationAddressConfigured));
                NotifyNotificationCommandState();
            }
            catch (Exception ex)
            {
                NotificationProvisioningStatus = ex.Message;
            }
            await Task.CompletedTask;
            return;
        }

        try
        {
            IsNotificationProvisioningBusy = true;
            NotificationProvisioningStatus = "Provisioning notification address...";

            var groupService = new GroupAdminService();
            AdministrativeOperationResult operation;

            // Alias mode attaches the address to the chosen group; otherwise a group named with
            // the address is created.
            if (NotificationUseExistingGroup)
            {
                operation = await groupService.ChangeAliasAsync(
                    SelectedOrganization,
                    SelectedNotificationBackingGroup,
                    notificationAddress,
                    add: true);
            }
            else
            {
                operation = await groupService.CreateGroupAsync(
                    SelectedOrganization,
                    notificationAddress,
                    "Workspace Admin Tools Notifications",
                    "Organization notification address for Workspace Admin Tools.");
            }

            // Google/GAM can be eventually consistent after an add.
            // Verify by listing the authoritative resource before
            // deciding the operation failed.
            bool verified;

            // An alias is checked with one listing of the backing group's aliases and no retry.
            if (NotificationUseExistingGroup)
            {
                var aliases = await groupService.ListAliasesAsync(
                    SelectedOrganization,
                    SelectedNotificationBackingGroup);

                verified = aliases.Result.Success &&
                           aliases.Aliases.Any(alias =>
                               string.Equals(
                                   alias.Alias,
                                   notificationAddress,
                                   StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                verified = false;

                // A new group is read up to four times, with a two-second pause before each retry,
                // so the wait is about six seconds at most before it is judged unverified.
                for (var attempt = 0; attempt < 4 && !verified; attempt++)
                {
                    if (attempt > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2));
                    }

                    var group = await groupService.GetGroupAsync(
                        SelectedOrganization,
                        notificationAddress);

                    verified = group.Result.Success &&
                               group.Group is not null &&
                               string.Equals(
                                   group.Group.Email,
                                   notificationAddress,
                                   StringComparison.OrdinalIgnoreCase);
                }
            }

            // Nothing is saved when the address could not be confirmed. The message depends on
            // whether the operation failed and on the error text.
            if (!verified)
            {
                var error = operation.StandardError ?? string.Empty;

                // A duplicate is recognized only by text in the operation's standard error, either
                // "already exists" or a JSON "duplicate" reason.
                if (error.Contains(
                        "already exists",
                        StringComparison.OrdinalIgnoreCase) ||
                    error.Contains(
                        "\"reason\": \"duplicate\"",
                        StringComparison.OrdinalIgnoreCase))
                {
                    NotificationProvisioningStatus =
                        "The notification address already exists in Google Workspace, " +
                        "but Workspace Admin Tools could not verify it through the " +
                        "configured connector. Check the organization's Google API/GAM " +
                        "group-read authorization and retry.";
                }
                else
                {
                    NotificationProvisioningStatus = operation.Success
                        ? "The Google operation completed, but Workspace Admin Tools could not verify the notification address. The address was not saved to the organization because verification is required."
                        : "Provisioning failed: " + error;
                }

                return;
            }

            // Throwing here lands in the general catch, which shows the message as a configuration
            // failure.
            var cloudOrganization = await GetSelectedCloudOrganizationAsync();
            if (cloudOrganization is null)
            {
                throw new InvalidOperationException(
                    "The selected cloud organization could not be resolved.");
            }

            // Saves the address with type "GroupAlias" or "Group". The backing group is the chosen
            // group in alias mode and the address itself otherwise, and the status is always
            // "Verified".
            var updated = await _cloudOrganizations.UpdateNotificationConfigurationAsync(
                cloudOrganization.OrganizationId,
                notificationAddress,
                NotificationUseExistingGroup ? "GroupAlias" : "Group",
                NotificationUseExistingGroup ? SelectedNotificationBackingGroup : notificationAddress,
                securityRecipient,
                "Verified");

            // Refresh the complete notification state from the saved cloud
            // organization so security recipient text boxes cannot retain
            // stale or stray values from the pre-save state.
            NotificationAddress = updated.NotificationAddress;
            NotificationSecurityRecipient = updated.SecurityNotificationEmail;
            NotificationAddressToProvision = updated.NotificationAddress;
            NotificationSecurityRecipientEdit = updated.SecurityNotificationEmail;
            NotificationSendAsAddress = updated.NotificationAddress;
            NotificationSendAsStatus = updated.NotificationSendAsStatus;
            NotificationDeliveryStatus = updated.NotificationDeliveryStatus;
            // A saved test time is shown in local time in the short "g" format; when none is saved
            // it shows "Never".
            NotificationLastTested = updated.NotificationLastTestUtc.HasValue
                ? updated.NotificationLastTestUtc.Value
                    .ToLocalTime()
                    .ToString("g")
                : "Never";
            NotificationLastTestResult = updated.NotificationLastTestResult;
            NotificationProvisioningStatus = NotificationUseExistingGroup
                ? "Notification Group alias created and verified."
                : "Notification Group created and verified.";
            OnPropertyChanged(nameof(IsNotificationAddressConfigured));

            // Checks the saved address against Google again, which resets
            // NotificationGoogleVerified and rewrites its status.
            await RefreshNotificationGoogleStatusAsync();
            NotifyNotificationCommandState();
        }
        catch (CloudAccessDeniedException)
        {
            NotificationProvisioningStatus =
                "Only an active organization Owner can configure notification delivery.";
        }
        catch (Exception ex)
        {
            NotificationProvisioningStatus =
                $"Unable to configure notification address: {ex.Message}";
        }
        finally
        {
            IsNotificationProvisioningBusy = false;
        }
    }

    /// <summary>
    /// Saves the mailbox that sends notifications. Demo mode stores it and marks the sender
    /// unverified; otherwise the cloud organization is updated and its returned state applied.
    /// </summary>
    [RelayCommand]
    private async Task SaveNotificationSendAsAsync()
    {
        // The demo branch runs before the busy and selection guards, so it works without a
        // selected organization.
        if (WorkspaceAdminTools.Services.Demo.DemoModeRuntime.IsActive)
        {
            try
            {
                WorkspaceAdminTools.Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
                if (string.IsNullOrWhiteSpace(NotificationSendingUser))
                {
                    NotificationManagementStatus = "Enter the simulated Gmail sender first.";
                    return;
                }
                var settings = WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Current.NotificationSettings;
                settings.SendingUser = NotificationSendingUser.Trim();
                // Saving a demo sender resets verification, so it must be verified again before a
                // test.
                settings.SenderVerified = false;
                NotificationSendAsStatus = "Pending";
                NotificationManagementStatus = "Simulated sender saved. Verify it before testing delivery.";
            }
            catch (Exception ex)
            {
                NotificationManagementStatus = ex.Message;
            }
            await Task.CompletedTask;
            return;
        }
        if (_cloudOrganizations is null ||
            SelectedOrganization is null ||
            IsNotificationManagementBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(NotificationSendingUser))
        {
            NotificationManagementStatus =
                "Enter the Gmail account that will send Workspace Admin Tools notifications.";
            return;
        }

        try
        {
            IsNotificationManagementBusy = true;

            var organization = await GetSelectedCloudOrganizationAsync();
            if (organization is null)
            {
                throw new InvalidOperationException(
                    "The selected cloud organization could not be resolved.");
            }

            // The trimmed sending user is passed for both values, so the mailbox also serves as
            // its own Send-As address.
            var updated = await _cloudOrganizations.UpdateNotificationSendAsAsync(
                organization.OrganizationId,
                NotificationSendingUser.Trim(),
                NotificationSendingUser.Trim());

            ApplyNotificationDeliveryState(updated);
            // Set after ApplyNotificationDeliveryState, so the trimmed sending user replaces
            // whatever Send-As address that call applied.
            NotificationSendAsAddress = NotificationSendingUser.Trim();
            NotificationManagementStatus =
                "Sending mailbox saved. WAT Cloud uses gmail.send only and does not inspect or provision Gmail Send-As aliases. Verify the sender mapping, then send a successful test before real notifications are enabled.";
        }
        catch (CloudAccessDeniedException)
        {
            NotificationManagementStatus =
                "Only an active organization Owner can change notification delivery configuration.";
        }
        catch (Exception ex)
        {
            NotificationManagementStatus =
                "Unable to save notification sending configuration: " +
                ex.Message;
        }
        finally
        {
            // Clears the busy flag and refreshes command state on every path, so Verify and Test
            // reflect the new sender or stay as they were after a failure.
            IsNotificationManagementBusy = false;
            NotifyNotificationCommandState();
        }
    }

}

/*
 * These helpers serve two wizard steps and share state through the window's fields and a
 * NotificationSetupState per organization. In the GAM step, detection or a manual choice fills
 * _detectedGamExecutablePath and _gamExecutableValidated, a connectivity test runs GAM for each
 * GAM organization, and ApplyLocalGamPathAsync writes the path into the stored profiles. In the
 * notification step, the address is provisioned first, then Google Admin is opened to grant
 * scopes, then Send-As is verified and finally a test message is sent. A static session table,
 * keyed by organization id, links the authorization step to the verification. Every step that
 * calls the WAT cloud first resolves a cloud organization id and stops with a status message when
 * there is none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup;

/// <summary>
/// Members the wizard's GAM and notification steps call and no file declared, written from those
/// calls on the existing GAM, group and WAT cloud services.
/// </summary>
public partial class FirstLaunchWindow
{
    private static class NotificationAuthorizationInfo
    {
        public const string Scopes = "https://www.googleapis.com/auth/gmail.settings.basic https://www.googleapis.com/auth/gmail.send";
    }

    private static class NotificationDeliveryStates
    {
        public const string Ready = "Ready";
    }

    private enum OAuthAuthorizationStatus
    {
        Pending,
        Authorized
    }

    /// <summary>
    /// Status is set to Pending when Google Admin is opened and moves to Authorized after a
    /// successful Send-As verification. The recovery step clears SuppressWindowClose whatever the
    /// outcome.
    /// </summary>
    private sealed class NotificationOAuthSession
    {
        public OAuthAuthorizationStatus Status { get; set; }
        public bool SuppressWindowClose { get; set; }
    }

    /// <summary>
    /// This table is static, so it is shared by every window in the process. Opening Google Admin
    /// again for the same organization replaces that organization's entry.
    /// </summary>
    private static readonly Dictionary<string, NotificationOAuthSession> NotificationOAuthSessions = new();

    private static class GamPathService
    {
        /// <summary>
        /// On Windows this gives the user profile's bin\gam7\gam.exe, and on other systems
        /// bin/gam7/gam under the home folder.
        /// </summary>
        public static string DefaultExecutablePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "bin",
            "gam7",
            OperatingSystem.IsWindows() ? "gam.exe" : "gam");
    }

    private sealed partial class NotificationSetupState
    {
        public List<string> ExistingGroupEmails { get; set; } = [];
        public string SelectedExistingGroupEmail { get; set; } = "";
        public AdministrativeOperationResult? ProvisionedGroup { get; set; }
        public bool PendingSave { get; set; }
        public string TestRecipient { get; set; } = "";
        /// <summary>
        /// This stays empty until VerifyNotificationAuthorizationAsync sets it from the
        /// organization id.
        /// </summary>
        public string AuthorizationId { get; set; } = "";
    }

    /// <summary>
    /// Only enabled organizations are considered, and only those for which
    /// RequiresNotificationSetup is true.
    /// </summary>
    private OrganizationProfile[] GetOrganizationsRequiringNotificationSetup() =>
        _organizationContext.Current.EnabledOrganizations.Where(RequiresNotificationSetup).ToArray();

    private bool HasOrganizationsRequiringNotificationSetup() =>
        GetOrganizationsRequiringNotificationSetup().Length > 0;

    /// <summary>
    /// The Send-As address is filled only when blank, so an address the user typed is kept.
    /// </summary>
    private static void RefreshNotificationSendAsDefaults(NotificationSetupState state)
    {
        if (string.IsNullOrWhiteSpace(state.SendAsAddress))
        {
            state.SendAsAddress = state.NotificationAddress;
        }
    }

    /// <summary>
    /// The result is applied only when the work succeeds. An exception from either the work or the
    /// apply step is caught and shown as the prefix, a colon and the message.
    /// </summary>
    private async Task RunBackgroundStepAsync<T>(Func<Task<T>> work, Action<T> apply, string failurePrefix)
    {
        try
        {
            apply(await work());
        }
        catch (Exception ex)
        {
            StatusText.Text = failurePrefix + ": " + ex.Message;
        }
    }

    private static async Task LoadAliasedGroupsAsync(NotificationSetupState state, OrganizationProfile organization)
    {
        var (groups, result) = await new GroupAdminService().ListGroupsAsync(organization);
        if (!result.Success)
        {
            // The command's error text becomes the exception message, so a caller such as
            // RunBackgroundStepAsync shows it to the user.
            throw new InvalidOperationException(result.StandardError);
        }

        // This replaces the list with the emails of every group returned, so loading again does
        // not duplicate entries.
        state.ExistingGroupEmails = groups.Select(group => group.Email).ToList();
    }

    /// <summary>
    /// Creates the notification group, or adds the address as an alias of the chosen group, and
    /// records the configuration with the WAT cloud when the organization is known there.
    /// </summary>
    private async Task RunProvisioningAsync(
        OrganizationProfile organization,
        NotificationSetupState state,
        Button provisionButton,
        RadioButton createMode,
        RadioButton aliasMode,
        TextBox notificationAddressBox,
        TextBox securityEmailBox,
        ComboBox existingGroups,
        Button loadGroupsButton,
        TextBlock status)
    {
        // The values are read from the boxes on every run and trimmed, and a null text becomes an
        // empty string.
        state.NotificationAddress = notificationAddressBox.Text?.Trim() ?? string.Empty;
        state.SecurityNotificationEmail = securityEmailBox.Text?.Trim() ?? string.Empty;
        state.UseAlias = aliasMode.IsChecked == true;
        // Alias mode needs a chosen group. The method returns before the button is disabled, so
        // the user can pick one and try again.
        if (state.UseAlias && string.IsNullOrWhiteSpace(state.SelectedExistingGroupEmail))
        {
            status.Text = "Load and select the existing Google Group first.";
            return;
        }

        provisionButton.IsEnabled = false;
        status.Text = "Creating / verifying the notification address...";
        try
        {
            var groups = new GroupAdminService();
            // In alias mode the address is added as an alias of the chosen group. Otherwise a new
            // group is created with the address as its email.
            var result = state.UseAlias
                ? await groups.ChangeAliasAsync(organization, state.SelectedExistingGroupEmail, state.NotificationAddress, true)
                : await groups.CreateGroupAsync(organization, state.NotificationAddress, "Workspace Admin Tools notifications", "Invitations and security notifications from Workspace Admin Tools.");
            state.ProvisionedGroup = result;
            state.Verified = result.Success;
            // The backing group is the chosen group in alias mode and the new group itself
            // otherwise.
            state.BackingGroup = state.UseAlias ? state.SelectedExistingGroupEmail : state.NotificationAddress;
            // The cloud is written to only after success, and only when the organization has a
            // cloud id. An exception from this call reaches the catch below, which sets Verified
            // to false and reports that the address could not be created.
            if (result.Success && FindCloudOrganizationId(organization) is { } cloudOrganizationId)
            {
                await new WorkspaceAuditApiClient(_setupIdentity).UpdateNotificationConfigurationAsync(
                    cloudOrganizationId,
                    state.NotificationAddress,
                    state.UseAlias ? "Alias" : "Group",
                    state.BackingGroup,
                    state.SecurityNotificationEmail,
                    "Provisioned");
            }

            state.StatusText = result.Success
                ? "The notification address is ready."
                : "The notification address could not be created: " + result.StandardError;
        }
        catch (Exception ex)
        {
            state.Verified = false;
            state.StatusText = "The notification address could not be created: " + ex.Message;
        }

        status.Text = state.StatusText;
        // One brush is used when verified and another when not, on both the success and the
        // failure path.
        status.Foreground = state.Verified ? Brush.Parse("#166534") : Brush.Parse("#B42318");
        provisionButton.Content = state.Verified ? "Verified" : "Create / verify";
        provisionButton.IsEnabled = !state.Verified;
        // Once the address is verified, the mode and group controls are locked so that the
        // verified choice cannot change.
        createMode.IsEnabled = aliasMode.IsEnabled = existingGroups.IsEnabled = loadGroupsButton.IsEnabled = !state.Verified;
    }

    /// <summary>
    /// Opens the Google Admin page where a Super Admin grants the notification scopes; the grant
    /// itself is confirmed by Send-As verification.
    /// </summary>
    private Task VerifyNotificationAuthorizationAsync(NotificationSetupState state, TextBlock authorizationStatus)
    {
        // UseShellExecute lets the system open the address in the default browser.
        Process.Start(new ProcessStartInfo("https://admin.google.com/ac/owl/domainwidedelegation") { UseShellExecute = true });
        // Format "N" gives the 32 hex digits with no hyphens. The id comes from the organization,
        // so each organization has at most one session, and the Send-As verification finds it
        // under the same key.
        state.AuthorizationId = state.OrganizationId.ToString("N");
        NotificationOAuthSessions[state.AuthorizationId] = new NotificationOAuthSession { Status = OAuthAuthorizationStatus.Pending };
        authorizationStatus.Text = "Google Admin opened. After the Super Admin grants the scopes, save the sending configuration and click Verify Send-As.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// For example, outcome "Saved", details "Sender set." and completed false give "Notification
    /// setup for Org A: Saved. Sender set. (not yet complete)".
    /// </summary>
    private static void AppendNotificationConfigurationAudit(NotificationSetupState state, string outcome, string details, bool completed) =>
        ApplicationLog.Information($"Notification setup for {state.OrganizationName}: {outcome}. {details}{(completed ? "" : " (not yet complete)")}");

    private async Task VerifyNotificationSendAsAsync(NotificationSetupState state, TextBlock deliveryStatusText, Button testDeliveryButton, TextBlock status)
    {
        // The lookup searches all organizations, not only the enabled ones.
        var organization = _organizationContext.Current.Organizations.FirstOrDefault(item => item.Id == state.OrganizationId);
        if (organization is null || FindCloudOrganizationId(organization) is not { } cloudOrganizationId)
        {
            status.Text = "This organization is not available in the WAT cloud session.";
            return;
        }

        try
        {
            var client = new WorkspaceAuditApiClient(_setupIdentity);
            // The sending user and the address are stored in the cloud before verification, so the
            // verification checks the values just saved.
            await client.UpdateNotificationSendAsAsync(cloudOrganizationId, state.SendingUser, state.SendAsAddress);
            var cloud = await client.VerifyNotificationSendAsAsync(cloudOrganizationId);
            // The pending flag is cleared only when both cloud calls succeed.
            state.PendingSave = false;
            state.SendAsStatus = "Verified";
            state.DeliveryStatus = cloud.NotificationDeliveryStatus;
            // A session exists only if Google Admin was opened from this process. Without one, the
            // verification still counts and no session changes.
            if (NotificationOAuthSessions.TryGetValue(state.AuthorizationId, out var session))
            {
                session.Status = OAuthAuthorizationStatus.Authorized;
            }

            // Test delivery becomes available only after a successful verification.
            testDeliveryButton.IsEnabled = true;
            status.Text = "Send-As verified. Send a test message to finish.";
        }
        catch (Exception ex)
        {
            state.SendAsStatus = "VerificationFailed";
            status.Text = "Send-As verification failed: " + ex.Message;
        }

        // This runs on both paths, so the line always shows the latest statuses.
        deliveryStatusText.Text = $"Send-As: {state.SendAsStatus} · Delivery: {state.DeliveryStatus}";
    }

    private async Task RunNotificationTestDeliveryAsync(NotificationSetupState state, TextBlock testResultText, TextBlock status, TextBlock deliveryStatusText)
    {
        var organization = _organizationContext.Current.Organizations.FirstOrDefault(item => item.Id == state.OrganizationId);
        if (organization is null || FindCloudOrganizationId(organization) is not { } cloudOrganizationId)
        {
            status.Text = "This organization is not available in the WAT cloud session.";
            return;
        }

        try
        {
            var cloud = await new WorkspaceAuditApiClient(_setupIdentity).TestNotificationDeliveryAsync(cloudOrganizationId, state.TestRecipient);
            state.DeliveryStatus = cloud.NotificationDeliveryStatus;
            // The time is set only on success, so a failed test keeps the time of the last good
            // one.
            state.LastTestUtc = DateTime.UtcNow;
            state.LastTestResult = "Test message sent to " + state.TestRecipient + ".";
        }
        catch (Exception ex)
        {
            state.LastTestResult = "Test delivery failed: " + ex.Message;
        }

        testResultText.Text = state.LastTestResult;
        deliveryStatusText.Text = $"Send-As: {state.SendAsStatus} · Delivery: {state.DeliveryStatus}";
    }

    /// <summary>
    /// Verification is retried with what the cloud already holds. When the organization has no
    /// cloud id, only the window-close flag changes.
    /// </summary>
    private async Task RecoverPendingNotificationDeviceAuthorizationAsync(NotificationSetupState state, NotificationOAuthSession session)
    {
        try
        {
            var organization = _organizationContext.Current.Organizations.FirstOrDefault(item => item.Id == state.OrganizationId);
            if (organization is not null && FindCloudOrganizationId(organization) is { } cloudOrganizationId)
            {
                var cloud = await new WorkspaceAuditApiClient(_setupIdentity).VerifyNotificationSendAsAsync(cloudOrganizationId);
                state.SendAsStatus = "Verified";
                state.DeliveryStatus = cloud.NotificationDeliveryStatus;
                session.Status = OAuthAuthorizationStatus.Authorized;
            }
        }
        catch (Exception ex)
        {
            // This message goes into the state, not onto a control, so a caller has to show it.
            state.StatusText = "Google authorization is still pending: " + ex.Message;
        }
        finally
        {
            session.SuppressWindowClose = false;
        }
    }

    private void AddLog(string message)
    {
        ApplicationLog.Information(message);
        StatusText.Text = message;
    }

    private void SetGamRuntimePath(string? executablePath)
    {
        // A null path becomes empty, which UpdateGamValidationState shows as no executable
        // selected.
        _detectedGamExecutablePath = executablePath ?? string.Empty;
    }

    private void UpdateGamValidationState(bool validated, string message, TextBlock statusText, TextBlock executableText, Button testButton)
    {
        _gamExecutableValidated = validated;
        _gamDetectionStatus = message;
        statusText.Text = message;
        statusText.Foreground = validated ? Brush.Parse("#166534") : Brush.Parse("#B42318");
        executableText.Text = string.IsNullOrWhiteSpace(_detectedGamExecutablePath)
            ? "No GAM executable selected"
            : _detectedGamExecutablePath;
        // Test is enabled only when GAM is validated and at least one enabled GAM organization
        // exists.
        testButton.IsEnabled = validated && GetEnabledGamOrganizations().Length > 0;
    }

    private async Task AutomaticallyDetectGamAsync(OrganizationProfile[] gamOrganizations, TextBlock statusText, TextBlock executableText, Button testButton)
    {
        _gamDetectionStatus = "Detecting GAM...";
        statusText.Text = _gamDetectionStatus;
        // The first organization's domain is passed, or null when the array is empty, together
        // with the configured executable paths of all the organizations.
        var result = await new GamEnvironmentDiscoveryService().DetectAsync(
            gamOrganizations.FirstOrDefault()?.Domain,
            gamOrganizations.Select(organization => organization.Gam.ExecutablePath));
        SetGamRuntimePath(result.Found ? result.ExecutablePath : null);
        UpdateGamValidationState(result.Found, result.Status, statusText, executableText, testButton);
    }

    private async Task ApplyGamExecutableSelectionAsync(string executablePath, OrganizationProfile[] gamOrganizations, TextBlock statusText, TextBlock executableText, Button testButton)
    {
        // Task.Yield hands control back to the caller before the file check runs.
        await Task.Yield();
        var exists = File.Exists(executablePath);
        UpdateGamValidationState(
            exists,
            exists ? "GAM executable selected: " + Path.GetFileName(executablePath) : "The selected GAM executable does not exist.",
            statusText,
            executableText,
            testButton);
    }

    /// <summary>
    /// Runs GAM's domain information command for each GAM organization and reports the first
    /// failure, or how many organizations answered.
    /// </summary>
    private async Task<string> TestGamConnectivityAsync(OrganizationProfile[] gamOrganizations)
    {
        var runner = new GamCommandRunner();
        // The organizations are tried one after another, and the first failure throws, so later
        // organizations are not tried. An empty array returns "GAM answered for 0
        // organization(s).".
        foreach (var organization in gamOrganizations)
        {
            var result = await runner.RunAsync(organization, ["info", "domain"], CancellationToken.None, OrganizationPermission.ViewConnectionDiagnostics);
            if (!result.Success)
            {
                throw new InvalidOperationException($"GAM could not reach {organization.DisplayName}: {result.StandardError}");
            }
        }

        // N0 adds the current culture's group separators, for example 1,200 in English.
        return $"GAM answered for {gamOrganizations.Length:N0} organization(s).";
    }

    /// <summary>
    /// Nothing awaits this async void method, so its own catch is the only place where an
    /// installation failure is reported.
    /// </summary>
    private async void OpenGamInstallTerminal()
    {
        try
        {
            AddLog(await InstallGamAsync());
        }
        catch (Exception ex)
        {
            AddLog("GAM installation could not start: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves the detected GAM executable into the stored profiles of the given GAM organizations.
    /// </summary>
    private async Task ApplyLocalGamPathAsync(IEnumerable<OrganizationProfile> gamOrganizations)
    {
        // The stored document is loaded fresh, and only Gam.ExecutablePath of the matching
        // profiles changes before it is saved.
        var ids = gamOrganizations.Select(organization => organization.Id).ToHashSet();
        var profiles = new OrganizationProfileService();
        var document = await profiles.LoadAsync();
        foreach (var organization in document.Organizations.Where(item => ids.Contains(item.Id)))
        {
            // An empty path is written too when nothing was detected.
            organization.Gam.ExecutablePath = _detectedGamExecutablePath;
        }

        await profiles.SaveAsync(document);
        // The refresh makes _organizationContext.Current show the saved paths.
        await _organizationContext.RefreshAsync();
    }
}

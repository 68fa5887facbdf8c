/*
 * Holds the command handlers and property-change hooks behind the welcome setup wizard, Google
 * sign-in and sign-out, demo-mode entry and exit, Google key protection, GAM connector detection,
 * validation and tenant creation, and mode navigation. The wizard is driven by WelcomeSetupStep.
 * Step 0 collects the email and domain, step 1 detects GAM, step 2 validates the connector, step 3
 * saves the settings, and step 4 waits for recovery-code confirmation. DetectWelcomeGam,
 * ValidateWelcomeConnector and CreateWelcomeOrganization share WelcomeGamDetectionResult, and each
 * reuses a detected result instead of probing again. Demo-mode branches run before any real Google
 * or storage call. Navigation writes a mode name into CurrentMode, and most toggles fall back to
 * "Dashboard" on a second press.
 */
using System;
using System.Net.Mail;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Apis.Auth.OAuth2;
using Microsoft.Data.Sqlite;
using WorkspaceAdminTools.Commands;
using WorkspaceAdminTools.Helpers;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Authentication;
using WorkspaceAdminTools.Services.Backup;
using WorkspaceAdminTools.Services.Cleanup;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.AuditDashboard;
using WorkspaceAdminTools.Services.Diagnostics;
using WorkspaceAdminTools.Services.Integrity;
using WorkspaceAdminTools.Services.DeviceForecasting;
using WorkspaceAdminTools.Services.DeviceSupportForecast;
using WorkspaceAdminTools.Services.DeviceForecastApproval;
using WorkspaceAdminTools.Services.DeviceGenerationDetection;
using WorkspaceAdminTools.Services.UpdateCenter;
using WorkspaceAdminTools.Services.DocumentLifecycle;
using WorkspaceAdminTools.Services.DocumentLifecycle.Actions;
using WorkspaceAdminTools.Services.ExpiringSecrets;
using WorkspaceAdminTools.Services.ExpiringSecrets.Actions;
using WorkspaceAdminTools.Services.TrackingSheets;
using WorkspaceAdminTools.Services.TrackingSheets.Actions;
using WorkspaceAdminTools.Services.Flightpath;
using WorkspaceAdminTools.Services.GoogleAuth;
using WorkspaceAdminTools.Services.SecureSettings;
using WorkspaceAdminTools.Services.Integration;
using WorkspaceAdminTools.Services.GamConnector;
using WorkspaceAdminTools.Services.GoogleWorkspaceSetup;
using WorkspaceAdminTools.Services.Groups;
using WorkspaceAdminTools.Services.GyroscopeIntegration;
using WorkspaceAdminTools.Services.Inventory;
using WorkspaceAdminTools.Services.Jamf.Actions;
using WorkspaceAdminTools.Services.Lifecycle;
using WorkspaceAdminTools.Services.LocalLearning;
using WorkspaceAdminTools.Services.Licensing;
using WorkspaceAdminTools.Services.Mail;
using WorkspaceAdminTools.Services.Payments;
using WorkspaceAdminTools.Services.Productivity;
using WorkspaceAdminTools.Services.ToolAccessMatrix;
using WorkspaceAdminTools.Services.Upgrade;
using WorkspaceAdminTools.Services.Upgrade.Actions;
using WorkspaceAdminTools.Services.Compare;
using WorkspaceAdminTools.Services.CustomerIntelligence;
using WorkspaceAdminTools.Services.CustomReports;
using WorkspaceAdminTools.Services.LicenseCenter;
using WorkspaceAdminTools.Services.MultiOrganization;
using WorkspaceAdminTools.Services.SecurityAudit;
using WorkspaceAdminTools.Services.TenantSnapshot;
using WorkspaceAdminTools.Services.TenantHealthTimeline;
using WorkspaceAdminTools.Services.ConfigurationDrift;
using WorkspaceAdminTools.Services.AccountLifecycle.Actions;
using WorkspaceAdminTools.Services.AccountLifecycle;
using WorkspaceAdminTools.Services.ContactScopes;
using WorkspaceAdminTools.Services.Records;
using WorkspaceAdminTools.Services.DirectorySync;
using WorkspaceAdminTools.Services.Licensing.Offline;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Intune;
using WorkspaceAdminTools.Services.Jamf;
using WorkspaceAdminTools.Services.Recommendations;
using WorkspaceAdminTools.Services.ReportExport;
using WorkspaceAdminTools.Services.SafeActions;
using WorkspaceAdminTools.Services.Reporting;
using WorkspaceAdminTools.Services.Staffing;
using WorkspaceAdminTools.Services.Transparency;
using WorkspaceAdminTools.Services.WebView;
using WorkspaceAdminTools.Services.Breakglass;
using WorkspaceAdminTools.ViewModels.Navigation;
using WorkspaceAdminTools.Views;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Generated hook that runs after WelcomeSetupStep changes. The step-flag properties are
    /// computed from the step, so each one is re-raised for the bindings to re-read. Entering step
    /// 2 with the GAM connector selected starts detection without awaiting it, and the handler
    /// returns before detection finishes.
    /// </summary>
    partial void OnWelcomeSetupStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsWelcomeOrganizationStep));
        OnPropertyChanged(nameof(IsWelcomeConnectorStep));
        OnPropertyChanged(nameof(IsWelcomeValidationStep));
        OnPropertyChanged(nameof(IsWelcomeSecureSetupStep));
        OnPropertyChanged(nameof(IsWelcomeCompleteStep));

        if (value == 2 && IsWelcomeGamConnector)
        {
            _ = DetectWelcomeGam();
        }
    }

    /// <summary>
    /// Changing the connector type throws away any earlier validation: the pass flag, status text
    /// and diagnostics are cleared. A result produced with the other connector therefore cannot
    /// satisfy CanContinueFromWelcomeValidation.
    /// </summary>
    partial void OnWelcomeConnectorTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsWelcomeGamConnector));
        OnPropertyChanged(nameof(IsWelcomeGoogleApiConnector));
        WelcomeConnectorValidationPassed = false;
        WelcomeValidationStatus = string.Empty;
        WelcomeDiagnosticResults.Clear();

        // Re-runs detection only when the user is already on the validation step, so switching to
        // GAM there refreshes the detection status straight away.
        if (IsWelcomeGamConnector && WelcomeSetupStep == 2)
        {
            _ = DetectWelcomeGam();
        }
    }

    /// <summary>
    /// CanContinueFromWelcomeValidation depends on the busy flag, so it is re-raised whenever
    /// validation starts or ends.
    /// </summary>
    partial void OnIsValidatingWelcomeConnectorChanged(bool value)
    {
        OnPropertyChanged(nameof(CanContinueFromWelcomeValidation));
    }

    /// <summary>
    /// The same derived flag also depends on the pass result, so both hooks raise it.
    /// </summary>
    partial void OnWelcomeConnectorValidationPassedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanContinueFromWelcomeValidation));
    }

    /// <summary>
    /// Showing or hiding the entry gate changes whether the gate's continue action is allowed.
    /// </summary>
    partial void OnIsOrganizationEntryGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanContinueOrganizationEntry));
    }

    /// <summary>
    /// Ignored outside demo mode. The role is set on DemoModeRuntime first, so that
    /// BuildDemoSession and the organization choices are rebuilt under the new role before the UI
    /// is notified.
    /// </summary>
    partial void OnDemoRoleChanged(string value)
    {
        if (!IsDemoMode)
        {
            return;
        }

        DemoModeRuntime.SetRole(value);
        BuildDemoSession();
        RebuildDemoOrganizationChoices();
        NotifyDemoState();
        NotificationService.ShowSuccess("Demo role changed", $"Now simulating {value}.");
    }

    /// <summary>
    /// In demo mode this applies the selected demo organization and returns before
    /// SaveSetupProfiles, so setup profiles are not saved on the demo path. The real path saves
    /// profiles before completing entry.
    /// </summary>
    [RelayCommand]
    private async Task ContinueOrganizationEntryAsync()
    {
        if (IsDemoMode)
        {
            await ApplyDemoOrganizationAsync(SelectedDemoOrganization);
            return;
        }

        SaveSetupProfiles();
        await CompleteOrganizationEntryAsync();
    }

    /// <summary>
    /// Administration toggles with Settings rather than Dashboard, while the home command always
    /// lands on Dashboard.
    /// </summary>
    [RelayCommand]
    private void ToggleAdministrationNavigation() => CurrentMode = CurrentMode == "Administration" ? "Settings" : "Administration";
    [RelayCommand]
    private void ToggleHomeNavigation() => CurrentMode = "Dashboard";

    [RelayCommand]
    private void ToggleAccountsNavigation() => CurrentMode = CurrentMode == "Accounts" ? "Dashboard" : "Accounts";

    [RelayCommand]
    private async Task SignInWithGoogle()
    {
        // A non-null user from GuardGoogleSignIn replaces the real sign-in. That user is applied
        // together with the selected demo organization, and the method returns before any token
        // source or busy state is touched.
        var guardedUser = DemoModeRuntime.GuardGoogleSignIn();
        if (guardedUser != null)
        {
            ApplyGoogleUser(guardedUser);
            await ApplyDemoOrganizationAsync(SelectedDemoOrganization);
            return;
        }

        // Any earlier sign-in still in flight is cancelled before its source is replaced.
        // CancelGoogleSignIn therefore always targets the newest attempt.
        _googleSignInCancellationTokenSource?.Cancel();
        _googleSignInCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _googleSignInCancellationTokenSource.Token;

        IsGoogleSignInBusy = true;
        GoogleSignInStatus = $"Opening Google sign-in for {TenantDomainDisplayValue}...";

        try
        {
            var result = await _googleAuthService.SignInAsync(cancellationToken);
            // Any unsuccessful result shows its status message. Only a result that was not
            // cancelled and has no user is logged as failed and raised as an error, so a
            // user-cancelled sign-in stays quiet.
            if (!result.IsSuccess || result.User == null)
            {
                GoogleSignInStatus = result.StatusMessage;
                if (!result.IsCancelled && result.User == null)
                {
                    AddDirectoryUserLog("Google Sign-In", result.StatusMessage, "Failed");
                    NotificationService.ShowError("Google sign-in did not complete", result.StatusMessage);
                }

                return;
            }

            ApplyGoogleUser(result.User);
            NotificationService.ShowSuccess("Google account connected", $"{result.User.Email} authenticated successfully.");
            AddDirectoryUserLog("Google Sign-In", $"{result.User.Email} authenticated for {TenantDomainDisplayValue} and access was evaluated.", "Success");
        }
        finally
        {
            // Runs on success, failure and exception alike, so the busy indicator cannot stay on.
            IsGoogleSignInBusy = false;
        }
    }

    [RelayCommand]
    private async Task LaunchIndependentDemo()
    {
        // Enters demo mode with no tenant and a generated demo user. It uses the first demo
        // organization choice, or a freshly created demo tenant when the choice list is empty.
        DemoModeRuntime.EnterWithoutTenant();
        ApplyTransientDemoState();
        ApplyGoogleUser(_googleAuthService.CreateDemoUser());
        ApplyDemoOrganizationSession(DemoOrganizationChoices.FirstOrDefault()?.Organization ?? DemoTenantService.CreateDemoTenant());
        // Organization entry is started without awaiting, so the entry notification below runs
        // while entry is still completing.
        _ = CompleteOrganizationEntryAsync();
        await NotifyDemoEntryCompletedAsync("Sandbox workspace", "Built-in mock tenant for testing layouts, data flow, and actions.");
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void CancelGoogleSignIn() => _googleSignInCancellationTokenSource?.Cancel();

    [RelayCommand]
    private async Task EnterDemoMode()
    {
        // When the selected demo organization cannot be loaded, this falls back to the tenant-less
        // sandbox demo.
        if (!TryLoadDemoOrganization(SelectedDemoOrganization))
        {
            await LaunchIndependentDemo();
            return;
        }

        // Enters demo mode under the current Google email. The null-forgiving operator relies on
        // TryLoadDemoOrganization having succeeded for the same selection.
        DemoModeRuntime.Enter(GoogleEmail);
        ApplyDemoOrganizationSession(SelectedDemoOrganization!);
        _ = CompleteOrganizationEntryAsync();
        await NotifyDemoEntryCompletedAsync("Demo session", "Sample tools are ready for layout testing and safe demonstrations.");
    }

    [RelayCommand]
    private async Task ProtectGoogleKeys()
    {
        // Finds the chosen storage option by key, ignoring case. If no option matches, the save
        // still goes ahead and the messages use the generic label "secure storage".
        var selected = DemoSecretStorageChoices.FirstOrDefault(c =>
            string.Equals(c.Key, WelcomeGoogleSecretStorage, StringComparison.OrdinalIgnoreCase));

        if (selected != null && !selected.IsAvailable)
        {
            WelcomeGoogleKeyImportStatus = $"{selected.Name} is not available on this device.";
            NotificationService.ShowInfo("Secure storage unavailable", WelcomeGoogleKeyImportStatus);
            return;
        }

        // Only macOS asks for confirmation before writing to Keychain. Other platforms go straight
        // to saving.
        if (OperatingSystem.IsMacOS())
        {
            var confirmed = await Window_helpers.ShowConfirmationAsync(
                "Save Google keys?",
                $"Workspace Admin Tools will save the keys for {TenantDomainDisplayValue} to macOS Keychain. This is more secure than storing them in the local database.");
            if (!confirmed)
            {
                WelcomeGoogleKeyImportStatus = "Secure storage was not approved.";
                return;
            }
        }

        WelcomeGoogleKeyImportStatus = "Saving Google keys to secure storage...";

        try
        {
            // The secrets are written before the setup session is saved, and the key status is
            // reloaded only after both writes. If the secret save throws, the session save and
            // status reload are skipped and the catch reports the error.
            var settings = BuildSetupSession().ConnectorSettings ?? new IntegrationConnectorSettings();
            await _secureConnectorSettingsStore.SaveSecretsAsync(TenantDomainDisplayValue, settings);
            _setupSessionStore.Save(BuildSetupSession());
            ReloadWelcomeGoogleKeyStatus();

            var savedLabel = selected?.Name ?? "secure storage";
            WelcomeGoogleKeyImportStatus = $"Google keys protected in {savedLabel}.";
            UpdateOnboardingGuidance();
            NotificationService.ShowSuccess("Keys protected", $"Google keys for {TenantDomainDisplayValue} are now in {savedLabel}.");
        }
        catch (Exception ex)
        {
            WelcomeGoogleKeyImportStatus = $"Could not save keys: {ex.Message}";
            NotificationService.ShowError("Secure storage failed", WelcomeGoogleKeyImportStatus);
        }
    }

    [RelayCommand]
    private async Task ReviewOriginalGoogleKeys()
    {
        // Loads whatever imported values remain for the current tenant domain.
        var review = await _secureConnectorSettingsStore.LoadReviewAsync(TenantDomainDisplayValue);

        // With no imported rows in the local database, the key status is refreshed and the edit
        // fields are left untouched.
        if (!review.HadLegacyRows)
        {
            WelcomeGoogleKeyImportStatus = "No original imported keys are stored in the local database right now.";
            ReloadWelcomeGoogleKeyStatus();
            return;
        }

        // Copies the imported GAM path, Apps Script URL and OAuth client values into the editable
        // welcome fields, so the user can inspect them before protecting them.
        WelcomeGoogleKeyImport = review.GamPath;
        WelcomeGoogleAppsScriptUrl = review.AppsScriptUrl;
        WelcomeGoogleClientId = review.OAuthClientId;
        WelcomeGoogleClientSecret = review.OAuthClientSecret;
        WelcomeGoogleKeyImportStatus = $"Review imported values for {TenantDomainDisplayValue}, then choose Protect these keys.";
        ReloadWelcomeGoogleKeyStatus();
    }

    [RelayCommand]
    private async Task DisconnectGoogle()
    {
        // In demo mode, disconnecting leaves demo mode entirely and restores the release UI
        // instead of signing out of Google.
        if (IsDemoMode)
        {
            DemoModeRuntime.ExitEntirely();
            RestoreReleaseModeUi();
            NotificationService.ShowInfo("Demo mode ended", "Entering a real organization will reload live settings and data.");
            return;
        }

        // Unlike SignOutGoogle, this also clears the connector-setup auth store and marks the
        // credential as unprotected.
        var google = await _googleAuthService.SignOutAsync();
        await _connectorSetupAuthStore.ClearAsync();

        // The service's own message is shown only if it still reports a signed-in account.
        // Otherwise a fixed "removed" message is shown.
        GoogleSignInStatus = google.IsSignedIn ? google.StatusMessage : "Cached Google account removed.";
        IsGoogleCredentialProtected = false;
        IsGoogleSignedIn = false;
        CurrentGoogleAdmin = null;
        GoogleEmail = "";
        GoogleProfileImageUrl = null;
        RecommendedModulesSummary = "Sign in to compare accessible recommendations.";
        AdminNameDisplayValue = "Signed out";
        AdminEmailDisplayValue = "";
        AdminRoleDisplayValue = "Workspace Administrator";
        AdminPhotoInitialsDisplayValue = AvatarInitialsHelper.FromUnknown(null, null);

        // Returns to Settings, then re-applies pinned modules and the automation map so both
        // reflect the signed-out state. Organization settings are not removed here.
        CurrentMode = "Settings";
        ApplyPinnedModules();
        RefreshAutomationMap();
        NotificationService.ShowInfo("Google account disconnected", $"Saved credential forgotten. {TenantDomainDisplayValue} organization settings were not deleted.");
        UpdateOnboardingGuidance();
    }

    [RelayCommand]
    private async Task SignOutGoogle()
    {
        // Same demo-mode exit as DisconnectGoogle.
        if (IsDemoMode)
        {
            DemoModeRuntime.ExitEntirely();
            RestoreReleaseModeUi();
            NotificationService.ShowInfo("Demo mode ended", "Entering a real organization will reload live settings and data.");
            return;
        }

        // Signs out through the auth service but keeps the connector-setup auth store and
        // IsGoogleCredentialProtected, which DisconnectGoogle clears. The placeholder display
        // values also differ from that method's.
        await _googleAuthService.SignOutAsync();
        IsGoogleSignedIn = false;
        CurrentGoogleAdmin = null;
        GoogleEmail = "";
        GoogleProfileImageUrl = null;
        RecommendedModulesSummary = "Sign in to compare accessible recommendations.";
        AdminNameDisplayValue = "Workspace Administrator";
        AdminEmailDisplayValue = "Email unavailable";
        AdminRoleDisplayValue = "Admin";
        AdminPhotoInitialsDisplayValue = AvatarInitialsHelper.FromUnknown(null, null);

        CurrentMode = "Settings";
        ApplyPinnedModules();
        RefreshAutomationMap();
        NotificationService.ShowInfo("Google account signed out", $"Organization settings for {TenantDomainDisplayValue} were preserved.");
        UpdateOnboardingGuidance();
    }

    [RelayCommand]
    private async Task StartWelcomeOrganizationSetup()
    {
        // Clears the pending flag, so finishing this wizard run completes organization entry
        // normally instead of opening manual organization setup.
        _pendingManualOrganizationAfterAuthentication = false;
        OpenSetupPopupFromEntry();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void CancelWelcomeOrganizationSetup()
    {
        // Leaves the wizard and shows the entry gate again. Setting the gate flag also re-raises
        // CanContinueOrganizationEntry through its change hook.
        IsWelcomeSetupMode = false;
        IsOrganizationEntryGateVisible = true;
        OrganizationEntryStatus = "Setup was cancelled. Enter a Google admin email to continue.";
    }

    [RelayCommand]
    private async Task ContinueWelcomeOrganizationSetup()
    {
        // Each call advances at most one step, and every gate returns early with a message when
        // its requirement is not met.
        if (WelcomeSetupStep == 0)
        {
            if (string.IsNullOrWhiteSpace(WelcomeGoogleEmail) || string.IsNullOrWhiteSpace(WelcomeTenantDomain))
            {
                NotificationService.ShowInfo("More setup information needed", "Enter the Google admin email and your Google Workspace domain.");
                return;
            }

            // Normalizes the domain: "  @example.org " becomes "example.org", because the spaces
            // are trimmed before the leading @ is removed.
            GoogleTenantDomain = WelcomeTenantDomain.Trim().TrimStart('@');
            WelcomeSetupStep = 1;
            return;
        }

        if (WelcomeSetupStep == 1)
        {
            // Detection is awaited here, unlike in the step-change hook, because the next step is
            // allowed only when it succeeds.
            await DetectWelcomeGam();
            if (WelcomeGamDetectionResult == null || !WelcomeGamDetectionResult.IsDetected)
            {
                WelcomeValidationStatus = "Install GAM7, then return here to run a controlled detection check.";
                NotificationService.ShowInfo("GAM was not detected yet", WelcomeValidationStatus);
                return;
            }

            // Moving to step 2 triggers OnWelcomeSetupStepChanged, which may start another
            // detection when the GAM connector is selected.
            WelcomeSetupStep = 2;
            return;
        }

        if (WelcomeSetupStep == 2)
        {
            // Step 2 advances only when validation has passed and is not still running.
            if (!CanContinueFromWelcomeValidation)
            {
                WelcomeValidationStatus = "Run connector validation and review the result before continuing.";
                return;
            }

            WelcomeSetupStep = 3;
            return;
        }

        if (WelcomeSetupStep == 3)
        {
            // Copies the trimmed wizard inputs into the stored preference properties before
            // SaveSetupProfiles, so the saved profiles hold the cleaned values.
            GoogleTenantDomain = WelcomeTenantDomain.Trim().TrimStart('@');
            GoogleAdminEmailPreference = WelcomeGoogleEmail.Trim();
            GoogleAppsScriptUrl = WelcomeGoogleAppsScriptUrl.Trim();
            GoogleOAuthClientId = WelcomeGoogleClientId.Trim();
            GoogleOAuthClientSecret = WelcomeGoogleClientSecret.Trim();
            // Resets confirmation, so step 4 always needs a fresh recovery-code confirmation even
            // if one was given earlier.
            WelcomeRecoveryCodesConfirmed = false;
            SaveSetupProfiles();
            UpdateOnboardingGuidance();
            WelcomeSetupStep = 4;
            return;
        }

        // Step 4 and later: finishing requires the recovery codes to have been confirmed.
        if (!WelcomeRecoveryCodesConfirmed)
        {
            NotificationService.ShowInfo("Confirm recovery codes", "Store the recovery phrase securely, then confirm recovery access before finishing.");
            return;
        }

        IsWelcomeSetupMode = false;

        // The pending flag is consumed once and manual organization setup starts without awaiting.
        // Otherwise organization entry completes before the ready notification.
        if (_pendingManualOrganizationAfterAuthentication)
        {
            _pendingManualOrganizationAfterAuthentication = false;
            _ = ManualOrganizationSetupAsync();
            return;
        }

        await CompleteOrganizationEntryAsync();
        await NotifyDemoEntryCompletedAsync("Organization ready", $"Settings for {TenantDomainDisplayValue} are loaded and ready.");
    }

    [RelayCommand]
    private async Task DetectWelcomeGam()
    {
        // The key-import field is used as the GAM path after trimming, and an empty path is passed
        // on unchanged.
        var path = WelcomeGoogleKeyImport.Trim();
        var result = await _gamConnectorValidationService.DetectAsync(path);
        // The result is stored for the later gates in the wizard, validation and tenant creation.
        WelcomeGamDetectionResult = result;
        WelcomeGamDetectionStatus = result.IsDetected
            ? result.Summary
            : "GAM was not detected yet. Install GAM7 or provide the path to gam/gam.exe, then run detection again.";
        UpdateOnboardingGuidance();
    }

    [RelayCommand]
    private async Task ValidateWelcomeConnector()
    {
        // The busy and pass flags are set first, so the continue button is disabled for the whole
        // run through their change hooks.
        IsValidatingWelcomeConnector = true;
        WelcomeConnectorValidationPassed = false;
        WelcomeDiagnosticResults.Clear();
        GuidedValidationSteps.Clear();
        WelcomeValidationStatus = "Starting connector validation...";

        try
        {
            // Reuses an earlier successful detection and probes again only when there was none or
            // it failed.
            if (WelcomeGamDetectionResult == null || !WelcomeGamDetectionResult.IsDetected)
            {
                WelcomeGamDetectionResult = await _gamConnectorValidationService.DetectAsync(WelcomeGoogleKeyImport);
                WelcomeGamDetectionStatus = WelcomeGamDetectionResult.Summary;
            }

            if (!WelcomeGamDetectionResult.IsDetected)
            {
                WelcomeValidationStatus = "GAM was not detected. Install GAM7 and run detection before validation.";
                NotificationService.ShowInfo("GAM was not detected", WelcomeValidationStatus);
                return;
            }

            // An empty config path is passed on as is, so GAM falls back to its default
            // configuration folder.
            var gamConfigPath = WelcomeGoogleKeyImport.Trim();

            if (gamConfigPath.Length == 0)
            {
                WelcomeValidationStatus = "Using GAM's default configuration folder, or inherited GAMCFGDIR when configured outside the app.";
            }

            WelcomeValidationStatus = "Assembling setup, commands, credentials, and tenant settings...";
            // The preflight always runs in Simple experience mode, whatever mode the stored
            // session had.
            var session = BuildSetupSession();
            session.ExperienceMode = ConnectorExperienceModes.Simple;
            var settings = session.ConnectorSettings ?? new IntegrationConnectorSettings();
            var preflight = await _gamConnectorValidationService.ValidateAsync(session, settings);
            // Diagnostics and the command plan are replaced before the validity check, so failed
            // preflight details are still shown.
            ReplaceGamConnectorDiagnostics(preflight);
            WelcomeGamCommandPlanResult = preflight.CommandPlan;

            if (!preflight.IsValid)
            {
                WelcomeValidationStatus = preflight.Summary;
                NotificationService.ShowInfo("Connector preflight failed", preflight.Summary);
                return;
            }

            // The GAM root is used only to label the status text. The read-only run below receives
            // the detection summary and config path.
            var effectiveGamPath = !string.IsNullOrWhiteSpace(settings.GamRoot)
                ? settings.GamRoot
                : "bundled GAMADV-XTD3";

            WelcomeValidationStatus = $"Running read-only Google check for {TenantDomainDisplayValue} with {effectiveGamPath}...";
            var result = await _gamConnectorValidationService.RunReadOnlyValidationAsync(WelcomeGamDetectionResult.Summary, gamConfigPath);
            WelcomeGoogleConnectionResult = result;

            // Confirmation is needed when the detected GAM is legacy or unknown, or when the
            // read-only run was not detected or its command failed.
            var shouldConfirm = WelcomeGamDetectionResult.IsLegacy || WelcomeGamDetectionResult.IsUnknown || !result.IsDetected || result.CommandFailed;
            if (shouldConfirm)
            {
                WelcomeConnectorRecommendation = ConnectorDetectionService.Detect(WelcomeGoogleKeyImport);
                // Looks in the raw output for the literal JSON fragment
                // "action":"google-api-required", ignoring case. A match switches to the Google
                // API connector without asking the user.
                var rawDecision = result.RawOutput.Contains("\"action\":\"google-api-required\"", StringComparison.OrdinalIgnoreCase)
                    ? "google-api-required"
                    : string.Empty;

                if (!string.IsNullOrWhiteSpace(rawDecision))
                {
                    // The right-hand side is fully evaluated before the assignment, so every
                    // WelcomeGamDetectionResult read inside the initializer still refers to the
                    // original GAM result. Its paths, version and connector name are carried into
                    // the override.
                    WelcomeGamDetectionResult = GamConnectorDetectionResult.ManualOverride(ConnectorTypes.GoogleApi, "Google API connector") with
                    {
                        GamRoot = WelcomeGamDetectionResult.GamRoot,
                        ExecutablePath = WelcomeGamDetectionResult.ExecutablePath,
                        VersionOutput = rawDecision.Contains("7.95", StringComparison.OrdinalIgnoreCase) ? "7.95" : WelcomeGamDetectionResult.VersionOutput,
                        Summary = "Google API connector selected",
                        DiagnosticDetails =
                        [
                            $"Original GAM7 connector: {WelcomeGamDetectionResult.ConnectorName}",
                            $"Version line: {(string.IsNullOrWhiteSpace(WelcomeGamDetectionResult.VersionOutput) ? "unavailable" : WelcomeGamDetectionResult.VersionOutput)}",
                            "Google GAMADV-XTD3 7.95 read-only probe reported Gam7Compatible=false.",
                            "Switching validation to Google API. GAM stays in compatibility troubleshooting mode."
                        ]
                    };
                    // This branch returns before the pass flag is set, so in this method
                    // WelcomeConnectorValidationPassed keeps the false value set on entry.
                    WelcomeGamDetectionStatus = WelcomeGamDetectionResult.Summary;
                    WelcomeConnectorRecommendation = FormatGamConnectorRecommendation(WelcomeGamDetectionResult);
                    UpdateOnboardingGuidance();
                    WelcomeValidationStatus = "GAM7 is not compatible with current Google APIs. Continuing with Google API diagnostics.";
                    ApplyGoogleApiValidationResult(
                        WelcomeGoogleConnectionResult,
                        WelcomeGamDetectionResult,
                        "GAM7 is not compatible with current Google APIs. Continuing with Google API diagnostics.");
                    NotificationService.ShowInfo(
                        "GAM7 registered as not compatible",
                        "GAM7 is not compatible with current Google APIs. Continuing with Google API diagnostics.");
                    return;
                }

                // Asks the user before changing the connector, showing the recommendation, the
                // target connector's display name and the suggested prompt.
                var confirmed = await Window_helpers.ShowConfirmationAsync(
                    "Confirm connector direction",
                    $"{WelcomeConnectorRecommendation}\n\nSwitch settings to {ConnectorTypes.DisplayName(WelcomeConnectorRecommendation.RecommendedConnectorType)}?\n\n{WelcomeConnectorRecommendation.SuggestedPromptText}");

                if (!confirmed)
                {
                    // If the user declines, the recommendation's warning becomes the status and
                    // validation stops without a pass.
                    WelcomeValidationStatus = WelcomeConnectorRecommendation.WarningMessage;
                    return;
                }

                // The recommended connector is applied, and the read-only check runs again so the
                // final result reflects the switch.
                WelcomeGoogleConnectorType = WelcomeConnectorRecommendation.IsGoogleApiRecommended
                    ? ConnectorTypes.GoogleApi
                    : ConnectorTypes.GamAdvXtd7;
                WelcomeValidationStatus = $"Re-running with {ConnectorTypes.DisplayName(WelcomeGoogleConnectorType)}...";
                result = await _gamConnectorValidationService.RunReadOnlyValidationAsync(WelcomeGamDetectionResult.Summary, gamConfigPath);
                WelcomeGoogleConnectionResult = result;
            }

            // The recommendation is computed again from the key-import path, whether or not the
            // confirmation branch ran, and its warning is shown.
            var actualRecommendation = ConnectorDetectionService.Detect(WelcomeGoogleKeyImport);
            WelcomeConnectorRecommendation = actualRecommendation;
            WelcomeCrossConnectorWarning = actualRecommendation.WarningMessage;
            // The GAM warning is filled in only when the result kind is GoogleApiRequired and
            // cleared otherwise.
            WelcomeGamConnectorWarning = result.Kind == GamConnectionResultKinds.GoogleApiRequired
                ? "GAM is not fully compatible with current Google APIs. Continuing with Google API diagnostics."
                : string.Empty;

            var summary = WelcomeGamCommandMap.Summarize(result.Items);
            // Patterns are tested in order: a full detection wins over a partial one, and anything
            // else falls to the summary plus next action.
            WelcomeValidationStatus = result switch
            {
                { IsDetected: true } => $"Validation passed (tenant-read check: connection established). GAM, credentials, authentication, and tenant access look usable. {summary}",
                { IsPartiallyDetected: true } => $"Some GAM validation passed, but one or more checks need review. {result.Summary} {summary} {result.NextAction}",
                _ => $"{result.Summary} {summary} {result.NextAction}"
            };
            UpdateOnboardingGuidance();

            // The pass flag follows the final result, and its change hook refreshes
            // CanContinueFromWelcomeValidation.
            WelcomeConnectorValidationPassed = result.IsDetected;
            // The config folder is saved only after a successful run with a non-empty path, so an
            // empty path never overwrites a stored folder.
            if (result.IsDetected && !string.IsNullOrWhiteSpace(gamConfigPath))
            {
                _setupSessionStore.SaveGamConfigFolderPath(gamConfigPath);
            }

            if (result.IsDetected)
            {
                NotificationService.ShowSuccess("Connector validation passed", summary);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends validation with its message as the status. The pass flag stays
            // false.
            WelcomeValidationStatus = $"Connector validation failed: {ex.Message}";
        }
        finally
        {
            // Clearing the busy flag re-raises the continue flag through its hook, even after an
            // exception.
            IsValidatingWelcomeConnector = false;
        }
    }

    [RelayCommand]
    private void ContinueFromWelcomeValidation()
    {
        // Continuing needs a passed validation that is not still running.
        if (!CanContinueFromWelcomeValidation)
        {
            NotificationService.ShowInfo("Connector required", "Run successful connector validation before continuing.");
            return;
        }

        // A user who is already signed in moves straight to the secure-setup step.
        if (IsSignedInToGoogle)
        {
            WelcomeSetupStep = 3;
            return;
        }

        // Otherwise the wizard is hidden, the auth dialog is shown, and sign-in starts without
        // awaiting, so this command returns at once.
        IsWelcomeSetupMode = false;
        PendingAction = "Choose a Google account";
        IsAuthDialogVisible = true;
        _ = SignInWithGoogle();
    }

    [RelayCommand]
    private async Task CreateWelcomeOrganization()
    {
        // Applies the same domain normalization as the wizard and requires both a domain and an
        // admin email.
        var cleanTenant = WelcomeTenantDomain.Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(cleanTenant) || string.IsNullOrWhiteSpace(WelcomeGoogleEmail))
        {
            NotificationService.ShowInfo("More setup information needed", "Enter the Google Workspace domain and a Google admin email before creating a workspace.");
            return;
        }

        GoogleTenantDomain = cleanTenant;
        WelcomeValidationStatus = $"Starting GAM creation for {cleanTenant}...";
        FinishWelcomeTimeLabel = "Preparing setup...";
        FinishWelcomeEtaLabel = "ETA around 15 min";
        // The dialog starts at 5 percent with closing disabled until the run ends one way or the
        // other.
        FinishWelcomeProgressPercent = 5;
        FinishWelcomeCanClose = false;

        // Progress<T> captures the current synchronization context when it is constructed, so
        // these updates are posted back to the context that created it. A message longer than 72
        // characters is cut to its first 72 in the label, and every message sets the bar to 45.
        var progress = new Progress<string>(message =>
        {
            WelcomeGamSetupMessages.Add(message);
            WelcomeValidationStatus = message;
            FinishWelcomeTimeLabel = message.Length > 72 ? message[..72] : message;
            FinishWelcomeProgressPercent = 45;
        });

        var session = BuildSetupSession();
        // Default connector settings are loaded only when the built session has none, keyed by the
        // cleaned domain and trimmed email.
        session.ConnectorSettings ??= _connectorSettingsService.LoadOrCreateDefault(cleanTenant, WelcomeGoogleEmail.Trim());

        // Reuses an existing detection, probes once more if needed, and stops if GAM is still not
        // found.
        if (WelcomeGamDetectionResult == null || !WelcomeGamDetectionResult.IsDetected)
        {
            await DetectWelcomeGam();
        }

        if (WelcomeGamDetectionResult == null || !WelcomeGamDetectionResult.IsDetected)
        {
            WelcomeValidationStatus = "GAM was not detected. Install GAM7 and return to this step before creating a new organization.";
            NotificationService.ShowInfo("GAM was not detected", WelcomeValidationStatus);
            return;
        }

        // The user must confirm that they will stay with the roughly 15-minute run. Declining
        // stops here while the wizard is still open.
        var idleCheck = await Window_helpers.ShowConfirmationAsync(
            "Idle check required",
            "Organization creation can take about 15 minutes on a new tenant. Your terminal window is shown on your screen during GAM setup so it is easily found.\n\nDo not leave the terminal unattended, and keep internet connectivity stable for the duration of the process.\n\nStart when you are ready.");

        if (!idleCheck)
        {
            WelcomeValidationStatus = "GAM creation was not started.";
            return;
        }

        // The wizard is hidden and the finish dialog opens with a 15-minute estimate before the
        // long-running creation call begins.
        IsWelcomeSetupMode = false;
        ShowFinishWelcomeDialog(
            "Creating a new organization with a fresh admin, service accounts, domain, OAuth project, Gmail delegation, API enablement, and security-code baseline.",
            15);
        // fullWipe is false, so creation runs without a full wipe and reports progress through the
        // callback above.
        var result = await _gamConnectorValidationService.RunCreationValidationAsync(
            session,
            WelcomeGamDetectionResult.Summary,
            fullWipe: false,
            progress: progress);
        WelcomeGoogleConnectionResult = result;
        ReplaceGamConnectorDiagnostics(result.Diagnostics);
        WelcomeGamCommandPlanResult = result.CommandPlan;
        // The streamed progress lines are replaced by the final raw output, one entry per
        // non-empty line.
        WelcomeGamSetupMessages.Clear();
        foreach (var line in result.RawOutput.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
        {
            WelcomeGamSetupMessages.Add(line);
        }

        WelcomeValidationStatus = $"{result.Summary} {result.NextAction}";
        UpdateOnboardingGuidance();

        // On failure the dialog becomes closable at 0 percent, the window returns to the normal
        // state and the changelog is hidden, so the error stays in view.
        if (!result.IsDetected)
        {
            FinishWelcomeTimeLabel = "Setup stopped: GAM reported an error";
            FinishWelcomeProgressPercent = 0;
            FinishWelcomeCanClose = true;
            WindowStateDisplayValue = WindowState.Normal;
            IsChangelogVisible = false;
            NotificationService.ShowInfo("GAM setup needs attention", result.Summary);
            return;
        }

        // A successful creation counts as a passed validation, and the recommendation and GAM
        // warning are set as in the Google API path.
        WelcomeConnectorValidationPassed = true;
        WelcomeConnectorRecommendation = ConnectorDetectionService.Detect(WelcomeGoogleKeyImport);
        WelcomeGamConnectorWarning = "GAM is not fully compatible with current Google APIs. Continuing with Google API diagnostics.";
        // The tenant must be set on the auth service before sign-in, so authentication targets the
        // newly created domain. Completion continues only when that sign-in succeeds.
        _googleAuthService.TenantDomain = cleanTenant;
        var signInResult = await _googleAuthService.SignInAsync();
        if (!signInResult.IsSuccess || signInResult.User == null)
        {
            WelcomeValidationStatus = signInResult.StatusMessage;
            FinishWelcomeTimeLabel = "Setup stopped: Google sign-in did not complete";
            FinishWelcomeProgressPercent = 0;
            FinishWelcomeCanClose = true;
            NotificationService.ShowInfo("Google sign-in did not complete", signInResult.StatusMessage);
            return;
        }
        // Progress moves to 90 percent before the post-authentication save and to 100 only after
        // it completes.
        FinishWelcomeTimeLabel = "Saving organization settings and recovery codes...";
        FinishWelcomeProgressPercent = 90;
        await CompleteWelcomeAfterAuthenticationAsync();
        FinishWelcomeTimeLabel = "Setup complete";
        FinishWelcomeProgressPercent = 100;
        FinishWelcomeCanClose = true;
    }

    [RelayCommand]
    private async Task FinishWelcomeOrganizationSetup()
    {
        // Shares the final-step logic with ContinueWelcomeOrganizationSetup but ends without the
        // "Organization ready" notification.
        if (!WelcomeRecoveryCodesConfirmed)
        {
            NotificationService.ShowInfo("Confirm recovery codes", "Store the recovery phrase securely, then confirm recovery access before finishing.");
            return;
        }

        IsWelcomeSetupMode = false;

        // Consumes the pending flag once and starts manual organization setup without awaiting.
        if (_pendingManualOrganizationAfterAuthentication)
        {
            _pendingManualOrganizationAfterAuthentication = false;
            _ = ManualOrganizationSetupAsync();
            return;
        }

        await CompleteOrganizationEntryAsync();
    }

    [RelayCommand]
    private async Task UseRecoveryCode()
    {
        // This command only resets the window position, and the awaited completed task keeps its
        // async signature.
        ResetWindowPosition();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ToggleSidebar()
    {
        // Flips the collapsed state, and the awaited completed task only keeps the async form.
        IsSidebarCollapsed = !IsSidebarCollapsed;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each navigation toggle opens its mode, and pressing it again while that mode is showing
    /// returns to Dashboard.
    /// </summary>
    [RelayCommand]
    private void ToggleDirectorySyncNavigation() => CurrentMode = CurrentMode == "DirectorySync" ? "Dashboard" : "DirectorySync";
    [RelayCommand]
    private void ToggleGoogleWorkspaceNavigation() => CurrentMode = CurrentMode == "GoogleWorkspace" ? "Dashboard" : "GoogleWorkspace";
    [RelayCommand]
    private void ToggleGmailNavigation() => CurrentMode = CurrentMode == "Gmail" ? "Dashboard" : "Gmail";
    [RelayCommand]
    private void ToggleGroupsNavigation() => CurrentMode = CurrentMode == "Groups" ? "Dashboard" : "Groups";
    [RelayCommand]
    private void ToggleCalendarNavigation() => CurrentMode = CurrentMode == "Calendar" ? "Dashboard" : "Calendar";
    [RelayCommand]
    private void ToggleDriveNavigation() => CurrentMode = CurrentMode == "Drive" ? "Dashboard" : "Drive";
    [RelayCommand]
    private void ToggleLicensingNavigation() => CurrentMode = CurrentMode == "Licensing" ? "Dashboard" : "Licensing";
    /// <summary>
    /// Unlike the toggle, this always selects Licensing.
    /// </summary>
    [RelayCommand]
    private void ShowLicensingOverview() => CurrentMode = "Licensing";
    /// <summary>
    /// Each report's service call is passed as a delegate. It starts only when
    /// RunLicensingReportAsync invokes it, and the call is wrapped by AddBusyLogAsync under the
    /// "Licensing" log name.
    /// </summary>
    [RelayCommand]
    private async Task ShowLicensingAdminsAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Administrators", () => _licensingReportService.GoogleWorkspaceAdministratorsAsync()));
    [RelayCommand]
    private async Task ShowLicensingProductsAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Assigned Products", () => _licensingReportService.AssignedProductsAsync()));
    [RelayCommand]
    private async Task ShowLicensingPlansAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Assigned SKUs", () => _licensingReportService.AssignedSkusAsync()));
    [RelayCommand]
    private async Task ShowLicensingLicensesAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Licenses", () => _licensingReportService.LicensesAsync()));
    [RelayCommand]
    private async Task ShowLicensingOrganizationsAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Organizations and Departments", () => _licensingReportService.OrganizationsAndDepartmentsAsync()));
    [RelayCommand]
    private async Task ShowLicensingInquiriesAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Inquiries & Support", () => _licensingReportService.InquiriesAndSupportAsync()));
    [RelayCommand]
    private async Task ShowLicensingFeedbackAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Feedback", () => _licensingReportService.FeedbackAsync()));
    [RelayCommand]
    private async Task ShowLicensingTermsAsync() => await AddBusyLogAsync("Licensing", () => RunLicensingReportAsync("Terms & Conditions", () => _licensingReportService.TermsAndConditionsAsync()));
    /// <summary>
    /// Always selects Dashboard, whatever the current mode is.
    /// </summary>
    [RelayCommand]
    private void ShowDashboard() => CurrentMode = "Dashboard";

    /// <summary>
    /// The Users view is selected through SetUserSection rather than by setting CurrentMode
    /// directly.
    /// </summary>
    [RelayCommand]
    private void ShowUsers() => SetUserSection("Users");

    /// <summary>
    /// Selects the Ixmelix mode and sets StaffingStatus to its ready message.
    /// </summary>
    [RelayCommand]
    private void ShowIxmelix()
    {
        CurrentMode = "Ixmelix";
        StaffingStatus = "Customer Intelligence is ready.";
    }

    /// <summary>
    /// Each Directory Sync command passes a section name to SetDirectorySyncSection.
    /// ShowSensitiveUsers and ShowDirectorySyncUsers both pass "Users", so they land on the same
    /// section.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncOverview() => SetDirectorySyncSection("Overview");

    [RelayCommand]
    private void ShowDirectorySyncCompare() => SetDirectorySyncSection("Compare");

    [RelayCommand]
    private void ShowSensitiveUsers() => SetDirectorySyncSection("Users");

    [RelayCommand]
    private void ShowDirectorySyncOrganizations() => SetDirectorySyncSection("Organizations");

    [RelayCommand]
    private void ShowDirectorySyncUsers() => SetDirectorySyncSection("Users");

    [RelayCommand]
    private void ShowDirectorySyncContacts() => SetDirectorySyncSection("Contacts");
}

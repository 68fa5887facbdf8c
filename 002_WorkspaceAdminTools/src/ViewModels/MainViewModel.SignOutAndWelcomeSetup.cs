/*
 * Handles the ways a session ends, cleanup of original Google key files, and the organization
 * welcome wizard for this view model. Disconnect, manual sign-out and inactivity sign-out all end
 * in SignOutCoreAsync, which uses the _endingSession flag to block re-entry. The wizard keeps its
 * position in WelcomeSetupStep (1 to 5), and its commands move between those steps. Connector
 * validation creates _welcomeValidationCancellation and the Back command may cancel it, so the two
 * share that token source. Key cleanup reloads the stored organization profiles and checks the
 * selected organization again after every await before it deletes anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Finds recorded original key files whose protected copy is referenced by the selected
    /// organization and whose source path no organization still references. It asks for
    /// confirmation, then deletes only those files. Paths come from reflection: every string
    /// property of GoogleApiConnectorSettings whose name ends in "Path" counts.
    /// </summary>
    [RelayCommand]
    private async Task ReviewOriginalGoogleKeys()
    {
        if (!HasMainAccess || !RequirePermission(OrganizationPermission.ManageOrganization)) return;
        var selected = _organizationContext.Current.ActiveOrganization;
        // Does nothing unless the context's active organization, SelectedOrganization and the
        // isolation selection all name the same organization.
        if (selected == null || selected.Id != SelectedOrganization?.Id || OrganizationViewIsolation.SelectedId != selected.Id) return;
        // Records the isolation generation so the local check below can tell whether the view
        // switched organizations during an await.
        var generation = OrganizationViewIsolation.Generation;

        // Returns true only while the generation and both selected ids still match the values
        // captured before the first await.
        bool IsSelectedGeneration() =>
            OrganizationViewIsolation.Generation == generation
            && OrganizationViewIsolation.SelectedId == selected.Id
            && SelectedOrganization?.Id == selected.Id;

        try
        {
            var document = await _welcomeOrganizationProfiles.LoadAsync();
            // Collects full paths referenced by any organization. On Windows the comparison
            // ignores case, so "C:\Keys\a.json" and "c:\keys\A.json" count as one path there but
            // as two paths elsewhere.
            var configured = document.Organizations
                .SelectMany(o => typeof(GoogleApiConnectorSettings).GetProperties()
                    .Where(p => p.PropertyType == typeof(string) && p.Name.EndsWith("Path", StringComparison.Ordinal))
                    .Select(p => p.GetValue(o.GoogleApi) as string))
                .Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath)
                .ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            if (!IsSelectedGeneration()) return;
            // Uses the same reflection scan, limited to the selected organization, so only copies
            // belonging to this organization become candidates.
            var selectedCopies = document.Organizations
                .Where(o => o.Id == selected.Id)
                .SelectMany(org => typeof(GoogleApiConnectorSettings).GetProperties()
                    .Where(p => p.PropertyType == typeof(string) && p.Name.EndsWith("Path", StringComparison.Ordinal))
                    .Select(p => p.GetValue(org.GoogleApi) as string))
                .Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath)
                .ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // A candidate needs both conditions: its protected copy belongs to the selected
            // organization, and its source appears in no organization's configuration.
            var candidates = ManagedGoogleCredentialStore.OriginalFilesForReview()
                .Where(x => selectedCopies.Contains(Path.GetFullPath(x.ProtectedCopy)) && !configured.Contains(Path.GetFullPath(x.Source))).ToArray();
            // An empty candidate list only produces an informational dialog, and nothing is
            // deleted.
            if (candidates.Length == 0) { await DialogService.ShowAsync("Original key files", "No recorded, unused original files are available for cleanup. WAT does not search for or delete unrecorded originals."); return; }
            if (!await DialogService.ConfirmHighImpactAsync("Delete reviewed original key files?", "Local WAT storage", string.Join("\n", candidates.Select(x => x.Source)), "Delete only these unchanged originals after verifying their protected copies. Originals still referenced by WAT are excluded. Other apps may still use these originals; review every path.", "Delete originals")) return;
            // The profiles are loaded again because the confirmation dialog can stay open while
            // the configuration changes.
            document = await _welcomeOrganizationProfiles.LoadAsync();
            configured = document.Organizations
                .SelectMany(o => typeof(GoogleApiConnectorSettings).GetProperties()
                    .Where(p => p.PropertyType == typeof(string) && p.Name.EndsWith("Path", StringComparison.Ordinal))
                    .Select(p => p.GetValue(o.GoogleApi) as string))
                .Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath)
                .ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // If the view switched organizations or any candidate source is now referenced, the
            // whole batch is rejected before the first deletion.
            if (!IsSelectedGeneration() || candidates.Any(x => configured.Contains(Path.GetFullPath(x.Source)))) throw new InvalidOperationException("Configuration changed during review. No original files were deleted. Review the files again.");
            var deleted = 0;
            // If DeleteReviewedOriginal throws partway through, earlier deletions remain and the
            // catch below shows the error instead of the count.
            foreach (var item in candidates) { ManagedGoogleCredentialStore.DeleteReviewedOriginal(item); deleted++; }
            await DialogService.ShowAsync("Original cleanup complete", $"Deleted {deleted:N0} verified original file(s). Protected copies were retained.");
        }
        catch (Exception ex) { await DialogService.ShowAsync("Original cleanup stopped", ex.Message); }
    }
    /// <summary>
    /// After confirmation it pauses archive jobs, revokes Google access and then signs out, in that
    /// order. An exception at any step skips the remaining steps and shows the error message.
    /// </summary>
    [RelayCommand]
    private async Task DisconnectGoogle()
    {
        if (IsDemoMode) return;
        if (!await DialogService.ConfirmAsync("Disconnect Google and revoke access?", "Pause archives, revoke WAT's Google authorization, remove its saved login token and sign out. Reconnecting requires Google sign-in. Service-account keys are managed separately.", "Disconnect and revoke")) return;
        try { Services.Admin.GmailArchiveJobManager.Instance.Pause(); await _googleIdentityService.DisconnectGoogleAsync(); await SignOutCoreAsync(); await DialogService.ShowAsync("Google disconnected", "Google authorization was revoked and the saved WAT login token was removed."); }
        catch (Exception ex) { await DialogService.ShowAsync("Disconnection needs attention", ex.Message); }
    }

    /// <summary>
    /// Both the manual command and the inactivity entry point run the same core sign-out.
    /// </summary>
    [RelayCommand]
    private Task SignOutGoogle() => SignOutCoreAsync();

    public Task SignOutForInactivityAsync() => SignOutCoreAsync();

    /// <summary>
    /// Takes one of three paths: standalone demo isolation, in-app demo mode, or a real session.
    /// Only the real-session path uses the _endingSession guard.
    /// </summary>
    private async Task SignOutCoreAsync()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            PrepareStandaloneDemoSignedOutState();
            await Task.CompletedTask;
            return;
        }

        // Demo mode only resets access flags, returns to Dashboard and resets demo data. No
        // identity service or cache is touched.
        if (IsDemoMode)
        {
            HasMainAccess = false;
            HasNoOrganizationAccess = false;
            IsWelcomeSetupVisible = false;
            Navigation.Navigate(_dashboard, "Dashboard", "Ready");
            ResetDemoMode();
            IdentityStatus = "Not signed in";
            return;
        }
        // A second call made while sign-out is running returns at once. It does not wait for the
        // first call to finish.
        if (_endingSession) return;
        _endingSession = true;
        // The identity session counter is incremented before the first await of sign-out.
        _identitySessionGeneration++;
        try
        {
            BeginContentProcessing("Signing out...");
            // Gives running page work up to five seconds to finish before credentials and caches
            // are cleared.
            await WaitForActivePageWorkToDrainAsync(TimeSpan.FromSeconds(5));
            // Cancels any pending interactive sign-in and its countdown so a late sign-in result
            // does not arrive after sign-out.
            _googleSignInCancellation?.Cancel();
            StopGoogleSignInCountdown();

            // Remove authorization from display before account services are reset.
            AuthenticatedUser = null;
            _cloudSession = null;

            // User, group and credential caches are cleared before the identity service signs out.
            UserAdminService.InvalidateAllCaches();
            GroupAdminService.ClearDirectoryCache();
            GoogleDirectoryApiClient.ClearCredentialCache();
            await _googleIdentityService.SignOutAsync();

            HasMainAccess = false;
            HasNoOrganizationAccess = false;
            IsWelcomeSetupVisible = false;
            _organizationEntryConfirmedForSession = false;
            IsOrganizationEntryGateVisible = false;
            IsExpiredLicenseGateVisible = IsOverSeatLicenseGateVisible = IsDisabledOrganizationGateVisible = false;
            IsStartupInitializing = IsSigningIn = false;
            // EndContentProcessing also runs in finally, which covers the case where an earlier
            // step throws.
            EndContentProcessing();
            IdentityStatus = "Not signed in";

            // Let queued UI work complete before releasing organization
            // isolation and switching to Dashboard.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Organization isolation is released before navigating and before the organization
            // collections are cleared.
            OrganizationViewIsolation.Select(null);
            Navigation.Navigate(_dashboard, "Dashboard", "Ready");
            SelectedOrganization = null;
            Organizations.Clear();
            OrganizationChoices.Clear();
            WelcomeOrganizationName = WelcomeOrganizationDomain = "";
            // Sensitive recovery codes held by the member view are cleared as part of ending the
            // session.
            _organizationMembers.ClearSensitiveRecoveryCodes();
            NotifyPermissionState();
        }
        finally
        {
            // Resetting the guard here lets a later sign-out run even when this attempt failed
            // partway.
            EndContentProcessing();
            _endingSession = false;
        }
    }

    /// <summary>
    /// Only opens setup for a signed-in user with no organization access. Under the standalone demo
    /// gate it does nothing.
    /// </summary>
    [RelayCommand]
    private async Task StartWelcomeOrganizationSetup()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            return;
        }

        if (!IsSignedIn || !HasNoOrganizationAccess) return;
        await OpenAdditionalOrganizationSetupAsync();
    }

    /// <summary>
    /// Shows FirstLaunchWindow as a modal dialog owned by the desktop main window, and only
    /// continues when the dialog returns true. For example, with a refreshed session holding zero
    /// organizations and no license admin, HasNoOrganizationAccess becomes true and HasMainAccess
    /// false. If _cloudSession is null, HasNoOrganizationAccess is false and HasMainAccess follows
    /// IsLicenseAdmin.
    /// </summary>
    private async Task OpenAdditionalOrganizationSetupAsync()
    {
        // Returns without a dialog when there is no cloud session or no classic desktop lifetime
        // with a main window.
        if (!IsSignedIn || _cloudSession == null || Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner }) return;
        if (!await new Views.Setup.FirstLaunchWindow(_googleIdentityService, _cloudSession, true).ShowDialog<bool>(owner)) return;
        await RefreshSessionForOrganizationCreationAsync();
        await _organizations.RefreshAsync();
        HasNoOrganizationAccess = _cloudSession?.Organizations.Count == 0 && !IsLicenseAdmin;
        HasMainAccess = (_cloudSession?.Organizations.Count ?? 0) > 0 || IsLicenseAdmin;
        ApplyOrganizationContext(_organizationContext.Current);
        NavigateToRoleDefault();
    }

    /// <summary>
    /// Ignored while an organization is being created. Otherwise it resets every wizard field,
    /// including the cloud progress flags, and returns to step 1.
    /// </summary>
    [RelayCommand]
    private void CancelWelcomeOrganizationSetup()
    {
        if (IsCreatingWelcomeOrganization) return;
        IsWelcomeSetupVisible = false;
        WelcomeSetupStep = 1;
        WelcomeCloudSetupStatus = "Ready to create the secure cloud organization.";
        WelcomeCloudOrganizationCreated = false;
        WelcomeOwnerConfigured = false;
        WelcomeAuditStorageProvisioned = false;
        WelcomeLocalConfigurationSaved = false;
        WelcomeCloudSetupCompleted = false;
        WelcomeOrganizationName = "";
        WelcomeOrganizationDomain = "";
        WelcomeGamExecutablePath = "";
        WelcomeGamConfigurationDirectory = "";
        WelcomeGamSection = "";
        WelcomeGoogleServiceAccountPath = "";
        WelcomeGoogleAdministratorEmail = "";
        WelcomeGoogleApiOverridesEnabled = false;
        WelcomeGoogleDirectoryServiceAccountPath = "";
        WelcomeGoogleGmailServiceAccountPath = "";
        WelcomeGoogleCalendarServiceAccountPath = "";
        WelcomeGoogleDriveServiceAccountPath = "";
        WelcomeGoogleReportsServiceAccountPath = "";
        IdentityStatus = "No organization access";
    }

    [RelayCommand]
    private async Task ContinueWelcomeOrganizationSetup()
    {
        var name = WelcomeOrganizationName.Trim();
        var domain = WelcomeOrganizationDomain.Trim().TrimStart('@').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(domain) || !domain.Contains('.') || domain.Contains(' '))
        {
            await DialogService.ShowAsync("Organization setup", "Enter an organization name and a valid primary domain.");
            return;
        }

        // The normalized domain is written back, so GAM detection and the built profile use the
        // cleaned value.
        WelcomeOrganizationDomain = domain;
        WelcomeSetupStep = 2;
        IdentityStatus = "Configure your organization connector";
    }

    /// <summary>
    /// While validation runs it cancels the run and clears the pass flag, then steps back one. The
    /// step never goes below 1, and creation in progress blocks the command.
    /// </summary>
    [RelayCommand]
    private void BackWelcomeOrganizationSetup()
    {
        if (IsCreatingWelcomeOrganization) return;
        if (IsValidatingWelcomeConnector)
        {
            _welcomeValidationCancellation?.Cancel();
            WelcomeConnectorValidationPassed = false;
            WelcomeValidationStatus = "Connector validation cancelled.";
        }
        if (WelcomeSetupStep > 1)
        {
            WelcomeSetupStep--;
            IdentityStatus = WelcomeSetupStep == 1
                ? "Set up your organization"
                : "Configure your organization connector";
        }
    }

    /// <summary>
    /// These titles change only with IsWelcomeLocalConnectorSetup, which separates saving the
    /// connector on this device from creating a cloud organization.
    /// </summary>
    public string WelcomeSetupTitle => IsWelcomeLocalConnectorSetup
        ? "Set up organization on this device"
        : "Set up a new organization";

    public string WelcomeSecureSetupTitle => IsWelcomeLocalConnectorSetup
        ? "Save connector configuration"
        : "Secure cloud setup";

    public string WelcomeSecureSetupButtonText => IsWelcomeLocalConnectorSetup
        ? "Save on this device"
        : "Create secure organization";

    /// <summary>
    /// Each step number from 1 to 5 maps to exactly one of these visibility flags.
    /// </summary>
    public bool IsWelcomeOrganizationStep => WelcomeSetupStep == 1;
    public bool IsWelcomeConnectorStep => WelcomeSetupStep == 2;
    public bool IsWelcomeValidationStep => WelcomeSetupStep == 3;
    public bool IsWelcomeSecureSetupStep => WelcomeSetupStep == 4;
    public bool IsWelcomeCompleteStep => WelcomeSetupStep == 5;
    /// <summary>
    /// Continuing needs a finished run that passed. A run in progress keeps the button disabled
    /// even if the flag is true.
    /// </summary>
    public bool CanContinueFromWelcomeValidation => WelcomeConnectorValidationPassed && !IsValidatingWelcomeConnector;
    /// <summary>
    /// The connector type is compared case-insensitively against its display strings "GAM" and
    /// "Google API".
    /// </summary>
    public bool IsWelcomeGamConnector => string.Equals(WelcomeConnectorType, "GAM", StringComparison.OrdinalIgnoreCase);
    public bool IsWelcomeGoogleApiConnector => string.Equals(WelcomeConnectorType, "Google API", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs GAM discovery for the welcome domain, passing the executable paths of existing GAM
    /// organizations as known locations. The flag stops overlapping runs. The section list is
    /// always cleared first, and a miss also clears the path, directory and section fields.
    /// </summary>
    [RelayCommand]
    private async Task DetectWelcomeGam()
    {
        if (IsDetectingWelcomeGam) return;
        try
        {
            IsDetectingWelcomeGam = true;
            WelcomeGamDetectionStatus = "Detecting GAM...";

            var knownPaths = Organizations
                .Where(organization => organization.ConnectorType == ConnectorType.Gam)
                .Select(organization => organization.Gam.ExecutablePath);

            var result = await _gamEnvironmentDiscovery.DetectAsync(
                WelcomeOrganizationDomain,
                knownPaths);

            WelcomeGamSections.Clear();

            if (!result.Found)
            {
                WelcomeGamExecutablePath = string.Empty;
                WelcomeGamConfigurationDirectory = string.Empty;
                WelcomeGamSection = string.Empty;
                WelcomeGamDetectionStatus = result.Status;
                return;
            }

            WelcomeGamExecutablePath = result.ExecutablePath;
            WelcomeGamConfigurationDirectory = result.ConfigurationDirectory;
            foreach (var section in result.Sections) WelcomeGamSections.Add(section);
            WelcomeGamSection = result.SuggestedSection;
            // A found executable without a configuration directory gets a status telling the user
            // to finish GAM setup and run detection again.
            WelcomeGamDetectionStatus = string.IsNullOrWhiteSpace(result.ConfigurationDirectory)
                ? "GAM is installed, but its configuration was not detected. Complete GAM setup and authorization, then click Detect again."
                : $"GAM installation and configuration detected. {result.Sections.Count:N0} configuration section(s) found. Continue to Connector setup.";
        }
        catch (Exception ex)
        {
            WelcomeGamDetectionStatus = "GAM detection failed: " + ex.Message;
        }
        finally
        {
            IsDetectingWelcomeGam = false;
        }
    }

    /// <summary>
    /// Any connector type other than "GAM" produces a Google API profile. Both settings blocks are
    /// filled either way. The section defaults to "DEFAULT", and per-API key paths stay empty
    /// unless overrides are enabled.
    /// </summary>
    private OrganizationProfile BuildWelcomeOrganizationProfile()
    {
        var gam = string.Equals(WelcomeConnectorType, "GAM", StringComparison.OrdinalIgnoreCase);
        return new OrganizationProfile
        {
            Name = WelcomeOrganizationName.Trim(),
            Domain = WelcomeOrganizationDomain.Trim().TrimStart('@').ToLowerInvariant(),
            ConnectorType = gam ? ConnectorType.Gam : ConnectorType.GoogleApi,
            IsEnabled = true,
            Gam = new GamConnectorSettings
            {
                ExecutablePath = WelcomeGamExecutablePath.Trim(),
                ConfigurationDirectory = WelcomeGamConfigurationDirectory.Trim(),
                Section = string.IsNullOrWhiteSpace(WelcomeGamSection) ? "DEFAULT" : WelcomeGamSection.Trim()
            },
            GoogleApi = new GoogleApiConnectorSettings
            {
                PrimaryServiceAccountPath = WelcomeGoogleServiceAccountPath.Trim(),
                AdministratorEmail = WelcomeGoogleAdministratorEmail.Trim(),
                DirectoryServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleDirectoryServiceAccountPath.Trim() : "",
                GmailServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleGmailServiceAccountPath.Trim() : "",
                CalendarServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleCalendarServiceAccountPath.Trim() : "",
                DriveServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleDriveServiceAccountPath.Trim() : "",
                ReportsServiceAccountPath = WelcomeGoogleApiOverridesEnabled ? WelcomeGoogleReportsServiceAccountPath.Trim() : ""
            }
        };
    }

    /// <summary>
    /// Local profile validation runs first and stops at step 2 with the error list. Only after that
    /// does the wizard move to step 3 and run the diagnostics.
    /// </summary>
    [RelayCommand]
    private async Task ValidateWelcomeConnector()
    {
        if (IsValidatingWelcomeConnector) return;

        var profile = BuildWelcomeOrganizationProfile();
        var errors = OrganizationProfileValidator.Validate(profile);
        if (errors.Count > 0)
        {
            await DialogService.ShowAsync("Connector configuration", string.Join(Environment.NewLine, errors));
            return;
        }

        WelcomeSetupStep = 3;
        WelcomeConnectorValidationPassed = false;
        WelcomeDiagnosticResults.Clear();
        WelcomeValidationStatus = "Testing connector access...";

        try
        {
            IsValidatingWelcomeConnector = true;
            // Disposes any earlier token source before a new one is created for this run.
            _welcomeValidationCancellation?.Dispose();
            _welcomeValidationCancellation = new CancellationTokenSource();
            var cancellationToken = _welcomeValidationCancellation.Token;
            var diagnostics = await _welcomeDiagnostics.RunAsync(
                profile,
                (message, result) =>
                {
                    // After cancellation, late progress reports are ignored so they cannot
                    // overwrite the cancelled status.
                    if (cancellationToken.IsCancellationRequested) return;
                    WelcomeValidationStatus = message;
                    if (result == null) return;

                    // Results are upserted by key, ignoring case, so a repeated check replaces its
                    // earlier row instead of adding a second one.
                    var existing = WelcomeDiagnosticResults
                        .FirstOrDefault(item => string.Equals(
                            item.Key,
                            result.Key,
                            StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        WelcomeDiagnosticResults.Add(result);
                    }
                    else
                    {
                        var index = WelcomeDiagnosticResults.IndexOf(existing);
                        WelcomeDiagnosticResults[index] = result;
                    }
                },
                cancellationToken);

            // When the run ends, the list built from progress reports is replaced by the final
            // result set.
            WelcomeDiagnosticResults.Clear();
            foreach (var result in diagnostics)
                WelcomeDiagnosticResults.Add(result);

            // Checks that are not required never block progress. An empty result list also passes,
            // because All returns true on an empty sequence.
            WelcomeConnectorValidationPassed = diagnostics.All(result =>
                !result.IsRequired || result.Status == ConnectorDiagnosticStatus.Passed);
            WelcomeValidationStatus = WelcomeConnectorValidationPassed
                ? "Connector validation passed. You can continue to secure cloud setup."
                : "Connector validation failed. Review the failed checks, go back, correct the configuration, and test again.";
        }
        catch (OperationCanceledException)
        {
            WelcomeConnectorValidationPassed = false;
            // The cancelled status is only written while step 3 is still showing.
            if (WelcomeSetupStep == 3) WelcomeValidationStatus = "Connector validation cancelled.";
        }
        catch (Exception ex)
        {
            WelcomeConnectorValidationPassed = false;
            WelcomeValidationStatus = "Connector validation failed: " + ex.Message;
        }
        finally
        {
            IsValidatingWelcomeConnector = false;
            // Disposing and clearing the token source here makes a later Back press with no run in
            // progress skip the cancel call.
            _welcomeValidationCancellation?.Dispose();
            _welcomeValidationCancellation = null;
        }
    }

    /// <summary>
    /// Moves to step 4 only after a completed validation run that passed.
    /// </summary>
    [RelayCommand]
    private void ContinueFromWelcomeValidation()
    {
        if (!WelcomeConnectorValidationPassed || IsValidatingWelcomeConnector)
            return;
        WelcomeSetupStep = 4;
        IdentityStatus = "Ready to create secure cloud organization";
    }
}

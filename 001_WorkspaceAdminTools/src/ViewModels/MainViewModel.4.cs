using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Calendar;
using WorkspaceAdminTools.Models.Gam;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Users;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Calendar;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.GoogleWorkspace;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Parsing;
using WorkspaceAdminTools.Services.Rules;
using WorkspaceAdminTools.Services.Settings;
using WorkspaceAdminTools.Services.Verification;
using WorkspaceAdminTools.Services.Alerts;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Services.Demo;
namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task SignInWithGoogle()
    {
        // In standalone demo isolation no Google or cloud call is made; sign-in is only simulated
        // and then enters the sample-data demo.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            if (IsSigningIn) return;
            // The 350 ms delay keeps the simulated status visible. The finally block clears
            // IsSigningIn even if entering demo mode throws.
            try { IsSigningIn = true; IdentityStatus = "Simulating Google sign-in..."; await Task.Delay(350); await EnterDemoMode(); IdentityStatus = "Demo Mode — simulated Google sign-in"; NotifyInactivityPolicyChanged(); } finally { IsSigningIn = false; }
            return;
        }
        if (IsSigningIn)
        {
            return;
        }

        try
        {
            IsSigningIn = true;
            IdentityStatus = "Opening Google sign-in...";
            // Yielding lets the UI show the status text before the interactive sign-in starts.
            await Task.Yield();

            // A source left over from an earlier attempt is disposed before it is replaced, so
            // only one token can be cancelled by CancelGoogleSignIn.
            _googleSignInCancellation?.Dispose();

            TimeSpan timeout = TimeSpan.FromSeconds(45);
            // The token cancels itself after 45 seconds. The same token also serves manual
            // cancellation through CancelGoogleSignIn, and both end in the
            // OperationCanceledException branch.
            _googleSignInCancellation = new CancellationTokenSource(timeout);
            StartGoogleSignInCountdown(timeout);

            CancellationToken cancellationToken = _googleSignInCancellation.Token;

            IdentityStatus = "Signing in...";
            AuthenticatedUser user = await _googleIdentityService.SignInAsync(cancellationToken);

            IdentityStatus = "Verifying identity...";
            user = await _googleIdentityService.ValidateWithAuditApiAsync(
                ApplicationEndpoints.AuditApiBaseUri.ToString(),
                cancellationToken);

            IdentityStatus = "Loading organizations...";
            WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient cloudClient = new(_googleIdentityService);
            // GetSessionAsync takes no token, so a timeout during this call is only noticed by the
            // explicit check after it.
            _cloudSession = await cloudClient.GetSessionAsync();
            NotifyInactivityPolicyChanged();
            // This check comes before AuthenticatedUser is set, so a cancelled attempt never
            // publishes a signed-in user.
            cancellationToken.ThrowIfCancellationRequested();

            AuthenticatedUser = user;
            // These two flags are computed as opposites. Zero organizations with no license-admin
            // role means no access; a license admin with zero organizations still gets main access
            // in license-only mode.
            HasNoOrganizationAccess = _cloudSession.Organizations.Count == 0 && !IsLicenseAdmin;
            HasMainAccess = _cloudSession.Organizations.Count > 0 || IsLicenseAdmin;
            if (IsLicenseOnlyMode)
            {
                SelectedOrganization = null;
            }
            // These computed properties depend on _cloudSession, which is a field, so they must be
            // raised by hand.
            OnPropertyChanged(nameof(IsLicenseAdmin));
            OnPropertyChanged(nameof(HasOrganizationAccess));
            OnPropertyChanged(nameof(IsLicenseOnlyMode));
            _organizations.RefreshCloudPermissionState();

            IsStartupInitializing = true;
            StartupInitializationMessage = "Loading application settings...";
            await Task.Yield();

            await _settings.EnsureInitialLoadAsync();
            ApplicationTitle = _settings.HeaderApplicationTitle;
            BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
                ? "Workspace Admin Tools"
                : _settings.ApplicationName.Trim();
            _calendar.ShowResourceCalendars = _settings.ShowResourceCalendars;
            IsSidebarVisible = _settings.IsNavigationSidebarVisible;

            StartupInitializationMessage = "Loading organizations...";
            WorkspaceAdminTools.Services.Organizations.OrganizationContextSnapshot context =
                _organizationContext.Current;
            ApplyOrganizationContext(context);

            StartupInitializationMessage = "Preparing Workspace Admin Tools...";

            // The background loops start at most once per view-model instance, even across
            // repeated sign-ins. They are deliberately not awaited.
            if (!_permissionsRefreshLoopStarted)
            {
                _permissionsRefreshLoopStarted = true;
                RefreshPermissionsPeriodicallyAsync();
            }

            if (!_auditCommentNotificationLoopStarted)
            {
                _auditCommentNotificationLoopStarted = true;
                PollAuditCommentNotificationsAsync();
            }
            // The immediate check runs on every sign-in, unlike the polling loop, so notifications
            // appear without waiting for the first poll.
            CheckAuditCommentNotificationsAsync();

            // The audit sync runs in the background; its result and any fault are discarded here.
            _ = _administrativeCloudAudit.SyncNowAsync();

            IdentityStatus = HasMainAccess ? "Signed in" : "No organization access";
            StartupInitializationMessage = "Ready";
        }
        catch (OperationCanceledException)
        {
            // A timeout or user cancel clears the partial session quietly, with no dialog, unlike
            // the general failure branch below.
            AuthenticatedUser = null;
            _cloudSession = null;
            HasMainAccess = false;
            HasNoOrganizationAccess = false;
            IdentityStatus = "Sign-in timed out or was cancelled. Please try again.";
        }
        catch (Exception ex)
        {
            IdentityStatus = "Sign-in failed";
            AuthenticatedUser = null;
            _cloudSession = null;
            HasMainAccess = false;
            HasNoOrganizationAccess = false;

            await DialogService.ShowAsync("Google Sign-In", "Unable to sign in with Google.\n\n" + ex.Message);
        }
        finally
        {
            // Every exit path clears the busy flags, stops the countdown and drops the token
            // source, so the next attempt starts fresh.
            IsStartupInitializing = false;
            IsSigningIn = false;
            StopGoogleSignInCountdown();
            _googleSignInCancellation?.Dispose();
            _googleSignInCancellation = null;
        }
    }

    [RelayCommand]
    private async Task LaunchIndependentDemo()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            NotificationService.ShowSuccess("Demo Mode", "The standalone Demo is already active.");
            await Task.CompletedTask;
            return;
        }

        try
        {
            await IndependentDemoLauncher.LaunchAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync(
                "Demo Mode",
                WorkspaceAdminTools.Services.Security.SensitiveDataSanitizer.Redact(ex.Message));
        }
    }

    [RelayCommand]
    private void CancelGoogleSignIn()
    {
        _googleSignInCancellation?.Cancel();
    }

    [RelayCommand]
    public async Task EnterDemoMode()
    {
        // Re-entering demo mode would restart the runtime and wipe changes to the sample data, so
        // it is a no-op.
        if (IsDemoMode)
        {
            return;
        }

        // Access flags and the setup and license gates are cleared before IsDemoMode flips, so no
        // production screen shows alongside demo state.
        HasMainAccess = false;
        HasNoOrganizationAccess = false;
        IsWelcomeSetupVisible = false;
        IsExpiredLicenseGateVisible = false;
        IsOverSeatLicenseGateVisible = false;

        IsDemoMode = true;
        DemoRole = "Owner";
        // The runtime must start before persona options and the session are built, because both
        // read DemoModeRuntime.
        DemoModeRuntime.Start("Owner", "demo.example");
        RefreshDemoPersonaOptions();
        DemoScenario = DemoModeRuntime.Scenario;
        BuildDemoSession();

        // The flag suppresses organization-context side effects while the list is rebuilt in bulk.
        _isApplyingOrganizationContext = true;
        try
        {
            Organizations.Clear();
            foreach (OrganizationProfile organization in DemoOrganizationCatalog.GetProfiles())
            {
                organization.LicenseStatusDisplay = "Demo";
                Organizations.Add(organization);
            }
            // This assumes the demo catalog always returns at least one profile; an empty catalog
            // would throw here.
            SelectedOrganization = Organizations[0];
            RebuildDemoOrganizationChoices();
        }
        finally
        {
            _isApplyingOrganizationContext = false;
        }

        HasMainAccess = true;
        IdentityStatus = "Demo Mode";
        IsSidebarVisible = true;
        NotifyDemoState();
        NavigateToRoleDefault();
        NotificationService.ShowSuccess("Demo Mode", "No Google Workspace or WAT cloud changes are made.");
        await Task.CompletedTask;
    }

    private void RefreshDemoPersonaOptions()
    {
        DemoPersonaOptions.Clear();
        foreach (DemoPersona persona in DemoModeRuntime.Personas)
        {
            // Personas whose role contains "License" (any case) are offered only when demo
            // licensing is unlocked.
            if (IsDemoLicensingUnlocked ||
                !persona.Role.Contains("License", StringComparison.OrdinalIgnoreCase))
            {
                DemoPersonaOptions.Add(persona);
            }
        }

        _isApplyingDemoIdentity = true;
        try
        {
            // If the current persona was filtered out, the selection becomes null. The flag stops
            // this programmatic change from being treated as the user switching identity.
            SelectedDemoPersona = DemoPersonaOptions.FirstOrDefault(
                x => x.Id == DemoModeRuntime.CurrentPersona.Id);
        }
        finally
        {
            _isApplyingDemoIdentity = false;
        }
    }

    [RelayCommand]
    private async Task ResetDemoOrganization()
    {
        if (!IsDemoMode)
        {
            return;
        }

        if (!await DialogService.ConfirmHighImpactAsync(
                "Reset Demo Organization?",
                SelectedOrganization?.Name ?? "Demo organization",
                DemoModeRuntime.Current.Domain,
                "Restores only this Demo organization’s users, groups, settings, notifications, and history to the original sample data.",
                "Reset",
                "The other Demo organization and every production system remain unchanged."))
        {
            return;
        }

        // Only the current demo organization is restored. The session and persona list are rebuilt
        // afterwards because permissions and personas may have changed.
        DemoModeRuntime.ResetCurrentOrganization();
        RefreshDemoPersonaOptions();
        DemoScenario = DemoModeRuntime.Scenario;
        BuildDemoSession();
        NotifyDemoState();
        NotificationService.ShowSuccess("Demo organization reset", "The isolated sample data was restored.");
    }

    private void BuildDemoSession()
    {
        // The demo role is mapped to an organization role and access level. A role without
        // organization access gets an empty membership list and sees no organizations.
        DemoRoleNavigationPolicy navigationPolicy = DemoRoleNavigationPolicy.For(DemoRole);
        string role = navigationPolicy.OrganizationRole;
        DemoPersona persona = DemoModeRuntime.CurrentPersona;
        // Codes are numbered from 1 in catalog order, for example DEMO1 and DEMO2 for two
        // profiles.
        List<CloudSessionOrganization> organizations = navigationPolicy.HasOrganizationAccess
            ? DemoOrganizationCatalog.GetProfiles().Select((profile, index) =>
                DemoMembership(
                    profile.Id.ToString(),
                    $"DEMO{index + 1}",
                    profile.DisplayName,
                    profile.Domain,
                    role,
                    DemoEffectivePermissionsForPersona(role, persona.Id, profile.Domain))).ToList()
            : new List<CloudSessionOrganization>();
        _cloudSession = new CloudSession
        {
            User = new CloudSessionUser
            {
                GoogleSubject = "DEMO-" + DemoModeRuntime.OrganizationKey + "-" + persona.Id,
                Email = persona.Email,
                DisplayName = persona.DisplayName,
                IsLicenseAdmin = navigationPolicy.IsLicenseAdmin
            },
            Organizations = organizations
        };
    }

    private static CloudSessionOrganization DemoMembership(
        string id,
        string code,
        string name,
        string domain,
        string role,
        DemoSessionPermissionState permissionState)
    {
        return new CloudSessionOrganization
        {
            OrganizationId = id,
            OrganizationCode = code,
            DisplayName = name,
            PrimaryDomain = domain,
            Role = role,
            InactivityTimeoutMinutes = 15,
            Permissions = permissionState.Permissions.ToList(),
            DisabledTaskPermissions = permissionState.DisabledTaskPermissions.ToList()
        };
    }

    private static DemoSessionPermissionState DemoEffectivePermissionsForPersona(
        string role,
        string personaId,
        string domain)
    {
        // Order matters here. Role defaults come first, then overrides, and disabled task
        // permissions are removed last, so a disabled task stays off even if an override grants
        // it.
        var state = DemoModeRuntime.ForOrganization(domain);
        var permissions = new HashSet<string>(
            DemoPermissionsForRole(role),
            StringComparer.OrdinalIgnoreCase);
        string subject = "DEMO-USER-" + personaId;
        // Individual overrides replace the role defaults entirely rather than merging with them.
        // An empty individual entry therefore also drops the Administrator defaults.
        var overrides = state.MemberPermissionOverrides.TryGetValue(
            subject,
            out Dictionary<string, bool>? individualOverrides)
            ? individualOverrides
            : DemoDefaultPermissionOverridesForRole(role);
        foreach (var item in overrides)
        {
            if (item.Value)
            {
                permissions.Add(item.Key);
            }
            else
            {
                permissions.Remove(item.Key);
            }
        }

        foreach (string disabled in state.DisabledTaskPermissions)
        {
            permissions.Remove(disabled);
        }

        // Sorting case-insensitively gives a stable order whatever order the sets were filled in.
        return new DemoSessionPermissionState(
            permissions.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            state.DisabledTaskPermissions);
    }

    private static Dictionary<string, bool> DemoDefaultPermissionOverridesForRole(string role)
    {
        // Only Administrator (any case) has default overrides; every other role gets an empty
        // dictionary, which changes nothing.
        if (!role.Equals("Administrator", StringComparison.OrdinalIgnoreCase))
        {
            return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            [OrganizationPermission.ViewAudit.ToString()] = true,
            [OrganizationPermission.DirectorySyncConfigure.ToString()] = false,
            [OrganizationPermission.DriveRestrictSharing.ToString()] = false
        };
    }

    private static List<string> DemoPermissionsForRole(string role)
    {
        // Role names are compared case-sensitively here, unlike in
        // DemoDefaultPermissionOverridesForRole.
        if (role == "Owner")
        {
            return Enum.GetNames<OrganizationPermission>().ToList();
        }

        if (role == "Administrator")
        {
            // Administrators get every permission except the four ownership, recovery, deletion
            // and member-management ones.
            return Enum.GetValues<OrganizationPermission>()
                .Where(p =>
                    p != OrganizationPermission.ManageOwnership &&
                    p != OrganizationPermission.ManageRecovery &&
                    p != OrganizationPermission.DeleteOrganization &&
                    p != OrganizationPermission.ManageMembers)
                .Select(p => p.ToString())
                .ToList();
        }

        // Any other role falls back to read-only audit and report viewing.
        return new List<string>
        {
            OrganizationPermission.ViewAudit.ToString(),
            OrganizationPermission.ViewReports.ToString()
        };
    }

    private void RebuildDemoOrganizationChoices()
    {
        if (!IsDemoMode || _cloudSession == null)
        {
            return;
        }

        OrganizationChoices.Clear();
        if (_cloudSession.Organizations.Count == 0)
        {
            SelectedOrganizationChoice = null;
            return;
        }

        foreach (OrganizationProfile local in Organizations)
        {
            // Local profiles and cloud memberships are matched by primary domain, ignoring case.
            // Profiles with no membership get no choice.
            CloudSessionOrganization? cloud =
                _cloudSession.Organizations.FirstOrDefault(x =>
                    string.Equals(
                        x.PrimaryDomain,
                        local.Domain,
                        StringComparison.OrdinalIgnoreCase));
            if (cloud != null)
            {
                OrganizationChoices.Add(new OrganizationSelectorItem(cloud, local, "Demo"));
            }
        }

        // The current organization stays selected if it is still offered; otherwise the first
        // choice is used, or null if there are none.
        SelectedOrganizationChoice =
            OrganizationChoices.FirstOrDefault(x =>
                x.LocalProfile?.Id == SelectedOrganization?.Id) ??
            OrganizationChoices.FirstOrDefault();
    }

    private void NotifyDemoState()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(SignedInDisplayName));
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(IsLicenseAdmin));
        OnPropertyChanged(nameof(HasOrganizationAccess));
        OnPropertyChanged(nameof(ActiveLicenseDisplay));
        OnPropertyChanged(nameof(IsLicenseOnlyMode));
        OnPropertyChanged(nameof(IsOrganizationSelectorVisible));
        NotifyPermissionState();
    }

    private void ResetDemoMode()
    {
        if (!IsDemoMode)
        {
            return;
        }

        DemoModeRuntime.Reset();
        // IsDemoMode is cleared before the lists are emptied, and the context flag suppresses
        // selection handlers during the clear.
        IsDemoMode = false;
        _cloudSession = null;
        _isApplyingOrganizationContext = true;
        try
        {
            SelectedOrganizationChoice = null;
            SelectedOrganization = null;
            OrganizationChoices.Clear();
            Organizations.Clear();
        }
        finally
        {
            _isApplyingOrganizationContext = false;
        }

        NotifyDemoState();
    }

    [RelayCommand]
    private Task SignOutGoogle()
    {
        return SignOutCoreAsync();
    }

    public Task SignOutForInactivityAsync()
    {
        return SignOutCoreAsync();
    }

    private async Task SignOutCoreAsync()
    {
        // Standalone demo isolation never touches the Google sign-out path.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            PrepareStandaloneDemoSignedOutState();
            await Task.CompletedTask;
            return;
        }

        if (IsDemoMode)
        {
            HasMainAccess = false;
            HasNoOrganizationAccess = false;
            IsWelcomeSetupVisible = false;
            // Navigation happens before the demo data is reset, so the current page is left before
            // its data disappears.
            Navigation.Navigate(_dashboard, "Dashboard", "Ready");
            ResetDemoMode();
            IdentityStatus = "Not signed in";
            return;
        }

        HasMainAccess = false;
        HasNoOrganizationAccess = false;
        IsWelcomeSetupVisible = false;
        BeginContentProcessing("Signing out...");
        try
        {
            // Gives a busy page up to 5 seconds to finish before its organization data is cleared.
            // After that, sign-out proceeds anyway.
            await WaitForActivePageWorkToDrainAsync(TimeSpan.FromSeconds(5));
            Navigation.Navigate(_dashboard, "Dashboard", "Ready");
            SelectedOrganization = null;
            Organizations.Clear();
            WelcomeOrganizationName = "";
            WelcomeOrganizationDomain = "";
            _organizationMembers.ClearSensitiveRecoveryCodes();
            await _googleIdentityService.SignOutAsync();
        }
        finally
        {
            // Identity is cleared in finally, so a failing Google sign-out still leaves the
            // console signed out.
            AuthenticatedUser = null;
            _cloudSession = null;
            IdentityStatus = "Not signed in";
            EndContentProcessing();
        }
    }

    public void PrepareStandaloneDemoSignedOutState()
    {
        HasMainAccess = false;
        HasNoOrganizationAccess = false;
        IsWelcomeSetupVisible = false;
        IsSigningIn = false;
        Navigation.Navigate(_dashboard, "Dashboard", "Ready");
        SelectedOrganization = null;
        Organizations.Clear();
        AuthenticatedUser = null;
        _cloudSession = null;
        IsDemoMode = false;
        // This path raises notifications itself rather than calling ResetDemoMode, which returns
        // early when IsDemoMode is already false.
        DemoModeRuntime.Reset();
        IdentityStatus = "Not signed in";
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(SignedInDisplayName));
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(IsLicenseAdmin));
        OnPropertyChanged(nameof(HasOrganizationAccess));
        OnPropertyChanged(nameof(IsLicenseOnlyMode));
        NotifyPermissionState();
        NotifyInactivityPolicyChanged();
    }

    private async Task WaitForActivePageWorkToDrainAsync(TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Returns at once when no page is tracked, or when the page has no public bool IsBusy,
            // or it reads false. It polls every 50 ms, so a 5-second timeout means about 100
            // checks, then gives up silently.
            if (_busyTrackedPage is not { } page)
            {
                return;
            }

            PropertyInfo? busyProperty = page.GetType().GetProperty(
                "IsBusy",
                BindingFlags.Instance | BindingFlags.Public);
            if (busyProperty?.PropertyType != typeof(bool) ||
                busyProperty.GetValue(page) is not bool busy ||
                !busy)
            {
                return;
            }

            await Task.Delay(50);
        }
    }

    [RelayCommand]
    private void StartWelcomeOrganizationSetup()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            return;
        }

        // The wizard opens only for a signed-in user with no organization access.
        if (!IsSignedIn || !HasNoOrganizationAccess)
        {
            return;
        }

        WelcomeOrganizationName = "";
        WelcomeOrganizationDomain = "";
        // All wizard state is reset so a previous, abandoned run cannot leak paths or progress
        // flags into a new one.
        WelcomeSetupStep = 1;
        WelcomeConnectorType = "GAM";
        WelcomeCloudSetupStatus = "Ready to create the secure cloud organization.";
        WelcomeCloudOrganizationCreated = false;
        WelcomeOwnerConfigured = false;
        WelcomeAuditStorageProvisioned = false;
        WelcomeLocalConfigurationSaved = false;
        WelcomeCloudSetupCompleted = false;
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
        IsWelcomeSetupVisible = true;
        IdentityStatus = "Set up your organization";
    }

    [RelayCommand]
    private void CancelWelcomeOrganizationSetup()
    {
        // Cancelling is ignored while an organization is being created, so creation cannot be
        // abandoned midway.
        if (IsCreatingWelcomeOrganization)
        {
            return;
        }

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
        string name = WelcomeOrganizationName.Trim();
        // Normalizes input such as " @Example.COM " to "example.com". Only a dot and no spaces are
        // checked; this is not full domain validation.
        string domain = WelcomeOrganizationDomain.Trim().TrimStart('@').ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(name) ||
            string.IsNullOrWhiteSpace(domain) ||
            !domain.Contains('.') ||
            domain.Contains(' '))
        {
            await DialogService.ShowAsync(
                "Organization setup",
                "Enter an organization name and a valid primary domain.");
            return;
        }

        // The normalized domain is written back so later steps and the UI use the cleaned value.
        WelcomeOrganizationDomain = domain;
        WelcomeSetupStep = 2;
        IdentityStatus = "Configure your organization connector";
    }

    [RelayCommand]
    private void BackWelcomeOrganizationSetup()
    {
        if (IsCreatingWelcomeOrganization)
        {
            return;
        }

        // Going back during validation cancels it and clears any pass, so a stale result cannot
        // unlock the next step.
        if (IsValidatingWelcomeConnector)
        {
            _welcomeValidationCancellation?.Cancel();
            WelcomeConnectorValidationPassed = false;
            WelcomeValidationStatus = "Connector validation cancelled.";
        }

        // The step never drops below 1.
        if (WelcomeSetupStep > 1)
        {
            WelcomeSetupStep--;
            IdentityStatus = WelcomeSetupStep == 1
                ? "Set up your organization"
                : "Configure your organization connector";
        }
    }

    public string WelcomeSetupTitle =>
        IsWelcomeLocalConnectorSetup
            ? "Set up organization on this device"
            : "Set up a new organization";

    public string WelcomeSecureSetupTitle =>
        IsWelcomeLocalConnectorSetup
            ? "Save connector configuration"
            : "Secure cloud setup";

    public string WelcomeSecureSetupButtonText =>
        IsWelcomeLocalConnectorSetup
            ? "Save on this device"
            : "Create secure organization";

    /// <summary>
    /// Wizard steps are 1 organization, 2 connector, 3 validation, 4 secure setup and 5 complete.
    /// </summary>
    public bool IsWelcomeOrganizationStep => WelcomeSetupStep == 1;

    public bool IsWelcomeConnectorStep => WelcomeSetupStep == 2;

    public bool IsWelcomeValidationStep => WelcomeSetupStep == 3;

    public bool IsWelcomeSecureSetupStep => WelcomeSetupStep == 4;

    public bool IsWelcomeCompleteStep => WelcomeSetupStep == 5;

    /// <summary>
    /// Continuing requires a passed validation that is not still running.
    /// </summary>
    public bool CanContinueFromWelcomeValidation =>
        WelcomeConnectorValidationPassed && !IsValidatingWelcomeConnector;

    public bool IsWelcomeGamConnector =>
        string.Equals(WelcomeConnectorType, "GAM", StringComparison.OrdinalIgnoreCase);

    public bool IsWelcomeGoogleApiConnector =>
        string.Equals(WelcomeConnectorType, "Google API", StringComparison.OrdinalIgnoreCase);
}

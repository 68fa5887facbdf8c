/*
 * Runs the demo side of the main view model: it either launches a separate standalone demo or
 * switches this window into an in-place demo driven by DemoModeRuntime. Entering demo mode starts
 * the runtime with the requested role, then fills the persona list and builds a synthetic
 * CloudSession. Each organization in that session gets permissions from the role, then member
 * overrides, then tasks the organization has disabled. The sample organizations are then loaded
 * and paired with session entries into organization choices, which must come after the session is
 * built because the pairing reads _cloudSession. Computed sign-in and permission properties are
 * then re-announced. Resetting clears the runtime, session and collections and announces again.
 */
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
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Calendar;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Services.Demo;
namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task LaunchIndependentDemo()
    {
        // When the standalone demo is already running, the user is told so and nothing new is
        // launched.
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
            // The exception message is passed through Redact before it is shown in the dialog.
            await DialogService.ShowAsync(
                "Demo Mode",
                WorkspaceAdminTools.Services.Security.SensitiveDataSanitizer.Redact(ex.Message));
        }
    }

    [RelayCommand]
    private void CancelGoogleSignIn()
    {
        // Does nothing when no sign-in is pending, because the field is null then.
        _googleSignInCancellation?.Cancel();
    }

    [RelayCommand]
    public async Task EnterDemoMode()
    {
        // A second call while already in demo mode changes nothing.
        if (IsDemoMode)
        {
            return;
        }

        // Every access gate and the welcome screen are hidden first, so none of them stays visible
        // over the demo.
        HasMainAccess = false;
        HasNoOrganizationAccess = false;
        IsWelcomeSetupVisible = false;
        IsExpiredLicenseGateVisible = false;
        IsOverSeatLicenseGateVisible = false;

        IsDemoMode = true;
        // The role is the one the Demo was started with (WAT_DEMO_ROLE), Owner by default.
        DemoRole = DemoIsolationGate.RequestedRole;
        // Start must run before the persona options, scenario and session are read, because all of
        // them come from the runtime state it sets up.
        DemoModeRuntime.Start(DemoIsolationGate.RequestedRole, "demo.example");
        RefreshDemoPersonaOptions();
        DemoScenario = DemoModeRuntime.Scenario;
        // Needs DemoRole and the runtime's current persona, both set just above.
        BuildDemoSession();

        // The flag is set for the bulk replacement and cleared in finally, so it is reset even if
        // adding or selecting an organization throws.
        _isApplyingOrganizationContext = true;
        try
        {
            Organizations.Clear();
            foreach (OrganizationProfile organization in DemoOrganizationCatalog.GetProfiles())
            {
                organization.LicenseStatusDisplay = "Demo";
                Organizations.Add(organization);
            }
            SelectedOrganization = Organizations[0];
            // Must follow BuildDemoSession, because this method returns early while _cloudSession
            // is null.
            RebuildDemoOrganizationChoices();
        }
        finally
        {
            _isApplyingOrganizationContext = false;
        }

        // Main access is granted only after the organizations and choices are in place.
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
            // Personas whose role contains "License" (any case, for example "license admin") are
            // listed only when demo licensing is unlocked.
            if (IsDemoLicensingUnlocked ||
                !persona.Role.Contains("License", StringComparison.OrdinalIgnoreCase))
            {
                DemoPersonaOptions.Add(persona);
            }
        }

        _isApplyingDemoIdentity = true;
        try
        {
            // If the runtime's current persona was filtered out above, the selection becomes null.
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

        // Declining the confirmation leaves all demo state untouched.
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

        // Only the current demo organization is restored, so the personas, scenario and session
        // are rebuilt from it, because they all come from runtime state.
        DemoModeRuntime.ResetCurrentOrganization();
        RefreshDemoPersonaOptions();
        DemoScenario = DemoModeRuntime.Scenario;
        BuildDemoSession();
        NotifyDemoState();
        NotificationService.ShowSuccess("Demo organization reset", "The isolated sample data was restored.");
    }

    private void BuildDemoSession()
    {
        // The policy maps the demo role to the organization role, organization access and
        // license-admin flag used below.
        DemoRoleNavigationPolicy navigationPolicy = DemoRoleNavigationPolicy.For(DemoRole);
        string role = navigationPolicy.OrganizationRole;
        DemoPersona persona = DemoModeRuntime.CurrentPersona;
        // Without organization access the session has no organizations, which later leaves no
        // organization choice selected. Codes follow catalog order: DEMO1, DEMO2 and so on.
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
        // The subject combines the runtime organization key and the persona id, so each persona in
        // each organization gets its own identity.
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
        // Every demo membership uses a fixed 15-minute inactivity timeout, and both permission
        // lists are turned into new lists with ToList.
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

    /// <summary>
    /// Builds the effective set in three ordered steps: role defaults, then overrides (add when
    /// true, remove when false), then removal of every task disabled for the organization. Example:
    /// an Administrator with no member overrides starts with all permissions except four. ViewAudit
    /// stays, while DirectorySyncConfigure and DriveRestrictSharing are removed.
    /// </summary>
    private static DemoSessionPermissionState DemoEffectivePermissionsForPersona(
        string role,
        string personaId,
        string domain)
    {
        var state = DemoModeRuntime.ForOrganization(domain);
        // Case-insensitive, so override keys and disabled names match whatever their casing.
        var permissions = new HashSet<string>(
            DemoPermissionsForRole(role),
            StringComparer.OrdinalIgnoreCase);
        string subject = "DEMO-USER-" + personaId;
        // A member's own overrides replace the role defaults completely; the two are not merged.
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

        // This runs last, so a disabled task is removed even when an override granted it.
        foreach (string disabled in state.DisabledTaskPermissions)
        {
            permissions.Remove(disabled);
        }

        // The result is sorted case-insensitively, while the disabled list is passed on as the
        // organization state holds it.
        return new DemoSessionPermissionState(
            permissions.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            state.DisabledTaskPermissions);
    }

    private static Dictionary<string, bool> DemoDefaultPermissionOverridesForRole(string role)
    {
        // Only Administrator (any case) has default overrides; other roles get an empty
        // dictionary, which leaves their role permissions unchanged.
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
        // Unlike the override lookup, these role checks are case-sensitive.
        if (role == "Owner")
        {
            // Owner gets every OrganizationPermission name.
            return Enum.GetNames<OrganizationPermission>().ToList();
        }

        if (role == "Administrator")
        {
            return Enum.GetValues<OrganizationPermission>()
                .Where(p =>
                    p != OrganizationPermission.ManageOwnership &&
                    p != OrganizationPermission.ManageRecovery &&
                    p != OrganizationPermission.DeleteOrganization &&
                    p != OrganizationPermission.ManageMembers)
                .Select(p => p.ToString())
                .ToList();
        }

        // Any role other than exactly "Owner" or "Administrator" gets only audit and report
        // viewing.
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

        // Each local profile is paired with the session organization whose primary domain matches
        // its domain, ignoring case. Profiles without a match get no choice.
        foreach (OrganizationProfile local in Organizations)
        {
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

        // Keeps the choice for the currently selected organization, and falls back to the first
        // choice when there is none.
        SelectedOrganizationChoice =
            OrganizationChoices.FirstOrDefault(x =>
                x.LocalProfile?.Id == SelectedOrganization?.Id) ??
            OrganizationChoices.FirstOrDefault();
    }

    /// <summary>
    /// These properties depend on fields and state that are set directly, such as _cloudSession, so
    /// their changes are raised by hand.
    /// </summary>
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
        IsDemoMode = false;
        _cloudSession = null;
        // The same flag bracket as on entry guards the clearing of the selections and collections.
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

    /// <summary>
    /// Unlike ResetDemoMode, this runs whether or not demo mode is active. It also returns
    /// navigation to the dashboard, clears the authenticated user, and re-announces the inactivity
    /// policy.
    /// </summary>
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
        DemoModeRuntime.Reset();
        IdentityStatus = "Not signed in";
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(SignedInDisplayName));
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(IsLicenseAdmin));
        OnPropertyChanged(nameof(HasOrganizationAccess));
        OnPropertyChanged(nameof(IsLicenseOnlyMode));
        NotifyPermissionState();
        NotifyInactivityPolicyChanged();
    }

    /// <summary>
    /// Polls every 50 ms until there is no tracked page, the page has no public bool IsBusy, or
    /// IsBusy is false. It returns without error when the timeout passes. Reflection is used
    /// because the tracked page's type is not fixed.
    /// </summary>
    private async Task WaitForActivePageWorkToDrainAsync(TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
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
}

/*
 * Reacts to property changes on the main view model, keeping several areas in step: organization
 * selection, demo-mode identity and scenario, license gates, sign-in state and the welcome setup
 * wizard. A selector choice either maps to a local profile or starts local connector setup.
 * Setting SelectedOrganization then either re-syncs the demo runtime, or enforces cloud
 * authorization and triggers a refresh. The _isApplyingOrganizationContext and
 * _isApplyingDemoIdentity flags stop a handler from re-running its full logic when it sets a
 * property whose own handler would fire again. Many handlers only raise notifications for computed
 * properties that depend on the changed value.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Welcome wizard progress state. When this flag changes, its handler below re-evaluates
    /// CanContinueFromWelcomeValidation.
    /// </summary>
    [ObservableProperty]
    private bool welcomeConnectorValidationPassed;

    [ObservableProperty]
    private string welcomeValidationStatus = "";

    [ObservableProperty]
    private string welcomeCloudSetupStatus = "";

    [ObservableProperty]
    private bool welcomeCloudOrganizationCreated;

    [ObservableProperty]
    private bool welcomeOwnerConfigured;

    [ObservableProperty]
    private bool welcomeAuditStorageProvisioned;

    [ObservableProperty]
    private bool welcomeLocalConfigurationSaved;

    [ObservableProperty]
    private bool welcomeCloudSetupCompleted;

    /// <summary>
    /// Every demo handler below returns early while this is false, so role, persona and scenario
    /// changes outside demo mode do nothing.
    /// </summary>
    [ObservableProperty]
    private bool isDemoMode;

    [ObservableProperty]
    private string demoRole = "Organization Owner";

    [ObservableProperty]
    private DemoPersona? selectedDemoPersona;

    [ObservableProperty]
    private string demoScenario = "Normal operation";

    [ObservableProperty]
    private bool isDemoLicensingUnlocked;

    [ObservableProperty]
    private bool isDirectorySyncNavigationExpanded;

    [ObservableProperty]
    private bool isGoogleWorkspaceNavigationExpanded;

    [ObservableProperty]
    private bool isGmailNavigationExpanded;

    [ObservableProperty]
    private bool isGroupsNavigationExpanded;

    [ObservableProperty]
    private bool isCalendarNavigationExpanded;

    [ObservableProperty]
    private bool isDriveNavigationExpanded;

    [ObservableProperty]
    private bool isOrganizationsNavigationExpanded;

    [ObservableProperty]
    private bool isLicensingNavigationExpanded;

    partial void OnSelectedOrganizationChoiceChanged(OrganizationSelectorItem? value)
    {
        // While the view model applies an organization context itself, selector changes are echoes
        // and are ignored. A null choice is ignored as well.
        if (_isApplyingOrganizationContext || value is null)
        {
            return;
        }

        if (IsDemoMode)
        {
            // In demo mode only choices with a local profile switch anything. Setting
            // SelectedOrganization first runs its demo branch, and the switch itself is not
            // awaited.
            if (value.LocalProfile is not null)
            {
                SelectedOrganization = value.LocalProfile;
                _ = SwitchDemoOrganizationAsync(value.LocalProfile);
            }
            return;
        }

        if (value.LocalProfile is not null)
        {
            // A disabled profile is never selected. Instead an unawaited refresh starts and the
            // user is sent to the Organizations page.
            if (!value.LocalProfile.IsEnabled)
            {
                _organizations.RefreshAsync();
                Navigate(_organizations, "Organizations", "Manage organizations and local connector configuration");
                return;
            }

            // Compares by Id so that re-picking the organization already selected does not re-run
            // the selection handler and its refresh.
            if (SelectedOrganization?.Id != value.LocalProfile.Id)
            {
                SelectedOrganization = value.LocalProfile;
            }
        }
        else
        {
            // A choice without a local profile is treated as cloud-only and starts local connector
            // setup for that cloud organization.
            BeginLocalConnectorSetup(value.CloudOrganization!);
        }
    }

    partial void OnSelectedOrganizationChanged(OrganizationProfile? value)
    {
        if (_isApplyingOrganizationContext)
        {
            return;
        }

        if (IsDemoMode)
        {
            // Clearing the selection falls back to the runtime domain "demo.example".
            DemoModeRuntime.SetOrganization(value?.Domain ?? "demo.example");
            // The flag makes any selector change raised by the rebuild return early in
            // OnSelectedOrganizationChoiceChanged. The finally block clears it even if the rebuild
            // throws.
            _isApplyingOrganizationContext = true;
            try { RebuildDemoOrganizationChoices(); }
            finally { _isApplyingOrganizationContext = false; }
            NotifyPermissionState();
            Navigation.Status = value?.Name == "Demo 2"
                ? "Demo 2 — simulated new @mention available"
                : "Demo Mode — simulated local data only";
            return;
        }

        // An organization that is not cloud-authorized is replaced by the first authorized one, or
        // by null if there is none. The flag makes the nested handler call return early, so no
        // refresh runs for the replacement.
        if (value is not null && !IsCloudAuthorized(value))
        {
            _isApplyingOrganizationContext = true;
            try
            {
                SelectedOrganization = Organizations.FirstOrDefault(IsCloudAuthorized);
            }
            finally
            {
                _isApplyingOrganizationContext = false;
            }

            NotifyPermissionState();
            return;
        }

        NotifyPermissionState();

        if (value is not null)
        {
            // Points the organizations page at its own instance with the same Id, falling back to
            // the given object when its list has no match.
            _organizations.SelectedOrganization = _organizations.Organizations
                .FirstOrDefault(organization => organization.Id == value.Id)
                ?? value;
        }

        // The refresh runs only with main access and is not awaited. The members page is told
        // about the change first, and only when members can be managed.
        if (value is not null && HasMainAccess)
        {
            if (CanManageMembers) _organizationMembers.BeginOrganizationChange();
            _ = RefreshAfterOrganizationChangeAsync(value);
        }
    }

    partial void OnIsSidebarVisibleChanged(bool value)
    {
        // SidebarWidth is computed, so it has to be re-notified whenever visibility changes.
        OnPropertyChanged(nameof(SidebarWidth));

        // Hiding the sidebar collapses the tool groups. Showing it expands only the path to the
        // current page.
        if (!value)
        {
            CollapseToolNavigationGroups();
        }
        else
        {
            ExpandNavigationPathForCurrentPage();
        }
    }

    partial void OnIsExpiredLicenseGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarWidth));
        if (value)
        {
            CollapseToolNavigationGroups();
        }
    }

    /// <summary>
    /// Unlike the expired-license handler, this one also re-notifies IsLicenseGateVisible.
    /// </summary>
    partial void OnIsOverSeatLicenseGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(IsLicenseGateVisible));
        if (value)
        {
            CollapseToolNavigationGroups();
        }
    }

    /// <summary>
    /// Sign-in display and gate properties are derived from AuthenticatedUser, so all of them are
    /// re-notified together.
    /// </summary>
    partial void OnAuthenticatedUserChanged(AuthenticatedUser? value)
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(SignedInDisplayName));
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(IsAuthenticationGateVisible));
    }

    partial void OnHasMainAccessChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAuthenticationGateVisible));
    }

    partial void OnIsWelcomeSetupVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsWelcomeOrganizationStep));
        OnPropertyChanged(nameof(IsWelcomeConnectorStep));
        OnPropertyChanged(nameof(IsWelcomeValidationStep));
        OnPropertyChanged(nameof(IsWelcomeSecureSetupStep));
        OnPropertyChanged(nameof(IsWelcomeCompleteStep));
    }

    partial void OnIsWelcomeLocalConnectorSetupChanged(bool value)
    {
        OnPropertyChanged(nameof(WelcomeSetupTitle));
        OnPropertyChanged(nameof(WelcomeSecureSetupTitle));
        OnPropertyChanged(nameof(WelcomeSecureSetupButtonText));
    }

    /// <summary>
    /// For example, moving from step 1 to 2 while the GAM connector is chosen runs GAM detection.
    /// Other steps and connectors only refresh the step flags.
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
            DetectWelcomeGam();
        }
    }

    /// <summary>
    /// Changing the connector invalidates any earlier validation result and diagnostics. If the
    /// user is already on step 2 and switches to GAM, detection runs again.
    /// </summary>
    partial void OnWelcomeConnectorTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsWelcomeGamConnector));
        OnPropertyChanged(nameof(IsWelcomeGoogleApiConnector));
        WelcomeConnectorValidationPassed = false;
        WelcomeValidationStatus = "";
        WelcomeDiagnosticResults.Clear();
        if (IsWelcomeGamConnector && WelcomeSetupStep == 2)
        {
            DetectWelcomeGam();
        }
    }

    partial void OnIsValidatingWelcomeConnectorChanged(bool value)
    {
        OnPropertyChanged(nameof(CanContinueFromWelcomeValidation));
    }

    partial void OnWelcomeConnectorValidationPassedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanContinueFromWelcomeValidation));
    }

    partial void OnDemoRoleChanged(string value)
    {
        // While the persona handler sets DemoRole, this returns early. The rebuild and toast then
        // happen once, in the persona handler.
        if (!IsDemoMode || _isApplyingDemoIdentity)
        {
            return;
        }

        // The order matters: the runtime role is set before the session and organization choices
        // are rebuilt from it, and navigation resets to the role's default page last.
        DemoModeRuntime.SetRole(value);
        BuildDemoSession();
        RebuildDemoOrganizationChoices();
        NotifyDemoState();
        CollapseToolNavigationGroups();
        NavigateToRoleDefault();
        NotificationService.ShowSuccess("Demo role changed", $"Now simulating {value}.");
    }

    partial void OnSelectedDemoPersonaChanged(DemoPersona? value)
    {
        if (!IsDemoMode || _isApplyingDemoIdentity || value is null)
        {
            return;
        }

        // The runtime persona is set before DemoRole takes the persona's role. The flag suppresses
        // the role handler's own rebuild sequence and notification. Unlike a role change, a
        // persona change does not collapse the navigation groups.
        DemoModeRuntime.SetPersona(value.Id);
        _isApplyingDemoIdentity = true;
        try { DemoRole = value.Role; }
        finally { _isApplyingDemoIdentity = false; }
        BuildDemoSession();
        RebuildDemoOrganizationChoices();
        NotifyDemoState();
        NavigateToRoleDefault();
        NotificationService.ShowSuccess(
            "Demo identity changed",
            $"Now viewing {SelectedOrganization?.Name ?? "this organization"} as {value.DisplayName} ({value.Role}).");
    }

    partial void OnDemoScenarioChanged(string value)
    {
        if (!IsDemoMode)
        {
            return;
        }

        DemoModeRuntime.SetScenario(value);
        // "Normal operation" restores the standard demo status. Any other scenario name is shown
        // in the status and described in the information toast.
        Navigation.Status = value == "Normal operation"
            ? "Demo Mode — simulated local data only"
            : $"Demo scenario — {value}";
        NotificationService.ShowInformation(
            "Demo scenario changed",
            value == "Normal operation"
                ? "Operations will use the normal simulated workflow."
                : $"Operations will demonstrate: {value}. No real system is contacted.");
    }
}

/*
 * Holds the handlers that the CommunityToolkit-generated observable properties call when their
 * values change, plus two gate flags. Most handlers re-raise PropertyChanged for derived
 * properties. Two of them route organization changes: one chooses between the demo,
 * disabled-profile, local-profile and cloud-only cases, and the other picks between demo,
 * rejected-organization and normal switching. Others drive the welcome setup wizard and the demo
 * role, persona and scenario. The _isApplyingOrganizationContext and _isApplyingDemoIdentity flags
 * suppress a handler while another handler assigns its property, so one change does not run the
 * whole flow twice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isOrganizationEntryGateVisible;

    /// <summary>
    /// Besides the two attribute notifications, the change handler further down collapses the tool
    /// navigation groups whenever this gate is shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
    private bool _isDisabledOrganizationGateVisible;

    partial void OnShellToolSearchChanged(string value)
    {
        NotifyShellSearch();
    }

    partial void OnSelectedOrganizationChoiceChanged(OrganizationSelectorItem? value)
    {
        // Raised before the guard, so the continue button updates even when the choice is cleared
        // or set while an organization context is being applied.
        OnPropertyChanged(nameof(CanContinueOrganizationEntry));
        if (_isApplyingOrganizationContext || value is null)
        {
            return;
        }

        if (IsDemoMode)
        {
            // In demo mode only choices with a local profile take effect, and the Id check skips
            // switching when that profile is already selected.
            if (value.LocalProfile is not null && SelectedOrganization?.Id != value.LocalProfile.Id)
            {
                SelectedOrganization = value.LocalProfile;
                // Fire-and-forget: the returned task is discarded, so the handler returns before
                // the demo switch completes.
                _ = SwitchDemoOrganizationAsync(value.LocalProfile);
            }

            return;
        }

        if (value.LocalProfile is not null)
        {
            // A disabled profile is not selected; the organizations list is refreshed and the user
            // is sent to the Organizations page, leaving SelectedOrganization as it was.
            if (!value.LocalProfile.IsEnabled)
            {
                _ = _organizations.RefreshAsync();
                Navigate(_organizations, "Organizations", "Manage organizations and local connector configuration");
                return;
            }

            if (SelectedOrganization?.Id != value.LocalProfile.Id)
            {
                SelectedOrganization = value.LocalProfile;
            }

            return;
        }

        // A choice with no local profile reaches this point, so local connector setup is started
        // for its cloud organization.
        BeginLocalConnectorSetup(value.CloudOrganization);
    }

    partial void OnSelectedOrganizationChanged(OrganizationProfile? value)
    {
        if (_isApplyingOrganizationContext)
        {
            return;
        }
        if (IsDemoMode)
        {
            // A cleared selection falls back to the "demo.example" domain.
            DemoModeRuntime.SetOrganization(value?.Domain ?? "demo.example");
            // Rebuilding the choices can reassign SelectedOrganizationChoice; the flag makes that
            // handler return early instead of switching the organization again.
            _isApplyingOrganizationContext = true;
            try { RebuildDemoOrganizationChoices(); }
            finally { _isApplyingOrganizationContext = false; }
            NotifyPermissionState();
            Navigation.Status = value?.Name == "Demo 2"
                ? "Demo 2 — simulated new @mention available"
                : "Demo Mode — simulated local data only";
            return;
        }
        // An organization that fails IsCloudAuthorized is replaced by the first one that passes,
        // or by null if none do. Because the flag is set during that assignment, the replacement
        // skips the view isolation and refresh steps below.
        if (value is not null && !IsCloudAuthorized(value))
        {
            _isApplyingOrganizationContext = true;
            try { SelectedOrganization = Organizations.FirstOrDefault(IsCloudAuthorized); }
            finally { _isApplyingOrganizationContext = false; }
            NotifyPermissionState();
            return;
        }
        if (value is not null)
            OrganizationViewIsolation.BeginSelection(value.Id);
        else
            OrganizationViewIsolation.Select(null);
        NotifyPermissionState();
        // The organizations page gets the instance from its own list with the same Id, or this
        // value when its list has no match.
        if (value is not null)
            _organizations.SelectedOrganization =
                _organizations.Organizations.FirstOrDefault(organization => organization.Id == value.Id) ?? value;
        // Data is refreshed only with main access. When members can be managed, the members view
        // is told about the change before the refresh starts.
        if (value is not null && HasMainAccess)
        {
            if (CanManageMembers)
            {
                _organizationMembers.BeginOrganizationChange();
            }

            _ = RefreshAfterOrganizationChangeAsync(value);
        }
    }

    partial void OnIsSidebarVisibleChanged(bool value)
    {
        if (!value)
        {
            // Clearing the search also triggers OnShellToolSearchChanged, so the shell search
            // results update.
            ShellToolSearch = "";
        }

        RefreshCompactNavigation();
        OnPropertyChanged(nameof(SidebarWidth));
        // Hiding the sidebar collapses every tool group; showing it reopens only the path to the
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
            CollapseToolNavigationGroups();
    }

    partial void OnIsOverSeatLicenseGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(IsLicenseGateVisible));
        if (value)
        {
            CollapseToolNavigationGroups();
        }
    }

    partial void OnIsDisabledOrganizationGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(IsLicenseGateVisible));
        if (value)
        {
            CollapseToolNavigationGroups();
        }
    }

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
        RefreshCompactNavigation();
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

    partial void OnWelcomeSetupStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsWelcomeOrganizationStep));
        OnPropertyChanged(nameof(IsWelcomeConnectorStep));
        OnPropertyChanged(nameof(IsWelcomeValidationStep));
        OnPropertyChanged(nameof(IsWelcomeSecureSetupStep));
        OnPropertyChanged(nameof(IsWelcomeCompleteStep));

        // GAM detection runs when step 2 is entered with the GAM connector chosen. The
        // connector-type handler below covers a type change made while already on step 2.
        if (value == 2 && IsWelcomeGamConnector)
        {
            DetectWelcomeGam();
        }
    }

    partial void OnWelcomeConnectorTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsWelcomeGamConnector));
        OnPropertyChanged(nameof(IsWelcomeGoogleApiConnector));
        // Changing the connector type discards the earlier validation result, status text and
        // diagnostics, so the new connector must be validated again.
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
        // The persona handler sets DemoRole with _isApplyingDemoIdentity raised and then does its
        // own rebuild, so this handler does not repeat it.
        if (!IsDemoMode || _isApplyingDemoIdentity)
        {
            return;
        }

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

        // The persona's role is copied into DemoRole under the guard, so the role handler does not
        // also run its flow and notification.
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
        // Only the exact text "Normal operation" restores the default demo status; any other
        // scenario name is shown in the status text.
        Navigation.Status = value == "Normal operation"
            ? "Demo Mode — simulated local data only"
            : $"Demo scenario — {value}";
        NotificationService.ShowInformation(
            "Demo scenario changed",
            value == "Normal operation"
                ? "Operations will use the normal simulated workflow."
                : $"Operations will demonstrate: {value}. No real system is contacted.");
    }

    partial void OnIsOrganizationEntryGateVisibleChanged(bool value)
    {
        // The continue button depends on this gate as well as on the selected choice.
        OnPropertyChanged(nameof(CanContinueOrganizationEntry));
    }
}

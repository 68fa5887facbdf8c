using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.LocalServices;
using WorkspaceAdminTools.Models.Members;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Workspace;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Catalog;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Drives;
using WorkspaceAdminTools.Services.GmailDelegates;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Licensing;
using WorkspaceAdminTools.Services.LocalData;
using WorkspaceAdminTools.Services.LocalDirectory;
using WorkspaceAdminTools.Services.LocalServices;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Sync;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _welcomeGoogleGmailServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleCalendarServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleDriveServiceAccountPath = "";

    [ObservableProperty]
    private string _welcomeGoogleReportsServiceAccountPath = "";

    [ObservableProperty]
    private bool _isValidatingWelcomeConnector;

    [ObservableProperty]
    private bool _welcomeConnectorValidationPassed;

    [ObservableProperty]
    private string _welcomeValidationStatus = "Checking the configured Google Workspace setup.";

    [ObservableProperty]
    private string _welcomeCloudSetupStatus = "Cloud changes have not been started during this setup pass.";

    [ObservableProperty]
    private bool _welcomeCloudOrganizationCreated;

    [ObservableProperty]
    private bool _welcomeOwnerConfigured;

    [ObservableProperty]
    private bool _welcomeAuditStorageProvisioned;

    [ObservableProperty]
    private bool _welcomeLocalConfigurationSaved;

    [ObservableProperty]
    private bool _welcomeCloudSetupCompleted;

    [ObservableProperty]
    private bool _isOrganizationEntryGateVisible;

    [ObservableProperty]
    private bool _isDemoMode;

    [ObservableProperty]
    private string _demoRole = "Google Workspace Administrator";

    [ObservableProperty]
    private bool _isDirectorySyncNavigationExpanded;

    [ObservableProperty]
    private bool _isGoogleWorkspaceNavigationExpanded;

    [ObservableProperty]
    private bool _isGmailNavigationExpanded;

    [ObservableProperty]
    private bool _isGroupsNavigationExpanded;

    [ObservableProperty]
    private bool _isCalendarNavigationExpanded;

    [ObservableProperty]
    private bool _isDriveNavigationExpanded;

    [ObservableProperty]
    private bool _isOrganizationsNavigationExpanded;

    [ObservableProperty]
    private bool _isLicensingNavigationExpanded;

    partial void OnShellToolSearchChanged(string value)
    {
        NotifyShellSearch();
    }

    /// <summary>
    /// Whether entry can continue depends on the choice itself, so it is raised before the early
    /// returns below. Changes made while an organization context is being applied are ignored,
    /// which stops the selection handlers from re-entering each other.
    /// </summary>
    partial void OnSelectedOrganizationChoiceChanged(OrganizationSelectorItem? value)
    {
        OnPropertyChanged(nameof(CanContinueOrganizationEntry));
        if (_isApplyingOrganizationContext || value is null)
        {
            return;
        }

        // In demo mode a choice only moves the selected profile. Disabled profiles and cloud-only
        // organizations get no special handling here.
        if (IsDemoMode)
        {
            if (value.LocalProfile is not null && SelectedOrganization?.Id != value.LocalProfile.Id)
            {
                SelectedOrganization = value.LocalProfile;
            }

            return;
        }

        if (value.LocalProfile is not null)
        {
            // A disabled local profile is never selected. Instead the organizations page is
            // refreshed without awaiting and shown, so the profile can be managed there.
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

        // A choice with no local profile starts connector setup for its cloud organization.
        BeginLocalConnectorSetup(value.CloudOrganization);
    }

    partial void OnSelectedOrganizationChanged(OrganizationProfile? value)
    {
        if (_isApplyingOrganizationContext)
        {
            return;
        }
        // Demo selection rebuilds the choice list under the guard flag, so the list changes made
        // by the rebuild don't re-run the choice handler.
        if (IsDemoMode)
        {
            DemoModeRuntime.SetOrganization(value?.Domain ?? "demo.example");
            _isApplyingOrganizationContext = true;
            try { RebuildDemoOrganizationChoices(); }
            finally { _isApplyingOrganizationContext = false; }
            NotifyPermissionState();
            // The status text depends on the demo profile's name, and the "Demo 2" profile gets
            // its own message.
            Navigation.Status = value?.Name == "Demo 2"
                ? "Demo 2 — simulated new @mention available"
                : "Demo Mode — simulated local data only";
            return;
        }
        // An organization that isn't cloud-authorized is replaced by the first authorized one, or
        // by null if there is none. The guard makes that assignment skip this handler, so
        // permission state is refreshed here directly.
        if (value is not null && !IsCloudAuthorized(value))
        {
            _isApplyingOrganizationContext = true;
            try { SelectedOrganization = Organizations.FirstOrDefault(IsCloudAuthorized); }
            finally { _isApplyingOrganizationContext = false; }
            NotifyPermissionState();
            return;
        }
        // View isolation is reset to the new organization, or cleared when there is none, before
        // permissions are recomputed.
        if (value is not null)
            OrganizationViewIsolation.BeginSelection(value.Id);
        else
            OrganizationViewIsolation.Select(null);
        NotifyPermissionState();
        // The organizations page is given its own list instance with the same Id when it has one,
        // and falls back to this profile otherwise.
        if (value is not null)
            _organizations.SelectedOrganization =
                _organizations.Organizations.FirstOrDefault(organization => organization.Id == value.Id) ?? value;
        // Reloading only happens once main access is granted. Members are told about the change
        // first, and only when they can be managed, then the refresh runs without being awaited.
        if (value is not null && HasMainAccess)
        {
            if (CanManageMembers)
            {
                _organizationMembers.BeginOrganizationChange();
            }

            _ = RefreshAfterOrganizationChangeAsync(value);
        }
    }

    /// <summary>
    /// Hiding the sidebar also clears the tool search. Collapsing groups runs after the width
    /// notice, and showing the sidebar again opens the path to the current page.
    /// </summary>
    partial void OnIsSidebarVisibleChanged(bool value)
    {
        if (!value)
        {
            ShellToolSearch = "";
        }

        RefreshCompactNavigation();
        OnPropertyChanged(nameof(SidebarWidth));
        if (!value)
        {
            CollapseToolNavigationGroups();
        }
        else
        {
            ExpandNavigationPathForCurrentPage();
        }
    }

    /// <summary>
    /// While the expired-licence gate is showing, the tool groups stay collapsed and the sidebar
    /// width is re-read.
    /// </summary>
    partial void OnIsExpiredLicenseGateVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarWidth));
        if (value)
            CollapseToolNavigationGroups();
    }

    /// <summary>
    /// This gate also affects IsLicenseGateVisible, so that property is re-raised alongside the
    /// sidebar width.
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

    /// <summary>
    /// Gaining or losing main access changes the authentication gate and the compact navigation.
    /// </summary>
    partial void OnHasMainAccessChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAuthenticationGateVisible));
        RefreshCompactNavigation();
    }

    /// <summary>
    /// The step flags all depend on whether welcome setup is visible, so each one is re-raised.
    /// </summary>
    partial void OnIsWelcomeSetupVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsWelcomeOrganizationStep));
        OnPropertyChanged(nameof(IsWelcomeConnectorStep));
        OnPropertyChanged(nameof(IsWelcomeValidationStep));
        OnPropertyChanged(nameof(IsWelcomeSecureSetupStep));
        OnPropertyChanged(nameof(IsWelcomeCompleteStep));
    }

    /// <summary>
    /// The setup titles and the button text change between local connector setup and full setup.
    /// </summary>
    partial void OnIsWelcomeLocalConnectorSetupChanged(bool value)
    {
        OnPropertyChanged(nameof(WelcomeSetupTitle));
        OnPropertyChanged(nameof(WelcomeSecureSetupTitle));
        OnPropertyChanged(nameof(WelcomeSecureSetupButtonText));
    }
}

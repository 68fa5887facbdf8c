/*
 * Checks the setup wizard's current step before it advances. It returns false with a message in
 * StatusText when the step is not ready, and true when it may move on. The method branches on
 * _currentStep, and most branches reload organizations through _organizationContext.RefreshAsync,
 * so the checks see stored state rather than what the window last showed. Some steps also apply
 * changes while validating: import restores a package, the GAM check writes the local executable
 * path, and the notification step sends each organization's email preference to the cloud. Steps 2
 * and 6, and steps with no case such as 1, pass without checks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Returns true when the caller may leave the current step. An exception from any awaited call
    /// propagates to the caller instead of producing a false result.
    /// </summary>
    private async Task<bool> ValidateAndApplyCurrentStepAsync()
    {
        // Clears the previous message so that a passing step leaves no stale error. The text color
        // is not reset here.
        StatusText.Text = string.Empty;
        // While demo isolation is active the Demo's first step is branding: its name is required,
        // and leaving it stands for the sign-in, starting the Demo's simulated session. The other
        // Demo steps run no checks.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            if (_currentStep == 0 && string.IsNullOrWhiteSpace(_applicationName))
            {
                StatusText.Text = "Enter the primary organization or application name.";
                return false;
            }

            // The refresh runs only after the name check passes, so a blank name never starts the
            // simulated session.
            if (_currentStep == 0)
                await RefreshSetupCloudSessionAsync();
            return true;
        }

        switch (_currentStep)
        {
            case 0:
            {
                // A pending emergency recovery blocks the first step before sign-in is checked, so
                // its message takes priority.
                if (_pendingEmergencyRecovery != null)
                {
                    StatusText.Foreground = Brushes.Firebrick;
                    StatusText.Text = "Emergency recovery is still pending. Complete or resolve the recovery request before continuing setup.";
                    return false;
                }

                // Both the flag and a session object are required, so a set flag with a null
                // session still fails.
                if (!_setupSignedIn || _setupCloudSession == null)
                {
                    StatusText.Text = "Sign in with Google before continuing setup.";
                    return false;
                }

                if (_selectedSetupMode == SetupMode.ImportDeployment)
                {
                    // In import mode the dialog opens each time this step is validated, so trying
                    // to continue again after a failure reopens it.
                    if (!await ShowImportDialogAsync())
                    {
                        StatusText.Text = "Import was canceled or was not completed.";
                        return false;
                    }

                    var importedOrganizations = await new OrganizationProfileService().GetOrganizationsAsync(false);
                    // A restored package that yields zero organizations from the profile service
                    // stops the step here.
                    if (importedOrganizations.Count == 0)
                    {
                        StatusText.Text = "The package was restored, but it contains no enabled organizations. Go back, choose new installation, and add an organization, or export a corrected package.";
                        return false;
                    }

                    var importedSnapshot = await _organizationContext.RefreshAsync();
                    if (importedSnapshot.EnabledOrganizations.Count == 0)
                    {
                        // This case only sets a warning and then reaches return true, so the user
                        // may go on and configure an organization by hand.
                        StatusText.Text = "The package was restored, but none of its organizations are currently assigned to this Google account. Continue to Organizations to configure an authorized organization manually, or re-import this package later after access is granted.";
                    }
                }

                return true;
            }

            case 2:
                return true;

            case 3:
            {
                var snapshot = await _organizationContext.RefreshAsync();
                // In additional-organization mode, at least one enabled organization must have an
                // Id absent from _organizationsPresentWhenOpened. For example, if ids A and B were
                // present at opening and the enabled set is {A, B}, the step fails until a third
                // enabled organization C exists.
                if (_additionalOrganizationMode && !snapshot.EnabledOrganizations.Any(organization => !_organizationsPresentWhenOpened.Contains(organization.Id)))
                {
                    StatusText.Foreground = Brushes.Firebrick;
                    StatusText.Text = "Add and configure a new organization before continuing. Existing organizations were left unchanged.";
                    return false;
                }

                if (snapshot.EnabledOrganizations.Count < 1)
                {
                    StatusText.Foreground = Brushes.Firebrick;
                    StatusText.Text = "Add at least one enabled organization before continuing.";
                    return false;
                }

                // The first organization with missing required fields stops the loop, and its
                // field messages are joined by spaces. Setting _allowIncompleteOrganizations skips
                // this check for every organization.
                foreach (var organization in snapshot.EnabledOrganizations)
                {
                    var invalidRequiredFields = OrganizationProfileValidator.Validate(organization);
                    if (invalidRequiredFields.Count > 0 && !_allowIncompleteOrganizations)
                    {
                        StatusText.Foreground = Brushes.Firebrick;
                        StatusText.Text = organization.DisplayName + " is not fully configured: " + string.Join(" ", invalidRequiredFields) + " Edit this organization before continuing.";
                        return false;
                    }
                }

                var gamOrganizations = GetEnabledGamOrganizations();
                if (gamOrganizations.Length > 0)
                {
                    // GAM matters only when some enabled organization uses it. In that case the
                    // validation flag and a non-blank detected path must both hold before the path
                    // is written to those organizations.
                    if (!_gamExecutableValidated || string.IsNullOrWhiteSpace(_detectedGamExecutablePath))
                    {
                        StatusText.Text = "A configured organization uses GAM. Go back to GAM setup and detect or choose a valid GAM executable.";
                        return false;
                    }

                    await ApplyLocalGamPathAsync(gamOrganizations);
                }

                return true;
            }

            case 4:
                // The terms step's result comes entirely from ValidateTermsStepAsync.
                return await ValidateTermsStepAsync();

            case 5:
            {
                var snapshot = await _organizationContext.RefreshAsync();
                foreach (var organization in snapshot.EnabledOrganizations)
                {
                    var sheetConfiguration = await WatIdentityMapService.Current.GetGoogleSheetConfigurationAsync(organization.Id);
                    // A null sheet configuration means the organization has no Identity Map
                    // storage yet. Organizations that have one pass.
                    if (sheetConfiguration == null)
                    {
                        // The role comes from the setup cloud session, matched on the organization
                        // Id as a string without regard to case. With no session or a non-Owner
                        // role, the user is sent to an Owner or to an Owner-prepared package.
                        var sessionOrganization = _setupCloudSession?.Organizations.FirstOrDefault(item => string.Equals(item.OrganizationId, organization.Id.ToString(), StringComparison.OrdinalIgnoreCase));
                        if (sessionOrganization == null || !string.Equals(sessionOrganization.Role, "Owner", StringComparison.OrdinalIgnoreCase))
                        {
                            StatusText.Text = "An organization Owner must select the Shared Drive for " + organization.DisplayName + ". Import an Owner-prepared deployment package or ask an Owner to complete Identity Map storage first.";
                            return false;
                        }

                        // An Owner still fails here, but is told to select the Shared Drive
                        // themselves.
                        StatusText.Text = "Select a Google Shared Drive for " + organization.DisplayName + " on the Identity Map page before continuing. Existing WAT IDs remain protected locally until migration completes.";
                        return false;
                    }
                }

                return true;
            }

            case 6:
                return true;

            case 7:
            {
                var snapshot = await _organizationContext.RefreshAsync();
                // Only enabled organizations listed in _organizationsRequiringNotificationSetup
                // are checked. Others pass regardless of their notification state.
                var requiredNotificationOrganizations = snapshot.EnabledOrganizations
                    .Where(item => _organizationsRequiringNotificationSetup.Contains(item.Id));
                foreach (var organization in requiredNotificationOrganizations)
                {
                    if (!_notificationSetup.TryGetValue(organization.Id, out var notificationSetup))
                    {
                        StatusText.Foreground = Brushes.Firebrick;
                        StatusText.Text = "Notification settings for " + organization.DisplayName + " could not be resolved.";
                        return false;
                    }

                    // Email notifications that are turned off pass without verification; only
                    // enabled but unverified ones block the step.
                    if (notificationSetup.EmailNotificationsEnabled && !notificationSetup.Verified)
                    {
                        StatusText.Foreground = Brushes.Firebrick;
                        StatusText.Text = "Configure and verify the notification address for " + organization.DisplayName + " before continuing, or turn off email notifications for this organization.";
                        return false;
                    }

                    // The cloud organization list is fetched again for each organization. The
                    // match uses the same case-insensitive Id string comparison as the session
                    // lookup.
                    var cloudOrganizations = await new WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync();
                    var cloudOrganization = cloudOrganizations.FirstOrDefault(item => string.Equals(item.OrganizationId, organization.Id.ToString(), StringComparison.OrdinalIgnoreCase));
                    if (cloudOrganization == null)
                    {
                        StatusText.Foreground = Brushes.Firebrick;
                        StatusText.Text = "The cloud organization for " + organization.DisplayName + " could not be resolved.";
                        return false;
                    }
                    // Because the preference is sent inside the loop, organizations handled before
                    // a later failure already have their preference saved in the cloud.
                    await new WorkspaceAuditApiClient(_setupIdentity).UpdateNotificationEmailPreferenceAsync(cloudOrganization.OrganizationId, notificationSetup.EmailNotificationsEnabled);
                }

                return true;
            }

            default:
                return true;
        }
    }

    /// <summary>
    /// The mode chosen on the first step. Only ImportDeployment changes validation, adding the
    /// import dialog and the imported-organization checks.
    /// </summary>
    private enum SetupMode
    {
        NewInstallation = 0,
        ImportDeployment = 1,
    }
}

/*
 * Validates each first-launch wizard step before the window moves on, and opens a modal editor for
 * an organization's Management Groups. SaveSetupAsync branches on _currentStep and reads setup
 * state held in fields of this partial window: sign-in session, chosen mode, GAM detection,
 * notification settings. Many steps refresh _organizationContext first so that checks see the
 * current enabled organizations. Every await resumes on the UI thread because the code afterwards
 * writes StatusText or shows windows.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Chosen in step 0: start a fresh setup, or restore a deployment package and then check what
    /// it brought in.
    /// </summary>
    private enum SetupMode
    {
        NewInstallation,
        ImportDeployment
    }
    /// <summary>
    /// Only a caller whose DemoModeRuntime.Role equals "Owner", ignoring case, gets the editor.
    /// Anyone else sees an information dialog and nothing opens. For an Owner, it loads the
    /// organizations view model on the OrganizationalUnits section and hosts the organizations page
    /// in a modal window owned by this one.
    /// </summary>
    private async System.Threading.Tasks.Task ConfigureManagementGroupsAsync(
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile organization)
    {
        if (!WorkspaceAdminTools.Services.Demo.DemoModeRuntime.Role.Equals(
                "Owner",
                StringComparison.OrdinalIgnoreCase))
        {
            await WorkspaceAdminTools.Services.DialogService.ShowAsync(
                "Management Groups",
                "Only an organization Owner can configure Management Groups. Existing groups remain available for authorized use.").ConfigureAwait(true);
            return;
        }

        var viewModel = new WorkspaceAdminTools.ViewModels.Pages.OrganizationsViewModel(
            _setupIdentity,
            RefreshSetupCloudSessionAsync);
        viewModel.SelectedOrganization = organization;
        await viewModel.RefreshAsync().ConfigureAwait(true);
        // The organization is set again after the refresh so the dialog opens on it, whatever
        // selection the refresh left behind.
        viewModel.SelectedOrganization = organization;
        viewModel.SelectSection("OrganizationalUnits");
        await viewModel.LoadCurrentGovernanceSectionAsync().ConfigureAwait(true);

        var view = new WorkspaceAdminTools.Views.Pages.OrganizationsView { DataContext = viewModel };
        // Row 0 ("*") gives the organizations view all the height the Done button in the "Auto"
        // row does not need.
        var page = new Avalonia.Controls.Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new Avalonia.Controls.RowDefinitions("*,Auto")
        };
        var done = new Avalonia.Controls.Button
        {
            Content = "Done",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Padding = new Thickness(18, 9),
            Margin = new Thickness(0, 12, 0, 0)
        };

        var dialog = new Avalonia.Controls.Window
        {
            Title = "Management Groups — " + organization.DisplayName,
            Width = 1080,
            Height = 760,
            MinWidth = 900,
            MinHeight = 620,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Content = page
        };
        done.Click += (_, _) => dialog.Close();
        page.Children.Add(view);
        page.Children.Add(done);
        // Without this the button would sit in row 0 on top of the view.
        Avalonia.Controls.Grid.SetRow(done, 1);
        // This await lasts until the dialog closes, either through Done or the window frame.
        await dialog.ShowDialog(this).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true when the current step may be left. Returns false after putting the reason in
    /// StatusText. Steps with no case below always pass.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SaveSetupAsync()
    {
        // Demo isolation skips every check and reports success. The completed-task await only
        // gives this path an await.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            await System.Threading.Tasks.Task.CompletedTask;
            return true;
        }

        // Clears any earlier message. Only some failures set the Firebrick colour, so the others
        // keep whatever foreground is already set.
        StatusText.Text = string.Empty;

        switch (_currentStep)
        {
            case 0:
                if (_pendingEmergencyRecovery is not null)
                {
                    StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    StatusText.Text =
                        "Emergency recovery is still pending. Complete or resolve the recovery request before continuing setup.";
                    return false;
                }

                if (!_setupSignedIn || _setupCloudSession is null)
                {
                    StatusText.Text = "Sign in with Google before continuing setup.";
                    return false;
                }

                // In import mode the package must be restored and must yield at least one
                // organization. If none of those are enabled for this account, the step still
                // succeeds and the message stays as guidance.
                if (_selectedSetupMode == SetupMode.ImportDeployment)
                {
                    if (!await OpenDeploymentImportAsync().ConfigureAwait(true))
                    {
                        StatusText.Text = "Import was canceled or was not completed.";
                        return false;
                    }

                    var organizations = await new WorkspaceAdminTools.Services.Organizations.OrganizationProfileService()
                        .GetOrganizationsAsync()
                        .ConfigureAwait(true);
                    if (organizations.Count == 0)
                    {
                        StatusText.Text =
                            "The package was restored, but it contains no enabled organizations. Go back, choose new installation, and add an organization, or export a corrected package.";
                        return false;
                    }

                    // The profile service count is checked before the context refresh. A package
                    // with profiles but no access for this account still passes, with the guidance
                    // text.
                    var imported = await _organizationContext.RefreshAsync().ConfigureAwait(true);
                    if (imported.EnabledOrganizations.Count == 0)
                    {
                        StatusText.Text =
                            "The package was restored, but none of its organizations are currently assigned to this Google account. Continue to Organizations to configure an authorized organization manually, or re-import this package later after access is granted.";
                    }
                }
                return true;

            case 1:
                if (string.IsNullOrWhiteSpace(_applicationName))
                {
                    StatusText.Text = "Enter the primary organization or application name.";
                    return false;
                }
                return true;

            case 3:
                var snapshot = await _organizationContext.RefreshAsync().ConfigureAwait(true);
                if (snapshot.EnabledOrganizations.Count < 1)
                {
                    StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    StatusText.Text = "Add at least one enabled organization before continuing.";
                    return false;
                }

                // Stops at the first enabled organization with validation issues, unless
                // _allowIncompleteOrganizations is set. The issues are joined with spaces, so two
                // issues "A." and "B." read "X is not fully configured: A. B. Edit this
                // organization before continuing."
                foreach (var organization in snapshot.EnabledOrganizations)
                {
                    var validationIssues = WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.Validate(organization);
                    if (validationIssues.Count > 0 && !_allowIncompleteOrganizations)
                    {
                        StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                        StatusText.Text = organization.DisplayName +
                            " is not fully configured: " + string.Join(" ", validationIssues) + " Edit this organization before continuing.";
                        return false;
                    }
                }

                // GAM is only demanded when some enabled organization uses it. The detected
                // executable path is then written to those organizations before the step passes.
                var gamOrganizations = GetEnabledGamOrganizations();
                if (gamOrganizations.Length > 0)
                {
                    if (!_gamExecutableValidated || string.IsNullOrWhiteSpace(_detectedGamExecutablePath))
                    {
                        StatusText.Text = "A configured organization uses GAM. Go back to GAM setup and detect or choose a valid GAM executable.";
                        return false;
                    }

                    await ApplyLocalGamPathAsync(gamOrganizations).ConfigureAwait(true);
                }

                return true;

            case 4:
                // Every enabled organization needs a shared Identity Map location. The first one
                // without it ends the check with false. The message depends on whether the
                // signed-in session lists this account as that organization's Owner.
                var identityOrganizations = await _organizationContext.RefreshAsync().ConfigureAwait(true);
                foreach (var organization in identityOrganizations.EnabledOrganizations)
                {
                    var sharedLocation = await WorkspaceAdminTools.Services.Identity.WatIdentityMapService.Current
                        .GetSharedLocationAsync(organization.Id).ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(sharedLocation))
                    {
                        continue;
                    }

                    // The membership is matched by organization id, ignoring case. A missing
                    // session or missing membership is treated like a non-Owner.
                    var membership = _setupCloudSession?.Organizations.FirstOrDefault(item => string.Equals(item.OrganizationId, organization.Id, StringComparison.OrdinalIgnoreCase));
                    if (membership is null || !string.Equals(membership.Role, "Owner", StringComparison.OrdinalIgnoreCase))
                    {
                        StatusText.Text = "An organization Owner must configure Identity Map storage for " + organization.DisplayName +
                            ". Import an Owner-prepared deployment package or ask an Owner to complete Identity Map storage first.";
                        return false;
                    }

                    StatusText.Text = "Configure Identity Map storage for " + organization.DisplayName + " on this page before continuing.";
                    return false;
                }

                return true;
            case 6:
                var notificationOrganizations = await _organizationContext.RefreshAsync().ConfigureAwait(true);
                // Only organizations listed in _organizationsRequiringNotificationSetup are
                // checked. Others pass this step untouched.
                foreach (var organization in notificationOrganizations.EnabledOrganizations.Where(item => _organizationsRequiringNotificationSetup.Contains(item.Id)))
                {
                    if (!_notificationSetup.TryGetValue(organization.Id, out var setup))
                    {
                        StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                        StatusText.Text = "Notification settings for " + organization.DisplayName + " could not be resolved.";
                        return false;
                    }

                    // Email that is enabled but unverified blocks the step. Turning email off
                    // passes without verification.
                    if (setup.EmailNotificationsEnabled && !setup.Verified)
                    {
                        StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                        StatusText.Text = "Configure and verify the notification address for " + organization.DisplayName + " before continuing, or turn off email notifications for this organization.";
                        return false;
                    }

                    // The cloud list is fetched again for each organization. The entry must match
                    // both the id and the primary domain, so a matching id under a different
                    // domain fails the step.
                    var cloudOrganizations = await new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_setupIdentity).GetOrganizationsAsync().ConfigureAwait(true);
                    var cloudOrganization = cloudOrganizations.FirstOrDefault(item =>
                        string.Equals(item.OrganizationId, organization.Id, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(item.Domain, organization.PrimaryDomain, StringComparison.OrdinalIgnoreCase));
                    if (cloudOrganization is null)
                    {
                        StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                        StatusText.Text = "The cloud organization for " + organization.DisplayName + " could not be resolved.";
                        return false;
                    }

                    // The preference is written for each checked organization, whether it is on or
                    // off. An organization after a failing one is left unchanged.
                    await new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_setupIdentity)
                        .UpdateNotificationEmailPreferenceAsync(cloudOrganization.OrganizationId, setup.EmailNotificationsEnabled)
                        .ConfigureAwait(true);
                }

                return true;
        }

        // Reached by any step number without a case, which therefore always passes.
        return true;
    }
}

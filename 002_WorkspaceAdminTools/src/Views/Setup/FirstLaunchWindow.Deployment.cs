/*
 * Runs the first-launch import of an encrypted deployment package and builds the organization step
 * of setup. ImportDeploymentAsync checks the chosen file and password, has the importer unpack the
 * package into a new temporary folder, and compares the package's organization profiles with the
 * domains the signed-in cloud account returns. It then asks the user, through
 * ChooseDeploymentPackageOrganizationsAsync, which organizations to restore. After the restore it
 * refreshes the shared organization context and copies any restored shared identity-map location
 * into the window's fields. UpdateOrganizationStep rebuilds the organization card around an
 * OrganizationsView, and AddOrganizationAsync drives that view's add flow from an invisible host
 * window, then works out which organization was added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Views.Pages;
namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow : Window
    {
        /// <summary>
        /// Click handler for the import button. Any exception from the import, cloud lookup or
        /// restore lands in the single catch below, which shows the message inline and as a
        /// notification and re-enables the buttons. On success the setup dialog closes with true.
        /// </summary>
        private async void ImportDeploymentAsync(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Both an empty path and a path whose file has since gone stop the import here,
                // before any temporary folder is named or any button is disabled.
                if (string.IsNullOrWhiteSpace(selectedPackagePath) || !File.Exists(selectedPackagePath))
                {
                    statusText.Text = "Select a deployment package first.";
                    statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    return;
                }

                var password = passwordBox.Text ?? string.Empty;
                // A null password box is treated as an empty string, so the validator always gets
                // a value. When it fails, every error it reports is shown on its own line and
                // nothing else runs.
                var passwordValidation = DeploymentPasswordValidator.Validate(password);

                if (!passwordValidation.IsValid)
                {
                    statusText.Text = string.Join(
                        Environment.NewLine,
                        passwordValidation.Errors);
                    statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    return;
                }

                // Each attempt unpacks into its own folder under the temp directory. The "N" GUID
                // format has no hyphens, so two imports never share or overwrite each other's
                // extracted content.
                extractedPackageDirectory = Path.Combine(
                    Path.GetTempPath(),
                    nameof(WorkspaceAdminTools),
                    "FirstLaunchImport",
                    Guid.NewGuid().ToString("N"));

                // All three buttons stay disabled across the awaits below, so a second import or a
                // cancel can't start mid-restore. They are re-enabled only on the cancel path or
                // in the catch; on success the window closes instead.
                importButton.IsEnabled = false;
                browseButton.IsEnabled = false;
                cancelButton.IsEnabled = false;
                statusText.Text = "Decrypting and validating package...";
                statusText.Foreground = Avalonia.Media.Brush.Parse("#244E78");

                var importer = new EncryptedDeploymentPackageService();
                await importer.ImportAsync(
                    selectedPackagePath,
                    extractedPackageDirectory,
                    password);

                statusText.Text = "Creating encrypted backup and restoring package...";

                // The organizations visible to the setup identity in the cloud decide which
                // package organizations may be restored. This call runs after decryption, so a
                // wrong password fails before any network request.
                var cloudClient = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_setupIdentity);
                var cloudOrganizations = await cloudClient.GetOrganizationsAsync();
                // Domains are normalized the same way as in the chooser, blanks are dropped, and
                // duplicates are removed ignoring case. For example, "Contoso.com" and
                // "contoso.com" produce one entry, so the lookup set matches package domains
                // regardless of letter case.
                var cloudOrganizationDomains = cloudOrganizations
                    .Select(organization => WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(organization.PrimaryDomain))
                    .Where(domain => !string.IsNullOrWhiteSpace(domain))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                var packageOrganizations = LoadDeploymentPackageOrganizations(extractedPackageDirectory);
                var selectedOrganizationDomains = await ChooseDeploymentPackageOrganizationsAsync(
                    packageOrganizations,
                    cloudOrganizationDomains);
                // A null result means the user pressed Cancel or closed the chooser without
                // choosing. The extracted files are removed and the window returns to its ready
                // state, so the same package can be imported again.
                if (selectedOrganizationDomains is null)
                {
                    DeleteTemporaryImportDirectory(extractedPackageDirectory);
                    extractedPackageDirectory = null;
                    statusText.Text = "Import was canceled before restoring organizations.";
                    statusText.Foreground = Avalonia.Media.Brush.Parse("#667085");
                    importButton.IsEnabled = true;
                    browseButton.IsEnabled = true;
                    cancelButton.IsEnabled = true;
                    return;
                }

                var restoreService = new DeploymentRestoreService();

                // Only the domains the user kept checked, which are all cloud-authorized, are
                // passed on, together with the same password used for decryption.
                var restoreResult = await restoreService.RestoreAsync(
                    extractedPackageDirectory,
                    password,
                    selectedOrganizationDomains);

                // The shared organization context is refreshed first, so the rest of setup sees
                // the restored organizations before the first profile is read back.
                await _organizationContext.RefreshAsync();
                var activeOrganizationProfile = (await new WorkspaceAdminTools.Services.Organizations.OrganizationProfileService()
                        .GetOrganizationsAsync(false))
                    .FirstOrDefault();

                if (activeOrganizationProfile is not null)
                {
                    // A restored shared location means the identity map is kept in
                    // customer-managed storage. The fields below carry that choice and the
                    // restored folder into the later setup steps, along with whether a password
                    // for it is also available.
                    var restoredSharedLocation = await Services.Identity.WatIdentityMapService.Current.GetSharedLocationAsync(
                        activeOrganizationProfile.Id);
                    if (!string.IsNullOrWhiteSpace(restoredSharedLocation))
                    {
                        _useCustomerManagedIdentityStorage = true;
                        _identityMapStorageFolder = restoredSharedLocation;
                        _restoredIdentityMapStorageFolder = restoredSharedLocation;
                        _restoredIdentityMapStoragePasswordAvailable = await Services.Identity.WatIdentityMapService.Current.HasSharedPasswordAsync(
                            activeOrganizationProfile.Id);
                    }
                }

                // The count is formatted with N0, so 1500 items shows as "1,500" under an English
                // culture. A restore that reports no items still gets a success message.
                NotificationService.ShowSuccess(
                    "Deployment imported",
                    restoreResult.RestoredItems.Count > 0
                        ? $"{restoreResult.RestoredItems.Count:N0} deployment items were restored."
                        : "The deployment package was restored successfully.",
                    TimeSpan.FromSeconds(10));

                // The extracted folder is removed before the dialog closes, and the field is
                // cleared so the catch can't try to remove it a second time.
                DeleteTemporaryImportDirectory(extractedPackageDirectory);
                extractedPackageDirectory = null;
                dialog.Close(true);
            }
            catch (Exception exception)
            {
                // The folder may hold decrypted package content, so it is removed on any failure
                // once it has been named. The null check covers failures where no folder is set.
                if (extractedPackageDirectory is not null)
                {
                    DeleteTemporaryImportDirectory(extractedPackageDirectory);
                    extractedPackageDirectory = null;
                }

                statusText.Text = exception.Message;
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                importButton.IsEnabled = true;
                browseButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                NotificationService.ShowError(
                    "Deployment import failed",
                    exception.Message,
                    TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Shows a modal list of the package's organizations and returns the normalized domains the
        /// user checked, or null on cancel. Organizations whose domain is not in the cloud list are
        /// shown but locked, so they can never be returned.
        /// </summary>
        private async Task<string[]?> ChooseDeploymentPackageOrganizationsAsync(
            IReadOnlyList<OrganizationProfile> packageOrganizations,
            IReadOnlyCollection<string> cloudOrganizationDomains)
        {
            // The set compares ignoring case, so a package domain matches its cloud entry whatever
            // the letter case after normalization.
            var authorized = new HashSet<string>(cloudOrganizationDomains, StringComparer.OrdinalIgnoreCase);
            var rows = packageOrganizations
                .Select(organization =>
                {
                    var normalizedDomain = WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(organization.Domain);
                    // An authorized organization starts checked and can be unchecked. An
                    // unauthorized one is unchecked and disabled, so the user sees it but can't
                    // select it. The label shows the raw domain, while the tuple keeps the
                    // normalized one.
                    var checkBox = new CheckBox
                    {
                        Content = $"{organization.DisplayName} ({organization.Domain})",
                        IsChecked = authorized.Contains(normalizedDomain),
                        IsEnabled = authorized.Contains(normalizedDomain),
                        Tag = normalizedDomain
                    };

                    return (Organization: organization, Domain: normalizedDomain, CheckBox: checkBox);
                })
                .ToArray();

            var panel = new StackPanel
            {
                Spacing = 10
            };

            var helpText = new TextBlock
            {
                Text = "Only organizations that appear in WorkspaceAudit Cloud for the signed-in account may be restored.",
                Foreground = Avalonia.Media.Brush.Parse("#667085"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            panel.Children.Add(helpText);

            foreach (var row in rows)
            {
                panel.Children.Add(row.CheckBox);
            }

            // With an empty package the list shows only this warning. The restore button is then
            // disabled because no row is enabled, so Cancel is the only way out.
            if (rows.Length == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "The package does not contain any organization profiles.",
                    Foreground = Avalonia.Media.Brushes.Firebrick,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
            }

            // The label is singular only when the package has exactly one organization. The button
            // starts enabled if any row is authorized, which matches the initial state because
            // authorized rows start checked.
            var restoreButton = new Button
            {
                Content = rows.Length == 1 ? "Restore selected organization" : "Restore selected organizations",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Padding = new Avalonia.Thickness(14, 8),
                IsEnabled = rows.Any(row => row.CheckBox.IsEnabled)
            };

            var cancelRestoreButton = new Button
            {
                Content = "Cancel",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Padding = new Avalonia.Thickness(14, 8)
            };

            // Each change recomputes the button state from every row. Unchecking the last
            // authorized organization disables Restore, so the chooser can't return an empty
            // selection through it.
            foreach (var row in rows)
            {
                row.CheckBox.IsCheckedChanged += (_, _) => restoreButton.IsEnabled =
                    rows.Any(candidate => candidate.CheckBox.IsEnabled && candidate.CheckBox.IsChecked == true);
            }

            panel.Children.Add(restoreButton);
            panel.Children.Add(cancelRestoreButton);

            // SizeToContent.Height lets the window grow with the list while the width stays fixed.
            // The ScrollViewer keeps long lists reachable.
            var dialog = new Window
            {
                Title = "Choose organizations to restore",
                Width = 560,
                SizeToContent = SizeToContent.Height,
                MinHeight = 260,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer
                {
                    Padding = new Avalonia.Thickness(18),
                    Content = panel
                }
            };

            restoreButton.Click += (_, _) =>
            {
                // The enabled check is applied again here, so only authorized domains leave the
                // dialog. Blank domains are dropped, and two rows with the same domain yield it
                // once.
                var selected = rows
                    .Where(row => row.CheckBox.IsEnabled && row.CheckBox.IsChecked == true)
                    .Select(row => row.Domain)
                    .Where(domain => !string.IsNullOrWhiteSpace(domain))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                dialog.Close(selected);
            };

            cancelRestoreButton.Click += (_, _) => dialog.Close(null);

            // Focus goes to the help text, so no checkbox or button starts focused when the dialog
            // opens.
            dialog.Opened += (_, _) => helpText.Focus();
            // The result is whatever the button handlers pass to Close. Closing the window from
            // its frame returns null, the same as Cancel.
            return await dialog.ShowDialog<string[]?>(this);
        }

        /// <summary>
        /// Rebuilds the organization card's content from scratch each time it is called, so the
        /// card always reflects the current resume mode and organization context.
        /// </summary>
        private void UpdateOrganizationStep()
        {
            // Assumes the card's child is a Border; any other child makes this cast throw.
            var glassPanel = (Border)organizationCard.Child!;

            glassPanel.Child = null; // Completely destroy old layout

            var configuredDomains = _organizationContext.Current.Organizations
                .Select(organization => WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(organization.Domain))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var cloudOrganizations = (_setupCloudSession?.Organizations ?? [])
                .Where(item => !configuredDomains.Contains(WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain)))
                .ToList();
            var hasConfiguredOrganization = _organizationContext.Current.Organizations.Any();

            var outerStack = new StackPanel { Spacing = 20, Margin = new Avalonia.Thickness(0, 10, 0, 0) };

            // 1. Safety Net Message
            if (string.Equals(resumeMode, "MigrationReview", StringComparison.OrdinalIgnoreCase))
            {
                // The MigrationReview resume mode takes priority; the resume-point text appears
                // only when that mode is not active.
                outerStack.Children.Add(new TextBlock
                {
                    Text = "Migration was stopped or interrupted. This app is currently in restore mode. Review the existing organization settings below, then finish with Next. The app will then verify notification delivery and account connections before opening normally.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = Avalonia.Media.Brush.Parse("#B54708"),
                    FontFamily = new Avalonia.Media.FontFamily("Segoe UI Variable Display"),
                    FontSize = 14
                });
            }
            else if (resumePointSelectionMode)
            {
                outerStack.Children.Add(new TextBlock
                {
                    Text = "Migration was stopped or interrupted. This app does not know which configuration steps were completed, so choose the step to resume from. Completed login-profile restore, native AD Connect sign-in, notification delivery, and connected account checks will be verified before the app opens normally.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = Avalonia.Media.Brush.Parse("#B54708"),
                    FontFamily = new Avalonia.Media.FontFamily("Segoe UI Variable Display"),
                    FontSize = 14
                });
            }

            // The third argument is a predicate that flags the configured organization whose Id
            // matches the preferred cloud organization. Refresh and recovery actions are routed
            // back into this window.
            var organizationsView = new WorkspaceAdminTools.Views.Pages.OrganizationsView
            {
                DataContext = new WorkspaceAdminTools.ViewModels.Pages.OrganizationsViewModel(
                    _setupIdentity,
                    RefreshSetupCloudSessionAsync,
                    configuredOrganization => _preferredSetupCloudOrganizationId == configuredOrganization.Id)
                {
                    OpenRecoveryAction = OpenSetupRecoveryAsync
                }
            };

            outerStack.Children.Add(organizationsView);

            // Inject the Page Component
            glassPanel.Child = outerStack;
        }

        /// <summary>
        /// Opens the add-organization flow of OrganizationsView without showing the page itself,
        /// then identifies the new organization and marks it for notification setup if the cloud
        /// session did not know its domain before.
        /// </summary>
        private async Task AddOrganizationAsync()
        {
            // Ids and cloud domains are captured before the dialog opens, because after the
            // refresh they can no longer show what was new.
            var existingOrganizationIds = _organizationContext.Current.Organizations
                .Select(item => item.Id)
                .ToArray();
            var configuredCloudDomains = (_setupCloudSession?.Organizations ?? [])
                .Select(item => WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var setupOrganizationsView = new WorkspaceAdminTools.Views.Pages.OrganizationsView
            {
                DataContext = new WorkspaceAdminTools.ViewModels.Pages.OrganizationsViewModel(
                    _setupIdentity,
                    RefreshSetupCloudSessionAsync)
                {
                    OpenRecoveryAction = OpenSetupRecoveryAsync
                }
            };

            // The host window is 2 by 2 pixels, fully transparent and kept off the taskbar. Only
            // the dialog opened by the page's own button is visible to the user, while ShowDialog
            // still waits until the host closes.
            var popupHost = new Avalonia.Controls.Window
            {
                Title = "Add New Org",
                Width = 2,
                Height = 2,
                MinWidth = 2,
                MinHeight = 2,
                CanResize = false,
                ShowInTaskbar = false,
                Opacity = 0,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = setupOrganizationsView
            };

            // The plus button is tried first, and the internal trigger button is used if it is
            // missing. If neither exists, no click is raised.
            popupHost.Opened += (_, _) =>
            {
                // Trigger the hidden button inside the injected page to open the dialog
                var clickTarget = setupOrganizationsView.FindControl<Control>("AddNewOrgPlusButton") is Button plusButton
                    ? plusButton
                    : setupOrganizationsView.FindControl<Control>("InternalTriggerButton") as Button;

                clickTarget?.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            };

            // The verification scope is disposed as soon as the host dialog closes, so it covers
            // only the add flow.
            using (var notificationVerificationScope = WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard
                .BeginSetupVerification())
            {
                await popupHost.ShowDialog(this);
            }

            // The preferred organization is cleared before the refresh, so the refreshed session
            // does not favour an earlier choice.
            _preferredSetupCloudOrganizationId = null;
            await RefreshSetupCloudSessionAsync();

            // A match on the suggested cloud domain wins. Otherwise the first organization whose
            // Id was not present before the dialog counts as new. If the user added nothing,
            // newOrg is null and only the step list is redrawn.
            var newOrg = _organizationContext.Current.Organizations
                .FirstOrDefault(organization => string.Equals(
                    WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                    WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(GetSuggestedCloudOrganizationDomain()),
                    StringComparison.OrdinalIgnoreCase))
                ?? _organizationContext.Current.Organizations
                    .FirstOrDefault(item => !existingOrganizationIds.Contains(item.Id));

            if (newOrg is not null)
            {
                // An organization whose domain was already in the cloud session before the add is
                // treated as configured. Only the others are queued for notification setup in the
                // set kept on this window.
                var wasConfigured = configuredCloudDomains.Contains(
                    WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(newOrg.Domain));
                if (!wasConfigured)
                {
                    _organizationsRequiringNotificationSetup.Add(newOrg.Id);
                }

                StatusText.Foreground = Avalonia.Media.Brush.Parse("#166534");
                StatusText.Text = $"{newOrg.DisplayName} is configured.";
            }

            RenderCurrentStep(); // Re-render the step list to reflect changes
        }
    }
}

/*
 * Builds two parts of the first-launch setup window: an emergency recovery panel and a modal
 * dialog that imports an organization deployment package. The recovery panel's buttons call
 * setup-service and cloud API methods, store the outcome in shared fields such as
 * _recoveryStatusText, _recoveryCodeRequested, _setupCloudSession and _pendingEmergencyRecovery,
 * and then call RenderCurrentStep so the window can show the new state. The import dialog collects
 * a package file and password, checks the cloud identity, session and license token, and then
 * reads the package kind. It either imports one organization or restores a full backup. On success
 * the dialog closes with a DeploymentPackageImportResult, which ImportOrganizationPackageAsync
 * returns to its caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Clients;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Views.Dialogs;
using CTB = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Holds the license activation token derived from the cloud session during package import. It
    /// is handed to the setup service as the provisioning credential and to the
    /// individual-organization import, and a blank value stops the import before the package is
    /// read.
    /// </summary>
    private string? _setupLicenseActivationToken;
    /// <summary>
    /// Runs one recovery step so that failures become a status message instead of escaping the
    /// async click handler. An access-denied error gets a fixed message saying the request or link
    /// is no longer available, and any other exception shows its own message. Both failure paths
    /// re-render so the message appears. On success nothing is changed here, so the action itself
    /// must update state and render.
    /// </summary>
    private async Task RunRecoveryActionAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (CloudAccessDeniedException)
        {
            _recoveryStatusText = "The emergency recovery request or confirmation link is no longer available.";
            RenderCurrentStep();
        }
        catch (Exception ex)
        {
            _recoveryStatusText = "Emergency recovery could not be completed safely: " + ex.Message;
            RenderCurrentStep();
        }
    }


    /// <summary>
    /// Builds the recovery panel from the current field values. Button labels, enabled states and
    /// the status text are read once when the panel is built. The click handlers change fields and
    /// call RenderCurrentStep so that a new render can reflect them.
    /// </summary>
    private ContentControl BuildEmergencyRecoveryPanelCore()
    {
        var statusText = new TextBlock { Text = _recoveryStatusText, Foreground = new SolidColorBrush(Color.FromRgb(54, 60, 68)), TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 10) };

        // Local factory for buttons that change the account directly. The action runs through
        // RunRecoveryActionAsync, so errors become status text. Only a successful run reaches the
        // completion message and the state reset below.
        Button AccountAction(string label, Func<Task> action, string? recoveryToken = null)
        {
            var button = new Button { Content = label };
            button.Click += async (_, _) => await RunRecoveryActionAsync(async () =>
            {
                await action();
                // The button label is reused in the message, e.g. "Activate backup sign-in instead
                // is complete. You can now return to normal sign in."
                _recoveryStatusText = label + " is complete. You can now return to normal sign in.";
                // Resets the request flag so the generate button is enabled again. It also clears
                // the cached cloud session and pending recovery that were read before the account
                // changed.
                _recoveryCodeRequested = false;
                _setupCloudSession = null;
                _pendingEmergencyRecovery = null;
                RenderCurrentStep();
            });
            return button;
        }

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Emergency Recovery", FontSize = 30, FontWeight = FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = "This private window is the fastest path when a pipeline account must be immediately disconnected. Recovery links work for 15 minutes; the full link or its last four characters can be used.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(90, 96, 104)) });
        panel.Children.Add(statusText);

        panel.Children.Add(new TextBlock { Text = "Recovery setup link", Foreground = new SolidColorBrush(Color.FromRgb(90, 96, 104)) });
        panel.Children.Add(_recoverySetupLinkTextBox);
        // After a link is requested this button is disabled and relabelled. The flag is set back
        // to false only by a successful unlink or account action.
        var requestButton = new Button { Content = _recoveryCodeRequested ? "Link generated" : "Generate Recovery Setup Link", Classes = { "primary" }, Width = 240, IsEnabled = !_recoveryCodeRequested };
        requestButton.Click += async (_, _) => await RunRecoveryActionAsync(async () =>
        {
            // The null-forgiving operator only silences the compiler, so _setupIdentity must
            // already be set when this panel is used. The returned link is shown in the text box
            // and its message becomes the status.
            var result = await _setup.RequestRecoveryCodeAsync(_setupIdentity!);
            _recoverySetupLinkTextBox.Text = result.Link;
            _recoveryCodeRequested = true;
            _recoveryStatusText = result.Message;
            RenderCurrentStep();
        });
        panel.Children.Add(requestButton);

        // Advanced options start hidden. The toggle flips visibility and swaps the expand button
        // label to match.
        var details = new StackPanel { IsVisible = false, Spacing = 10 };
        var expandButton = new Button { Content = "Advanced recovery options" };
        expandButton.Click += (_, _) => { details.IsVisible = !details.IsVisible; expandButton.Content = details.IsVisible ? "Hide advanced recovery options" : "Advanced recovery options"; };
        panel.Children.Add(expandButton);

        details.Children.Add(new TextBlock { Text = "Recovery activation code", Foreground = new SolidColorBrush(Color.FromRgb(90, 96, 104)) });
        details.Children.Add(_recoveryCodeTextBox);
        // Enabled only once a recovery link has been requested in the current state.
        var performButton = new Button { Content = "Immediately Unlink Microsoft", Classes = { "primary" }, Width = 240, IsEnabled = _recoveryCodeRequested };
        performButton.Click += async (_, _) => await RunRecoveryActionAsync(async () =>
        {
            // A null box value becomes an empty string, and surrounding spaces are trimmed before
            // the length test.
            var code = _recoveryReferenceTextBox.Text?.Trim() ?? string.Empty;
            // Input of 8 characters or fewer is redeemed as a short reference, and anything longer
            // as a full code or link. For example, "A1B2" (4 characters) takes the reference path,
            // while a full link takes RedeemRecoveryCodeAsync. An empty box has length 0, so it
            // also goes to the reference path.
            var result = code.Length <= 8 ? await _setup.RedeemRecoveryCodeReferenceAsync(_setupIdentity!, code) : await _setup.RedeemRecoveryCodeAsync(_setupIdentity!, code);
            _recoveryStatusText = result.Message;
            // Same reset as a successful account action, but the status shows the service's own
            // message.
            _recoveryCodeRequested = false;
            _setupCloudSession = null;
            _pendingEmergencyRecovery = null;
            RenderCurrentStep();
        });
        details.Children.Add(performButton);
        details.Children.Add(new TextBlock { Text = "Advanced recovery only. Recovery codes should not be used on shared or untrusted computers.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(122, 82, 23)) });
        // Backup sign-in goes through AccountAction, so it gets the shared completion message and
        // state reset.
        details.Children.Add(AccountAction("Activate backup sign-in instead", () => _setup.ConfigureForBreakGlassUnavailableRecoveryAsync(_setupIdentity!)));
        panel.Children.Add(details);

        // This button uses its own try/catch rather than RunRecoveryActionAsync. It has different
        // failure messages, and it refreshes the cloud session after a successful completion.
        var completeRecoveryButton = new Button { Content = "Complete Pending Recovery", Classes = { "primary" }, Width = 240 };
        completeRecoveryButton.Click += async (_, _) =>
        {
            try
            {
                // Disabled at the start so a second click cannot send another request while this
                // one is running.
                completeRecoveryButton.IsEnabled = false;

                var apiClient = new WorkspaceAuditApiClient(_setupIdentity!);

                // Fetches the pending recovery again instead of trusting the cached field, because
                // it may have been cancelled since the panel was built. A null result means no
                // recovery is active.
                var latest = await apiClient.GetPendingEmergencyRecoveryAsync();
                _pendingEmergencyRecovery = latest;

                if (_pendingEmergencyRecovery is null)
                {
                    _recoveryStatusText = "The pending emergency recovery is no longer active. It may have been cancelled by an existing Owner or Administrator.";
                    // The session is reloaded on this path too, so the window shows the account
                    // state as it is after the cancellation.
                    _setupCloudSession = await apiClient.GetSessionAsync();
                    RenderCurrentStep();
                    return;
                }

                // The server decides whether the delay has passed. While CanComplete is false,
                // only the status text changes and nothing is submitted.
                if (!_pendingEmergencyRecovery.CanComplete)
                {
                    _recoveryStatusText = "The 24-hour safety delay is still active.";
                    RenderCurrentStep();
                    return;
                }

                var result = await apiClient.CompletePendingEmergencyRecoveryAsync();

                // Clears the cached recovery once completion succeeds, then reloads the session so
                // the role changes made by completion are picked up.
                _pendingEmergencyRecovery = null;

                _setupCloudSession = await apiClient.GetSessionAsync();

                _recoveryStatusText = result.Message;
                RenderCurrentStep();
            }
            catch (CloudAccessDeniedException)
            {
                _recoveryStatusText = "Emergency recovery could not be completed.";
                RenderCurrentStep();
            }
            catch (Exception ex)
            {
                _recoveryStatusText = "Emergency recovery failed: " + ex.Message;
                RenderCurrentStep();
            }
        };
        panel.Children.Add(completeRecoveryButton);

        // The finished panel is wrapped by ApplyRecoveryLightMode before being returned.
        return ApplyRecoveryLightMode(new ContentControl { Content = panel });
    }

    /// <summary>
    /// Shows a modal dialog for loading a deployment package for the given organization. It returns
    /// the import result when the dialog closes after a successful import or restore. The identity
    /// map status is checked and shown before the dialog opens.
    /// </summary>
    private async Task<DeploymentPackageImportResult?> ImportOrganizationPackageAsync(
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile organization)
    {
        var dialog = new Window
        {
            Title = "Load Organization",
            Width = 560,
            Height = 500,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#F5F7FA")
        };

        // Locals captured by the handlers. The browse handler sets selectedPackagePath and the
        // import handler reads it.
        string? selectedPackagePath = null;
        string? extractedPackageDirectory = null;

        var packagePathTextBox = new TextBox
        {
            IsReadOnly = true,
            Watermark = "Selected deployment package"
        };

        var passwordBox = new TextBox
        {
            PasswordChar = '•',
            Watermark = "Package password"
        };

        var showPasswordCheckBox = new CheckBox
        {
            Content = "Show password"
        };

        showPasswordCheckBox.Click += (_, _) =>
        {
            // Setting PasswordChar to '\0' shows plain text. An unchecked or indeterminate box
            // (IsChecked false or null) masks it again.
            passwordBox.PasswordChar = showPasswordCheckBox.IsChecked == true
                ? '\0'
                : '•';
        };

        var statusText = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brushes.DimGray
        };

        var browseButton = new Button
        {
            Content = "Select Package",
            Classes = { "primary" }
        };

        browseButton.Click += async (_, _) =>
        {
            // Single selection, limited to the two package extensions. Cancelling the picker gives
            // an empty list, which makes file null and returns without changes.
            var selectedFiles = await StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Select WorkspaceAdminTools Deployment Package",
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new FilePickerFileType("WorkspaceAdminTools Deployment Package")
                        {
                            Patterns = ["*.watbackup", "*.dirsyncpkg"]
                        }
                    ]
                });

            var file = selectedFiles.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            // TryGetLocalPath yields null for items that are not local files. The path is stored
            // before the check, so such an item leaves selectedPackagePath empty and the import
            // button will refuse to run.
            selectedPackagePath = file.TryGetLocalPath();

            if (string.IsNullOrWhiteSpace(selectedPackagePath))
            {
                statusText.Text = "The selected package is not available as a local file.";
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                return;
            }

            packagePathTextBox.Text = selectedPackagePath;
            statusText.Text = "Package selected. Enter its password.";
            statusText.Foreground = Avalonia.Media.Brush.Parse("#667085");
        };

        var mapButton = new Button
        {
            Content = "Configure Identity Map",
            Classes = { "primary" },
            IsVisible = false
        };

        // Checks the identity map through ConfigureDemoIdentityMapAsync and reports the result.
        // The configure button is shown only while storage is not connected.
        async Task RefreshMapStatusAsync()
        {
            var connected = await ConfigureDemoIdentityMapAsync(organization);
            statusText.Text = connected ? "Identity Map storage is connected." : "Identity Map storage still needs to be connected.";
            statusText.Foreground = connected ? Brush.Parse("#166534") : Brush.Parse("#B42318");
            mapButton.IsVisible = !connected;
        }

        // After manual configuration the status is checked again, which hides the button once
        // storage connects.
        mapButton.Click += async (_, _) =>
        {
            await ConfigureIdentityMapFromFirstLaunchAsync(organization);
            await RefreshMapStatusAsync();
        };

        // Awaited before the dialog is shown, so the first status line is the identity map state.
        await RefreshMapStatusAsync();

        var cancelButton = new Button
        {
            Content = "Cancel"
        };

        cancelButton.Click += (_, _) =>
        {
            DeleteTemporaryImportDirectory(extractedPackageDirectory);
            dialog.Close(false);
        };

        var importButton = new Button
        {
            Content = "Import Organization",
            Classes = { "primary" }
        };

        // The checks run in order: package and password, then Windows identity, cloud session and
        // license token. Only after all of them pass is the package read. Each failure sets a red
        // status and leaves the dialog open.
        importButton.Click += async (_, _) =>
        {
            DeleteTemporaryImportDirectory(extractedPackageDirectory);

            var password = passwordBox.Text ?? string.Empty;

            if (string.IsNullOrWhiteSpace(selectedPackagePath))
            {
                statusText.Text = "Select a deployment package before importing.";
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                statusText.Text = "Enter the package password before importing.";
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                return;
            }

            // A null identity means this Windows session cannot be tied to the cloud organization,
            // so nothing further is attempted.
            var identity = WorkspaceAdminTools.Services.Cloud.CloudEntitlementService.CreateProveIdentity();

            if (identity is null)
            {
                statusText.Text = "This Windows session could not be linked to the cloud organization.";
                statusText.Foreground = Brushes.Firebrick;
                return;
            }

            // A null session means the user has not signed in through the setup link yet.
            var session = await new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(identity).GetSessionAsync();

            if (session is null)
            {
                statusText.Text = "Sign in with the setup link before activating this device.";
                statusText.Foreground = Brushes.Firebrick;
                return;
            }

            // The token is derived from the session and stored in the field. It is passed to the
            // setup service and used below for an individual-organization import.
            _setupLicenseActivationToken = WorkspaceAdminTools.Services.Cloud.CloudEntitlementService.CreateLicenseActivationToken(session);

            _setupCloudSession = session;
            await _setup.SetProvisioningCredentialAsync(_setupLicenseActivationToken, _setupIdentity);

            if (string.IsNullOrWhiteSpace(_setupLicenseActivationToken))
            {
                statusText.Text = "The cloud license did not authorize this device for a secured package.";
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                return;
            }

            try
            {
                var importService = new DeploymentPackageImportService(_setup);
                DeploymentPackageImportResult result;

                // The package kind read from the file picks the branch. Anything other than an
                // individual organization or a full backup is rejected without importing.
                var selectedKind = await DeploymentPackageService.ReadPackageKindAsync(selectedPackagePath);

                if (selectedKind == DeploymentPackageKind.IndividualOrganization)
                {
                    result = await importService.ImportAsync(
                        selectedPackagePath,
                        password,
                        _setupLicenseActivationToken);

                    // Records a receipt for the import against the session. It holds the package
                    // id, this device's installation fingerprint, the accepted organization names,
                    // the two copy flags and the created, updated and skipped counts.
                    await new DeploymentPackageReceiptStore().RecordImportedAsync(
                        session,
                        result.PackageId,
                        WorkspaceAdminTools.Services.Devices.DesktopDeviceIdentityService.GetDeviceApplicationInstallationFingerprint(true),
                        result.AcceptedOrganizationNames,
                        result.OperatingSystem.AreApplicationRulesCopied,
                        result.OperatingSystem.IsCustomerKeyCopied,
                        result.CreatedOrganizationCount,
                        result.UpdatedOrganizationCount,
                        result.SkippedOrganizationCount);

                    await MarkProvisionedFromCloudAsync(organization);
                }
                else if (selectedKind == DeploymentPackageKind.FullBackup)
                {
                    // A full backup is restored with the password alone, and the restore result is
                    // kept in _deploymentRestore. This branch closes the dialog itself, so the
                    // zero-count and domain checks below apply only to individual packages.
                    var restore = new DeploymentRestoreService(_setup);
                    var fullBackupResult = await restore.RestoreEncryptedPackageAsync(selectedPackagePath, password);
                    _deploymentRestore = fullBackupResult;
                    statusText.Text = "This organization is listed in the cloud registry, but the setup provisioning credential is not authorized to import it. This window reloaded strictly from the self-contained organization entries inside the encrypted full backup.";

                    var restoredOrganizations = await LoadOrganizationsAsync();
                    // Matches the restored organization by Id first, then by domain ignoring case.
                    var restoredOrganization = restoredOrganizations.FirstOrDefault(item => item.Id == organization.Id)
                        ?? restoredOrganizations.FirstOrDefault(item => item.Domain.Equals(organization.Domain, StringComparison.OrdinalIgnoreCase));

                    if (restoredOrganization is null)
                    {
                        statusText.Text = "The full backup was restored, but the selected organization could not be activated automatically.";
                        statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                        return;
                    }

                    // If selecting the setup context or configuring the existing user throws, the
                    // error is swallowed. The organization is only remembered as the local choice,
                    // and provisioning is still marked.
                    try
                    {
                        await EnsureSetupContextSelectedAsync(restoredOrganization);
                        await _setup.ConfigureForExistingUserAsync();
                    }
                    catch (Exception)
                    {
                        await _setup.RememberLocalOrganizationChoiceAsync(restoredOrganization);
                    }
                    await MarkProvisionedFromCloudAsync(restoredOrganization);

                    // The restored organization count is reported as created organizations, and no
                    // updated count is set.
                    dialog.Close(new DeploymentPackageImportResult
                    {
                        PackagePath = selectedPackagePath,
                        PackageId = fullBackupResult.PackageId,
                        PackageKind = DeploymentPackageKind.FullBackup,
                        CreatedOrganizationCount = fullBackupResult.RestoredOrganizationCount,
                        SkippedOrganizationCount = fullBackupResult.SkippedOrganizationCount
                    });
                    return;
                }
                else
                {
                    statusText.Text = "This backup is not a WorkspaceAdminTools encrypted deployment or full backup package.";
                    statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    return;
                }

                // No created and no updated organizations means nothing was activated. For
                // example, a package whose only organization was skipped gives Created 0 and
                // Updated 0, so this shows an error and keeps the dialog open.
                if (result.CreatedOrganizationCount == 0 && result.UpdatedOrganizationCount == 0)
                {
                    statusText.Text = "The package did not contain or activate the selected organization.";
                    statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    return;
                }

                // Looks up the organization again by normalized domain rather than Id, comparing
                // without regard to case.
                var refreshedOrganizations = await LoadOrganizationsAsync();
                var refreshedOrganization = refreshedOrganizations.FirstOrDefault(candidate =>
                    string.Equals(
                        WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(candidate.Domain),
                        WorkspaceAdminTools.Services.Organizations.OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                        StringComparison.OrdinalIgnoreCase));

                if (refreshedOrganization is null)
                {
                    statusText.Text = "The package was imported, but the organization could not be found after refreshing the registry.";
                    statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
                    return;
                }

                // Applies deployment rules and registry changes before selecting the organization
                // and configuring the user. Provisioning is marked and the import is validated
                // before the dialog closes with the result.
                await ApplyDeploymentRulesAndRegistryChangesAsync();
                await EnsureSetupContextSelectedAsync(refreshedOrganization);
                await _setup.ConfigureForExistingUserAsync();
                await MarkProvisionedFromCloudAsync(refreshedOrganization);
                ValidateDesktopImportForAdmin();

                dialog.Close(result);
            }
            catch (WorkspaceAdminTools.Services.Cloud.CloudAccessDeniedException)
            {
                // Access denied from any cloud call in the import means the device is not
                // provisioned for this organization.
                statusText.Text = "This device is not provisioned for the organization. Sign in using the Google link from admin.portal.example, then install or import the secured download created for this organization.";
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
            }
            catch (Exception ex)
            {
                statusText.Text = "Package import failed: " + ex.Message;
                statusText.Foreground = Avalonia.Media.Brushes.Firebrick;
            }
        };

        // Layout: a heading with the organization name, then a bordered card with the package,
        // password, status and identity-map controls, then Cancel and Import aligned right.
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children =
            {
                new StackPanel
                {
                    Spacing = 5,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Load Organization",
                            FontSize = 24,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brush.Parse("#1C2229")
                        },
                        new TextBlock
                        {
                            Text = $"Load the protected organization and restore its configuration and profile rules to this device. {organization.Name}.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            Foreground = Brush.Parse("#667085")
                        }
                    }
                },
                new Border
                {
                    Padding = new Thickness(16),
                    CornerRadius = new CornerRadius(12),
                    Background = Avalonia.Media.Brushes.White,
                    BorderBrush = Brush.Parse("#D8DEE4"),
                    BorderThickness = new Thickness(1),
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Deployment Package",
                                FontWeight = FontWeight.SemiBold,
                                Foreground = Brush.Parse("#1C2229")
                            },
                            packagePathTextBox,
                            browseButton,
                            new TextBlock
                            {
                                Text = "Package Password",
                                FontWeight = FontWeight.SemiBold,
                                Foreground = Brush.Parse("#1C2229")
                            },
                            passwordBox,
                            showPasswordCheckBox,
                            statusText,
                            mapButton
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children =
                    {
                        cancelButton,
                        importButton
                    }
                }
            }
        };

        // Shown modally with this window as owner. Closing the dialog from its frame without a
        // result yields the default, null.
        return await dialog.ShowDialog<DeploymentPackageImportResult?>(this);
    }
}

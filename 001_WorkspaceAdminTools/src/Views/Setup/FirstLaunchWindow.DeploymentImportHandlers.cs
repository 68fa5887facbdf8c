/*
 * Handles the deployment-import and add-organization actions of the first-launch setup window. An
 * import checks the package path and password, then decrypts the package into a fresh temporary
 * folder. It fetches the cloud organizations and asks which of the package's organizations to
 * restore, offering only those whose domains are known to the cloud. After restoring, it refreshes
 * the organization context, adopts shared identity-map storage from the first enabled
 * organization, and closes the dialog. Adding an organization runs the organizations view modally,
 * then works out which organization was created and whether it still needs notification setup.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Deployment;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Pages;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    private async void CompleteImports(object? sender, RoutedEventArgs e)
    {
        // The file is checked before any button is disabled, so a missing or moved package only
        // sets an error message.
        if (string.IsNullOrWhiteSpace(selectedPackagePath) || !File.Exists(selectedPackagePath))
        {
            statusText.Text = "Select a deployment package first.";
            statusText.Foreground = Brushes.Firebrick;
            return;
        }

        // A null password becomes empty and goes through the same validation; each validation
        // error is shown on its own line.
        string password = passwordBox.Text ?? string.Empty;
        DeploymentPasswordValidationResult validation =
            DeploymentPasswordValidator.Validate(password);
        if (!validation.IsValid)
        {
            statusText.Text = string.Join(Environment.NewLine, validation.Errors);
            statusText.Foreground = Brushes.Firebrick;
            return;
        }

        // Each attempt gets its own folder under the temp path, named by a GUID in "N" format (32
        // hex digits, no hyphens), so leftovers from earlier attempts cannot collide. The path is
        // kept in a field so every later exit can delete it.
        extractedPackageDirectory = Path.Combine(
            Path.GetTempPath(),
            "WorkspaceAdminTools",
            "FirstLaunchImport",
            Guid.NewGuid().ToString("N"));

        try
        {
            // All three buttons stay disabled while work runs. The cancel and failure paths turn
            // them back on, and the success path closes the dialog instead.
            importButton.IsEnabled = false;
            browseButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            statusText.Text = "Decrypting and validating package...";
            statusText.Foreground = Brush.Parse("#244E78");

            EncryptedDeploymentPackageService importService = new();
            await importService.ImportAsync(selectedPackagePath, extractedPackageDirectory, password);

            statusText.Text = "Creating encrypted backup and restoring package...";
            WorkspaceAuditApiClient cloudClient = new(_setupIdentity);
            IReadOnlyList<WorkspaceAdminTools.Services.Cloud.CloudOrganization> cloudOrganizations =
                await cloudClient.GetOrganizationsAsync();
            // Despite its name, this holds normalized primary domains, not addresses. Blank
            // domains are dropped, and domains differing only by case collapse to one entry.
            string[] cloudEmail = cloudOrganizations
                .Select(organization => OrganizationProfileValidator
                    .NormalizeDomain(organization.PrimaryDomain))
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            IReadOnlyList<OrganizationProfile> packageOrganizations =
                LoadDeploymentPackageOrganizations(extractedPackageDirectory);
            string[]? authorized = await ChooseDeploymentPackageOrganizationsAsync(
                packageOrganizations,
                cloudEmail);
            // A null choice means the user backed out. The extracted files are deleted and the
            // window is returned to its ready state without restoring anything.
            if (authorized is null)
            {
                DeleteTemporaryImportDirectory(extractedPackageDirectory);
                extractedPackageDirectory = null;
                statusText.Text = "Import was canceled before restoring organizations.";
                statusText.Foreground = Brush.Parse("#667085");
                importButton.IsEnabled = true;
                browseButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                return;
            }

            DeploymentRestoreService restoreService = new();
            // Only the domains chosen in the picker are passed to the restore, together with the
            // same password used to decrypt.
            DeploymentRestoreResult result = await restoreService.RestoreAsync(
                extractedPackageDirectory,
                password,
                authorized);
            // The shared organization context is refreshed so the rest of the setup window sees
            // the restored organizations.
            await _organizationContext.RefreshAsync();
            IReadOnlyList<OrganizationProfile> organizations =
                await new OrganizationProfileService()
                    .GetOrganizationsAsync(includeDisabled: false);
            OrganizationProfile? firstOrganization =
                organizations.FirstOrDefault();
            // Only the first enabled organization is checked. If it has a shared location, setup
            // switches to customer-managed storage, records that folder as both current and
            // restored, and notes whether a shared password is stored.
            if (firstOrganization is not null)
            {
                string? sharedLocation =
                    await WatIdentityMapService.Current.GetSharedLocationAsync(
                        firstOrganization.Id);
                if (!string.IsNullOrWhiteSpace(sharedLocation))
                {
                    _useCustomerManagedIdentityStorage = true;
                    _identityMapStorageFolder = sharedLocation;
                    _restoredIdentityMapStorageFolder = sharedLocation;
                    _restoredIdentityMapStoragePasswordAvailable =
                        await WatIdentityMapService.Current
                            .HasSharedPasswordAsync(firstOrganization.Id);
                }
            }
            // The name falls back from the package's stored name, to the first organization's
            // display name, to a fixed default.
            _applicationName = LoadImportedApplicationName()
                ?? organizations.FirstOrDefault()?.DisplayName
                ?? "Workspace Admin Tools";

            // The count is formatted with N0, so 1234 items reads as "1,234" in a culture that
            // groups by comma. Zero items gives a generic success message.
            NotificationService.ShowSuccess(
                "Deployment imported",
                result.RestoredItems.Count > 0
                    ? $"{result.RestoredItems.Count:N0} " +
                        "deployment items were restored."
                    : "The deployment package was restored successfully.",
                TimeSpan.FromSeconds(10));
            DeleteTemporaryImportDirectory(extractedPackageDirectory);
            extractedPackageDirectory = null;
            // The temporary folder is removed before the dialog closes with a true result.
            dialog.Close(true);
        }
        catch (Exception exception)
        {
            // Any failure after the folder path was chosen lands here. The folder is cleaned up,
            // the message is shown both inline and as a notification, and the buttons come back.
            DeleteTemporaryImportDirectory(extractedPackageDirectory);
            extractedPackageDirectory = null;
            statusText.Text = exception.Message;
            statusText.Foreground = Brushes.Firebrick;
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
    /// Builds one checkbox per package organization. Only organizations whose normalized domain is
    /// in the authorized set start checked and enabled; the rest are listed but locked. It also
    /// wires the dialog's buttons to return the selection or null.
    /// </summary>
    private static CheckBox[] CreateOrganizationCheckboxes(
        Window dialog,
        IReadOnlyList<OrganizationProfile> organizations,
        HashSet<string> authorized,
        Button importButton,
        Button cancelButton
    )
    {
        List<(
            OrganizationProfile Organization,
            string NormalizedDomain,
            CheckBox CheckBox
        )> rows = organizations
            .Select(organization =>
            {
                string normalizedDomain =
                    OrganizationProfileValidator.NormalizeDomain(organization.Domain);
                CheckBox checkBox = new()
                {
                    Content = $"{organization.DisplayName} ({organization.Domain})",
                    IsChecked = authorized.Contains(normalizedDomain),
                    IsEnabled = authorized.Contains(normalizedDomain),
                    Tag = normalizedDomain
                };
                return (organization, normalizedDomain, checkBox);
            })
            .ToList();

        // Import is allowed only while at least one enabled checkbox is checked, so locked rows
        // can never make the selection count.
        void updateImportEnabled()
        {
            importButton.IsEnabled = rows.Any(row =>
                row.CheckBox.IsEnabled
                && row.CheckBox.IsChecked == true);
        }

        foreach (var (_, _, checkBox) in rows)
        {
            checkBox.IsCheckedChanged += (_, _) => updateImportEnabled();
        }
        // Runs once before any user input. For example, when no domain is authorized, Import
        // starts disabled.
        updateImportEnabled();

        // The dialog result is the distinct, non-blank normalized domains of the enabled, checked
        // rows.
        importButton.Click += (_, _) =>
            dialog.Close(rows
                .Where(row => row.CheckBox.IsEnabled && row.CheckBox.IsChecked == true)
                .Select(row => row.NormalizedDomain)
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
        cancelButton.Click += (_, _) => dialog.Close(null);
        return rows.Select(row => row.CheckBox).ToArray();
    }

    private void ContinueWithIncompleteOrganizations(
        object? sender,
        RoutedEventArgs e
    )
    {
        // The flag is set before the click is raised, so the Next handler sees it during the same
        // step.
        _allowIncompleteOrganizations = true;
        NextButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private async void AddNewOrganization(
        object? sender,
        RoutedEventArgs e
    )
    {
        OrganizationsViewModel organizationsViewModel = new(
            _setupIdentity,
            RefreshSetupCloudSessionAsync,
            null);
        OrganizationsView organizationsView = new()
        {
            DataContext = organizationsViewModel
        };
        // The IDs are captured before the popup opens, so a newly created organization can be told
        // apart afterwards.
        Guid[] existingOrganizationIds = _organizationContext.Current.Organizations
            .Select(item => item.Id)
            .ToArray();
        List<CloudSessionOrganization> configuredCloudOrganizations =
            _setupCloudSession?.Organizations ?? [];
        // These are the cloud domains known before the popup. They decide whether a new
        // organization needs notification setup.
        HashSet<string> existingCloudDomains = new(
            configuredCloudOrganizations
                .Select(item => OrganizationProfileValidator
                    .NormalizeDomain(item.PrimaryDomain)),
            StringComparer.OrdinalIgnoreCase);
        // The host window is 2 by 2 pixels, fully transparent and kept out of the taskbar. It
        // exists to show the organizations view modally over this window.
        Window popupHost = new()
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
            Content = organizationsView
        };

        // The setup verification scope is disposed in finally, so it ends even if the dialog
        // throws.
        IDisposable verification =
            OrganizationExecutionAuthorizationGuard.BeginSetupVerification();
        try
        {
            await popupHost.ShowDialog(this);
        }
        finally
        {
            verification.Dispose();
        }
        _preferredSetupCloudOrganizationId = null;
        await RefreshSetupCloudSessionAsync();
        // The created organization is matched first by the suggested cloud domain. Failing that,
        // it is the first organization whose ID was not present before the popup.
        OrganizationProfile? createdOrganization =
            _organizationContext.Current.Organizations
                .FirstOrDefault(item =>
                    string.Equals(
                        OrganizationProfileValidator.NormalizeDomain(
                            item.Domain),
                        OrganizationProfileValidator.NormalizeDomain(
                            GetSuggestedCloudOrganizationDomain()),
                        StringComparison.OrdinalIgnoreCase))
            ?? _organizationContext.Current.Organizations.FirstOrDefault(item =>
                !existingOrganizationIds.Contains(item.Id));
        if (createdOrganization is not null)
        {
            string normalizedDomain =
                OrganizationProfileValidator.NormalizeDomain(
                    createdOrganization.Domain);
            // Only an organization whose domain was not already in the cloud session before the
            // popup is queued for notification setup.
            if (!existingCloudDomains.Contains(normalizedDomain))
            {
                _organizationsRequiringNotificationSetup.Add(createdOrganization.Id);
            }
            StatusText.Foreground = Brush.Parse("#166534");
            StatusText.Text =
                $"{createdOrganization.DisplayName} is configured.";
        }
        // The step is re-rendered whether or not an organization was found.
        RenderCurrentStep();
    }
}

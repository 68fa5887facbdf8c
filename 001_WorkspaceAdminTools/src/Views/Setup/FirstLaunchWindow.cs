/*
 * Builds part of the first-launch setup window: the Identity Map step with one card per enabled
 * organization, the branding step, the setup-mode buttons, and helpers that read imported settings
 * and deployment-package organizations. Cloud state comes from RefreshSetupCloudSessionAsync,
 * which fills _setupCloudSession and then rewires _organizationContext. The Identity Map cards,
 * the suggestion helpers and the import reconciliation all match local profiles to cloud
 * organizations by normalized domain, compared case-insensitively. Reconciliation creates cloud
 * organizations for imported profiles that are not yet authorized, then refreshes the session. The
 * file-reading helpers swallow every error and return null or an empty list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Branding;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Deployment;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Google;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.SharedCredentials;
using WorkspaceAdminTools.Services.UI;
using WorkspaceAdminTools.ViewModels.Organizations;
using WorkspaceAdminTools.ViewModels.Onboarding;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Each card starts with a "Checking" status that is filled in later, without blocking the
    /// build. The connect button is enabled only when the signed-in account is an Owner of the
    /// cloud organization whose domain matches the card's organization. With no enabled
    /// organizations, a single hint replaces the cards.
    /// </summary>
    private Control CreateIdentityMapStep()
    {
        // The list is copied once so that the loop and the empty check after it see the same set
        // of organizations.
        var organizations =
            _organizationContext.Current.EnabledOrganizations.ToArray();

        var mappingsPanel = new StackPanel
        {
            Spacing = 10
        };

        foreach (var organization in organizations)
        {
            // Membership is null when _setupCloudSession is null or no session organization shares
            // the normalized domain, and the button is then disabled.
            var membership =
                _setupCloudSession
                    ?.Organizations
                    .FirstOrDefault(item =>
                        string.Equals(
                            OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain),
                            OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                            StringComparison.OrdinalIgnoreCase));

            // The role is compared case-insensitively, so "owner" counts the same as "Owner".
            var membershipIsOwner =
                membership is not null &&
                string.Equals(
                    membership.Role,
                    "Owner",
                    StringComparison.OrdinalIgnoreCase);

            var statusText =
                new TextBlock
                {
                    Text = "Checking Identity Map storage...",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                };

            var mapButton =
                new Button
                {
                    Content = "Choose Shared Drive",
                    IsEnabled = membershipIsOwner && membership is not null,
                    Padding = new Thickness(14, 8),
                    HorizontalAlignment = HorizontalAlignment.Right
                };

            // The button is hidden only after a confirmed connection. A false result or any
            // exception leaves it visible, so the user can try again.
            mapButton.Click += async (_, _) =>
            {
                try
                {
                    var ready =
                        await ConfigureDemoIdentityMapAsync(organization);

                    statusText.Text =
                        ready
                            ? "Identity Map storage is connected."
                            : "Identity Map storage still needs to be connected.";

                    statusText.Foreground =
                        ready
                            ? Brush.Parse("#166534")
                            : Brush.Parse("#B42318");

                    mapButton.IsVisible = !ready;
                }
                catch
                {
                    statusText.Text =
                        "Identity Map storage could not be connected.";

                    statusText.Foreground =
                        Brush.Parse("#B42318");

                    mapButton.IsVisible = true;
                }
            };

            // This call is not awaited, so the step renders at once and the method handles its own
            // exceptions. This load and a button click both write statusText, and whichever
            // finishes last sets the text that is shown.
            _ = LoadDemoIdentityMapStorageStatusAsync(
                organization,
                membershipIsOwner,
                statusText,
                mapButton);

            var summaryRow =
                new Grid
                {
                    ColumnDefinitions =
                        new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 16
                };

            var details =
                new StackPanel
                {
                    Spacing = 4
                };

            details.Children.Add(
                new TextBlock
                {
                    Text = organization.DisplayName,
                    FontWeight = FontWeight.SemiBold
                });

            details.Children.Add(
                new TextBlock
                {
                    Text =
                        $"{organization.Domain} · " +
                        $"{organization.ConnectorDisplayName}",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                });

            details.Children.Add(statusText);

            // Column 1 is Auto, so the button keeps its natural width while the details take the
            // remaining star column.
            Grid.SetColumn(mapButton, 1);

            summaryRow.Children.Add(details);
            summaryRow.Children.Add(mapButton);

            var organizationPanel =
                new Border
                {
                    Background = Brush.Parse("#FFFFFF"),
                    BorderBrush = Brush.Parse("#DDE2E8"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14),
                    Child = summaryRow
                };

            mappingsPanel.Children.Add(organizationPanel);
        }

        // Runs after the loop, so the hint appears only when no card was added.
        if (!organizations.Any())
        {
            mappingsPanel.Children.Add(
                new TextBlock
                {
                    Text =
                        "Configure an organization before selecting Identity Map storage.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                });
        }

        var infoPanel =
            new Border
            {
                Background = Brush.Parse("#F8FAFC"),
                BorderBrush = Brush.Parse("#DDE2E8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text =
                                "Organization-owned Google storage",
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text =
                                "Select a Shared Drive for each configured organization. WAT creates or discovers a dedicated append-only Google Sheet there and migrates existing IDs before disabling the former shared-folder architecture.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text =
                                "The Sheet contains the private mapping between Google identities and opaque WAT IDs. It stays in your Google Workspace; WAT servers receive only the opaque IDs. In Demo, this behavior is simulated without contacting Google.",
                            Foreground = Brush.Parse("#175CD3"),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };

        // The info panel, the cards and the Owner note are passed in this order and are shown in
        // that order under the title and description.
        return CreateStepPanel(
            "Identity Map",

            "WAT uses a customer-owned Google Sheet so authorized installations stay synchronized without storing sensitive Google identity data on WAT servers.",

            infoPanel,

            mappingsPanel,

            new TextBlock
            {
                Text =
                    "Only an organization Owner can connect Identity Map storage. Existing imported Identity Map storage is shown as read-only details.",
                Foreground = Brush.Parse("#667085"),
                TextWrapping = TextWrapping.Wrap
            });
    }


    /// <summary>
    /// Storage counts as connected when the service returns a non-blank location for the
    /// organization id. When it is connected, the text shows that location and the button is
    /// hidden. When it is not, isOwner only chooses between a prompt and an Owner-required message,
    /// because the button's enabled state was already set by the caller. If the lookup fails, only
    /// the text changes and the button keeps its current visibility.
    /// </summary>
    private async Task LoadDemoIdentityMapStorageStatusAsync(
        OrganizationProfile organization,
        bool isOwner,
        TextBlock statusText,
        Button mapButton)
    {
        try
        {
            var location =
                await WatIdentityMapService.Current
                    .GetSharedLocationAsync(organization.Id);

            var connected =
                !string.IsNullOrWhiteSpace(location);

            statusText.Text =
                connected
                    ? $"Identity Map storage is connected: {location}."
                    : isOwner
                        ? "Choose the Shared Drive that will hold this organization's Identity Map Sheet."
                        : "An organization Owner must choose the Shared Drive for this Identity Map.";

            statusText.Foreground =
                connected
                    ? Brush.Parse("#166534")
                    : isOwner
                        ? Brush.Parse("#667085")
                        : Brush.Parse("#B42318");

            mapButton.IsVisible = !connected;
        }
        catch
        {
            statusText.Text =
                "Identity Map storage could not be checked.";

            statusText.Foreground =
                Brush.Parse("#B42318");
        }
    }

    /// <summary>
    /// Writes a location built from the display name, then reads it back, and reports success only
    /// if the read-back value is non-blank. For example, the display name "Sales" stores "Demo
    /// Shared Drive — Sales". Exceptions are not caught here and reach the click handler.
    /// </summary>
    private async Task<bool> ConfigureDemoIdentityMapAsync(
        OrganizationProfile organization)
    {
        var location =
            "Demo Shared Drive — " + organization.DisplayName;

        // A fixed password string is passed along with the location.
        await WatIdentityMapService.Current
            .ConfigureSharedLocationAsync(
                organization.Id,
                location,
                "DemoIdentityMapPassword-2026");

        var restored =
            await WatIdentityMapService.Current
                .GetSharedLocationAsync(organization.Id);

        return !string.IsNullOrWhiteSpace(restored);
    }

    /// <summary>
    /// Returns true when customer-managed storage is off. When it is on, a folder must be set, and
    /// then either the typed password has 12 or more characters, or a restored password exists for
    /// the same folder. For example, an 8-character password passes with folder "X" only if a
    /// restored password exists and the restored folder is also "X".
    /// </summary>
    private bool HasUsableIdentityMapStorageSelection()
    {
        if (!_useCustomerManagedIdentityStorage)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_identityMapStorageFolder))
        {
            return false;
        }

        if (_identityMapStoragePassword.Length >= 12)
        {
            return true;
        }

        // The folder comparison is ordinal, so paths that differ only in letter case count as
        // different folders.
        return
            _restoredIdentityMapStoragePasswordAvailable &&
            string.Equals(
                _identityMapStorageFolder,
                _restoredIdentityMapStorageFolder,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// With columns Auto,*,Auto, the expand button stays in column 0 by default and the open button
    /// goes to column 2. The star column between them pushes the two buttons to opposite edges.
    /// </summary>
    private static Grid CreateRecoveryActionRow(
        Button expandRecoveryButton,
        Button openRecoveryButton)
    {
        var row =
            new Grid
            {
                ColumnDefinitions =
                    new ColumnDefinitions("Auto,*,Auto")
            };

        row.Children.Add(expandRecoveryButton);
        row.Children.Add(openRecoveryButton);

        Grid.SetColumn(
            openRecoveryButton,
            2);

        return row;
    }

    /// <summary>
    /// The title and description are stacked inside a full-width button. No click handler is
    /// attached here; the mode is stored in Tag so the caller can tell which option was picked.
    /// </summary>
    private Button CreateSetupModeButton(
        string title,
        string description,
        SetupMode mode)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(18, 16)
        };

        var content = new StackPanel
        {
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock
                {
                    Text = description,
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };

        button.Content = content;
        button.Tag = mode;
        return button;
    }

    /// <summary>
    /// A selected button gets the highlight background and accent border at 2 pixels; an unselected
    /// one gets white with the neutral 1-pixel border.
    /// </summary>
    private static void ApplySetupModeAppearance(
        Button button,
        bool isSelected)
    {
        button.Background =
            isSelected
                ? Brush.Parse("#EAF3FF")
                : Brushes.White;

        button.BorderBrush =
            isSelected
                ? Brush.Parse("#1565C0")
                : Brush.Parse("#DDE2E8");

        button.BorderThickness =
            new Thickness(isSelected ? 2 : 1);
    }

    /// <summary>
    /// Reads settings.json from the WorkspaceAdminTools folder under the roaming application-data
    /// directory. It returns null if the file is missing, the JSON fails to parse, or the name is
    /// blank; otherwise it returns the name trimmed.
    /// </summary>
    private static string? LoadImportedApplicationName()
    {
        try
        {
            var settingsPath =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WorkspaceAdminTools",
                    "settings.json");

            if (!File.Exists(settingsPath))
            {
                return null;
            }

            // Case-insensitive matching lets keys such as "applicationName" bind to
            // ApplicationName.
            var settings =
                JsonSerializer.Deserialize<ApplicationSettings>(
                    File.ReadAllText(settingsPath),
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

            // When settings deserializes to null, the ?. check yields null, so the trimmed branch
            // runs only for a non-blank name.
            return string.IsNullOrWhiteSpace(settings?.ApplicationName)
                ? null
                : settings.ApplicationName.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for application-data/organizations.json inside the extracted package. It keeps only
    /// enabled profiles, sorted by display name case-insensitively. A missing file, a null
    /// document, a null list or any read error each give an empty array.
    /// </summary>
    private static IReadOnlyList<OrganizationProfile> LoadDeploymentPackageOrganizations(
        string extractionDirectory)
    {
        try
        {
            var organizationsPath = Path.Combine(
                extractionDirectory,
                "application-data",
                "organizations.json");

            if (!File.Exists(organizationsPath))
            {
                return Array.Empty<OrganizationProfile>();
            }

            return (JsonSerializer.Deserialize<OrganizationConfigurationDocument>(
                    File.ReadAllText(organizationsPath),
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    })
                    ?.Organizations ?? Array.Empty<OrganizationProfile>())
                .Where(organization => organization.IsEnabled)
                .OrderBy(organization => organization.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<OrganizationProfile>();
        }
    }

    private Control CreateBrandingStep()
    {
        var applicationNameTextBox = new TextBox
        {
            Text = _applicationName,
            PlaceholderText = "Example: Contoso"
        };
        // The field follows every edit, and cleared text is stored as an empty string rather than
        // null.
        applicationNameTextBox.TextChanged += (_, _) => _applicationName = applicationNameTextBox.Text ?? string.Empty;

        return CreateStepPanel(
            "Application branding",
            "Enter the primary organization name used in the application header.",
            CreateField("Primary organization / application name", applicationNameTextBox));
    }

    /// <summary>
    /// In demo isolation, no API call is made: the demo runtime is prepared, _setupCloudSession is
    /// left as it is, and only the organization context is refreshed.
    /// </summary>
    private async Task RefreshSetupCloudSessionAsync()
    {
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            WorkspaceAdminTools.Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            await _organizationContext.RefreshAsync();
            return;
        }

        var client = new WorkspaceAuditApiClient(_setupIdentity);
        _setupCloudSession = await client.GetSessionAsync();
        // This must run before RefreshAsync so that the refresh uses the current identity and the
        // domain resolver.
        ConfigureSetupOrganizationContext();
        await _organizationContext.RefreshAsync();
    }

    private void ConfigureSetupOrganizationContext()
    {
        _organizationContext.ConfigureIdentity(_setupIdentity);
        // The lambda reads _setupCloudSession each time it runs, so a later session refresh
        // changes the resolved ids without reconfiguring. It yields null when there is no session
        // or no organization with a matching domain.
        _organizationContext.ConfigureCloudOrganizationIdResolver(profile =>
            _setupCloudSession?.Organizations.FirstOrDefault(item =>
                string.Equals(
                    OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain),
                    OrganizationProfileValidator.NormalizeDomain(profile.Domain),
                    StringComparison.OrdinalIgnoreCase))
                ?.OrganizationId);
    }

    /// <summary>
    /// Suggests a cloud organization that is not yet configured locally. The preferred id wins only
    /// if its domain is not already taken; otherwise the first unconfigured session organization is
    /// returned. For example, if the preferred organization's domain is configured and a second one
    /// is not, the second is returned. The result is null with no session or when every domain is
    /// taken.
    /// </summary>
    private CloudSessionOrganization? GetSuggestedCloudOrganization()
    {
        if (_setupCloudSession is null)
        {
            return null;
        }

        // This uses all local organizations, including disabled ones, so a disabled profile still
        // blocks its domain from being suggested.
        var configuredDomains = _organizationContext.Current.Organizations
            .Select(item => OrganizationProfileValidator.NormalizeDomain(item.Domain))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(_preferredSetupCloudOrganizationId))
        {
            var preferred = _setupCloudSession.Organizations.FirstOrDefault(item =>
                string.Equals(item.OrganizationId, _preferredSetupCloudOrganizationId,
                    StringComparison.Ordinal));
            if (preferred is not null &&
                !configuredDomains.Contains(OrganizationProfileValidator.NormalizeDomain(preferred.PrimaryDomain)))
            {
                return preferred;
            }
        }

        return _setupCloudSession.Organizations.FirstOrDefault(item =>
            !configuredDomains.Contains(OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain)));
    }

    /// <summary>
    /// Each call repeats the full lookup, so the name and the domain helpers can disagree if the
    /// session changes between the two calls.
    /// </summary>
    private string? GetSuggestedCloudOrganizationName()
        => GetSuggestedCloudOrganization()?.DisplayName;

    private string? GetSuggestedCloudOrganizationDomain()
        => GetSuggestedCloudOrganization()?.PrimaryDomain;

    /// <summary>
    /// For each restored profile whose normalized domain is not among the organizations this
    /// account can access, a cloud organization is created. A conflict stops the loop with an
    /// InvalidOperationException, and the final refresh is then skipped. Organizations created
    /// before that point stay created and recorded. Other failures propagate unchanged.
    /// </summary>
    private async Task ReconcileImportedOrganizationsWithCloudAsync(
        IReadOnlyList<OrganizationProfile> restoredOrganizations)
    {
        var client = new WorkspaceAuditApiClient(_setupIdentity);
        var authorized = await client.GetOrganizationsAsync();

        foreach (var organization in restoredOrganizations)
        {
            var normalizedDomain =
                OrganizationProfileValidator.NormalizeDomain(organization.Domain);

            if (authorized.Any(item =>
                string.Equals(
                    OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain),
                    normalizedDomain,
                    StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // If the account does not already exist in the cloud configuration,
            // create it. If it already exists but this Google account lacks
            // access, the API returns a precise conflict instead of silently
            // duplicating the organization or accepting the imported local copy.
            try
            {
                await client.CreateOrganizationAsync(
                    organization.DisplayName,
                    organization.Domain);

                // Keyed by the local profile id, not by the cloud id.
                _organizationsRequiringNotificationSetup.Add(organization.Id);
            }
            catch (CloudApiException exception)
                when (exception.StatusCode == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException(
                    $"A Workspace Admin Tools organization " +
                    $"already exists for {organization.Domain}, but this " +
                    $"Google account is not authorized for it. " +
                    $"Ask an existing Owner to invite this " +
                    $"account or use organization recovery. " +
                    $"A duplicate organization was not created.",
                    exception);
            }
        }

        // Refreshes the session so that it includes the newly created organizations before the
        // resolver and the Identity Map cards use it.
        await RefreshSetupCloudSessionAsync();
    }
}

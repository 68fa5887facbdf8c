/*
 * Builds the first-launch setup steps for terms acceptance and Identity Map storage, plus a few
 * shared setup helpers. Both steps render one card per enabled organization and pair it with an
 * organization of the cloud session by normalized domain through ResolveCloudMembership. A Role
 * equal to "Owner", ignoring case, unlocks each card's action button. Terms text and
 * per-organization acceptances are cached in _currentTerms and _termsAcceptance, keyed by
 * normalized domain; EnsureTermsLoadedAsync fills the cache, AcceptTermsAsync updates it, and
 * ValidateTermsStepAsync reads it to gate the step. RefreshSetupCloudSessionAsync fills
 * _setupCloudSession, and until it has run no membership resolves, so no card unlocks its button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Views.Dialogs;
using System.Text.Json.Serialization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow : Window
    {
        /// <summary>
        /// Builds one terms card for an organization, showing who accepted the terms, or whether
        /// the signed-in user as Owner must accept them or must wait for an Owner. A missing cache
        /// entry and a null acceptance both count as not accepted.
        /// </summary>
        private Control CreateTermsOrganizationCard(OrganizationProfile organization)
        {
            var termsKey = GetOrganizationTermsKey(organization);
            var membership = ResolveCloudMembership(organization);
            var isOwner = membership != null && string.Equals(
                membership.Role,
                "Owner",
                StringComparison.OrdinalIgnoreCase);
            _termsAcceptance.TryGetValue(
                termsKey,
                out var acceptance);
            // An acceptance that exists but is not current, for example one recorded for an older
            // terms version, is treated as not accepted, so an Owner sees the button again.
            var accepted = acceptance?.IsCurrent ?? false;

            // The card colours its status with one brush when accepted and another when not.
            // AcceptTermsAsync reuses both brushes when it updates this TextBlock in place.
            var statusText = new TextBlock
            {
                Text = accepted
                    ? $"Accepted by {acceptance!.AcceptedByEmail}."
                    : isOwner
                        ? "Owner acknowledgement required."
                        : "Waiting for an organization Owner to accept.",
                Foreground = accepted
                    ? Brush.Parse("#166534")
                    : Brush.Parse("#B42318"),
                TextWrapping = TextWrapping.Wrap
            };

            // The button is shown only to an Owner while acceptance is outstanding. A non-Owner
            // never gets it and only sees the waiting message.
            var acceptButton = new Button
            {
                Content = "Accept terms",
                IsVisible = isOwner && !accepted,
                Padding = new Thickness(14, 8),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The status TextBlock and the button are passed along so that a successful acceptance
            // can update this card in place without rebuilding the list.
            acceptButton.Click += async (_, _) =>
                await AcceptTermsAsync(
                    organization,
                    statusText,
                    acceptButton);

            // The star column holds the organization text and the Auto column keeps the button at
            // its natural width on the right.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 16
            };
            grid.Children.Add(new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        Text = organization.DisplayName,
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text = $"{organization.Domain} · {organization.ConnectorDisplayName}",
                        Foreground = Brush.Parse("#667085"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    statusText
                }
            });
            grid.Children.Add(acceptButton);
            Grid.SetColumn(
                acceptButton,
                1);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush.Parse("#DDE2E8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Child = grid
            };
        }

        private async Task LoadTermsStepAsync(
            TextBlock termsTitle,
            TextBlock termsBody,
            StackPanel organizationList)
        {
            try
            {
                await EnsureTermsLoadedAsync();
                // EnsureTermsLoadedAsync either sets _currentTerms or throws, so the
                // null-forgiving access only runs after a successful load.
                termsTitle.Text =
                    $"{_currentTerms!.Title} · Version {_currentTerms.Version}";
                termsBody.Text = _currentTerms.Body;
                // Clearing the list first means that loading the step again replaces the cards
                // instead of appending a second set.
                organizationList.Children.Clear();
                foreach (var organization in _organizationContext
                    .Current
                    .EnabledOrganizations)
                {
                    organizationList.Children.Add(
                        CreateTermsOrganizationCard(organization));
                }
            }
            catch (Exception exception)
            {
                termsTitle.Text =
                    "Terms and Conditions could not be loaded.";
                termsBody.Text = exception.Message;
            }
        }

        /// <summary>
        /// Gates leaving the terms step. It returns false at the first enabled organization that
        /// lacks a current acceptance. It returns true when every enabled organization has one,
        /// which includes the case of no enabled organizations. The status message depends on
        /// whether the user could accept the terms themselves.
        /// </summary>
        private async Task<bool> ValidateTermsStepAsync()
        {
            // Loading first makes sure acceptances were fetched for organizations that appeared
            // since the cards were built, so a stale cache does not block the step.
            await EnsureTermsLoadedAsync();
            var snapshot = await _organizationContext.RefreshAsync();
            foreach (var organization in snapshot.EnabledOrganizations)
            {
                var termsKey = GetOrganizationTermsKey(organization);
                if (!_termsAcceptance.TryGetValue(
                    termsKey,
                    out var acceptance) ||
                    !acceptance.IsCurrent)
                {
                    var membership = ResolveCloudMembership(organization);
                    // When there is no resolved membership, or the role is not Owner, the user
                    // cannot accept the terms here, so the message asks for an Owner instead of
                    // pointing at the card's button.
                    if (membership == null || !string.Equals(
                        membership.Role,
                        "Owner",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        StatusText.Text =
                            "An organization Owner must accept the current Terms and Conditions for " +
                            organization.DisplayName + ".";
                        return false;
                    }

                    StatusText.Text =
                        "Accept the current Terms and Conditions for " +
                        organization.DisplayName + " before continuing.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches the current terms once per window, then fetches acceptances only for enabled
        /// organizations that have no cache entry yet. An entry that was already stored, including
        /// one set by AcceptTermsAsync, is never fetched again here.
        /// </summary>
        private async Task EnsureTermsLoadedAsync()
        {
            var client = new WorkspaceAuditApiClient(_setupIdentity);
            if (_currentTerms == null)
                _currentTerms = await client.GetCurrentTermsAsync();

            // Refreshing the organization context here means organizations enabled since the last
            // refresh are included in the acceptance lookup.
            var snapshot = await _organizationContext.RefreshAsync();
            foreach (var organization in snapshot.EnabledOrganizations)
            {
                var termsKey = GetOrganizationTermsKey(organization);
                if (_termsAcceptance.ContainsKey(termsKey))
                    continue;
                var membership = ResolveCloudMembership(organization);
                // Organizations with no matching cloud organization, or with a blank
                // OrganizationId, get no cache entry. ValidateTermsStepAsync therefore treats them
                // as not accepted.
                if (membership == null || string.IsNullOrWhiteSpace(membership.OrganizationId))
                    continue;
                _termsAcceptance[termsKey] =
                    await client.GetOrganizationTermsAcceptanceAsync(
                        membership.OrganizationId);
            }
        }

        /// <summary>
        /// Records an Owner's acceptance of the current terms version for one organization and
        /// updates that organization's card. Any exception is shown on the card's status text, and
        /// the button stays visible so the Owner can retry.
        /// </summary>
        private async Task AcceptTermsAsync(
            OrganizationProfile organization,
            TextBlock statusText,
            Button acceptButton)
        {
            try
            {
                // Loading first ensures _currentTerms is set, so the version sent is the one the
                // Owner was shown.
                await EnsureTermsLoadedAsync();
                var membership = ResolveCloudMembership(organization);
                // The membership can be missing even though the button was visible, because the
                // session may have changed after the card was built.
                if (membership == null || _currentTerms == null)
                {
                    statusText.Text =
                        "Cloud organization membership could not be resolved.";
                    statusText.Foreground = Brush.Parse("#B42318");
                    return;
                }

                var client = new WorkspaceAuditApiClient(_setupIdentity);
                var acceptance = await client.AcknowledgeOrganizationTermsAsync(
                    membership.OrganizationId,
                    _currentTerms.Version);
                // Storing the result under the same normalized-domain key lets
                // ValidateTermsStepAsync pass for this organization. EnsureTermsLoadedAsync will
                // not overwrite it because the key now exists.
                _termsAcceptance[
                    GetOrganizationTermsKey(organization)] = acceptance;
                statusText.Text =
                    $"Accepted by {acceptance.AcceptedByEmail}. Owners have been notified.";
                statusText.Foreground = Brush.Parse("#166534");
                acceptButton.IsVisible = false;
            }
            catch (Exception exception)
            {
                statusText.Text =
                    "Terms could not be accepted. " + exception.Message;
                statusText.Foreground = Brush.Parse("#B42318");
            }
        }

        /// <summary>
        /// Returns the first organization in the setup cloud session whose primary domain matches
        /// the profile's domain, or null when there is no session or no match. Both domains go
        /// through NormalizeDomain and are then compared ignoring case, so "Example.org" and
        /// "example.org" match whatever the normalization does to case.
        /// </summary>
        private CloudSessionOrganization? ResolveCloudMembership(
            OrganizationProfile organization)
        {
            var session = _setupCloudSession;
            if (session == null)
                return null;
            return session.Organizations.FirstOrDefault(item =>
                string.Equals(
                    OrganizationProfileValidator.NormalizeDomain(
                        item.PrimaryDomain),
                    OrganizationProfileValidator.NormalizeDomain(
                        organization.Domain),
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keying by normalized domain instead of organization Id keeps this key consistent with
        /// the domain matching in ResolveCloudMembership.
        /// </summary>
        private static string GetOrganizationTermsKey(
            OrganizationProfile organization)
        {
            return OrganizationProfileValidator.NormalizeDomain(
                organization.Domain);
        }

        /// <summary>
        /// Builds the Identity Map step with one card per enabled organization. Each card starts
        /// with a "Checking" status and is updated when its background status check finishes. Its
        /// button opens either the demo configuration or the Google Shared Drive dialog.
        /// </summary>
        private Control CreateIdentityMapStep()
        {
            // The organizations are copied into an array once, so the Any check below sees the
            // same set the loop used.
            var organizations = _organizationContext
                .Current
                .EnabledOrganizations
                .ToArray();
            var list = new StackPanel { Spacing = 10 };
            foreach (var organization in organizations)
            {
                var cloudMembership = ResolveCloudMembership(organization);
                var isOwner = cloudMembership != null && string.Equals(
                    cloudMembership.Role,
                    "Owner",
                    StringComparison.OrdinalIgnoreCase);
                var statusText = new TextBlock
                {
                    Text = "Checking Identity Map storage...",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                };
                // Only Owners can use the button. Non-Owners still see it until the status check
                // hides it for organizations that are already configured.
                var mapButton = new Button
                {
                    Content = "Choose Shared Drive",
                    IsEnabled = isOwner && cloudMembership != null,
                    Padding = new Thickness(14, 8),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                mapButton.Click += async (_, _) =>
                {
                    // cloudMembership was captured when the card was built, so the click acts on
                    // that membership even if the session changes later.
                    if (cloudMembership == null)
                        return;
                    // The Demo connects its simulated Shared Drive instead of opening Google. A
                    // failure counts as not connected, so the button stays for a retry.
                    bool configured;
                    try
                    {
                        configured = WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive
                            ? await ConfigureDemoIdentityMapAsync(organization)
                            : await OpenIdentityMapSetupAsync(
                            organization,
                            cloudMembership);
                    }
                    catch
                    {
                        configured = false;
                    }
                    // After the button is clicked, the status shows a short connected message
                    // rather than the drive and sheet details that the initial check displays.
                    statusText.Text = configured
                        ? "Identity Map storage is connected."
                        : "Identity Map storage still needs to be connected.";
                    statusText.Foreground = configured
                        ? Brush.Parse("#166534")
                        : Brush.Parse("#B42318");
                    // The button is hidden once storage is connected and stays available after a
                    // failure or a cancelled dialog.
                    mapButton.IsVisible = !configured;
                };
                // The status check is started without awaiting it, so the step renders at once.
                // Its result is written to this card's controls when it completes, and its
                // exceptions are handled inside the called method.
                _ = WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive
                    ? LoadDemoIdentityMapStorageStatusAsync(organization, isOwner, statusText, mapButton)
                    : LoadIdentityMapStorageStatusAsync(
                    organization,
                    isOwner,
                    statusText,
                    mapButton);

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 16
                };
                grid.Children.Add(new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = organization.DisplayName,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = $"{organization.Domain} · {organization.ConnectorDisplayName}",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        statusText
                    }
                });
                grid.Children.Add(mapButton);
                Grid.SetColumn(
                    mapButton,
                    1);
                list.Children.Add(new Border
                {
                    Background = Brush.Parse("#FFFFFF"),
                    BorderBrush = Brush.Parse("#DDE2E8"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14),
                    Child = grid
                });
            }

            // An empty list otherwise leaves a blank area, so a hint explains that an organization
            // must be configured first.
            if (!organizations.Any())
            {
                list.Children.Add(new TextBlock
                {
                    Text = "Configure an organization before selecting Identity Map storage.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            var privacyCard = new Border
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
                            Text = "Organization-owned Google storage",
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text =
                                "Select a Shared Drive for each configured organization. WAT creates or discovers a dedicated " +
                                "append-only Google Sheet there and migrates existing IDs before disabling the former shared-folder " +
                                "architecture.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text =
                                "The Sheet contains the private mapping between Google identities and opaque WAT IDs. It stays in " +
                                "your Google Workspace; WAT servers receive only the opaque IDs.",
                            Foreground = Brush.Parse("#175CD3"),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };

            return CreateStepPanel(
                "Identity Map",
                "WAT uses a customer-owned Google Sheet so authorized installations stay synchronized without storing sensitive " +
                "Google identity data on WAT servers.",
                privacyCard,
                list,
                new TextBlock
                {
                    Text = "Only an organization Owner can connect Identity Map storage. A protected local cache remains available during temporary Google outages.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                });
        }

        /// <summary>
        /// Shows whether Google Sheet storage is configured for the organization. A non-null
        /// configuration means connected, and the details come from FormatIdentityMapDetails.
        /// Otherwise the text tells an Owner to choose a drive or tells others to wait for an
        /// Owner.
        /// </summary>
        private async Task LoadIdentityMapStorageStatusAsync(
            OrganizationProfile organization,
            bool isOwner,
            TextBlock statusText,
            Button mapButton)
        {
            try
            {
                var configuration = await WatIdentityMapService.Current
                    .GetGoogleSheetConfigurationAsync(organization.Id);
                var isConfigured = configuration != null;
                statusText.Text = isConfigured
                    ? "Identity Map storage is connected: " +
                        FormatIdentityMapDetails(configuration!)
                    : isOwner
                        ? "Choose the Shared Drive that will hold this organization's Identity Map Sheet."
                        : "An organization Owner must choose the Shared Drive for this Identity Map.";
                // There are three outcomes: connected, Owner action needed shown in the neutral
                // grey, and waiting on an Owner shown in the error brush.
                statusText.Foreground = isConfigured
                    ? Brush.Parse("#166534")
                    : isOwner
                        ? Brush.Parse("#667085")
                        : Brush.Parse("#B42318");
                mapButton.Content = "Choose Shared Drive";
                mapButton.IsVisible = !isConfigured;
            }
            catch
            {
                statusText.Text = "Identity Map storage could not be checked.";
                statusText.Foreground = Brush.Parse("#B42318");
            }
        }

        /// <summary>
        /// Demo counterpart of the status check. It treats a non-blank shared location as connected
        /// and shows that location string as the detail.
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
        /// Stores a simulated shared location named after the organization and then reads it back.
        /// The result is true only if the read-back value is non-blank. For an organization named
        /// "North Office" the stored location is "Demo Shared Drive — North Office".
        /// </summary>
        private async Task<bool> ConfigureDemoIdentityMapAsync(
            OrganizationProfile organization)
        {
            var location =
                "Demo Shared Drive — " + organization.DisplayName;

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
        /// Opens the Google Identity Map setup dialog modally over this window for the organization
        /// and its cloud organization Id. The storage subject is resolved from the organization and
        /// the signed-in email. The bool the dialog returns decides whether the card reports
        /// storage as connected.
        /// </summary>
        private async Task<bool> OpenIdentityMapSetupAsync(
            OrganizationProfile organization,
            CloudSessionOrganization cloudMembership)
        {
            var dialog = new GoogleIdentityMapSetupDialog(
                organization,
                WatIdentityMapService.Current.ResolveGoogleStorageSubject(
                    organization,
                    _setupSignedInEmail),
                cloudMembership.OrganizationId,
                new WorkspaceAuditApiClient(_setupIdentity));
            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// Joins whichever of drive name, spreadsheet name and subject email are non-blank with " ·
        /// ". For example, drive "Records", sheet "IDs" and no email give "Records · IDs". When all
        /// three are blank the result is "configured", so the status reads "connected: configured".
        /// </summary>
        private static string FormatIdentityMapDetails(
            GoogleIdentitySheetConfiguration configuration)
        {
            var values = new List<string>();
            if (!string.IsNullOrWhiteSpace(configuration.SharedDriveName))
                values.Add(configuration.SharedDriveName);
            if (!string.IsNullOrWhiteSpace(configuration.SpreadsheetName))
                values.Add(configuration.SpreadsheetName);
            if (!string.IsNullOrWhiteSpace(configuration.SubjectEmail))
                values.Add("managed as " + configuration.SubjectEmail);
            return values.Count == 0
                ? "configured"
                : string.Join(" · ", values);
        }

        /// <summary>
        /// Decides whether the customer-managed storage choice is complete. It is always true when
        /// that option is off. Otherwise a folder is required, together with either a new password
        /// of at least 12 characters or a restored password for the very same folder.
        /// </summary>
        private bool HasUsableIdentityMapStorageSelection()
        {
            if (!_useCustomerManagedIdentityStorage)
                return true;
            if (string.IsNullOrWhiteSpace(_identityMapStorageFolder))
                return false;
            if (_identityMapStoragePassword.Length >= 12)
                return true;
            // The folder comparison is ordinal, so a folder differing from the restored one only
            // in letter case no longer counts as restored. In that case an 8-character password
            // returns false, while with an exact match it returns true.
            return _restoredIdentityMapStoragePasswordAvailable &&
                string.Equals(
                    _identityMapStorageFolder,
                    _restoredIdentityMapStorageFolder,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Places the expand button in column 0 and the open button in column 2, with the star
        /// column between them pushing the two buttons to opposite edges.
        /// </summary>
        private static Grid CreateRecoveryActionRow(
            Button expandRecoveryButton,
            Button openRecoveryButton)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            grid.Children.Add(expandRecoveryButton);
            grid.Children.Add(openRecoveryButton);
            Grid.SetColumn(openRecoveryButton, 2);
            return grid;
        }

        /// <summary>
        /// Builds a full-width card-style button with a title and description for one setup mode.
        /// The mode is stored in Tag so it can be read back from the button that was clicked.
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
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = Brush.Parse("#667085"),
                TextWrapping = TextWrapping.Wrap
            });

            button.Content = content;
            button.Tag = mode;
            return button;
        }

        /// <summary>
        /// Marks the selected mode button with a tinted background and a 2-pixel border and draws
        /// the others with a 1-pixel border. Calling it for every mode button keeps exactly one of
        /// them styled as selected.
        /// </summary>
        private static void ApplySetupModeAppearance(
            Button button,
            bool isSelected)
        {
            button.Background = isSelected
                ? Brush.Parse("#EAF3FF")
                : Brushes.White;
            button.BorderBrush = isSelected
                ? Brush.Parse("#1565C0")
                : Brush.Parse("#DDE2E8");
            button.BorderThickness = new Thickness(isSelected ? 2 : 1);
        }

        /// <summary>
        /// Reads organizations from application-data/organizations.json inside an extracted
        /// deployment package. It returns only enabled ones, sorted by display name ignoring case.
        /// A missing file, a null document or any read or parse exception yields an empty list
        /// rather than an error.
        /// </summary>
        private static IReadOnlyList<OrganizationProfile> LoadDeploymentPackageOrganizations(string extractionDirectory)
        {
            try
            {
                var organizationPath = Path.Combine(
                    extractionDirectory,
                    "application-data",
                    "organizations.json");
                if (!File.Exists(organizationPath))
                    return Array.Empty<OrganizationProfile>();

                // Property names match ignoring case, so "displayName" and "DisplayName" in the
                // JSON both bind.
                var document = JsonSerializer.Deserialize<OrganizationConfigurationDocument>(
                    File.ReadAllText(organizationPath),
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                return document?.Organizations
                    .Where(organization => organization.IsEnabled)
                    .OrderBy(organization => organization.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                    ?? Array.Empty<OrganizationProfile>();
            }
            catch
            {
                return Array.Empty<OrganizationProfile>();
            }
        }

        /// <summary>
        /// Loads the cloud session for the setup identity and then points the organization context
        /// at it. The resolver must be configured before the refresh so that the refresh can map
        /// profiles to cloud organization Ids.
        /// </summary>
        private async Task RefreshSetupCloudSessionAsync()
        {
            // In the Demo the client answers from the Demo runtime, started here on the demo
            // organizations, so the session is the Demo's simulated one.
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
                WorkspaceAdminTools.Services.Demo.DemoWorkspaceFeatureState.EnsureRuntime();
            _setupCloudSession = await new WorkspaceAuditApiClient(_setupIdentity).GetSessionAsync();
            ConfigureSetupOrganizationContext();
            await _organizationContext.RefreshAsync();
        }

        /// <summary>
        /// The resolver lambda reads _setupCloudSession each time it is called rather than
        /// capturing it, so a later session refresh is picked up without reconfiguring. It uses the
        /// same domain matching as ResolveCloudMembership and yields null when there is no session
        /// or no match.
        /// </summary>
        private void ConfigureSetupOrganizationContext()
        {
            _organizationContext.ConfigureIdentity(_setupIdentity);
            _organizationContext.ConfigureCloudOrganizationIdResolver(organization =>
                _setupCloudSession?.Organizations.FirstOrDefault(item =>
                    string.Equals(
                        OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain),
                        OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                        StringComparison.OrdinalIgnoreCase))?.OrganizationId);
        }
    }
}

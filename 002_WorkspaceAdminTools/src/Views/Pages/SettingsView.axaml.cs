/*
 * Drives a settings page that shows where the active organization's Identity Map is stored, lets
 * an Owner set up or repair that storage, exports and restores encrypted deployment packages, and
 * shows a short banner after settings are saved. On Loaded the view subscribes to the shared
 * organization context and to its SettingsViewModel's invalidation and save events, and on
 * Unloaded it removes them; AttachSettingsViewModel also swaps the view-model subscriptions
 * whenever DataContext changes. Identity Map loads share a version counter, so only the newest
 * load may write to the labels. Export and import first apply the Demo role rule, then either hand
 * off to the Demo package service or run permission checks, file pickers and dialogs before
 * calling the production package and guard services. Export also writes audit records, and import
 * walks through password, manifest review, provider sign-ins, state selection and a second
 * password before unlocking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Support;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Updates;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The view model whose events are currently subscribed, kept so the same instance can be
    /// unsubscribed when DataContext changes or the view unloads.
    /// </summary>
    private SettingsViewModel? _subscribedSettingsViewModel;
    /// <summary>
    /// Source for the running save banner's delay; a new save cancels it so the older banner is
    /// removed before the new one is shown.
    /// </summary>
    private CancellationTokenSource? _saveToastCancellation;
    /// <summary>
    /// Counter raised by every Identity Map load and every invalidation; a load writes its result
    /// only if the value it captured is still current, so the newest request wins.
    /// </summary>
    private long _identityMapLoadVersion;

    public SettingsView()
    {
        InitializeComponent();
        // DataContext may be set before or after Loaded, so both paths call
        // AttachSettingsViewModel, which returns early when the same instance is already
        // subscribed.
        DataContextChanged += (_, _) => AttachSettingsViewModel();
        Loaded += async (_, _) =>
        {
            AttachSettingsViewModel();
            // Added here and removed in Unloaded, so the handler is attached only while the view
            // is loaded and a second Loaded after an Unloaded adds it exactly once.
            OrganizationContextService.Instance.ContextChanged += OnIdentityMapOrganizationChanged;
            await LoadIdentityMapLocationAsync();
        };
        Unloaded += (_, _) =>
        {
            OrganizationContextService.Instance.ContextChanged -= OnIdentityMapOrganizationChanged;
            // Clearing the field after unsubscribing makes the next Loaded resubscribe, because
            // AttachSettingsViewModel's same-instance shortcut no longer matches.
            if (_subscribedSettingsViewModel is not null)
            {
                _subscribedSettingsViewModel.OrganizationDetailsInvalidated -= ClearIdentityMapOrganizationDetails;
                _subscribedSettingsViewModel.SettingsSaved -= SettingsViewModel_SettingsSaved;
                _subscribedSettingsViewModel = null;
            }
        };
    }

    private void ClearIdentityMapOrganizationDetails(object? sender, EventArgs args)
    {
        // Raising the version makes any load still awaiting the sheet configuration drop its
        // result, so the cleared labels are not refilled with the invalidated organization's
        // details.
        _identityMapLoadVersion++;
        IdentityMapStorageStatusText.Text = "Not connected";
        IdentityMapSpreadsheetText.Text = "—";
    }
    /// <summary>
    /// Event handlers must be async void; the service call inside LoadIdentityMapLocationAsync is
    /// wrapped in its own try, so a failed lookup becomes status text rather than an unhandled
    /// exception.
    /// </summary>
    private async void OnIdentityMapOrganizationChanged(object? sender, OrganizationContextChangedEventArgs args) => await LoadIdentityMapLocationAsync();

    /// <summary>
    /// Reads the active organization's Google sheet configuration and writes the storage and
    /// spreadsheet labels, discarding the result if anything changed while it was awaited.
    /// </summary>
    private async Task LoadIdentityMapLocationAsync()
    {
        // The version and isolation generation are captured before the await and compared after
        // it.
        var load = ++_identityMapLoadVersion;
        var generation = OrganizationViewIsolation.Generation;
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        // Labels are reset first, so a previous organization's details never stay visible while
        // loading or after an early return.
        IdentityMapStorageStatusText.Text = "Not connected";
        IdentityMapSpreadsheetText.Text = "—";
        // No lookup runs when no organization is active or when the isolation selection names a
        // different organization; the labels then stay at "Not connected".
        if (organization is null || (OrganizationViewIsolation.HasSelection && OrganizationViewIsolation.SelectedId != organization.Id)) return;
        try
        {
            var configuration = await WatIdentityMapService.Current.GetGoogleSheetConfigurationAsync(organization.Id);
            // Any one of these discards the result: a newer load or an invalidation raised the
            // version, the isolation generation moved on, or the active organization switched.
            if (load != _identityMapLoadVersion || generation != OrganizationViewIsolation.Generation
                || OrganizationContextService.Instance.Current.ActiveOrganization?.Id != organization.Id) return;
            // A null configuration is shown as not connected, with a prompt to choose a shared
            // drive.
            IdentityMapStorageStatusText.Text = configuration is null
                ? "Not connected — select a Google Shared Drive"
                : $"Google Shared Drive — {configuration.SharedDriveName}";
            IdentityMapSpreadsheetText.Text = configuration?.SpreadsheetName ?? "—";
        }
        catch (Exception)
        {
            // Only the version and generation are compared here, and the spreadsheet label keeps
            // its reset value.
            if (load == _identityMapLoadVersion && generation == OrganizationViewIsolation.Generation)
                IdentityMapStorageStatusText.Text = "Storage details could not be loaded. Reopen Settings to retry.";
        }
    }

    /// <summary>
    /// Throws a user-facing message; every caller catches it and shows ex.Message in a dialog.
    /// </summary>
    private OrganizationProfile RequireActiveIdentityMapOrganization()
        => OrganizationContextService.Instance.Current.ActiveOrganization
           ?? throw new InvalidOperationException("Select an organization before managing its identity map.");

    /// <summary>
    /// Opens the Google Identity Map setup dialog for the active organization and, if it completes,
    /// reloads the labels and reports success on the view model.
    /// </summary>
    private async void ConfigureGoogleIdentityMap_Click(object? sender, RoutedEventArgs e)
    {
        // A Window is needed as the dialog owner; when the view is not hosted in one, the click
        // does nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        try
        {
            var organization = RequireActiveIdentityMapOrganization();
            // The role is read from the main window's view model; a missing or different
            // DataContext fails the same way as a non-Owner.
            if (owner.DataContext is not MainViewModel { IsOwner: true })
                throw new InvalidOperationException("Only an organization Owner can choose or migrate Identity Map storage.");
            var actorSubject = WatIdentityMapService.Current.ResolveGoogleStorageSubject(
                organization, (owner.DataContext as MainViewModel)?.SignedInEmail);
            var dialog = new GoogleIdentityMapSetupDialog(organization, actorSubject);
            // A false result means the dialog was dismissed, so nothing is reloaded or reported.
            if (!await dialog.ShowDialog<bool>(owner)) return;
            // Reloading before setting the status text keeps the labels and the message in step
            // with the storage just configured.
            await LoadIdentityMapLocationAsync();
            if (DataContext is SettingsViewModel viewModel)
                viewModel.StatusText = $"Identity Map migrated and connected for {organization.DisplayName}.";
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Identity Map", ex.Message);
        }
    }

    /// <summary>
    /// Asks an Owner to confirm, runs the boundary repair for the active organization, and
    /// summarizes how many items moved and how many were skipped.
    /// </summary>
    private async void RepairIdentityMapBoundaries_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        try
        {
            var organization = RequireActiveIdentityMapOrganization();
            if (owner.DataContext is not MainViewModel { IsOwner: true })
                throw new InvalidOperationException("Only an organization Owner can repair Identity Map organization boundaries.");
            // The confirmation comes before any service call; declining returns with nothing
            // inspected.
            if (!await DialogService.ConfirmAsync(
                    "Repair Identity Map organization boundaries",
                    $"WAT will inspect {organization.DisplayName} for email identities owned by another authorized Google Workspace tenant. Each identity is copied to and verified in its owning tenant's Shared Drive Identity Map before it is removed here. Items whose owning tenant has not connected shared storage will be left unchanged.",
                    "Inspect and repair"))
                return;
            var result = await WatIdentityMapService.Current.RepairOrganizationBoundariesAsync(organization);
            // Each optional sentence is empty when its count is zero; for example 3 moved to ["A",
            // "B"] with 0 skipped reads "Moved and verified 3 item(s). Moved to: A, B."
            var destinations = result.DestinationOrganizations.Count == 0 ? "" : $" Moved to: {string.Join(", ", result.DestinationOrganizations)}.";
            var skipped = result.SkippedUntilOwnerStorageIsConnected == 0 ? "" :
                $" {result.SkippedUntilOwnerStorageIsConnected} item(s) were left unchanged because the owning tenant's Shared Drive Identity Map is not connected.";
            await DialogService.ShowAsync("Identity Map boundary repair complete", $"Moved and verified {result.Moved} item(s).{destinations}{skipped}");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Identity Map boundary repair", ex.Message);
        }
    }

    /// <summary>
    /// Writes one history record per chosen organization: explicit ids take precedence, then all
    /// configured organizations, then the active one; with none found nothing is recorded.
    /// </summary>
    private static async Task RecordDeploymentPackageAuditAsync(string action, bool success, string safeDetails, bool allConfiguredOrganizations = false, IReadOnlyCollection<Guid>? organizationIds = null)
    {
        try
        {
            IReadOnlyList<OrganizationProfile> organizations;
            if (organizationIds is not null)
            {
                // Ids that match no configured organization are simply left out, including
                // disabled ones being present since true is passed.
                var requested = organizationIds.ToHashSet();
                organizations = (await new OrganizationProfileService().GetOrganizationsAsync(true))
                    .Where(item => requested.Contains(item.Id)).ToArray();
            }
            else if (allConfiguredOrganizations)
            {
                organizations = await new OrganizationProfileService().GetOrganizationsAsync(true);
            }
            else
            {
                var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
                organizations = organization is null ? Array.Empty<OrganizationProfile>() : new[] { organization };
            }
            // Grouping by Id keeps the first profile of each id, so an organization listed twice
            // still gets a single record.
            foreach (var organization in organizations.GroupBy(item => item.Id).Select(group => group.First()))
            {
                // On success the code is 0 and the details go in the third argument; on failure
                // the code is 1 and the details move to the fourth.
                var result = new AdministrativeOperationResult(success, success ? 0 : 1,
                    success ? safeDetails : string.Empty, success ? string.Empty : safeDetails,
                    action, "Deployment Package", null);
                await new AdministrativeHistoryService().RecordAsync(
                    action, organization, "Encrypted deployment package", safeDetails, result);
            }
        }
        catch
        {
            // An audit storage outage must not discard a completed package operation.
        }
    }

    /// <summary>
    /// Exports an encrypted package of every configured organization, after role checks, a password
    /// dialog and a save picker, then shows the result and records audits.
    /// </summary>
    private async void ExportDeploymentPackage_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // The Demo role rule runs before either branch; outside Demo Mode it passes without
        // checking.
        try { RequireDemoOwner("export deployment packages"); }
        catch (Exception ex) { await DialogService.ShowAsync("Export Deployment Package", ex.Message); return; }

        // With Demo isolation active the Demo service handles the whole export and the production
        // path below is never reached.
        if (DemoIsolationGate.IsActive)
        {
            try
            {
                var exportedPath = await DemoEncryptedPackageService.ExportAsync(owner);
                // A blank path is treated as a cancelled export and shows no message.
                if (!string.IsNullOrWhiteSpace(exportedPath)) NotificationService.ShowSuccess("Demo export complete", "Encrypted Demo deployment package exported to " + exportedPath + ".");
            }
            catch (Exception ex) { NotificationService.ShowError("Demo export failed", ex.Message); }
            return;
        }

        try
        {
            var organizationContext = OrganizationContextService.Instance.Current;
            var organization = organizationContext.ActiveOrganization
                               ?? throw new InvalidOperationException("Select an organization before creating a deployment package.");
            // Permission is checked against the signed-in member's role in the active organization
            // (Owner or Administrator; an Auditor may not export).
            if (owner.DataContext is not MainViewModel { HasOrganizationAccess: true, IsAuditor: false })
            {
                throw new InvalidOperationException("Only an Elder, Administrator, or Owner can create a deployment package for this organization.");
            }
            // Disabled organizations are loaded too because the package covers every configured
            // organization, not only the active one.
            var organizations = await new OrganizationProfileService()
                .GetOrganizationsAsync(includeDisabled: true);
            // With zero configured organizations the export stops before any dialog opens.
            if (organizations.Count == 0)
                throw new InvalidOperationException("Finish organization setup before exporting a deployment package.");

            var actor = (owner.DataContext as MainViewModel)?.SignedInEmail;
            // The dialog collects the password and the optional Google Drive token and email that
            // ExportAsync uses; dismissing it ends the export.
            var encryption = new DeploymentPackageEncryptionDialog(organization.DisplayName, organization.Id);
            if (!await encryption.ShowDialog<bool>(owner)) return;

            var destination = await owner.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Export encrypted deployment package",
                SuggestedFileName = CreateDeploymentPackageFileName(DateTime.Now),
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Encrypted deployment package") { Patterns = new[] { "*.watbackup" } } },
                DefaultExtension = "watbackup"
            });
            // A null destination means the picker was cancelled.
            if (destination is null) return;
            // The returned name is checked no matter what the picker filter offered, so a name
            // such as backup.zip is rejected before anything is written.
            if (!string.Equals(Path.GetExtension(destination.Name), ".watbackup", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The deployment package must use the .watbackup extension.");
            // ExportAsync needs a local path, so storage items without one are refused with a
            // message.
            var path = destination.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("The selected file is not available on this device.");

            var package = await new DeploymentPackageService().ExportAsync(
                path, encryption.Password, actor, encryption.GoogleDriveAccessToken, encryption.GoogleDriveEmailAddress, organizations);
            await DialogService.ShowAsync("Deployment package exported",
                $"Organizations: {package.Organizations}\nLocation: {package.FilePath}\nArchive size: {package.SizeBytes:N0} bytes\nOrganization archive entries: {package.OrganizationEntries:N0}\nIdentity Map entries: {package.IdentityMapEntries:N0}\nGoogle applications in the Workspace Portfolio section: {package.GoogleBackupApplications}\nGoogle Drive upload: {package.GoogleDriveUploadStatus}\nGoogle provider secrets: {package.GoogleProviderSecretsStored:N0}\n\n{package.ImportResult?.Guidance}");
            // Numbers use the invariant culture, so the stored details read like size=1234567
            // whatever the user's locale, and passing every exported id gives each organization
            // its own record.
            await RecordDeploymentPackageAuditAsync("Export", true,
                $"organizations={package.Organizations}; size={package.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)}; organizationEntries={package.OrganizationEntries.ToString(System.Globalization.CultureInfo.InvariantCulture)}; identityMapEntries={package.IdentityMapEntries.ToString(System.Globalization.CultureInfo.InvariantCulture)}; applicationIds={string.Join(",", package.GoogleApplications)}; upload={package.GoogleDriveUploadStatus}; googleProviderSecrets={package.GoogleProviderSecretsStored.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                organizationIds: organizations.Select(item => item.Id).ToArray());

            // The final dialog repeats the key counts and shows the path in a read-only text box
            // so it can be selected and copied.
            var dialog = new ContentDialog
            {
                Title = "Deployment package created",
                PrimaryButtonText = "Done",
                DefaultButton = ContentDialogButton.Primary,
                MaxWidth = 760,
                MaxHeight = Math.Max(420, owner.Bounds.Height - 140),
                Content = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "The encrypted package has been created and verified. Store the filename and containing folder path together in your normal organization catalog and disaster-recovery record, then test restoration before relying on it for recovery.", TextWrapping = TextWrapping.Wrap },
                        new StackPanel { Spacing = 6, Children =
                        {
                            new TextBlock { Text = $"Organizations included: {package.Organizations}", TextWrapping = TextWrapping.Wrap },
                            new TextBlock { Text = $"Identity Map entries: {package.IdentityMapEntries:N0}", TextWrapping = TextWrapping.Wrap },
                            new TextBlock { Text = $"Archive size: {package.SizeBytes:N0} bytes", TextWrapping = TextWrapping.Wrap },
                            new TextBlock { Text = "Filename and containing folder:", TextWrapping = TextWrapping.Wrap },
                            new TextBox { Text = package.FilePath, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 74, FontSize = DesignTokens.FontXs }
                        } }
                    }
                }
            };
            (((StackPanel)dialog.Content!).Children[0] as TextBlock)?.SetValue(Avalonia.Controls.DockPanel.DockProperty, Dock.Top);
            // This local audit entry is recorded only when Done is clicked, in addition to the
            // history records written above.
            dialog.PrimaryButtonClick += (_, _) => LocalAuditService.Record(
                organizationId: organization.Id,
                actorEmail: owner.DataContext is MainViewModel viewModel ? viewModel.SignedInEmail : null,
                action: "Deployment package exported",
                objectType: "Encrypted deployment package",
                objectIdentifier: package.FilePath,
                outcome: "Succeeded",
                details: $"Organizations: {package.Organizations}; Identity Map entries: {package.IdentityMapEntries}; archive size: {package.SizeBytes} bytes; cloud upload: {(File.Exists(package.FilePath) ? "not performed" : "local file unavailable")}");
            await dialog.ShowAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from a dialog or the package service lands here and writes no audit
            // entry.
            await DialogService.ShowAsync("Deployment package cancelled", "No deployment package was created.");
        }
        catch (Exception ex)
        {
            // A failure is recorded only when an organization is active, and the message is passed
            // through Summarize before it is stored.
            try
            {
                var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
                if (organization is not null)
                    LocalAuditService.Record(
                        organizationId: organization.Id,
                        actorEmail: TopLevel.GetTopLevel(this)?.DataContext is MainViewModel viewModel ? viewModel.SignedInEmail : null,
                        action: "Deployment package export failed",
                        objectType: "Encrypted deployment package",
                        objectIdentifier: null,
                        outcome: "Failed",
                        details: LocalAuditService.Summarize(ex.Message));
            }
            catch
            {
                // An audit storage outage must not hide the original recovery error.
            }
            // The error is shown after the audit attempt, whether or not that attempt succeeded.
            await DialogService.ShowAsync("Deployment package not created", ex.Message);
        }
    }

    /// <summary>
    /// Stacks a caption above an input with fixed spacing and a muted caption colour.
    /// </summary>
    private static Control CreateDeploymentField(string label, Control input) => new StackPanel
    {
        Spacing = 6,
        Children =
        {
            new TextBlock { Text = label, Foreground = Brush.Parse("#475467") },
            input
        }
    };

    /// <summary>
    /// Uses a 24-hour yyyyMMdd-HHmmss stamp from the given time, so names sort in time order and
    /// two exports collide only within the same second.
    /// </summary>
    internal static string CreateDeploymentPackageFileName(DateTime timestamp) =>
        $"WorkspaceAdminTools-Backup-{timestamp:yyyyMMdd-HHmmss}.watbackup";

    /// <summary>
    /// Moves the invalidation and save subscriptions from the old view model to the current
    /// DataContext.
    /// </summary>
    private void AttachSettingsViewModel()
    {
        // Returning on the same instance avoids a second subscription, which would make each
        // handler run twice per event.
        if (ReferenceEquals(_subscribedSettingsViewModel, DataContext)) return;
        if (_subscribedSettingsViewModel is not null)
        {
            _subscribedSettingsViewModel.OrganizationDetailsInvalidated -= ClearIdentityMapOrganizationDetails;
            _subscribedSettingsViewModel.SettingsSaved -= SettingsViewModel_SettingsSaved;
        }
        // A DataContext that is not a SettingsViewModel leaves the field null and nothing
        // subscribed.
        _subscribedSettingsViewModel = DataContext as SettingsViewModel;
        if (_subscribedSettingsViewModel is not null)
        {
            _subscribedSettingsViewModel.OrganizationDetailsInvalidated += ClearIdentityMapOrganizationDetails;
            _subscribedSettingsViewModel.SettingsSaved += SettingsViewModel_SettingsSaved;
        }
    }

    private async void SettingsViewModel_SettingsSaved(object? sender, EventArgs e)
    {
        await ShowSaveToastAsync();
    }

    /// <summary>
    /// Shows a banner in the overlay layer for seven seconds, replacing any banner still showing.
    /// </summary>
    private async Task ShowSaveToastAsync()
    {
        // Cancelling the old source ends the previous banner's delay, so its finally block removes
        // it before this one appears.
        _saveToastCancellation?.Cancel();
        _saveToastCancellation?.Dispose();
        _saveToastCancellation = new CancellationTokenSource();
        var cancellation = _saveToastCancellation.Token;

        // Without an overlay layer no banner is shown, though the new cancellation source is still
        // kept for the next save.
        var overlayLayer = OverlayLayer.GetOverlayLayer(this);
        if (overlayLayer is null) return;

        var notification = new Border
        {
            Background = Brush.Parse("#DCFCE7"),
            BorderBrush = Brush.Parse("#86EFAC"),
            BorderThickness = new Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Thickness(16, 12),
            Margin = new Thickness(0, 18, 22, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 420,
            Child = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "✓",
                        Foreground = Brush.Parse("#166534"),
                        FontSize = 20,
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Settings saved",
                                Foreground = Brush.Parse("#166534"),
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                Text = "Your changes were saved successfully.",
                                Foreground = Brush.Parse("#166534"),
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    }
                }
            }
        };

        overlayLayer.Children.Add(notification);
        try
        {
            // The delay ends after seven seconds or when a later save cancels it; cancellation is
            // swallowed by the empty catch.
            await Task.Delay(TimeSpan.FromSeconds(7), cancellation);
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            // Removal runs in finally on the UI thread on both timeout and cancellation; with two
            // saves two seconds apart, the first banner goes at the second save and the second
            // stays seven seconds.
            await Dispatcher.UIThread.InvokeAsync(() => overlayLayer.Children.Remove(notification));
        }
    }

    /// <summary>
    /// Restores a package by unlocking its guard: password, manifest review, provider sign-ins,
    /// state selection and a second password, each step able to end the flow.
    /// </summary>
    private async void ImportDeploymentPackage_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        try
        {
            RequireDemoOwner("import deployment packages");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Import Deployment Package", ex.Message);
            return;
        }

        // With Demo isolation active the Demo service picks the package and the restore dialog
        // below handles it; the production guard flow is skipped.
        if (DemoIsolationGate.IsActive)
        {
            try
            {
                var importPath = await DemoEncryptedPackageService.ImportAsync(owner);
                // A blank path means nothing was chosen, so no restore dialog opens.
                if (!string.IsNullOrWhiteSpace(importPath))
                {
                    await ShowDemoDeploymentImportDialogAsync(importPath, owner);
                }
            }
            catch (Exception ex)
            {
                NotificationService.ShowError("Demo import failed", ex.Message);
            }

            return;
        }

        try
        {
            var organization = OrganizationContextService.Instance.Current.ActiveOrganization
                               ?? throw new InvalidOperationException("Select an organization before restoring a deployment package.");
            // Restoration requires both the organization's recovery permission and the Owner role;
            // either failing stops before any file is picked.
            if (!OrganizationPermissionService.HasActivePermission(OrganizationPermission.ManageRecovery))
                throw new InvalidOperationException("This organization's access arrangement does not permit deployment-package restoration.");
            // This role check runs after the recovery permission check, and both come before any
            // file is picked.
            var isOwner = (owner.DataContext as MainViewModel)?.IsOwner == true;
            if (!isOwner) throw new InvalidOperationException("Only an organization Owner can restore a deployment package.");
            var picked = await owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Restore encrypted deployment package",
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Encrypted deployment package") { Patterns = new[] { "*.watbackup" } } }
            });
            // Only one file can be chosen; an empty result means the picker was cancelled.
            var file = picked.FirstOrDefault();
            if (file is null) return;
            var source = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(source)) throw new InvalidOperationException("The selected package is not available on this device.");

            var password = new AccessCodeDialog(
                "Unlock deployment package",
                $"Enter the password for “{Path.GetFileName(source)}”. The package change guard will verify the expected identity providers, organizations, and application families.",
                "Unlock package");
            if (!await password.ShowDialog<bool>(owner)) return;

            // The manifest is read with the entered password; any failure here, such as a wrong
            // password, reaches the final catch and is shown.
            var inspected = await new DeploymentPackageService().InspectAsync(source, password.Password);
            // Maps blank organization names to "Not provided" inside the joined lists;
            // CreateImportDetail does the same for a value left blank overall.
            var l = (string value) => string.IsNullOrWhiteSpace(value) ? "Not provided" : value;
            var detailsPanel = new StackPanel { Spacing = DesignTokens.Space14, Children =
            {
                new TextBlock { Text = "Compare these details before unlocking the guard. Heirs and Service do not include a password, user account, or browser profile value.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse(DesignTokens.Muted) },
                new Border { Background = Brush.Parse(DesignTokens.SurfaceSubtle), BorderBrush = Brush.Parse(DesignTokens.Line), BorderThickness = new Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Thickness(DesignTokens.Space14), Child = new StackPanel { Spacing = 8, Children =
                {
                    CreateImportDetail("Created at:", inspected.Manifest.CreatedAtUtc.ToLocalTime().ToString("f")),
                    CreateImportDetail("Format version:", inspected.Manifest.PackageVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    CreateImportDetail("Organizations included:", inspected.Manifest.Organizations.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                    CreateImportDetail("Identity Map entries:", inspected.Manifest.IdentityMapEntries.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                    CreateImportDetail("Google organizations:", string.Join(", ", inspected.Manifest.GoogleOrganizationNames.Select(l))),
                    CreateImportDetail("Microsoft organizations:", string.Join(", ", inspected.Manifest.MicrosoftOrganizationNames.Select(l)))
                } } }
            } };
            var detailsDialog = new ContentDialog
            {
                Title = "Guarded package reviewed",
                PrimaryButtonText = "Unlock guard",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                MaxWidth = 720,
                MaxHeight = Math.Max(420, owner.Bounds.Height - 140),
                Content = detailsPanel
            };
            // Cancel or closing the dialog ends the import before any provider sign-in.
            if (await detailsDialog.ShowAsync() != ContentDialogResult.Primary) return;

            var providerPanel = new StackPanel
            {
                Spacing = DesignTokens.Space16,
                Children =
                {
                    new TextBlock { Text = "The guard remains locked until every expected provider check passes. Each check is independent and may be set up in any order.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse(DesignTokens.Muted) }
                }
            };
            // Controls are keyed by provider name so updateProvider can find the label and button
            // for the provider it is given.
            var signInButtons = new Dictionary<string, Button>();
            var stateLabels = new Dictionary<string, TextBlock>();
            // Declared first and assigned next; the sign-in handlers invoke it only after clicks,
            // by which time it is always set.
            Action<string, DeploymentPackageProviderCheck>? updateProvider = null;
            updateProvider = (provider, state) =>
            {
                // The label follows any non-null state, while the button is restyled only once a
                // check is satisfied.
                if (state is not null && stateLabels.TryGetValue(provider, out var label))
                {
                    label.Text = state.Message;
                    label.Foreground = Brush.Parse(state.Satisfied ? DesignTokens.SuccessStrong : DesignTokens.WarningStrong);
                }
                if (state?.Satisfied != true || !signInButtons.TryGetValue(provider, out var button)) return;
                button.Content = "✓ Signed in as expected";
                button.Background = Brush.Parse(DesignTokens.SuccessBackground);
                button.BorderBrush = Brush.Parse(DesignTokens.SuccessBorder);
                button.Foreground = Brush.Parse(DesignTokens.SuccessStrong);
            };
            void AddProvider(string provider, string displayName)
            {
                var stateLabel = new TextBlock { Text = "Not checked", Foreground = Brush.Parse(DesignTokens.WarningStrong), TextWrapping = TextWrapping.Wrap };
                stateLabels[provider] = stateLabel;
                var button = new Button { Content = $"Sign in to {displayName}", MinHeight = DesignTokens.ControlHeight };
                signInButtons[provider] = button;
                // The button is disabled for the whole sign-in and re-enabled only on failure, so
                // a satisfied provider cannot be signed in again.
                button.Click += async (_, _) =>
                {
                    try
                    {
                        button.IsEnabled = false;
                        stateLabel.Text = "Waiting for browser sign-in…";
                        // Each provider signs in on its own, using the package path and the
                        // password from the first dialog.
                        await new DeploymentPackageGuardService().SignInProviderAsync(source, password.Password, provider);
                        updateProvider?.Invoke(provider, new DeploymentPackageProviderCheck(true, "The expected account signed in successfully."));
                    }
                    catch (Exception exception)
                    {
                        stateLabel.Text = exception.Message;
                        button.IsEnabled = true;
                    }
                };
                providerPanel.Children.Add(new Border { Background = Brush.Parse(DesignTokens.SurfaceSubtle), BorderBrush = Brush.Parse(DesignTokens.Line), BorderThickness = new Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Thickness(DesignTokens.Space14), Child = new StackPanel
                {
                    Spacing = DesignTokens.Space10,
                    Children = { new TextBlock { Text = displayName, FontWeight = FontWeight.SemiBold }, stateLabel, button }
                } });
            }
            // Any provider name other than "Google" is shown as Microsoft.
            foreach (var provider in inspected.Manifest.Providers) AddProvider(provider, provider == "Google" ? "Google" : "Microsoft");
            var stateStatus = new TextBlock { Text = "No selection card has been opened on this device.", Foreground = Brush.Parse(DesignTokens.Muted), TextWrapping = TextWrapping.Wrap };
            var selectState = new Button { Content = "Select organization access state", MinHeight = DesignTokens.ControlHeight };
            selectState.Click += async (sender, arguments) =>
            {
                var card = await new DeploymentPackageGuardService().OpenConnectedOrganizationSelectionAsync(source, password.Password);
                // Without a card the message asks for a sign-in and the button stays enabled for
                // another try.
                if (card is null)
                {
                    stateStatus.Text = "No selection is available. Sign in to a connected organization on this device, then try again.";
                    return;
                }
                stateStatus.Text = $"Selected “{card.DisplayName}” {card.FamilyDisplayName} ({card.ProviderDisplayName}) as {card.MailboxDisplayName}. Restoration is now available for that organization and source.";
                ((Button)sender!).IsEnabled = false;
                ((Button)sender).Content = "✓ State card selected";
            };
            providerPanel.Children.Add(selectState);
            providerPanel.Children.Add(stateStatus);
            var providerDialog = new ContentDialog
            {
                Title = "Verify guarded restoration rights",
                PrimaryButtonText = "Return",
                DefaultButton = ContentDialogButton.Primary,
                MaxWidth = 680,
                MaxHeight = Math.Max(420, owner.Bounds.Height - 140),
                Content = providerPanel
            };
            // The dialog's result is not checked, so the flow moves on to the confirming password
            // however it is closed.
            await providerDialog.ShowAsync();

            var password2 = new AccessCodeDialog(
                "Confirm guarded unlock",
                "Re-enter the same package password to cryptographically verify and unlock the guard.",
                "Unlock guard");
            if (!await password2.ShowDialog<bool>(owner)) return;
            // Only the second password reaches UnlockAsync; its result supplies the times, counts
            // and names shown next.
            var unlock = await new DeploymentPackageGuardService().UnlockAsync(source, password2.Password);
            await DialogService.ShowAsync("Guard unlocked", string.Join(Environment.NewLine, new[]
            {
                $"Unlocked at: {unlock.UnlockedAtUtc.ToLocalTime():f}",
                $"Organizations now permitted: {unlock.AllowedOrganizationCount:N0}",
                $"Applications now permitted: {string.Join(", ", unlock.AllowedApplicationIds)}",
                $"Selected organization: {unlock.SelectedOrganizationName}"
            }));
        }
        catch (OperationCanceledException) {}
        catch (Exception ex) { await DialogService.ShowAsync("Deployment package guard not unlocked", ex.Message); }
    }

    /// <summary>
    /// Shows a modal dialog that restores the chosen parts of a Demo package. Only the profile,
    /// identity map and identity storage boxes reach the restore call; a Demo package holds no
    /// notification settings or role permissions, so those two boxes stay unchecked and disabled.
    /// </summary>
    private static async Task ShowDemoDeploymentImportDialogAsync(string packagePath, Window owner)
    {
        // The three selectable parts start checked, so restoring without changes restores all of
        // them.
        var profiles = new CheckBox { Content = "Organization profiles and portable connector settings", IsChecked = true };
        var identityMaps = new CheckBox { Content = "WAT Identity maps (merge opaque IDs and aliases)", IsChecked = true };
        var identityStorage = new CheckBox { Content = "Customer-managed WAT Identity storage locations", IsChecked = true };
        var status = new TextBlock { Foreground = Brush.Parse("#475467"), TextWrapping = TextWrapping.Wrap };
        var apply = new Button { Content = "Import selected items", MinWidth = 180, Background = Brush.Parse("#1565C0"), Foreground = Brushes.White };
        var dialog = new Window
        {
            Title = "Restore Demo Deployment Package",
            Width = 680,
            Height = 650,
            MinWidth = 560,
            MinHeight = 520,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Closing the window does not undo a restore that has already finished.
        var cancel = new Button { Content = "Close", MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => dialog.Close();
        apply.Click += async (_, _) =>
        {
            try
            {
                // The button stays disabled after a successful restore and is re-enabled only on
                // failure, so one dialog restores at most once.
                apply.IsEnabled = false;
                var result = await DemoEncryptedPackageService.RestorePendingAsync(
                    profiles.IsChecked == true,
                    identityMaps.IsChecked == true,
                    identityStorage.IsChecked == true);

                // The sync-password note is appended only when the result says passwords must be
                // re-entered.
                status.Text = $"Restore complete. Identity maps: {result.IdentityMapsRestored}; storage configurations: {result.StorageConfigurationsRestored}." +
                              (result.PasswordReentryRequired ? " Configuration Only does not include sync passwords; re-enter each password in Settings before shared sync." : "");
                NotificationService.ShowSuccess("Demo restore complete", status.Text);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                NotificationService.ShowError("Demo restore failed", ex.Message);
                apply.IsEnabled = true;
            }
        };

        dialog.Content = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Avalonia.Thickness(26),
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Choose what to restore", FontSize = 24, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                        new TextBlock { Text = "The restore applies only to isolated Demo organizations you are authorized to own. Identity entries merge by source identity and retain alternate opaque IDs as aliases.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#475467") },
                        new TextBlock { Text = $"Selected Demo package: {Path.GetFileName(packagePath)}", TextWrapping = TextWrapping.Wrap },
                        profiles,
                        new CheckBox { Content = "Notification settings and email templates", IsChecked = false, IsEnabled = false },
                        new CheckBox { Content = "Role and task permission configuration", IsChecked = false, IsEnabled = false },
                        identityMaps,
                        identityStorage,
                        new TextBlock { Text = "Management Groups, Sensitive Users, Never Sync, governance, and audit history remain cloud-authoritative and are never packaged or overwritten. Production credentials, tokens, Keychain entries, and production data are never available to this Demo.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#B54708") },
                        status,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, apply } }
                    }
                }
            }
        };
        // Awaiting the modal dialog keeps the import click handler waiting until the window
        // closes.
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Demo role rule for package export and import: in Demo Mode only the Owner role may run
    /// them. Outside Demo Mode nothing is checked here.
    /// </summary>
    private static void RequireDemoOwner(string action)
    {
        // The role comparison ignores case, so "owner" passes the same as "Owner".
        if (DemoModeRuntime.IsActive && !DemoModeRuntime.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Permission denied. {DemoModeRuntime.ActorDisplayName} is signed in as {DemoModeRuntime.Role}; only an Owner can {action}. No Demo data was changed.");
    }

    /// <summary>
    /// Lays out a manifest row with a fixed 190-pixel label column and a value column that takes
    /// the rest and wraps.
    /// </summary>
    private static Control CreateImportDetail(string label, string value)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*"), ColumnSpacing = 12 };
        var labelBlock = new TextBlock { Text = label, Foreground = Brush.Parse("#667085") };
        // A blank value is shown as "Not provided" rather than an empty cell.
        var valueBlock = new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "Not provided" : value, Foreground = Brush.Parse("#172033"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(labelBlock, 0); Grid.SetColumn(valueBlock, 1);
        grid.Children.Add(labelBlock); grid.Children.Add(valueBlock);
        return grid;
    }

    /// <summary>
    /// Does nothing for a null or blank path and ignores any error while deleting.
    /// </summary>
    private static void DeleteTemporaryImportDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        try
        {
            // Deleting recursively removes the folder along with any files and subfolders inside
            // it.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch
        {
            // Temporary package files are removed on a best-effort basis.
        }
    }
}

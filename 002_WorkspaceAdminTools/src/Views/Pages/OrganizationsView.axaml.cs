/*
 * Code-behind for the organizations page. It wires load, resize and scroll events to layout
 * helpers, and gives the view model a delegate that opens the license inquiry dialog. It also
 * handles the column chooser buttons, account suggestions, the Core pairing review, the Core
 * integration health display, path text boxes backed by imported deployment files, and a
 * provisioning repair dialog built in code. The handlers need the DataContext to be an
 * OrganizationsViewModel and do nothing, or report an error, when it is not. The only state the
 * handlers share is _corePairingPreview, which the pairing review sets and the cancel handler
 * clears.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    private readonly OrganizationProfileService _organizationService = new();
    private readonly ConnectorManager _connectorManager = new();
    /// <summary>
    /// Holds the preview returned for the entered pairing code while the confirmation panel is
    /// shown; it is null when no review is pending.
    /// </summary>
    private Services.Cloud.CloudCorePairingPreview? _corePairingPreview;
    private OrganizationsViewModel? _governanceEditorVm;
    private bool _genericEditorWindowOpen;
    private bool _freelancerEditorWindowOpen;

    public OrganizationsView()
    {
        InitializeComponent();
        ConfigureItemTemplates();
        ConfigureAccountGovernanceTypeAhead();
        // The dialog delegate is stored on the view model instance, so each new DataContext needs
        // it assigned again; otherwise the new view model would have no way to open the dialog.
        DataContextChanged += (_, _) =>
        {
            ConfigureLicenseInquiryDialog();
            ConfigureGovernanceEditorRequests();
        };
        // Also assigns the delegate on attach. Running it twice just replaces the delegate with an
        // equivalent one.
        AttachedToVisualTree += (_, _) => ConfigureLicenseInquiryDialog();
        Loaded += async (_, _) =>
        {
            ColumnPreferenceService.Apply(OrganizationsGrid);
            ColumnPreferenceService.Apply(GenericIdsGrid);
            ColumnPreferenceService.Apply(FreelancersGrid);
            UpdateGovernanceCardHeights();
            // Posting queues the indicator update behind the current UI work, so the scroll
            // viewers report their laid-out extent and viewport rather than zero sizes.
            Dispatcher.UIThread.Post(UpdateCardScrollIndicators);
            await RefreshCloudIntegrationPanelAsync();
        };
        SizeChanged += (_, _) => UpdateGovernanceCardHeights();
        OrganizationDetailsScroll.ScrollChanged += (_, _) => UpdateCardScrollIndicators();
        OrganizationDetailsScroll.SizeChanged += (_, _) => UpdateCardScrollIndicators();
        DiagnosticsScroll.ScrollChanged += (_, _) => UpdateCardScrollIndicators();
        DiagnosticsScroll.SizeChanged += (_, _) => UpdateCardScrollIndicators();
    }

    private void UpdateGovernanceCardHeights()
    {
        // Cards fill the page height minus 105 but never drop below 420: a height of 800 gives
        // 695, while 400 gives 295, which is raised to 420.
        var height = Math.Max(420, Bounds.Height - 105);
        if (GenericIdsGovernanceCard is not null)
        {
            GenericIdsGovernanceCard.MinHeight = height;
        }
        if (FreelancersGovernanceCard is not null)
        {
            FreelancersGovernanceCard.MinHeight = height;
        }
        if (ManagementGroupsGovernanceCard is not null)
        {
            ManagementGroupsGovernanceCard.MinHeight = height;
        }
    }

    private void ConfigureLicenseInquiryDialog()
    {
        if (DataContext is not OrganizationsViewModel viewModel)
        {
            return;
        }

        // The owner window is looked up when the dialog is requested, not when the delegate is
        // assigned. If the view is not hosted in a Window, the request silently shows nothing; the
        // dialog binds to the same view model as the page.
        viewModel.ShowLicenseInquiryDialogAsync = async () =>
        {
            if (TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            var dialog = new LicenseInquiryDialog
            {
                DataContext = viewModel
            };

            await dialog.ShowDialog(owner);
        };
    }

    /// <summary>
    /// Refreshes both card pairs on every scroll or resize of either viewer, which is cheap because
    /// each call only compares three numbers.
    /// </summary>
    private void UpdateCardScrollIndicators()
    {
        UpdateCardScrollIndicators(
            OrganizationDetailsScroll,
            OrganizationDetailsUpIndicator,
            OrganizationDetailsDownIndicator);
        UpdateCardScrollIndicators(
            DiagnosticsScroll,
            DiagnosticsUpIndicator,
            DiagnosticsDownIndicator);
    }

    /// <summary>
    /// A one-pixel tolerance stops rounding noise from showing arrows. With extent 600 and viewport
    /// 400, offset 0 shows only the down arrow (0+400 &lt; 599). Offset 200 shows only the up
    /// arrow, because 600 &lt; 599 fails.
    /// </summary>
    private static void UpdateCardScrollIndicators(
        ScrollViewer scroll,
        Control upIndicator,
        Control downIndicator)
    {
        var offset = scroll.Offset.Y;
        var viewport = scroll.Viewport.Height;
        var extent = scroll.Extent.Height;
        var hasOverflow = extent > viewport + 1;
        upIndicator.IsVisible = hasOverflow && offset > 1;
        downIndicator.IsVisible = hasOverflow && offset + viewport < extent - 1;
    }

    /// <summary>
    /// The column chooser is anchored to the clicked control and edits the grid whose preferences
    /// were applied on load.
    /// </summary>
    private void GenericIdColumns_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control button)
        {
            ColumnPreferenceService.ShowChooser(button, GenericIdsGrid);
        }
    }

    private void FreelancerColumns_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control button)
        {
            ColumnPreferenceService.ShowChooser(button, FreelancersGrid);
        }
    }

    /// <summary>
    /// Only a string selection is applied; clearing the box leaves SelectedItem null, so nothing is
    /// sent to the view model.
    /// </summary>
    private void GenericIdAccountSuggestion_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is OrganizationsViewModel viewModel &&
            sender is AutoCompleteBox box &&
            box.SelectedItem is string email)
        {
            viewModel.ApplyGenericIdAccountSuggestion(email);
        }
    }

    private void FreelancerAccountSuggestion_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is OrganizationsViewModel viewModel &&
            sender is AutoCompleteBox box &&
            box.SelectedItem is string email)
        {
            viewModel.ApplyFreelancerAccountSuggestion(email);
        }
    }

    private void OrganizationColumns_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control button)
        {
            ColumnPreferenceService.ShowChooser(button, OrganizationsGrid);
        }
    }

    private void OrganizationsGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var org = (DataContext as OrganizationsViewModel)?.SelectedOrganization;
        // With no selection the comparison is false, so the Fix API button is hidden.
        FixApiButton.IsVisible = org?.ConnectorType == WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi;
        // The integration panel refresh is started without awaiting, so the selection change
        // returns immediately.
        _ = RefreshCloudIntegrationPanelAsync();
    }

    /// <summary>
    /// Throws instead of returning so that callers inside a try block show the message in a dialog.
    /// A missing selection and a non-owner user get different exception types.
    /// </summary>
    private OrganizationProfile RequireSelectedOwnerOrganization()
    {
        if (DataContext is not OrganizationsViewModel viewModel || viewModel.SelectedOrganization is not OrganizationProfile organization)
        {
            throw new InvalidOperationException("Select an organization first.");
        }

        if (!viewModel.CanAccessOwnerOrganizationSections)
        {
            throw new UnauthorizedAccessException("Only the Owner of this organization can manage this external connection.");
        }

        return organization;
    }

    /// <summary>
    /// The connection text comes from the status passed in; the executor state and up to 50 pending
    /// Google operations are fetched live for the given cloud id.
    /// </summary>
    private async Task RefreshCoreIntegrationHealthAsync(
        Services.Cloud.WorkspaceAuditApiClient client,
        string cloudId,
        Services.Cloud.CloudCoreConnectionStatus status)
    {
        CoreIntegrationConnectionValue.Text = status.Connected ? "Connected" : "Disconnected";
        try
        {
            var executor = await client.GetManagementGroupGoogleExecutorStatusAsync(cloudId);
            var queue = await client.GetPendingManagementGroupGoogleOperationsAsync(cloudId, 50);
            CoreIntegrationExecutorValue.Text = executor.Available ? "Available" : "Offline";
            CoreIntegrationPendingValue.Text = queue.Count.ToString("N0");
            CoreIntegrationQueueList.ItemsSource = queue;
            // The queue card is shown only when at least one operation is pending.
            CoreIntegrationQueueCard.IsVisible = queue.Count > 0;

            // The heartbeat time is converted to local time and shown in the short general
            // date/time format.
            var heartbeat = executor.LastSeenAt is { } seenAt
                ? $"Last executor contact: {seenAt.LocalDateTime:g}."
                : "No executor heartbeat has been recorded.";
            // Picks one of four messages. Available with 0 queued says nothing is waiting. Offline
            // with 0 queued notes the executor is offline. Available with 3 queued says "3 Google
            // operations are waiting". Offline with 1 queued uses the singular "is" and says no
            // executor is available.
            CoreIntegrationHealthMessage.Text = executor.Available || queue.Count == 0
                ? queue.Count == 0
                    ? executor.Available
                        ? $"Core is connected, the executor is available, and no Google work is queued. {heartbeat}"
                        : $"Core is connected and no Google work is queued. The desktop executor is offline. {heartbeat}"
                    : $"Core is connected and the executor is available. {queue.Count:N0} Google operation{(queue.Count == 1 ? " is" : "s are")} waiting. {heartbeat}"
                : $"Core is connected, but {queue.Count:N0} Google operation{(queue.Count == 1 ? " is" : "s are")} waiting and no authorized desktop executor is available. {heartbeat}";
        }
        catch (Exception ex)
        {
            // On failure the connection text set before the try is kept; the other fields show
            // placeholders, and the queue card is hidden rather than its list cleared.
            CoreIntegrationExecutorValue.Text = "Unknown";
            CoreIntegrationPendingValue.Text = "—";
            CoreIntegrationQueueCard.IsVisible = false;
            CoreIntegrationHealthMessage.Text = $"Core is connected, but live executor/queue health could not be loaded: {ex.Message}";
        }
    }

    private async void RefreshCoreIntegrationHealth_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        await RefreshCloudIntegrationPanelAsync();

    /// <summary>
    /// The steps are: check owner access, resolve the cloud organization id, request a preview for
    /// the typed code (null text becomes empty), then fill and show the confirmation panel. Any
    /// exception, including the guard exceptions, goes to a dialog and leaves both panels as they
    /// were.
    /// </summary>
    private async void ReviewCorePairing_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            var organization = RequireSelectedOwnerOrganization();
            var cloudId = OrganizationContextService.Instance.ResolveCloudOrganizationId(organization)
                          ?? throw new InvalidOperationException("Select a cloud-backed WAT organization.");
            _corePairingPreview = await OrganizationContextService.Instance.CreateAuthorizedCloudClient()
                .PreviewCorePairingAsync(cloudId, CorePairingCodeTextBox.Text ?? string.Empty);
            CorePairingTitleText.Text =
                $"Connect {organization.DisplayName} in WAT to {_corePairingPreview.CoreOrganizationName} in Core?";
            CorePairingRequesterText.Text =
                $"Request initiated by {_corePairingPreview.RequestedBy} · {_corePairingPreview.CorePrimaryDomain}";
            CorePairingScopeText.Text = _corePairingPreview.ScopeNotice;
            // Each permission is prefixed with a bullet for display as a plain list.
            CorePairingPermissionsList.ItemsSource = _corePairingPreview.Permissions
                .Select(value => $"• {value}").ToArray();
            CorePairingConfirmationPanel.IsVisible = true;
            // The entry panel is hidden only after every confirmation field is filled, so a
            // partial failure never swaps panels.
            CorePairingEntryPanel.IsVisible = false;
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("External connection", ex.Message);
        }
    }

    private void CancelCorePairing_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Dropping the preview returns the pairing section to its entry state.
        _corePairingPreview = null;
        CorePairingConfirmationPanel.IsVisible = false;
        CorePairingEntryPanel.IsVisible = true;
    }

    private async void FixApi_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Repeats the Google API connector check, so the help dialog opens only for such an
        // organization and only when a Window owner exists.
        if (TopLevel.GetTopLevel(this) is not Window owner ||
            (DataContext as OrganizationsViewModel)?.SelectedOrganization is not { ConnectorType: WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi } organization)
        {
            return;
        }

        var dialog = new GoogleApiSetupHelpDialog(organization);

        await dialog.ShowDialog(owner);
    }

    private static void ConfigureManagedPathTextBox(TextBox textBox, string? storedPath, string normalWatermark)
    {
        // A managed path is not shown; the box is left empty with an explanatory watermark, so
        // empty text at save time means no replacement was typed.
        if (ManagedResourcePathService.IsManagedPath(storedPath))
        {
            textBox.Text = string.Empty;
            textBox.Watermark = "Imported deployment file — browse or paste a path to replace";
            return;
        }

        textBox.Text = storedPath?.Trim() ?? string.Empty;
        textBox.Watermark = normalWatermark;
    }

    /// <summary>
    /// Returns whether saving may continue and which path to store. Text equal to the watermark
    /// wording keeps the original, and any other text is stored trimmed. Empty text on an unmanaged
    /// path stores an empty string, while empty text on a managed path asks the user.
    /// </summary>
    private static async Task<(bool Proceed, string? Path)> ResolveImportedPathForSaveAsync(
        TextBox textBox,
        string? originalPath,
        string fieldName)
    {
        var enteredPath = textBox.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(enteredPath))
        {
            if (string.Equals(
                enteredPath,
                "Imported deployment file — browse or paste a path to replace",
                StringComparison.Ordinal))
            {
                return (true, originalPath);
            }

            return (true, enteredPath);
        }

        if (!ManagedResourcePathService.IsManagedPath(originalPath))
        {
            return (true, string.Empty);
        }

        var choice = await DialogService.ShowChoiceAsync(
            "Imported deployment file",
            $"{fieldName} is using a hidden imported deployment file. No replacement path is currently entered. What would you like to do?",
            new[] { "Restore Imported File", "Leave Blank", "Cancel" });

        // Restore keeps the hidden file and Leave Blank clears it. Cancel, or any other answer
        // including a dismissed dialog, stops the save and reports the original path.
        return choice switch
        {
            "Restore Imported File" => (true, originalPath),
            "Leave Blank" => (true, string.Empty),
            _ => (false, originalPath)
        };
    }

    private async void OnRepairSelectedOrganizationProvisioningClick(object? sender, RoutedEventArgs e)
    {
        // Quietly does nothing unless a selected organization exists, the repair option is visible
        // and a Window can own the dialog.
        if (DataContext is not OrganizationsViewModel viewModel
            || viewModel.SelectedOrganization is not { } organization
            || !viewModel.IsRepairProvisioningVisible
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text =
                $"This checks the cloud encryption resources used by {organization.Name} " +
                "for secure audit storage.\n\n" +
                "Workspace Admin Tools will:\n" +
                "• verify that this organization's dedicated KMS encryption key exists;\n" +
                "• create the key if it is missing;\n" +
                "• verify that the Workspace Admin Tools Audit API has the required key permission;\n" +
                "• repair that permission if it is missing.\n\n" +
                "This does not modify Workspace users, GAM configuration, Google API credentials, " +
                "notification settings, or other organization configuration.\n\n" +
                "Use this when audit history or audit exports fail with encryption, KMS, key, or provisioning errors, " +
                "or when organization creation completed but cloud audit setup did not.\n\n" +
                "It is safe to run again if provisioning is already correct.",
        };
        var repairButton = new Button
        {
            Content = "Repair Provisioning",
            Padding = new Thickness(14, 8),
        };
        var cancelButton = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(14, 8),
        };
        // Starts empty and is filled only by the repair handler with progress, the result or the
        // error.
        var status = new TextBlock
        {
            Foreground = Brush.Parse("#667085"),
            TextWrapping = TextWrapping.Wrap,
        };
        // The window has a fixed size, so the content below is wrapped in a ScrollViewer to keep
        // long status text reachable.
        var dialog = new Window
        {
            Title = "Repair Organization Provisioning",
            Width = 620,
            Height = 520,
            MinWidth = 520,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        cancelButton.Click += (_, _) => dialog.Close();
        repairButton.Click += async (_, _) =>
        {
            // Both buttons are disabled during the call so the repair cannot be started twice or
            // the dialog closed from its own button mid-run.
            repairButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            status.Text = "Verifying cloud audit-encryption provisioning...";

            try
            {
                OrganizationProvisioningRepairResult result =
                    await viewModel.RepairSelectedOrganizationProvisioningAsync();
                var keyResult = result.KeyCreated ? "Created" : "Already exists";
                var iamResult = result.IamBindingAdded ? "Added" : "Already configured";
                // If either the key or the permission was created, the summary reads as a repair;
                // if neither changed, it reads as a verification with no changes.
                status.Text = result.KeyCreated || result.IamBindingAdded
                    ? $"Provisioning repaired.\n\n" +
                        $"KMS key: {keyResult}\n" +
                        $"Audit API permission: {iamResult}\n" +
                        "Encryption: Verified"
                    : $"Provisioning verified. No changes were required.\n\n" +
                        $"KMS key: {keyResult}\n" +
                        $"Audit API permission: {iamResult}\n" +
                        "Encryption: Verified";
            }
            catch (Exception exception)
            {
                status.Text =
                    $"Provisioning repair failed. Workspace Admin Tools could not verify or repair the cloud " +
                    $"audit-encryption resources for {organization.Name}. No local organization, GAM, user, " +
                    $"or notification settings were changed.\n\n{exception.Message}";
            }
            finally
            {
                // Re-enabled in every outcome so the user can retry after a failure or close the
                // dialog.
                repairButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Repair Organization Provisioning",
                        FontSize = 21,
                        FontWeight = FontWeight.SemiBold,
                    },
                    message,
                    status,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancelButton, repairButton },
                    },
                },
            },
        };

        // The modal is awaited but its outcome is only shown in the dialog; nothing is returned to
        // the page.
        await dialog.ShowDialog(owner);
    }
}

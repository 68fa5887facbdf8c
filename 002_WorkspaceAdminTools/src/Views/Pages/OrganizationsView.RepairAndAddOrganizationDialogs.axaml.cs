/*
 * Builds two modal Avalonia dialogs for the organizations page entirely in code, each owned by the
 * page's top-level window. The repair flow confirms with the user, then awaits the view model's
 * provisioning repair and writes a summary of the key and permission outcome, or the failure text,
 * into the same open window. The add-organization flow collects the name, domain, connector,
 * credential files and GAM settings, and its save handler sorts each attempt into correction,
 * recovery, success, an overridable verification failure or a plain error. Dialog state lives in
 * local variables captured by the button lambdas, so it persists across clicks only while that
 * window is open; the organization list is refreshed only after the add dialog closes with a true
 * result.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Net.Http;
using System.Runtime.InteropServices;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Gam;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Click handler for the repair action. The repair does not start here: the handler only shows
    /// a confirmation window, and the work runs when the Repair button inside that window is
    /// pressed.
    /// </summary>
    private async void OnRepairSelectedOrganizationProvisioningClick(object? sender, RoutedEventArgs e)
    {
        // All four conditions must hold: the data context is an OrganizationsViewModel, an
        // organization is selected, the repair action is visible, and the control's top level is a
        // Window that can own the dialog. If any one fails, the handler returns without showing
        // anything.
        if (DataContext is not OrganizationsViewModel viewModel
            || viewModel.SelectedOrganization is not { } organization
            || !viewModel.IsRepairProvisioningVisible
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // The organization name is read once, when the window is built, so the message keeps that
        // name for as long as the window is open.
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
        // Starts empty and is the only place where progress, the success summary or the failure
        // text appears; the dialog never closes on its own after a repair.
        var status = new TextBlock
        {
            Foreground = Brush.Parse("#667085"),
            TextWrapping = TextWrapping.Wrap,
        };
        // The window cannot be resized, so the content below is wrapped in a ScrollViewer to keep
        // longer status text reachable within the fixed 620 by 520 size.
        var dialog = new Window
        {
            Title = "Repair Organization Provisioning",
            Width = 620,
            Height = 520,
            MinWidth = 520,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // Closes the window without a result; the awaited ShowDialog at the end of this handler
        // then completes and nothing else happens.
        cancelButton.Click += (_, _) => dialog.Close();
        // Both buttons are disabled before the await, so a second click cannot start a second
        // repair and Cancel cannot close the window while the repair is still running.
        repairButton.Click += async (_, _) =>
        {
            repairButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            status.Text = "Verifying cloud audit-encryption provisioning...";

            try
            {
                // The call takes no argument, so the view model chooses which organization to
                // repair; the organization captured above is used only in the displayed text.
                OrganizationProvisioningRepairResult result =
                    await viewModel.RepairSelectedOrganizationProvisioningAsync();
                // For example, KeyCreated false and IamBindingAdded true give "Provisioning
                // repaired." with "KMS key: Already exists" and "Audit API permission: Added".
                // When both are false, the text reads "No changes were required".
                var keyResult = result.KeyCreated ? "Created" : "Already exists";
                var iamResult = result.IamBindingAdded ? "Added" : "Already configured";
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
                // Any exception ends up here. Its message is appended after a fixed explanation
                // that names the organization, and the window stays open so the user can read the
                // error or press Repair again.
                status.Text =
                    $"Provisioning repair failed. Workspace Admin Tools could not verify or repair the cloud " +
                    $"audit-encryption resources for {organization.Name}. No local organization, GAM, user, " +
                    $"or notification settings were changed.\n\n{exception.Message}";
            }
            finally
            {
                // Runs after both success and failure, so Repair can be pressed again and Cancel
                // becomes the way to leave the window.
                repairButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        // Stacks the heading, the explanation, the status line and a right-aligned button row,
        // with Cancel on the left and Repair on the right.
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

        // Awaited so the handler does not finish until the window closes; no dialog result is read
        // because the outcome was already shown inside the window.
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Builds and shows the add-organization window. The four initial values prefill the name,
    /// domain, administrator email and GAM executable; every other field starts blank.
    /// </summary>
    private async Task ShowOrganizationDialogAsync(
        Window owner,
        string initialName,
        string initialDomain,
        string initialAdministratorEmail,
        string initialGamExecutablePath)
    {
        // The connector options are read once when the dialog opens. The combo box selects the
        // first option, or uses -1, meaning no selection, when the list is empty.
        var connectorOptions = _connectorManager.GetConnectorOptions();

        var nameTextBox = new TextBox
        {
            PlaceholderText = "Organization name"
        };

        var domainTextBox = new TextBox
        {
            PlaceholderText = "example.com"
        };

        // The null-coalescing keeps Text a non-null string even if a caller passes null despite
        // the non-nullable parameter types.
        nameTextBox.Text = initialName ?? string.Empty;
        domainTextBox.Text = initialDomain ?? string.Empty;

        var connectorComboBox = new ComboBox
        {
            ItemsSource = connectorOptions,
            SelectedIndex = connectorOptions.Count > 0 ? 0 : -1,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Although its name mentions directory credentials, this box appears further down under
        // the "Advanced / Legacy" heading as "Legacy OAuth client JSON".
        var directoryCredentialsPathTextBox = new TextBox
        {
            PlaceholderText = "/path/to/oauth-credentials.json"
        };

        var directoryCredentialsBrowseButton = new Button
        {
            Content = "Browse",
            MinWidth = 90
        };

        var primaryServiceAccountTextBox = new TextBox
        {
            PlaceholderText = "/path/to/primary-service-account.json"
        };
        // Prefilled from initialAdministratorEmail, and the user can still edit it.
        var apiAdministratorEmailTextBox = new TextBox
        {
            PlaceholderText = "admin@example.com",
            Text = initialAdministratorEmail ?? string.Empty,
        };
        var gmailServiceAccountTextBox = new TextBox
        {
            PlaceholderText = "Optional Gmail service-account override",
        };
        var directoryServiceAccountTextBox = new TextBox
        {
            PlaceholderText = "Optional Directory service-account override",
        };
        var driveServiceAccountTextBox = new TextBox
        {
            PlaceholderText = "Optional Drive service-account override",
        };
        var reportsServiceAccountTextBox = new TextBox
        {
            PlaceholderText = "Optional Reports service-account override",
        };
        var primaryServiceAccountBrowseButton = new Button { Content = "Browse", MinWidth = 90 };
        var gmailServiceAccountBrowseButton = new Button { Content = "Browse", MinWidth = 90 };
        var directoryServiceAccountBrowseButton = new Button { Content = "Browse", MinWidth = 90 };
        var driveServiceAccountBrowseButton = new Button { Content = "Browse", MinWidth = 90 };
        var reportsServiceAccountBrowseButton = new Button { Content = "Browse", MinWidth = 90 };
        var calendarServiceAccountTextBox = new TextBox
        {
            PlaceholderText = "Optional Calendar service-account override",
        };
        var calendarServiceAccountBrowseButton = new Button { Content = "Browse", MinWidth = 90 };

        var gamExecutableTextBox = new TextBox
        {
            PlaceholderText = "/path/to/gam",
        };
        gamExecutableTextBox.Text = initialGamExecutablePath ?? string.Empty;

        var gamExecutableBrowseButton = new Button
        {
            Content = "Browse",
            MinWidth = 90,
        };

        var gamConfigurationFolderTextBox = new TextBox
        {
            PlaceholderText = "/path/to/gam/configuration",
        };
        // The folder starts blank and is filled only by directory detection from the executable
        // path or by the folder picker.
        gamConfigurationFolderTextBox.Text = string.Empty;

        var gamConfigurationFolderBrowseButton = new Button
        {
            Content = "Browse",
            MinWidth = 90,
        };

        // Bound as the section combo box's ItemsSource, so clearing or reloading this collection
        // updates the list in place. The startup detection below and both GAM browse handlers
        // share this one instance.
        var gamSections = new System.Collections.ObjectModel.ObservableCollection<string>();

        var gamSectionComboBox = new ComboBox
        {
            ItemsSource = gamSections,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Clearing the collection and nulling the selection is the reset pair used wherever the
        // section list must be emptied; here it runs on a collection that is still empty.
        gamSections.Clear();
        gamSectionComboBox.SelectedItem = null;

        // When an initial executable path is given, the configuration directory is detected once
        // at open. A non-blank result fills the folder box and loads its sections; otherwise the
        // folder and the section list stay empty.
        if (!string.IsNullOrWhiteSpace(initialGamExecutablePath))
        {
            var configurationDirectory =
                DetectGamConfigurationDirectory(initialGamExecutablePath);

            if (!string.IsNullOrWhiteSpace(configurationDirectory))
            {
                gamConfigurationFolderTextBox.Text = configurationDirectory;
                LoadGamSections(configurationDirectory, gamSections, gamSectionComboBox);
            }
        }

        // The connector panel always contains both the credential panel and the GAM panel. Which
        // one applies to the selected connector is adjusted by UpdateConnectorFieldVisuals below.
        var connectorFieldsPanel = new StackPanel { Spacing = 10 };
        var credentialOptionsPanel = new StackPanel { Spacing = 10 };
        // The credential panel lists the primary service account and administrator email first,
        // then the five per-service overrides, then the legacy OAuth file. The
        // CreateSectionHeading calls add the group titles between them.
        credentialOptionsPanel.Children.Add(CreateSectionHeading(
            "Primary API configuration",
            "Use one domain-wide-delegated service account for normal Workspace administration. " +
            "The Administrator email defaults to the signed-in Google account but remains editable."));
        credentialOptionsPanel.Children.Add(CreatePathField(
            "Primary service-account JSON",
            primaryServiceAccountTextBox,
            primaryServiceAccountBrowseButton));
        credentialOptionsPanel.Children.Add(CreateField(
            "Administrator email used for API impersonation",
            apiAdministratorEmailTextBox));
        credentialOptionsPanel.Children.Add(CreateSectionHeading(
            "Optional Overrides",
            "Normally leave these blank. Use an override only when a specific Workspace service " +
            "uses a different service account from the primary service account."));
        credentialOptionsPanel.Children.AddRange(
        [
            CreatePathField("Directory service-account JSON", directoryServiceAccountTextBox, directoryServiceAccountBrowseButton),
            CreatePathField("Gmail service-account JSON", gmailServiceAccountTextBox, gmailServiceAccountBrowseButton),
            CreatePathField("Calendar service-account JSON", calendarServiceAccountTextBox, calendarServiceAccountBrowseButton),
            CreatePathField("Drive service-account JSON", driveServiceAccountTextBox, driveServiceAccountBrowseButton),
            CreatePathField("Reports service-account JSON", reportsServiceAccountTextBox, reportsServiceAccountBrowseButton),
        ]);
        credentialOptionsPanel.Children.Add(CreateSectionHeading(
            "Advanced / Legacy",
            "Legacy OAuth client credentials are retained only for older workflows that specifically require " +
            "installed-application OAuth. Most organizations should leave this blank."));
        credentialOptionsPanel.Children.Add(CreatePathField(
            "Legacy OAuth client JSON",
            directoryCredentialsPathTextBox,
            directoryCredentialsBrowseButton));
        // This is the same panel instance under a second name, not a copy; the panel passed to the
        // visual updates is exactly the one filled above.
        var googleFieldsPanel = credentialOptionsPanel;

        var gamFieldsPanel = new StackPanel { Spacing = 10 };
        gamFieldsPanel.Children.Add(CreateSectionHeading(
            "GAM connection",
            "Use the local GAM executable and its organization-specific configuration."));
        gamFieldsPanel.Children.AddRange(
        [
            CreatePathField("GAM executable", gamExecutableTextBox, gamExecutableBrowseButton),
            CreatePathField("GAM configuration folder", gamConfigurationFolderTextBox, gamConfigurationFolderBrowseButton),
            CreateField("GAM section", gamSectionComboBox),
        ]);

        connectorFieldsPanel.Children.Add(googleFieldsPanel);
        connectorFieldsPanel.Children.Add(gamFieldsPanel);

        // The handler is subscribed and then also called once directly, so the initially selected
        // connector is applied before the window first appears.
        connectorComboBox.SelectionChanged += (_, _) => UpdateConnectorFieldVisuals(connectorComboBox, googleFieldsPanel, gamFieldsPanel);
        UpdateConnectorFieldVisuals(connectorComboBox, googleFieldsPanel, gamFieldsPanel);

        // Each JSON browse handler opens a file picker filtered to *.json and writes the chosen
        // path into its own text box. A cancelled or blank pick leaves the box unchanged.
        directoryCredentialsBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync("Select OAuth credentials JSON", new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                directoryCredentialsPathTextBox.Text = credentialsPath;
        };

        primaryServiceAccountBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync(
                "Select primary service-account JSON",
                new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                primaryServiceAccountTextBox.Text = credentialsPath;
        };

        gmailServiceAccountBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync(
                "Select Gmail service-account JSON",
                new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                gmailServiceAccountTextBox.Text = credentialsPath;
        };

        directoryServiceAccountBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync(
                "Select Directory service-account JSON",
                new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                directoryServiceAccountTextBox.Text = credentialsPath;
        };

        driveServiceAccountBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync(
                "Select Drive service-account JSON",
                new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                driveServiceAccountTextBox.Text = credentialsPath;
        };

        reportsServiceAccountBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync(
                "Select Reports service-account JSON",
                new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                reportsServiceAccountTextBox.Text = credentialsPath;
        };

        calendarServiceAccountBrowseButton.Click += async (_, _) =>
        {
            var credentialsPath = await PickFilePathAsync(
                "Select Calendar service-account JSON",
                new FilePickerFileType("JSON") { Patterns = ["*.json"] });
            if (!string.IsNullOrWhiteSpace(credentialsPath))
                calendarServiceAccountTextBox.Text = credentialsPath;
        };

        // The "*" pattern accepts any file name, so executables without an extension can be
        // chosen.
        gamExecutableBrowseButton.Click += async (_, _) =>
        {
            var executablePath = await PickFilePathAsync(
                "Select GAM executable",
                new FilePickerFileType("Executable") { Patterns = ["*"] });

            // A picked executable replaces the path, then the configuration directory is detected
            // from it. If detection finds one, the folder box is overwritten and its sections are
            // loaded. If not, only the section list is cleared, and the folder box keeps whatever
            // it held before.
            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                gamExecutableTextBox.Text = executablePath;

                var detectedConfigurationDirectory =
                    DetectGamConfigurationDirectory(executablePath);

                if (!string.IsNullOrWhiteSpace(detectedConfigurationDirectory))
                {
                    gamConfigurationFolderTextBox.Text = detectedConfigurationDirectory;
                    LoadGamSections(detectedConfigurationDirectory, gamSections, gamSectionComboBox);
                }
                else
                {
                    gamSections.Clear();
                    gamSectionComboBox.SelectedItem = null;
                }

                return;
            }

            // Unlike the JSON handlers, cancelling this picker still clears the section list,
            // although the executable and folder boxes keep their text.
            gamSections.Clear();
            gamSectionComboBox.SelectedItem = null;
        };

        // A chosen folder replaces the folder text and reloads its sections. A cancelled pick
        // clears the section list but leaves the folder text as it was.
        gamConfigurationFolderBrowseButton.Click += async (_, _) =>
        {
            var folderPath = await PickFolderPathAsync("Select GAM configuration folder");

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                gamConfigurationFolderTextBox.Text = folderPath;
                LoadGamSections(folderPath, gamSections, gamSectionComboBox);
            }
            else
            {
                gamSections.Clear();
                gamSectionComboBox.SelectedItem = null;
            }
        };

        var researchOnlyTextBlock = new TextBlock
        {
            Text = "Add New Org works only for an organization that is not yet registered in Workspace Admin Tools, or an existing organization your signed-in Google account is already authorized to access.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#475467")
        };

        // Selectable so the user can copy an error message; it stays hidden until the first failed
        // save attempt fills it.
        var errorTextBlock = new SelectableTextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90
        };

        // Labelled "Add New Org" at first. The failure paths later relabel it "Retry" or "Save
        // Organization" and change its background.
        var saveButton = new Button
        {
            Content = "Add New Org",
            MinWidth = 140,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White
        };

        var dialog = new Window
        {
            Title = "Add New Org",
            Width = 620,
            Height = 600,
            MinWidth = 560,
            MinHeight = 560,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // These values are shared between separate clicks of the save button. The "Use anyway"
        // catch sets the override flag and profile, a later click reads them, and the general
        // catch clears them.
        var verificationOverrideAvailable = false;
        OrganizationProfile? verificationOverrideOrganization = null;
        var recoveryRequired = false;

        cancelButton.Click += (_, _) => dialog.Close();

        var organizationSaved = false;
        OrganizationProfile? savedOrganization = null;

        // Runs synchronously on each click. Inside the try, the order is: accept a captured
        // override profile, update the connector defaults, build the result, then check for
        // correction, recovery and success in that order. Exceptions are split into the
        // overridable verification case and everything else.
        saveButton.Click += (_, _) =>
        {
            try
            {
                // After an overridable verification failure, Retry accepts the profile captured
                // for the override instead of running the same verification again.
                if (verificationOverrideAvailable && verificationOverrideOrganization is not null)
                {
                    organizationSaved = true;
                    savedOrganization = verificationOverrideOrganization;
                    dialog.Close(true);
                    return;
                }
                // Runs before the result is built, receiving the connector selection and the GAM
                // controls, so any defaults it applies are already in place when
                // CreateOrganizationFromDialog reads the boxes.
                UpdateConnectorDefaults(
                    connectorComboBox,
                    directoryCredentialsPathTextBox,
                    gamExecutableTextBox,
                    gamConfigurationFolderTextBox,
                    gamSections,
                    gamSectionComboBox);

                // Reads every input control and returns a result whose flags are checked below. It
                // may also throw, and the catch blocks handle that outcome.
                var creationResult = CreateOrganizationFromDialog(
                    nameTextBox,
                    domainTextBox,
                    connectorComboBox,
                    directoryCredentialsPathTextBox,
                    primaryServiceAccountTextBox,
                    apiAdministratorEmailTextBox,
                    gmailServiceAccountTextBox,
                    directoryServiceAccountTextBox,
                    driveServiceAccountTextBox,
                    reportsServiceAccountTextBox,
                    calendarServiceAccountTextBox,
                    gamExecutableTextBox,
                    gamConfigurationFolderTextBox,
                    gamSectionComboBox);

                // A correction keeps the dialog open and shows the supplied message, or a generic
                // one when none is given. The override state and button label are left unchanged.
                if (creationResult.RequiresCorrection)
                {
                    errorTextBlock.Text =
                        creationResult.CorrectionMessage ??
                        "Please correct the highlighted fields and try again.";
                    errorTextBlock.IsVisible = true;
                    return;
                }

                // All fields, the connector and section controls, the error block, the save button
                // and the result's SourceOrganization go to ApplyRecoveryState, and the dialog
                // stays open.
                if (creationResult.RecoveryRequired)
                {
                    ApplyRecoveryState(
                        nameTextBox,
                        domainTextBox,
                        directoryCredentialsPathTextBox,
                        primaryServiceAccountTextBox,
                        apiAdministratorEmailTextBox,
                        gmailServiceAccountTextBox,
                        directoryServiceAccountTextBox,
                        driveServiceAccountTextBox,
                        reportsServiceAccountTextBox,
                        calendarServiceAccountTextBox,
                        gamExecutableTextBox,
                        gamConfigurationFolderTextBox,
                        connectorComboBox,
                        gamSections,
                        gamSectionComboBox,
                        errorTextBlock,
                        saveButton,
                        creationResult.SourceOrganization);
                    return;
                }

                // If neither flag is set but no organization came back, the thrown exception is
                // caught by the general catch below and shown as ordinary error text.
                var organization = creationResult.Organization
                    ?? throw new InvalidOperationException(
                        "Organization creation did not reach a verified result.");

                // Closing with true makes the awaited ShowDialog<bool> at the end return true,
                // which is the only path to the refresh.
                organizationSaved = true;
                savedOrganization = organization;
                dialog.Close(true);
                return;
            }
            catch (OperationCanceledException exception) when (exception.Message.Contains("Use anyway", StringComparison.OrdinalIgnoreCase))
            {
                // Only an OperationCanceledException whose message contains "Use anyway", compared
                // case-insensitively, reaches this block. Its message is shown with a separate
                // marker line appended after a blank line.
                errorTextBlock.Text =
                    exception.Message + Environment.NewLine + Environment.NewLine + "VERIFICATION-OVERRIDE-AVAILABLE";

                // An override profile is built only when both the GAM executable and configuration
                // folder boxes are non-blank. It comes from a second CreateOrganizationFromDialog
                // call on the same controls, and only its Organization is kept; its other flags
                // are not checked.
                if (!string.IsNullOrWhiteSpace(gamExecutableTextBox.Text) && !string.IsNullOrWhiteSpace(gamConfigurationFolderTextBox.Text))
                {
                    try
                    {
                        verificationOverrideOrganization = CreateOrganizationFromDialog(
                            nameTextBox,
                            domainTextBox,
                            connectorComboBox,
                            directoryCredentialsPathTextBox,
                            primaryServiceAccountTextBox,
                            apiAdministratorEmailTextBox,
                            gmailServiceAccountTextBox,
                            directoryServiceAccountTextBox,
                            driveServiceAccountTextBox,
                            reportsServiceAccountTextBox,
                            calendarServiceAccountTextBox,
                            gamExecutableTextBox,
                            gamConfigurationFolderTextBox,
                            gamSectionComboBox).Organization;
                        // A null Organization or an exception from the second call turns the
                        // override off, so the next click runs the full creation path again.
                        verificationOverrideAvailable = verificationOverrideOrganization is not null;
                    }
                    catch
                    {
                        verificationOverrideAvailable = false;
                        verificationOverrideOrganization = null;
                    }
                }
                else
                {
                    verificationOverrideAvailable = false;
                    verificationOverrideOrganization = null;
                }

                // The button becomes "Retry" whether or not an override profile was captured.
                // Without one, Retry behaves exactly like the original save.
                errorTextBlock.IsVisible = true;
                saveButton.Content = "Retry";
                saveButton.Background = Brush.Parse("#B54708");
                return;
            }
            catch (Exception exception)
            {
                // Any other failure shows its message and clears the override state, so a later
                // click cannot accept a profile captured before this error. The button is
                // relabelled "Save Organization" with the same background it had at creation.
                errorTextBlock.Text = exception.Message;
                errorTextBlock.IsVisible = true;
                verificationOverrideAvailable = false;
                verificationOverrideOrganization = null;
                recoveryRequired = false;
                saveButton.Content = "Save Organization";
                saveButton.Background = Brush.Parse("#1565C0");
            }
        };

        // Lays out the title, description, note, the name, domain and connector fields, the
        // connector panel, the error block and the right-aligned Cancel and save buttons inside a
        // padded, scrollable border.
        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(28),
                Child = new StackPanel
                {
                    Spacing = 18,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Add New Org",
                            FontSize = 22,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = "Create an organization profile and choose how WorkspaceAdminTools connects to it.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        researchOnlyTextBlock,
                        CreateField("Organization name", nameTextBox),
                        CreateField("Primary domain", domainTextBox),
                        CreateField("Connector", connectorComboBox),
                        connectorFieldsPanel,
                        errorTextBlock,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children =
                            {
                                cancelButton,
                                saveButton
                            }
                        }
                    }
                }
            }
        };

        // ShowDialog<bool> returns true only through Close(true) in the save handler; Cancel
        // closes with no result, which gives false. The data context is checked again after the
        // dialog closes, before it is used.
        if (!await dialog.ShowDialog<bool>(owner) || DataContext is not OrganizationsViewModel viewModel)
            return;

        // Reloads the organization list after a successful add so the new organization appears on
        // the page.
        await viewModel.RefreshAsync();
    }
}

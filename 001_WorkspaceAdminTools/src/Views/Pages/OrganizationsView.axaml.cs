using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;
using System.Collections.ObjectModel;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Shows the add dialog and returns only after it closes. The outcome is not returned: a saved
    /// organization reaches the page solely through the view model call made inside the Save
    /// handler, and the handlers coordinate through the local variables declared below.
    /// </summary>
    private async Task ShowAddOrganizationDialogAsync(Window owner)
    {
        // No predicate is passed, so nothing is selected at first. Both connector panels start
        // hidden, and Save reports "Select a connector type." until a choice is made.
        var connectorComboBox = CreateConnectorSelector();
        var credentialsPathTextBox = CreateCredentialPathTextBox();
        // Holds the API administrator email. It is the only Google input without a Browse row, so
        // the fields panel shows the box itself.
        var apiAdministratorEmailTextBox = CreateManagementTerminalTextBox();
        var primaryServiceAccountTextBox = CreateCredentialPathTextBox();
        var directoryServiceAccountTextBox = CreateCredentialPathTextBox();
        var gmailServiceAccountTextBox = CreateCredentialPathTextBox();
        var driveServiceAccountTextBox = CreateCredentialPathTextBox();
        var reportsServiceAccountTextBox = CreateCredentialPathTextBox();
        var calendarServiceAccountTextBox = CreateCredentialPathTextBox();
        var gamExecutableTextBox = CreateCredentialPathTextBox();
        var gamConfigurationFolderTextBox = CreateCredentialPathTextBox();
        // This collection is the section combo box's ItemsSource. The browse handlers clear and
        // refill this same instance through LoadGamSections, so the list changes in place without
        // building a new combo box.
        var gamSections = new ObservableCollection<string>();
        var gamSectionComboBox = CreateGamSectionComboBox(gamSections);
        // These two locals form the pending Configure Anyway state. They are set only when a
        // connector test fails, and they make the next Save click take the override path instead
        // of building a fresh candidate.
        var verificationOverrideAvailable = false;
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile? verificationOverrideOrganization = null;
        // The panel starts hidden and empty. Its rows are added when it joins the window, which is
        // after all the Browse rows below have been built.
        var googleFieldsPanel = CreateCredentialFieldsPanel(
            credentialsPathTextBox,
            calendarServiceAccountTextBox,
            primaryServiceAccountTextBox,
            directoryServiceAccountTextBox,
            gmailServiceAccountTextBox,
            driveServiceAccountTextBox,
            reportsServiceAccountTextBox,
            apiAdministratorEmailTextBox,
            isVisible: false);
        var gamFieldsPanel = CreateGamFieldsPanel(
            gamExecutableTextBox,
            gamConfigurationFolderTextBox,
            gamSectionComboBox,
            isVisible: false);
        // The same block shows errors and success messages. Each outcome sets its own Foreground
        // and text before making the block visible.
        var errorTextBlock = new SelectableTextBlock
        {
            Classes = { "organizations-inline-error" },
            IsVisible = false
        };
        var description = new TextBlock
        {
            Classes = { "organizations-modal-description" },
            Text = "Create the organization, choose its connector type, and keep the connector inside WAT where possible. Browse for any credential file shown for the selected connector.",
            TextWrapping = TextWrapping.Wrap
        };

        // Shows the Google panel only for GoogleApi and the GAM panel only for Gam. With no
        // selection, both are hidden, so a connector type with neither value shows no extra
        // fields.
        void UpdateConnectorSpecificControls()
        {
            if (connectorComboBox.SelectedItem is not ConnectorOption option)
            {
                googleFieldsPanel.IsVisible = false;
                gamFieldsPanel.IsVisible = false;
                return;
            }

            googleFieldsPanel.IsVisible = option.ConnectorType == ConnectorType.GoogleApi;
            gamFieldsPanel.IsVisible = option.ConnectorType == ConnectorType.Gam;
        }

        // Hooked after both panels exist, so every selection change, including the first, updates
        // their visibility.
        connectorComboBox.SelectionChanged += (_, __) => UpdateConnectorSpecificControls();

        var credentialsPathBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The picker allows one file, so at most the first item matters. A cancelled picker
        // returns no items, and the box then keeps its text.
        credentialsPathBrowseButton.Click += async (_, __) =>
        {
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select OAuth Credentials JSON",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Google OAuth Credentials")
                    {
                        // Restricts the picker to JSON files for the OAuth credentials.
                        Patterns = ["*.json"]
                    }
                ]
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                // TryGetLocalPath returns null for storage items without a local file system path;
                // the bare file name is used then.
                credentialsPathTextBox.Text = file.TryGetLocalPath() ?? file.Name;
            }
        };

        // The star column lets the path box take the spare width, and the auto column fits the
        // Browse button. The same layout repeats for each path below.
        var credentialsBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        // Only the button needs a column set; the text box keeps the default column 0.
        Grid.SetColumn(credentialsPathBrowseButton, 1);
        credentialsBrowseRow.Children.Add(credentialsPathTextBox);
        credentialsBrowseRow.Children.Add(credentialsPathBrowseButton);

        var calendarBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Every service account row follows this pattern. The shared helper receives the owner
        // window, the box to fill and the picker title, so only the title differs between rows.
        calendarBrowseButton.Click += async (_, __) => await BrowseServiceAccountAsync(owner, calendarServiceAccountTextBox, "Select Calendar Service Account JSON");

        var calendarBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(calendarBrowseButton, 1);
        calendarBrowseRow.Children.Add(calendarServiceAccountTextBox);
        calendarBrowseRow.Children.Add(calendarBrowseButton);

        var primaryBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        primaryBrowseButton.Click += async (_, __) => await BrowseServiceAccountAsync(owner, primaryServiceAccountTextBox, "Select Primary Service Account JSON");

        var primaryBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(primaryBrowseButton, 1);
        primaryBrowseRow.Children.Add(primaryServiceAccountTextBox);
        primaryBrowseRow.Children.Add(primaryBrowseButton);

        var directoryBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        directoryBrowseButton.Click += async (_, __) => await BrowseServiceAccountAsync(owner, directoryServiceAccountTextBox, "Select Directory Service Account JSON");

        var directoryBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(directoryBrowseButton, 1);
        directoryBrowseRow.Children.Add(directoryServiceAccountTextBox);
        directoryBrowseRow.Children.Add(directoryBrowseButton);

        var gmailBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        gmailBrowseButton.Click += async (_, __) => await BrowseServiceAccountAsync(owner, gmailServiceAccountTextBox, "Select Gmail Service Account JSON");

        var gmailBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(gmailBrowseButton, 1);
        gmailBrowseRow.Children.Add(gmailServiceAccountTextBox);
        gmailBrowseRow.Children.Add(gmailBrowseButton);

        var driveBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        driveBrowseButton.Click += async (_, __) => await BrowseServiceAccountAsync(owner, driveServiceAccountTextBox, "Select Drive Service Account JSON");

        var driveBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(driveBrowseButton, 1);
        driveBrowseRow.Children.Add(driveServiceAccountTextBox);
        driveBrowseRow.Children.Add(driveBrowseButton);

        var reportsBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        reportsBrowseButton.Click += async (_, __) => await BrowseServiceAccountAsync(owner, reportsServiceAccountTextBox, "Select Reports Service Account JSON");

        var reportsBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(reportsBrowseButton, 1);
        reportsBrowseRow.Children.Add(reportsServiceAccountTextBox);
        reportsBrowseRow.Children.Add(reportsBrowseButton);

        var gamExecutableBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Picking an executable resets the folder and section before any detection runs. This way
        // a folder or section from an earlier executable cannot stay paired with the new one.
        gamExecutableBrowseButton.Click += async (_, __) =>
        {
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select GAM Executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                gamExecutableTextBox.Text = file.TryGetLocalPath() ?? file.Name;

                // Clearing the shared collection empties the combo box list, and clearing
                // SelectedItem removes any section still shown from before.
                gamConfigurationFolderTextBox.Text = string.Empty;
                gamSections.Clear();
                gamSectionComboBox.SelectedItem = null;

                // Uses the path just written to the box, which may be a bare file name when the
                // item had no local path.
                var detectedFolder =
                    DetectGamConfigurationDirectory(gamExecutableTextBox.Text);

                // A blank or whitespace result counts as not found, and the folder and section
                // stay empty for the admin to browse by hand.
                if (!string.IsNullOrWhiteSpace(detectedFolder))
                {
                    gamConfigurationFolderTextBox.Text = detectedFolder;
                    LoadGamSections(detectedFolder, gamSections, gamSectionComboBox);
                }
                else
                {
                    // Sets the same empty state the reset above already set, so the outcome does
                    // not depend on what detection did.
                    gamConfigurationFolderTextBox.Text = string.Empty;
                    gamSections.Clear();
                    gamSectionComboBox.SelectedItem = null;
                }
            }
        };

        var gamExecutableBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(gamExecutableBrowseButton, 1);
        gamExecutableBrowseRow.Children.Add(gamExecutableTextBox);
        gamExecutableBrowseRow.Children.Add(gamExecutableBrowseButton);

        var gamFolderBrowseButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Browse...",
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Choosing a folder by hand reloads the sections from it but does not clear the list first
        // here; what LoadGamSections does with existing items decides the final list.
        gamFolderBrowseButton.Click += async (_, __) =>
        {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select GAM Configuration Folder",
                AllowMultiple = false
            });

            var folder = folders.FirstOrDefault();
            if (folder is not null)
            {
                // The section list is loaded from the text just assigned, so a name-only fallback
                // is what gets passed on.
                gamConfigurationFolderTextBox.Text = folder.TryGetLocalPath() ?? folder.Name;
                LoadGamSections(gamConfigurationFolderTextBox.Text, gamSections, gamSectionComboBox);
            }
        };

        var gamFolderBrowseRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetColumn(gamFolderBrowseButton, 1);
        gamFolderBrowseRow.Children.Add(gamConfigurationFolderTextBox);
        gamFolderBrowseRow.Children.Add(gamFolderBrowseButton);

        // Only the inner fields panel's visibility is switched by the connector choice, so this
        // titled border stays in the layout whichever connector is picked.
        var googleOuterPanel = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                CreateInlineSection(
                    "Google Connection",
                    googleFieldsPanel)
            }
        };

        var gamOuterPanel = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                CreateInlineSection(
                    "GAM Configuration",
                    gamFieldsPanel)
            }
        };

        // The description, the connector choice with both connector sections, and the message
        // block make up the lower part of the scrollable body.
        var formStack = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                description,
                CreateInlineSection(
                    "Organization Details",
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            CreateField("Connector", connectorComboBox),
                            googleOuterPanel,
                            gamOuterPanel
                        }
                    }),
                errorTextBlock
            }
        };

        // The caption changes between Cancel and Continue Editing. OnCancelClicked uses
        // verificationOverrideAvailable, not this caption, to decide whether to reset or close.
        var cancelButton = new Button
        {
            Classes = { "organizations-modal-secondary" },
            Content = "Cancel"
        };

        // The caption tracks the dialog state: Add New Org at first, Testing connection... during
        // the test, Configure Anyway after a failed test, Done after a save, and Save Organization
        // after an unexpected error.
        var saveButton = new Button
        {
            Classes = { "organizations-modal-primary" },
            Content = "Add New Org"
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children =
            {
                cancelButton,
                saveButton
            }
        };

        var footerPanel = new Border
        {
            Classes = { "organizations-modal-footer" },
            Child = buttonRow
        };

        // The name and domain boxes are declared after formStack but placed above it by mainPanel.
        // Neither has a required value here; any check on them happens inside Validate or the demo
        // domain check.
        var nameTextBox = new TextBox
        {
            Classes = { "organizations-modal-input" },
            Watermark = "Human-Readable Name"
        };
        var domainTextBox = new TextBox
        {
            Classes = { "organizations-modal-input" },
            Watermark = "example.com"
        };

        // This is the scrollable content passed to CreateModal. The footer with the buttons is
        // docked separately, so it stays visible while this panel scrolls.
        var mainPanel = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                CreateInlineSection(
                    "Organization Details",
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            CreateField("Human-Readable Name", nameTextBox),
                            CreateField("Domain", domainTextBox)
                        }
                    }),
                formStack
            }
        };
        // savedOrganization is assigned on each successful save. organizationSaved turns later
        // Save clicks into a plain close.
        WorkspaceAdminTools.Models.Organizations.OrganizationProfile? savedOrganization = null;
        var organizationSaved = false;
        // The handlers capture this variable before CreateModal assigns it. They can only run
        // while the dialog is shown, so it is set by the time they read it.
        Window dialog = null!;

        // Save is one handler working as a small state machine. After a save it closes the dialog.
        // With a pending override it confirms and saves without a test. Otherwise it builds a
        // candidate and takes either the demo path or the validate, test and save path.
        async void OnSaveClicked(object? sender, RoutedEventArgs args)
        {
            // Once a save succeeded the button reads Done, and clicking it closes the dialog with
            // a true result.
            if (organizationSaved)
            {
                dialog.Close(true);
                return;
            }

            // Both values must be set. They are set together when a connection test fails and
            // cleared together by Cancel or a successful override.
            if (verificationOverrideAvailable && verificationOverrideOrganization is not null)
            {
                // A second window asks the admin again. Closing it any way other than Configure
                // Anyway returns false, and the dialog then stays as it was.
                var confirmed = await ConfirmConfigureDespiteVerificationAsync(
                    dialog,
                    verificationOverrideOrganization.DisplayName);

                if (!confirmed)
                {
                    return;
                }

                // The DataContext is read at click time because the dialog does not hold the view
                // model.
                if (DataContext is not OrganizationsViewModel overrideViewModel)
                {
                    errorTextBlock.Text = "The organization page is not ready. Close this window and try again.";
                    errorTextBlock.IsVisible = true;
                    return;
                }

                try
                {
                    // The stored candidate is the profile that failed its test. It is saved as
                    // built; no new values are read from the form.
                    await overrideViewModel.ConfigureOrganizationAsync(verificationOverrideOrganization);
                    savedOrganization = verificationOverrideOrganization;
                    organizationSaved = true;
                    // Clearing the override state means a further Save click sees
                    // organizationSaved and only closes the window.
                    verificationOverrideAvailable = false;
                    verificationOverrideOrganization = null;
                    errorTextBlock.Foreground = Brush.Parse("#92400E");
                    errorTextBlock.Text = "Organization configured with connector verification skipped. Verify this organization before relying on connector-dependent operations.";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Done";
                    saveButton.IsEnabled = true;
                    cancelButton.IsVisible = false;
                }
                catch (Exception exception)
                {
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text = $"The organization could not be configured: {exception.Message}";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Configure Anyway";
                    saveButton.IsEnabled = true;
                    cancelButton.Content = "Continue Editing";
                    cancelButton.IsVisible = true;
                }
                return;
            }

            // Checked before the candidate is built, because the candidate needs the selected
            // connector type.
            if (connectorComboBox.SelectedItem is not ConnectorOption selectedOption)
            {
                errorTextBlock.Text = "Select a connector type.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // Both connector settings blocks are filled whichever connector is chosen; a hidden
            // panel still contributes its values. Every text is trimmed, and a null Text becomes
            // an empty string.
            var candidate = new OrganizationProfile
            {
                Name = nameTextBox.Text?.Trim() ?? string.Empty,
                Domain = domainTextBox.Text?.Trim() ?? string.Empty,
                ConnectorType = selectedOption.ConnectorType,
                IsEnabled = true,

                GoogleApi = new GoogleApiConnectorSettings
                {
                    CredentialsPath =
                        credentialsPathTextBox.Text?.Trim() ?? string.Empty,
                    PrimaryServiceAccountPath =
                        primaryServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    AdministratorEmail =
                        apiAdministratorEmailTextBox.Text?.Trim() ?? string.Empty,
                    DirectoryServiceAccountPath =
                        directoryServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    GmailServiceAccountPath =
                        gmailServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    DriveServiceAccountPath =
                        driveServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    ReportsServiceAccountPath =
                        reportsServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    CalendarServiceAccountPath =
                        calendarServiceAccountTextBox.Text?.Trim() ?? string.Empty
                },

                Gam = new GamConnectorSettings
                {
                    ExecutablePath =
                        gamExecutableTextBox.Text?.Trim() ?? string.Empty,
                    ConfigurationDirectory =
                        gamConfigurationFolderTextBox.Text?.Trim() ?? string.Empty,
                    Section =
                        gamSectionComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty
                }
            };


            // In demo mode the candidate skips Validate and the connection test; the two demo
            // checks below decide whether the save may go ahead.
            if (DemoIsolationGate.IsActive)
            {
                try
                {
                    // The write permission check and the domain check run before the view model is
                    // looked up. An exception from either stops the save and puts its message in
                    // the message block.
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    DemoIsolationGate.AssertAllowedDemoDomain(candidate.Domain);

                    if (DataContext is not OrganizationsViewModel demoViewModel)
                    {
                        throw new InvalidOperationException("The organization page is not ready.");
                    }

                    // Disabled during the save so a second click cannot start a parallel call;
                    // both outcomes enable it again.
                    saveButton.IsEnabled = false;
                    await demoViewModel.ConfigureOrganizationAsync(candidate);

                    savedOrganization = candidate;
                    organizationSaved = true;
                    errorTextBlock.Foreground = Brush.Parse("#166534");
                    errorTextBlock.Text = $"{candidate.DisplayName} was added with a simulated {candidate.ConnectorDisplayName} connection. No external system was contacted.";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Done";
                    saveButton.IsEnabled = true;
                    cancelButton.IsVisible = false;
                }
                catch (Exception exception)
                {
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text = exception.Message;
                    errorTextBlock.IsVisible = true;
                    saveButton.IsEnabled = true;
                }

                // The demo path ends here whether it succeeded or not, so none of the real
                // connector code runs in demo mode.
                return;
            }

            // Validation runs before any connector is created. Each returned message becomes one
            // line of the error text, and any message at all blocks the save.
            var validationErrors = _connectorManager.Validate(candidate);
            if (validationErrors.Count > 0)
            {
                errorTextBlock.Text = string.Join(Environment.NewLine, validationErrors);
                errorTextBlock.IsVisible = true;
                return;
            }

            // The outer try handles a missing view model. The inner try handles everything from
            // creating the connector through saving, so a failure at any of those steps offers
            // Configure Anyway.
            try
            {
                saveButton.IsEnabled = false;
                errorTextBlock.IsVisible = false;
                saveButton.Content = "Testing connection...";

                // Checked before the connection test, so a page that is not ready fails before any
                // external call.
                if (DataContext is not OrganizationsViewModel viewModel)
                {
                    throw new InvalidOperationException("The organization page is not ready. Close this window and try again.");
                }

                try
                {
                    // A null connector is turned into an exception, so it reaches the same
                    // verification failure branch as a failed call.
                    var connector = _connectorManager.CreateConnector(candidate)
                        ?? throw new InvalidOperationException("Unable to create the configured connector.");

                    // Both calls must succeed before the organization is saved. Their results are
                    // used only for the counts in the success message.
                    var users = await connector.GetUsersAsync();
                    var sharedContacts = await connector.GetSharedContactsAsync();

                    // Runs only after the test passed. An exception here also falls into the inner
                    // catch and offers Configure Anyway.
                    await viewModel.ConfigureOrganizationAsync(candidate);

                    savedOrganization = candidate;
                    organizationSaved = true;

                    errorTextBlock.Foreground = Brush.Parse("#166534");
                    // A null list counts as zero. N0 adds group separators with no decimals, so
                    // 1234 users show as 1,234 under an English culture.
                    errorTextBlock.Text = $"Organization saved and connected successfully. Found {users?.Count ?? 0:N0} user(s) and {sharedContacts?.Count ?? 0:N0} shared contact(s).";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Done";
                    saveButton.IsEnabled = true;
                    cancelButton.IsVisible = false;
                }
                catch (Exception connectionException)
                {
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text =
                        "The organization was not saved because its connector verification test failed: " +
                        connectionException.Message + Environment.NewLine + Environment.NewLine +
                        "Choose Continue Editing to correct the connector, or Configure Anyway to save this organization without a successful connector test. Configure Anyway does not bypass WAT organization authorization, credential security, or local configuration validation.";
                    errorTextBlock.IsVisible = true;
                    verificationOverrideAvailable = true;
                    verificationOverrideOrganization = candidate;
                    saveButton.Content = "Configure Anyway";
                    saveButton.IsEnabled = true;
                    cancelButton.Content = "Continue Editing";
                    cancelButton.IsVisible = true;
                }
            }
            catch (Exception exception)
            {
                saveButton.Content = "Save Organization";
                errorTextBlock.Text = exception.Message;
                errorTextBlock.IsVisible = true;
                saveButton.IsEnabled = true;
            }
        }

        // While an override is pending, Cancel works as Continue Editing: it drops the stored
        // candidate and restores the first button captions, leaving the form values as entered.
        void OnCancelClicked(object? sender, RoutedEventArgs args)
        {
            if (verificationOverrideAvailable)
            {
                verificationOverrideAvailable = false;
                verificationOverrideOrganization = null;
                errorTextBlock.IsVisible = false;
                errorTextBlock.Foreground = Brushes.Firebrick;
                saveButton.Content = "Add New Org";
                saveButton.IsEnabled = true;
                cancelButton.Content = "Cancel";
                cancelButton.IsVisible = true;
                return;
            }

            // With no override pending, Cancel closes the dialog with a false result.
            dialog.Close(false);
        }

        cancelButton.Click += OnCancelClicked;
        saveButton.Click += OnSaveClicked;


        // Uses the standard 760 by 720 resizable layout, with the footer docked under the
        // scrolling body.
        dialog = CreateModal(
            owner: owner,
            title: "Add New Organization",
            mainPanel: mainPanel,
            footerPanel: footerPanel);

        // Blocks until the dialog closes, whether through Done, Cancel or the window's own close
        // button.
        await dialog.ShowDialog(owner);

        if (organizationSaved is true)
        {
            dialog.Close(true);
        }
    }




    // -------------------------------
    // Delete Confirmation Dialog
    // -------------------------------
    private async Task<bool> ShowDeleteConfirmationAsync(
        Window owner,
        string organizationName)
    {
        // A captured flag carries the choice out of the click handlers, because ShowDialog is
        // awaited without a result type here.
        var confirmed = false;

        var mainPanel = new StackPanel
        {
            Spacing = 24,
            Children =
        {
            new TextBlock
            {
                Classes = { "organizations-delete-heading" },
                Text = $"Permanently delete {organizationName}?"
            },
            new TextBlock
            {
                Classes = { "organizations-delete-description" },
                Text = "This cannot be undone. The organization and all associated configuration data will be removed from WAT. Google Workspace data will not be affected."
            }
        }
        };

        var cancelButton = new Button
        {
            Classes = { "organizations-delete-cancel" },
            Content = "Cancel"
        };

        var deleteButton = new Button
        {
            Classes = { "organizations-modal-danger" },
            Content = "Delete Organization"
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { cancelButton, deleteButton }
        };

        var footerPanel = new Border
        {
            Classes = { "organizations-modal-footer" },
            Child = buttonRow
        };

        // The centered mode gives a fixed 520 by 300 window that cannot be resized.
        var confirmationDialog = CreateModal(
            owner: owner,
            title: "Confirm Removal",
            mainPanel: mainPanel,
            footerPanel: footerPanel,
            chromeMode: ModalChromeMode.Centered);

        // Sets the flag before closing so the awaited ShowDialog below sees the final value.
        cancelButton.Click += (_, __) =>
        {
            confirmed = false;
            confirmationDialog.Close();
        };

        deleteButton.Click += (_, __) =>
        {
            confirmed = true;
            confirmationDialog.Close();
        };

        // The result is read only after the window has closed, so it is the last button clicked.
        await confirmationDialog.ShowDialog(owner);
        return confirmed;
    }


    /// <summary>
    /// Shows the edit dialog with every field filled from the stored profile. The organization is
    /// changed only through UpdateOrganizationAsync in the Save handler.
    /// </summary>
    private async Task ShowEditOrganizationDialogAsync(
    Window owner,
    OrganizationProfile organization)
    {
        // Preselects the option whose connector type matches the stored one; if no option matches,
        // nothing is selected.
        var connectorComboBox =
            CreateConnectorSelector(
                option =>
                    option.ConnectorType
                        == organization.ConnectorType);

        // The stored connector settings are read once to fill the boxes. The Save handler reads
        // organization.GoogleApi again, so it compares against the settings as they are at save
        // time.
        var googleApiSettings =
            organization.GoogleApi;

        var credentialsPathTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.CredentialsPath);
        var apiAdministratorEmailTextBox =
            CreateManagementTerminalTextBox(
                googleApiSettings.AdministratorEmail);
        var primaryServiceAccountTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.PrimaryServiceAccountPath);

        var directoryServiceAccountTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.DirectoryServiceAccountPath);

        var gmailServiceAccountTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.GmailServiceAccountPath);

        var driveServiceAccountTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.DriveServiceAccountPath);

        var reportsServiceAccountTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.ReportsServiceAccountPath);

        var calendarServiceAccountTextBox =
            CreateCredentialPathTextBox(
                googleApiSettings.CalendarServiceAccountPath);

        var gamSettings =
            organization.Gam;

        var gamExecutableTextBox =
            CreateCredentialPathTextBox(
                gamSettings.ExecutablePath);

        var gamConfigurationFolderTextBox =
            CreateCredentialPathTextBox(
                gamSettings.ConfigurationDirectory);

        var gamSections =
            new ObservableCollection<string>();

        // Passing the stored section puts it into the shared list, so it shows as selected before
        // any configuration folder is read.
        var gamSectionComboBox =
            CreateGamSectionComboBox(
                gamSections,
                gamSettings.Section);


        // These locals copy the stored paths as they were when the dialog opened.
        var originalCredentialsPath =
            googleApiSettings.CredentialsPath;

        var originalPrimaryServiceAccountPath =
            googleApiSettings.PrimaryServiceAccountPath;

        var originalDirectoryServiceAccountPath =
            googleApiSettings.DirectoryServiceAccountPath;

        var originalGmailServiceAccountPath =
            googleApiSettings.GmailServiceAccountPath;

        var originalCalendarServiceAccountPath =
            googleApiSettings.CalendarServiceAccountPath;

        var originalDriveServiceAccountPath =
            googleApiSettings.DriveServiceAccountPath;

        var originalReportsServiceAccountPath =
            googleApiSettings.ReportsServiceAccountPath;

        // Combines the managed GAM configurations directory with the organization Id plus ".json";
        // for an Id of "abc" the file name is "abc.json".
        var originalManagedGamConfigurationBundlePath =
            Path.Combine(
                DataAccessPaths
                    .GetManagedGamConfigurationsDirectory(),
                $"{organization.Id}.json");



        // Unlike the add dialog, each connector panel starts visible when it matches the stored
        // connector type.
        var googleFieldsPanel =
            CreateCredentialFieldsPanel(
                credentialsPathTextBox,
                calendarServiceAccountTextBox,
                primaryServiceAccountTextBox,
                directoryServiceAccountTextBox,
                gmailServiceAccountTextBox,
                driveServiceAccountTextBox,
                reportsServiceAccountTextBox,
                apiAdministratorEmailTextBox,
                isVisible:
                    organization.ConnectorType
                        == ConnectorType.GoogleApi);

        var gamFieldsPanel =
            CreateGamFieldsPanel(
                gamExecutableTextBox,
                gamConfigurationFolderTextBox,
                gamSectionComboBox,
                isVisible:
                    organization.ConnectorType
                        == ConnectorType.Gam);

        // With no selection this returns without touching either panel, so the panels keep their
        // last visibility.
        void UpdateConnectorSpecificControls()
        {
            if (connectorComboBox
                    .SelectedItem
                    is not ConnectorOption option)
            {
                return;
            }

            googleFieldsPanel.IsVisible =
                option.ConnectorType
                    == ConnectorType.GoogleApi;

            gamFieldsPanel.IsVisible =
                option.ConnectorType
                    == ConnectorType.Gam;
        }

        connectorComboBox.SelectionChanged +=
            (_, _) =>
                UpdateConnectorSpecificControls();

        var credentialsPathBrowseButton =
            new Button
            {
                Classes =
                {
                    "organizations-modal-secondary"
                },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment =
                    VerticalAlignment.Bottom
            };

        // Unlike the add dialog, this picker sets no file type filter, so any file can be chosen
        // as the credentials path.
        credentialsPathBrowseButton.Click +=
            async (_, _) =>
            {
                var files =
                    await owner.StorageProvider
                        .OpenFilePickerAsync(
                            new FilePickerOpenOptions
                            {
                                Title =
                                    "Select OAuth Credentials JSON",
                                AllowMultiple = false
                            });

                var file = files.FirstOrDefault();

                if (file is not null)
                {
                    credentialsPathTextBox.Text =
                        file.TryGetLocalPath()
                            ?? file.Name;
                }
            };

        var credentialsBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            credentialsPathBrowseButton,
            1);

        credentialsBrowseRow.Children.Add(
            credentialsPathTextBox);

        credentialsBrowseRow.Children.Add(
            credentialsPathBrowseButton);

        var calendarBrowseButton =
            new Button
            {
                Classes = { "organizations-modal-secondary" },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Bottom
            };

        calendarBrowseButton.Click += async (_, _) =>
            await BrowseServiceAccountAsync(
                owner,
                calendarServiceAccountTextBox,
                "Select Calendar Service Account JSON");

        var calendarBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            calendarBrowseButton,
            1);

        calendarBrowseRow.Children.Add(
            calendarServiceAccountTextBox);

        calendarBrowseRow.Children.Add(
            calendarBrowseButton);

        var primaryBrowseButton =
            new Button
            {
                Classes = { "organizations-modal-secondary" },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Bottom
            };

        primaryBrowseButton.Click += async (_, _) =>
            await BrowseServiceAccountAsync(
                owner,
                primaryServiceAccountTextBox,
                "Select Primary Service Account JSON");

        var primaryBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            primaryBrowseButton,
            1);

        primaryBrowseRow.Children.Add(
            primaryServiceAccountTextBox);

        primaryBrowseRow.Children.Add(
            primaryBrowseButton);

        var directoryBrowseButton =
            new Button
            {
                Classes = { "organizations-modal-secondary" },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Bottom
            };

        directoryBrowseButton.Click += async (_, _) =>
            await BrowseServiceAccountAsync(
                owner,
                directoryServiceAccountTextBox,
                "Select Directory Service Account JSON");

        var directoryBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            directoryBrowseButton,
            1);

        directoryBrowseRow.Children.Add(
            directoryServiceAccountTextBox);

        directoryBrowseRow.Children.Add(
            directoryBrowseButton);

        var gmailBrowseButton =
            new Button
            {
                Classes = { "organizations-modal-secondary" },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Bottom
            };

        gmailBrowseButton.Click += async (_, _) =>
            await BrowseServiceAccountAsync(
                owner,
                gmailServiceAccountTextBox,
                "Select Gmail Service Account JSON");

        var gmailBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            gmailBrowseButton,
            1);

        gmailBrowseRow.Children.Add(
            gmailServiceAccountTextBox);

        gmailBrowseRow.Children.Add(
            gmailBrowseButton);

        var driveBrowseButton =
            new Button
            {
                Classes = { "organizations-modal-secondary" },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Bottom
            };

        driveBrowseButton.Click += async (_, _) =>
            await BrowseServiceAccountAsync(
                owner,
                driveServiceAccountTextBox,
                "Select Drive Service Account JSON");

        var driveBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            driveBrowseButton,
            1);

        driveBrowseRow.Children.Add(
            driveServiceAccountTextBox);

        driveBrowseRow.Children.Add(
            driveBrowseButton);

        var reportsBrowseButton =
            new Button
            {
                Classes = { "organizations-modal-secondary" },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment = VerticalAlignment.Bottom
            };

        reportsBrowseButton.Click += async (_, _) =>
            await BrowseServiceAccountAsync(
                owner,
                reportsServiceAccountTextBox,
                "Select Reports Service Account JSON");

        var reportsBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            reportsBrowseButton,
            1);

        reportsBrowseRow.Children.Add(
            reportsServiceAccountTextBox);

        reportsBrowseRow.Children.Add(
            reportsBrowseButton);

        var gamExecutableBrowseButton =
            new Button
            {
                Classes =
                {
                    "organizations-modal-secondary"
                },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment =
                    VerticalAlignment.Bottom
            };

        // As in the add dialog, choosing an executable resets the stored folder and section first.
        // Editing the executable therefore drops a stored section unless detection finds a folder
        // that lists it again.
        gamExecutableBrowseButton.Click +=
            async (_, _) =>
            {
                var files =
                    await owner.StorageProvider
                        .OpenFilePickerAsync(
                            new FilePickerOpenOptions
                            {
                                Title = "Select GAM Executable",
                                AllowMultiple = false
                            });

                var file = files.FirstOrDefault();

                if (file is not null)
                {
                    gamExecutableTextBox.Text =
                        file.TryGetLocalPath()
                            ?? file.Name;

                    // Clear dependent UI
                    gamConfigurationFolderTextBox.Text = string.Empty;
                    gamSections.Clear();
                    gamSectionComboBox.SelectedItem = null;

                    // Resolve config folder using shared helper
                    var detectedFolder =
                        DetectGamConfigurationDirectory(
                            gamExecutableTextBox.Text);

                    if (!string.IsNullOrWhiteSpace(
                            detectedFolder))
                    {
                        gamConfigurationFolderTextBox.Text =
                            detectedFolder;

                        LoadGamSections(
                            detectedFolder,
                            gamSections,
                            gamSectionComboBox);
                    }
                    else
                    {
                        gamConfigurationFolderTextBox.Text =
                            string.Empty;

                        gamSections.Clear();
                        gamSectionComboBox.SelectedItem = null;
                    }
                }
            };

        var gamExecutableBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            gamExecutableBrowseButton,
            1);

        gamExecutableBrowseRow.Children.Add(
            gamExecutableTextBox);

        gamExecutableBrowseRow.Children.Add(
            gamExecutableBrowseButton);

        var gamFolderBrowseButton =
            new Button
            {
                Classes =
                {
                    "organizations-modal-secondary"
                },
                Content = "Browse...",
                MinWidth = 110,
                VerticalAlignment =
                    VerticalAlignment.Bottom
            };

        // Reloads sections from a folder picked by hand; the executable path is left unchanged.
        gamFolderBrowseButton.Click +=
            async (_, _) =>
            {
                var folders =
                    await owner.StorageProvider
                        .OpenFolderPickerAsync(
                            new FolderPickerOpenOptions
                            {
                                Title =
                                    "Select GAM Configuration Folder",
                                AllowMultiple = false
                            });

                var folder = folders.FirstOrDefault();

                if (folder is not null)
                {
                    gamConfigurationFolderTextBox.Text =
                        folder.TryGetLocalPath()
                            ?? folder.Name;

                    LoadGamSections(
                        gamConfigurationFolderTextBox.Text,
                        gamSections,
                        gamSectionComboBox);
                }
            };

        var gamFolderBrowseRow =
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(
                        new GridLength(
                            1,
                            GridUnitType.Star)),
                    new ColumnDefinition(
                        GridLength.Auto)
                },
                ColumnSpacing = 10
            };

        Grid.SetColumn(
            gamFolderBrowseButton,
            1);

        gamFolderBrowseRow.Children.Add(
            gamConfigurationFolderTextBox);

        gamFolderBrowseRow.Children.Add(
            gamFolderBrowseButton);

        var googleOuterPanel =
            new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    CreateInlineSection(
                        "Google Connection",
                        googleFieldsPanel)
                }
            };

        var gamOuterPanel =
            new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    CreateInlineSection(
                        "GAM Configuration",
                        gamFieldsPanel)
                }
            };

        // The edit dialog shows only error messages here, always in the style class's default
        // colors, because success simply closes the window.
        var errorTextBlock =
            new SelectableTextBlock
            {
                Classes = { "organizations-inline-error" },
                IsVisible = false
            };

        // The section title includes the display name so the admin can see which organization is
        // being edited.
        var formStack =
            new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Classes =
                        {
                            "organizations-modal-description"
                        },
                        Text =
                            "Update the connector type and the settings required to connect with it.",
                        TextWrapping =
                            TextWrapping.Wrap
                    },
                    CreateInlineSection(
                        $"Edit {organization.DisplayName}",
                        new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                CreateField(
                                    "Connector",
                                    connectorComboBox),
                                googleOuterPanel,
                                gamOuterPanel
                            }
                        }),
                        errorTextBlock
                }
            };

        var cancelButton =
            new Button
            {
                Classes =
                {
                    "organizations-modal-secondary"
                },
                Content = "Cancel"
            };

        // The Save handler never disables this button, so it can be clicked again while a save is
        // still running.
        var saveButton =
            new Button
            {
                Classes =
                {
                    "organizations-modal-primary"
                },
                Content = "Save Changes"
            };

        var buttonRow =
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment =
                    HorizontalAlignment.Right,
                Spacing = 10,
                Children =
                {
                    cancelButton,
                    saveButton
                }
            };

        var footerPanel =
            new Border
            {
                Classes =
                {
                    "organizations-modal-footer"
                },
                Child = buttonRow
            };

        // Name and domain start from the stored values, and the text entered here is what
        // UpdateOrganizationAsync receives.
        var nameTextBox =
            new TextBox
            {
                Classes =
                {
                    "organizations-modal-input"
                },
                Text = organization.Name
            };

        var domainTextBox =
            new TextBox
            {
                Classes =
                {
                    "organizations-modal-input"
                },
                Text = organization.Domain
            };

        // Shows the enabled state read-only; the dialog offers no way to change it, and Save
        // copies IsEnabled unchanged.
        var enabledStatusText =
            new TextBlock
            {
                Classes =
                {
                    "organizations-card-status-text"
                },
                Text =
                    organization.IsEnabled
                        ? "Organization Active"
                        : "Organization Inactive",
                HorizontalAlignment =
                    HorizontalAlignment.Stretch,
                VerticalAlignment =
                    VerticalAlignment.Center,
                TextAlignment =
                    TextAlignment.Center
            };

        // Background and border colors are picked from IsEnabled, with one pair for active and one
        // for inactive.
        var enabledStatusBorder =
            new Border
            {
                Classes =
                {
                    "organizations-card-status"
                },
                Width = 165,
                Height = 44,
                HorizontalAlignment =
                    HorizontalAlignment.Left,
                Background =
                    organization.IsEnabled
                        ? Brush.Parse("#DDF7DF")
                        : Brush.Parse("#FDE7E9"),
                BorderBrush =
                    organization.IsEnabled
                        ? Brush.Parse("#9ED6A6")
                        : Brush.Parse("#F4A8AF"),
                BorderThickness =
                    new Avalonia.Thickness(1),
                CornerRadius =
                    new Avalonia.CornerRadius(8),
                Child = enabledStatusText
            };

        var mainPanel =
            new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    CreateInlineSection(
                        "Organization Details",
                        new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                CreateField(
                                    "Organization Name",
                                    nameTextBox),
                                CreateField(
                                    "Domain",
                                    domainTextBox),
                                CreateField(
                                    "Organization State",
                                    enabledStatusBorder)
                            }
                        }),
                    formStack
                }
            };

        // Assigned by CreateModal below. The cancel lambda and the Save handler only read it after
        // the dialog is shown.
        Window dialog = null!;

        // Cancel closes right away with a false result and no confirmation.
        cancelButton.Click += (_, _) =>
            dialog.Close(false);

        // Builds an updated profile from the form, then saves it through the demo path or through
        // validate and update, and finally records which values changed.
        async void OnSaveClicked(
            object? sender,
            RoutedEventArgs args)
        {
            if (connectorComboBox
                    .SelectedItem
                    is not ConnectorOption selectedOption)
            {
                errorTextBlock.Text =
                    "Select a connector type.";

                errorTextBlock.IsVisible = true;

                return;
            }

            // The current settings supply both the fields the form cannot edit and the before
            // values for the change summary.
            var currentGoogleApi =
                organization.GoogleApi;

            var currentGam =
                organization.Gam;

            // Path and email fields come from the form. The audit and scope fields are copied from
            // the stored settings, so editing paths does not reset them.
            var updatedGoogleApi =
                new GoogleApiConnectorSettings
                {
                    CredentialsPath =
                        credentialsPathTextBox.Text?.Trim()
                            ?? string.Empty,

                    AdministratorEmail =
                        apiAdministratorEmailTextBox.Text?.Trim()
                            ?? string.Empty,

                    PrimaryServiceAccountPath =
                        primaryServiceAccountTextBox.Text?.Trim()
                            ?? string.Empty,

                    DirectoryServiceAccountPath =
                        directoryServiceAccountTextBox.Text?.Trim()
                            ?? string.Empty,

                    GmailServiceAccountPath =
                        gmailServiceAccountTextBox.Text?.Trim()
                            ?? string.Empty,

                    DriveServiceAccountPath =
                        driveServiceAccountTextBox.Text?.Trim()
                            ?? string.Empty,

                    ReportsServiceAccountPath =
                        reportsServiceAccountTextBox.Text?.Trim()
                            ?? string.Empty,

                    CalendarServiceAccountPath =
                        calendarServiceAccountTextBox.Text?.Trim()
                            ?? string.Empty,

                    RequireWorkspaceAdminAudit =
                        currentGoogleApi.RequireWorkspaceAdminAudit,

                    WorkspaceAdminAuditPerformed =
                        currentGoogleApi.WorkspaceAdminAuditPerformed,

                    WorkspaceAdminAuditLastVerifiedUtc =
                        currentGoogleApi.WorkspaceAdminAuditLastVerifiedUtc,

                    WorkspaceAdminAuditGrantedReference =
                        currentGoogleApi.WorkspaceAdminAuditGrantedReference,

                    ScopeMode =
                        currentGoogleApi.ScopeMode,

                    SelectedScopes =
                        currentGoogleApi.SelectedScopes
                };

            // The managed configuration bundle fields have no input in the form and are carried
            // over unchanged from the stored GAM settings.
            var updatedGam =
                new GamConnectorSettings
                {
                    ExecutablePath =
                        gamExecutableTextBox.Text?.Trim()
                            ?? string.Empty,

                    ConfigurationDirectory =
                        gamConfigurationFolderTextBox.Text?.Trim()
                            ?? string.Empty,

                    Section =
                        gamSectionComboBox.SelectedItem?.ToString()?.Trim()
                            ?? string.Empty,

                    ManagedConfigurationBundlePath =
                        currentGam.ManagedConfigurationBundlePath,

                    ManagedConfigurationVersion =
                        currentGam.ManagedConfigurationVersion,

                    ManagedConfigurationBundleHash =
                        currentGam.ManagedConfigurationBundleHash,

                    ManagedConfigurationUpdatedUtc =
                        currentGam.ManagedConfigurationUpdatedUtc
                };

            // Keeping the stored Id lets UpdateOrganizationAsync replace the existing record; name
            // and domain come from the edited boxes.
            var updated =
                new OrganizationProfile
                {
                    Id = organization.Id,
                    Name =
                        nameTextBox.Text?.Trim()
                            ?? string.Empty,

                    Domain =
                        domainTextBox.Text?.Trim()
                            ?? string.Empty,

                    ConnectorType =
                        selectedOption.ConnectorType,

                    IsEnabled =
                        organization.IsEnabled,

                    GoogleApi =
                        updatedGoogleApi,

                    Gam =
                        updatedGam
                };

            // In demo mode the edit skips validation and the change summary, and the dialog closes
            // as soon as the update completes.
            if (DemoIsolationGate.IsActive)
            {
                try
                {
                    DemoModeRuntime.EnsureOrganizationWriteAllowed();
                    DemoIsolationGate.AssertAllowedDemoDomain(updated.Domain);

                    if (DataContext is not OrganizationsViewModel demoViewModel)
                    {
                        throw new System.InvalidOperationException("The organization page is not ready.");
                    }

                    saveButton.IsEnabled = false;
                    // Disabled first so the update cannot start twice. The catch enables it again
                    // only when the update fails, since success closes the window.
                    await demoViewModel.UpdateOrganizationAsync(organization.Id, updated);
                    dialog.Close(true);
                }
                catch (System.Exception exception)
                {
                    errorTextBlock.Text = exception.Message;
                    errorTextBlock.IsVisible = true;
                    saveButton.IsEnabled = true;
                }

                return;
            }


            // Validation runs on the stored name and domain combined with the new connector
            // settings, so edits to name or domain are not part of this check; the saved object is
            // still updated.
            var validationOrganization = new OrganizationProfile
            {
                Id = organization.Id,
                Name = organization.Name,
                Domain = organization.Domain,
                ConnectorType = selectedOption.ConnectorType,
                IsEnabled = organization.IsEnabled,
                GoogleApi = updatedGoogleApi,
                Gam = updatedGam
            };

            // Any message blocks the save and is listed one per line, just as in the add dialog.
            var validationErrors =
                _connectorManager.Validate(
                        validationOrganization);

            if (validationErrors.Count > 0)
            {
                errorTextBlock.Text =
                    string.Join(
                        Environment.NewLine,
                        validationErrors);

                errorTextBlock.IsVisible = true;

                return;
            }

            // Unlike adding, editing runs no connection test: the profile is saved once it passes
            // validation.
            try
            {
                if (DataContext
                        is not OrganizationsViewModel viewModel)
                {
                    throw new InvalidOperationException(
                        "The organization page is not ready. Close this window and try again.");
                }

                // The update happens before the change summary is built, so a failure while
                // alerting cannot undo or block the save.
                await viewModel.UpdateOrganizationAsync(
                    organization.Id,
                    updated);

                // modifiedSensitiveReference becomes true only when some location field gets a new
                // non-blank value.
                var modifiedSensitiveReference = false;
                var alreadyNotifiedOwner = false;

                try
                {
                    // Collects the changed field descriptions along with the old and new file
                    // paths for the owner notification.
                    var request = new OrganizationEditRequest();

                    // Compares with case-sensitive ordinal rules, so "Example" to "example" counts
                    // as a change. Both values pass through GetReference before they enter the
                    // description.
                    void AddChange(string label, string beforeValue, string afterValue)
                    {
                        if (!string.Equals(beforeValue, afterValue, StringComparison.Ordinal))
                        {
                            request.ChangedFields.Add($"{label}: {CredentialChangeAlertService.GetReference(beforeValue)} → {CredentialChangeAlertService.GetReference(afterValue)}");
                        }
                    }

                    // Paths are compared ignoring case, so "C:\Keys\a.json" and "c:\keys\A.json"
                    // count as unchanged. A blank side is not added to its file list but still
                    // shows in the description.
                    void AddCredentialChange(string label, string beforePath, string? afterPath)
                    {
                        if (beforePath.Equals(afterPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        // Clearing a path records only the old file. For example, "x.json" to ""
                        // adds one old file and no new file, so it alone does not mark a sensitive
                        // change.
                        if (!string.IsNullOrWhiteSpace(beforePath))
                        {
                            request.OldFiles.Add(beforePath);
                        }

                        if (!string.IsNullOrWhiteSpace(afterPath))
                        {
                            request.NewFiles.Add(afterPath);
                        }

                        // Reached only when the paths differ, so each changed location adds
                        // exactly one description line.
                        request.ChangedFields.Add($"{label}: {CredentialChangeAlertService.GetReference(beforePath)} → {CredentialChangeAlertService.GetReference(afterPath)}");
                    }

                    // Name, domain, connector type, API administrator email and GAM section use
                    // the case-sensitive comparison because they are not file locations.
                    AddChange("Organization Name", organization.Name, updated.Name);
                    AddChange("Domain", organization.Domain, updated.Domain);
                    AddChange("Connector", organization.ConnectorType.ToString(), updated.ConnectorType.ToString());
                    // Every credential file and GAM location uses the path comparison that also
                    // fills the old and new file lists.
                    AddCredentialChange("OAuth Credentials", currentGoogleApi.CredentialsPath, updatedGoogleApi.CredentialsPath);
                    AddChange("API Server Email", currentGoogleApi.AdministratorEmail, updatedGoogleApi.AdministratorEmail);

                    AddCredentialChange(
                        "Calendar Service Account",
                        currentGoogleApi.CalendarServiceAccountPath,
                        updatedGoogleApi.CalendarServiceAccountPath);

                    AddCredentialChange(
                        "Primary Service Account",
                        currentGoogleApi.PrimaryServiceAccountPath,
                        updatedGoogleApi.PrimaryServiceAccountPath);

                    AddCredentialChange(
                        "Directory Service Account",
                        currentGoogleApi.DirectoryServiceAccountPath,
                        updatedGoogleApi.DirectoryServiceAccountPath);

                    AddCredentialChange(
                        "Gmail Service Account",
                        currentGoogleApi.GmailServiceAccountPath,
                        updatedGoogleApi.GmailServiceAccountPath);

                    AddCredentialChange(
                        "Drive Service Account",
                        currentGoogleApi.DriveServiceAccountPath,
                        updatedGoogleApi.DriveServiceAccountPath);

                    AddCredentialChange(
                        "Reports Service Account",
                        currentGoogleApi.ReportsServiceAccountPath,
                        updatedGoogleApi.ReportsServiceAccountPath);

                    AddCredentialChange("GAM Executable", currentGam.ExecutablePath, updatedGam.ExecutablePath);
                    AddCredentialChange("GAM Configuration Folder", currentGam.ConfigurationDirectory, updatedGam.ConfigurationDirectory);
                    AddChange("GAM Section", currentGam.Section, updatedGam.Section);

                    // Only added new paths count. Changing only the GAM section from "a" to "b"
                    // gives one description line and no new files, so only the first notification
                    // below is sent.
                    modifiedSensitiveReference = request.NewFiles.Count > 0;

                    if (request.ChangedFields.Count > 0)
                    {
                        // The task is discarded, so the dialog does not wait for the notification.
                        // The catch below covers only exceptions raised while the summary is built
                        // or the call starts.
                        _ = CredentialChangeAlertService.NotifyOrganizationOwnerAsync(organization, "Organization Configuration Locations Updated", request);
                        alreadyNotifiedOwner = true;
                    }
                }
                catch
                {
                    // Saving should not fail because an informational alert could not be sent.
                }

                // Sent in addition to the detailed notification whenever a new path was set,
                // without the change list.
                if (modifiedSensitiveReference)
                {
                    _ = CredentialChangeAlertService.NotifyOrganizationOwnerAsync(organization, "Sensitive Organization Locations Updated");
                    alreadyNotifiedOwner = true;
                }

                // The main window alert goes out only when the page's DataContext is a
                // MainViewModel; otherwise only the owner notifications are sent.
                if (modifiedSensitiveReference && DataContext is WorkspaceAdminTools.ViewModels.MainViewModel mainWindowViewModel)
                {
                    _ = mainWindowViewModel.AlertSensitivePathChangeAsync(
                        "Organization Locations and Service Account References Updated",
                        $"The administrator changed one or more server/account locations for {organization.DisplayName}. Communicating tenant IDs, Calendar credentials, or GAM paths help identify which organization is affected. The files at earlier locations were not automatically deleted. Keeping an old service account file can allow that account to continue authenticating until it is removed or disabled in Google Cloud.",
                        organization.DisplayName,
                        organization.Domain);
                }

                // Closes only after the update and the alert calls have started, so the page
                // refreshes after the save has completed.
                dialog.Close(true);
            }
            catch (Exception exception)
            {
                errorTextBlock.Text =
                    exception.Message;

                errorTextBlock.IsVisible = true;
            }
        }

        saveButton.Click += OnSaveClicked;

        dialog =
            CreateModal(
                owner: owner,
                title: "Edit Organization",
                mainPanel: mainPanel,
                footerPanel: footerPanel);

        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Asks for confirmation before saving an organization whose connector
    /// verification failed. Returns true once the admin explicitly chooses
    /// Configure Anyway.
    /// </summary>
    private async Task<bool> ConfirmConfigureDespiteVerificationAsync(
        Avalonia.Controls.Window owner, string organizationName)
    {
        // Stays false unless Configure Anyway is clicked, so closing this window from its title
        // bar counts as Continue Editing.
        bool confirmed = false;

        Button continueButton = new()
        {
            Content = "Continue Editing",
            MinWidth = 130
        };
        Button configureButton = new()
        {
            Content = "Configure Anyway",
            MinWidth = 140,
            Background = Brush.Parse("#B45309"),
            Foreground = Brushes.White
        };

        // Built directly instead of through CreateModal, with its own fixed 540 by 300 size, and
        // shown centered over the add dialog that owns it.
        Avalonia.Controls.Window confirmationDialog = new()
        {
            Title = "Skip Connector Verification?",
            Width = 540,
            Height = 300,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Both buttons set the flag before closing, so the awaited ShowDialog sees the final
        // choice.
        continueButton.Click += (_, _) =>
        {
            confirmed = false;
            confirmationDialog.Close();
        };

        configureButton.Click += (_, _) =>
        {
            confirmed = true;
            confirmationDialog.Close();
        };

        confirmationDialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(28),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Configure without successful verification?",
                        FontSize = 22,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text =
                            $"{organizationName} did not pass its connector verification test. " +
                            "Configure Anyway saves the organization so setup can continue. It does not bypass WAT cloud authorization, " +
                            "credential security, or local configuration validation.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            continueButton,
                            configureButton
                        }
                    }
                }
            }
        };

        // Waits until the window closes and then returns the last choice made.
        await confirmationDialog.ShowDialog(owner);
        return confirmed;
    }

    /// <summary>
    /// Selects the window size in CreateModal: Standard for the add and edit dialogs, Centered for
    /// the delete confirmation.
    /// </summary>
    private enum ModalChromeMode
    {
        Standard,
        Centered
    }

    /// <summary>
    /// Lists the options from _connectorManager. Without a predicate nothing is selected; with one
    /// the first matching option is selected, or none if nothing matches.
    /// </summary>
    private ComboBox CreateConnectorSelector(Func<ConnectorOption, bool>? isSelected = null)
    {
        var options = _connectorManager.GetConnectorOptions();
        return new ComboBox
        {
            ItemsSource = options,
            SelectedItem = isSelected is null ? null : options.FirstOrDefault(isSelected),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Every credential and GAM path box, including the executable and folder boxes, is made here
    /// with the same placeholder.
    /// </summary>
    private static TextBox CreateCredentialPathTextBox(string? storedPath = null) =>
        CreateStandardWorkspacePathTextBox(storedPath, "Path to the file");

    /// <summary>
    /// A plain text box whose placeholder shows an email address; a null value leaves it empty.
    /// </summary>
    private static TextBox CreateManagementTerminalTextBox(string? administratorEmail = null) =>
        new()
        {
            Text = administratorEmail,
            Watermark = "admin@example.com"
        };

    /// <summary>
    /// The collection is shared with the caller, so later loads that change it also change what
    /// this combo box lists.
    /// </summary>
    private static ComboBox CreateGamSectionComboBox(ObservableCollection<string> sections, string? section = null)
    {
        // A stored section stays selectable before the configuration folder is read again.
        if (!string.IsNullOrWhiteSpace(section) && !sections.Contains(section))
        {
            sections.Add(section);
        }

        // A blank stored section selects nothing, and a non-blank one selects the string just
        // placed in the list.
        return new ComboBox
        {
            ItemsSource = sections,
            SelectedItem = string.IsNullOrWhiteSpace(section) ? null : section,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// The order of the tuples sets the display order: the primary account, the administrator email
    /// and the OAuth file come first, then the per-service overrides; the parameter order does not
    /// matter.
    /// </summary>
    private static StackPanel CreateCredentialFieldsPanel(
        TextBox credentialsPath,
        TextBox calendarServiceAccount,
        TextBox primaryServiceAccount,
        TextBox directoryServiceAccount,
        TextBox gmailServiceAccount,
        TextBox driveServiceAccount,
        TextBox reportsServiceAccount,
        TextBox administratorEmail,
        bool isVisible) =>
        CreateConnectorFieldsPanel(
            isVisible,
            ("Primary service account JSON", primaryServiceAccount),
            ("API administrator email", administratorEmail),
            ("OAuth credentials JSON", credentialsPath),
            ("Directory service account override", directoryServiceAccount),
            ("Gmail service account override", gmailServiceAccount),
            ("Calendar service account override", calendarServiceAccount),
            ("Drive service account override", driveServiceAccount),
            ("Reports service account override", reportsServiceAccount));

    /// <summary>
    /// Only the executable and folder boxes get Browse rows; the section combo box has none, so it
    /// is shown directly.
    /// </summary>
    private static StackPanel CreateGamFieldsPanel(
        TextBox executable,
        TextBox configurationFolder,
        ComboBox section,
        bool isVisible) =>
        CreateConnectorFieldsPanel(
            isVisible,
            ("GAM executable", executable),
            ("GAM configuration folder", configurationFolder),
            ("GAM section", section));

    /// <summary>
    /// The dialogs put each path box into its Browse row after this panel is made, so the fields
    /// are laid out when the panel enters the window: a box that has a row shows with its row.
    /// </summary>
    private static StackPanel CreateConnectorFieldsPanel(bool isVisible, params (string Label, Control Input)[] fields)
    {
        // Visibility is set now, while the rows are added later when the panel enters the tree.
        var panel = new StackPanel { Spacing = 12, IsVisible = isVisible };
        // Attaching to the logical tree happens when the dialog content is connected to its
        // window, which is after every Browse row has taken its text box as a child.
        panel.AttachedToLogicalTree += (_, _) =>
        {
            // A panel that already has rows is not filled again if it is detached and attached
            // once more, so the rows are never duplicated.
            if (panel.Children.Count > 0)
            {
                return;
            }

            foreach (var (label, input) in fields)
            {
                // If the input sits in a Browse row grid, the whole row is added; inputs without a
                // parent, such as the email box or the section combo box, are added as they are.
                panel.Children.Add(CreateField(label, input.Parent as Control ?? input));
            }
        };
        return panel;
    }

    /// <summary>
    /// Wraps content in a bordered box with a bold title line, the grouping used by every section
    /// in the add and edit dialogs.
    /// </summary>
    private static Control CreateInlineSection(string title, Control content) =>
        new Border
        {
            BorderBrush = Brush.Parse("#DDE2E8"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(14),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold },
                    content
                }
            }
        };

    /// <summary>
    /// Builds the shared window frame: a scrolling body with the footer docked under it, sized by
    /// chromeMode. The caller shows the window and wires its buttons.
    /// </summary>
    private static Window CreateModal(
        Window owner,
        string title,
        Control mainPanel,
        Control footerPanel,
        ModalChromeMode chromeMode = ModalChromeMode.Standard)
    {
        var centered = chromeMode == ModalChromeMode.Centered;
        var body = new DockPanel { Margin = new Avalonia.Thickness(24) };
        // The footer is docked to the bottom and added first. The DockPanel gives the last child,
        // the ScrollViewer, the remaining space, so long forms scroll while the buttons stay put.
        DockPanel.SetDock(footerPanel, Dock.Bottom);
        body.Children.Add(footerPanel);
        // The bottom margin keeps the scrolled content apart from the footer.
        body.Children.Add(new ScrollViewer { Content = mainPanel, Margin = new Avalonia.Thickness(0, 0, 0, 16) });
        // Centered windows are 520 by 300 and cannot be resized; standard ones are 760 by 720 and
        // can be. Neither shows in the taskbar.
        return new Window
        {
            Title = title,
            Width = centered ? 520 : 760,
            Height = centered ? 300 : 720,
            CanResize = !centered,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = body
        };
    }
}

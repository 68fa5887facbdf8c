/*
 * Builds three modal organization dialogs entirely in code, for adding, renaming and editing, each
 * shown over the Window that hosts this view. Each handler creates its controls and wires button
 * clicks as closures over local flags. It awaits ShowDialog and, if a save succeeded, refreshes
 * the OrganizationsViewModel list and reselects the organization. The add and edit paths build an
 * OrganizationProfile from every field and check it with _connectorManager.Validate. They then
 * test a connector by fetching users and shared contacts, and only then persist through the view
 * model. A failed test can be overridden with Configure Anyway, and an
 * OrganizationRecoveryRequiredException routes the user to the view model's recovery action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Controllers;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Runs the add-organization wizard: builds the form, shows it modally and, once it closes with
    /// a saved profile, pushes that profile into the page's view model. All state the Save and
    /// Cancel buttons share lives in locals captured by their lambdas, so each click of the toolbar
    /// button starts a fresh wizard.
    /// </summary>
    private async void AddOrganizationButton_Click(object? sender, RoutedEventArgs e)
    {
        // Owner is null when the top level hosting this control is not a Window; the modal dialog
        // needs a Window to show over, which is checked further down.
        Window? owner = Avalonia.Controls.TopLevel.GetTopLevel(this) as Window;

        // DisplayMemberBinding shows each option's DisplayName, while SelectedItem stays the
        // ConnectorOption itself, which the save handler reads for its ConnectorType.
        ComboBox connectorComboBox = new()
        {
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(ConnectorOption.DisplayName)),
            Width = 320
        };
        connectorComboBox.ItemsSource = _connectorManager.GetAvailableConnectorOptions();
        // Index 0 picks the first available connector. With an empty options list nothing is
        // selected, and Save then reports "Select a connector type." instead of building a
        // profile.
        connectorComboBox.SelectedIndex = 0;

        TextBox nameTextBox = new() { Width = 320 };
        TextBox domainTextBox = new() { Width = 320, Watermark = "contoso.com or contoso.onmicrosoft.com" };

        // Panel for Google API settings. It starts visible, matching the default the connector
        // selection handler maintains when a Google API option is chosen.
        StackPanel googleFieldsPanel = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Foreground = Brushes.DimGray, Text = "Provide OAuth credentials JSON and one or more service account JSON files. The Primary Service Account is required; the other service account paths are optional." }
            }
        };

        // All path boxes share the width 360 from CreatePathTextBox, and each is paired with a
        // Browse button through CreateFilePathRow.
        TextBox credentialsPathTextBox = CreatePathTextBox(360);
        TextBox calendarServiceAccountTextBox = CreatePathTextBox(360);
        TextBox primaryServiceAccountTextBox = CreatePathTextBox(360);
        TextBox directoryServiceAccountTextBox = CreatePathTextBox(360);
        TextBox gmailServiceAccountTextBox = CreatePathTextBox(360);
        TextBox driveServiceAccountTextBox = CreatePathTextBox(360);
        TextBox reportsServiceAccountTextBox = CreatePathTextBox(360);
        TextBox apiAdministratorEmailTextBox = new() { Width = 320, Watermark = "wataccountuser@contoso.com" };

        googleFieldsPanel.Children.Add(new TextBlock { Text = "OAuth Credentials Path" });
        // The OAuth browse handler is written inline rather than through BrowseServiceAccountAsync
        // because it uses its own picker title and an OAuth-credentials file-type filter.
        googleFieldsPanel.Children.Add(CreateFilePathRow(credentialsPathTextBox, "Browse OAuth", async (_, _) =>
        {
            // The null-forgiving owner is only reached after the dialog is shown, and the dialog
            // is shown only once owner is known to be non-null.
            IStorageProvider provider = owner!.StorageProvider;
            IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select OAuth Credentials JSON",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Google OAuth Credentials") { Patterns = new[] { "*.json" } }
                }
            });

            IStorageFile? file = files.FirstOrDefault();
            // An empty result means the picker was cancelled; the text box keeps its previous
            // value.
            if (file == null)
            {
                return;
            }

            // TryGetLocalPath returns null for storage items without a local file-system path, so
            // the box falls back to the bare file name in that case.
            credentialsPathTextBox.Text = file.TryGetLocalPath() ?? file.Name;
        }));
        googleFieldsPanel.Children.Add(new TextBlock { Text = "API Administrator Email" });
        googleFieldsPanel.Children.Add(apiAdministratorEmailTextBox);
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Calendar Service Account Path" });
        // Every service-account row uses the same helper and differs only in its target text box
        // and picker title.
        googleFieldsPanel.Children.Add(CreateFilePathRow(calendarServiceAccountTextBox, "Browse Calendar", async (_, _) => await BrowseServiceAccountAsync(owner!, calendarServiceAccountTextBox, "Select Calendar Service Account JSON")));
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Primary Service Account Path" });
        googleFieldsPanel.Children.Add(CreateFilePathRow(primaryServiceAccountTextBox, "Browse Primary", async (_, _) => await BrowseServiceAccountAsync(owner!, primaryServiceAccountTextBox, "Select Primary Service Account JSON")));
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Directory Service Account Path" });
        googleFieldsPanel.Children.Add(CreateFilePathRow(directoryServiceAccountTextBox, "Browse Directory", async (_, _) => await BrowseServiceAccountAsync(owner!, directoryServiceAccountTextBox, "Select Directory Service Account JSON")));
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Gmail Service Account Path" });
        googleFieldsPanel.Children.Add(CreateFilePathRow(gmailServiceAccountTextBox, "Browse Gmail", async (_, _) => await BrowseServiceAccountAsync(owner!, gmailServiceAccountTextBox, "Select Gmail Service Account JSON")));
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Drive Service Account Path" });
        googleFieldsPanel.Children.Add(CreateFilePathRow(driveServiceAccountTextBox, "Browse Drive", async (_, _) => await BrowseServiceAccountAsync(owner!, driveServiceAccountTextBox, "Select Drive Service Account JSON")));
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Reports Service Account Path" });
        googleFieldsPanel.Children.Add(CreateFilePathRow(reportsServiceAccountTextBox, "Browse Reports", async (_, _) => await BrowseServiceAccountAsync(owner!, reportsServiceAccountTextBox, "Select Reports Service Account JSON")));

        TextBox gamExecutableTextBox = CreatePathTextBox(360);
        TextBox gamConfigurationFolderTextBox = CreatePathTextBox(360);
        // The section list is an ObservableCollection, so clearing or refilling it updates the
        // bound ComboBox without reassigning ItemsSource.
        ObservableCollection<string> gamSections = new();
        ComboBox gamSectionComboBox = new()
        {
            ItemsSource = gamSections,
            Width = 360
        };

        // GAM settings start hidden and are shown by UpdateConnectorFields when a GAM connector
        // option is selected.
        StackPanel gamFieldsPanel = new()
        {
            IsVisible = false,
            Spacing = 8,
            Children =
            {
                new TextBlock { Foreground = Brushes.DimGray, Text = "GAM is detected when you browse for the executable, then the GAM Admin child profile is chosen from gam.cfg or the discovered configuration folder." },
                new TextBlock { Text = "GAM Executable Path" },
                CreateFilePathRow(gamExecutableTextBox, "Browse GAM", async (_, _) =>
                {
                    // The executable picker has no type filter, so any file can be chosen as the
                    // GAM executable.
                    IStorageProvider provider = owner!.StorageProvider;
                    IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Select GAM Executable",
                        AllowMultiple = false
                    });

                    IStorageFile? file = files.FirstOrDefault();
                    if (file == null)
                    {
                        return;
                    }

                    gamExecutableTextBox.Text = file.TryGetLocalPath() ?? file.Name;
                    // Clearing the folder, the sections and the selection first means choosing a
                    // new executable never leaves a section list from a previously chosen
                    // installation.
                    gamConfigurationFolderTextBox.Text = string.Empty;
                    gamSections.Clear();
                    gamSectionComboBox.SelectedItem = null;

                    // If DetectGamConfigurationDirectory returns a non-blank folder, that folder
                    // is shown and its sections are loaded; otherwise the folder and section
                    // fields stay empty for manual browsing.
                    string? detectedFolder = DetectGamConfigurationDirectory(gamExecutableTextBox.Text);
                    if (!string.IsNullOrWhiteSpace(detectedFolder))
                    {
                        gamConfigurationFolderTextBox.Text = detectedFolder;
                        LoadGamSections(detectedFolder!, gamSections, gamSectionComboBox);
                    }
                    else
                    {
                        gamConfigurationFolderTextBox.Text = string.Empty;
                        gamSections.Clear();
                        gamSectionComboBox.SelectedItem = null;
                    }
                }),
                new TextBlock { Text = "GAM Configuration Folder" },
                CreateFilePathRow(gamConfigurationFolderTextBox, "Browse Folder", async (_, _) =>
                {
                    IStorageProvider provider = owner!.StorageProvider;
                    IReadOnlyList<IStorageFolder> folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "Select GAM Configuration Folder",
                        AllowMultiple = false
                    });

                    IStorageFolder? folder = folders.FirstOrDefault();
                    if (folder == null)
                    {
                        return;
                    }

                    // A manually chosen folder replaces any detected one, and sections are
                    // reloaded from it through the same LoadGamSections call used after detection.
                    gamConfigurationFolderTextBox.Text = folder.TryGetLocalPath() ?? folder.Name;
                    LoadGamSections(gamConfigurationFolderTextBox.Text, gamSections, gamSectionComboBox);
                }),
                new TextBlock { Text = "GAM Section" },
                gamSectionComboBox
            }
        };

        // A SelectableTextBlock lets the user select and copy validation and connector messages.
        // The same block is reused for success and warning text by swapping its Foreground.
        SelectableTextBlock errorTextBlock = new() { Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Shows exactly one provider panel for the selected connector type and hides both when
        // nothing is selected. It runs only on SelectionChanged, which is attached after
        // SelectedIndex was already set, so the initial layout comes from the panels' own
        // IsVisible defaults.
        void UpdateConnectorFields()
        {
            ConnectorOption? currentOption = connectorComboBox.SelectedItem as ConnectorOption;
            if (currentOption == null)
            {
                googleFieldsPanel.IsVisible = false;
                gamFieldsPanel.IsVisible = false;
                return;
            }

            googleFieldsPanel.IsVisible = currentOption.ConnectorType == ConnectorType.GoogleApi;
            gamFieldsPanel.IsVisible = currentOption.ConnectorType == ConnectorType.Gam;
        }

        connectorComboBox.SelectionChanged += (_, _) => UpdateConnectorFields();

        // Without an owner Window the modal wizard cannot be shown, so the setup guide is opened
        // instead and the handler ends before any dialog is built.
        if (owner == null)
        {
            errorTextBlock.Text = "The organization wizard could not be opened because no application window was found.";
            errorTextBlock.IsVisible = true;
            await ShowSetupGuideAsync();
            return;
        }

        // This first content tree is assembled without the button row and is replaced wholesale
        // once the buttons and their handlers exist.
        Window dialog = new()
        {
            Title = "Add New Org",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MinWidth = 420,
            CanResize = false,
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(20),
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Add Organization" },
                        new TextBlock { Foreground = Brushes.DimGray, Text = "Configure one Google organization per Admin Center. The connector type is final after save and cannot be changed later." },
                        new TextBlock { Text = "Name" },
                        nameTextBox,
                        new TextBlock { Text = "Domain" },
                        domainTextBox,
                        new TextBlock { Text = "Connector Type" },
                        connectorComboBox,
                        googleFieldsPanel,
                        gamFieldsPanel,
                        errorTextBlock
                    }
                },
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };

        // Set only after ConfigureOrganizationAsync succeeds. After the dialog closes it decides
        // whether the page list is refreshed, and before that it turns Save into a plain
        // Done/close button.
        bool organizationSaved = false;
        // True while a failed connector test may be overridden. In that state Save means Configure
        // Anyway and Cancel means Continue Editing.
        bool verificationOverrideAvailable = false;
        OrganizationProfile? savedOrganization = null;
        // Holds the exact profile whose connector test failed, so Configure Anyway saves what was
        // tested rather than re-reading the form, which the user may have changed meanwhile.
        OrganizationProfile? verificationOverrideOrganization = null;
        // Once set, Save only closes this dialog and opens recovery; no further save attempts are
        // made from this wizard.
        bool recoveryRequired = false;

        Button cancelButton = new() { Content = "Cancel", Width = 120 };

        Button contactUsButton = new() { Content = "Contact Us", Width = 120 };
        contactUsButton.Click += async (_, _) => await OpenContactUsAsync();

        Button saveButton = new()
        {
            Content = "Add New Org",
            Width = 120
        };

        Button setupGuideButton = new() { Content = "Setup Guide", Width = 120 };
        setupGuideButton.Click += async (_, _) => await ShowSetupGuideAsync();

        // In the override state Cancel does not close the dialog. It drops the pending profile,
        // hides the message, restores the Firebrick brush and resets both button captions so the
        // form can be edited and saved again.
        cancelButton.Click += (_, _) =>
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

            dialog.Close(false);
        };

        // Save acts as a small state machine checked in a fixed order: recovery required, then
        // already saved, then a pending override, and only then a normal validate-test-save pass.
        // The order matters because the override and recovery paths leave the form's fields
        // untouched.
        saveButton.Click += async (_, _) =>
        {
            if (recoveryRequired)
            {
                // The dialog is closed before awaiting the recovery action so the recovery UI does
                // not open underneath this modal window.
                if (DataContext is OrganizationsViewModel ownerRecoveryViewModel &&
                    ownerRecoveryViewModel.OpenRecoveryAction is not null)
                {
                    dialog.Close(false);
                    await ownerRecoveryViewModel.OpenRecoveryAction();
                }
                return;
            }

            // After a successful save the button reads Done, and this branch returns true from
            // ShowDialog without saving again.
            if (organizationSaved)
            {
                dialog.Close(true);
                return;
            }

            if (verificationOverrideAvailable && verificationOverrideOrganization is not null)
            {
                // If the user declines the confirmation, the override state is kept and the
                // message stays, so Configure Anyway can be pressed again later.
                if (!await ShowConfigureAnywayConfirmationAsync(dialog, verificationOverrideOrganization.DisplayName))
                    return;
                if (DataContext is not OrganizationsViewModel viewModel)
                {
                    errorTextBlock.Text = "The organization page is not ready. Close this window and try again.";
                    errorTextBlock.IsVisible = true;
                    return;
                }
                try
                {
                    // Saves the previously tested profile without another connector test. On
                    // success the wizard switches to the same Done state a verified save reaches,
                    // but with a warning message.
                    await viewModel.ConfigureOrganizationAsync(verificationOverrideOrganization);
                    savedOrganization = verificationOverrideOrganization;
                    organizationSaved = true;
                    verificationOverrideAvailable = false;
                    verificationOverrideOrganization = null;
                    // The non-Firebrick brush marks this as a warning rather than an error.
                    errorTextBlock.Foreground = Brush.Parse("#92400E");
                    errorTextBlock.Text = "Organization configured with connector verification skipped. Verify this organization before relying on connector-dependent operations.";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Done";
                    saveButton.IsEnabled = true;
                    cancelButton.IsVisible = false;
                }
                catch (Exception overrideException)
                {
                    // A failure here keeps the override state, so the user can retry Configure
                    // Anyway or go back with Continue Editing.
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text = $"The organization could not be configured: {overrideException.Message}";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Configure Anyway";
                    saveButton.IsEnabled = true;
                    cancelButton.Content = "Continue Editing";
                    cancelButton.IsVisible = true;
                }
                return;
            }

            ConnectorOption? selectedOption = connectorComboBox.SelectedItem as ConnectorOption;
            if (selectedOption == null)
            {
                errorTextBlock.Text = "Select a connector type.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // Both Google API and GAM settings are filled from their fields whatever connector is
            // chosen; Validate and the connector decide which part matters. Each text is trimmed
            // and a null text becomes an empty string.
            OrganizationProfile organization = new()
            {
                Name = nameTextBox.Text?.Trim() ?? string.Empty,
                Domain = domainTextBox.Text?.Trim() ?? string.Empty,
                ConnectorType = selectedOption.ConnectorType,
                IsEnabled = true,
                GoogleApi = new GoogleApiConnectorSettings
                {
                    CredentialsPath = credentialsPathTextBox.Text?.Trim() ?? string.Empty,
                    PrimaryServiceAccountPath = primaryServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    AdministratorEmail = apiAdministratorEmailTextBox.Text?.Trim() ?? string.Empty,
                    DirectoryServiceAccountPath = directoryServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    GmailServiceAccountPath = gmailServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    DriveServiceAccountPath = driveServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    ReportsServiceAccountPath = reportsServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    CalendarServiceAccountPath = calendarServiceAccountTextBox.Text?.Trim() ?? string.Empty
                },
                Gam = new GamConnectorSettings
                {
                    ExecutablePath = gamExecutableTextBox.Text?.Trim() ?? string.Empty,
                    ConfigurationDirectory = gamConfigurationFolderTextBox.Text?.Trim() ?? string.Empty,
                    Section = gamSectionComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty
                }
            };

            // Validate returns one message per problem. They are shown joined by newlines and
            // nothing is tested or saved until the list is empty.
            IReadOnlyList<string> errors = _connectorManager.Validate(organization);

            if (errors.Count > 0)
            {
                errorTextBlock.Text = string.Join(Environment.NewLine, errors);
                errorTextBlock.IsVisible = true;
                return;
            }

            try
            {
                // Disabling Save while the test runs keeps a second click from starting another
                // test over the awaits that follow.
                saveButton.IsEnabled = false;
                errorTextBlock.IsVisible = false;
                saveButton.Content = "Testing connection...";

                // Thrown inside the outer try so it lands in the outer catch, which restores the
                // button and shows this message.
                if (DataContext is not OrganizationsViewModel viewModel)
                    throw new InvalidOperationException("The organization page is not ready. Close this window and try again.");

                try
                {
                    // A null connector is turned into an exception that the inner catch treats
                    // like any failed test, so it still offers Configure Anyway.
                    IOrganizationConnector connector = _connectorManager.CreateConnector(organization)
                        ?? throw new InvalidOperationException("Unable to create the configured connector.");

                    // The connection test fetches users and then shared contacts.
                    // ConfigureOrganizationAsync runs only if both calls complete without
                    // throwing, so a failing connector never saves on this path.
                    IReadOnlyList<WorkspaceAdminTools.Core.Models.DirectoryUser> users = await connector.GetUsersAsync();
                    IReadOnlyList<WorkspaceAdminTools.Core.Models.SharedContact> sharedContacts = await connector.GetSharedContactsAsync();
                    await viewModel.ConfigureOrganizationAsync(organization);
                    savedOrganization = organization;
                    organizationSaved = true;
                    errorTextBlock.Foreground = Brush.Parse("#166534");
                    // Counts use the N0 format, e.g. 1234 users shows as "1,234" in a culture
                    // using comma grouping; a null list counts as 0.
                    errorTextBlock.Text = $"Organization saved and connected successfully. Found {users?.Count ?? 0:N0} user(s) and {sharedContacts?.Count ?? 0:N0} shared contact(s).";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Done";
                    saveButton.IsEnabled = true;
                    cancelButton.IsVisible = false;
                }
                catch (OrganizationRecoveryRequiredException recoveryException)
                {
                    // Recovery overrides any pending Configure Anyway state, so the next Save
                    // click takes the recovery branch at the top of the handler.
                    recoveryRequired = true;
                    verificationOverrideAvailable = false;
                    verificationOverrideOrganization = null;
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text = recoveryException.Message + Environment.NewLine + Environment.NewLine + "Setup cannot continue for this domain. Recovery is the only in-app access option.";
                    errorTextBlock.IsVisible = true;
                    saveButton.Content = "Open Recovery";
                    // Open Recovery is clickable only when the view model offers a recovery
                    // action; otherwise the user can only close the wizard.
                    saveButton.IsEnabled = viewModel.OpenRecoveryAction is not null;
                    cancelButton.Content = "Close";
                    cancelButton.IsVisible = true;
                }
                catch (Exception connectorTestException)
                {
                    // Any other failure, including a null connector or a
                    // ConfigureOrganizationAsync error, keeps the tested profile for a possible
                    // override and switches the buttons into the Configure Anyway / Continue
                    // Editing pair.
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text = $"The organization was not saved because its connector verification test failed: {connectorTestException.Message}{Environment.NewLine}{Environment.NewLine}Choose Continue Editing to correct the connector, or Configure Anyway to save this organization without a successful connector test. Configure Anyway does not bypass WAT organization authorization, credential security, or local configuration validation.";
                    errorTextBlock.IsVisible = true;
                    verificationOverrideAvailable = true;
                    verificationOverrideOrganization = organization;
                    saveButton.Content = "Configure Anyway";
                    saveButton.IsEnabled = true;
                    cancelButton.Content = "Continue Editing";
                    cancelButton.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                // Reached by the not-ready exception thrown above, or by anything escaping the
                // inner handlers; it re-enables Save so the user can retry.
                saveButton.Content = "Save Organization";
                errorTextBlock.Text = ex.Message;
                errorTextBlock.IsVisible = true;
                saveButton.IsEnabled = true;
            }
        };

        ((StackPanel)((ScrollViewer)dialog.Content!).Content!).Children.Clear();
        // The previous line empties the first panel because an Avalonia control can have only one
        // parent. Detaching the text boxes, combo box and panels lets this rebuilt tree, which
        // adds the button row, adopt them.
        dialog.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Add New Org" },
                    new TextBlock { Foreground = Brushes.DimGray, Text = "Configure one Google organization per Admin Center. The connector type is final after save and cannot be changed later." },
                    new TextBlock { Text = "Name" },
                    nameTextBox,
                    new TextBlock { Text = "Domain" },
                    domainTextBox,
                    new TextBlock { Text = "Connector Type" },
                    connectorComboBox,
                    googleFieldsPanel,
                    gamFieldsPanel,
                    errorTextBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            setupGuideButton,
                            contactUsButton,
                            cancelButton,
                            saveButton
                        }
                    }
                }
            },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // ShowDialog completes only when the dialog closes, whichever button closed it.
        await dialog.ShowDialog(owner);

        // Only a saved profile triggers a refresh. Cancel, recovery and a failed save leave the
        // page selection unchanged.
        if (organizationSaved && savedOrganization is not null)
        {
            OrganizationsViewModel? viewModel = DataContext as OrganizationsViewModel;
            if (viewModel != null)
            {
                viewModel.RefreshOrganizationsList();
                // Selects the instance the wizard saved, not one looked up by Id in the refreshed
                // list.
                viewModel.SelectedOrganization = savedOrganization;
            }
        }
    }

    /// <summary>
    /// Shows a small dialog that changes only the selected organization's display name through
    /// RenameOrganizationAsync. Domain and connector type are displayed read-only.
    /// </summary>
    private async void RenameOrganizationButton_Click(object? sender, RoutedEventArgs e)
    {
        // The pattern check also binds the selected organization as current, so nothing opens when
        // no organization is selected or the DataContext is not the organizations view model.
        if (DataContext is not OrganizationsViewModel viewModel || viewModel.SelectedOrganization is not { } current)
        {
            return;
        }

        TextBox nameTextBox = new() { Width = 320, Text = current.Name };
        TextBlock errorTextBlock = new() { Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        Window? owner = Avalonia.Controls.TopLevel.GetTopLevel(this) as Window;
        if (owner == null)
        {
            errorTextBlock.Text = "The organization could not be edited because no application window was found.";
            errorTextBlock.IsVisible = true;
            return;
        }

        // As in the add wizard, the first content tree lacks the buttons and is replaced below
        // after its children are detached.
        Window dialog = new()
        {
            Title = "Edit Organization",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MinWidth = 420,
            CanResize = false,
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(20),
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Edit Organization" },
                        new TextBlock { Foreground = Brushes.DimGray, Text = "The display name and credentials can be updated. The organization domain and connector type cannot be changed." },
                        new TextBlock { Text = "Name" },
                        nameTextBox,
                        new TextBlock { Text = "Domain" },
                        new TextBlock { Text = current.Domain },
                        new TextBlock { Text = "Connector Type" },
                        new TextBlock { Text = current.ConnectorDisplayName },
                        errorTextBlock
                    }
                },
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };

        Button cancelButton = new() { Content = "Cancel", Width = 120 };
        Button contactUsButton = new() { Content = "Contact Us", Width = 120 };
        contactUsButton.Click += async (_, _) => await OpenContactUsAsync();
        Button saveButton = new()
        {
            Content = "Save Organization",
            Width = 120
        };

        // Set only when RenameOrganizationAsync completes, and read after ShowDialog returns to
        // decide whether to refresh.
        bool organizationSaved = false;

        cancelButton.Click += (_, _) => dialog.Close(false);
        saveButton.Click += async (_, _) =>
        {
            // The trimmed name must be non-blank. For example "  " becomes empty and shows "Name
            // is required." without calling the view model.
            string updatedName = nameTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(updatedName))
            {
                errorTextBlock.Text = "Name is required.";
                errorTextBlock.IsVisible = true;
                return;
            }

            try
            {
                // The dialog closes only after the rename succeeds. An exception keeps it open and
                // shows its message so the user can try another name.
                await viewModel.RenameOrganizationAsync(current, updatedName);
                organizationSaved = true;
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                errorTextBlock.Text = ex.Message;
                errorTextBlock.IsVisible = true;
            }
        };

        ((StackPanel)((ScrollViewer)dialog.Content!).Content!).Children.Clear();
        // Rebuilt tree adding the Cancel, Contact Us and Save buttons; its description text
        // differs from the first tree's.
        dialog.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Edit Organization" },
                    new TextBlock { Foreground = Brushes.DimGray, Text = "The display name can be updated. The organization domain and connector type cannot be changed." },
                    new TextBlock { Text = "Name" },
                    nameTextBox,
                    new TextBlock { Text = "Domain" },
                    new TextBlock { Text = current.Domain },
                    new TextBlock { Text = "Connector Type" },
                    new TextBlock { Text = current.ConnectorDisplayName },
                    errorTextBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            cancelButton,
                            contactUsButton,
                            saveButton
                        }
                    }
                }
            },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        await dialog.ShowDialog(owner);

        if (organizationSaved)
        {
            viewModel.RefreshOrganizationsList();
            // After refreshing, the organization is reselected by Id so the selection points at
            // the entry in the refreshed list. If no entry matches, the prior selection is kept.
            viewModel.SelectedOrganization = viewModel.Organizations.FirstOrDefault(o => o.Id == current.Id) ?? viewModel.SelectedOrganization;
        }
    }

    /// <summary>
    /// Opens the full edit dialog for the selected organization: checks its availability on open,
    /// and on save validates, tests the connector, reconciles alert-notification recipients and
    /// persists the changes. Name, domain and connector type are shown but not editable here.
    /// </summary>
    private async void EditOrganizationButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel || viewModel.SelectedOrganization is not { } current)
        {
            return;
        }

        // Owner may be null here. The null check comes later, before the buttons are created, and
        // all browse lambdas run only after the dialog has been shown over a non-null owner.
        Window? owner = Avalonia.Controls.TopLevel.GetTopLevel(this) as Window;

        Window dialog = new()
        {
            Title = "Edit Organization",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MinWidth = 420,
            CanResize = false
        };

        // The disabled combo lists only options whose type equals the saved connector type, with
        // the first one selected. The type can therefore not be switched, and
        // updated.ConnectorType normally equals current.ConnectorType on save.
        ComboBox connectorComboBox = new()
        {
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(ConnectorOption.DisplayName)),
            Width = 320,
            IsEnabled = false,
            ItemsSource = _connectorManager.GetAvailableConnectorOptions().Where(option => option.ConnectorType == current.ConnectorType).ToArray(),
            SelectedIndex = 0
        };

        TextBox nameTextBox = new() { Width = 320, Text = current.Name };
        // Domain is displayed in a disabled box but still read back when building the updated
        // profile, so the saved domain stays the original one.
        TextBox domainTextBox = new() { Width = 320, Text = current.Domain, IsEnabled = false };
        TextBox credentialsPathTextBox = CreatePathTextBox(360);
        TextBox primaryServiceAccountTextBox = CreatePathTextBox(360);
        TextBox directoryServiceAccountTextBox = CreatePathTextBox(360);
        TextBox gmailServiceAccountTextBox = CreatePathTextBox(360);
        TextBox calendarServiceAccountTextBox = CreatePathTextBox(360);
        TextBox driveServiceAccountTextBox = CreatePathTextBox(360);
        TextBox reportsServiceAccountTextBox = CreatePathTextBox(360);
        TextBox apiAdministratorEmailTextBox = new() { Width = 320, Watermark = "wataccountuser@contoso.com", Text = current.GoogleApi?.AdministratorEmail ?? "" };
        string originalCredentialsPath = current.GoogleApi?.CredentialsPath ?? string.Empty;
        string originalPrimaryServiceAccountPath = current.GoogleApi?.PrimaryServiceAccountPath ?? string.Empty;
        string originalDirectoryServiceAccountPath = current.GoogleApi?.DirectoryServiceAccountPath ?? string.Empty;
        string originalGmailServiceAccountPath = current.GoogleApi?.GmailServiceAccountPath ?? string.Empty;
        string originalCalendarServiceAccountPath = current.GoogleApi?.CalendarServiceAccountPath ?? string.Empty;
        string originalDriveServiceAccountPath = current.GoogleApi?.DriveServiceAccountPath ?? string.Empty;
        string originalReportsServiceAccountPath = current.GoogleApi?.ReportsServiceAccountPath ?? string.Empty;

        // Unlike the add wizard, the OAuth row here uses BrowseJsonAsync, and the Calendar row is
        // placed last.
        StackPanel googleFieldsPanel = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Foreground = Brushes.DimGray, Text = "Update the OAuth credentials JSON and service account JSON files used for this organization. The Primary Service Account is required; the other service account paths are optional." },
                new TextBlock { Text = "OAuth Credentials Path" },
                CreateFilePathRow(credentialsPathTextBox, "Browse OAuth", async (_, _) => await BrowseJsonAsync(credentialsPathTextBox, "Select OAuth Credentials JSON")),
                new TextBlock { Text = "API Administrator Email" },
                apiAdministratorEmailTextBox,
                new TextBlock { Text = "Primary Service Account Path" },
                CreateFilePathRow(primaryServiceAccountTextBox, "Browse Primary", async (_, _) => await BrowseServiceAccountAsync(owner!, primaryServiceAccountTextBox, "Select Primary Service Account JSON")),
                new TextBlock { Text = "Directory Service Account Path" },
                CreateFilePathRow(directoryServiceAccountTextBox, "Browse Directory", async (_, _) => await BrowseServiceAccountAsync(owner!, directoryServiceAccountTextBox, "Select Directory Service Account JSON")),
                new TextBlock { Text = "Gmail Service Account Path" },
                CreateFilePathRow(gmailServiceAccountTextBox, "Browse Gmail", async (_, _) => await BrowseServiceAccountAsync(owner!, gmailServiceAccountTextBox, "Select Gmail Service Account JSON")),
                new TextBlock { Text = "Drive Service Account Path" },
                CreateFilePathRow(driveServiceAccountTextBox, "Browse Drive", async (_, _) => await BrowseServiceAccountAsync(owner!, driveServiceAccountTextBox, "Select Drive Service Account JSON")),
                new TextBlock { Text = "Reports Service Account Path" },
                CreateFilePathRow(reportsServiceAccountTextBox, "Browse Reports", async (_, _) => await BrowseServiceAccountAsync(owner!, reportsServiceAccountTextBox, "Select Reports Service Account JSON")),
                new TextBlock { Text = "Calendar Service Account Path" },
                CreateFilePathRow(calendarServiceAccountTextBox, "Browse Calendar", async (_, _) => await BrowseServiceAccountAsync(owner!, calendarServiceAccountTextBox, "Select Calendar Service Account JSON"))
            }
        };

        TextBox gamExecutableTextBox = CreatePathTextBox(360);
        TextBox gamConfigurationFolderTextBox = CreatePathTextBox(360);
        string originalManagedGamConfigurationBundlePath = current.Gam?.ManagedConfigurationBundlePath ?? string.Empty;
        ObservableCollection<string> gamSections = new();
        ComboBox gamSectionComboBox = new()
        {
            ItemsSource = gamSections,
            Width = 360
        };
        // The GAM panel's initial visibility already follows the saved connector type and is set
        // again explicitly after the fields are filled.
        StackPanel gamFieldsPanel = new()
        {
            IsVisible = current.ConnectorType == ConnectorType.Gam,
            Spacing = 8,
            Children =
            {
                new TextBlock { Foreground = Brushes.DimGray, Text = "GAM is detected when you browse for the executable, then the GAM Admin child profile is chosen from gam.cfg or the discovered configuration folder." },
                new TextBlock { Text = "GAM Executable Path" },
                CreateFilePathRow(gamExecutableTextBox, "Browse GAM", async (_, _) =>
                {
                    // Same executable-browse flow as in the add wizard: reset the folder and
                    // sections, detect a configuration folder from the chosen executable, and load
                    // its sections if one is found.
                    IStorageProvider provider = owner!.StorageProvider;
                    IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Select GAM Executable",
                        AllowMultiple = false
                    });

                    IStorageFile? file = files.FirstOrDefault();
                    if (file == null)
                    {
                        return;
                    }

                    gamExecutableTextBox.Text = file.TryGetLocalPath() ?? file.Name;
                    gamConfigurationFolderTextBox.Text = string.Empty;
                    gamSections.Clear();
                    gamSectionComboBox.SelectedItem = null;

                    string? detectedFolder = DetectGamConfigurationDirectory(gamExecutableTextBox.Text);
                    if (!string.IsNullOrWhiteSpace(detectedFolder))
                    {
                        gamConfigurationFolderTextBox.Text = detectedFolder;
                        LoadGamSections(detectedFolder!, gamSections, gamSectionComboBox);
                    }
                    else
                    {
                        gamConfigurationFolderTextBox.Text = string.Empty;
                        gamSections.Clear();
                        gamSectionComboBox.SelectedItem = null;
                    }
                }),
                new TextBlock { Text = "GAM Configuration Folder" },
                CreateFilePathRow(gamConfigurationFolderTextBox, "Browse Folder", async (_, _) =>
                {
                    IStorageProvider provider = owner!.StorageProvider;
                    IReadOnlyList<IStorageFolder> folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "Select GAM Configuration Folder",
                        AllowMultiple = false
                    });

                    IStorageFolder? folder = folders.FirstOrDefault();
                    if (folder == null)
                    {
                        return;
                    }

                    gamConfigurationFolderTextBox.Text = folder.TryGetLocalPath() ?? folder.Name;
                    LoadGamSections(gamConfigurationFolderTextBox.Text, gamSections, gamSectionComboBox);
                }),
                new TextBlock { Text = "GAM Section" },
                gamSectionComboBox
            }
        };

        // Shared message area for validation errors, connector failures and the override notice.
        SelectableTextBlock errorTextBlock = new() { Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Shows the stored-recipient warning and returns true to go ahead. It is true immediately
        // when no real recipient is passed, and after a dialog only when "Use Local Folder" is
        // clicked.
        async Task<bool?> ShowSavedOrganizationAlertWarningAsync(IReadOnlyList<string> alertRecipients)
        {
            if (alertRecipients.Count > 0)
                alertRecipients = alertRecipients.Where(address => !string.IsNullOrWhiteSpace(address) && !address.TrimStart().StartsWith("*", StringComparison.Ordinal)).ToArray();
            if (alertRecipients.Count == 0)
                return true;
            // Stays false when the dialog closes through Cancel, Escape (IsCancel) or the title
            // bar, so only the explicit button confirms.
            bool confirmed = false;
            Window confirmationDialog = new()
            {
                Title = "Missing Stored Alert Recipient",
                Width = 560,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new StackPanel { Margin = new Thickness(20), Spacing = 10, Children = {
                    new TextBlock { Text = "Missing Stored Alert Recipient", FontWeight = FontWeight.Bold },
                    new TextBlock { Text = $"A saved alert-notification recipient is no longer available in \"{(DataContext as OrganizationsViewModel)?.SelectedOrganization?.DisplayName ?? "this organization"}\". Import the current user file from Bulk User Settings to refresh the stored recipient names.", TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = {
                        new Button { Content = "Cancel", Width = 120, IsCancel = true },
                        CreateContactUsButton(),
                        new Button { Content = "Use Local Folder", Width = 120 }
                    } }
                } }
            };
            ((Button)((StackPanel)((StackPanel)confirmationDialog.Content!).Children[2]).Children[0]).Click += (_, _) => confirmationDialog.Close(false);
            ((Button)((StackPanel)((StackPanel)confirmationDialog.Content!).Children[2]).Children[2]).Click += (_, _) => { confirmed = true; confirmationDialog.Close(); };
            // The warning is modal over the edit dialog, and the method resumes only after the
            // warning closes. The buttons above are found by position, with the row at index 2,
            // Cancel at 0 and "Use Local Folder" at 2, so reordering them breaks the wiring.
            await confirmationDialog.ShowDialog(dialog);
            return confirmed;
        }

        // Attached after the combo's initial selection was set in its initializer, so this handler
        // does not fill the fields at startup; that is done by the assignments below.
        connectorComboBox.SelectionChanged += (_, _) =>
        {
            ConnectorOption? option = connectorComboBox.SelectedItem as ConnectorOption;
            if (option == null)
            {
                googleFieldsPanel.IsVisible = false;
                gamFieldsPanel.IsVisible = false;
                return;
            }

            googleFieldsPanel.IsVisible = option.ConnectorType == ConnectorType.GoogleApi;
            gamFieldsPanel.IsVisible = option.ConnectorType == ConnectorType.Gam;
            gamExecutableTextBox.Text = current.Gam?.ExecutablePath ?? string.Empty;
            gamConfigurationFolderTextBox.Text = current.Gam?.ConfigurationDirectory ?? string.Empty;
            LoadGamSections(gamConfigurationFolderTextBox.Text, gamSections, gamSectionComboBox);
            // When no section is stored, the first loaded section is chosen; otherwise the stored
            // section name is selected.
            gamSectionComboBox.SelectedItem = string.IsNullOrWhiteSpace(current.Gam?.Section) ? gamSections.FirstOrDefault() : current.Gam?.Section;
        };

        // Fills every field from the saved profile, using an empty string when the Google API or
        // GAM settings object is null.
        credentialsPathTextBox.Text = current.GoogleApi?.CredentialsPath ?? string.Empty;
        primaryServiceAccountTextBox.Text = current.GoogleApi?.PrimaryServiceAccountPath ?? string.Empty;
        directoryServiceAccountTextBox.Text = current.GoogleApi?.DirectoryServiceAccountPath ?? string.Empty;
        gmailServiceAccountTextBox.Text = current.GoogleApi?.GmailServiceAccountPath ?? string.Empty;
        calendarServiceAccountTextBox.Text = current.GoogleApi?.CalendarServiceAccountPath ?? string.Empty;
        driveServiceAccountTextBox.Text = current.GoogleApi?.DriveServiceAccountPath ?? string.Empty;
        reportsServiceAccountTextBox.Text = current.GoogleApi?.ReportsServiceAccountPath ?? string.Empty;
        gamExecutableTextBox.Text = current.Gam?.ExecutablePath ?? string.Empty;
        gamConfigurationFolderTextBox.Text = current.Gam?.ConfigurationDirectory ?? string.Empty;
        LoadGamSections(gamConfigurationFolderTextBox.Text, gamSections, gamSectionComboBox);
        // The sections are loaded from the saved configuration folder first so the stored section
        // name can be matched against them.
        gamSectionComboBox.SelectedItem = current.Gam?.Section;
        googleFieldsPanel.IsVisible = current.ConnectorType == ConnectorType.GoogleApi;
        gamFieldsPanel.IsVisible = current.ConnectorType == ConnectorType.Gam;

        // The fields above are filled before this check, but nothing is shown without an owner
        // Window, so the handler returns here.
        if (owner == null)
        {
            errorTextBlock.Text = "The organization could not be edited because no application window was found.";
            errorTextBlock.IsVisible = true;
            return;
        }

        Button cancelButton = new() { Content = "Cancel", Width = 120 };
        Button contactUsButton = new() { Content = "Contact Us", Width = 120 };
        contactUsButton.Click += async (_, _) => await OpenContactUsAsync();
        Button saveButton = new()
        {
            Content = "Save Organization",
            Width = 120
        };

        // Availability row, filled in by RefreshEnabledStatusAsync after the dialog opens.
        StackPanel enabledStatusRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock enabledStatusText = new()
        {
            Foreground = Brushes.DimGray,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Tag showing a recognised status. It starts with the "Available" text and is hidden until
        // the check sets its text and makes it visible.
        Border enabledStatusBorder = new()
        {
            BorderBrush = Brushes.DarkGreen,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Background = Brushes.LightGreen,
            Padding = new Thickness(8, 2),
            Child = new TextBlock
            {
                Text = "Available",
                Foreground = Brushes.DarkGreen,
                FontWeight = FontWeight.Bold
            }
        };

        // Tags the border and the label with the "availability-tag" class so styles can target
        // them.
        enabledStatusBorder.Classes.Add("availability-tag");

        // Checks the organization's status through the view model and shows
        // SelectedOrganizationStatusText. Save is disabled for the duration so nothing is saved
        // while the check is still running.
        async Task RefreshEnabledStatusAsync()
        {
            enabledStatusText.Text = "Checking...";
            enabledStatusBorder.IsVisible = false;
            saveButton.Content = "Testing connection...";
            saveButton.IsEnabled = false;

            if (DataContext is not OrganizationsViewModel viewModel)
            {
                enabledStatusText.Text = "Unknown";
                return;
            }

            // The result is read from the view model's SelectedOrganizationStatusText property
            // after the await, not from a return value.
            await viewModel.CheckOrganizationStatusAsync(current);
            enabledStatusText.Text = viewModel.SelectedOrganizationStatusText;
            // The tag appears only for the exact texts "Available" or "Approval required", and
            // only if its child is still a TextBlock. Any other status is shown as plain text
            // alone.
            if ((enabledStatusText.Text == "Available" || enabledStatusText.Text == "Approval required") && enabledStatusBorder.Child is TextBlock tagText)
            {
                tagText.Text = enabledStatusText.Text;
                enabledStatusBorder.IsVisible = true;
            }

            saveButton.Content = "Save Organization";
            saveButton.IsEnabled = true;
        }

        TextBlock availabilityLabel = new()
        {
            Text = "Availability status:",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };

        availabilityLabel.Classes.Add("availability-tag");

        // Row order is label, then tag, then plain status text; the margin separates the tag from
        // the label.
        enabledStatusBorder.Margin = new Thickness(10, 0, 0, 0);
        enabledStatusRow.Children.Add(availabilityLabel);
        enabledStatusRow.Children.Add(enabledStatusBorder);
        enabledStatusRow.Children.Add(enabledStatusText);

        bool organizationSaved = false;

        // Running the check on Opened lets the window appear first, then update once the status
        // arrives.
        dialog.Opened += async (_, _) => await RefreshEnabledStatusAsync();

        cancelButton.Click += (_, _) => dialog.Close(false);
        // Save handler: builds the updated profile, validates it, tests the connector and
        // reconciles alert recipients before saving. Every early return restores the Save caption
        // and re-enables the button.
        saveButton.Click += async (_, _) =>
        {
            ConnectorOption? selectedOption = connectorComboBox.SelectedItem as ConnectorOption;
            if (selectedOption == null)
            {
                errorTextBlock.Text = "Select a connector type.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // IsEnabled is carried over from the saved profile, whereas the add wizard always sets
            // it to true. Every other field comes from the form, trimmed, with null text becoming
            // an empty string.
            OrganizationProfile updated = new OrganizationProfile
            {
                Name = nameTextBox.Text?.Trim() ?? string.Empty,
                Domain = domainTextBox.Text?.Trim() ?? string.Empty,
                ConnectorType = selectedOption.ConnectorType,
                IsEnabled = current.IsEnabled,
                GoogleApi = new GoogleApiConnectorSettings
                {
                    CredentialsPath = credentialsPathTextBox.Text?.Trim() ?? string.Empty,
                    PrimaryServiceAccountPath = primaryServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    AdministratorEmail = apiAdministratorEmailTextBox.Text?.Trim() ?? string.Empty,
                    DirectoryServiceAccountPath = directoryServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    GmailServiceAccountPath = gmailServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    DriveServiceAccountPath = driveServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    ReportsServiceAccountPath = reportsServiceAccountTextBox.Text?.Trim() ?? string.Empty,
                    CalendarServiceAccountPath = calendarServiceAccountTextBox.Text?.Trim() ?? string.Empty
                },
                Gam = new GamConnectorSettings
                {
                    ExecutablePath = gamExecutableTextBox.Text?.Trim() ?? string.Empty,
                    ConfigurationDirectory = gamConfigurationFolderTextBox.Text?.Trim() ?? string.Empty,
                    Section = gamSectionComboBox.SelectedItem?.ToString()?.Trim() ?? string.Empty
                }
            };

            IReadOnlyList<string> errors = _connectorManager.Validate(updated);

            if (errors.Count > 0)
            {
                errorTextBlock.Text = string.Join(Environment.NewLine, errors);
                errorTextBlock.IsVisible = true;
                return;
            }

            try
            {
                // Save stays disabled during the connector test and the recipient prompts; each
                // exit path below re-enables it.
                saveButton.IsEnabled = false;
                saveButton.Content = "Testing connection...";

                // The not-ready case throws to the outer catch, which resets the button and shows
                // the message.
                if (DataContext is not OrganizationsViewModel viewModel)
                    throw new InvalidOperationException("The organization page is not ready. Close this window and try again.");

                try
                {
                    IOrganizationConnector connector = _connectorManager.CreateConnector(updated)
                        ?? throw new InvalidOperationException("Unable to create the configured connector.");

                    // The fetched users also serve as the directory against which selected alert
                    // recipients are checked below.
                    IReadOnlyList<WorkspaceAdminTools.Core.Models.DirectoryUser> users = await connector.GetUsersAsync();
                    IReadOnlyList<WorkspaceAdminTools.Core.Models.SharedContact> sharedContacts = await connector.GetSharedContactsAsync();
                    // Starts true only when the connector type changed, and with the filtered
                    // combo it is false whenever the types match. It is later passed to
                    // ConfigureOrganizationAsync as ignoreManagedBundleUpdates.
                    bool alertRecipientConfirmed = updated.ConnectorType != current.ConnectorType;
                    // Previously stored recipients come from the list if it is non-empty, else
                    // from the single AlertNotificationRecipient if it has text, else the result
                    // is empty.
                    IReadOnlyList<string> previouslySelectedAlertRecipients = current.AlertNotificationRecipients.Any()
                        ? current.AlertNotificationRecipients
                        : current.AlertNotificationRecipient is { Length: > 0 } previousRecipient ? [previousRecipient] : [];
                    IReadOnlyList<string> selectedAlertRecipients = (viewModel.SelectedAlertNotificationRecipients.Any()
                        ? viewModel.SelectedAlertNotificationRecipients
                        : viewModel.AlertNotificationRecipientUsers
                            .Where(user => user.DisplayName == "** All Org Users Are an Alert Notification Recipient **")
                            .Select(user => user.PrimaryEmail))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    IReadOnlyList<string> unavailableSelectedAlertRecipients = selectedAlertRecipients
                        .Where(address => !users.Any(user => string.Equals(user.PrimaryEmail, address, StringComparison.OrdinalIgnoreCase)))
                        .ToArray();
                    if (unavailableSelectedAlertRecipients.Count > 0)
                    {
                        // The message names the single missing address or lists several, one per
                        // line. The buttons are found by position below: the row at index 3,
                        // Cancel at 1 and "Use Local Folder" at 2, with Contact Us at 0.
                        Window warningDialog = new()
                        {
                            Title = "Alert Notification Recipient Missing",
                            Width = 560,
                            SizeToContent = SizeToContent.Height,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            CanResize = false,
                            Content = new StackPanel
                            {
                                Margin = new Thickness(20),
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock { Text = "Alert-notification recipient is unavailable", FontWeight = FontWeight.Bold },
                new TextBlock { TextWrapping = TextWrapping.Wrap, Text = unavailableSelectedAlertRecipients.Count == 1 ? $"The selected alert-notification recipient ({unavailableSelectedAlertRecipients[0]}) is not in this organization's user directory. Import an updated user CSV from Bulk User Settings to select a valid recipient." : $"These selected alert-notification recipients are not in this organization's user directory:{Environment.NewLine}{string.Join(Environment.NewLine, unavailableSelectedAlertRecipients)}{Environment.NewLine}{Environment.NewLine}Import an updated user CSV from Bulk User Settings to select valid recipients." },
                                    new TextBlock { Text = "Choose Cancel to correct the selected recipient, or Use Local Folder to save the organization without opening Bulk User Settings.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                        Spacing = 10,
                                        Children =
                                        {
                                            CreateContactUsButton(),
                                            new Button { Content = "Cancel", Width = 120, IsCancel = true },
                                            new Button { Content = "Use Local Folder", Width = 120 }
                                        }
                                    }
                                }
                            }
                        };

                        // Stays false for Cancel, Escape or closing the window, any of which stops
                        // the save.
                        bool useLocalFolder = false;
                        ((Button)((StackPanel)((StackPanel)warningDialog.Content!).Children[3]).Children[1]).Click += (_, _) => warningDialog.Close(false);
                        ((Button)((StackPanel)((StackPanel)warningDialog.Content!).Children[3]).Children[2]).Click += (_, _) =>
                        {
                            useLocalFolder = true;
                            warningDialog.Close();
                        };
                        await warningDialog.ShowDialog(dialog);
                        // Declining the warning stops the save but keeps the edit dialog open for
                        // corrections.
                        if (!useLocalFolder)
                        {
                            saveButton.Content = "Save Organization";
                            saveButton.IsEnabled = true;
                            return;
                        }
                        // Continuing drops the unavailable addresses case-insensitively, so only
                        // recipients found in the directory take part in the next check.
                        selectedAlertRecipients = selectedAlertRecipients.Except(unavailableSelectedAlertRecipients, StringComparer.OrdinalIgnoreCase).ToArray();
                    }
                    if (selectedAlertRecipients.Count > 0 &&
                        updated.ConnectorType == current.ConnectorType &&
                        updated.GoogleApi?.AdministratorEmail == current.GoogleApi?.AdministratorEmail &&
                        previouslySelectedAlertRecipients.Any(address => !selectedAlertRecipients.Contains(address, StringComparer.OrdinalIgnoreCase)))
                    {
                        bool? useFallback = await ShowSavedOrganizationAlertWarningAsync(previouslySelectedAlertRecipients);
                        // Any answer other than true cancels the save. A true result, including
                        // the one returned without a dialog when only "*"-prefixed stored entries
                        // exist, marks the recipients as confirmed.
                        if (useFallback != true)
                        {
                            saveButton.Content = "Save Organization";
                            saveButton.IsEnabled = true;
                            return;
                        }
                        alertRecipientConfirmed = true;
                    }

                    // A changed connector type goes through migration; otherwise the profile is
                    // configured in place with the confirmation flag.
                    if (updated.ConnectorType != current.ConnectorType)
                    {
                        await viewModel.MigrateOrganizationConnectorAsync(current, updated);
                    }
                    else
                    {
                        await viewModel.ConfigureOrganizationAsync(updated, ignoreManagedBundleUpdates: alertRecipientConfirmed);
                    }

                    // The dialog closes only after persistence succeeds, and the flag makes the
                    // caller refresh and reselect afterwards.
                    organizationSaved = true;
                    dialog.Close(true);
                }
                catch (OrganizationRecoveryRequiredException)
                {
                    // The dialog is closed before opening recovery so the recovery UI is not
                    // hidden behind this modal window.
                    dialog.Close(false);
                    if (DataContext is OrganizationsViewModel ownerViewModel && ownerViewModel.OpenRecoveryAction is not null)
                        await ownerViewModel.OpenRecoveryAction();
                }
                catch (Exception ex)
                {
                    // Any test or save failure shows the error first and then asks whether to
                    // configure anyway, within the same click.
                    saveButton.Content = "Save Organization";
                    errorTextBlock.Foreground = Brushes.Firebrick;
                    errorTextBlock.Text = $"The organization was not used because its connector verification test failed: {ex.Message}{Environment.NewLine}{Environment.NewLine}Choose Cancel to correct the connector, or Configure Anyway to edit without a successful connector test. Configure Anyway does not bypass WAT organization authorization, credential security, or local configuration validation.";
                    errorTextBlock.IsVisible = true;
                    // The edit dialog stays open while the Configure Anyway prompt is shown.
                    bool configureAnyway = await ShowConfigureAnywayConfirmationAsync(dialog, updated.DisplayName);
                    // Declining leaves the message visible and re-enables Save so the settings can
                    // be corrected.
                    if (!configureAnyway)
                    {
                        saveButton.IsEnabled = true;
                        saveButton.Content = "Save Organization";
                        return;
                    }
                    try
                    {
                        // The override save passes no ignoreManagedBundleUpdates argument and runs
                        // no connector test.
                        await viewModel.ConfigureOrganizationAsync(updated);
                        organizationSaved = true;
                        errorTextBlock.Foreground = Brush.Parse("#92400E");
                        errorTextBlock.Text = "Organization configured with connector verification skipped. Verify this organization before relying on connector-dependent operations.";
                        errorTextBlock.IsVisible = true;
                        // The dialog closes right after setting the notice, and the caller
                        // refreshes the list because organizationSaved is true.
                        dialog.Close(true);
                    }
                    catch (OrganizationRecoveryRequiredException)
                    {
                        // Recovery here is handled like in the verified path: close the edit
                        // dialog, then run the view model's recovery action if there is one.
                        dialog.Close(false);
                        if (viewModel.OpenRecoveryAction is not null)
                            await viewModel.OpenRecoveryAction();
                    }
                    catch (Exception overrideException)
                    {
                        saveButton.Content = "Save Organization";
                        errorTextBlock.Foreground = Brushes.Firebrick;
                        errorTextBlock.Text = $"The organization could not be configured: {overrideException.Message}";
                        errorTextBlock.IsVisible = true;
                        saveButton.IsEnabled = true;
                    }
                    // Returns so the outer catch does not handle this failure a second time.
                    return;
                }
            }
            catch (Exception ex)
            {
                // Handles the not-ready exception and anything thrown by the inner handlers
                // themselves, and restores Save for another try.
                saveButton.Content = "Save Organization";
                errorTextBlock.Text = ex.Message;
                errorTextBlock.IsVisible = true;
                saveButton.IsEnabled = true;
            }
        };

        // Content is assigned once, after all handlers are wired, so no detaching and rebuilding
        // is needed as in the other two dialogs. Each read-only value sits in its own tinted
        // Border with a bold heading and a note.
        dialog.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Edit Organization", FontSize = 18, FontWeight = FontWeight.Bold },
                    new TextBlock { Foreground = Brushes.DimGray, Text = "Update the saved provider settings. The connector type remains fixed after save. If the account name for the organization (typically not the domain name itself but may be the same) is updated, all firms that were assigned to this organization will automatically be assigned to your newly named organization." },
                    new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = "Name", FontWeight = FontWeight.Bold },
                            new TextBlock { Text = " (click the \"Rename\" button below to change this value)" }
                        }
                    },
                    new Border
                    {
                        Background = Brushes.AliceBlue,
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                nameTextBox
                            }
                        }
                    },
                    new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = "Domain", FontWeight = FontWeight.Bold },
                            new TextBlock { Text = " (cannot be changed after creation)" }
                        }
                    },
                    new Border
                    {
                        Background = Brushes.AliceBlue,
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                domainTextBox
                            }
                        }
                    },
                    new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = "Connector Type", FontWeight = FontWeight.Bold },
                            new TextBlock { Text = " (cannot be changed after creation)" }
                        }
                    },
                    new Border
                    {
                        Background = Brushes.AliceBlue,
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                connectorComboBox
                            }
                        }
                    },
                    googleFieldsPanel,
                    gamFieldsPanel,
                    new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = "Availability", FontWeight = FontWeight.Bold },
                            new TextBlock { Text = " (updated on save)", FontStyle = FontStyle.Italic }
                        }
                    },
                    new Border
                    {
                        Background = Brushes.AliceBlue,
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                enabledStatusRow
                            }
                        }
                    },
                    errorTextBlock,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            cancelButton,
                            contactUsButton,
                            saveButton,
                        }
                    }
                }
            },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // Awaiting the modal dialog keeps this handler paused until a button closes it.
        await dialog.ShowDialog(owner);

        if (organizationSaved)
        {
            // After a save the list is refreshed, the organization is reselected by Id, and the
            // page fields are repopulated from the new selection.
            viewModel.RefreshOrganizationsList();
            viewModel.SelectedOrganization = viewModel.Organizations.FirstOrDefault(o => o.Id == current.Id) ?? viewModel.SelectedOrganization;
            viewModel.PopulateOrganizationFields();
        }

    }
}

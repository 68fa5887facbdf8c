/*
 * Builds and runs the modal dialog that edits the organization selected on the page; all of its
 * controls are created in code. The handler clones the selected organization and fills text boxes,
 * a connector combo box and the GAM fields from the clone. Local functions and event lambdas share
 * those controls as captured state. Changing the connector switches between the Google API fields
 * and the GAM fields. Save builds a ProfileDocument from the controls and passes it, with the
 * document for the current selection, to the profile manager, while Delete asks for confirmation
 * first. When the dialog closes with true, the view model reloads and the edited organization is
 * selected again by Id.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.GamEngine;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Storage;
using WorkspaceAdminTools.Models.Cloud;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// This is an async void click handler, so an exception thrown after an await has no Task to
    /// return to. The save and delete lambdas therefore catch their own failures and show them in
    /// the dialog's error text.
    /// </summary>
    private async void OnEditOrganizationClicked(object? sender, RoutedEventArgs e)
    {
        // The dialog needs an owner Window so it can be shown modally and centered on it. If this
        // control is not hosted in a Window, the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // There is nothing to edit without the expected view model and a current selection. The vm
        // captured here is also used by the save and delete lambdas below.
        if (DataContext is not OrganizationsViewModel vm ||
            vm.SelectedOrganization is null)
        {
            return;
        }

        // Edits go into a clone so that typing in the dialog never changes the page's selected
        // organization. The clone's Id is used after the dialog closes to find the reloaded entry.
        var updated = vm.SelectedOrganization.Clone();

        // The saved paths are read once, before any control exists, and only seed the path boxes.
        // Save reads the boxes, not these locals.
        var originalCredentialsPath = updated.GoogleApi.CredentialsPath;
        var originalPrimaryServiceAccountPath =
            updated.GoogleApi.PrimaryServiceAccountPath;
        var originalDirectoryServiceAccountPath =
            updated.GoogleApi.DirectoryServiceAccountPath;
        var originalGmailServiceAccountPath =
            updated.GoogleApi.GmailServiceAccountPath;
        var originalCalendarServiceAccountPath =
            updated.GoogleApi.CalendarServiceAccountPath;
        var originalDriveServiceAccountPath =
            updated.GoogleApi.DriveServiceAccountPath;
        var originalReportsServiceAccountPath =
            updated.GoogleApi.ReportsServiceAccountPath;

        // The name and domain boxes start from the clone's values. Save trims them and turns a
        // null Text into an empty string.
        var nameTextBox =
            new TextBox
            {
                Text = updated.Name,
                PlaceholderText = "Organization name"
            };

        var domainTextBox =
            new TextBox
            {
                Text = updated.Domain,
                PlaceholderText = "example.com"
            };

        // This is the primary service-account path box. In the Google panel it is paired with the
        // Browse button below.
        var primaryServiceAccountTextBox =
            CreatePathTextBox(
                originalPrimaryServiceAccountPath,
                "/path/to/primary-service-account.json");

        // Each Browse button gets a Click lambda further down that passes its own text box to
        // BrowseForFile.
        var browsePrimaryServiceAccountButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };


        // This is the administrator email shown under the Google panel's impersonation label,
        // seeded from the clone's GoogleApi settings.
        var apiAdministratorEmailTextBox =
            new TextBox
            {
                Text = updated.GoogleApi.AdministratorEmail,
                PlaceholderText = "admin@example.com"
            };

        // The per-service override boxes all follow one pattern: each is seeded from the matching
        // saved path and paired with its own Browse button.
        var gmailServiceAccountTextBox =
            CreatePathTextBox(
                originalGmailServiceAccountPath,
                "Optional Gmail service-account override");

        var directoryServiceAccountTextBox =
            CreatePathTextBox(
                originalDirectoryServiceAccountPath,
                "Optional Directory service-account override");

        var driveServiceAccountTextBox =
            CreatePathTextBox(
                originalDriveServiceAccountPath,
                "Optional Drive service-account override");

        var reportsServiceAccountTextBox =
            CreatePathTextBox(
                originalReportsServiceAccountPath,
                "Optional Reports service-account override");

        var browseGmailServiceAccountButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        var browseDirectoryServiceAccountButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        var browseDriveServiceAccountButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        var browseReportsServiceAccountButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        var calendarServiceAccountTextBox =
            CreatePathTextBox(
                originalCalendarServiceAccountPath,
                "Optional Calendar service-account override");

        var browseCalendarServiceAccountButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        // Each lambda captures a different text box, so one BrowseForFile routine serves every
        // service-account field and the legacy credentials field.
        browsePrimaryServiceAccountButton.Click +=
            (_, _) =>
                BrowseForFile(
                    primaryServiceAccountTextBox);

        browseDirectoryServiceAccountButton.Click +=
            (_, _) =>
                BrowseForFile(
                    directoryServiceAccountTextBox);

        browseGmailServiceAccountButton.Click +=
            (_, _) =>
                BrowseForFile(
                    gmailServiceAccountTextBox);

        browseCalendarServiceAccountButton.Click +=
            (_, _) =>
                BrowseForFile(
                    calendarServiceAccountTextBox);

        browseDriveServiceAccountButton.Click +=
            (_, _) =>
                BrowseForFile(
                    driveServiceAccountTextBox);

        browseReportsServiceAccountButton.Click +=
            (_, _) =>
                BrowseForFile(
                    reportsServiceAccountTextBox);

        // The connector choices come from the connector manager. The combo box preselects the
        // option whose Id matches the clone's Connector, ignoring case. If no Id matches, nothing
        // is selected, and the rest of the dialog treats that as Google Workspace.
        var connectors =
    _connectorManager.GetConnectorOptions();

        var connectorComboBox =
            new ComboBox
            {
                ItemsSource = connectors,
                SelectedItem =
                    connectors.FirstOrDefault(
                        connector =>
                            string.Equals(
                                connector.Id,
                                updated.Connector,
                                StringComparison.OrdinalIgnoreCase)),
                HorizontalAlignment =
                    HorizontalAlignment.Stretch
            };

        // This is the legacy OAuth client path box, shown last in the Google panel under the
        // Advanced / Legacy heading.
        var credentialsPathTextBox =
            CreatePathTextBox(
                originalCredentialsPath,
                "/path/to/oauth-credentials.json");

        var browseButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        browseButton.Click +=
            (_, _) =>
                BrowseForFile(
                    credentialsPathTextBox);

        // The GAM executable box starts with the clone's executable path. Save compares its
        // trimmed text against the stored path to decide whether the executable changed.
        var gamExecutableTextBox =
            new TextBox
            {
                Text = updated.Gam.ExecutablePath,
                PlaceholderText = "/path/to/gam"
            };

        var browseExecutableButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        // A non-blank ManagedConfigurationBundlePath marks the profile as backed by an imported
        // deployment bundle. This flag is taken once when the dialog opens. It decides what the
        // folder box shows, how the sections are filled and whether Save keeps the bundle.
        var managedBundleImported =
            !string.IsNullOrWhiteSpace(updated.Gam.ManagedConfigurationBundlePath);

        // This copy lets Save put the bundle path back onto the edited GAM configuration when the
        // folder box is left blank.
        var originalManagedGamConfigurationBundlePath =
            updated.Gam.ManagedConfigurationBundlePath;

        // When this profile references an imported deployment bundle, keep the
        // on-disk bundle path out of the folder field and show a placeholder
        // instead.
        var gamConfigurationFolderTextBox =
            new TextBox
            {
                Text = managedBundleImported
                    ? string.Empty
                    : updated.Gam.ConfigurationDirectory,
                PlaceholderText = managedBundleImported
                    ? "Imported deployment file — browse or paste a path to replace"
                    : "/path/to/gam/configuration"
            };

        // Its Click handler is attached only after the initial section list has been filled,
        // further down.
        var browseGamConfigurationFolderButton =
            new Button
            {
                Content = "Browse",
                MinWidth = 90
            };

        // The collection is observable, so LoadGamSections and the bundle branch can change the
        // items in place and the combo box follows without ItemsSource being reassigned.
        var gamSections =
            new ObservableCollection<string>();

        var gamSectionComboBox =
            new ComboBox
            {
                ItemsSource = gamSections,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

        // The Google panel holds the primary account, the impersonation email, the per-service
        // overrides and the legacy credentials. Save passes this panel itself to
        // GoogleApiConfiguration to build the edited Google settings.
        var googleFieldsPanel =
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    CreateSectionHeading(
                        "Primary API configuration",
                        "Use one domain-wide-delegated service account for normal Workspace administration."),

                    CreatePathField(
                        "Primary service-account JSON",
                        primaryServiceAccountTextBox,
                        browsePrimaryServiceAccountButton),

                    CreateField(
                        "Administrator email used for API impersonation",
                        apiAdministratorEmailTextBox),

                    CreateSectionHeading(
                        "Optional Overrides",
                        "Normally leave these blank. Use an override only when a specific Workspace service uses a different service account from the primary service account."),

                    CreatePathField(
                        "Directory service-account JSON",
                        directoryServiceAccountTextBox,
                        browseDirectoryServiceAccountButton),

                    CreatePathField(
                        "Gmail service-account JSON",
                        gmailServiceAccountTextBox,
                        browseGmailServiceAccountButton),

                    CreatePathField(
                        "Calendar service-account JSON",
                        calendarServiceAccountTextBox,
                        browseCalendarServiceAccountButton),

                    CreatePathField(
                        "Drive service-account JSON",
                        driveServiceAccountTextBox,
                        browseDriveServiceAccountButton),

                    CreatePathField(
                        "Reports service-account JSON",
                        reportsServiceAccountTextBox,
                        browseReportsServiceAccountButton),

                    CreateSectionHeading(
                        "Advanced / Legacy",
                        "Legacy OAuth client credentials are retained for compatibility with older workflows. Most organizations should leave this blank."),

                    CreatePathField(
                        "Legacy OAuth client JSON",
                        credentialsPathTextBox,
                        browseButton)
                }
            };

        // Picking an executable fills the box and then starts the local function further down
        // without awaiting it. That function stores the path as the managed engine's executable
        // when Managed is the selected engine. C# allows a local function to be called before its
        // declaration.
        browseExecutableButton.Click +=
            async (_, _) =>
            {
                // The current box text is passed to the picker. A null or blank result leaves the
                // box and the settings unchanged.
                var selectedPath =
                    await PickGamExecutableAsync(gamExecutableTextBox.Text);

                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    gamExecutableTextBox.Text = selectedPath;
                    _ = EnableManagedGamExecutableIfActiveForEditedPathAsync();
                }
            };

        // The GAM panel is shown for every connector other than Google Workspace. The section
        // combo box is filled either from the bundle's saved section or from the chosen
        // configuration folder.
        var gamFieldsPanel =
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    CreateSectionHeading(
                        "GAM connection",
                        "Use the local GAM executable and its organization-specific configuration."),

                    CreatePathField(
                        "GAM executable",
                        gamExecutableTextBox,
                        browseExecutableButton),

                    CreatePathField(
                        "GAM configuration folder",
                        gamConfigurationFolderTextBox,
                        browseGamConfigurationFolderButton),

                    CreateField(
                        "GAM section",
                        gamSectionComboBox)
                }
            };

        // Both credential panels sit in one stack, and UpdateConnectorVisibility keeps exactly one
        // of them visible.
        var credentialSectionsPanel =
            new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    googleFieldsPanel,
                    gamFieldsPanel
                }
            };

        // Shows the Google panel for the Google Workspace connector and the GAM panel for any
        // other choice. No selection also counts as Google Workspace, the same fallback Save uses.
        // For example, an option whose Id differs from GoogleWorkspaceConnectorId, ignoring case,
        // hides the Google fields and shows the GAM ones.
        void UpdateConnectorVisibility()
        {
            var isGoogleWorkspace =
                connectorComboBox.SelectedItem is not ConnectorOption selectedConnector ||
                string.Equals(
                    selectedConnector.Id,
                    ConnectorManager.GoogleWorkspaceConnectorId,
                    StringComparison.OrdinalIgnoreCase);

            googleFieldsPanel.IsVisible = isGoogleWorkspace;
            gamFieldsPanel.IsVisible = !isGoogleWorkspace;
        }

        connectorComboBox.SelectionChanged +=
            (_, _) => UpdateConnectorVisibility();

        // This call runs once now so the first layout matches the preselected connector.
        // SelectionChanged only handles later changes.
        UpdateConnectorVisibility();

        // For a bundle-backed profile the folder box is empty, so the saved section is added as
        // the only item and selected instead of being read from a folder. Without a saved section,
        // the list stays empty.
        if (managedBundleImported)
        {
            if (!string.IsNullOrWhiteSpace(updated.Gam.Section))
            {
                gamSections.Add(updated.Gam.Section);
                gamSectionComboBox.SelectedItem =
                    updated.Gam.Section;
            }
        }
        else if (!string.IsNullOrWhiteSpace(updated.Gam.ConfigurationDirectory))
        {
            // Sections are loaded from the saved configuration directory. The saved section is
            // then matched ignoring case. If no loaded section matches, FirstOrDefault returns
            // null and nothing is selected.
            LoadGamSections(
                updated.Gam.ConfigurationDirectory,
                gamSections,
                gamSectionComboBox);

            if (!string.IsNullOrWhiteSpace(updated.Gam.Section))
            {
                gamSectionComboBox.SelectedItem =
                    gamSections.FirstOrDefault(section =>
                        string.Equals(
                            section,
                            updated.Gam.Section,
                            StringComparison.OrdinalIgnoreCase));
            }
        }

        // Choosing a folder normalizes the path, writes it into the box and reloads the section
        // list from it. Once the box has text, Save no longer treats a bundle-backed profile as
        // keeping its bundle.
        browseGamConfigurationFolderButton.Click +=
            async (_, _) =>
            {
                var selectedPath =
                    await PickGamConfigurationFolderAsync();

                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    return;
                }

                selectedPath =
                    NormalizeGamConfigurationFolderPath(selectedPath);

                gamConfigurationFolderTextBox.Text =
                    selectedPath;

                LoadGamSections(
                    selectedPath,
                    gamSections,
                    gamSectionComboBox);
            };

        // The hidden check box holds the enabled flag. The visible status pill and toggle button
        // only show and flip it. Save reads IsChecked == true, so a null state saves as disabled.
        var enabledCheckBox =
            new CheckBox
            {
                IsChecked =
                    updated.IsEnabled,
                IsVisible = false
            };

        var enabledStatusText =
            new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

        var enabledStatusBorder =
            new Border
            {
                Padding = new Thickness(12, 6),
                CornerRadius = new CornerRadius(999),
                Child = enabledStatusText
            };

        var enabledToggleButton =
            new Button
            {
                MinWidth = 110,
                HorizontalAlignment = HorizontalAlignment.Left
            };

        // Redraws the status text, pill brushes and button label from the check box. Nothing is
        // bound to IsChecked, so this must run after every change to it.
        void RefreshEnabledState()
        {
            var isEnabled =
                enabledCheckBox.IsChecked == true;

            enabledStatusText.Text =
                isEnabled
                    ? "Enabled"
                    : "Disabled";

            enabledStatusText.Foreground =
                isEnabled
                    ? Brush.Parse("#027A48")
                    : Brush.Parse("#B42318");

            enabledStatusBorder.Background =
                isEnabled
                    ? Brush.Parse("#ECFDF3")
                    : Brush.Parse("#FEF3F2");

            enabledStatusBorder.BorderBrush =
                isEnabled
                    ? Brush.Parse("#ABEFC6")
                    : Brush.Parse("#FECDCA");

            enabledStatusBorder.BorderThickness =
                new Thickness(1);

            enabledToggleButton.Content =
                isEnabled
                    ? "Disable"
                    : "Enable";
        }

        // IsChecked != true turns both false and null into true. So a click on an indeterminate
        // state enables the profile, and a click on true disables it.
        enabledToggleButton.Click +=
            (_, _) =>
            {
                enabledCheckBox.IsChecked =
                    enabledCheckBox.IsChecked != true;
                RefreshEnabledState();
            };

        // This first call sets the pill and the button label to match the clone's IsEnabled before
        // the dialog is shown.
        RefreshEnabledState();

        var enabledPanel =
            new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Status",
                        Foreground = Brush.Parse("#475467")
                    },

                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            enabledStatusBorder,
                            enabledToggleButton
                        }
                    }
                }
            };

        // The text is selectable so an error message can be copied. It stays hidden until a save
        // or delete fails, and each save attempt hides it again first.
        var errorTextBlock =
            new SelectableTextBlock
            {
                Foreground =
                    Brushes.Firebrick,
                IsVisible = false,
                TextWrapping = TextWrapping.Wrap
            };

        var cancelButton =
            new Button
            {
                Content = "Cancel",
                MinWidth = 90
            };

        var deleteButton =
            new Button
            {
                Content = "Delete organization",
                MinWidth = 150,
                Background =
                    Brush.Parse("#C95F5F"),
                Foreground =
                    Brushes.White
            };

        var saveButton =
            new Button
            {
                Content = "Save changes",
                MinWidth = 130,
                Background =
                    Brush.Parse("#1565C0"),
                Foreground =
                    Brushes.White
            };

        // The window is created before the handlers that close it. Its Content is assigned only at
        // the end, once every control and handler exists.
        var dialog =
            new Window
            {
                Title =
                    $"Edit {updated.DisplayName}",
                Width = 560,
                Height = 480,
                MinWidth = 520,
                MinHeight = 460,
                CanResize = true,
                WindowStartupLocation =
                    WindowStartupLocation.CenterOwner
            };

        // Waits for the application to finish initializing, then checks whether the selected GAM
        // engine is Managed, ignoring case. Only in that case does it store the trimmed executable
        // path as ManagedGamExecutablePath and save settings immediately. For any other engine it
        // returns without changing settings.
        async Task EnableManagedGamExecutableIfActiveForEditedPathAsync()
        {
            var app = await global::WorkspaceAdminTools.App.WaitForInitializationAsync();
            var settings = app.Settings ?? new AppSettings();

            if (!string.Equals(
                    settings.SelectedGamEngine,
                    "Managed",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            settings.ManagedGamExecutablePath = gamExecutableTextBox.Text.Trim();
            app.SaveSettingsImmediately();
        }

        // Closing with false makes the outer handler return without reloading the list.
        cancelButton.Click += (_, _) => dialog.Close(false);

        // Delete asks for confirmation, reloads the view model, then deletes the resulting
        // selection. On success the dialog closes with true.
        deleteButton.Click +=
            async (_, _) =>
            {
                // DataContext is read again at click time, so this handler works with the view
                // model current when Delete is pressed.
                if (DataContext is not OrganizationsViewModel viewModel ||
                    viewModel.SelectedOrganization is null)
                {
                    return;
                }

                // The confirmation window is built inline and shown modally over the edit dialog.
                // Its two buttons decide the bool that ShowDialog returns.
                var confirmation =
                    new Window
                    {
                        Title = "Delete Organization",
                        Width = 440,
                        Height = 190,
                        CanResize = false,
                        WindowStartupLocation =
                            WindowStartupLocation.CenterOwner,
                        Content =
                            new Border
                            {
                                Padding = new Thickness(22),
                                Child =
                                    new StackPanel
                                    {
                                        Spacing = 16,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text =
                                                    "Are you sure you want to delete this organization?",
                                                FontSize = 15,
                                                FontWeight = FontWeight.SemiBold
                                            },

                                            new TextBlock
                                            {
                                                Text =
                                                    "This will remove the organization profile and its saved connector setup. This cannot be undone.",
                                                Foreground =
                                                    Brush.Parse("#667085"),
                                                TextWrapping =
                                                    TextWrapping.Wrap
                                            },

                                            new StackPanel
                                            {
                                                Orientation =
                                                    Orientation.Horizontal,
                                                HorizontalAlignment =
                                                    HorizontalAlignment.Right,
                                                Spacing = 10,
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        // Each button closes the window at its visual root.
                                                        // Cancel passes false and Yes, Delete passes true,
                                                        // and that value becomes the ShowDialog<bool> result
                                                        // awaited below.
                                                        Content = "Cancel",
                                                        MinWidth = 100
                                                    }
                                                    .With(button =>
                                                        button.Click +=
                                                            (_, _) => ((Window)button.GetVisualRoot()!).Close(false)),

                                                    new Button
                                                    {
                                                        Content = "Yes, Delete",
                                                        MinWidth = 130,
                                                        Background =
                                                            Brush.Parse("#C95F5F"),
                                                        Foreground =
                                                            Brushes.White
                                                    }
                                                    .With(button =>
                                                        button.Click +=
                                                            (_, _) => ((Window)button.GetVisualRoot()!).Close(true))
                                                }
                                            }
                                        }
                                    }
                            }
                    };

                var confirmed =
                    await confirmation.ShowDialog<bool>(dialog);

                // Anything other than a true result leaves the profile and the edit dialog
                // untouched.
                if (!confirmed)
                {
                    return;
                }

                // Reload from disk before deleting so deleting one profile uses
                // current file contents instead of the page's live in-memory list.
                await vm.RefreshAsync();

                // If the refresh leaves no selection, the delete stops without a message and the
                // edit dialog stays open.
                if (vm.SelectedOrganization is null)
                {
                    return;
                }

                // On failure the error is logged under OrganizationManager and its message is
                // shown in the dialog. The dialog stays open, so the user can try again or cancel.
                try
                {
                    await _profileManager.DeleteProfileAsync(
                        viewModel.SelectedOrganization);
                }
                catch (Exception exception)
                {
                    _applicationLogger.Error(
                        Services.Logging.LogSource.OrganizationManager,
                        $"Failed to delete organization '{viewModel.SelectedOrganization.DisplayName}'.",
                        exception);

                    errorTextBlock.Text = exception.Message;
                    errorTextBlock.IsVisible = true;
                    return;
                }

                // Closing with true makes the outer handler reload the list and reselect by Id.
                dialog.Close(true);
            };

        saveButton.Click +=
            async (_, _) =>
            {
                // The previous error is hidden at the start of each attempt. A failure later in
                // this attempt shows it again.
                errorTextBlock.IsVisible =
                    false;

                try
                {
                    // A document is built for the current selection. Its Name, Domain, ConnectorId
                    // and Enabled are then overwritten from the controls. It goes to
                    // SaveProfileAsync as the first argument, next to the new document that
                    // carries the Google and GAM settings.
                    var selectedDocument = BuildProfileDocument(vm.SelectedOrganization);
                    // Google settings are built from the Google panel. GAM settings are built from
                    // the executable box, the folder box and the section combo box.
                    var editedGoogle = new GoogleApiConfiguration(googleFieldsPanel);
                    var editedGam = new GamConfiguration(
                        gamExecutableTextBox,
                        gamConfigurationFolderTextBox,
                        gamSectionComboBox);

                    // A blank folder field on a bundle-backed profile keeps the imported bundle.
                    var keptManagedBundle =
                        managedBundleImported &&
                        string.IsNullOrWhiteSpace(gamConfigurationFolderTextBox.Text);

                    // For example, a bundle-backed profile saved with the folder box still empty
                    // gets its original bundle path back. If the folder box has any text, this
                    // step is skipped.
                    if (keptManagedBundle)
                    {
                        editedGam.ManagedConfigurationBundlePath =
                            originalManagedGamConfigurationBundlePath;
                    }

                    selectedDocument.Name =
                        nameTextBox.Text?.Trim() ?? string.Empty;
                    selectedDocument.Domain =
                        domainTextBox.Text?.Trim() ?? string.Empty;
                    // With no selection, the profile saves as the Google Workspace connector, the
                    // same fallback UpdateConnectorVisibility uses.
                    selectedDocument.ConnectorId =
                        connectorComboBox.SelectedItem is ConnectorOption selectedConnector
                            ? selectedConnector.Id
                            : ConnectorManager.GoogleWorkspaceConnectorId;
                    selectedDocument.Enabled = enabledCheckBox.IsChecked == true;

                    // The new document starts empty. Google is set only for the Google Workspace
                    // connector, while Gam is set on every path that reaches SaveProfileAsync.
                    var document = new ProfileDocument();

                    if (string.Equals(connectorComboBox.SelectedItem is ConnectorOption selected ? selected.Id : ConnectorManager.GoogleWorkspaceConnectorId, ConnectorManager.GoogleWorkspaceConnectorId, StringComparison.OrdinalIgnoreCase))
                    {
                        // If editedGoogle.HasAnyValue is false, the selection's existing Google
                        // settings are kept when present, so blank visible fields do not overwrite
                        // them. The empty edited object is used only when the selection has none.
                        if (editedGoogle.HasAnyValue)
                        {
                            document.Google =
                                editedGoogle;
                        }
                        else
                        {
                            document.Google = selectedDocument.Google ?? editedGoogle;
                        }
                    }

                    // A null Gam is treated as an empty configuration, so the comparisons below
                    // compare blank strings instead of dereferencing null.
                    var currentGam =
                        selectedDocument.Gam ?? new GamConfiguration();

                    var attemptedGamExecutable =
                        gamExecutableTextBox.Text?.Trim() ?? string.Empty;

                    // The executable counts as changed only when the trimmed paths differ,
                    // ignoring case. For example, a stored path with a trailing space matches the
                    // same path typed without it.
                    var gamExecutableChanged =
                        !string.Equals(
                            currentGam.ExecutablePath?.Trim() ?? string.Empty,
                            attemptedGamExecutable,
                            StringComparison.OrdinalIgnoreCase);

                    // Because of the short-circuit &&, an unchanged path never reaches the guard.
                    // If the guard returns Cancelled, the save stops and shows the cancellation
                    // reason, and the dialog stays open.
                    if (gamExecutableChanged &&
                        await TryToolkitPythonUpgradeGuard(
                            connectorComboBox.SelectedItem is ConnectorOption selectedGuardConnector
                                ? selectedGuardConnector.Id
                                : ConnectorManager.GoogleWorkspaceConnectorId,
                            editedGam,
                            currentGam,
                            selectedDocument.ProfileId) == EngineGuardResult.Cancelled)
                    {
                        // After a cancelled guard, and only when the managed engine is selected,
                        // the box is reset to the stored managed executable path, or to empty when
                        // there is none.
                        var app = await global::WorkspaceAdminTools.App.WaitForInitializationAsync();
                        var settings = app.Settings ?? new AppSettings();
                        if (string.Equals(settings.SelectedGamEngine, ManagedGamEngineService.EngineId, StringComparison.OrdinalIgnoreCase))
                        {
                            gamExecutableTextBox.Text = settings.ManagedGamExecutablePath ?? string.Empty;
                        }

                        errorTextBlock.Text = OrganizationsGamExecutableText.CancelledReason;
                        errorTextBlock.IsVisible = true;
                        return;
                    }

                    // A new GAM executable or configuration folder replaces the
                    // project binding and any imported-deployment reference so
                    // the saved profile reflects the edited paths.
                    if (gamExecutableChanged ||
                        !keptManagedBundle && !string.Equals(
                            currentGam.ConfigurationDirectory?.Trim() ?? string.Empty,
                            editedGam.ConfigurationDirectory?.Trim() ?? string.Empty,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, a changed executable clears all three, even on a
                        // bundle-backed profile with a blank folder box, because
                        // gamExecutableChanged alone meets the condition. An unchanged executable
                        // with a kept bundle never clears them here.
                        editedGam.ProjectLinked = false;
                        editedGam.ProjectReference = null;
                        editedGam.ManagedConfigurationBundlePath = null;
                    }

                    // Gam is assigned only after the guard and the reset logic, so the saved GAM
                    // section carries every adjustment made above.
                    document.Gam =
                        editedGam;

                    // The dialog closes with true only after the profile manager finishes. If the
                    // save throws, the catch below keeps the dialog open.
                    await _profileManager.SaveProfileAsync(
                        selectedDocument,
                        document);

                    dialog.Close(true);
                }
                catch (Exception exception)
                {
                    // The failure is logged under ProfileManagement and its message is shown. The
                    // dialog stays open with the edited values, so the user can correct them and
                    // save again.
                    _applicationLogger.Error(
                        Services.Logging.LogSource.ProfileManagement,
                        $"Failed to save organization '{vm.SelectedOrganization?.DisplayName}'.",
                        exception);

                    errorTextBlock.Text =
                        exception.Message;

                    errorTextBlock.IsVisible =
                        true;
                }
            };

        // The content is assembled last, after all handlers are attached. The scroll viewer
        // scrolls only vertically, so the layout is held to the window's width.
        dialog.Content =
            new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content =
                new Border
                {
                    Padding = new Thickness(28),
                    Child =
                        new StackPanel
                        {
                            Spacing = 18,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text =
                                        "Edit Organization",
                                    FontSize = 22,
                                    FontWeight = FontWeight.SemiBold
                                },

                                new TextBlock
                                {
                                    Text =
                                        "Update the organization name, primary domain, and enabled state.",
                                    Foreground =
                                        Brush.Parse("#667085"),
                                    TextWrapping =
                                        TextWrapping.Wrap
                                },

                                CreateField(
                                    "Organization name",
                                    nameTextBox),

                                CreateField(
                                    "Primary domain",
                                    domainTextBox),

                                CreateField(
                                    "Connector",
                                    connectorComboBox),

                                credentialSectionsPanel,

                                enabledPanel,

                                errorTextBlock,

                                new StackPanel
                                {
                                    Orientation =
                                        Orientation.Horizontal,
                                    HorizontalAlignment =
                                        HorizontalAlignment.Right,
                                    Spacing = 10,
                                    Children =
                                    {
                                        deleteButton,
                                        cancelButton,
                                        saveButton
                                    }
                                }
                            }
                        }
                }
            };

        // Waits until the dialog closes. Save and Delete close it with true, and Cancel with
        // false.
        var result =
            await dialog.ShowDialog<bool>(owner);

        if (!result)
        {
            return;
        }

        // After the reload, the old SelectedOrganization instance may no longer be in the list, so
        // the entry whose Id matches the clone is selected again. If no entry matches, the
        // selection stays as RefreshAsync left it.
        await vm.RefreshAsync();

        foreach (var organization in vm.Organizations)
        {
            if (organization.Id == updated.Id)
            {
                vm.SelectedOrganization =
                    organization;
                break;
            }
        }
    }
}

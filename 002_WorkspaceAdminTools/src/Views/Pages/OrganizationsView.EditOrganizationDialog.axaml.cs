/*
 * Builds and shows a modal editor for one organization, entirely in code. The passed-in profile is
 * copied into a working profile; its nested group-import, notification, Google and GAM settings
 * are duplicated through Clone and the CloneGoogle/CloneGam helpers, and the controls write into
 * that copy rather than the original. The connector selection decides whether the Google panel or
 * the GAM panel is visible. File and folder pickers fill read-only text boxes, and choosing a GAM
 * executable or configuration folder refills the section list through LoadGamSections. Save writes
 * control values back into the copy, checks the connector and GAM section, and passes the copy to
 * the view model's UpdateOrganizationAsync. Delete opens a nested confirmation window that either
 * disables the organization for everyone or deletes it permanently, and every successful path
 * closes the editor with true.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models.Organizations;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Opens the editor for one organization and completes when the editor window closes. The
    /// caller's profile is used for the defaults dialog and the initial connector choice; every
    /// edit goes into the copy built below.
    /// </summary>
    private async Task EditOrganizationAsync(OrganizationProfile organization)
    {
        // The window hosting this view is the parent for the editor and the source of
        // StorageProvider for the inline file and folder pickers; the result is null if the view
        // is not hosted in a Window.
        var owner = TopLevel.GetTopLevel(this) as Window;

        // Working copy that the controls edit and Save sends. Google and Gam stay null when the
        // source has none, and Save creates a default only for the connector that is selected at
        // save time, so an unused connector's settings are carried through unchanged.
        var updated = new OrganizationProfile
        {
            Id = organization.Id,
            ClientSlug = organization.ClientSlug,
            DisplayName = organization.DisplayName,
            Domain = organization.Domain,
            IsActive = organization.IsActive,
            ReportsServiceAccountPath = organization.ReportsServiceAccountPath,
            GroupImport = organization.GroupImport.Clone(),
            NotificationRouting = organization.NotificationRouting.Clone(),
            JoinSource = organization.JoinSource,
            IsEditable = organization.IsEditable,
            ConnectorType = organization.ConnectorType,

            Google = organization.Google is null
                ? null
                : OrganizationConfigService.CloneGoogle(organization.Google),

            Gam = organization.Gam is null
                ? null
                : OrganizationConfigService.CloneGam(organization.Gam)
        };

        // The editor has a fixed size and cannot be resized; its content sits in a ScrollViewer
        // below, so fields that do not fit in the height scroll instead of being clipped.
        var dialog = new Window
        {
            Title = "Edit Organization",
            Width = 650,
            Height = 710,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Edit organization"
        };

        // ----- Reports Service Account -----

        var reportsServiceAccountTextBox = new TextBox
        {
            Text = updated.ReportsServiceAccountPath,
            Watermark = "(Optional) Service account JSON path for reports",
            IsReadOnly = true,
            [global::Avalonia.Controls.ToolTip.TipProperty] = "Path to the service account JSON used for dependency reports and OU exclusions.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Reports service account path",
            [global::Avalonia.Automation.AutomationProperties.HelpTextProperty] = "Required only for dependency reports and OU exclusions when credentials are not supplied separately."
        };

        // Unlike the other Browse buttons, this one has no inline picker; its click handler
        // delegates to the shared BrowseServiceAccountAsync helper.
        var reportsServiceAccountBrowseButton = new Button
        {
            Content = "Browse...",
            Width = 110
        };

        // The helper receives the text box itself so it can write the chosen path into it; Save
        // later reads that text back into ReportsServiceAccountPath.
        reportsServiceAccountBrowseButton.Click += async (_, _) =>
        {
            // The owner window is passed so the picker opens over the main window and not over the
            // editor.
            await BrowseServiceAccountAsync(
                owner,
                reportsServiceAccountTextBox,
                "Select Reports Service Account JSON");
        };

        // ----- Connector fields -----

        var googleFieldsPanel = new StackPanel
        {
            Spacing = 6
        };

        // Read-only, so the path can change only through the credentials Browse button. It starts
        // empty when the organization has no Google settings.
        var credentialsPathTextBox = new TextBox
        {
            Text = updated.Google?.CredentialsPath ?? string.Empty,
            IsReadOnly = true,
            Watermark = "Select an OAuth 2.0 Client ID JSON file",
            [global::Avalonia.Controls.ToolTip.TipProperty] = "OAuth 2.0 client credentials JSON for interactive Google Workspace authorization.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "OAuth credentials path"
        };

        // Its handler, attached further down, limits the picker to *.json files.
        var credentialsBrowseButton = new Button
        {
            Content = "Browse...",
            Width = 110
        };

        // The null check stops at Google. When Google exists, its WorkspaceCalendar object is read
        // directly, so a Google profile is expected to carry a calendar section.
        var calendarServiceAccountTextBox = new TextBox
        {
            Text = updated.Google?.WorkspaceCalendar.ServiceAccountPath ?? string.Empty,
            Watermark = "(Optional) Service account JSON path for Google Calendar",
            IsReadOnly = true,
            [global::Avalonia.Controls.ToolTip.TipProperty] = "Optional service account JSON used for Google Calendar resource access.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Calendar service account path"
        };

        // Also filtered to *.json; the chosen path is written back into
        // WorkspaceCalendar.ServiceAccountPath on Save.
        var calendarBrowseButton = new Button
        {
            Content = "Browse...",
            Width = 110
        };

        // Holds the executable, configuration folder and section rows; RefreshVisibility shows it
        // only when the GAM connector is selected.
        var gamFieldsPanel = new StackPanel
        {
            Spacing = 6
        };

        // Read-only; picking a new executable through its Browse button also resets the folder and
        // the section list.
        var gamExecutableTextBox = new TextBox
        {
            Text = updated.Gam?.GamExecutablePath ?? string.Empty,
            IsReadOnly = true,
            Watermark = "Select gam.exe or the GAM executable",
            [global::Avalonia.Controls.ToolTip.TipProperty] = "GAM executable used for GAM imports and GAM-backed connector operations.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "GAM executable path"
        };

        var gamExecutableBrowseButton = new Button
        {
            Content = "Browse...",
            Width = 110
        };

        // The folder shown here is the one LoadGamSections scans for sections, both on refresh and
        // on the initial load for GAM organizations.
        var gamConfigurationFolderTextBox = new TextBox
        {
            Text = updated.Gam?.ConfigurationDirectory ?? string.Empty,
            IsReadOnly = true,
            Watermark = "Select the folder containing client_secrets.json",
            [global::Avalonia.Controls.ToolTip.TipProperty] = "Workspace-Accelerator GAM configuration folder. This is passed to GAM as GAMCFGDIR.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "GAM configuration folder"
        };

        // Choosing a folder loads sections straight away; unlike the executable picker, it does
        // not clear the list or the selection first.
        var gamConfigurationBrowseButton = new Button
        {
            Content = "Browse...",
            Width = 110
        };

        // This list is the combo box's ItemsSource. Because ObservableCollection raises change
        // notifications, LoadGamSections and the Clear call below can fill or empty it and the
        // drop-down follows without being rebound.
        var gamSections = new ObservableCollection<string>();

        // SelectedItem here becomes Gam.Section on Save, and Save refuses a GAM organization with
        // no section selected.
        var gamSectionComboBox = new ComboBox
        {
            Width = 220,
            ItemsSource = gamSections,
            PlaceholderText = "Select a GAM home site",
            [global::Avalonia.Controls.ToolTip.TipProperty] = "Discovered GAM sections. Select the section GAM should use.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "GAM section"
        };

        // Re-reads the folder text box; an empty folder shows a warning instead of loading.
        var refreshGamSectionsButton = new Button
        {
            Content = "Refresh",
            Width = 90
        };

        // Each setting is a caption line followed by a horizontal row that pairs the read-only
        // text box with its Browse button.
        googleFieldsPanel.Children.Add(new TextBlock { Text = "OAuth credentials JSON" });
        googleFieldsPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { credentialsPathTextBox, credentialsBrowseButton } });
        googleFieldsPanel.Children.Add(new TextBlock { Text = "Calendar service account JSON" });
        googleFieldsPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { calendarServiceAccountTextBox, calendarBrowseButton } });

        // Same caption-and-row layout; the last row pairs the section drop-down with its Refresh
        // button.
        gamFieldsPanel.Children.Add(new TextBlock { Text = "GAM executable" });
        gamFieldsPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { gamExecutableTextBox, gamExecutableBrowseButton } });
        gamFieldsPanel.Children.Add(new TextBlock { Text = "GAM configuration folder" });
        gamFieldsPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { gamConfigurationFolderTextBox, gamConfigurationBrowseButton } });
        gamFieldsPanel.Children.Add(new TextBlock { Text = "GAM section" });
        gamFieldsPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { gamSectionComboBox, refreshGamSectionsButton } });

        // Loads sections from whatever folder is currently typed into the folder box. When the
        // folder is blank and warnOnFailure is true, it shows a modal warning and returns without
        // touching the list. When warnOnFailure is false, a blank folder is still passed on to
        // LoadGamSections. The Refresh button is the one caller in this method, and it passes
        // true.
        async Task LoadGamSectionsFromSelectedFolderAsync(bool warnOnFailure)
        {
            var folder = gamConfigurationFolderTextBox.Text;

            if (string.IsNullOrWhiteSpace(folder) && warnOnFailure)
            {
                // Small warning window built inline; its OK button is created without a variable,
                // so it is found after construction.
                var warning = new Window
                {
                    Title = "Select GAM Configuration Folder",
                    Width = 560,
                    Height = 210,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Border
                    {
                        Padding = new Thickness(22),
                        Child = new StackPanel
                        {
                            Spacing = 18,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "Select the GAM configuration folder first. GAM sections are discovered from client_secrets.*.json, client_secrets.json, or oauth2.txt in that folder.",
                                    TextWrapping = TextWrapping.Wrap,
                                    LineHeight = 25
                                },
                                new Button
                                {
                                    Content = "OK",
                                    Width = 110,
                                    HorizontalAlignment = HorizontalAlignment.Right
                                }
                            }
                        }
                    }
                };

                // Walks the content tree that was just built (Border, then StackPanel, then its
                // last child) to reach the OK button. Without this handler, the button would not
                // close the warning.
                if (warning.Content is Border border &&
                    border.Child is StackPanel panel &&
                    panel.Children.LastOrDefault() is Button ok)
                {
                    ok.Click += (_, _) => warning.Close();
                }

                // The warning is parented on the editor rather than on the main window, so it
                // stays above the editor while open.
                await warning.ShowDialog(dialog);
                return;
            }

            // The list and the combo box are passed so the loader can refill the shared collection
            // and set the selection.
            LoadGamSections(
                folder,
                gamSections,
                gamSectionComboBox);
        }

        // Async lambda on a routed event, so the awaited warning dialog does not block the UI
        // thread.
        refreshGamSectionsButton.Click += async (_, _) =>
        {
            await LoadGamSectionsFromSelectedFolderAsync(warnOnFailure: true);
        };

        // Disabled for read-only organizations, so their connector cannot be changed. The first
        // selection matches the copy's connector type, falling back to the GoogleApi option when
        // no option matches. The template shows DisplayName, and a null option renders as an empty
        // string.
        var connectorComboBox = new ComboBox
        {
            IsEnabled = organization.IsEditable,
            ItemsSource = _connectorTypes,
            ItemTemplate = new FuncDataTemplate<ConnectorOption>((option, _) =>
                new TextBlock
                {
                    Text = option?.DisplayName ?? string.Empty
                }),
            SelectedItem = _connectorTypes.FirstOrDefault(c => c.ConnectorType == updated.ConnectorType)
                          ?? _connectorTypes.FirstOrDefault(c => c.ConnectorType == ConnectorType.GoogleApi)
        };

        // Shows the panel that belongs to the selected connector. GoogleApi shows only the Google
        // fields, Gam shows only the GAM fields, and any other type hides both panels, as does
        // having no selection.
        void RefreshVisibility()
        {
            var selected = connectorComboBox.SelectedItem as ConnectorOption;

            if (selected is null)
            {
                googleFieldsPanel.IsVisible = false;
                gamFieldsPanel.IsVisible = false;
                return;
            }

            // Both visibility flags are assigned on every call, so switching from GAM to Google
            // hides the GAM panel again.
            googleFieldsPanel.IsVisible = selected.ConnectorType == ConnectorType.GoogleApi;
            gamFieldsPanel.IsVisible = selected.ConnectorType == ConnectorType.Gam;
        }

        // No file type filter is set here, because the GAM executable name differs between
        // platforms.
        gamExecutableBrowseButton.Click += async (_, _) =>
        {
            // The picker runs under the main window's storage provider.
            var storageProvider = owner!.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select GAM Executable",
                AllowMultiple = false
            });

            // A cancelled picker returns no files, and the handler then leaves every field as it
            // was.
            var file = files.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            // Uses the local filesystem path when the storage item has one; otherwise falls back
            // to the bare file name.
            gamExecutableTextBox.Text = file.TryGetLocalPath() ?? file.Name;

            // Always refresh the configuration folder and section for the newly selected executable.
            gamConfigurationFolderTextBox.Text = string.Empty;
            // Dropping the old sections and selection prevents a section found under the previous
            // executable's configuration from being saved with the new one.
            gamSections.Clear();
            gamSectionComboBox.SelectedItem = null;

            // Derives a configuration folder from the new executable path. If none is found, the
            // folder box stays blank and the section list stays empty until the user picks a
            // folder.
            var detectedFolder = DetectGamConfigurationDirectory(
                gamExecutableTextBox.Text);

            // Sections are loaded automatically only when a folder was detected.
            if (!string.IsNullOrWhiteSpace(detectedFolder))
            {
                // The detected folder is shown first, so a later Refresh rescans the same folder.
                gamConfigurationFolderTextBox.Text = detectedFolder;

                LoadGamSections(
                    detectedFolder,
                    gamSections,
                    gamSectionComboBox);
            }
        };

        // Sections are loaded as soon as a folder is chosen; the old list is not cleared here, and
        // refilling it is left to LoadGamSections.
        gamConfigurationBrowseButton.Click += async (_, _) =>
        {
            var storageProvider = owner!.StorageProvider;

            var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select GAM Configuration Folder",
                AllowMultiple = false
            });

            // Cancelling the folder picker leaves the previous folder and sections in place.
            var folder = folders.FirstOrDefault();
            if (folder is null)
            {
                return;
            }

            // The displayed text, not the storage item, is what Save and Refresh read later, so
            // the local path is preferred over the bare folder name.
            gamConfigurationFolderTextBox.Text = folder.TryGetLocalPath() ?? folder.Name;

            LoadGamSections(
    gamConfigurationFolderTextBox.Text,
    gamSections,
    gamSectionComboBox);
        };

        // The Google OAuth client credentials file; only the path is stored, and the file is not
        // read here.
        credentialsBrowseButton.Click += async (_, _) =>
        {
            var storageProvider = owner!.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select OAuth Credentials JSON",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Google OAuth Credentials")
                    {
                        // The picker lists only .json files for this setting.
                        Patterns = new[] { "*.json" }
                    }
                }
            });

            // A cancelled picker keeps the previous credentials path.
            var file = files.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            // Written into Google.CredentialsPath only if GoogleApi is the selected connector when
            // Save runs.
            credentialsPathTextBox.Text = file.TryGetLocalPath() ?? file.Name;
        };

        // Optional calendar service account file; leaving it blank saves an empty string.
        calendarBrowseButton.Click += async (_, _) =>
        {
            var storageProvider = owner!.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Calendar Service Account JSON",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Google Service Account")
                    {
                        // Same .json-only filter as the credentials picker.
                        Patterns = new[] { "*.json" }
                    }
                }
            });

            // A cancelled picker keeps the previous calendar path.
            var file = files.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            // Saved into Google.WorkspaceCalendar.ServiceAccountPath when GoogleApi is the
            // selected connector.
            calendarServiceAccountTextBox.Text = file.TryGetLocalPath() ?? file.Name;
        };

        // Every connector change after this point re-runs RefreshVisibility, including the
        // programmatic selection set at the end of this method.
        connectorComboBox.SelectionChanged += (_, _) => RefreshVisibility();

        // Holds the active state that Save copies into IsActive. The toggle button and status
        // badge beside it are driven from this value.
        var enabledCheckBox = new CheckBox
        {
            IsChecked = organization.IsActive,
            [global::Avalonia.Controls.ToolTip.TipProperty] = "Controls whether this organization appears in normal daily WAT workflows.",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Organization enabled"
        };

        // Badge text showing Enabled or Disabled; it is filled by RefreshEnabledState.
        var enabledStatusText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };

        // Its background and border colors are set in RefreshEnabledState to match the checkbox.
        var enabledStatusBorder = new Border
        {
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = enabledStatusText,
        };

        // Toggles the checkbox. The initial caption is replaced by RefreshEnabledState before the
        // editor is shown.
        var enabledToggleButton = new Button
        {
            MinWidth = 96,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 8),
            Content = "Turn off"
        };

        // Re-derives the badge text, colors and the toggle button's caption from the checkbox. It
        // runs once before the editor opens and again after each toggle-button press.
        void RefreshEnabledState()
        {
            // A null (indeterminate) checkbox counts as disabled, matching how Save computes
            // IsActive.
            var enabled = enabledCheckBox.IsChecked == true;
            enabledStatusText.Text = enabled ? "Enabled" : "Disabled";
            enabledStatusText.Foreground = enabled ? Brush.Parse("#166534") : Brush.Parse("#991B1B");
            enabledStatusBorder.Background = enabled ? Brush.Parse("#DCFCE7") : Brush.Parse("#FEE2E2");
            enabledStatusBorder.BorderBrush = enabled ? Brush.Parse("#86EFAC") : Brush.Parse("#FCA5A5");
            enabledStatusBorder.BorderThickness = new Thickness(1);
            enabledToggleButton.Content = enabled ? "Turn off" : "Turn on";

        }

        // Inverts the checkbox and then repaints the badge. Because null counts as unchecked, a
        // first press on an indeterminate box makes it checked.
        enabledToggleButton.Click += (_, _) =>
        {
            // Comparing with true folds null into false before negating, so the result is never
            // null.
            enabledCheckBox.IsChecked = !(enabledCheckBox.IsChecked == true);
            RefreshEnabledState();
        };

        // Opens a separate settings dialog for the original organization, not the working copy, so
        // unsaved edits here are not visible to it.
        var defaultsButton = new Button
        {
            Content = "Create/Update _WAT_CONFIG_ default settings...",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Apply organization default settings",
            Height = 42,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // The owner window and view model are passed so the settings dialog opens over the main
        // window and uses the same data context.
        defaultsButton.Click += async (_, _) =>
        {
            await OrganizationSettingsDialog.ShowAsync(
                owner!,
                _viewModel,
                organization);
        };

        var routingButton = new Button
        {
            Content = "Configure Admin Notifications...",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Configure organization admin notifications",
            Height = 42,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // Enabled only when the view model reports that the current user owns this organization;
        // the copy is passed, and it has the same Id and domain as the original.
        var usersButton = new Button
        {
            Content = "Manage...",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Manage organization users",
            Height = 42,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = _viewModel.IsCurrentUserOrganizationOwner(updated)
        };

        // This local dialog is the user-management window, separate from the editor. It opens only
        // when a hosting window exists; otherwise the click does nothing.
        usersButton.Click += async (_, _) =>
        {
            var dialog = new OrganizationUsersDialog(
                updated.DisplayName,
                updated.Id,
                _viewModel,
                _viewModel.IsCurrentUserAdministrator);

            if (owner is not null)
            {
                await dialog.ShowDialog(owner);
            }
        };

        // Shared error line for the delete, disable and save paths. It stays hidden until a
        // failure sets its text, and a retry hides it again.
        var errorTextBlock = new TextBlock
        {
            IsVisible = false,
            Foreground = Brushes.IndianRed,
            TextWrapping = TextWrapping.Wrap
        };

        // Attached to SaveButton_OnClick below. Delete and disable also switch it off while they
        // run, so it cannot be pressed during those calls.
        var saveButton = new Button
        {
            Content = "Save",
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Save organization"
        };

        // Opens a confirmation window and never deletes in one click; the handler checks the
        // delete permission first.
        var deleteButton = new Button
        {
            Content = "Delete...",
            Background = Brush.Parse("#D84343"),
            Foreground = Brushes.White,
            [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Delete organization",
            [global::Avalonia.Automation.AutomationProperties.HelpTextProperty] = "Opens a confirmation step before permanent organization deletion."
        };

        // Closes the editor with false and without saving; any edits stay only in the discarded
        // copy.
        var cancelButton = new Button
        {
            Content = "Cancel"
        };

        // Only a user with the active DeleteOrganization permission reaches the confirmation
        // window; anyone else sees an inline error and nothing else happens.
        async void DeleteButton_OnClick(object? sender, RoutedEventArgs e)
        {
            if (!WorkspaceAdminTools.Services.Authorization.OrganizationPermissionService.HasActivePermission(
                    WorkspaceAdminTools.Services.Authorization.OrganizationPermission.DeleteOrganization))
            {
                errorTextBlock.Text = "Only an active organization Owner can permanently delete an organization.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // Confirmation window that is shown modally over the editor. Its result is a nullable
            // bool that encodes which button was pressed.
            var confirmDialog = new Window
            {
                Title = "Delete Organization?",
                Width = 540,
                Height = 500,
                MinWidth = 500,
                MinHeight = 460,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Offered as the non-destructive alternative; it closes the confirmation with false.
            var disableForAllButton = new Button
            {
                Content = "Disable for all",
                MinWidth = 140
            };

            var cancelDeleteButton = new Button
            {
                Content = "Cancel",
                MinWidth = 90
            };

            // The placeholder shows the domain that must be typed, which is also the phrase quoted
            // in the instructions above the box.
            var confirmationTextBox = new TextBox
            {
                PlaceholderText = updated.Domain,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Starts disabled and becomes enabled only once the typed text matches the domain.
            var confirmDeleteButton = new Button
            {
                Content = "Delete permanently",
                Background = Brush.Parse("#C95F5F"),
                Foreground = Brushes.White,
                MinWidth = 150,
                IsEnabled = false
            };

            // Re-evaluated on every keystroke: the typed text is trimmed and compared with the
            // domain, ignoring case. For example, with the domain example.org, typing "
            // Example.ORG " enables the button, but example.or does not.
            confirmationTextBox.TextChanged += (_, __) =>
                confirmDeleteButton.IsEnabled = string.Equals(
                    (confirmationTextBox.Text ?? string.Empty).Trim(),
                    updated.Domain,
                    StringComparison.OrdinalIgnoreCase);

            // The three buttons map to three results: false means disable for all, null means
            // cancel (as does closing the window another way), and true means delete permanently.
            disableForAllButton.Click += (_, __) => confirmDialog.Close(false);
            cancelDeleteButton.Click += (_, __) => confirmDialog.Close();
            confirmDeleteButton.Click += (_, __) => confirmDialog.Close(true);

            // The content is assigned after the buttons are wired, so the controls placed in the
            // tree are the same instances whose handlers are set above.
            confirmDialog.Content = new Border
            {
                Padding = new Thickness(26),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Are you sure you want to delete this organization?",
                            FontSize = 22,
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text =
                                $"{updated.DisplayName} will be permanently removed from WAT cloud operational storage and from this device. " +
                                "WAT will also remove organization-specific imported deployment material it manages, including imported API JSON files, WAT connection data, and imported GAM configuration. " +
                                "Licensing/business records are retained separately. This affects every computer as it syncs with WAT cloud and cannot be undone from WAT.",
                            Foreground = Brush.Parse("#475467"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = $"Type {updated.Domain} to confirm permanent deletion.",
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = TextWrapping.Wrap
                        },
                        confirmationTextBox,
                        new Border
                        {
                            Background = Brush.Parse("#FFF4E5"),
                            BorderBrush = Brush.Parse("#F0CF95"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(12),
                            Child = new TextBlock
                            {
                                Text = "Recommended: disable the organization for all users instead. This preserves its configuration, hides it from Administrators and Auditors, and notifies all Owners.",
                                Foreground = Brush.Parse("#7A4A00"),
                                TextWrapping = TextWrapping.Wrap
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children =
                            {
                                disableForAllButton,
                                cancelDeleteButton,
                                confirmDeleteButton
                            }
                        }
                    }
                }
            };

            // Awaits the user's choice; the window is parented on the editor so it stays above it.
            var choice = await confirmDialog.ShowDialog<bool?>(dialog);

            // Disable-for-all path. The save and delete buttons are switched off during the call
            // so neither can run at the same time, and the editor closes with true on success so
            // the caller sees a change.
            if (choice == false)
            {
                try
                {
                    deleteButton.IsEnabled = false;
                    saveButton.IsEnabled = false;
                    errorTextBlock.IsVisible = false;

                    // This path gets the view model from DataContext, not from the _viewModel
                    // field that Save uses, and fails with a message when DataContext is not an
                    // OrganizationsViewModel.
                    if (DataContext is not OrganizationsViewModel viewModel)
                    {
                        throw new InvalidOperationException("Organization context is unavailable.");
                    }

                    // Uses the copy, so the Id and domain it carries come from the original
                    // profile.
                    await viewModel.SetOrganizationDisabledForAllAsync(updated, disabled: true);

                    dialog.Close(true);
                }
                catch (Exception ex)
                {
                    // Any failure is shown inline and both buttons are re-enabled, so the user can
                    // try again or cancel.
                    errorTextBlock.Text = ex.Message;
                    errorTextBlock.IsVisible = true;
                    deleteButton.IsEnabled = true;
                    saveButton.IsEnabled = true;
                }

                return;
            }

            // A null result (cancel or a closed window) leaves the editor open and unchanged.
            if (choice != true)
            {
                return;
            }

            // Permanent deletion follows the same pattern: lock the buttons, call the view model,
            // and close with true or show the error.
            try
            {
                deleteButton.IsEnabled = false;
                saveButton.IsEnabled = false;
                errorTextBlock.IsVisible = false;

                if (DataContext is not OrganizationsViewModel viewModel)
                {
                    throw new InvalidOperationException("Organization context is unavailable.");
                }

                // The typed confirmation is passed as entered, without the trim that the
                // enablement check applied.
                await viewModel.DeleteOrganizationPermanentlyAsync(
                    updated,
                    confirmationTextBox.Text ?? string.Empty);

                dialog.Close(true);
            }
            catch (Exception ex)
            {
                // On failure the editor stays open with the message shown, and both buttons are
                // usable again.
                errorTextBlock.Text = ex.Message;
                errorTextBlock.IsVisible = true;
                deleteButton.IsEnabled = true;
                saveButton.IsEnabled = true;
            }
        }

        deleteButton.Click += DeleteButton_OnClick;

        // Writes the controls back into the copy, validates, then saves. Fields written before a
        // validation stop stay on the copy, so the next Save attempt starts from them.
        async void SaveButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // Whitespace-only input is stored as null rather than as an empty path.
            var reportsPath = reportsServiceAccountTextBox.Text?.Trim();

            updated.ReportsServiceAccountPath =
                string.IsNullOrWhiteSpace(reportsPath)
                    ? null
                    : reportsPath;

            // The combo box can be empty after the initial selection at the end of the method, so
            // Save needs this check.
            var selected = connectorComboBox.SelectedItem as ConnectorOption;

            if (selected is null)
            {
                errorTextBlock.Text = "Select a connector type.";
                errorTextBlock.IsVisible = true;
                return;
            }

            // The connector type is recorded before the branch below fills in that connector's
            // settings.
            var connectorType = selected.ConnectorType;
            updated.ConnectorType = connectorType;

            // Only the selected connector's settings are rewritten; the other connector's settings
            // ride along unchanged from the copy.
            if (connectorType == ConnectorType.GoogleApi)
            {
                var credentialsPath = credentialsPathTextBox.Text?.Trim();
                var calendarPath = calendarServiceAccountTextBox.Text?.Trim();

                // Creates default Google settings only when the organization had none, then
                // overwrites both paths; a null text becomes an empty string.
                updated.Google ??= OrganizationConfigService.CreateDefaultGoogle();
                updated.Google.CredentialsPath = credentialsPath ?? string.Empty;
                updated.Google.WorkspaceCalendar.ServiceAccountPath = calendarPath ?? string.Empty;
            }
            else if (connectorType == ConnectorType.Gam)
            {
                // Trimmed values are stored; a blank box saves an empty string.
                var gamExecutablePath = gamExecutableTextBox.Text?.Trim();
                var gamConfigurationFolder = gamConfigurationFolderTextBox.Text?.Trim();

                var selectedSection = gamSectionComboBox.SelectedItem as string;

                // A new GAM profile is created only when the organization had none, so other
                // values on an existing profile are kept.
                updated.Gam ??= new GamConfigurationProfile();
                updated.Gam.GamExecutablePath = gamExecutablePath ?? string.Empty;
                updated.Gam.ConfigurationDirectory = gamConfigurationFolder ?? string.Empty;
                updated.Gam.Section = selectedSection ?? string.Empty;
            }

            // Re-reads the section and blocks the save if it is blank. For example, a folder
            // chosen but no section picked shows the message below, and nothing is sent to the
            // view model.
            if (selected.ConnectorType == ConnectorType.Gam)
            {
                updated.Gam.Section =
                    gamSectionComboBox.SelectedItem as string
                    ?? string.Empty;

                if (string.IsNullOrWhiteSpace(updated.Gam.Section))
                {
                    errorTextBlock.Text = "Select the GAM Section for this organization.";
                    errorTextBlock.IsVisible = true;
                    return;
                }
            }

            // Null counts as inactive, the same rule RefreshEnabledState uses for the badge.
            updated.IsActive = enabledCheckBox.IsChecked == true;

            // Save is switched off while the update is awaited, so a second click cannot send the
            // copy twice.
            try
            {
                saveButton.IsEnabled = false;

                var result = await _viewModel.UpdateOrganizationAsync(updated);

                // A handled failure reports its own message and re-enables Save; the editor stays
                // open with the edits in place.
                if (!result.Success)
                {
                    errorTextBlock.Text = result.Message;
                    errorTextBlock.IsVisible = true;
                    saveButton.IsEnabled = true;
                    return;
                }

                // True tells the awaiting caller that the organization was changed.
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are shown the same way as handled failures and leave Save
                // usable.
                errorTextBlock.Text = ex.Message;
                errorTextBlock.IsVisible = true;
                saveButton.IsEnabled = true;
            }
        }

        saveButton.Click += SaveButton_OnClick;
        cancelButton.Click += (_, _) => dialog.Close(false);

        // Shown only for organizations that are not editable, the same flag that disables the
        // connector drop-down.
        var readOnlyNotice = new TextBlock
        {
            IsVisible = !organization.IsEditable,
            Text = "Organization definition is read-only. Fallback rows may update Owner email only.",
            Foreground = Brushes.RoyalBlue,
            TextWrapping = TextWrapping.Wrap
        };

        // Top-to-bottom layout: header, identity fields, connector, connector panels, reports
        // path, active-state controls, defaults button, danger zone, action buttons and the error
        // line.
        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 14,
                    Children =
                                {
                                    new TextBlock { Text = "Edit organization", FontSize = 22, FontWeight = FontWeight.SemiBold },
                                    readOnlyNotice,
                                    new TextBlock { Text = "Display name" },
                                    new TextBox { Text = updated.DisplayName, IsReadOnly = true, [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Display name" },
                                    new TextBlock { Text = "Domain" },
                                    new TextBox { Text = updated.Domain, IsReadOnly = true, [global::Avalonia.Automation.AutomationProperties.NameProperty] = "Domain" },

                                    new TextBlock { Text = "Connector type" },
                                    connectorComboBox,

                                    new Grid
                                    {
                                        ColumnDefinitions =
                                        {
                                            new ColumnDefinition { Width = GridLength.Star },
                                            new ColumnDefinition { Width = GridLength.Auto },
                                            new ColumnDefinition { Width = GridLength.Star }
                                        },
                                        Children =
                                        {
                                            new Border
                                            {
                                                // The star columns on both sides split the remaining
                                                // width equally, so the two hairlines frame the
                                                // auto-sized heading and keep it centred.
                                                [Grid.ColumnProperty] = 0,
                                                Height = 1,
                                                Opacity = 0.2,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Background = Brushes.Gray
                                            },
                                            new TextBlock
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Text = "Authorized Google Services",
                                                FontSize = 14,
                                                FontWeight = FontWeight.Bold,
                                                Foreground = Brushes.Gray,
                                                Margin = new Thickness(12, 0),
                                                VerticalAlignment = VerticalAlignment.Center
                                            },
                                            new Border
                                            {
                                                [Grid.ColumnProperty] = 2,
                                                Height = 1,
                                                Opacity = 0.2,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Background = Brushes.Gray
                                            }
                                        }
                                    },

                                    googleFieldsPanel,
                                    gamFieldsPanel,

                                    new StackPanel
                                    {
                                        Children =
                                        {
                                            new TextBlock { Text = "Reports service account JSON" },
                                            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { reportsServiceAccountTextBox, reportsServiceAccountBrowseButton } }
                                        }
                                    },

                                    new Grid
                                    {
                                        ColumnDefinitions =
                                        {
                                            new ColumnDefinition { Width = GridLength.Star },
                                            new ColumnDefinition { Width = GridLength.Auto },
                                            new ColumnDefinition { Width = GridLength.Star }
                                        },
                                        Children =
                                        {
                                            new Border
                                            {
                                                // Same three-column hairline heading pattern as the
                                                // section above.
                                                [Grid.ColumnProperty] = 0,
                                                Height = 1,
                                                Opacity = 0.2,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Background = Brushes.Gray
                                            },
                                            new TextBlock
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Text = "Authorized Settings",
                                                FontSize = 14,
                                                FontWeight = FontWeight.Bold,
                                                Foreground = Brushes.Gray,
                                                Margin = new Thickness(12, 0),
                                                VerticalAlignment = VerticalAlignment.Center
                                            },
                                            new Border
                                            {
                                                [Grid.ColumnProperty] = 2,
                                                Height = 1,
                                                Opacity = 0.2,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Background = Brushes.Gray
                                            }
                                        }
                                    },

                                    new Grid
                                    {
                                        ColumnDefinitions =
                                        {
                                            new ColumnDefinition { Width = GridLength.Star },
                                            new ColumnDefinition { Width = GridLength.Auto },
                                            new ColumnDefinition { Width = GridLength.Star }
                                        },
                                        ColumnSpacing = 10,
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        Children =
                                        {
                                            enabledCheckBox,

                                            enabledToggleButton,

                                            enabledStatusBorder,

                                            usersButton,
                                            routingButton
                                        }
                                    },
                                    defaultsButton,
                                    new Border
                                    {
                                        Padding = new Thickness(12),
                                        Background = Brushes.Transparent,
                                        BorderBrush = Brushes.Gray,
                                        BorderThickness = new Thickness(1, 1, 1, 1),
                                        CornerRadius = new CornerRadius(8),
                                        Child = new Grid
                                        {
                                            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,*"),
                                            Height = 56,
                                            Children =
                                            {
                                                new Border
                                                {
                                                    // Red hairlines around the Danger Zone caption; the
                                                    // surrounding Border draws the outer frame.
                                                    [Grid.ColumnProperty] = 0,
                                                    Height = 1,
                                                    Background = Brushes.Red,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Opacity = 0.2
                                                },
                                                new TextBlock
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Text = "Danger Zone",
                                                    Foreground = Brushes.Red,
                                                    Opacity = 0.8,
                                                    FontWeight = FontWeight.Bold,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    FontSize = 14,
                                                    Margin = new Thickness(12, 0)
                                                },
                                                new Border
                                                {
                                                    [Grid.ColumnProperty] = 2,
                                                    Height = 1,
                                                    Background = Brushes.Red,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Opacity = 0.2
                                                }
                                            }
                                        }
                                    },
                                    new Grid
                                    {
                                        ColumnDefinitions =
                                        {
                                            new ColumnDefinition { Width = GridLength.Star },
                                            new ColumnDefinition { Width = GridLength.Star },
                                            new ColumnDefinition { Width = GridLength.Star },
                                        },
                                        Children =
                                        {
                                            new StackPanel
                                            {
                                                // Placing the delete button in the middle of three
                                                // equal columns centres it below the Danger Zone
                                                // heading.
                                                [Grid.ColumnProperty] = 1,
                                                Children = { deleteButton }
                                            }
                                        }
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                        Spacing = 10,
                                        Children = { cancelButton, saveButton }
                                    },
                                    errorTextBlock
                                }
                }
            }
        };

        // hide Google and GAM panels initially...
        googleFieldsPanel.IsVisible = false;
        // Both panels start hidden. Selecting the organization's connector below fires the
        // SelectionChanged handler, and the explicit RefreshVisibility call still applies the
        // right panel when the assignment leaves the selection unchanged.
        gamFieldsPanel.IsVisible = false;

        // pre-select the connector associated according to the selected organization
        connectorComboBox.SelectedItem = _connectorTypes.FirstOrDefault(c => c.ConnectorType == organization.ConnectorType);

        // and setup visibility accordingly
        RefreshVisibility();

        // For GAM organizations with a saved folder, the section list is filled before the editor
        // opens, so the saved section can be shown as selected.
        if (organization.ConnectorType == ConnectorType.Gam &&
            !string.IsNullOrWhiteSpace(updated.Gam?.ConfigurationDirectory))
        {
            LoadGamSections(
                updated.Gam.ConfigurationDirectory,
                gamSections,
                gamSectionComboBox);

            // The saved section is matched case-insensitively against the discovered list; for
            // example, a saved "Sales" selects a discovered "sales". With no match, a non-blank
            // saved value is passed through PreserveLegacySentinel and selected, and a blank value
            // leaves nothing selected.
            gamSectionComboBox.SelectedItem =
                gamSections.FirstOrDefault(section =>
                    string.Equals(
                        section,
                        updated.Gam.Section,
                        StringComparison.OrdinalIgnoreCase))
                ?? (string.IsNullOrWhiteSpace(updated.Gam.Section)
                    ? null
                    : GamConfigurationHierarchy.PreserveLegacySentinel(updated.Gam.Section));
        }

        // Sets the badge text, colors and toggle caption from the checkbox before the editor first
        // appears.
        RefreshEnabledState();

        // finally show the dialog
        await dialog.ShowDialog(owner!);
    }
}

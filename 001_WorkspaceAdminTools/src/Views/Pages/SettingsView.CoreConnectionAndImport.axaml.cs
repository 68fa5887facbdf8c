/*
 * Lets the settings page check and extend the active organization's connection to an external
 * cloud service, and import encrypted deployment packages. RefreshCoreConnectionStatusAsync reads
 * the connection status and shows either the status panel or the pairing panel. When an extension
 * is offered, it asks for confirmation and extends the connection; the extend button makes the
 * same call directly. The import handler checks ownership first, then either hands off to the demo
 * package service or builds a modal dialog in code. In that dialog a package must be validated
 * before Continue can extract and stage it for apply on the next launch.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Being async void, this handler must catch everything itself. A missing organization, an
    /// unresolved cloud id or a failed cloud call all end up in the view model's StatusText. If
    /// DataContext is not a SettingsViewModel, the error is dropped without any message.
    /// </summary>
    private async void ExtendCoreConnectionButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var organization = RequireActiveIdentityMapOrganization();
            // A null cloud id means the organization has no cloud counterpart, so the handler
            // throws to reach the shared error path.
            var cloudOrganizationId = OrganizationContextService.Instance.ResolveCloudOrganizationId(organization)
                ?? throw new InvalidOperationException("Select a cloud-backed WAT organization.");

            var status = await OrganizationContextService.Instance
                .CreateAuthorizedCloudClient()
                .ExtendCoreConnectionAsync(cloudOrganizationId, CancellationToken.None);

            // ExpiresAt is nullable; when it is null, the interpolation leaves the date empty
            // instead of failing.
            CoreConnectionStatusText.Text =
                $"Connection extended through {status.ExpiresAt?.LocalDateTime:g}. Only {organization.DisplayName} is connected.";
            // The button is hidden after a successful extension so the same connection is not
            // extended twice from this view.
            ExtendCoreConnectionButton.IsVisible = false;
        }
        catch (Exception ex)
        {
            if (DataContext is SettingsViewModel viewModel)
            {
                viewModel.StatusText = ex.Message;
            }
        }
    }

    /// <summary>
    /// Any failure in this method, whether from the status query, the confirmation dialog or the
    /// extension call, drops into the bare catch. That catch shows the pairing panel as if the
    /// organization were not connected.
    /// </summary>
    private async Task RefreshCoreConnectionStatusAsync(OrganizationProfile organization)
    {
        try
        {
            var cloudOrganizationId = OrganizationContextService.Instance.ResolveCloudOrganizationId(organization)
                ?? throw new InvalidOperationException("The selected WAT organization is not available in the cloud service.");

            var status = await OrganizationContextService.Instance
                .CreateAuthorizedCloudClient()
                .GetCoreConnectionStatusAsync(cloudOrganizationId, CancellationToken.None);

            // These two assignments keep exactly one of the status panel and the pairing panel
            // visible.
            CoreConnectionStatusPanel.IsVisible = status.Connected;
            CorePairingEntryPanel.IsVisible = !status.Connected;
            if (!status.Connected)
            {
                return;
            }

            CoreConnectionStatusText.Text =
                $"This WAT organization is connected to the external service. Connection expires {status.ExpiresAt?.LocalDateTime:g}. Only this organization is connected.";
            ExtendCoreConnectionButton.IsVisible = status.ExtensionAvailable;
            // The prompt needs an owning Window, so a view not hosted in one shows the extend
            // button but skips the dialog.
            if (!status.ExtensionAvailable || TopLevel.GetTopLevel(this) is not Window window)
            {
                return;
            }

            var confirmed = await new ConfirmationDialog(
                "External connection expires soon",
                $"The external connection for {organization.DisplayName} expires {status.ExpiresAt?.LocalDateTime:g}. Only this WAT organization will be extended. Extend it for another six months?",
                "Extend connection").ShowDialog<bool>(window);
            // Anything other than an explicit true from the dialog counts as declining and leaves
            // the connection unchanged.
            if (!confirmed)
            {
                return;
            }

            // A fresh authorized client is created for the extension rather than reusing the one
            // from the status query.
            var extended = await OrganizationContextService.Instance
                .CreateAuthorizedCloudClient()
                .ExtendCoreConnectionAsync(cloudOrganizationId, CancellationToken.None);

            CoreConnectionStatusText.Text =
                $"Connection extended through {extended.ExpiresAt?.LocalDateTime:g}. Only {organization.DisplayName} is connected.";
            ExtendCoreConnectionButton.IsVisible = false;
        }
        catch
        {
            // This fallback also runs when only the extension step failed, so a connected
            // organization can briefly appear unpaired until the next refresh.
            CoreConnectionStatusPanel.IsVisible = false;
            CorePairingEntryPanel.IsVisible = true;
        }
    }

    private async void ImportDeploymentPackageButton_Click(object? sender, RoutedEventArgs e)
    {
        // The file picker and the modal dialog both need a Window owner, so without one the
        // handler does nothing.
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is null)
        {
            return;
        }

        try
        {
            // RequireDemoOwner signals refusal by throwing; its message is shown in a dialog and
            // the import stops before any file is chosen.
            RequireDemoOwner("import deployment packages");
        }
        catch (Exception ex)
        {
            await DialogService.ShowAsync("Import Deployment Package", ex.Message);
            return;
        }

        // Demo isolation uses its own encrypted import flow and skips the password dialog below.
        // An empty or whitespace path from it means nothing was imported.
        if (DemoIsolationGate.IsActive)
        {
            try
            {
                var importPath = await DemoEncryptedPackageService.ImportAsync(window);
                if (!string.IsNullOrWhiteSpace(importPath))
                {
                    await ShowDemoDeploymentImportOptionsAsync(window, importPath);
                }
            }
            catch (Exception ex)
            {
                NotificationService.ShowError("Demo import failed", ex.Message);
            }

            return;
        }

        // With AllowMultiple false, at most one file comes back; an empty result means the picker
        // was cancelled.
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select WorkspaceAdminTools Deployment Package",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("WorkspaceAdminTools Deployment Package")
                {
                    Patterns = ["*.watbackup", "*.dirsyncpkg"]
                }
            ]
        });
        var file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        // Storage items that are not on the local file system yield no local path, and the
        // decryption helpers below take a path.
        var packagePath = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            NotificationService.ShowError(
                "Import failed",
                "The selected package is not available as a local file.");
            return;
        }

        var passwordBox = new TextBox
        {
            PasswordChar = '•',
            PlaceholderText = "Enter the package password"
        };

        var showPasswordCheckBox = new CheckBox
        {
            Content = "Show password"
        };

        var packageBox = new TextBox
        {
            Text = packagePath,
            IsReadOnly = true
        };

        var validationStatusText = new TextBlock
        {
            Text = "Enter the package password to validate its contents.",
            Foreground = Avalonia.Media.Brush.Parse("#667085"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // The details panel stays hidden until a validation succeeds and fills includedItems.
        var packageDetailsPanel = new StackPanel { Spacing = 10, IsVisible = false };
        var includedItems = new ObservableCollection<string>();
        var includedItemsList = new ItemsControl { ItemsSource = includedItems };
        packageDetailsPanel.Children.Add(includedItemsList);

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90
        };

        var validateButton = new Button
        {
            Content = "Validate package",
            MinWidth = 140,
            Background = Avalonia.Media.Brush.Parse("#1565C0"),
            Foreground = Avalonia.Media.Brushes.White
        };

        var continueButton = new Button
        {
            Content = "Continue",
            MinWidth = 110,
            IsEnabled = false
        };

        var dialog = new Window
        {
            Title = "Import Deployment Package",
            Width = 700,
            Height = 700,
            MinWidth = 620,
            MinHeight = 600,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // These locals are captured by the validate, continue and closed handlers. They are the
        // only link between a successful validation and the later extraction.
        string? validatedExtractionDirectory = null;
        string? validatedPackagePassword = null;

        showPasswordCheckBox.IsCheckedChanged += (_, _) =>
        {
            // A PasswordChar of '\0' turns masking off, so the checkbox switches between plain and
            // masked text.
            passwordBox.PasswordChar = showPasswordCheckBox.IsChecked == true ? '\0' : '•';
        };

        cancelButton.Click += (_, _) => dialog.Close(false);

        // Every validation outcome resets or sets the shared state together. That covers an empty
        // password, a thrown error and success, and keeps Continue enabled only when a directory
        // and password are stored.
        validateButton.Click += (_, _) =>
        {
            try
            {
                // Clearing first stops entries from an earlier validation from staying on screen
                // when this attempt fails.
                includedItems.Clear();

                if (string.IsNullOrWhiteSpace(passwordBox.Text))
                {
                    validationStatusText.Text = "Enter the package password to validate this package.";
                    validationStatusText.Foreground = Brushes.OrangeRed;
                    packageDetailsPanel.IsVisible = false;
                    continueButton.IsEnabled = false;
                    validatedExtractionDirectory = null;
                    validatedPackagePassword = null;
                    return;
                }

                // A wrong password or damaged package is expected to surface as an exception,
                // whose message the catch shows in orange-red.
                var result = ConfigBackupService.ValidateEncryptedBackup(
                    packagePath,
                    passwordBox.Text);

                // The password is stored as it was when validated. Editing the box afterwards does
                // not change what Continue uses until Validate is pressed again.
                validatedExtractionDirectory = result.ExtractionDirectory;
                validatedPackagePassword = passwordBox.Text;

                // Entries are grouped by the key ImportedPackageSection returns and ordered by
                // that key without regard to case.
                var grouped = result.EntryNames
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .GroupBy(name => ImportedPackageSection(name))
                    .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var group in grouped)
                {
                    // Each entry is reduced to its file name after converting '/' to the platform
                    // separator, with case-insensitive duplicates removed. For example,
                    // "cfg/a.json" and "other/A.json" in one section S list once, as "S: a.json".
                    var names = group
                        .Select(name => Path.GetFileName(name.Replace('/', Path.DirectorySeparatorChar)))
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);

                    includedItems.Add($"{group.Key}: {string.Join(", ", names)}");
                }

                validationStatusText.Text = "Package validated successfully.";
                validationStatusText.Foreground = Avalonia.Media.Brush.Parse("#16A34A");
                packageDetailsPanel.IsVisible = true;
                continueButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                includedItems.Clear();
                packageDetailsPanel.IsVisible = false;
                continueButton.IsEnabled = false;
                validatedExtractionDirectory = null;
                validatedPackagePassword = null;

                validationStatusText.Text = ex.Message;
                validationStatusText.Foreground = Avalonia.Media.Brushes.OrangeRed;
            }
        };

        continueButton.Click += (_, _) =>
        {
            // Continue is disabled until validation succeeds; this check also covers a click
            // arriving after the state was cleared.
            if (string.IsNullOrWhiteSpace(validatedExtractionDirectory) ||
                string.IsNullOrWhiteSpace(validatedPackagePassword))
            {
                return;
            }

            try
            {
                // Extraction uses the stored directory and password, not the current text box, so
                // it acts on exactly what was validated.
                var result = ConfigBackupService.ExtractValidatedEncryptedBackup(
                    validatedExtractionDirectory,
                    validatedPackagePassword);

                // Staging does not change the running configuration; the success message tells the
                // user a restart applies it.
                ConfigBackupService.StagePendingImportAndOpenSettingsUI(result.ExtractionDirectory);

                NotificationService.ShowSuccess(
                    "Staged for on-launch apply",
                    $"Deployment package imported and staged with {Path.GetFileName(packagePath)}. Restart the application to apply. Files from the archive: {result.FilesImported}.");
            }
            catch (Exception ex)
            {
                validationStatusText.Text = ex.Message;
                validationStatusText.Foreground = Avalonia.Media.Brushes.OrangeRed;
                return;
            }

            // The dialog closes only after extraction and staging both succeed.
            dialog.Close(true);
        };

        // Clearing the captured password runs however the dialog closes: cancel, successful
        // continue or the window's close button.
        dialog.Closed += (_, _) =>
        {
            validatedPackagePassword = null;
        };

        var panel = new StackPanel
        {
            Spacing = 16
        };

        panel.Children.Add(new TextBlock
        {
            Text = "Import Deployment Package",
            FontSize = 26,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Validate the encrypted package before making any changes to this installation.",
            Foreground = Avalonia.Media.Brush.Parse("#667085"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // The package path box is read-only, so the path chosen in the picker is the only one
        // validation and extraction use.
        panel.Children.Add(CreateDeploymentField("Selected package", packageBox));
        panel.Children.Add(CreateDeploymentField("Package password", passwordBox));
        panel.Children.Add(showPasswordCheckBox);

        panel.Children.Add(new Border
        {
            Background = Avalonia.Media.Brush.Parse("#FFF4E5"),
            BorderBrush = Avalonia.Media.Brush.Parse("#F0CF95"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new TextBlock
            {
                Text = "Validation only decrypts the package into a temporary folder. It does not overwrite your current configuration.",
                Foreground = Avalonia.Media.Brush.Parse("#7A4A00"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }
        });

        panel.Children.Add(validationStatusText);

        panel.Children.Add(new Border
        {
            Background = Avalonia.Media.Brush.Parse("#F8FAFC"),
            BorderBrush = Avalonia.Media.Brush.Parse("#DDE2E8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = packageDetailsPanel
        });

        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 10,
            Children =
            {
                cancelButton,
                validateButton,
                continueButton
            }
        });

        // Horizontal scrolling is disabled so the wrapping text blocks take the dialog's width,
        // and vertical scrolling appears only when content overflows.
        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Padding = new Thickness(28),
                Child = panel
            }
        };

        // All import work happens inside the button handlers, so the dialog's bool result is not
        // read here.
        await dialog.ShowDialog<bool>(window);
    }
}

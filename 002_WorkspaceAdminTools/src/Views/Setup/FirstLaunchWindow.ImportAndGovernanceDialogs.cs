/*
 * Two modal dialogs opened from the first-launch window. The import dialog lets the user pick a
 * deployment package file and enter its password. It then decrypts the package into a fresh
 * temporary folder and restores from it off the UI thread, and finally tells the caller whether
 * the import succeeded. The governance dialog prepares an organizations view model for one
 * organization. It refreshes it, switches to the organizational-units section and loads that
 * section before showing the view with a Done button. Both dialogs are owned by this window and
 * are awaited until they close.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Pages;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Returns true only when both the package import and the restore finished and the dialog was
    /// closed through the success path. Cancel passes false, and closing the window by its frame
    /// gives the default result, false.
    /// </summary>
    private async Task<bool> ShowImportDialogAsync()
    {
        var packagePathTextBox = new TextBox
        {
            IsReadOnly = true,
            Watermark = "Select a .watbackup file (legacy .dirsyncpkg is also supported)"
        };

        var browseButton = new Button { Content = "Browse", MinWidth = 90 };
        var passwordBox = new TextBox
        {
            PasswordChar = '•',
            Watermark = "Enter the package password"
        };
        var showPasswordCheckBox = new CheckBox { Content = "Show password" };
        var statusText = new TextBlock
        {
            Foreground = Brush.Parse("#667085"),
            TextWrapping = TextWrapping.Wrap
        };
        var cancelButton = new Button { Content = "Cancel", MinWidth = 90 };
        var importButton = new Button
        {
            Content = "Import package",
            MinWidth = 140,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White
        };

        // Locals captured by the button handlers below; they are the dialog's only shared state
        // between browsing, importing and cleanup.
        string? selectedPackagePath = null;
        // Set only after a successful import, so the cleanup after the dialog closes knows which
        // folder to remove.
        string? extractedPackageDirectory = null;

        var dialog = new Window
        {
            Title = "Import Deployment Package",
            Width = 650,
            Height = 570,
            MinWidth = 580,
            MinHeight = 520,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        browseButton.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select deployment package",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Workspace Admin Tools packages")
                    {
                        Patterns = ["*.watbackup", "*.dirsyncpkg"]
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = ["*"]
                    }
                }
            });

            // An empty result means the picker was dismissed; the previous selection is then kept
            // unchanged.
            if (files.Count > 0)
            {
                // TryGetLocalPath can yield null for a file with no local path, which leaves the
                // selection empty, so the import button refuses to proceed.
                selectedPackagePath = files[0].TryGetLocalPath();
                packagePathTextBox.Text = selectedPackagePath;
            }
        };

        showPasswordCheckBox.IsCheckedChanged += (_, _) =>
        {
            // A PasswordChar of '\0' turns masking off, so the checkbox toggles between plain text
            // and the bullet mask.
            passwordBox.PasswordChar = showPasswordCheckBox.IsChecked == true ? '\0' : '•';
        };

        cancelButton.Click += (_, _) => dialog.Close(false);
        importButton.Click += async (_, _) =>
        {
            // Only the presence of a path is checked here; whether the file exists or is readable
            // surfaces later as a failed import.
            if (string.IsNullOrWhiteSpace(selectedPackagePath))
            {
                statusText.Foreground = Brush.Parse("#B42318");
                statusText.Text = "Select a deployment package first.";
                return;
            }

            importButton.IsEnabled = false;
            browseButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            statusText.Foreground = Brush.Parse("#1565C0");
            statusText.Text = "Importing deployment package…";

            // The import runs off the UI thread so the dialog stays responsive, but the path and
            // password are read inside the lambda, so the controls must stay disabled until it
            // finishes.
            // The package is decrypted into a temporary folder and restored from there; a wrong
            // password or a damaged package ends as a failed import.
            var password = passwordBox.Text ?? string.Empty;
            // A new GUID per attempt gives every import its own folder, so a retry after a failure
            // never reuses leftover files.
            var importDirectory = Path.Combine(Path.GetTempPath(), "wat-deployment-import-" + Guid.NewGuid().ToString("N"));
            var result = await Task.Run(async () =>
            {
                try
                {
                    // Decryption must finish before the restore, because the restore reads from
                    // the folder this call fills.
                    await new WorkspaceAdminTools.Services.Deployment.EncryptedDeploymentPackageService().ImportAsync(selectedPackagePath, importDirectory, password);
                    await new WorkspaceAdminTools.Services.Deployment.DeploymentRestoreService().RestoreAsync(importDirectory, password);
                    return true;
                }
                catch (Exception)
                {
                    // Any exception from either step removes the partial folder here, so a failed
                    // attempt leaves no extracted data behind.
                    DeleteTemporaryImportDirectory(importDirectory);
                    return false;
                }
            });

            // On failure all three buttons are enabled again, so the user can change the file or
            // password and retry within the same dialog.
            if (!result)
            {
                statusText.Foreground = Brush.Parse("#B42318");
                statusText.Text = "Import failed. Check the password/package and try again.";
                importButton.IsEnabled = true;
                browseButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                return;
            }

            // The folder is handed to the post-dialog cleanup rather than deleted here, because
            // the restore has already consumed it.
            extractedPackageDirectory = importDirectory;
            dialog.Close(true);
        };

        // Places the path box in the star column and the button in the Auto column of the grid
        // built below, so the path field stretches while the button keeps its width.
        Grid.SetColumn(packagePathTextBox, 0);
        Grid.SetColumn(browseButton, 1);

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Padding = new Thickness(28),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Import Deployment Package",
                            FontSize = 26,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = "Choose an encrypted Workspace Admin Tools deployment package. The current configuration will be backed up before restoration.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        CreateField("Deployment package", new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            ColumnSpacing = 8,
                            Children =
                            {
                                packagePathTextBox,
                                browseButton
                            }
                        }),
                        CreateField("Package password", passwordBox),
                        showPasswordCheckBox,
                        new Border
                        {
                            Background = Brush.Parse("#FFF4E5"),
                            BorderBrush = Brush.Parse("#F0CF95"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(12),
                            Child = new TextBlock
                            {
                                Text = "Importing will replace the current settings and organization configuration. An encrypted pre-import backup will be created using this password.",
                                Foreground = Brush.Parse("#7A4A00"),
                                TextWrapping = TextWrapping.Wrap
                            }
                        },
                        statusText,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children =
                            {
                                cancelButton,
                                importButton
                            }
                        }
                    }
                }
            }
        };

        // Waits until the dialog closes, whether by Cancel, by a successful import or by the
        // window frame.
        var result = await dialog.ShowDialog<bool>(this);

        // After a success this removes the extracted folder. After a cancel the variable is still
        // null, and folders from failed attempts were already removed in the catch block.
        DeleteTemporaryImportDirectory(extractedPackageDirectory);

        return result;
    }
    /// <summary>
    /// Completes only when the user closes the management-groups dialog. All loading happens before
    /// the window appears, so the view opens already populated.
    /// </summary>
    private async Task OpenOrganizationGovernanceAsync(OrganizationProfile organization)
    {
        var viewModel = new OrganizationsViewModel(
            _setupIdentity,
            RefreshSetupCloudSessionAsync)
        {
            SelectedOrganization = organization
        };

        // The refresh has to run before the section is loaded, since the section load works on the
        // data this refresh brings in.
        await viewModel.RefreshAsync();
        // Set again after the refresh, so that whatever the refresh did to the selection, the
        // sections load for the organization passed in.
        viewModel.SelectedOrganization = organization;
        viewModel.SelectSection("OrganizationalUnits");
        await viewModel.LoadCurrentGovernanceSectionAsync();

        var view = new OrganizationsView
        {
            DataContext = viewModel
        };

        var dialog = new Window
        {
            Title = $"Management Groups — {organization.DisplayName}",
            Width = 1080,
            Height = 760,
            MinWidth = 900,
            MinHeight = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var closeButton = new Button
        {
            Content = "Done",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(18, 9),
            Margin = new Thickness(0, 12, 0, 0)
        };

        // Close without a result; the caller only awaits the dialog and reads nothing back.
        closeButton.Click += (_, _) => dialog.Close();

        dialog.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(18),
            Children =
            {
                view,
                closeButton
            }
        };

        // The view stays in row 0, the star row, and fills the space. The Done button goes to the
        // Auto row below it, so it stays visible at the bottom.
        Grid.SetRow(closeButton, 1);

        await dialog.ShowDialog(this);
    }
}

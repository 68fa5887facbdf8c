/*
 * Lets the user pick a deployment package file, then builds a modal dialog in code where they
 * enter the package password and validate it through SetupManager.ValidateDeploymentPackageAsync,
 * which extracts the package into a temporary directory. Several local variables are shared by the
 * button lambdas. These are the extracted directory, the password and the status and detail
 * controls. The validate handler resets that state, locks the inputs, and fills a summary of
 * roots, items and cautions. Continue is enabled only after a validation succeeds. Whenever the
 * dialog closes, the extraction directory is handed to DeleteValidatedDeploymentPackageExtraction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Google.Apis.Admin.Directory.directory_v1.Data;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.AssetInventory;
using WorkspaceAdminTools.Infrastructure.Managers;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.AssetInventory;
using WorkspaceAdminTools.Services.Cache;
using WorkspaceAdminTools.Services.General;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// As an async void event handler, it exits silently when there is no hosting Window or when
    /// the picker is cancelled, and only reports an error for a non-local file.
    /// </summary>
    private async void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // The file picker comes from the window's StorageProvider and the dialog needs the window
        // as owner, so under any other top level the click does nothing.
        if (topLevel is not Window window)
        {
            return;
        }

        // AllowMultiple is false, so at most one file comes back, and FirstOrDefault gives null
        // when the user dismisses the picker.
        IStorageFile? sourceFile = (await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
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
        })).FirstOrDefault();

        if (sourceFile == null)
        {
            return;
        }

        // TryGetLocalPath gives null for storage items without a file system path, and validation
        // works on a path string, so such files are turned into an empty string and rejected with
        // an error notification.
        string packagePath = sourceFile.TryGetLocalPath() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            NotificationService.ShowError("Import failed", "The selected package is not available as a local file.");
            return;
        }

        TextBox passwordBox = new()
        {
            PasswordChar = '•',
            PlaceholderText = "Enter the package password"
        };

        CheckBox showPasswordCheckBox = new()
        {
            Content = "Show password"
        };

        TextBox selectedFileTextBox = new()
        {
            Text = packagePath,
            IsReadOnly = true
        };

        // This one text block shows the prompt, the progress message, errors and cautions, and its
        // colour carries the severity: grey for neutral, Firebrick for failure, Goldenrod for
        // warnings.
        TextBlock validationStatusText = new()
        {
            Text = "Enter the package password to validate its contents.",
            Foreground = Brush.Parse("#667085"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // Stays hidden until a validation succeeds, and its children are rebuilt on each
        // successful validation.
        StackPanel packageDetailsPanel = new()
        {
            Spacing = 10,
            IsVisible = false
        };

        // An observable collection lets each validation clear and refill the items while the same
        // list control stays bound to it.
        ObservableCollection<string> includedItems = [];
        ItemsControl includedItemsList = new()
        {
            ItemsSource = includedItems
        };

        Button cancelButton = new()
        {
            Content = "Cancel",
            MinWidth = 90
        };

        Button validateButton = new()
        {
            Content = "Validate package",
            MinWidth = 140,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White
        };

        // Starts disabled and is enabled only at the end of a successful validation, so Continue
        // cannot close the dialog with true before then.
        Button continueButton = new()
        {
            Content = "Continue",
            MinWidth = 110,
            IsEnabled = false
        };

        Window dialog = new()
        {
            Title = "Import Deployment Package",
            Width = 700,
            Height = 700,
            MinWidth = 620,
            MinHeight = 600,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Captured by the validate, continue and closed handlers, and this is the only state they
        // share.
        string? validatedExtractionDirectory = null;
        string? validatedPackagePassword = null;

        showPasswordCheckBox.IsCheckedChanged += (_, _) =>
            passwordBox.PasswordChar = showPasswordCheckBox.IsChecked == true ? '\0' : '•';
        cancelButton.Click += (_, _) => dialog.Close(false);

        validateButton.Click += async (_, _) =>
        {
            // All inputs, Cancel included, are locked while the awaited validation runs, so a
            // second validation cannot overlap and the dialog cannot be cancelled mid-extraction.
            validateButton.IsEnabled = false;
            continueButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            passwordBox.IsEnabled = false;
            showPasswordCheckBox.IsEnabled = false;
            // The previous result is cleared before the new attempt, so a failed revalidation
            // leaves Continue disabled and validatedExtractionDirectory null.
            validatedExtractionDirectory = null;
            validatedPackagePassword = null;
            packageDetailsPanel.IsVisible = false;
            includedItems.Clear();
            validationStatusText.Text = "Validating package password and contents…";
            validationStatusText.Foreground = Brush.Parse("#667085");

            try
            {
                // A null password text is passed as an empty string rather than null.
                DeploymentPackageValidationResult validationResult = await SetupManager.ValidateDeploymentPackageAsync(
                    packagePath,
                    passwordBox.Text ?? string.Empty);

                // A result that claims Success but lacks a directory or summary is treated as a
                // failure too; the return still runs the finally block, which unlocks the inputs.
                if (!validationResult.Success || validationResult.ExtractionDirectory == null || validationResult.Summary == null)
                {
                    validationStatusText.Text = validationResult.ErrorMessage ?? "The selected package could not be validated.";
                    validationStatusText.Foreground = Brushes.Firebrick;
                    return;
                }

                // The directory and password are stored only after every check above has passed.
                validatedExtractionDirectory = validationResult.ExtractionDirectory;
                validatedPackagePassword = passwordBox.Text ?? string.Empty;
                DeploymentPackageSummary summary = validationResult.Summary;

                packageDetailsPanel.Children.Clear();
                packageDetailsPanel.Children.Add(new TextBlock
                {
                    Text = "Package contents",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 16
                });
                packageDetailsPanel.Children.Add(CreateDeploymentLabelValue("Source", Path.GetFileName(summary.SourcePackagePath)));
                // A version of zero or less is shown as "Not specified".
                packageDetailsPanel.Children.Add(CreateDeploymentLabelValue("Package version", summary.PackageVersion > 0 ? summary.PackageVersion.ToString() : "Not specified"));
                // The UTC creation time is converted to local time for display, and a missing
                // value shows "Not specified".
                packageDetailsPanel.Children.Add(CreateDeploymentLabelValue("Created", summary.CreatedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Not specified"));
                packageDetailsPanel.Children.Add(CreateDeploymentLabelValue("Application version", string.IsNullOrWhiteSpace(summary.ApplicationVersion) ? "Not specified" : $"v{summary.ApplicationVersion}"));
                packageDetailsPanel.Children.Add(CreateDeploymentLabelValue("Included roots", summary.Roots.Count == 0 ? "No recognized deployment roots found." : string.Join(", ", summary.Roots)));

                includedItems.Clear();
                // Only the Path of each summary item is listed.
                foreach (string item in summary.Items.Select(item => item.Path))
                {
                    includedItems.Add(item);
                }

                if (summary.Items.Count > 0)
                {
                    packageDetailsPanel.Children.Add(new TextBlock
                    {
                        Text = "Included files and folders",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Avalonia.Thickness(0, 4, 0, 0)
                    });
                    // The same list control is reused across validations, and a control can have
                    // only one parent. Clearing the panel's children removes the old ScrollViewer,
                    // but that ScrollViewer still holds the list as its Content, so the list is
                    // detached first.
                    if (includedItemsList.Parent is ContentControl previousItemsHost)
                    {
                        previousItemsHost.Content = null;
                    }
                    packageDetailsPanel.Children.Add(new ScrollViewer
                    {
                        Height = 230,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        Content = includedItemsList
                    });
                }

                // An unsupported package with a message only gets a Goldenrod warning here;
                // Continue is still enabled further down.
                if (!summary.IsSupportedPackage && !string.IsNullOrWhiteSpace(summary.ValidationError))
                {
                    validationStatusText.Text = summary.ValidationError;
                    validationStatusText.Foreground = Brushes.Goldenrod;
                }
                else
                {
                    // Cautions are joined with newlines; for example, a package with no roots that
                    // also overwrites the database shows two lines.
                    List<string> cautions = [];
                    if (summary.Roots.Count == 0)
                    {
                        cautions.Add("No recognized deployment roots were found in this package.");
                    }

                    if (summary.RequiresOverwriteConfigDatabase)
                    {
                        cautions.Add("The package database will overwrite the current marker and configuration database on completion. Review the included items carefully before continuing.");
                    }

                    validationStatusText.Text = cautions.Count > 0
                        ? string.Join(Environment.NewLine, cautions)
                        : "Choose Continue to apply this deployment package. The current install will be automatically backed up before files are overwritten.";
                    // Goldenrod is chosen only when no roots were found, so the overwrite caution
                    // on its own stays grey.
                    validationStatusText.Foreground = summary.Roots.Count > 0 ? Brush.Parse("#667085") : Brushes.Goldenrod;
                }

                packageDetailsPanel.IsVisible = true;
                // This is reached only on the success path, which makes it the single place
                // Continue becomes enabled.
                continueButton.IsEnabled = true;
            }
            finally
            {
                // Runs on success, on early return and on an exception, so the inputs are always
                // unlocked again; Continue is left as the try block set it.
                validateButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                passwordBox.IsEnabled = true;
                showPasswordCheckBox.IsEnabled = true;
            }
        };

        // Closes with true only when a validated extraction directory exists, and with false
        // otherwise.
        continueButton.Click += (_, _) => dialog.Close(validatedExtractionDirectory != null);
        // Closed fires for every way of closing (Cancel, Continue or the window's own close
        // button), so the extraction directory is always passed for deletion, including null when
        // no validation succeeded.
        dialog.Closed += (_, _) => SetupManager.DeleteValidatedDeploymentPackageExtraction(validatedExtractionDirectory);

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(28),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            // The heading repeats the window title inside the scrollable content.
                            Text = "Import Deployment Package",
                            FontSize = 26,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = "Validate the encrypted package before making any changes to this installation.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        CreateDeploymentField("Selected package", selectedFileTextBox),
                        CreateDeploymentField("Package password", passwordBox),
                        showPasswordCheckBox,
                        new Border
                        {
                            Background = Brush.Parse("#FFF4E5"),
                            BorderBrush = Brush.Parse("#F0CF95"),
                            BorderThickness = new Avalonia.Thickness(1),
                            CornerRadius = new Avalonia.CornerRadius(8),
                            Padding = new Avalonia.Thickness(12),
                            Child = new TextBlock
                            {
                                Text = "Validation only decrypts the package into a temporary folder. It does not overwrite your current configuration.",
                                Foreground = Brush.Parse("#7A4A00"),
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            }
                        },
                        validationStatusText,
                        new Border
                        {
                            Background = Brush.Parse("#F8FAFC"),
                            BorderBrush = Brush.Parse("#DDE2E8"),
                            BorderThickness = new Avalonia.Thickness(1),
                            CornerRadius = new Avalonia.CornerRadius(8),
                            Padding = new Avalonia.Thickness(14),
                            Child = packageDetailsPanel
                        },
                        new StackPanel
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
                        }
                    }
                }
            }
        };

        // Shown modally with the main window as owner, which lets CenterOwner position it; the
        // awaited bool result is not inspected here.
        await dialog.ShowDialog<bool>(window);
    }
}

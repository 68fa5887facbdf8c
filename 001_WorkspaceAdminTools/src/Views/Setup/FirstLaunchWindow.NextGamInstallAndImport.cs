/*
 * Sets up the first-launch wizard's GAM install, shows where the organization's Identity Map is
 * stored, moves the wizard between steps, and runs a modal dialog that imports an encrypted
 * deployment package. GAM install depends on the platform: macOS hands the installer script to
 * Terminal, other non-Windows systems open the install page, and Windows reads the latest GitHub
 * release, downloads the matching installer to the temp folder, runs it elevated and then deletes
 * it. The Next handler checks the current step, moves _currentStep forward up to 8 (skipping step
 * 7 when no organization needs notification setup) and redraws the step. The import dialog keeps
 * the chosen path and extracted directory in local variables shared by its handlers and removes
 * that directory after the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Returns a status message for the UI. On Windows it returns only after the installer exits.
    /// It throws InvalidOperationException when no asset matches, no download URL exists, the
    /// process cannot start or the exit code is nonzero. HTTP and JSON errors are passed to the
    /// caller.
    /// </summary>
    private static async Task<string> InstallLatestGamAsync()
    {
        if (OperatingSystem.IsMacOS())
        {
            // osascript brings Terminal to the front and runs the installer script in its front
            // window; the method does not wait for it, so the returned text tells the user to come
            // back afterwards.
            Process.Start(new ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                UseShellExecute = false,
                ArgumentList =
                {
                    "-e",
                    "tell application \"Terminal\" to activate",
                    "-e",
                    "tell application \"Terminal\" to do script \"bash <(curl -s -S -L https://git.io/gam-install)\" in front window"
                }
            });
            // No real wait happens here; this keeps the branch awaiting like the Windows path.
            await Task.CompletedTask;
            return "Terminal is running the current official GAM7 installer. Complete the administrator, Google Cloud project, OAuth client, and service-account authorization prompts in Terminal/browser. Then return to WAT; it will detect GAM and continue with WAT's Domain-Wide Delegation scope instructions.";
        }

        if (!OperatingSystem.IsWindows())
        {
            // With UseShellExecute true the operating system opens the page in the default
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://github.com/GAM-team/GAM/wiki/How-to-Install-GAM7",
                UseShellExecute = true
            });
            await Task.CompletedTask;
            return "Opened the official GAM installation page. Complete installation, then click Detect GAM.";
        }

        using var client = new HttpClient();
        // The GitHub API rejects requests that have no User-Agent header.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("WorkspaceAdminTools/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");

        // GetStringAsync throws HttpRequestException on a non-success status, which reaches the
        // caller.
        string releaseJson = await client.GetStringAsync("https://api.github.com/repos/GAM-team/GAM/releases/latest");
        using var releaseDocument = JsonDocument.Parse(releaseJson);
        var root = releaseDocument.RootElement;

        // The tag is used only in the success message and falls back to "latest" when it is
        // missing.
        string releaseTag = root.TryGetProperty("tag_name", out var tagElement)
            ? tagElement.GetString() ?? "latest"
            : "latest";

        // For example, an ARM64 machine picks the asset ending in -windows-arm64.exe; every other
        // architecture gets the x86_64 installer.
        string architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64
            ? "-windows-arm64.exe"
            : "-windows-x86_64.exe";

        // GetProperty throws if "assets" is missing. When no name matches, FirstOrDefault returns
        // a default JsonElement, whose ValueKind is Undefined, and the next check tests for that.
        var asset = root.GetProperty("assets")
            .EnumerateArray()
            .FirstOrDefault(candidate =>
                candidate.TryGetProperty("name", out var candidateName)
                && (candidateName.GetString() ?? string.Empty).EndsWith(architecture, StringComparison.OrdinalIgnoreCase));

        if (asset.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException("The latest GAM release did not contain the expected Windows installer for this computer's architecture.");

        string installerName = asset.GetProperty("name").GetString() ?? "gam-windows-installer.exe";
        string downloadUrl = asset.GetProperty("browser_download_url").GetString()
            ?? throw new InvalidOperationException("The GAM release did not provide an installer download URL.");
        // The installer keeps its release file name in the temp folder; FileMode.Create overwrites
        // any earlier copy.
        string installerPath = Path.Combine(Path.GetTempPath(), installerName);

        try
        {
            // The inner block disposes both streams before launching, so the file is fully written
            // and unlocked when Windows opens it.
            await using (var download = await client.GetStreamAsync(downloadUrl))
            {
                await using var installerFile = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await download.CopyToAsync(installerFile);
            }

            // Shell execute with the runas verb shows the UAC elevation prompt; if the user
            // declines, Process.Start throws and the finally block still removes the file.
            using var installer = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true,
                Verb = "runas"
            });

            if (installer == null)
                throw new InvalidOperationException("Windows could not start the GAM installer.");

            await installer.WaitForExitAsync();

            if (installer.ExitCode != 0)
                throw new InvalidOperationException($"The GAM installer exited with code {installer.ExitCode}.");

            return $"GAM {releaseTag} installer completed. ";
        }
        finally
        {
            // A failed delete is ignored so that cleanup never hides the install result or the
            // original exception.
            try
            {
                if (File.Exists(installerPath))
                    File.Delete(installerPath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Shows one of three states. Connected: green path, map button hidden. Unconnected owner: grey
    /// prompt. Unconnected non-owner: red notice. If the lookup throws, the text turns red and the
    /// button's visibility is left as it was.
    /// </summary>
    private static async Task RefreshIdentityMapStatusAsync(
        OrganizationProfile organization,
        TextBlock statusText,
        Button mapButton,
        bool isOwner)
    {
        try
        {
            string sharedLocation = await WatIdentityMapService.Current.GetSharedLocationAsync(organization.Id, default);
            // An empty or whitespace location counts as not connected.
            bool connected = !string.IsNullOrWhiteSpace(sharedLocation);

            statusText.Text = connected
                ? $"Identity Map storage is connected: {sharedLocation}."
                : isOwner
                    ? "Choose the Shared Drive that will hold this organization's Identity Map Sheet."
                    : "An organization Owner must choose the Shared Drive for this Identity Map.";
            statusText.Foreground = connected
                ? Brush.Parse("#166534")
                : isOwner
                    ? Brush.Parse("#667085")
                    : Brush.Parse("#B42318");
            mapButton.IsVisible = !connected;
        }
        catch
        {
            statusText.Text = "Identity Map storage could not be checked.";
            statusText.Foreground = Brush.Parse("#B42318");
        }
    }

    /// <summary>
    /// This async void handler must catch everything itself, because an exception escaping it would
    /// not reach any caller. Next stays disabled while the handler runs so a double click cannot
    /// advance twice.
    /// </summary>
    private async void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        NextButton.IsEnabled = false;
        try
        {
            // If validation fails the step is left unchanged; the finally block still enables the
            // button again.
            if (!await ValidateCurrentStepAsync())
                return;

            // Step 8 is the last. Example: from step 6 the step becomes 7, then 8 if no
            // organization needs notification setup. At step 8 the click only redraws.
            if (_currentStep < 8)
            {
                _currentStep++;
                if (_currentStep == 7 && !HasOrganizationsRequiringNotificationSetup())
                    _currentStep = 8;
            }

            StatusText.Text = string.Empty;
            RenderCurrentStep();
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.Firebrick;
            // The exception message is added to the text so the user can see the cause.
            StatusText.Text = "Unable to continue setup. Your current setup information has been preserved. Check the connection and try again. " + ex.Message;
        }
        finally
        {
            NextButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true only when the import succeeded and the dialog closed with true; Cancel or
    /// closing the window returns false.
    /// </summary>
    private async Task<bool> ShowImportPackageDialogAsync()
    {
        // These locals are captured by the handlers below and read again after the dialog closes.
        string? selectedPackagePath = null;
        string? extractedPackageDirectory = null;

        var packagePathTextBox = new TextBox
        {
            IsReadOnly = true,
            PlaceholderText = "Select a .watbackup file (legacy .dirsyncpkg is also supported)"
        };
        var browseButton = new Button
        {
            Content = "Browse",
            MinWidth = 90
        };
        var passwordBox = new TextBox
        {
            PasswordChar = '•',
            PlaceholderText = "Enter the package password"
        };
        var showPasswordCheckBox = new CheckBox
        {
            Content = "Show password"
        };
        var statusText = new TextBlock
        {
            Foreground = Brush.Parse("#667085"),
            TextWrapping = TextWrapping.Wrap
        };
        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90
        };
        var importButton = new Button
        {
            Content = "Import package",
            MinWidth = 140,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White
        };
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
            var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Deployment Package",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Deployment package")
                    {
                        Patterns = new[] { "*.watbackup", "*.dirsyncpkg" }
                    }
                }
            });

            // A cancelled picker gives no files and TryGetLocalPath can give null for non-local
            // items; either way the earlier selection is kept.
            string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (string.IsNullOrWhiteSpace(path))
                return;

            selectedPackagePath = path;
            packagePathTextBox.Text = path;
        };
        showPasswordCheckBox.IsCheckedChanged += (_, _) =>
        {
            // A PasswordChar of '\0' turns masking off.
            passwordBox.PasswordChar = showPasswordCheckBox.IsChecked == true ? '\0' : '•';
        };
        cancelButton.Click += (_, _) => dialog.Close(false);
        importButton.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(selectedPackagePath))
            {
                statusText.Foreground = Brush.Parse("#B42318");
                statusText.Text = "Select a deployment package first.";
                return;
            }

            // Both buttons stay disabled during the import so it cannot be started twice or
            // cancelled from this button.
            importButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            try
            {
                // A null password is sent as an empty string. The extracted directory is stored
                // only when the import succeeds.
                extractedPackageDirectory = await ImportDeploymentPackageAsync(
                    selectedPackagePath,
                    passwordBox.Text ?? string.Empty,
                    statusText);
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the error so the user can fix the password
                // or file and try again.
                statusText.Foreground = Brush.Parse("#B42318");
                statusText.Text = $"The package could not be imported. {ex.Message}";
            }
            finally
            {
                importButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        // The star column stretches the path box and the Auto column fits the Browse button.
        var packagePathGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        Grid.SetColumn(packagePathTextBox, 0);
        Grid.SetColumn(browseButton, 1);
        packagePathGrid.Children.Add(packagePathTextBox);
        packagePathGrid.Children.Add(browseButton);

        var layout = new StackPanel
        {
            Spacing = 16
        };
        layout.Children.Add(new TextBlock
        {
            Text = "Import Deployment Package",
            FontSize = 26,
            FontWeight = FontWeight.SemiBold
        });
        layout.Children.Add(new TextBlock
        {
            Text = "Choose an encrypted Workspace Admin Tools deployment package. The current configuration will be backed up before restoration.",
            Foreground = Brush.Parse("#667085"),
            TextWrapping = TextWrapping.Wrap
        });
        layout.Children.Add(CreateField("Deployment package", packagePathGrid));
        layout.Children.Add(CreateField("Package password", passwordBox));
        layout.Children.Add(showPasswordCheckBox);
        layout.Children.Add(new Border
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
        });
        layout.Children.Add(statusText);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(importButton);
        layout.Children.Add(buttonRow);

        // Disabling horizontal scrolling makes the wrapped text blocks wrap at the window width
        // instead of growing sideways.
        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Padding = new Thickness(28),
                Child = layout
            }
        };

        bool imported = await dialog.ShowDialog<bool>(this);
        // Cleanup runs whatever the result; the variable is still null when no import succeeded.
        DeleteTemporaryImportDirectory(extractedPackageDirectory);
        return imported;
    }
}

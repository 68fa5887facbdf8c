/*
 * Code-behind handlers for three areas of the main window: the inactivity warning, an in-code
 * feedback dialog, and the welcome screen's GAM install and detect buttons. The inactivity
 * handlers share window state (_lastActivityUtc, _isSigningOutForInactivity, _wasMainAccess,
 * _inactivityWarningWindow) and hand the actual sign-out to the main view model. The feedback
 * handler builds its dialog controls in code and passes the user's input to the view model, which
 * returns a report ID. The install handler branches by operating system; on Windows it downloads
 * the architecture-matching installer from the latest GitHub release, confirms with the user, runs
 * it elevated, waits for it to exit, and then runs the same view-model detection command that the
 * Detect button uses.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds a UTC time together with a signature string; both default to their empty values until
    /// they are assigned.
    /// </summary>
    private sealed class PolicyNoticeState
    {
        public DateTime SuppressUntilUtc { get; set; }

        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Resetting _lastActivityUtc before closing the warning means any idle check based on that
    /// field starts counting again from this click.
    /// </summary>
    private void OnStayInactivitySignInClick(object? sender, RoutedEventArgs e)
    {
        _lastActivityUtc = DateTime.UtcNow;
        CloseInactivityWarning();
    }

    private async void OnSignOutNowInactivityClick(object? sender, RoutedEventArgs e)
    {
        // The handler is async void, so a second click while the sign-out is still awaiting could
        // start another one; this flag makes that second call return at once.
        if (_isSigningOutForInactivity) return;

        _isSigningOutForInactivity = true;
        // The warning is closed before the sign-out begins so it does not stay on screen while the
        // sign-out runs.
        CloseInactivityWarning();

        try
        {
            // If the DataContext is not a MainViewModel, no sign-out happens, but the finally
            // block still clears both flags.
            if (DataContext is WorkspaceAdminTools.ViewModels.MainViewModel vm)
            {
                await vm.SignOutForInactivityAsync();
            }
        }
        finally
        {
            // These flags are reset in finally, so they are cleared even when the sign-out throws,
            // and a later click can try again.
            _wasMainAccess = false;
            _isSigningOutForInactivity = false;
        }
    }

    /// <summary>
    /// The reference is cleared only when the window that closed is the one currently tracked, so a
    /// late Closed event from an older warning window cannot drop the reference to a newer one.
    /// </summary>
    private void OnInactivityWarningClosed(object? sender, EventArgs e)
    {
        if (ReferenceEquals(_inactivityWarningWindow, sender))
        {
            _inactivityWarningWindow = null;
        }
    }

    private async void OnSubmitFeedbackClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // The position of each entry matters: the combo box below picks its default by index, not
        // by text.
        var types = new[]
        {
            "Backup error",
            "Sync issue",
            "PowerShell issue",
            "Other bug",
            "Feature request",
            "Feedback"
        };

        var dialog = new Window
        {
            Title = "Submit feedback",
            Width = 560,
            Height = 520,
            MinWidth = 520,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Index 5 is "Feedback", the last entry, so inserting or reordering types changes which
        // one starts out selected.
        var typeComboBox = new ComboBox
        {
            ItemsSource = types,
            SelectedIndex = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var subjectTextBox = new TextBox
        {
            Watermark = "Short summary",
            MaxLength = 120
        };

        var descriptionTextBox = new TextBox
        {
            Watermark = "Describe what happened, what you expected, and any error details that may help fix it.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 180,
            VerticalAlignment = VerticalAlignment.Stretch,
            MaxLength = 10000
        };

        var diagnosticsCheckBox = new CheckBox
        {
            Content = "Include sanitized diagnostics",
            IsChecked = true
        };

        var diagnosticsText = new TextBlock
        {
            Text = "Includes app, Python, PowerShell, rclone, and operating system versions. Workspace-specific rclone setup details, local paths, and account email addresses are not included. If this is a sensitive issue, you may prefer to uncheck this box and give us more context for the problem without attaching diagnostic details.",
            Foreground = Avalonia.Media.Brushes.Gray,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };

        var errorText = new TextBlock
        {
            Foreground = Avalonia.Media.Brushes.Red,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };

        var submitButton = new Button
        {
            Content = "Submit feedback",
            MinWidth = 130
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 90
        };

        cancelButton.Click += (_, _) => dialog.Close();


        submitButton.Click += async (_, _) =>
        {
            // If nothing is selected, the type falls back to "Feedback", the same value as the
            // default.
            var feedbackType = typeComboBox.SelectedItem?.ToString() ?? "Feedback";
            var subject = subjectTextBox.Text?.Trim() ?? string.Empty;
            var description = descriptionTextBox.Text?.Trim() ?? string.Empty;

            // Both checks use the trimmed text, so a subject of "   " becomes "" and shows the
            // error without calling the view model.
            if (subject.Length == 0 || description.Length == 0)
            {
                errorText.Text = "Enter both a subject and description.";
                errorText.IsVisible = true;
                return;
            }

            // Both buttons are disabled while the request runs, so Submit cannot send a duplicate
            // report and Cancel cannot close the dialog mid-request.
            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            errorText.IsVisible = false;

            try
            {
                // IsChecked is a nullable bool; comparing it with true turns both null and false
                // into false. The awaited call returns the report ID shown in the confirmation.
                var reportId = await viewModel.SubmitFeedbackAsync(
                    feedbackType,
                    subject,
                    description,
                    diagnosticsCheckBox.IsChecked == true);

                var confirmationDialog = new Window
                {
                    Title = "Feedback submitted",
                    Width = 430,
                    Height = 210,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                confirmationDialog.Content = new Border
                {
                    Padding = new Thickness(24),
                    Child = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Thank you.",
                                FontSize = 21,
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                Text = $"Your report was submitted successfully.\nReport ID: {reportId}",
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    }
                };

                // The confirmation opens as a modal over the feedback dialog, and the feedback
                // dialog closes only after the user dismisses it.
                await confirmationDialog.ShowDialog(dialog);
                dialog.Close();
            }
            catch (Exception ex)
            {
                // The user's subject and description stay in place, and both buttons are enabled
                // again, so the user can retry or cancel after a failed submit.
                errorText.Text = $"Feedback could not be submitted: {ex.Message}";
                errorText.IsVisible = true;
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        };

        // Horizontal scrolling is turned off so the wrapped text blocks and the description box
        // wrap to the dialog width; vertical scrolling appears only when the content is taller
        // than the window.
        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Submit feedback",
                        FontSize = 22,
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text = "Send a bug report or feature request to the product maintainer.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock { Text = "Type" },
                    typeComboBox,
                    new TextBlock { Text = "Subject" },
                    subjectTextBox,
                    new TextBlock { Text = "Description" },
                    descriptionTextBox,
                    diagnosticsCheckBox,
                    diagnosticsText,
                    errorText,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            cancelButton,
                            submitButton
                        }
                    }
                }
                }
            }
        };

        // ShowDialog makes the dialog modal to this window; the handler stays suspended until the
        // dialog closes.
        await dialog.ShowDialog(this);
    }

    private async void OnWelcomeInstallClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // On macOS the installer runs in Terminal and this method returns without waiting, so
            // detection is left to the user's own Detect click.
            if (OperatingSystem.IsMacOS())
            {
                const string installCommand = "bash <(curl -s -S -L https://git.io/gam-install)";

                // ArgumentList passes each -e script to osascript as its own argument, so no shell
                // quoting is needed; the install command sits inside escaped quotes within the
                // AppleScript "do script" text.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    UseShellExecute = false,
                    ArgumentList =
                    {
                        "-e", "tell application \"Terminal\" to activate",
                        "-e", $"tell application \"Terminal\" to do script \"{installCommand}\" in front window"
                    }
                });

                WelcomeGamStatusText.Text =
                    "Terminal is running the current official GAM7 installer.\n\n" +
                    "Complete the GAM setup in Terminal:\n" +
                    "1. Allow the installer to finish. The default install is under ~/bin/gam7.\n" +
                    "2. When GAM asks for an administrator, use a Google Workspace Super Admin for this organization.\n" +
                    "3. Complete the browser sign-in and GAM project creation prompts.\n" +
                    "4. If GAM asks you to create a Desktop OAuth client, follow the browser instructions and paste the Client ID and Client Secret back into Terminal.\n" +
                    "5. Finish GAM's service-account/authorization prompts.\n" +
                    "6. Return to WAT and click \"I've finished GAM setup — detect it\".\n\n" +
                    "WAT will handle its own required Domain-Wide Delegation scope instructions during organization setup.";
                return;
            }

            if (OperatingSystem.IsLinux())
            {
                // UseShellExecute = true lets the operating system open the instructions page in
                // the default browser instead of treating it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://github.com/GAM-team/GAM/wiki/How-to-Install-GAM7",
                    UseShellExecute = true
                });

                WelcomeGamStatusText.Text =
                    "The official GAM7 installation instructions were opened. Complete installation and authorization, then return here and click Detect.";
                return;
            }

            // Every non-Windows platform other than macOS and Linux stops here with a message.
            if (!OperatingSystem.IsWindows())
            {
                WelcomeGamStatusText.Text =
                    "Automatic GAM installation is not available for this operating system.";
                return;
            }

            // The button is disabled only on the Windows path; the inner finally turns it back on
            // however that path ends.
            WelcomeInstallGamButton.IsEnabled = false;
            WelcomeGamStatusText.Text =
                "Checking the official GAM GitHub release for the latest Windows installer...";

            try
            {
                // The client is disposed when the inner try block ends, after both the release
                // query and the installer download are done.
                using var httpClient = new HttpClient();

                // WARNING: GitHub requires a User-Agent and Accept header for its REST API.
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("WorkspaceAdminTools/1.0");
                httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");

                // WARNING: We install from GAM-team/GAM, the official upstream repository for GAM.
                var responseBody = await httpClient.GetStringAsync(
                    "https://api.github.com/repos/GAM-team/GAM/releases/latest");

                using var document = JsonDocument.Parse(responseBody);
                var root = document.RootElement;

                // A missing or null tag_name falls back to "latest"; the tag is used only in
                // status and confirmation text.
                var tagName = root.TryGetProperty("tag_name", out var tagElement)
                    ? tagElement.GetString() ?? "latest"
                    : "latest";

                // GetProperty throws if the release has no "assets" property; the outer catch then
                // shows that error in the status text.
                var assets = root.GetProperty("assets");

                // The installer is selected by its architecture suffix rather than a fixed version so future releases work.
                var windowsInstaller = assets
                    .EnumerateArray()
                    .FirstOrDefault(asset =>
                    {
                        var name = asset.GetProperty("name").GetString();
                        // Arm64 machines look for the arm64 suffix and every other architecture
                        // looks for x86_64. For example, on an x64 machine an asset named
                        // "gam-…-windows-x86_64.exe" matches, while an arm64 or non-.exe asset
                        // does not.
                        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64
                            ? "-windows-arm64.exe"
                            : "-windows-x86_64.exe";

                        // The suffix comparison ignores case, so ".EXE" also matches; an asset
                        // with a blank name is skipped.
                        return !string.IsNullOrWhiteSpace(name) &&
                               name.EndsWith(architecture, StringComparison.OrdinalIgnoreCase);
                    });

                // FirstOrDefault over JsonElement yields default(JsonElement) when nothing
                // matches, and its ValueKind is Undefined, which is how "no installer found" is
                // detected.
                if (windowsInstaller.ValueKind == JsonValueKind.Undefined)
                {
                    throw new InvalidOperationException(
                        "The latest GAM release did not contain the expected Windows EXE installer for this computer's architecture.");
                }

                var assetName = windowsInstaller.GetProperty("name").GetString()
                    ?? "gam-windows-installer.exe";

                // The name must already be a bare file name: Path.GetFileName drops any directory
                // part, so a name like "..\x.exe" fails the equality check. Together with the
                // invalid-character, "." and ".." checks, this keeps the Path.Combine result
                // inside the temp folder.
                if (assetName != Path.GetFileName(assetName) ||
                    assetName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    assetName == "." ||
                    assetName == "..")
                {
                    throw new InvalidOperationException(
                        "The GAM release provided an installer name that is not a valid file name.");
                }

                // A missing browser_download_url makes GetProperty throw, and a null value throws
                // the InvalidOperationException given here.
                var downloadUrl = windowsInstaller.GetProperty("browser_download_url").GetString()
                    ?? throw new InvalidOperationException(
                        "The GAM release did not provide an installer download URL.");

                // FileMode.Create below overwrites any earlier download with the same name in the
                // temp folder.
                var installerPath = Path.Combine(Path.GetTempPath(), assetName);

                WelcomeGamStatusText.Text = $"Downloading GAM {tagName} from the official GAM GitHub release...";

                // Both streams are disposed at the end of this block, so the file is fully written
                // and closed before it is launched; FileShare.None blocks other opens while it is
                // being written.
                await using (var installerStream = await httpClient.GetStreamAsync(downloadUrl))
                await using (var fileStream = new FileStream(
                    installerPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    await installerStream.CopyToAsync(fileStream);
                }

                // If the user declines, the downloaded installer stays in the temp folder and is
                // not deleted.
                var confirmed = await DialogService.ConfirmAsync(
                    "Run GAM Installer?",
                    $"Workspace Admin Tools downloaded the official GAM installer from GAM-team/GAM on GitHub.\n\n" +
                    $"Version: {tagName}\n" +
                    $"Installer: {assetName}\n\n" +
                    "Windows may display a User Account Control (UAC) prompt. " +
                    "The GAM installer will then guide you through installation and Google Workspace authorization.\n\n" +
                    "Continue and run the installer?",
                    "Run Installer");

                if (!confirmed)
                {
                    WelcomeGamStatusText.Text =
                        "GAM was downloaded, but the installer was not started.";
                    return;
                }

                WelcomeGamStatusText.Text =
                    "Starting the GAM installer. Complete the installer and GAM authorization prompts...";

                // With UseShellExecute, the "runas" verb asks Windows to run the installer
                // elevated, which shows the UAC prompt; if the user cancels that prompt,
                // Process.Start throws and the outer catch reports it.
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                using var installerProcess = Process.Start(startInfo);

                // Process.Start can return null when no new process is started, so a null result
                // is treated as a failure to launch.
                if (installerProcess is null)
                {
                    throw new InvalidOperationException(
                        "Windows could not start the GAM installer.");
                }

                // Waiting for the installer to exit ensures that deletion and detection happen
                // only after installation ends.
                await installerProcess.WaitForExitAsync();

                try
                {
                    // A failed delete, for example while Windows still holds the file, is ignored
                    // so it does not hide the detection result.
                    File.Delete(installerPath);
                }
                catch
                {
                    // The temp installer is disposable and can be cleaned up later if Windows holds it.
                }

                WelcomeGamStatusText.Text =
                    "The GAM installer has closed. Detecting GAM and its configuration...";

                // Detection runs through the same view-model command as the Detect button, and the
                // status text is read from the view model only after the command completes.
                await ViewModel.DetectWelcomeGamCommand.ExecuteAsync(null);

                WelcomeGamStatusText.Text = ViewModel.WelcomeGamDetectionStatus;

                // A non-blank detected executable path is the only signal used to call GAM ready.
                if (!string.IsNullOrWhiteSpace(ViewModel.WelcomeGamExecutablePath))
                {
                    WelcomeGamStatusText.Text +=
                        "\n\nGAM is ready for the Connector step.";
                }
                else
                {
                    WelcomeGamStatusText.Text +=
                        "\n\nGAM installation may be complete, but authorization or configuration still needs attention. Complete the GAM setup prompts, then click Detect again.";
                }
            }
            finally
            {
                // This finally runs before the outer catch, so the button is re-enabled even when
                // the error message replaces the status text.
                WelcomeInstallGamButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            // Errors from the macOS and Linux Process.Start calls also end up here, as do any
            // errors from the Windows download and install path.
            WelcomeGamStatusText.Text = $"Unable to start GAM setup: {ex.Message}";
        }
    }

    /// <summary>
    /// The Detect button is disabled during detection and re-enabled in finally. On success it adds
    /// the readiness line; otherwise it shows only the view model's detection status, with no retry
    /// hint.
    /// </summary>
    private async void OnWelcomeDetectGamClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            WelcomeDetectGamButton.IsEnabled = false;
            WelcomeGamStatusText.Text = "Detecting GAM and its configuration...";

            await ViewModel.DetectWelcomeGamCommand.ExecuteAsync(null);

            WelcomeGamStatusText.Text = ViewModel.WelcomeGamDetectionStatus;

            if (!string.IsNullOrWhiteSpace(ViewModel.WelcomeGamExecutablePath))
            {
                WelcomeGamStatusText.Text += "\n\nGAM is ready for the Connector step.";
            }
        }
        finally
        {
            WelcomeDetectGamButton.IsEnabled = true;
        }
    }
}

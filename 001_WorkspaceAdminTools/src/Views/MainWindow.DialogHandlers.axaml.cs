/*
 * Event handlers for the main window's modal dialogs. Each nested handler class holds control
 * references that must be assigned before its events are wired. The PIN dialog closes with true
 * only after the gate accepts the PIN. The feedback dialog checks its input, submits through the
 * view model and shows a confirmation. The GAM dialog takes a different path on each platform:
 * macOS runs the install script in Terminal, Linux opens the instructions page, and Windows
 * downloads the latest release, runs it elevated and then re-runs the view model's GAM detection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds a signature string and a UTC cutoff time, with the signature starting out empty rather
    /// than null.
    /// </summary>
    private sealed class PolicyNoticeState
    {
        public string Signature { get; set; } = "";
        public DateTime SuppressUntilUtc { get; set; }
    }

    private sealed class CloseDialogHandlers
    {
        /// <summary>
        /// The null-forgiving initializer only silences nullability warnings, so the creator must
        /// set this before the click handler can run.
        /// </summary>
        public Window dialog = null!;

        public void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            dialog.Close();
        }
    }

    private sealed partial class LicensingPinDialogHandlers
    {
        public Window dialog = null!;
        public TextBlock status = null!;
        public TextBox pinBox = null!;

        public void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            dialog.Close(false);
        }

        /// <summary>
        /// The handler is async void, so the try block catches gate failures that would otherwise
        /// escape to the UI thread, and the button stays disabled so checks cannot overlap.
        /// </summary>
        public async void UnlockButton_Click(object? sender, RoutedEventArgs e)
        {
            unlockButton.IsEnabled = false;
            status.Text = "Checking PIN…";
            var unlocked = false;

            try
            {
                unlocked = await DemoLicensingAccessGate.TryUnlockAsync(pinBox.Text);
            }
            catch (Exception ex)
            {
                // This message prefix is tested after the try block, which is how a service
                // failure is kept apart from a rejected PIN.
                status.Text = "The licensing PIN service is unavailable. " + ex.Message;
            }
            finally
            {
                unlockButton.IsEnabled = true;
            }

            if (!unlocked)
            {
                // A failure message set by the catch is kept; any other result, including null
                // status text (the != true test), shows the invalid-PIN message instead.
                if (status.Text?.StartsWith("The licensing PIN service", StringComparison.Ordinal) != true)
                {
                    status.Text = "That PIN is not valid. Licensing simulation remains locked.";
                }

                // Selecting the whole PIN lets the next attempt overwrite it without clearing the
                // box by hand.
                pinBox.SelectAll();
                pinBox.Focus();
                return;
            }

            // The true result is what the caller of ShowDialog receives as a successful unlock.
            dialog.Close(true);
        }

        /// <summary>
        /// Focus is set once the dialog has opened, because focusing a control before the window is
        /// shown may have no effect.
        /// </summary>
        public void Dialog_Opened(object? sender, EventArgs e)
        {
            pinBox.Focus();
        }
    }

    private sealed partial class FeedbackDialogHandlers
    {
        public Window dialog = null!;
        public ComboBox typeComboBox = null!;
        public TextBox subjectTextBox = null!;
        public TextBox descriptionTextBox = null!;
        public TextBlock errorText = null!;
        public MainViewModel viewModel = null!;

        public void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        public async void SubmitButton_Click(object? sender, RoutedEventArgs e)
        {
            // With no type selected the report is sent as "Feedback".
            var type = typeComboBox.SelectedItem?.ToString() ?? "Feedback";
            var subject = subjectTextBox.Text?.Trim() ?? string.Empty;
            var description = descriptionTextBox.Text?.Trim() ?? string.Empty;

            // Both values are trimmed first, so a field holding only spaces counts as empty and
            // the dialog stays open with the error shown.
            if (subject.Length == 0 || description.Length == 0)
            {
                errorText.Text = "Enter both a subject and description.";
                errorText.IsVisible = true;
                return;
            }

            // Both buttons stay disabled while the submission runs, so the report cannot be sent
            // twice and the dialog cannot be closed mid-request; the catch turns them back on.
            submitButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            errorText.IsVisible = false;

            try
            {
                // The diagnostics flag is true only when the box is checked, since IsChecked can
                // also be null, and no cancellation token is passed.
                var reportId = await viewModel.SubmitFeedbackAsync(
                    type,
                    subject,
                    description,
                    diagnosticsCheckBox.IsChecked == true,
                    default);

                // In demo mode the window is 720 by 620 and resizable, because it shows the full
                // text of the last feedback preview; otherwise it is a fixed 430 by 210 receipt.
                var confirmation = new Window
                {
                    Title = DemoModeRuntime.IsActive ? "Demo Feedback Preview — nothing was submitted" : "Feedback submitted",
                    Width = DemoModeRuntime.IsActive ? 720 : 430,
                    Height = DemoModeRuntime.IsActive ? 620 : 210,
                    CanResize = DemoModeRuntime.IsActive,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Border
                    {
                        Padding = new Avalonia.Thickness(24),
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
                                    Text = DemoModeRuntime.IsActive
                                        ? viewModel.LastFeedbackPreview + "\n\nDemo report ID: " + reportId
                                        : "Your report was submitted successfully.\nReport ID: " + reportId,
                                    TextWrapping = TextWrapping.Wrap
                                }
                            }
                        }
                    }
                };

                // The confirmation is owned by the feedback dialog, so that dialog closes only
                // after the confirmation is dismissed.
                await confirmation.ShowDialog(dialog);
                dialog.Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the user's text intact and its buttons turned back
                // on, so the report can be sent again.
                errorText.Text = "Feedback could not be submitted: " + ex.Message;
                errorText.IsVisible = true;
                submitButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
            }
        }
    }

    private sealed partial class GamInstallDialogHandlers
    {
        public TextBlock status = null!;
        public MainViewModel viewModel = null!;
        public Window dialog = null!;

        /// <summary>
        /// The outer catch covers every platform branch and writes any failure, such as a network,
        /// JSON or process-start error, to the status text.
        /// </summary>
        public async void InstallButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    // The command is placed inside double quotes of the AppleScript string, so it
                    // must contain no unescaped double quotes.
                    const string installCommand = "bash <(curl -s -S -L https://git.io/gam-install)";
                    // Each AppleScript line is passed as a separate -e argument, and the script
                    // runs in Terminal's front window; the launched process is not awaited, so the
                    // status text is shown as soon as Terminal is told to start.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "/usr/bin/osascript",
                        UseShellExecute = false,
                        ArgumentList =
                        {
                            "-e",
                            "tell application \"Terminal\" to activate",
                            "-e",
                            $"tell application \"Terminal\" to do script \"{installCommand}\" in front window"
                        }
                    });
                    status.Text = "Terminal is running the current official GAM7 installer.\n\n" +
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
                    // Shell execution hands the URL to the system's default handler, normally the
                    // browser, instead of trying to run it as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://github.com/GAM-team/GAM/wiki/How-to-Install-GAM7",
                        UseShellExecute = true
                    });
                    status.Text = "The official GAM7 installation instructions were opened. Complete installation and authorization, then return here and click Detect.";
                    return;
                }

                if (!OperatingSystem.IsWindows())
                {
                    status.Text = "Automatic GAM installation is not available for this operating system.";
                    return;
                }

                // The button is disabled only on the Windows path, and the finally block turns it
                // back on after every exit, including a declined confirmation.
                installButton.IsEnabled = false;
                status.Text = "Checking the official GAM GitHub release for the latest Windows installer...";

                try
                {
                    using var client = new HttpClient();
                    // The GitHub REST API rejects requests that send no User-Agent, and the Accept
                    // value asks for its JSON format.
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("WorkspaceAdminTools/1.0");
                    client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");

                    var json = await client.GetStringAsync("https://api.github.com/repos/GAM-team/GAM/releases/latest");
                    using var document = JsonDocument.Parse(json);
                    var root = document.RootElement;
                    // The tag only feeds status and confirmation text, so a missing tag falls back
                    // to "latest".
                    var tag = root.TryGetProperty("tag_name", out var tagElement)
                        ? tagElement.GetString() ?? "latest"
                        : "latest";

                    // The first asset whose name ends in the suffix for this machine wins: Arm64
                    // looks for -windows-arm64.exe, and every other architecture looks for
                    // -windows-x86_64.exe.
                    var installerAsset = root.GetProperty("assets").EnumerateArray().FirstOrDefault(asset =>
                    {
                        var name = asset.GetProperty("name").GetString();
                        var suffix = RuntimeInformation.OSArchitecture == Architecture.Arm64
                            ? "-windows-arm64.exe"
                            : "-windows-x86_64.exe";
                        return !string.IsNullOrWhiteSpace(name) && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
                    });

                    // FirstOrDefault on JsonElement values returns a default element with an
                    // Undefined kind, which is how "no match" is detected here.
                    if (installerAsset.ValueKind == JsonValueKind.Undefined)
                    {
                        throw new InvalidOperationException("The latest GAM release did not contain the expected Windows EXE installer for this computer's architecture.");
                    }

                    // Path.GetFileName strips any directory parts from the asset name, so the
                    // download is written directly inside the temp folder.
                    var asset = Path.GetFileName(installerAsset.GetProperty("name").GetString() ?? "gam-windows-installer.exe");
                    if (string.IsNullOrWhiteSpace(asset))
                    {
                        asset = "gam-windows-installer.exe";
                    }
                    var downloadUrl = installerAsset.GetProperty("browser_download_url").GetString()
                                      ?? throw new InvalidOperationException("The GAM release did not provide an installer download URL.");
                    // FileMode.Create replaces any earlier file of the same name left in the temp
                    // folder.
                    var tempPath = Path.Combine(Path.GetTempPath(), asset);

                    status.Text = $"Downloading GAM {tag} from the official GAM GitHub release...";
                    // The braces dispose both streams before the installer is launched, so the
                    // file is fully written and no longer held open.
                    await using (var sourceStream = await client.GetStreamAsync(downloadUrl))
                    {
                        await using var targetStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                        await sourceStream.CopyToAsync(targetStream);
                    }

                    var confirmed = await DialogService.ConfirmAsync(
                        "Run GAM Installer?",
                        "Workspace Admin Tools downloaded the official GAM installer from GAM-team/GAM on GitHub.\n\n" +
                        $"Version: {tag}\n" +
                        $"Installer: {asset}\n\n" +
                        "Windows may display a User Account Control (UAC) prompt. The GAM installer will then guide you through installation and Google Workspace authorization.\n\n" +
                        "Continue and run the installer?",
                        "Run Installer");

                    if (!confirmed)
                    {
                        status.Text = "GAM was downloaded, but the installer was not started.";
                        return;
                    }

                    status.Text = "Starting the GAM installer. Complete the installer and GAM authorization prompts...";
                    // The runas verb asks Windows to run the file with elevated rights, and it
                    // works only when UseShellExecute is true.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = tempPath,
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    // Process.Start can return null without throwing, and that case is turned into
                    // an exception for the outer catch.
                    using var process = Process.Start(startInfo)
                                        ?? throw new InvalidOperationException("Windows could not start the GAM installer.");

                    // Deletion and GAM detection wait for the installer to exit, because neither
                    // is meaningful while it is still running.
                    await process.WaitForExitAsync();
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        // Best effort only.
                    }

                    status.Text = "The GAM installer has closed. Detecting GAM and its configuration...";
                    // Detection runs through the view model's command, and the status then reports
                    // a ready GAM only when that command has filled in an executable path.
                    await viewModel.DetectWelcomeGamCommand.ExecuteAsync(null);

                    status.Text = viewModel.WelcomeGamDetectionStatus;
                    if (!string.IsNullOrWhiteSpace(viewModel.WelcomeGamExecutablePath))
                    {
                        status.Text += "\n\nGAM is ready for the Connector step.";
                    }
                    else
                    {
                        status.Text += "\n\nGAM installation may be complete, but authorization or configuration still needs attention. Complete the GAM setup prompts, then click Detect again.";
                    }
                }
                finally
                {
                    installButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                status.Text = "Unable to start GAM setup: " + ex.Message;
            }
        }

        public void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            dialog.Close();
        }
    }
}

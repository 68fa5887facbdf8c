/*
 * Drives the first-launch setup window's Next and Finish buttons, reports an organization's
 * Identity Map storage status, and installs GAM in a way that depends on the operating system.
 * Next and Finish both run ValidateAndApplyCurrentStepAsync first. Next then asks
 * FirstLaunchStepFlow for the following step and re-renders. Finish either refreshes the
 * organization context and closes with true when adding an organization, or saves settings, marks
 * setup complete and swaps in the main window. On Windows, InstallGamAsync downloads the matching
 * GitHub release asset, runs it elevated and deletes it afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Setup;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    private async void Finish_Click(object? sender, RoutedEventArgs e)
    {
        // In demo isolation, setup hands off to the demo sign-in and returns before anything is
        // saved or marked complete; adding an organization finishes as below.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive && !_additionalOrganizationMode) { WorkspaceAdminTools.Services.Demo.DemoExperienceCoordinator.SetApplicationName(_applicationName); WorkspaceAdminTools.Services.Demo.DemoExperienceCoordinator.ShowSignInFromSetup(this); return; }
        // Both buttons stay disabled while the save runs so a second click cannot start a parallel
        // finish; each failure path below turns them back on.
        FinishButton.IsEnabled = false;
        BackButton.IsEnabled = false;

        try
        {
            // A step that fails validation returns false and leaves the wizard where it is, with
            // the buttons re-enabled so the input can be corrected.
            if (!await ValidateAndApplyCurrentStepAsync())
            {
                FinishButton.IsEnabled = true;
                BackButton.IsEnabled = true;
                return;
            }

            StatusText.Foreground = Brush.Parse("#244E78");
            StatusText.Text = _additionalOrganizationMode
                ? "Saving the additional organization..."
                : "Saving setup and opening Workspace Admin Tools...";

            // When adding an organization, only the organization context is refreshed and the
            // dialog closes with result true; settings and setup state are left untouched.
            if (_additionalOrganizationMode)
            {
                await _organizationContext.RefreshAsync();
                NotificationService.ShowSuccess("Organization setup complete", "The organization was added without changing your existing organizations.", TimeSpan.FromSeconds(8));
                Close(true);
                return;
            }

            // The order is to apply settings, refresh organizations, then mark setup complete; if
            // an earlier step throws, setup is never marked complete and the catch reports the
            // error.
            var settings = new SettingsViewModel();
            await settings.ApplyFirstLaunchSetupAsync();
            await _organizationContext.RefreshAsync();
            await new SetupStateService(null).MarkSetupCompleteAsync("FirstLaunchWizard");

            // The new window is assigned as the desktop lifetime's main window before this window
            // closes, so the lifetime no longer points at the wizard.
            var mainWindow = new MainWindow { DataContext = new MainViewModel() };
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = mainWindow;
            mainWindow.Show();
            NotificationService.ShowSuccess("Setup complete", "Workspace Admin Tools is ready to use.", TimeSpan.FromSeconds(8));
            Close();
        }
        catch (Exception ex)
        {
            // Any exception from validation, saving or opening the main window ends up here; the
            // message is shown and both buttons are re-enabled for a retry.
            StatusText.Foreground = Brushes.Firebrick;
            StatusText.Text = $"Unable to complete setup: {ex.Message}";
            FinishButton.IsEnabled = true;
            BackButton.IsEnabled = true;
        }
    }

    private async void Next_Click(object? sender, RoutedEventArgs e)
    {
        // The finally block re-enables the button on every path, including the early return after
        // failed validation.
        NextButton.IsEnabled = false;

        try
        {
            if (!await ValidateAndApplyCurrentStepAsync())
                return;

            // The next step depends on whether any organization still needs notification setup.
            // Clearing StatusText stops an earlier error from carrying over to the new step.
            _currentStep = WorkspaceAdminTools.Services.Setup.FirstLaunchStepFlow.Next(
                _currentStep, HasOrganizationsRequiringNotificationSetup());
            StatusText.Text = string.Empty;
            RenderCurrentStep();
        }
        catch (Exception ex)
        {
            // On failure _currentStep is left unchanged, so the user stays on the same step with
            // entered data intact.
            StatusText.Foreground = Brushes.Firebrick;
            StatusText.Text = $"Unable to continue setup. Your current setup information has been preserved. Check the connection and try again. {ex.Message}";
        }
        finally
        {
            NextButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A non-null Google Sheet configuration counts as connected, which shows details in green and
    /// hides the button. Otherwise owners get a grey prompt and non-owners a red notice, and both
    /// see the button.
    /// </summary>
    private async Task RefreshOrganizationMapStatusAsync(OrganizationProfile organization, TextBlock statusText, bool isOwner, Button mapButton)
    {
        try
        {
            var config = await WatIdentityMapService.Current.GetGoogleSheetConfigurationAsync(organization.Id);
            var connected = config is not null;
            statusText.Text = connected
                ? $"Identity Map storage is connected: {FormatIdentityMapDetails(config!)}"
                : isOwner ? "Choose the Shared Drive that will hold this organization's Identity Map Sheet."
                : "An organization Owner must choose the Shared Drive for this Identity Map.";
            statusText.Foreground = connected ? Brush.Parse("#166534") : isOwner ? Brush.Parse("#667085") : Brush.Parse("#B42318");
            mapButton.Content = "Choose Shared Drive";
            mapButton.IsVisible = !connected;
        }
        catch
        {
            // On any exception only the text and color change; the button keeps whatever content
            // and visibility it had before.
            statusText.Text = "Identity Map storage could not be checked.";
            statusText.Foreground = Brush.Parse("#B42318");
        }
    }

    private async Task<string> InstallGamAsync()
    {
        // On macOS, osascript activates Terminal and runs the installer script in its front
        // window. That install is interactive, so the method returns instructions at once without
        // waiting for it.
        if (OperatingSystem.IsMacOS())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                UseShellExecute = false,
                ArgumentList =
                {
                    "-e", "tell application \"Terminal\" to activate",
                    "-e", "tell application \"Terminal\" to do script \"bash <(curl -s -S -L https://git.io/gam-install)\" in front window"
                }
            });
            await Task.CompletedTask;
            return "Terminal is running the current official GAM7 installer. Complete the administrator, Google Cloud project, OAuth client, and service-account authorization prompts in Terminal/browser. Then return to WAT; it will detect GAM and continue with WAT's Domain-Wide Delegation scope instructions.";
        }

        if (!OperatingSystem.IsWindows())
        {
            // On other non-Windows platforms the install page is opened through the shell and the
            // user installs manually.
            Process.Start(new ProcessStartInfo { FileName = "https://github.com/GAM-team/GAM/wiki/How-to-Install-GAM7", UseShellExecute = true });
            await Task.CompletedTask;
            return "Opened the official GAM installation page. Complete installation, then click Detect GAM.";
        }

        // GitHub's REST API rejects requests without a User-Agent, so one is set along with the
        // GitHub JSON media type.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WorkspaceAdminTools/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        var releaseJson = await http.GetStringAsync("https://api.github.com/repos/GAM-team/GAM/releases/latest");
        using var release = JsonDocument.Parse(releaseJson);
        var root = release.RootElement;
        // The version falls back to "latest" when tag_name is absent or null; it is only used in
        // the returned message.
        var version = root.TryGetProperty("tag_name", out var tag) ? tag.GetString() ?? "latest" : "latest";
        // Arm64 selects the "-windows-arm64.exe" suffix, and every other architecture selects
        // "-windows-x86_64.exe". The first asset whose name ends with that suffix, compared
        // case-insensitively, is used.
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "-windows-arm64.exe" : "-windows-x86_64.exe";
        var asset = root.GetProperty("assets").EnumerateArray().FirstOrDefault(a => a.GetProperty("name").GetString()?.EndsWith(architecture, StringComparison.OrdinalIgnoreCase) == true);
        // FirstOrDefault over JsonElement yields default(JsonElement), whose ValueKind is
        // Undefined, so this is the no-match check.
        if (asset.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException("The latest GAM release did not contain the expected Windows installer for this computer's architecture.");
        var assetName = asset.GetProperty("name").GetString() ?? "gam-windows-installer.exe";
        var downloadUrl = asset.GetProperty("browser_download_url").GetString() ?? throw new InvalidOperationException("The GAM release did not provide an installer download URL.");
        // The installer is saved in the temp directory under the asset's name, and FileMode.Create
        // overwrites any earlier file of that name.
        var installerPath = Path.Combine(Path.GetTempPath(), assetName);
        try
        {
            // Both streams are disposed when this block ends, before the installer starts, so the
            // file is fully written and no longer held open by this process.
            await using (var input = await http.GetStreamAsync(downloadUrl))
            await using (var output = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await input.CopyToAsync(output);
            }

            // With shell execute, the "runas" verb asks Windows for elevation, and a null process
            // is turned into an exception.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true,
                Verb = "runas"
            }) ?? throw new InvalidOperationException("Windows could not start the GAM installer.");
            await process.WaitForExitAsync();
            // A non-zero exit code counts as a failed install, and the code is included in the
            // message.
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"The GAM installer exited with code {process.ExitCode}.");
            return $"GAM {version} installer completed. ";
        }
        finally
        {
            // Cleanup runs after success or any failure, and a failed delete is ignored so it
            // cannot replace the original exception or result.
            try { if (File.Exists(installerPath)) File.Delete(installerPath); } catch { }
        }
    }

}

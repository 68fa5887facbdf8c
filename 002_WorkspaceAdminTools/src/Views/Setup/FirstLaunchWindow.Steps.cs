/*
 * Builds the sign-in panel and the GAM setup step of the first-launch window. The GAM step creates
 * a status text, an executable text and four buttons, and every click handler passes those same
 * controls to the helpers, so results show in place without rebuilding the step. Detecting or
 * choosing GAM is refused for a signed-in account whose session has no Owner or Administrator
 * role, though choosing the default executable stays allowed. Until validation succeeds, detection
 * also starts on its own once the step has been built.
 */
using WorkspaceAdminTools.Core.Connectors;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow
    {
        /// <summary>
        /// The identity status is green once signed in and red otherwise. An indeterminate progress
        /// bar appears only while a sign-in runs, and the cancel button is enabled only then. Both
        /// tuple elements are the same StackPanel.
        /// </summary>
        private (Panel Panel, StackPanel SignInPanel) BuildSignInPanel()
        {
            var panel = new StackPanel();

            var identityText = new TextBlock
            {
                Text = _setupIdentityStatus,
                Foreground = _setupSignedIn
                    ? Brushes.PaleGreen
                    : Brushes.Firebrick
            };
            panel.Children.Add(identityText);

            if (!_setupSignedIn
                && _setupSignInInProgress)
            {
                var progress = new ProgressBar
                {
                    Height = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    IsIndeterminate = true,
                    MinWidth = 320
                };
                panel.Children.Add(progress);
            }

            var cancelButton = new Button
            {
                Content = "Cancel Sign-In",
                Margin = new Thickness(0, 10, 0, 0),
                IsEnabled = _setupSignInInProgress
            };

            // Cancels the token source of the running sign-in; once sign-in ends the field is null
            // and the click does nothing.
            cancelButton.Click += (_, _) =>
            {
                _setupSignInCancellation?.Cancel();
            };

            panel.Children.Add(cancelButton);

            return (panel, panel);
        }

        private Control CreateGamSetupStep()
        {
            // GAM is required only when at least one enabled organization uses the GAM connector;
            // with none, the test button stays disabled.
            var gamOrganizations = GetEnabledGamOrganizations();
            var gamRequired = gamOrganizations.Length > 0;
            var statusText = new TextBlock
            {
                Text = _gamDetectionStatus,
                Foreground = _gamExecutableValidated ? Brush.Parse("#166534") : Brush.Parse("#667085"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            var executableText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_detectedGamExecutablePath)
                    ? "No GAM executable selected"
                    : _detectedGamExecutablePath,
                Foreground = Brush.Parse("#475467"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            var detectButton = new Button { Content = "Detect GAM", IsEnabled = true };
            var installButton = new Button { Content = "Install GAM", IsEnabled = true, IsVisible = true };
            var chooseButton = new Button { Content = "Choose GAM executable", IsEnabled = true };
            var testButton = new Button { Content = "Test configured GAM organizations", IsEnabled = gamRequired && _gamExecutableValidated };

            detectButton.Click += async (_, _) =>
            {
                // The role gate applies only when signed in with a session, and roles are compared
                // ignoring case. For example, roles ["Member"] block detection, while ["Member",
                // "Administrator"] pass, because a single matching organization is enough.
                if (_setupSignedIn && _setupCloudSession is not null
                    && !_setupCloudSession.Organizations.Any(item => item.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase))
                    && !_setupCloudSession.Organizations.Any(item => item.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase)))
                {
                    AddLog("Only a workspace Owner or Admin can manage GAM configuration shared with other devices.");
                    return;
                }
                try
                {
                    SetGamRuntimePath(null);
                    await AutomaticallyDetectGamAsync(gamOrganizations, statusText, executableText, testButton);
                }
                catch (Exception ex)
                {
                    UpdateGamValidationState(false, ex.Message, statusText, executableText, testButton);
                }
            };
            installButton.Click += (_, _) => OpenGamInstallTerminal();
            chooseButton.Click += async (_, _) =>
            {
                var selectedFiles = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select the GAM executable",
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new FilePickerFileType("GAM executable")
                        {
                            // On Windows the filter is gam.exe or any .exe, elsewhere gam or names
                            // starting with gam; the All entry still lets any file be picked.
                            Patterns = OperatingSystem.IsWindows() ? ["gam.exe", "*.exe"] : ["gam", "gam*"]
                        },
                        FilePickerFileTypes.All
                    ]
                });
                // A cancelled picker returns no files and changes no state.
                if (selectedFiles is null || selectedFiles.Count == 0)
                {
                    return;
                }

                // TryGetLocalPath gives null for storage items that have no local file path, and
                // that case is reported as a validation failure.
                var executablePath = selectedFiles[0].TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    UpdateGamValidationState(false, "Selected GAM executable path is not accessible.", statusText, executableText, testButton);
                    return;
                }
                // This is the same role gate as detection, with one exception: the default
                // executable may still be chosen. Both paths go through GetFullPath and are
                // compared ignoring case, so a relative path that resolves to the default location
                // passes too.
                if (_setupSignedIn && _setupCloudSession is not null
                    && !_setupCloudSession.Organizations.Any(item => item.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase))
                    && !_setupCloudSession.Organizations.Any(item => item.Role.Equals("Administrator", StringComparison.OrdinalIgnoreCase))
                    && !string.Equals(Path.GetFullPath(executablePath), Path.GetFullPath(GamPathService.DefaultExecutablePath), StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("Another GAM installation requires Workspace Owner or Admin permission.");
                    return;
                }

                // The runtime path is set only after every check above has passed, and then the
                // selection is applied against the GAM organizations.
                SetGamRuntimePath(executablePath);
                await ApplyGamExecutableSelectionAsync(executablePath, gamOrganizations, statusText, executableText, testButton);
            };
            testButton.Click += async (_, _) =>
            {
                // All four buttons stay disabled while the test runs, and finally re-enables them
                // whether the test succeeds or throws.
                SetGamButtonsEnabled(false, detectButton, installButton, chooseButton, testButton);
                try
                {
                    var message = await TestGamConnectivityAsync(gamOrganizations);
                    // Success reports the returned message; an exception reports its own text with
                    // the failure flag instead.
                    UpdateGamValidationState(true, message, statusText, executableText, testButton);
                }
                catch (Exception ex)
                {
                    UpdateGamValidationState(false, ex.Message, statusText, executableText, testButton);
                }
                finally
                {
                    SetGamButtonsEnabled(true, detectButton, installButton, chooseButton, testButton);
                }
            };

            // Detect automatically only while validation has not succeeded yet.
            if (!_gamExecutableValidated && _gamDetectionStatus != "Detecting GAM...")
            {
                // Posted to the UI thread instead of run inline, so detection begins after this
                // method has returned its panel. The second condition skips the post while the
                // status already reads "Detecting GAM...".
                Dispatcher.UIThread.Post(async () =>
                {
                    SetGamButtonsEnabled(false, detectButton, installButton, chooseButton, testButton);
                    try
                    {
                        await AutomaticallyDetectGamAsync(gamOrganizations, statusText, executableText, testButton);
                    }
                    catch (Exception ex)
                    {
                        UpdateGamValidationState(false, ex.Message, statusText, executableText, testButton);
                    }
                    finally
                    {
                        SetGamButtonsEnabled(true, detectButton, installButton, chooseButton, testButton);
                    }
                });
            }

            // Only the explanatory note differs between macOS and other systems; the layout of the
            // step is the same on every platform.
            return CreateStepPanel(
                "GAM setup",
                "Workspace Admin Tools uses GAM installed on this computer. " +
                "Deployment packages restore portable GAM configuration, but the GAM program itself must be installed locally.",
                CreateField("Status", statusText),
                CreateField("Executable", executableText),
                new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { detectButton, installButton, chooseButton, testButton }
                },
                new TextBlock
                {
                    Text = OperatingSystem.IsMacOS()
                        ? "macOS: Install GAM opens Terminal and runs the current official GAM7 automatic installer. Follow GAM's prompts using a Google Workspace Super Admin, complete project/OAuth/service-account authorization, then return here. WAT will detect GAM and show the required Domain-Wide Delegation scopes for this organization's primary Client ID and any configured overrides."
                        : "Imported GAM configuration and credentials are reused, but the GAM program is never copied between computers. Install GAM from the official GAM-team/GAM release and verify the release before selecting it.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            );
        }

        private OrganizationProfile[] GetEnabledGamOrganizations()
        {
            // Reads the enabled organizations of the current context and keeps those using the GAM
            // connector; an empty array means GAM is not required.
            return _organizationContext.Current.EnabledOrganizations
                .Where(organization => organization.ConnectorType == ConnectorType.Gam)
                .ToArray();
        }

        /// <summary>
        /// Locks or unlocks all four GAM buttons together while a test or an automatic detection
        /// runs.
        /// </summary>
        private static void SetGamButtonsEnabled(bool enabled, params Button[] buttons)
        {
            foreach (var button in buttons)
            {
                button.IsEnabled = enabled;
            }
        }
    }
}

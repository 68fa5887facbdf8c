/*
 * Builds the controls for three first-launch setup steps (organizations, the management group
 * choice and GAM setup) by appending them to Panel. Changes made through these controls go into
 * window fields, and the builders call RenderCurrentStep to rebuild the step. The organization
 * step finds a newly added organization by comparing organization IDs from before and after a
 * modal dialog. In the GAM step, three local async handlers share _detectedGamExecutablePath,
 * _gamExecutableValidated and _gamDetectionStatus. They copy those fields into the controls
 * through RefreshGamState, and a detection run starts on its own after the step is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Pages;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Adds one edit button for each existing organization, then the add button last, so the add
    /// action always appears below the edit list.
    /// </summary>
    private async Task BuildOrganizationStepAsync()
    {
        var addOrganizationButton = new Button { Content = "Add organization" };
        addOrganizationButton.Click += async (_, _) =>
        {
            // The view is created here only to run its add-organization dialog. ownMutatorReady is
            // false.
            var organizationsView = new OrganizationsView(
                _organizationContext,
                _gamConnectorManager,
                _organizationApiTokenMigrationService,
                OrganizationSelectorButton,
                _settingsService,
                null,
                null,
                _workspaceSetupService,
                _alternateUserSignInService,
                _googleAuthenticationService,
                ownMutatorReady: false);
            // The host is sized from this window with a floor of 900 each way. For example, a
            // 1200×1000 window gives 1120×944, while an 800-wide window still gives 900.
            var popupHost = new Window
            {
                Title = "Add Workspace Organization",
                Width = Math.Max(900d, Width - 80d),
                Height = Math.Max(900d, Height - 56d),
                MinWidth = 760,
                MinHeight = 620,
                CanResize = true,
                ShowInTaskbar = false,
                SystemDecorations = SystemDecorations.None,
                Background = new SolidColorBrush(Color.Parse("#7F0F172A"))
            };
            // The IDs are captured before the dialog opens, so that any organization missing from
            // this set afterward can be told apart as newly added.
            var existingOrganizationIds = (await _organizationContext.GetOrganizationsAsync()).Select(item => item.Id).ToArray();
            WorkspaceAdminToolsWindow.TryStyleDialogHost(popupHost);
            // The dialog starts only after the host is open, so it has a live owner. Closing the
            // host when the dialog returns ends the ShowDialog await below. The GAM path is passed
            // only once it has been validated.
            popupHost.Opened += async (_, _) =>
            {
                await organizationsView.ShowAddOrganizationDialogAsync(
                    popupHost,
                    GetSuggestedCloudOrganizationName(),
                    GetSuggestedCloudOrganizationDomain(),
                    _gamExecutableValidated ? _detectedGamExecutablePath : null,
                    _setupSignedInEmail);
                popupHost.Close();
            };
            await popupHost.ShowDialog(this);

            var currentOrganizations = await _organizationContext.GetOrganizationsAsync();
            // If the dialog was cancelled, no ID is new and nothing below runs. If several
            // organizations were added, only the first one found is used.
            var addedOrganization = currentOrganizations.FirstOrDefault(item => !existingOrganizationIds.Contains(item.Id));
            if (addedOrganization is not null)
            {
                // The steps run in order: select the new organization, open its edit setup,
                // refresh the context, then rebuild the step so it lists the organization.
                _allowIncompleteOrganizations = false;
                _preferredSetupCloudOrganizationId = addedOrganization.Id.ToString();
                await _organizationContext.SelectOrganizationAsync(addedOrganization);
                await OpenOrganizationEditSetupAsync(addedOrganization);
                await _organizationContext.RefreshAsync();
                RenderCurrentStep();
            }
        };

        foreach (var organization in await _organizationContext.GetOrganizationsAsync())
        {
            // The organization is kept in Tag, and the handler reads it back from there instead of
            // from the loop variable.
            var editButton = new Button { Content = $"Edit {organization.DisplayName}", Tag = organization };
            editButton.Click += async (_, _) =>
            {
                if (editButton.Tag is not OrganizationProfile editedOrganization)
                    return;
                await OpenOrganizationEditSetupAsync(editedOrganization);
                // The flag is cleared after the edit window finishes. The refresh and re-render
                // then rebuild the step, so the button labels show any renamed organization.
                _allowIncompleteOrganizations = false;
                await _organizationContext.RefreshAsync();
                RenderCurrentStep();
            };
            Panel.Children.Add(editButton);
        }

        Panel.Children.Add(addOrganizationButton);
    }

    /// <summary>
    /// Lists the OrganizationOptions as buttons sorted by name, ignoring case under the current
    /// culture. Two radio buttons switch the list off or on through _managementGroupsSetupDeferred.
    /// </summary>
    private void BuildManagementGroupChoice(OrganizationProfile? organization)
    {
        var organizationButtons = new StackPanel { Margin = new Thickness(30, 0), Spacing = 8 };
        foreach (var item in OrganizationOptions.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var button = new Button
            {
                Content = item.Name,
                Tag = item,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 0)
            };
            // Each button opens management group setup for the option it was built from.
            button.Click += async (_, _) => await OpenManagementGroupsSetupAsync(item);
            organizationButtons.Children.Add(button);
        }
        organizationButtons.Children.Add(new TextBlock { Text = "No organization? Set one up", FontSize = 12, Foreground = SecondaryBrush, Margin = new Thickness(0, 4, 0, 0) });
        // The initial check state comes from the deferred flag, so rebuilding the step restores
        // the user's last choice.
        var configureNow = new RadioButton { Content = "Configure now", IsChecked = !_managementGroupsSetupDeferred };
        var setupLater = new RadioButton { Content = "Set up organization later", IsChecked = _managementGroupsSetupDeferred };
        organizationButtons.IsVisible = !_managementGroupsSetupDeferred;
        // The flag changes only if the clicked radio ends up checked. Visibility is recomputed
        // from the flag on every click.
        configureNow.Click += (_, _) => { if (configureNow.IsChecked == true) _managementGroupsSetupDeferred = false; organizationButtons.IsVisible = !_managementGroupsSetupDeferred; };
        setupLater.Click += (_, _) => { if (setupLater.IsChecked == true) _managementGroupsSetupDeferred = true; organizationButtons.IsVisible = !_managementGroupsSetupDeferred; };
        Panel.Children.Add(setupChoiceGroup("Management groups"));
        Panel.Children.Add(new StackPanel { Margin = new Thickness(30, 0), Spacing = 6, Children = { configureNow, setupLater } });
        Panel.Children.Add(organizationButtons);
    }

    private void BuildGamStep()
    {
        // A null value counts as required. Only an explicit false hides the GAM controls and
        // switches to the non-GAM note and title.
        bool gamRequired = _gamRequirementGroupsAvailable is not false;
        string gamNote = gamRequired
            ? "GAM is required to discover existing Workspace groups and manage any single-class management groups."
            : "This workspace does not currently expose the Cloud Identity Group endpoint used by GAM, so GAM is not required by the current Workspace organization setup. Configure or install it later if your tenant retains the legacy API and you need the advanced GAM fallback.";
        var boxedGamNote = blueBoxedNote(gamNote);

        // The card is shown whether or not GAM is required. With no organization options it starts
        // adding an organization; otherwise it opens setup for SelectedOrganization.
        var managementGroupSetupCard = InlineActionCard("Management group creation", "Manage without dependency on GAM", "Create fully independent, club, custom, and year/grade management groups without installing or configuring GAM.", "Open management group setup", async (_, _) =>
        {
            if (OrganizationOptions.Count == 0)
                await AddSetupOrganizationAsync();
            else
                await OpenManagementGroupsSetupAsync(SelectedOrganization);
        });

        Panel.Children.Add(titleText(gamRequired ? "GAM setup" : "Directory management setup"));
        Panel.Children.Add(boxedGamNote);
        Panel.Children.Add(managementGroupSetupCard);

        // When GAM is not required, the step has only the title, the note and the card.
        if (!gamRequired)
            return;

        string displayedExecutablePath = string.IsNullOrWhiteSpace(_detectedGamExecutablePath) ? "No GAM executable selected" : _detectedGamExecutablePath;
        // The organizations are captured once, when the step is built, and both detection and the
        // post-install detection use this same array.
        var gamOrganizations = Organizations.ToArray();
        var statusText = new TextBlock { Text = _gamDetectionStatus, TextWrapping = TextWrapping.Wrap, Foreground = _gamExecutableValidated ? Brush.Parse("#166534") : tertiaryText().Foreground };
        var executableText = new TextBlock
        {
            Text = displayedExecutablePath,
            MinHeight = 44,
            MaxWidth = 760,
            Padding = new Thickness(12, 8),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush.Parse("#101828")
        };
        var detectButton = new Button { Content = "Detect GAM", Width = 130 };
        var installButton = new Button { Content = "Set up with AI-assistance", Width = 225 };
        var chooseButton = new Button { Content = "Choose executable...", Width = 160 };
        // Test is enabled only while an executable is validated, and RefreshGamState re-evaluates
        // this after every state change.
        var testButton = new Button { Content = "Test GAM", Width = 105, IsEnabled = gamRequired && _gamExecutableValidated };
        // In demo mode the state is set to a simulated path without disabling any buttons.
        // Otherwise all four buttons are disabled during detection. If detection throws, the path
        // and validation flag keep their previous values and only the status text changes. The
        // finally block always re-enables the buttons and refreshes the display.
        async Task DetectAsync()
        {
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                _detectedGamExecutablePath = "/demo/gam";
                _gamExecutableValidated = true;
                _gamDetectionStatus = "GAM detected (simulated).";
                RefreshGamState();
                await Task.CompletedTask;
                return;
            }
            SetGamButtonsEnabled(false, detectButton, installButton, chooseButton, testButton);
            _gamDetectionStatus = "Detecting GAM...";
            RefreshGamState();
            try
            {
                var detected = await DetectGamAsync(gamOrganizations);
                if (detected is not null) { _detectedGamExecutablePath = detected.Value.path; _gamExecutableValidated = true; _gamDetectionStatus = $"GAM detected: {detected.Value.source}"; }
                else { _detectedGamExecutablePath = string.Empty; _gamExecutableValidated = false; _gamDetectionStatus = "GAM was not detected. Install a verified GAM release from https://github.com/GAM-team/GAM/releases, then choose its executable here."; }
            }
            catch (Exception ex) { _gamDetectionStatus = $"Unable to detect GAM: {ex.Message}"; }
            finally { SetGamButtonsEnabled(true, detectButton, installButton, chooseButton, testButton); RefreshGamState(); }
        }

        // Installs GAM, then runs detection again to find the result. The first status message
        // differs on Windows. Buttons are disabled for the whole install and re-enabled in
        // finally, even on failure.
        async Task InstallAsync()
        {
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                _detectedGamExecutablePath = "/demo/gam";
                _gamExecutableValidated = true;
                _gamDetectionStatus = "GAM installation simulated. No Terminal or installer was opened.";
                RefreshGamState();
                await Task.CompletedTask;
                return;
            }
            SetGamButtonsEnabled(false, detectButton, installButton, chooseButton, testButton);
            _gamDetectionStatus = OperatingSystem.IsWindows() ? "Downloading the official GAM installer..." : "Installing GAM. This may take several minutes...";
            RefreshGamState();
            try
            {
                var sourceSummary = await InstallGamAsync();
                _gamDetectionStatus = $"{sourceSummary} Detecting GAM...";
                RefreshGamState();
                var detected = await DetectGamAsync(gamOrganizations);
                if (detected is not null)
                {
                    _detectedGamExecutablePath = detected.Value.path;
                    _gamExecutableValidated = true;
                    _gamDetectionStatus = $"GAM installed and detected: {detected.Value.source}";
                }
                else
                {
                    // The previous path is kept here, so the path text can still show an older
                    // executable while Test stays disabled.
                    _gamExecutableValidated = false;
                    _gamDetectionStatus = "The installer completed, but GAM was not detected. Click Detect GAM or choose the installed executable.";
                }
            }
            catch (Exception ex) { _gamDetectionStatus = $"Unable to install GAM: {ex.Message}"; }
            finally { SetGamButtonsEnabled(true, detectButton, installButton, chooseButton, testButton); RefreshGamState(); }
        }

        // Opens a single-file picker. If the picker is cancelled, or the file has no local path,
        // the method returns and leaves all state unchanged. This handler does not disable the
        // other buttons.
        async Task ChooseAsync()
        {
            if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            {
                _detectedGamExecutablePath = "/demo/gam";
                _gamExecutableValidated = true;
                _gamDetectionStatus = "GAM executable selection simulated.";
                RefreshGamState();
                await Task.CompletedTask;
                return;
            }
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "Choose GAM executable", AllowMultiple = false });
            var file = files.FirstOrDefault();
            var path = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
                return;

            // The validation reason is shown on both success and failure, so the status always
            // explains the outcome.
            var validation = await ValidateGamExecutableAsync(path);
            if (validation.Valid)
            {
                _detectedGamExecutablePath = path;
                _gamExecutableValidated = true;
                _gamDetectionStatus = $"GAM detected: {validation.Reason}";
            }
            else
            {
                _detectedGamExecutablePath = string.Empty;
                _gamExecutableValidated = false;
                _gamDetectionStatus = $"The selected file is not a valid GAM executable: {validation.Reason}";
            }
            RefreshGamState();
        }

        detectButton.Click += async (_, _) => await DetectAsync();
        installButton.Click += async (_, _) => await InstallAsync();
        chooseButton.Click += async (_, _) => await ChooseAsync();
        // This local function captures the controls built above, which lets the handlers push the
        // shared fields into the UI after each change.
        void RefreshGamState()
        {
            statusText.Text = _gamDetectionStatus;
            // An invalid state uses a fixed brush here, not the tertiaryText brush used when the
            // status text is first created.
            statusText.Foreground = _gamExecutableValidated ? Brush.Parse("#166534") : Brush.Parse("#667085");
            executableText.Text = string.IsNullOrWhiteSpace(_detectedGamExecutablePath) ? "No GAM executable selected" : _detectedGamExecutablePath;
            testButton.IsEnabled = gamRequired && _gamExecutableValidated;
        }
        // Posting defers the click until the current UI work finishes, so it runs after the step's
        // controls are added. Raising ClickEvent runs the same DetectAsync handler as a user
        // click, so detection runs each time this step is built with GAM required.
        Dispatcher.UIThread.Post(() => { if (detectButton.IsEnabled) detectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); });
        // The children are added in this order: the executable path, then the action buttons, then
        // the status line.
        Panel.Children.Add(executableText);
        Panel.Children.Add(actionRow(detectButton, installButton, chooseButton, testButton));
        Panel.Children.Add(statusText);
    }
}

/*
 * Builds three pages of the first-launch setup window: organizations, Management Groups and GAM
 * setup. Each builder reads the window's shared state (`_organizationContext`,
 * `_setupCloudSession`, `_managementGroupsSetupDeferred` and the `_gam*` fields) and wires click
 * handlers. It then hands its controls to `CreateStepPanel` with a title and description. The
 * organization dialogs open an `OrganizationsView` in a modal window. The add and configure flows
 * then refresh the cloud session, call `RefreshButton_Click` and navigate to index 0, so the page
 * is rebuilt from fresh data. The GAM page can start detection by itself through a posted
 * dispatcher action. Its detect and choose buttons check the signed-in role first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WorkspaceAdminTools.Core.Connectors;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using WorkspaceAdminTools.Models.Automation;
using WorkspaceAdminTools.Models.Google;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Automation;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Storage;
using WorkspaceAdminTools.Services.Validation;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Pages;
using WorkspaceAdminTools.Views.Shared;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow : Window
    {
        /// <summary>
        /// Builds the organizations page from two sources. It shows locally enabled profiles as
        /// cards with an Edit button. It shows enabled cloud-session organizations whose normalized
        /// primary domain has no local profile as orange "Not configured" buttons. The controls are
        /// built once from snapshots, so changes only appear after the page is rebuilt.
        /// </summary>
        private Control CreateOrganizationsStep()
        {
            // Materialized once so the cards, the configured-domain set and the count in the
            // header all see the same list.
            var organizations = _organizationContext.Current.EnabledOrganizations.ToArray();
            var organizationList = new StackPanel { Spacing = 10 };
            // Declared outside the loop and reassigned on each pass, so after the loop it only
            // refers to the last card's button; the wiring happens inside the loop.
            Button? editButton = null;
            foreach (var organization in organizations)
            {
                organizationList.Children.Add(new Border
                {
                    Background = Brush.Parse("#F8FAFC"),
                    BorderBrush = Brush.Parse("#DDE2E8"),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Padding = new Avalonia.Thickness(14),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 3,
                                Children =
                                {
                                    new TextBlock { Text = $"{organization.DisplayName} — Configured", FontWeight = FontWeight.SemiBold },
                                    new TextBlock { Text = $"{organization.Domain} · {organization.ConnectorDisplayName}", Foreground = Brush.Parse("#667085") }
                                }
                            },
                            new Button { Content = "Edit", Tag = organization, Padding = new Avalonia.Thickness(14, 8), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center }
                        }
                    }
                });

                // The Edit button is created inline in the initializer, so it is found again
                // through the border just added at the last index. `Grid.SetColumn` puts it in the
                // "Auto" column. Without that call it would default to column 0 and overlap the
                // text.
                if (organizationList.Children[organizationList.Children.Count - 1] is Border builtBorder
                    && builtBorder.Child is Grid builtGrid)
                {
                    editButton = builtGrid.Children.OfType<Button>().FirstOrDefault();
                    if (editButton is not null)
                    {
                        Grid.SetColumn(editButton, 1);
                        // In C# each foreach pass has its own `organization` variable, so each
                        // card's Edit button opens its own profile rather than the last one.
                        editButton.Click += async (_, _) => await OpenOrganizationEditSetupAsync(organization);
                    }
                }
            }

            // Normalized domains of local profiles, compared case-insensitively. An assigned
            // organization whose primary domain normalizes to "Example.com" therefore counts as
            // configured if a local profile normalizes to "example.com".
            var configuredDomains = organizations
                .Select(organization => OrganizationProfileValidator.NormalizeDomain(organization.Domain))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A null cloud session gives an empty list, so only local cards are shown. Disabled
            // cloud organizations are dropped, as are those already matched by domain, so an
            // organization is never listed both as a card and as a configure button.
            var assignedOrganizations = (_setupCloudSession?.Organizations ?? [])
                .Where(organization => organization.IsEnabled
                    && !configuredDomains.Contains(OrganizationProfileValidator.NormalizeDomain(organization.PrimaryDomain)))
                .ToArray();

            var addOrganizationButton = new Button
            {
                Content = "Add New Org",
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brush.Parse("#1565C0"),
                Foreground = Brushes.White,
                Padding = new Avalonia.Thickness(14, 8)
            };

            var continueButton = new Button
            {
                Content = "Continue anyway",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Avalonia.Thickness(14, 8)
            };
            // Moves to index 1 whether or not any organization is configured.
            continueButton.Click += async (_, _) => await NavigateAsync(1);

            // The add flow loads the view model first, then selects the "Organization" section,
            // then runs the add command with a null parameter, so the dialog opens on a new entry.
            // Running the command before `RefreshAsync` would risk the refresh replacing that
            // state.
            addOrganizationButton.Click += async (_, _) =>
            {
                // The refresh callback is passed in so the editor can update the setup cloud
                // session itself.
                var editor = new OrganizationsViewModel(_setupIdentity, RefreshSetupCloudSessionAsync);
                await editor.RefreshAsync();
                editor.SelectSection("Organization");
                editor.AddOrganizationCommand.Execute(null);
                var dialog = new OrganizationsView { DataContext = editor };
                var owner = new Window
                {
                    Title = "Add Organization",
                    Width = 920,
                    Height = 720,
                    MinWidth = 820,
                    MinHeight = 600,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Border { Padding = new Avalonia.Thickness(24), Child = dialog }
                };
                // Blocks this handler until the modal dialog closes; the refresh and rebuild below
                // only run afterwards.
                await owner.ShowDialog(this);
                // The session is refreshed before the refresh handler and navigation, so the
                // rebuilt page reads the new organization list. `RefreshButton_Click` is reused
                // with a null sender.
                await RefreshSetupCloudSessionAsync();
                RefreshButton_Click(null, new Avalonia.Interactivity.RoutedEventArgs());
                await NavigateAsync(0);
            };

            foreach (var assignedOrganization in assignedOrganizations)
            {
                // Computed once per assigned organization and captured by the click handler. It is
                // both the key used to create the local profile and the key used to find it again.
                var domain = OrganizationProfileValidator.NormalizeDomain(assignedOrganization.PrimaryDomain);

                var configureButton = new Button
                {
                    Content = $"{assignedOrganization.DisplayName} — Not configured — Click to configure",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Avalonia.Thickness(14, 12),
                    Background = Brush.Parse("#FFF7ED"),
                    Foreground = Brush.Parse("#9A3412"),
                    BorderBrush = Brush.Parse("#FDBA74"),
                    BorderThickness = new Avalonia.Thickness(1),
                    Tag = assignedOrganization.OrganizationId,
                };

                // Configures an organization assigned in the cloud: first a local profile is
                // ensured, then the editor opens on it, then the page is rebuilt. Any exception
                // along the way stops the sequence.
                configureButton.Click += async (_, _) =>
                {
                    try
                    {
                        // Links or creates a local profile by primary domain with the Google API
                        // connector, so the lookup below has something to find.
                        await _setupIdentity.EnsureAssignedOrganizationConfiguredAsync(
                            domain,
                            assignedOrganization.DisplayName,
                            connectorType: WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi);

                        var editor = new OrganizationsViewModel(_setupIdentity, RefreshSetupCloudSessionAsync);
                        await editor.RefreshAsync();
                        // Matches by normalized domain, case-insensitively, the same rule used for
                        // `configuredDomains`. If no profile matches, the editor keeps whatever
                        // selection `RefreshAsync` left.
                        var savedOrganization = editor.Organizations.FirstOrDefault(organization =>
                            string.Equals(
                                OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                                domain,
                                StringComparison.OrdinalIgnoreCase));
                        if (savedOrganization is not null)
                        {
                            editor.SelectedOrganization = savedOrganization;
                        }
                        editor.SelectSection("Organization");
                        var dialog = new OrganizationsView { DataContext = editor };
                        var owner = new Window
                        {
                            Title = "Edit Organization",
                            Width = 1100,
                            Height = 780,
                            MinWidth = 900,
                            MinHeight = 620,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Content = new Border { Padding = new Avalonia.Thickness(24), Child = dialog }
                        };
                        // The verification scope stays open exactly as long as the dialog.
                        // Disposal happens when `ShowDialog` completes, before the session
                        // refresh.
                        using (OrganizationExecutionAuthorizationGuard.BeginSetupVerification())
                        {
                            await owner.ShowDialog(this);
                        }
                        await RefreshSetupCloudSessionAsync();
                        RefreshButton_Click(null, new Avalonia.Interactivity.RoutedEventArgs());
                        await NavigateAsync(0);
                    }
                    catch (Exception ex)
                    {
                        // A failure in any step shows its message in the window's status line. The
                        // refresh and navigation are skipped, so the page stays as it was.
                        StatusText.Text = ex.Message;
                    }
                };

                organizationList.Children.Add(configureButton);
            }

            // The empty-state message appears only when there are neither local profiles nor
            // unconfigured assigned organizations.
            if (organizations.Length == 0 && assignedOrganizations.Length == 0)
            {
                organizationList.Children.Add(new TextBlock
                {
                    Text = "No organizations are available to configure.",
                    Foreground = Brushes.Firebrick
                });
            }

            // The header counts only local enabled profiles, formatted with group separators (for
            // example 1,250). Assigned but unconfigured organizations are not included.
            return CreateStepPanel(
                "Organizations",
                "Configure at least one organization for this computer. Organizations already assigned to your signed-in account are linked by primary domain rather than recreated. Select exactly one local connector: Google API or GAM.",
                new TextBlock { Text = $"{organizations.Length:N0} enabled organization(s)", FontSize = 18, FontWeight = FontWeight.SemiBold },
                organizationList,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { addOrganizationButton, continueButton }
                });
        }

        /// <summary>
        /// Opens the editor on an existing profile. Unlike the add and configure flows, it does not
        /// refresh the session or navigate after the dialog closes, so the page keeps its current
        /// cards.
        /// </summary>
        private async Task OpenOrganizationEditSetupAsync(OrganizationProfile organization)
        {
            // The selection is set before `RefreshAsync` and set again after it, because the
            // refresh may replace the `Organizations` collection with new instances.
            var editor = new OrganizationsViewModel(_setupIdentity, RefreshSetupCloudSessionAsync)
            {
                SelectedOrganization = organization
            };
            await editor.RefreshAsync();
            // Picks the refreshed instance with the same `Id` so the editor binds to an item of
            // its own list. It falls back to the passed object when the profile is no longer
            // present.
            editor.SelectedOrganization = editor.Organizations.FirstOrDefault(item => item.Id == organization.Id)
                ?? organization;
            editor.SelectSection("Organization");
            var dialog = new OrganizationsView { DataContext = editor };
            var owner = new Window
            {
                Title = $"Edit {organization.DisplayName}",
                Width = 1100,
                Height = 780,
                MinWidth = 900,
                MinHeight = 620,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border { Padding = new Avalonia.Thickness(24), Child = dialog }
            };
            // A `using var` declaration, so the scope is disposed when the method returns, which
            // is after the dialog has closed.
            using var organizationWriteScope = WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard.BeginSetupVerification();
            await owner.ShowDialog(this);
        }

        /// <summary>
        /// Builds the Management Groups page. It has explanatory text, a pair of radio buttons
        /// bound to `_managementGroupsSetupDeferred`, and one configure button per enabled
        /// organization. The buttons are hidden while setup is deferred.
        /// </summary>
        private Control CreateManagementGroupsStep()
        {
            var organizationButtons = new StackPanel { Spacing = 8 };
            // Compared case-insensitively with "Owner". Any other role still sees the buttons, but
            // they are disabled, and the tooltip explains why.
            var canManageGroups = DemoModeRuntime.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase);

            foreach (var organization in _organizationContext.Current.EnabledOrganizations)
            {
                var configure = new Button
                {
                    Content = $"Configure {organization.DisplayName}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Avalonia.Thickness(14, 10),
                    IsEnabled = canManageGroups
                };
                ToolTip.SetTip(
                    configure,
                    canManageGroups
                        ? "Open the Demo Management Groups editor."
                        : "Only an organization Owner can configure Management Groups.");
                // Each button captures its own loop variable, so it opens the editor for that
                // organization.
                configure.Click += async (_, _) => await OpenManagementGroupsSetupAsync(organization);
                organizationButtons.Children.Add(configure);
            }

            // Only true when there are no enabled organizations, because one button is added per
            // organization.
            if (organizationButtons.Children.Count == 0)
            {
                organizationButtons.Children.Add(new TextBlock
                {
                    Text = "No enabled organizations are available.",
                    Foreground = Brushes.Firebrick
                });
            }

            // Initial checks come from the field, so rebuilding the page after navigation keeps
            // the user's earlier choice.
            var configureNow = new RadioButton
            {
                Content = "Configure Management Groups now.",
                GroupName = "ManagementGroupSetupChoice",
                IsChecked = !_managementGroupsSetupDeferred,
                FontWeight = FontWeight.SemiBold
            };
            var setupLater = new RadioButton
            {
                Content = "Set up later in Organization → Management Groups.",
                GroupName = "ManagementGroupSetupChoice",
                IsChecked = _managementGroupsSetupDeferred
            };

            // The field only changes when this button becomes checked. The event from the other
            // button being unchecked just re-applies visibility from the unchanged field. Both
            // handlers can fire on one click, and the result is the same in either order.
            configureNow.IsCheckedChanged += (_, _) =>
            {
                if (configureNow.IsChecked == true)
                {
                    _managementGroupsSetupDeferred = false;
                }
                organizationButtons.IsVisible = !_managementGroupsSetupDeferred;
            };
            setupLater.IsCheckedChanged += (_, _) =>
            {
                if (setupLater.IsChecked == true)
                {
                    _managementGroupsSetupDeferred = true;
                }
                organizationButtons.IsVisible = !_managementGroupsSetupDeferred;
            };
            // Sets the starting visibility, because the handlers only run on later changes.
            organizationButtons.IsVisible = !_managementGroupsSetupDeferred;

            return CreateStepPanel(
                "Management Groups",
                "Tell WAT which team is responsible for each set of people and accounts. Start with your major departments unless your organization assigns responsibility another way.",
                new Border
                {
                    Background = Brush.Parse("#EFF6FF"),
                    BorderBrush = Brush.Parse("#B5D3F5"),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Padding = new Avalonia.Thickness(16),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "In plain language", FontSize = 18, FontWeight = FontWeight.SemiBold },
                            new TextBlock
                            {
                                Text = "A Management Group is a responsibility list inside WAT. It answers: “Who is responsible for these employees, shared accounts, Generic IDs, and freelancers?”",
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock { Text = "Example: Finance", FontSize = 18, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 6, 0, 0) },
                            new TextBlock
                            {
                                Text = "Create a Finance Management Group. Add Finance employees and accounts to it, choose the Finance leader as the group head, and select the WAT administrators who handle Finance requests. WAT can then send Finance-related reviews, reminders, and follow-up work to the right people.",
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    }
                },
                new Border
                {
                    Background = Brush.Parse("#F8FAFC"),
                    BorderBrush = Brush.Parse("#DDE2E8"),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Padding = new Avalonia.Thickness(16),
                    Child = new StackPanel
                    {
                        Spacing = 7,
                        Children =
                        {
                            new TextBlock { Text = "What this changes—and what it does not", FontSize = 18, FontWeight = FontWeight.SemiBold },
                            new TextBlock
                            {
                                Text = "WAT uses the group to organize reports and account lists, identify the responsible team, and route reminders and Action Center follow-up. Creating a Management Group does not move anyone in Google Workspace, change a Google OU, grant Google permissions, or change a person's WAT role.",
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = "You may optionally connect a Management Group to a Google OU so WAT can match its members. The group can also be different from your OU structure—for example, Contractors may span several OUs but still have one responsible team.",
                                Foreground = Brush.Parse("#667085"),
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock { Text = "Recommended starting point", FontSize = 18, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 6, 0, 0) },
                            new TextBlock
                            {
                                Text = "Create one group for each major department that owns its own account decisions: for example Finance, Human Resources, Technology, and Operations. If that does not fit, use regions, clients, or projects instead.",
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    }
                },
                configureNow,
                setupLater,
                organizationButtons
            );
        }

        /// <summary>
        /// Builds the GAM page. Status, executable path and test availability come from the
        /// window's GAM fields. Detect, choose and test update them through
        /// `UpdateGamValidationState`, which also receives the text blocks and test button so it
        /// can refresh them in place.
        /// </summary>
        private Control CreateGamSetupStep()
        {
            // A snapshot of GAM-connector organizations taken when the page is built. Every
            // handler below uses this same array.
            var gamOrganizations = GetEnabledGamOrganizations();
            // The test button is only useful when at least one enabled organization uses the GAM
            // connector.
            var gamRequired = gamOrganizations.Length > 0;
            // Green when a previous validation succeeded, grey otherwise.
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
            // Testing needs both GAM organizations and a validated executable. With neither, for
            // example, it starts disabled, and only `UpdateGamValidationState` can turn it on.
            var detectButton = new Button { Content = "Detect GAM", IsEnabled = true };
            var installButton = new Button { Content = "Install GAM", IsEnabled = true, IsVisible = true };
            var chooseButton = new Button { Content = "Choose GAM executable", IsEnabled = true };
            var testButton = new Button { Content = "Test configured GAM organizations", IsEnabled = gamRequired && _gamExecutableValidated };

            detectButton.Click += async (_, _) =>
            {
                // This gate only applies to a signed-in session. With no session or no sign-in,
                // detection is allowed. A signed-in user whose role is neither Owner nor Admin
                // (case-insensitive) gets a log line and nothing else.
                if (_setupCloudSession?.IsSignedIn == true
                    && !_setupCloudSession.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase)
                    && !_setupCloudSession.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("Only a workspace Owner or Admin can manage GAM configuration shared with other devices.");
                    return;
                }
                try
                {
                    // The runtime path is cleared before detection, so a previously chosen
                    // executable does not affect what is found.
                    SetGamRuntimePath(null);
                    await AutomaticallyDetectGamAsync(gamOrganizations, statusText, executableText, testButton);
                }
                catch (Exception ex)
                {
                    // A detection failure marks validation as failed and shows the exception
                    // message as the status.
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
                            // On Windows the filter offers "gam.exe" and any .exe. Elsewhere it
                            // offers "gam" and names starting with "gam". The "All" filter is also
                            // offered, so the user can still pick any file.
                            Patterns = OperatingSystem.IsWindows() ? ["gam.exe", "*.exe"] : ["gam", "gam*"]
                        },
                        FilePickerFileTypes.All
                    ]
                });
                // Cancelling the picker returns without changing state.
                if (selectedFiles is null || selectedFiles.Count == 0)
                {
                    return;
                }

                // `TryGetLocalPath` can return null for items that are not backed by a local file.
                // That case is reported as a failed validation, not an exception.
                var executablePath = selectedFiles[0].TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    UpdateGamValidationState(false, "Selected GAM executable path is not accessible.", statusText, executableText, testButton);
                    return;
                }
                // Signed-in users whose role is neither Owner nor Admin may only pick the default
                // installation path. Both paths are made absolute with `GetFullPath` and compared
                // case-insensitively, so a relative or differently cased spelling of the default
                // still passes.
                if (_setupCloudSession?.IsSignedIn == true
                    && !_setupCloudSession.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase)
                    && !_setupCloudSession.Role.Equals("Admin", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFullPath(executablePath), Path.GetFullPath(GamPathService.DefaultExecutablePath), StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("Another GAM installation requires Workspace Owner or Admin permission.");
                    return;
                }

                // The path is set before validation, so `ApplyGamExecutableSelectionAsync` runs
                // against the chosen executable.
                SetGamRuntimePath(executablePath);
                await ApplyGamExecutableSelectionAsync(executablePath, gamOrganizations, statusText, executableText, testButton);
            };
            // All four buttons are disabled during the test and re-enabled in `finally`. A failed
            // test therefore leaves them usable, and its message becomes the status.
            testButton.Click += async (_, _) =>
            {
                SetGamButtonsEnabled(false, detectButton, installButton, chooseButton, testButton);
                try
                {
                    var message = await TestGamConnectivityAsync(gamOrganizations);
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
                // Posted rather than awaited, so detection starts after the page has been returned
                // and attached. The "Detecting GAM..." check skips a second run when the page is
                // rebuilt while detection is in progress. Unlike the Detect button, this path has
                // no role check and does not clear the runtime path. Exceptions are caught inside
                // the lambda, so none leave the posted action.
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

            // The closing hint depends on the platform: on macOS it describes the Terminal
            // installer, and elsewhere it explains that only configuration and credentials are
            // reused between computers.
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

        /// <summary>
        /// Only enabled organizations whose connector is GAM. The result is an empty array when
        /// there are none, which `gamRequired` relies on.
        /// </summary>
        private OrganizationProfile[] GetEnabledGamOrganizations()
        {
            return _organizationContext.Current.EnabledOrganizations
                .Where(organization => organization.ConnectorType == ConnectorType.Gam)
                .ToArray();
        }

        /// <summary>
        /// Takes the buttons as `params`, so callers switch the whole group together in one call.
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

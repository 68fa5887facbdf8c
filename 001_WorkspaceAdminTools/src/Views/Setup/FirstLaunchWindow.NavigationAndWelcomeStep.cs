/*
 * Runs a first-launch setup wizard whose position is the integer `_currentStep`, from 0 (welcome)
 * to 8 (review), with step 7 (notifications) skipped in both directions when no organization needs
 * notification setup. Back and Next move that index, and Next and Finish first run
 * `ValidateCurrentStepAsync`, which puts a reason in `StatusText` and blocks the move when the
 * step is incomplete. `RenderCurrentStep` rebuilds the whole step view from the window's fields on
 * each move, so wizard state lives in those fields, not in the generated controls. The welcome
 * step builds sign-in, organization-list, emergency-recovery and setup-mode controls from the
 * sign-in, cloud-session and recovery fields. The terms step starts an unawaited cloud fetch that
 * fills its text blocks when it returns.
 */
using System.IO.Compression;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GoogleServiceReadiness = WorkspaceAdminTools.Services.Google.GoogleServiceReadinessService;
using TopMenu = WorkspaceAdminTools.Services.Layout.TopMenuService;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// The two welcome-step choices; choosing ImportDeployment makes step 0 also run the deployment
    /// import check before the wizard can leave the welcome step.
    /// </summary>
    private enum SetupMode
    {
        NewInstallation,
        ImportDeployment
    }

    /// <summary>
    /// Shared singleton context, refreshed once when the window opens and before the first step is
    /// drawn.
    /// </summary>
    private readonly OrganizationContextService _organizationContext = OrganizationContextService.Instance;
    /// <summary>
    /// Identity used for setup sign-in; the terms step also hands this instance to the audit API
    /// client that fetches the terms.
    /// </summary>
    private readonly GoogleIdentityService _setupIdentity = new GoogleIdentityService();
    private WorkspaceAdminTools.Services.Cloud.CloudSession _setupCloudSession;
    private string _setupSignedInEmail = string.Empty;
    private string _preferredSetupCloudOrganizationId;
    /// <summary>
    /// Shown under the sign-in button on the welcome step; its colour switches to green once
    /// `_setupSignedIn` is true.
    /// </summary>
    private string _setupIdentityStatus = "Sign in with Google to discover organizations you can access.";
    private bool _setupSignedIn;
    /// <summary>
    /// The in-progress flag below decides whether the welcome step shows the "Cancel sign in" link
    /// when it is rebuilt.
    /// </summary>
    private CancellationTokenSource _setupSignInCancellation;
    private bool _setupSignInInProgress;
    private string _recoveryStatusText = string.Empty;
    /// <summary>
    /// When set, the welcome step shows the pending-recovery notice and a complete/check button
    /// instead of the recovery entry panel.
    /// </summary>
    private WorkspaceAdminTools.Services.Cloud.CloudPendingEmergencyRecovery _pendingEmergencyRecovery;
    /// <summary>
    /// These notification fields feed `HasOrganizationsRequiringNotificationSetup`, which Back and
    /// Next use to decide whether step 7 is shown at all.
    /// </summary>
    private readonly Dictionary<Guid, NotificationSetupState> _notificationSetup = new();
    private readonly HashSet<Guid> _organizationsRequiringNotificationSetup = new();
    private SetupMode _selectedSetupMode = SetupMode.NewInstallation;
    private string _applicationName = string.Empty;
    private string _identityMapStorageFolder = @"/Demo Storage/WAT Identity";
    private string _identityMapStoragePassword = string.Empty;
    private bool _restoredIdentityMapStoragePasswordAvailable;
    private bool _useCustomerManagedIdentityStorage = true;
    private string _restoredIdentityMapStorageFolder = string.Empty;
    /// <summary>
    /// When true, step 6 passes once the backup container opens, skipping the application name
    /// check and the Organizations folder lookup.
    /// </summary>
    private bool _managementGroupsSetupDeferred;
    private bool _allowIncompleteOrganizations;
    private string _gamDetectionStatus = "Not checked";
    private string _detectedGamExecutablePath = string.Empty;
    /// <summary>
    /// Wizard position: 0 welcome, 1 branding, 2 GAM, 3 organizations, 4 terms, 5 identity map, 6
    /// management groups, 7 notifications, 8 review.
    /// </summary>
    private int _currentStep;
    private bool _gamExecutableValidated;

    public FirstLaunchWindow()
    {
        InitializeComponent();

        // The refresh is awaited before rendering, so the first step content appears only after
        // the organization context has loaded.
        Opened += async (_, _) =>
        {
            await _organizationContext.RefreshAsync();
            RenderCurrentStep();
        };
    }

    /// <summary>
    /// The click does nothing unless the demo isolation gate is active.
    /// </summary>
    private void DemoSkipSetupButton_Click(object sender, RoutedEventArgs e)
    {
        if (!WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            return;

        WorkspaceAdminTools.Services.Demo.DemoExperienceCoordinator.ShowSignInFromSetup(this);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Back on the first step is ignored, so the index never goes below 0.
        if (_currentStep <= 0)
            return;

        _currentStep--;
        // Stepping back from the review step lands on 7; if no organization needs notifications it
        // drops to 6, so the skipped step stays hidden. Example: 8 goes to 7, then to 6 when the
        // check is false.
        if (_currentStep == 7 && !HasOrganizationsRequiringNotificationSetup())
            _currentStep = 6;
        // Clears any message left by the step being left so it is not shown on the previous step.
        StatusText.Text = string.Empty;
        RenderCurrentStep();
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ValidateCurrentStepAsync())
            return;

        // Clamped at 8, so Next on the review step re-renders the review step instead of moving
        // past it.
        _currentStep = Math.Min((_currentStep + 1), 8);
        // Mirrors the Back rule: from step 6, 6 + 1 = 7, which becomes 8 when no organization
        // needs notification setup.
        if (_currentStep == 7 && !HasOrganizationsRequiringNotificationSetup())
            _currentStep = 8;
        StatusText.Text = string.Empty;
        RenderCurrentStep();
    }

    /// <summary>
    /// Finish applies the same validation as Next to the current step and only then runs
    /// `FinishSetupAsync`; a failed check leaves the reason in `StatusText`.
    /// </summary>
    private async void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ValidateCurrentStepAsync())
            return;

        await FinishSetupAsync();
    }

    /// <summary>
    /// Returns false after writing the reason to `StatusText`, or true when the wizard may move on;
    /// step 7 has no case and always passes.
    /// </summary>
    private async Task<bool> ValidateCurrentStepAsync()
    {
        switch (_currentStep)
        {
            case 0:
                // Sign-in is required on the welcome step whichever setup mode is selected.
                if (!_setupSignedIn)
                {
                    StatusText.Text = "Sign in first so WAT can find your authorized organizations, or cancel sign-in create/restore local configuration.";
                    return false;
                }

                // Only the import path needs this extra asynchronous check; a new installation
                // passes once signed in.
                if (_selectedSetupMode == SetupMode.ImportDeployment
                    && !await ValidateDeploymentImportStepAsync())
                    return false;
                return true;

            case 1:
                return ValidateBrandingStep();

            case 2:
                return ValidateGamSetupStep();

            case 3:
                return await ValidateOrganizationsStepAsync();

            case 4:
                return await ValidateDemoTermsStepAsync();

            case 5:
                return ValidateIdentityMapStep();

            case 6:
                // With no setup domain available, the management groups step has nothing to check
                // and passes. Otherwise the identity map backup container must open with the
                // chosen folder and password, and the management groups checks below must pass,
                // before the wizard continues.
                if (GetAvailableSetupDomain() is null)
                    return true;
                // The error text from the backup check is shown as it is when the container cannot
                // be read with the current folder and password choice.
                if (!DatabaseBackupService.CanReadBackupContainer(
                    IdentityMapStorageFolder,
                    GetIdentityMapStoragePasswordForCurrentChoice(),
                    out _,
                    out var error))
                {
                    StatusText.Text = error;
                    return false;
                }

                if (_managementGroupsSetupDeferred)
                    return true;

                if (string.IsNullOrWhiteSpace(ApplicationName))
                {
                    StatusText.Text = "Application Name is required before Management Groups can be configured.";
                    return false;
                }

                // The lookup result carries either a folder or a failure message; a non-blank
                // failure message is shown in place of the generic text.
                var root = await FindOrganizationsFolderAsync();
                if (root.Folder is null)
                {
                    StatusText.Text = string.IsNullOrWhiteSpace(root.FailureMessage)
                        ? "The groups_management Organizations folder could not be found for the selected domain."
                        : root.FailureMessage;
                    return false;
                }

                return true;

            case 8:
                // The review step re-checks that the folder typed in `GamFolderText` still exists
                // on disk before Finish can proceed.
                if (!Directory.Exists(GamFolderText.Text))
                {
                    StatusText.Text = "Selected GAM folder no longer exists.";
                    return false;
                }

                break;
        }

        return true;
    }

    private void RenderCurrentStep()
    {
        // Navigation is updated before the new content is assigned; any index outside 0 to 7 falls
        // to the review step.
        UpdateNavigation();
        StepContent.Content = _currentStep switch
        {
            0 => CreateWelcomeStep(),
            1 => CreateBrandingStep(),
            2 => CreateGamSetupStep(),
            3 => CreateOrganizationsStep(),
            4 => CreateDemoTermsStep(),
            5 => CreateIdentityMapStep(),
            6 => CreateManagementGroupsStep(),
            7 => CreateNotificationsStep(),
            _ => CreateReviewStep()
        };
    }

    private Control CreateDemoTermsStep()
    {
        // The terms are fetched again every time this step is rendered. The fetch is not waited
        // on, so the step appears at once with placeholder text that is filled when it returns.
        var title = new TextBlock { Text = "Loading current Terms and Conditions...", FontSize = 18, FontWeight = FontWeight.SemiBold };
        var body = new TextBlock { Text = "WAT is loading the current terms from the cloud service.", Foreground = Brush.Parse("#475467"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // The returned task is discarded; `LoadDemoTermsAsync` catches every exception itself, so
        // a failed fetch only changes the displayed text.
        LoadDemoTermsAsync();
        return CreateStepPanel(
            "Terms and Conditions",
            "An organization Owner must acknowledge the current WAT Terms and Conditions before setup can continue. Demo mode uses this same customer-facing flow, but it does not reflect the current production T&C and sends no owner email.",
            new Border
            {
                Background = Brush.Parse("#F8FAFC"),
                BorderBrush = Brush.Parse("#DDE2E8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        title,
                        new TextBlock { Text = "Demo disclaimer: this does not reflect the current production Terms and Conditions. No email, cloud acknowledgement, or owner notification is sent from demo.", Foreground = Brush.Parse("#B54708"), FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        body,
                        new TextBlock { Text = "Demo acknowledgement: accepted for this walkthrough.", Foreground = Brush.Parse("#166534"), FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap }
                    }
                }
            });

        // Local function that writes into the `title` and `body` text blocks created for this
        // render of the step.
        async Task LoadDemoTermsAsync()
        {
            try
            {
                var terms = await new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_setupIdentity).GetCurrentTermsAsync();
                // Example: a title of "Terms" with version "3" is shown as "Terms · Version 3".
                title.Text = terms.Title + " · Version " + terms.Version;
                body.Text = terms.Body;
            }
            catch (Exception exception)
            {
                title.Text = "Terms and Conditions could not be loaded.";
                // On failure the exception message takes the place of the terms body.
                body.Text = exception.Message;
            }
        }
    }

    /// <summary>
    /// Every control here reflects the sign-in, session and recovery fields as they are when the
    /// step is built; later field changes appear only when the step is rendered again.
    /// </summary>
    private Control CreateWelcomeStep()
    {
        var identityText = new TextBlock
        {
            Text = _setupIdentityStatus,
            Foreground = _setupSignedIn ? Brush.Parse("#166534") : Brush.Parse("#475467"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // Shown only while a sign-in is in progress, so an interrupted or slow sign-in can be
        // abandoned from the welcome step.
        var cancelSignInButton = new Button
        {
            Content = new TextBlock
            {
                Text = "Cancel sign in",
                Foreground = Brush.Parse("#2563EB"),
                TextDecorations = Avalonia.Media.TextDecorations.Underline,
                FontSize = 12
            },
            IsVisible = _setupSignInInProgress,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };

        var signInStatusStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                identityText,
                cancelSignInButton
            }
        };

        // Disabled once signed in, so a second sign-in cannot be started from this step.
        var signInButton = new Button
        {
            Content = _setupSignedIn ? "Signed in" : "Sign in with Google",
            IsEnabled = !_setupSignedIn,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 8)
        };
        var authorizedOrganizations = new StackPanel
        {
            Spacing = 6,
            IsVisible = _setupSignedIn
        };
        // The organization list exists only when a cloud session is present: zero organizations
        // gives a guidance line, otherwise one bullet per organization with display name, primary
        // domain and role.
        if (_setupCloudSession is not null)
        {
            if (_setupCloudSession.Organizations.Count == 0)
                authorizedOrganizations.Children.Add(new TextBlock { Text = "No existing Workspace Admin Tools organizations are assigned to this Google account. You can set up a new organization or restore a deployment package.", Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            else
            {
                authorizedOrganizations.Children.Add(new TextBlock { Text = "Organizations available to this account:", FontWeight = FontWeight.SemiBold });
                foreach (var organization in _setupCloudSession.Organizations)
                {
                    authorizedOrganizations.Children.Add(new TextBlock { Text = $"• {organization.DisplayName} ({organization.PrimaryDomain}) — {organization.Role}", Foreground = Brush.Parse("#475467") });
                }
            }
        }

        // Holds the recovery notice or recovery entry panel and any recovery status message;
        // hidden until sign-in succeeds.
        var welcomePanel = new StackPanel
        {
            Spacing = 8,
            IsVisible = _setupSignedIn
        };

        var emergencyRecoveryDetails = new StackPanel
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new TextBlock
                {
                    Text = "Glass-break recovery is intended for loss of normal administrative access. If you are already an active Owner of the organization, you do not need recovery; continue setup normally. Use recovery only when normal Owner access cannot be used.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = Brush.Parse("#7F1D1D")
                },
                new TextBlock
                {
                    Text = "A recovery code may restore access according to the organization's recovery policy. Emergency domain recovery has a 24-hour safety delay and can be cancelled by an existing active Owner or Administrator.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = Brush.Parse("#991B1B")
                }
            }
        };
        var showRecoveryDetailsButton = new Button
        {
            Content = "Show details",
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Foreground = Brush.Parse("#991B1B"),
            Padding = new Thickness(0, 4)
        };
        // Toggles the explanatory recovery text and keeps the button label in step with its
        // visibility.
        showRecoveryDetailsButton.Click += (_, _) =>
        {
            emergencyRecoveryDetails.IsVisible = !emergencyRecoveryDetails.IsVisible;
            showRecoveryDetailsButton.Content = emergencyRecoveryDetails.IsVisible ? "Hide details" : "Show details";
        };
        var openRecoveryButton = new Button
        {
            Content = "Open Recovery",
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#B91C1C"),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 8)
        };
        openRecoveryButton.Click += OpenAccountRecovery_Click;

        // Declared here and assigned further down, once the mode buttons and description it
        // contains have been created.
        Border acceptedOrganizationPanel;
        if (_pendingEmergencyRecovery is not null)
        {
            // The stored UTC activation time is converted to local time and shown with the "g"
            // short date and time format.
            var activation = _pendingEmergencyRecovery.ActivatesUtc.ToLocalTime();
            var pending = new Border
            {
                Background = Brush.Parse("#FFF7E6"),
                BorderBrush = Brush.Parse("#F5C26B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Emergency recovery pending", FontWeight = FontWeight.SemiBold, FontSize = 17 },
                        new TextBlock
                        {
                            Text = $"No organization access has been granted. The recovery request becomes eligible at {activation:g}. " +
                                   "An existing active Owner or Administrator can cancel it by signing in before completion.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            Foreground = Brush.Parse("#694100")
                        }
                    }
                }
            };
            welcomePanel.Children.Add(pending);
            // The label depends on `CanComplete`, but both labels route to the same completion
            // handler.
            var completeButton = new Button
            {
                Content = _pendingEmergencyRecovery.CanComplete ? "Complete emergency recovery" : "Check recovery status",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 8)
            };
            completeButton.Click += EmergencyRecoveryComplete_Click;
            welcomePanel.Children.Add(completeButton);
        }
        else
        {
            var emergencyPanel = new Border
            {
                Background = Brush.Parse("#FEF2F2"),
                BorderBrush = Brush.Parse("#FCA5A5"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Recover an existing organization",
                            FontWeight = FontWeight.SemiBold,
                            Foreground = Brush.Parse("#7F1D1D")
                        },
                        emergencyRecoveryDetails,
                        CreateRecoveryActionRow(showRecoveryDetailsButton, openRecoveryButton)
                    }
                }
            };
            welcomePanel.Children.Add(emergencyPanel);
        }

        // A non-blank recovery status message is appended below the recovery panel.
        if (!string.IsNullOrWhiteSpace(_recoveryStatusText))
        {
            welcomePanel.Children.Add(new TextBlock
            {
                Text = _recoveryStatusText,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = Brush.Parse("#475467")
            });
        }

        // With no session, `_setupCloudSession?.Organizations.Count > 0` compares null with 0 and
        // is false, so the new-organization wording is used; a session with 2 organizations gets
        // the configure wording.
        var configureButton = CreateSetupModeButton(
            _setupCloudSession?.Organizations.Count > 0 ? "Configure organizations on this computer" : "Set up a new organization",
            _setupCloudSession?.Organizations.Count > 0
                ? "Configure local Google API or GAM access for an organization already assigned to this account, or add another organization."
                : "Create local connector configuration and register a new Workspace Admin Tools organization.",
            SetupMode.NewInstallation);

        var importButton = CreateSetupModeButton(
            "Restore from deployment package",
            "Import an encrypted Workspace Admin Tools deployment package and reconcile its organizations with your signed-in cloud access.",
            SetupMode.ImportDeployment);

        // Both mode buttons stay hidden and disabled until sign-in succeeds.
        configureButton.IsEnabled = _setupSignedIn;
        configureButton.IsVisible = _setupSignedIn;
        importButton.IsEnabled = _setupSignedIn;
        importButton.IsVisible = _setupSignedIn;

        var selectionDescription = new TextBlock
        {
            Foreground = Brush.Parse("#475467"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        signInButton.Click += SignInButton_Click;
        cancelSignInButton.Click += CancelSignIn_Click;
        configureButton.Click += (_, _) => SelectSetupMode(SetupMode.NewInstallation);
        importButton.Click += (_, _) => SelectSetupMode(SetupMode.ImportDeployment);
        // Called after both mode buttons exist and their click handlers are attached.
        UpdateSetupModeSelectionVisuals();

        acceptedOrganizationPanel = new Border
        {
            IsVisible = _setupSignedIn,
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#DDE2E8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    configureButton,
                    importButton,
                    selectionDescription
                }
            }
        };

        // Children appear in this order: sign-in button, status and cancel link, organization
        // list, setup-mode panel, then recovery content.
        return CreateStepPanel(
            "Welcome to Workspace Admin Tools",
            "Sign in first so Workspace Admin Tools can discover which organizations this Google account is already authorized to manage.",
            signInButton,
            signInStatusStack,
            authorizedOrganizations,
            acceptedOrganizationPanel,
            welcomePanel);
    }
}

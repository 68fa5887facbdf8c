/*
 * Runs the first-launch setup wizard. A step index picks which builder creates the content placed
 * in StepContent, and RenderCurrentStep rebuilds that content from the window's fields whenever
 * state changes, so the fields, not the controls, carry the wizard's state. Sign-in goes through
 * the Google identity service, is checked against the audit API, and then fetches a cloud session
 * whose organization list fills the welcome step and feeds the organization context. The
 * constructor sets the starting point: a caller that is already signed in and opens the window in
 * additional-organization mode starts on the organizations step. When demo isolation is active,
 * the welcome and terms steps are swapped for branding and demo-terms variants.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using WorkspaceAdminTools.Services.Configuration;
using Avalonia.Media;
using WorkspaceAdminTools.Services.Cloud;
using SetupIdentityService = WorkspaceAdminTools.Services.Identity.GoogleIdentityService;
using SetupOrganizationContextService = WorkspaceAdminTools.Services.Organizations.OrganizationContextService;
using SetupOrganizationProfile = WorkspaceAdminTools.Models.Organizations.OrganizationProfile;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Assigned once in the constructor and never null after it. Sign-in, audit validation and each
    /// WorkspaceAuditApiClient built in this window all use this same identity service.
    /// </summary>
    private readonly SetupIdentityService _setupIdentity;
    /// <summary>
    /// Shared context instance. The Opened handler refreshes it, and the terms step reads its
    /// Current enabled organizations.
    /// </summary>
    private readonly SetupOrganizationContextService _organizationContext = SetupOrganizationContextService.Instance;
    /// <summary>
    /// Filled only when the window opens signed in and in additional-organization mode. It
    /// snapshots the ids of organizations already in the context at construction, so they can be
    /// told apart from organizations added later.
    /// </summary>
    private readonly HashSet<Guid> _organizationsPresentWhenOpened = new();
    private readonly bool _additionalOrganizationMode;

    private WorkspaceAdminTools.Services.Cloud.CloudSession? _setupCloudSession;
    private string? _preferredSetupCloudOrganizationId;
    private bool _setupSignedIn;
    private string _setupSignedInEmail = string.Empty;
    /// <summary>
    /// Text shown beside the sign-in button. A successful or failed sign-in replaces it, and since
    /// every render reads it, the message survives re-rendering.
    /// </summary>
    private string _setupIdentityStatus = "Sign in with Google to discover organizations you can access.";
    private string _recoveryStatusText = string.Empty;
    /// <summary>
    /// Owns the token for the sign-in attempt in progress. Each click replaces it, and an attempt's
    /// finally block clears it only if no newer click has taken its place.
    /// </summary>
    private CancellationTokenSource? _setupSignInCancellation;
    /// <summary>
    /// True while a sign-in attempt runs. The welcome step reads it to show the "Cancel sign in"
    /// link.
    /// </summary>
    private bool _setupSignInInProgress;
    /// <summary>
    /// Loaded after sign-in only when the session lists no organizations. While it is set, the
    /// welcome step shows the pending-recovery card instead of the "Open Recovery" entry point.
    /// </summary>
    private WorkspaceAdminTools.Services.Cloud.CloudPendingEmergencyRecovery? _pendingEmergencyRecovery;
    private readonly Dictionary<Guid, NotificationSetupState> _notificationSetup = new();
    private readonly HashSet<Guid> _organizationsRequiringNotificationSetup = new();
    private WorkspaceAdminTools.Services.Cloud.CloudTermsDocument? _currentTerms;
    /// <summary>
    /// Keys compare case-insensitively, so keys that differ only in letter case share one
    /// acceptance status.
    /// </summary>
    private readonly Dictionary<string, WorkspaceAdminTools.Services.Cloud.CloudTermsAcceptanceStatus> _termsAcceptance = new(StringComparer.OrdinalIgnoreCase);
    private SetupMode _selectedSetupMode;
    private string _identityMapStorageFolder = string.Empty;
    private string _identityMapStoragePassword = string.Empty;
    private bool _restoredIdentityMapStoragePasswordAvailable;
    private bool _useCustomerManagedIdentityStorage = true;
    private string _restoredIdentityMapStorageFolder = string.Empty;
    private string _gamDetectionStatus = "Not checked";
    private string _detectedGamExecutablePath = string.Empty;
    private bool _managementGroupsSetupDeferred;
    private bool _allowIncompleteOrganizations;
    private bool _gamExecutableValidated;
    /// <summary>
    /// Selects the step builder in RenderCurrentStep. Any value without its own arm in the switch
    /// renders the review step.
    /// </summary>
    private int _currentStep;
    private string _applicationName = string.Empty;
    // Controls built and named by InitializeComponent.
    private TextBlock WelcomeStepLabel = null!;
    private TextBlock GamSetupStepLabel = null!;
    private TextBlock OrganizationsStepLabel = null!;
    private TextBlock TermsStepLabel = null!;
    private TextBlock IdentityMapStepLabel = null!;
    private TextBlock ManagementGroupsStepLabel = null!;
    private TextBlock NotificationsStepLabel = null!;
    private TextBlock ReviewStepLabel = null!;
    private ContentControl StepContent = null!;
    private TextBlock StatusText = null!;
    /// <summary>
    /// These three buttons are looked up by name on each access instead of being cached in fields.
    /// </summary>
    private Button BackButton => this.FindControl<Button>("BackButton")!;
    private Button NextButton => this.FindControl<Button>("NextButton")!;
    private Button FinishButton => this.FindControl<Button>("FinishButton")!;

    /// <summary>
    /// Starts with a fresh identity service and no session. The signed-in condition in the main
    /// constructor therefore fails, and setup begins unsigned at step 0.
    /// </summary>
    public FirstLaunchWindow() : this(new SetupIdentityService(), null, additionalOrganizationMode: false)
    {
    }

    public FirstLaunchWindow(
        SetupIdentityService authenticatedIdentity,
        WorkspaceAdminTools.Services.Cloud.CloudSession? authenticatedSession,
        bool additionalOrganizationMode)
    {
        // A null identity is rejected at once, because every sign-in and cloud call depends on it.
        _setupIdentity = authenticatedIdentity ?? throw new ArgumentNullException(nameof(authenticatedIdentity));
        _additionalOrganizationMode = additionalOrganizationMode;
        // Both an identity with a current user and a session are needed to treat the window as
        // already signed in; with either missing, setup starts at the welcome step unsigned. The
        // Demo's simulated sign-in gives a session but no current user, so there the session is
        // enough.
        if ((authenticatedIdentity.CurrentUser is not null || WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive) && authenticatedSession is not null)
        {
            _setupCloudSession = authenticatedSession;
            _setupSignedIn = true;
            // Prefers the identity's current user and falls back to the session user's email when
            // there is none, as under the demo's simulated sign-in.
            _setupSignedInEmail = authenticatedIdentity.CurrentUser?.Email ?? authenticatedSession.User.Email;
            _setupIdentityStatus = "Signed in as " + _setupSignedInEmail;
            if (_additionalOrganizationMode)
            {
                // Opens directly on the organizations step (3). Back from this step closes the
                // window instead of returning to the welcome step.
                _currentStep = 3;
                foreach (var existingOrganization in _organizationContext.Current.Organizations)
                {
                    _organizationsPresentWhenOpened.Add(existingOrganization.Id);
                }
            }
        }
        // Must run before any render, because RenderCurrentStep writes to StepContent and the
        // navigation controls it assigns.
        InitializeComponent();
        // The first render happens only after the context refresh finishes, so the first step
        // builder reads refreshed organizations, not the state from construction.
        Opened += async (_, _) => { await _organizationContext.RefreshAsync(); RenderCurrentStep(); };
    }

    private void BackButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // In additional-organization mode, the organizations step is the first step. Back from
        // step 3 or earlier closes the window with a false result instead of moving back.
        if (_additionalOrganizationMode && _currentStep <= 3)
        {
            Close(false);
            return;
        }
        // At the welcome step there is nowhere to go back to, so the click does nothing.
        if (_currentStep <= 0) return;
        // The previous index comes from the current step and from whether any organization still
        // needs notification setup. The status text is then cleared so a message from the step
        // being left does not linger.
        _currentStep = WorkspaceAdminTools.Services.Setup.FirstLaunchStepFlow.Previous(
            _currentStep,
            HasOrganizationsRequiringNotificationSetup());
        StatusText.Text = string.Empty;
        RenderCurrentStep();
    }

    private void RenderCurrentStep()
    {
        UpdateNavigation();
        // Each render builds a new control tree, so handlers inside a builder act on the controls
        // of that render only. For example, step 4 with demo isolation active gives
        // CreateDemoTermsStep, and step 1 falls to the default arm and gives the review step.
        StepContent.Content = _currentStep switch
        {
            0 => WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive ? CreateBrandingStep() : CreateWelcomeStep(),
            2 => CreateGamSetupStep(),
            3 => CreateOrganizationsStep(),
            4 => WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive ? CreateDemoTermsStep() : CreateTermsStep(),
            5 => CreateIdentityMapStep(),
            6 => CreateManagementGroupsStep(),
            7 => CreateNotificationsStep(),
            _ => CreateReviewStep()
        };
    }

    private Control CreateWelcomeStep()
    {
        // Green text when signed in, grey otherwise. The sign-in handler also updates this block's
        // text directly.
        var identityText = new TextBlock
        {
            Text = _setupIdentityStatus,
            Foreground = _setupSignedIn ? Brush.Parse("#166534") : Brush.Parse("#475467"),
            TextWrapping = TextWrapping.Wrap
        };
        // Link-styled button that is visible only while _setupSignInInProgress is true. The
        // sign-in handler re-renders right after setting that flag, which is what makes the link
        // appear.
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
            Background = Avalonia.Media.Brushes.Transparent,
            BorderBrush = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        var signInStatusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { identityText, cancelSignInButton }
        };
        // Disabled once signed in, so a second sign-in can only start from a signed-out render.
        var signInButton = new Button
        {
            Content = _setupSignedIn ? "Signed in" : "Sign in with Google",
            IsEnabled = !_setupSignedIn,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 8)
        };
        // If a session already exists, from the constructor or an earlier sign-in, its
        // organizations are listed at render time. The sign-in handler later rebuilds this same
        // panel in place.
        var discoveredOrganizationsPanel = new StackPanel { Spacing = 6, IsVisible = _setupSignedIn };
        if (_setupCloudSession is not null)
        {
            // An empty organization list shows guidance toward a new organization or a package
            // restore instead of an empty list.
            if (_setupCloudSession.Organizations.Count == 0)
            {
                discoveredOrganizationsPanel.Children.Add(new TextBlock
                {
                    Text = "No existing Workspace Admin Tools organizations are assigned to this Google account. You can set up a new organization or restore a deployment package.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else
            {
                discoveredOrganizationsPanel.Children.Add(new TextBlock
                {
                    Text = "Organizations available to this account:",
                    FontWeight = Avalonia.Media.FontWeight.SemiBold
                });
                foreach (var organization in _setupCloudSession.Organizations)
                {
                    discoveredOrganizationsPanel.Children.Add(new TextBlock
                    {
                        Text = $"• {organization.DisplayName} " +
                               $"({organization.PrimaryDomain}) — {organization.Role}",
                        Foreground = Brush.Parse("#475467")
                    });
                }
            }
        }
        var recoveryAvailabilityPanel = new StackPanel { Spacing = 8, IsVisible = _setupSignedIn };
        // A pending emergency recovery replaces the recovery entry point with a status card. Only
        // one of the two branches is added to the panel.
        if (_pendingEmergencyRecovery is not null)
        {
            // ActivatesUtc is converted to local time and shown in the general "g" format, such as
            // a short date followed by a short time.
            var eligibleAt = _pendingEmergencyRecovery.ActivatesUtc.ToLocalTime();
            recoveryAvailabilityPanel.Children.Add(new Border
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
                        new TextBlock
                        {
                            Text = "Emergency recovery pending",
                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                            FontSize = 17
                        },
                        new TextBlock
                        {
                            Text = "No organization access has been granted. The recovery request becomes eligible at " +
                                   $"{eligibleAt:g}. " +
                                   "An existing active Owner or Administrator can cancel it by signing in before completion.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Brush.Parse("#694100")
                        }
                    }
                }
            });
            // The label switches to "Complete emergency recovery" only when the pending request
            // reports CanComplete. Otherwise the same button offers a status check.
            var completeRecoveryButton = new Button
            {
                Content = _pendingEmergencyRecovery.CanComplete ? "Complete emergency recovery" : "Check recovery status",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 8)
            };
            // Completion re-reads the pending request and completes it through the WAT cloud.
            completeRecoveryButton.Click += async (_, _) => await CompleteRecoveryAsync(completeRecoveryButton);
            recoveryAvailabilityPanel.Children.Add(completeRecoveryButton);
        }
        else
        {
        // With no pending recovery, this builds a collapsed explanation plus the "Open Recovery"
        // action.
        var recoveryDetailsPanel = new StackPanel
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new TextBlock
                {
                    Text = "Glass-break recovery is intended for loss of normal administrative access. If you are already an active Owner of the organization, you do not need recovery; continue setup normally. Use recovery only when normal Owner access cannot be used.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#7F1D1D")
                },
                new TextBlock
                {
                    Text = "A recovery code may restore access according to the organization's recovery policy. Emergency domain recovery has a 24-hour safety delay and can be cancelled by an existing active Owner or Administrator.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#991B1B")
                }
            }
        };
        var expandRecoveryButton = new Button
        {
            Content = "Show details",
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            Foreground = Brush.Parse("#991B1B"),
            Padding = new Thickness(0, 4)
        };
        // Toggles the details and the button label in place, without a re-render. Any later render
        // starts collapsed again.
        expandRecoveryButton.Click += (_, _) =>
        {
            recoveryDetailsPanel.IsVisible = !recoveryDetailsPanel.IsVisible;
            expandRecoveryButton.Content = recoveryDetailsPanel.IsVisible ? "Hide details" : "Show details";
        };
        var recoveryButton = new Button
        {
            Content = "Open Recovery",
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#B91C1C"),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 8)
        };
        // Recovery is opened from this button only. Its outcome is expected to come back through
        // _recoveryStatusText, which each render shows below the cards.
        recoveryButton.Click += async (_, _) => await OpenSetupRecoveryAsync();
        recoveryAvailabilityPanel.Children.Add(new Border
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
                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        Foreground = Brush.Parse("#7F1D1D")
                    },
                    recoveryDetailsPanel,
                    CreateRecoveryActionRow(expandRecoveryButton, recoveryButton)
                }
            }
        });
        }
        // The status line is appended after whichever recovery card was built, and only when it
        // has visible text.
        if (!string.IsNullOrWhiteSpace(_recoveryStatusText))
        {
            recoveryAvailabilityPanel.Children.Add(new TextBlock
            {
                Text = _recoveryStatusText,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse("#475467")
            });
        }

        // With a null session, `?.Count > 0` compares null with 0 and yields false, so a
        // signed-out or session-less window gets the new-organization wording. A session with at
        // least one organization gets the configure wording.
        var configureButton = CreateSetupModeButton(
            _setupCloudSession?.Organizations.Count > 0
                ? "Configure organizations on this computer"
                : "Set up a new organization",
            _setupCloudSession?.Organizations.Count > 0
                ? "Configure local Google API or GAM access for an organization already assigned to this account, or add another organization."
                : "Create local connector configuration and register a new Workspace Admin Tools organization.",
            SetupMode.NewInstallation);
        var importButton = CreateSetupModeButton(
            "Restore from deployment package",
            "Import an encrypted Workspace Admin Tools deployment package and reconcile its organizations with your signed-in cloud access.",
            SetupMode.ImportDeployment);
        // Unlike the setup mode buttons, the Demo button is shown whether or not the user is
        // signed in.
        var demoButton = new Button
        {
            Content = "Launch Demo  →",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 9)
        };
        Avalonia.Controls.ToolTip.SetTip(demoButton, "Open the standalone Workspace Admin Tools Demo without connecting to a real organization.");
        // Demo launch starts the standalone Demo beside the program, as the welcome launcher does.
        demoButton.Click += async (_, _) =>
        {
            // The handler is async void, so a launcher failure is caught here and shown in
            // StatusText instead of escaping the event.
            try
            {
                await WorkspaceAdminTools.Services.Demo.IndependentDemoLauncher.LaunchAsync();
            }
            catch (Exception exception)
            {
                StatusText.Text = exception.Message;
            }
        };
        signInButton.Click += async (_, _) =>
        {
            // A click while an earlier attempt runs cancels and disposes that attempt's source
            // first. The earlier attempt's finally block then finds the field replaced and leaves
            // it alone.
            _setupSignInCancellation?.Cancel();
            _setupSignInCancellation?.Dispose();
            _setupSignInCancellation = new CancellationTokenSource();
            _setupSignInInProgress = true;
            // Re-rendered so the new step shows the "Cancel sign in" link while the attempt runs.
            RenderCurrentStep();
            // A local copy of the source, so this attempt keeps its own token and can compare it
            // with the field in finally after a newer click replaces that field.
            var cancellation = _setupSignInCancellation;
            // The delay shares the sign-in token, so "Cancel sign in" ends the wait early and the
            // sign-in ends with the cancellation shown by the catch below.
            var waitTask = Task.Delay(TimeSpan.FromSeconds(45), cancellation.Token);
            var signIn = _setupIdentity.SignInAsync(cancellation.Token);
            try
            {
                // Whichever task finishes first decides the result. If sign-in has not returned
                // after 45 seconds, the delay wins, the shared token is cancelled and the handler
                // returns. The finally block still runs on that return.
                var completed = await Task.WhenAny(waitTask, signIn);
                if (completed == waitTask)
                {
                    cancellation.Cancel();
                    identityText.Text = "Waiting for Google is taking longer than expected. Finish consent in your browser, or try again.";
                    return;
                }
                // Sign-in gives the Google user; the audit check confirms it and the WAT cloud
                // session lists the organizations, as in StartOrganizationSearchAsync.
                var user = await signIn;
                // The user returned by audit validation replaces the one from sign-in, and its
                // trimmed email is what the window shows and stores.
                user = await _setupIdentity.ValidateWithAuditApiAsync(ApplicationEndpoints.AuditApiBaseUri.ToString(), cancellation.Token);
                var client = new WorkspaceAuditApiClient(_setupIdentity);
                // Signed-in state and the session are stored only after sign-in, validation and
                // the session fetch all succeed. A throw at any of these leaves the signed-in
                // fields unset.
                var session = await client.GetSessionAsync();
                _setupSignedIn = true;
                _setupSignedInEmail = user.Email?.Trim() ?? string.Empty;
                _setupIdentityStatus = "Signed in as " + _setupSignedInEmail;
                identityText.Text = _setupIdentityStatus;
                _setupCloudSession = session;
                // Runs after _setupCloudSession is assigned, so the context is configured from the
                // newly fetched session.
                ConfigureSetupOrganizationContext();

                discoveredOrganizationsPanel.Children.Clear();
                discoveredOrganizationsPanel.IsVisible = true;
                if (session.Organizations.Count == 0)
                {
                    // Pending recovery is looked up only for an account with no organizations. The
                    // other branch clears it, so a stale recovery card cannot remain beside a real
                    // organization list.
                    _pendingEmergencyRecovery =
                        await client.GetPendingEmergencyRecoveryAsync();
                    discoveredOrganizationsPanel.Children.Add(new TextBlock
                    {
                        Text = "No existing Workspace Admin Tools organizations are assigned to this Google account. You can set up a new organization or restore a deployment package.",
                        Foreground = Brush.Parse("#667085"),
                        TextWrapping = TextWrapping.Wrap
                    });
                }
                else
                {
                    _pendingEmergencyRecovery = null;
                    discoveredOrganizationsPanel.Children.Add(new TextBlock
                    {
                        Text = "Organizations available to this account:",
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    });
                    foreach (var organization in session.Organizations)
                    {
                        discoveredOrganizationsPanel.Children.Add(new TextBlock
                        {
                            Text = $"• {organization.DisplayName} " +
                                   $"({organization.PrimaryDomain}) — {organization.Role}",
                            Foreground = Brush.Parse("#475467")
                        });
                    }
                }
                RenderCurrentStep();
            }
            catch (TimeoutException)
            {
                identityText.Text = "Google sign-in timed out. Finish consent in your browser, or try signing in again.";
            }
            catch (Exception ex)
            {
                // Sign-in reports a failure by throwing (offline, refused or cancelled); the step
                // shows it and stays signed out.
                _setupSignedIn = false;
                // Any other failure, including the cancellation raised when the link or the
                // 45-second wait cancels the token, marks the window signed out and stores the
                // failure message for later renders.
                _setupIdentityStatus = "Google sign-in failed: " + ex.Message;
                identityText.Text = _setupIdentityStatus;
            }
            finally
            {
                _setupSignInInProgress = false;
                // Only the attempt that still owns the field disposes its source and re-renders,
                // so a superseded attempt neither disposes a newer source nor overwrites the newer
                // attempt's display.
                if (ReferenceEquals(_setupSignInCancellation, cancellation))
                {
                    cancellation.Dispose();
                    _setupSignInCancellation = null;
                    RenderCurrentStep();
                }
            }
        };
        // Both setup mode choices stay hidden and disabled until sign-in succeeds.
        configureButton.IsEnabled = _setupSignedIn;
        configureButton.IsVisible = _setupSignedIn;
        importButton.IsEnabled = _setupSignedIn;
        importButton.IsVisible = _setupSignedIn;
        var selectionDescription = new TextBlock
        {
            Foreground = Brush.Parse("#475467"),
            TextWrapping = TextWrapping.Wrap
        };

        // _selectedSetupMode is a field, so after a re-render this local function shows the choice
        // made in an earlier render.
        void UpdateSelectionDescription()
        {
            selectionDescription.Text = _selectedSetupMode switch
            {
                SetupMode.NewInstallation => "This computer will be configured to access an organization.",
                SetupMode.ImportDeployment => "An encrypted deployment package will be imported. Sign in with the Google account assigned to the restored organization to receive credentials.",
                _ => string.Empty
            };
        }

        // Only signals the current token. The running attempt's catch and finally then reset the
        // step.
        cancelSignInButton.Click += (_, _) => _setupSignInCancellation?.Cancel();
        configureButton.Click += (_, _) =>
        {
            _selectedSetupMode = SetupMode.NewInstallation;
            UpdateSelectionDescription();
        };
        importButton.Click += (_, _) =>
        {
            _selectedSetupMode = SetupMode.ImportDeployment;
            UpdateSelectionDescription();
        };
        // Called once at build time so the description matches a mode selected before this render.
        UpdateSelectionDescription();

        // Sections stack in this order: sign-in, status, discovered organizations, setup mode
        // choices, recovery, then the Demo button on the right.
        return CreateStepPanel(
            "Welcome to Workspace Admin Tools",
            "Sign in first so Workspace Admin Tools can discover which organizations this Google account is already authorized to manage.",
            signInButton,
            signInStatusPanel,
            discoveredOrganizationsPanel,
            new Border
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
                    Children = { configureButton, importButton, selectionDescription }
                }
            },
            recoveryAvailabilityPanel,
            new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { demoButton } });
    }

    private Control CreateTermsStep()
    {
        // A snapshot of the enabled organizations at render time. Organizations added after this
        // render appear only on the next one.
        var organizations = _organizationContext.Current.EnabledOrganizations.ToArray();
        // Shows title and version once _currentTerms is loaded, and placeholder text before that.
        var title = new TextBlock
        {
            Text = _currentTerms is null ? "Loading current Terms and Conditions..." : _currentTerms.Title + " · Version " + _currentTerms.Version,
            FontWeight = FontWeight.SemiBold,
            FontSize = 18,
            Foreground = Brush.Parse("#172033"),
            TextWrapping = TextWrapping.Wrap
        };
        var body = new TextBlock
        {
            Text = _currentTerms?.Body ?? "WAT is loading the current terms from the cloud service.",
            Foreground = Brush.Parse("#475467"),
            TextWrapping = TextWrapping.Wrap
        };
        var termsPanel = new Border
        {
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#DDE2E8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new StackPanel { Spacing = 10, Children = { title, body } }
        };
        var organizationsPanel = new StackPanel { Spacing = 10 };
        foreach (var organization in organizations)
        {
            organizationsPanel.Children.Add(CreateTermsOrganizationCard(organization));
        }
        // With no enabled organizations, guidance replaces the empty list of organization cards.
        if (organizations.Length == 0)
        {
            organizationsPanel.Children.Add(new TextBlock
            {
                Text = "Configure an organization before accepting Terms and Conditions.",
                Foreground = Brush.Parse("#667085"),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Not awaited, so the step returns at once. The load fills the title, body and
        // organizations panel of this render when it completes.
        LoadTermsStepAsync(title, body, organizationsPanel);

        return CreateStepPanel(
            "Terms and Conditions",
            "An organization Owner must acknowledge the current WAT Terms and Conditions before setup can continue. Updated terms are pushed by version and require a fresh Owner acknowledgement.",
            termsPanel,
            organizationsPanel);
    }

    private Control CreateDemoTermsStep()
    {
        // The terms are fetched again every time this step is rendered. The fetch is not waited
        // on, so the step appears at once with placeholder text that is filled when it returns.
        var title = new TextBlock { Text = "Loading current Terms and Conditions...", FontSize = 18, FontWeight = FontWeight.SemiBold };
        var body = new TextBlock { Text = "WAT is loading the current terms from the cloud service.", Foreground = Brush.Parse("#475467"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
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

        // Captures the title and body of the render that started it. The results go to those
        // controls even if the step has since been rebuilt.
        async Task LoadDemoTermsAsync()
        {
            try
            {
                // A new client is created on each load, built on the shared identity service.
                var terms = await new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_setupIdentity).GetCurrentTermsAsync();
                title.Text = terms.Title + " · Version " + terms.Version;
                body.Text = terms.Body;
            }
            catch (Exception exception)
            {
                // A failed load shows the exception message in place of the terms body, and the
                // demo acknowledgement text stays as it is.
                title.Text = "Terms and Conditions could not be loaded.";
                body.Text = exception.Message;
            }
        }
    }

    private void DemoSkipSetupButton_Click(object sender, RoutedEventArgs e)
    {
        // Outside demo isolation this button does nothing.
        if (!WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
            return;

        // The name entered on the branding step is passed on before the demo sign-in is shown from
        // this window.
        WorkspaceAdminTools.Services.Demo.DemoExperienceCoordinator.SetApplicationName(_applicationName);
        WorkspaceAdminTools.Services.Demo.DemoExperienceCoordinator.ShowSignInFromSetup(this);
    }

    private Control CreateBrandingStep()
    {
        var applicationNameTextBox = new TextBox
        {
            Text = _applicationName,
            Watermark = "Example: Contoso"
        };
        // Kept in sync on each edit, so the name survives re-renders and is what the demo skip
        // passes on.
        applicationNameTextBox.TextChanged += (_, _) => _applicationName = applicationNameTextBox.Text ?? string.Empty;

        // A single labelled field. Branding replaces the welcome step only while demo isolation is
        // active.
        return CreateStepPanel(
            "Application branding",
            "Enter the primary organization name used in the application header.",
            CreateField("Primary organization / application name", applicationNameTextBox));
    }
}

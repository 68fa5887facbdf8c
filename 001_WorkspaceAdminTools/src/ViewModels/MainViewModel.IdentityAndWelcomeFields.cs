/*
 * Holds the sign-in and first-run welcome setup state of the main view model as plain fields. The
 * CommunityToolkit source generator turns each [ObservableProperty] field into a public property
 * that raises change notifications, so bound views see each update. No logic runs here: the fields
 * only carry state and starting values for other members of the class to read and set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel
{
    [ObservableProperty]
    private AuthenticatedUser? _authenticatedUser;

    [ObservableProperty]
    private bool _isSigningIn;

    [ObservableProperty]
    private string _googleSignInCountdown = string.Empty;

    [ObservableProperty]
    private string _identityStatus = "Google sign-in is optional. Sign in when you need Google operations.";

    [ObservableProperty]
    private bool _hasMainAccess;

    [ObservableProperty]
    private bool _hasNoOrganizationAccess;

    [ObservableProperty]
    private bool _isWelcomeSetupVisible;

    [ObservableProperty]
    private bool _isWelcomeLocalConnectorSetup;

    [ObservableProperty]
    private bool _isCreatingWelcomeOrganization;

    [ObservableProperty]
    private string _welcomeOrganizationName = string.Empty;

    [ObservableProperty]
    private string _welcomeOrganizationDomain = string.Empty;

    /// <summary>
    /// Starts at 0, the default for int.
    /// </summary>
    [ObservableProperty]
    private int _welcomeSetupStep;

    /// <summary>
    /// The connector type starts as the Google Admin SDK option from ConnectorSetupTypeOptions.
    /// </summary>
    [ObservableProperty]
    private string _welcomeConnectorType = ConnectorSetupTypeOptions.GoogleAdminSdk;

    [ObservableProperty]
    private string _welcomeGamExecutablePath = string.Empty;

    [ObservableProperty]
    private string _welcomeGamConfigurationDirectory = string.Empty;

    /// <summary>
    /// The section starts as "Default", while the GAM path and directory start empty.
    /// </summary>
    [ObservableProperty]
    private string _welcomeGamSection = "Default";

    [ObservableProperty]
    private bool _isDetectingWelcomeGam;

    [ObservableProperty]
    private string _welcomeGamDetectionStatus = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountPath = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleAdministratorEmail = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountProjectId = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountEmail = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountClientId = string.Empty;

    /// <summary>
    /// Starts false, just as the project id, email and client id fields above start empty.
    /// </summary>
    [ObservableProperty]
    private bool _hasWelcomeGoogleServiceAccountMetadata;

    /// <summary>
    /// Starts false, and the five per-API service account paths below all start empty.
    /// </summary>
    [ObservableProperty]
    private bool _welcomeGoogleApiOverridesEnabled;

    [ObservableProperty]
    private string _welcomeGoogleDirectoryServiceAccountPath = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleGmailServiceAccountPath = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleCalendarServiceAccountPath = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleDriveServiceAccountPath = string.Empty;

    [ObservableProperty]
    private string _welcomeGoogleReportsServiceAccountPath = string.Empty;

    /// <summary>
    /// Starts false, like IsSigningIn and IsDetectingWelcomeGam.
    /// </summary>
    [ObservableProperty]
    private bool _isValidatingWelcomeConnector;
}

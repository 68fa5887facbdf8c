/*
 * Holds the main window's shell state as observable properties: sidebar section expansion, the
 * startup and content-processing overlays, license gates, sign-in, welcome setup, organization
 * selection and demo mode. CommunityToolkit's ObservableProperty generates a public property for
 * each underscored field that raises PropertyChanged when its value changes. The page view models
 * and the audit service are kept in readonly fields. BeginContentProcessing and
 * EndContentProcessing are meant as a pair: the first turns on the non-blocking processing overlay
 * with a message, and the second clears every processing and progress value back to its idle
 * default.
 */
using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The sidebar section flags all start collapsed because bool fields default to false.
        /// </summary>
        [ObservableProperty]
        private bool _isHomeNavigationExpanded;

        [ObservableProperty]
        private bool _isAdministrationNavigationExpanded;

        [ObservableProperty]
        private bool _isAccountsNavigationExpanded;

        /// <summary>
        /// Starts true, so the startup-initializing state is shown from construction until
        /// something sets it to false.
        /// </summary>
        [ObservableProperty]
        private bool _isStartupInitializing = true;

        [ObservableProperty]
        private bool _isContentProcessing;

        /// <summary>
        /// The blocking and non-blocking flags describe the mode of the current processing state.
        /// BeginContentProcessing sets them as a pair, with exactly one of them true, and
        /// EndContentProcessing clears both.
        /// </summary>
        [ObservableProperty]
        private bool _isContentProcessingBlocking;

        [ObservableProperty]
        private bool _isContentProcessingNonBlocking;

        [ObservableProperty]
        private bool _hasProcessingProgress;

        /// <summary>
        /// Holds a percentage value. EndContentProcessing resets it to 0 together with
        /// HasProcessingProgress.
        /// </summary>
        [ObservableProperty]
        private double _processingProgressPercentage;

        /// <summary>
        /// Being readonly, these references can only be assigned at construction or in an
        /// initializer, so they stay the same for the lifetime of this view model.
        /// </summary>
        private readonly DirectorySyncSettingsViewModel _directorySyncSettings;
        private readonly GmailDelegationViewModel _gmailDelegation;
        private readonly GmailVacationViewModel _gmailVacation;
        private readonly BulkOperationsViewModel _bulkOperations;
        private readonly AdministrativeCloudAuditService _administrativeCloudAudit;
        private readonly HistoryViewModel _history;
        private readonly OrganizationMembersViewModel _organizationMembers;
        private readonly SensitiveUsersViewModel _sensitiveUsers;
        private readonly OrganizationsViewModel _organizations;
        private readonly LicenseManagementViewModel _licenseManagement;
        private readonly OverSeatLicenseViewModel _overSeatLicense;
        /// <summary>
        /// Nullable because no cancellation source exists until one is created for a welcome
        /// validation run.
        /// </summary>
        private CancellationTokenSource? _welcomeValidationCancellation;

        [ObservableProperty]
        private OrganizationSelectorItem? _selectedOrganizationChoice;

        [ObservableProperty]
        private OrganizationProfile? _selectedOrganization;

        /// <summary>
        /// Changing either license gate flag also raises PropertyChanged for SidebarWidth and
        /// IsLicenseGateVisible, so bindings to those derived values refresh as well.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SidebarWidth))]
        [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
        private bool _isExpiredLicenseGateVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SidebarWidth))]
        [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
        private bool _isOverSeatLicenseGateVisible;

        [ObservableProperty]
        private AuthenticatedUser? _authenticatedUser;

        [ObservableProperty]
        private bool _isSigningIn;

        /// <summary>
        /// Null means no sign-in expiry time is currently held.
        /// </summary>
        private DateTimeOffset? _googleSignInExpiresAtUtc;
        private CancellationTokenSource? _googleSignInCountdownCancellation;
        private CancellationTokenSource? _googleSignInCancellation;
        private bool _permissionsRefreshLoopStarted;
        private bool _auditCommentNotificationLoopStarted;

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
        private bool _isDetectingWelcomeGam;

        [ObservableProperty]
        private bool _hasWelcomeGoogleServiceAccountMetadata;

        [ObservableProperty]
        private bool _welcomeGoogleApiOverridesEnabled;

        [ObservableProperty]
        private bool _isValidatingWelcomeConnector;

        [ObservableProperty]
        private bool _welcomeConnectorValidationPassed;

        [ObservableProperty]
        private bool _welcomeCloudOrganizationCreated;

        [ObservableProperty]
        private bool _welcomeOwnerConfigured;

        [ObservableProperty]
        private bool _welcomeAuditStorageProvisioned;

        [ObservableProperty]
        private bool _welcomeLocalConfigurationSaved;

        [ObservableProperty]
        private bool _welcomeCloudSetupCompleted;
        private CloudSession? _cloudSession;
        private bool _isApplyingOrganizationContext;

        [ObservableProperty]
        private bool _isDemoMode;

        [ObservableProperty]
        private DemoPersona? _selectedDemoPersona;

        [ObservableProperty]
        private bool _isDemoLicensingUnlocked;
        private bool _isApplyingDemoIdentity;

        [ObservableProperty]
        private bool _isDirectorySyncNavigationExpanded;

        [ObservableProperty]
        private bool _isGoogleWorkspaceNavigationExpanded;

        [ObservableProperty]
        private bool _isGmailNavigationExpanded;

        [ObservableProperty]
        private bool _isGroupsNavigationExpanded;

        [ObservableProperty]
        private bool _isCalendarNavigationExpanded;

        [ObservableProperty]
        private bool _isDriveNavigationExpanded;

        [ObservableProperty]
        private bool _isOrganizationsNavigationExpanded;

        [ObservableProperty]
        private bool _isLicensingNavigationExpanded;

        private ViewModelBase? _busyTrackedPage;

        /// <summary>
        /// A null, empty or whitespace-only message falls back to "Working..."; any other message
        /// is trimmed, so "  Saving users  " is shown as "Saving users". IsContentProcessing is set
        /// last, which means the mode flags already read non-blocking when its change notification
        /// fires.
        /// </summary>
        public void BeginContentProcessing(string message)
        {
            ProcessingMessage = string.IsNullOrWhiteSpace(message) ? "Working..." : message.Trim();
            IsContentProcessingBlocking = false;
            IsContentProcessingNonBlocking = true;
            IsContentProcessing = true;
        }

        /// <summary>
        /// IsContentProcessing is cleared first, and the rest of the state is then reset to its
        /// defaults. The message goes back to the same "Working..." text that
        /// BeginContentProcessing uses as its fallback. The progress flag, percentage and text
        /// fields are emptied so the next processing run does not show stale progress.
        /// </summary>
        public void EndContentProcessing()
        {
            IsContentProcessing = false;
            IsContentProcessingBlocking = false;
            IsContentProcessingNonBlocking = false;
            ProcessingMessage = "Working...";
            HasProcessingProgress = false;
            ProcessingProgressPercentage = 0d;
            ProcessingProgressEmail = string.Empty;
            ProcessingProgressCount = string.Empty;
            ProcessingProgressPercentText = string.Empty;
        }
    }
}

/*
 * Declares the bindable state for the notification and license areas of the organizations page,
 * plus the selector for which section is shown. Each field is a CommunityToolkit observable
 * property, so the generator emits a PascalCase property that raises change notifications only
 * when the new value differs. Code should assign through those generated properties, because
 * writing a field directly notifies no binding.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Preferences;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Interop;
using WorkspaceAdminTools.Services.UI;
using WorkspaceAdminTools.Services.Workspace;
using Google.Apis.Admin.Directory.directory_v1.Data;
using WorkspaceAdminTools.Dialogs;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Workspace.Snapshots;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Contains the state and commands used by the organizations page.
/// </summary>
public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _notificationUseExistingGroup;

    /// <summary>
    /// String fields like this start as null, not empty, until something assigns them, so bound
    /// views first see null.
    /// </summary>
    [ObservableProperty]
    private string _selectedNotificationBackingGroup;

    [ObservableProperty]
    private string _notificationProvisioningStatus;

    /// <summary>
    /// Setting this flag only raises a notification; it does not itself disable any command.
    /// </summary>
    [ObservableProperty]
    private bool _isNotificationProvisioningBusy;

    [ObservableProperty]
    private string _notificationAddressType;

    [ObservableProperty]
    private string _notificationGoogleStatus;

    /// <summary>
    /// This flag and NotificationGoogleStatus are separate fields, and nothing here keeps them
    /// consistent with each other.
    /// </summary>
    [ObservableProperty]
    private bool _notificationGoogleVerified;

    [ObservableProperty]
    private string _notificationBackingGroup;

    [ObservableProperty]
    private bool _notificationEmailsEnabled;

    [ObservableProperty]
    private string _notificationAddress;

    [ObservableProperty]
    private string _notificationSecurityRecipient;

    [ObservableProperty]
    private string _notificationSendingUser;

    [ObservableProperty]
    private string _notificationSendAsAddress;

    [ObservableProperty]
    private string _notificationSendAsStatus;

    [ObservableProperty]
    private string _notificationDeliveryStatus;

    [ObservableProperty]
    private string _notificationTestRecipient;

    [ObservableProperty]
    private string _notificationLastTestResult;

    [ObservableProperty]
    private string _notificationLastTested;

    [ObservableProperty]
    private string _notificationManagementStatus;

    [ObservableProperty]
    private bool _isNotificationManagementBusy;

    [ObservableProperty]
    private bool _isNotificationDeliveryAvailable;

    [ObservableProperty]
    private bool _isNotificationDeliveryVisible;

    /// <summary>
    /// Changing the section raises notifications for every dependent flag, title and subtitle
    /// listed here, so computed properties re-evaluate in bound views; a new section-dependent
    /// property needs its own attribute line.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOrganizationSection))]
    [NotifyPropertyChangedFor(nameof(IsConnectionTestSection))]
    [NotifyPropertyChangedFor(nameof(IsOrganizationalUnitsSection))]
    [NotifyPropertyChangedFor(nameof(IsAccountActionCenterSection))]
    [NotifyPropertyChangedFor(nameof(IsGenericIdsSection))]
    [NotifyPropertyChangedFor(nameof(CanShowSensitiveUsersButton))]
    [NotifyPropertyChangedFor(nameof(IsFreelancersSection))]
    [NotifyPropertyChangedFor(nameof(CanShowSensitiveUsersButton))]
    [NotifyPropertyChangedFor(nameof(IsNotificationsSection))]
    [NotifyPropertyChangedFor(nameof(IsLicenseSection))]
    [NotifyPropertyChangedFor(nameof(SectionTitle))]
    [NotifyPropertyChangedFor(nameof(SectionSubtitle))]
    private string _currentSection;

    /// <summary>
    /// Replacing the entitlement notifies, but changing members of the same object does not raise a
    /// change through this property.
    /// </summary>
    [ObservableProperty]
    private CloudOrganizationEntitlement _selectedLicenseEntitlement;

    [ObservableProperty]
    private bool _isLicenseSectionBusy;

    /// <summary>
    /// Paired with GovernanceLoadingText, which supplies the message shown while this flag is set.
    /// </summary>
    [ObservableProperty]
    private bool _isGovernanceSectionLoading;

    [ObservableProperty]
    private string _governanceLoadingText;

    [ObservableProperty]
    private string _licenseSectionStatus;

    [ObservableProperty]
    private string _licenseInquiryEmail;
}

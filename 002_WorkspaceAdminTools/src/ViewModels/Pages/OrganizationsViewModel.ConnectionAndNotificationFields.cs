/*
 * Holds the bindable state of the organizations page as private fields marked
 * [ObservableProperty], from which the CommunityToolkit source generator emits public properties
 * that raise change notifications. The fields fall into three groups: the results of a cloud
 * connection test, the editing form for an organizational unit, and the provisioning of a
 * notification address. No methods are declared here, so these fields hold values but add no
 * behaviour of their own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Diagnostics;
using WorkspaceAdminTools.Services.Operations;
using WorkspaceAdminTools.Services.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using WorkspaceAdminTools.Models;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Lets operators register Google Cloud connections, test Cloud Identity access, list organizational units, and review Cloud Identity group inventory.
/// </summary>
public sealed partial class OrganizationsViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _defaultSourceName = string.Empty;

    [ObservableProperty]
    private string _defaultDestinationName = string.Empty;

    /// <summary>
    /// The connection, test and delegation status strings start from constants on
    /// CloudConnectionDecision, not from empty text.
    /// </summary>
    [ObservableProperty]
    private string _connectionStatus = CloudConnectionDecision.SelectConnectionStatus;

    [ObservableProperty]
    private string _lastTested = CloudConnectionDecision.NotTestedStatus;

    [ObservableProperty]
    private int _testedUserCount;

    [ObservableProperty]
    private int _testedSharedContactCount;

    /// <summary>
    /// The generated IsTestingConnection property raises PropertyChanged on each change, so bound
    /// controls can follow a test while it runs; IsOuBusy and IsNotificationProvisioningBusy work
    /// the same way.
    /// </summary>
    [ObservableProperty]
    private bool _isTestingConnection;

    [ObservableProperty]
    private string _delegationReviewStatus = CloudConnectionDecision.DelegationReviewPendingStatus;
    [ObservableProperty]
    private CloudOrganizationalUnitGovernance? _selectedOrganizationalUnit;

    [ObservableProperty]
    private string _ouPath = string.Empty;

    [ObservableProperty]
    private string _ouDisplayName = string.Empty;

    [ObservableProperty]
    private string _ouParentManagementGroupId = string.Empty;

    [ObservableProperty]
    private string _ouOwnerEmail = string.Empty;

    /// <summary>
    /// The administrator, member and group email fields are each held as one string, not a list.
    /// </summary>
    [ObservableProperty]
    private string _ouAdministratorEmails = string.Empty;

    [ObservableProperty]
    private string _ouMemberEmails = string.Empty;

    [ObservableProperty]
    private string _ouGoogleGroupEmails = string.Empty;

    [ObservableProperty]
    private string _ouDirectOnlyGoogleGroupEmails = string.Empty;

    /// <summary>
    /// Starts true, so a fresh organizational unit form has sync to core enabled until the operator
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private bool _ouSyncToCore = true;

    [ObservableProperty]
    private string _ouStatus = string.Empty;

    [ObservableProperty]
    private bool _isOuBusy;

    [ObservableProperty]
    private string _notificationAddressToProvision = string.Empty;

    [ObservableProperty]
    private string _notificationSecurityRecipientEdit = string.Empty;

    [ObservableProperty]
    private bool _notificationUseExistingGroup;

    [ObservableProperty]
    private string _selectedNotificationBackingGroup = string.Empty;
    [ObservableProperty]
    private string _notificationProvisioningStatus = string.Empty;

    [ObservableProperty]
    private bool _isNotificationProvisioningBusy;

    /// <summary>
    /// Starts as the literal "Group", unlike the other notification strings, which start empty.
    /// </summary>
    [ObservableProperty]
    private string _notificationAddressType = "Group";

    [ObservableProperty]
    private string _notificationGoogleStatus = string.Empty;

    [ObservableProperty]
    private bool _notificationGoogleVerified;

    [ObservableProperty]
    private string _notificationBackingGroup = string.Empty;

    /// <summary>
    /// Notification emails start enabled.
    /// </summary>
    [ObservableProperty]
    private bool _notificationEmailsEnabled = true;

    [ObservableProperty]
    private string _notificationAddress = string.Empty;

    [ObservableProperty]
    private string _notificationSecurityRecipient = string.Empty;
}

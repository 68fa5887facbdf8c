/*
 * Holds the bindable state of the organizations page as partial properties that the
 * CommunityToolkit.Mvvm source generator implements with change notification, so bound Avalonia
 * views update whenever a value is assigned. The properties form groups for account governance
 * recipients, the selected organization with its default source and destination flags,
 * connection-test results, and organizational unit governance. None of them carries logic of its
 * own.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Dialogs;
using WorkspaceAdminTools.ViewModels.Dialogs.InputForm;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Hosts workspace-level source and destination settings, including the
/// connection test, and an in-page Account Governance workspace for
/// freelancer and PMO recipient settings.
/// </summary>
public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// The generator emits the storage and the partial OnFreelancerPurposeChanging and
    /// OnFreelancerPurposeChanged hooks, which the class can implement to react to edits.
    /// </summary>
    [ObservableProperty]
    public partial string FreelancerPurpose { get; set; }

    [ObservableProperty]
    public partial string FreelancerStatus { get; set; }

    [ObservableProperty]
    public partial string FreelancerNotes { get; set; }

    [ObservableProperty]
    public partial string PmoEmails { get; set; }

    [ObservableProperty]
    public partial string FreelancerPageStatus { get; set; }

    /// <summary>
    /// Account governance, the connection test and the organizational unit section each have their
    /// own busy flag, separate from IsBusy, so each area can show progress on its own.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAccountGovernanceBusy { get; set; }

    /// <summary>
    /// Nullable, so null can stand for no organization being selected.
    /// </summary>
    [ObservableProperty]
    public partial OrganizationProfile? SelectedOrganization { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; }

    /// <summary>
    /// The enabled and disabled counts are plain integers that raise change notifications like the
    /// other properties.
    /// </summary>
    [ObservableProperty]
    public partial int EnabledOrganizationCount { get; set; }

    [ObservableProperty]
    public partial int DisabledOrganizationCount { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedDefaultSource { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedDefaultDestination { get; set; }

    [ObservableProperty]
    public partial string DefaultSourceName { get; set; }

    [ObservableProperty]
    public partial string DefaultDestinationName { get; set; }

    [ObservableProperty]
    public partial string ConnectionStatus { get; set; }

    [ObservableProperty]
    public partial string LastTested { get; set; }

    /// <summary>
    /// TestedUserCount and TestedSharedContactCount sit with ConnectionStatus and LastTested as
    /// results of the connection test.
    /// </summary>
    [ObservableProperty]
    public partial int TestedUserCount { get; set; }

    [ObservableProperty]
    public partial int TestedSharedContactCount { get; set; }

    [ObservableProperty]
    public partial bool IsTestingConnection { get; set; }

    /// <summary>
    /// Nullable, like SelectedOrganization, so no unit may be selected while the Ou fields below
    /// still hold values.
    /// </summary>
    [ObservableProperty]
    public partial CloudOrganizationalUnitGovernance? SelectedOrganizationalUnit { get; set; }

    [ObservableProperty]
    public partial string OuPath { get; set; }

    [ObservableProperty]
    public partial string OuDisplayName { get; set; }

    [ObservableProperty]
    public partial string OuParentManagementGroupId { get; set; }

    [ObservableProperty]
    public partial string OuOwnerEmail { get; set; }

    /// <summary>
    /// The administrator, member and group email lists are each held as one string, not as a
    /// collection.
    /// </summary>
    [ObservableProperty]
    public partial string OuAdministratorEmails { get; set; }

    [ObservableProperty]
    public partial string OuMemberEmails { get; set; }

    [ObservableProperty]
    public partial string OuGoogleGroupEmails { get; set; }

    [ObservableProperty]
    public partial string OuDirectOnlyGoogleGroupEmails { get; set; }

    [ObservableProperty]
    public partial bool OuSyncToCore { get; set; }

    [ObservableProperty]
    public partial string OuStatus { get; set; }

    [ObservableProperty]
    public partial bool IsOuBusy { get; set; }

    [ObservableProperty]
    public partial string NotificationAddressToProvision { get; set; }

    [ObservableProperty]
    public partial string NotificationSecurityRecipientEdit { get; set; }
}

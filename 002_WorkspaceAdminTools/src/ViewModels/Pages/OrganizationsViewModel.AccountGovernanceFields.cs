/*
 * Holds the bindable state for this part of the organizations page: organization counts, default
 * source and destination flags, the Generic ID and freelancer governance editors, PMO recipients,
 * and busy and status indicators. Each field is marked [ObservableProperty], so the
 * CommunityToolkit.Mvvm generator emits a public property named without the underscore and in
 * PascalCase, which raises change notifications; bindings should use those properties, not the
 * fields.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Settings;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.Views.Shells;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public sealed partial class OrganizationsViewModel : ViewModelBase
    {
        /// <summary>
        /// Both counts start at zero until assigned.
        /// </summary>
        [ObservableProperty]
        private int _enabledOrganizationCount;

        [ObservableProperty]
        private int _disabledOrganizationCount;

        [ObservableProperty]
        private bool _isSelectedDefaultSource;

        [ObservableProperty]
        private bool _isSelectedDefaultDestination;
        [ObservableProperty]
        private string _genericIdDisplayName = string.Empty;

        [ObservableProperty]
        private string _genericIdPurpose = string.Empty;

        [ObservableProperty]
        private string _genericIdOwnerEmail = string.Empty;

        [ObservableProperty]
        private string _genericIdManagementGroup = string.Empty;

        /// <summary>
        /// Kept as text, like the other editor fields, so the typed value is stored unparsed; any
        /// numeric conversion happens elsewhere.
        /// </summary>
        [ObservableProperty]
        private string _genericIdValidationFrequencyDays = string.Empty;

        /// <summary>
        /// Null means no shutdown date has been picked.
        /// </summary>
        [ObservableProperty]
        private DateTimeOffset? _genericIdShutdownDate;

        /// <summary>
        /// Starts as "Pending" rather than empty, so a new entry shows a status before the user
        /// chooses one.
        /// </summary>
        [ObservableProperty]
        private string _genericIdStatus = "Pending";

        [ObservableProperty]
        private string _genericIdNotes = string.Empty;

        [ObservableProperty]
        private string _genericIdPageStatus = "Loading Generic ID account governance.";

        [ObservableProperty]
        private CloudFreelancerGovernance? _selectedFreelancer;

        [ObservableProperty]
        private string _freelancerEmail = string.Empty;

        [ObservableProperty]
        private string _freelancerDisplayName = string.Empty;

        [ObservableProperty]
        private string _freelancerPmEmail = string.Empty;

        [ObservableProperty]
        private string _freelancerManagementGroup = string.Empty;

        [ObservableProperty]
        private bool _isGenericIdEditorOpen;

        [ObservableProperty]
        private bool _isFreelancerEditorOpen;

        [ObservableProperty]
        private DateTimeOffset? _freelancerStartDate;

        [ObservableProperty]
        private DateTimeOffset? _freelancerDeactivationDate;

        [ObservableProperty]
        private string _freelancerPurpose = string.Empty;

        /// <summary>
        /// Freelancer entries default to "Active".
        /// </summary>
        [ObservableProperty]
        private string _freelancerStatus = "Active";

        [ObservableProperty]
        private string _freelancerNotes = string.Empty;

        /// <summary>
        /// All PMO recipients sit in one comma-separated string, with three addresses by default.
        /// </summary>
        [ObservableProperty]
        private string _pmoEmails = "pmo.one@company.example, pmo.two@company.example, pmo.three@company.example";

        [ObservableProperty]
        private string _freelancerPageStatus = "Loading freelancer account governance.";

        /// <summary>
        /// Governance, core scope and general work each have their own busy flag, so one can be
        /// busy while the others are not.
        /// </summary>
        [ObservableProperty]
        private bool _isAccountGovernanceBusy;

        [ObservableProperty]
        private string _coreScopeStatus = "Checking directory and report access.";

        [ObservableProperty]
        private bool _isCoreScopeBusy;

        [ObservableProperty]
        private OrganizationProfile? _selectedOrganization;

        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// Has no initializer, so it starts as null, unlike the other strings here, which start
        /// empty or with a message.
        /// </summary>
        [ObservableProperty]
        private string _statusText;
    }
}

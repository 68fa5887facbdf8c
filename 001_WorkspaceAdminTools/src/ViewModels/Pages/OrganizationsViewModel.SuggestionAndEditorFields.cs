/*
 * Declares the organizations page's suggestion and editor state as private fields that the
 * CommunityToolkit source generator turns into public properties raising change notifications, so
 * bound views update whenever one is set. The fields form groups: an open flag for each suggestion
 * list, the selected action-center mention and account action item, and the form values for the
 * generic-ID and freelancer editors, each with a flag for whether that editor is open.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Framework.Commands;
using WorkspaceAdminTools.Framework.Workflow;
using WorkspaceAdminTools.Models.Cloud;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Connectors;
using WorkspaceAdminTools.Services.Dialogs;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.State.Shell;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Organizations workspace for active-cloud organization and tenant metadata governance and operator records.
/// </summary>
public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Starts at FreelancerDisplayNameOptions.ManualEntryOptionLabel rather than null, so a new
    /// page already has a display-name option chosen.
    /// </summary>
    [ObservableProperty]
    private string? selectedFreelancerDisplayNameSuggestion = FreelancerDisplayNameOptions.ManualEntryOptionLabel;

    /// <summary>
    /// Each suggestion list has its own bool property, so opening one list does not close any other
    /// within this code.
    /// </summary>
    [ObservableProperty]
    private bool isGenericIdEmailSuggestionOpen;

    [ObservableProperty]
    private bool isGenericIdDisplayNameSuggestionOpen;

    [ObservableProperty]
    private bool isGenericIdOwnerSuggestionOpen;

    [ObservableProperty]
    private bool isGenericIdManagementGroupSuggestionOpen;

    [ObservableProperty]
    private bool isFreelancerEmailSuggestionOpen;

    [ObservableProperty]
    private bool isFreelancerDisplayNameSuggestionOpen;

    [ObservableProperty]
    private bool isFreelancerPmSuggestionOpen;

    [ObservableProperty]
    private bool isFreelancerManagementGroupSuggestionOpen;

    [ObservableProperty]
    private CloudAuditCommentNotification? selectedActionCenterMention;

    [ObservableProperty]
    private CloudAccountActionItem? selectedAccountActionItem;

    /// <summary>
    /// Null when no generic ID is selected; the editor values below are separate fields rather than
    /// members of this object.
    /// </summary>
    [ObservableProperty]
    private CloudGenericIdGovernance? selectedGenericId;

    [ObservableProperty]
    private string genericIdEmail;

    [ObservableProperty]
    private string genericIdDisplayName;

    [ObservableProperty]
    private string genericIdPurpose;

    [ObservableProperty]
    private string genericIdOwnerEmail;

    [ObservableProperty]
    private string genericIdManagementGroup;

    /// <summary>
    /// Kept as a string, so the bound text holds exactly what was entered, including text that is
    /// not a number.
    /// </summary>
    [ObservableProperty]
    private string genericIdValidationFrequencyDays;

    /// <summary>
    /// Nullable, so a missing shutdown date is null rather than a default date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? genericIdShutdownDate;

    [ObservableProperty]
    private string genericIdStatus;

    [ObservableProperty]
    private string genericIdNotes;

    [ObservableProperty]
    private string genericIdPageStatus;

    [ObservableProperty]
    private CloudFreelancerGovernance? selectedFreelancer;

    [ObservableProperty]
    private string freelancerEmail;

    [ObservableProperty]
    private string freelancerDisplayName;

    [ObservableProperty]
    private string freelancerPmEmail;

    [ObservableProperty]
    private string freelancerManagementGroup;

    /// <summary>
    /// Each editor has its own open flag, so these fields allow both editors to be open at once.
    /// </summary>
    [ObservableProperty]
    private bool isGenericIdEditorOpen;

    [ObservableProperty]
    private bool isFreelancerEditorOpen;

    /// <summary>
    /// Both freelancer dates are nullable, so either one can be left unset.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? freelancerStartDate;

    [ObservableProperty]
    private DateTimeOffset? freelancerDeactivationDate;
}

/*
 * Loads and applies one user's Gmail POP and IMAP settings in the active organization. Entering a
 * user whose text resolves to an email address starts LoadSettings, which copies the service
 * result into five bound properties. ApplySettings checks permission and asks for high-impact
 * confirmation, then sends those same five properties back. Both commands run every await through
 * an organization-view scope and silently end on StaleOrganizationViewException.
 * ResetOrganizationViewState puts the form back to its field defaults.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailProtocolsViewModel : GmailViewModel
{
    private readonly GmailAdvancedSettingsService _service = new();

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail POP / IMAP";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailProtocolsView;
    /// <summary>
    /// These option strings are passed unchanged to the service, so they must include the default
    /// values used in the fields below and in the reset method.
    /// </summary>
    public ObservableCollection<string> PopWindows { get; } = new(new[] { "disabled", "fromNowOn", "allMail" });
    public ObservableCollection<string> PopDispositions { get; } = new(new[] { "leaveInInbox", "archive", "trash", "markRead" });
    public ObservableCollection<string> ExpungeBehaviors { get; } = new(new[] { "archive", "trash", "deleteForever" });
    /// <summary>
    /// These initial values match those restored in ResetOrganizationViewState, so the two places
    /// must be changed together.
    /// </summary>
    [ObservableProperty] private string _popAccessWindow = "disabled";
    [ObservableProperty] private string _popDisposition = "leaveInInbox";
    [ObservableProperty] private bool _imapEnabled;
    [ObservableProperty] private bool _imapAutoExpunge = true;
    [ObservableProperty] private string _imapExpungeBehavior = "archive";
    /// <summary>
    /// A load starts only when the resolved text looks like an email address, so partly typed input
    /// does not trigger a fetch.
    /// </summary>
    protected override void OnUserChanged(string value) { if (LooksLikeEmailAddress(ResolveUserEmail(value))) LoadSettings(); }
    [RelayCommand] private async Task LoadSettings()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        var profile = WorkspaceAdminTools.Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
        // The command returns with no dialog when there is no active organization or the resolved
        // email is empty.
        if (profile is null || ResolveUserEmail().Length == 0) return;
        var settings = await orgScope.Await(_service.GetProtocolsAsync(profile, ResolveUserEmail()));
        // If the load fails, the form keeps its previous values, because the five properties are
        // overwritten only after a successful result.
        if (!settings.Result.Success) { await orgScope.Await(DialogService.ShowAsync("Could not Load POP / IMAP", settings.Result.StandardError)); return; }
        PopAccessWindow = settings.Settings.PopAccessWindow; PopDisposition = settings.Settings.PopDisposition; ImapEnabled = settings.Settings.ImapEnabled; ImapAutoExpunge = settings.Settings.ImapAutoExpunge; ImapExpungeBehavior = settings.Settings.ImapExpungeBehavior;
        }
        catch (StaleOrganizationViewException) { }
    }
    [RelayCommand] private async Task ApplySettings()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
        orgScope.ThrowIfStale();
        // The permission check runs before the profile lookup and the confirmation, so a user
        // without permission never reaches the confirm dialog.
        if (!await orgScope.Await(RequireTaskPermissionAsync(OrganizationPermission.GmailProtocolsChange, "Gmail POP / IMAP"))) return;
        var profile = WorkspaceAdminTools.Services.Organizations.OrganizationContextService.Instance.Current.ActiveOrganization;
        if (profile is null || ResolveUserEmail().Length == 0) return;
        // The confirmation text summarises only the POP window and whether IMAP is on, not the
        // disposition or expunge settings.
        if (!await orgScope.Await(DialogService.ConfirmHighImpactAsync("Apply POP / IMAP Settings?", profile.DisplayName, ResolveUserEmail(), $"Updates Gmail protocol access. POP: {PopAccessWindow}. IMAP: {(ImapEnabled ? "Enabled" : "Disabled")}.", "Apply"))) return;
        // The payload is built from the current bound values, so whatever the form shows is
        // exactly what gets sent.
        var result = await orgScope.Await(_service.ApplyProtocolsAsync(profile, ResolveUserEmail(), new GmailProtocolSettings { PopAccessWindow = PopAccessWindow, PopDisposition = PopDisposition, ImapEnabled = ImapEnabled, ImapAutoExpunge = ImapAutoExpunge, ImapExpungeBehavior = ImapExpungeBehavior }));
        // A successful apply shows nothing, and only a failure opens a dialog with the service's
        // error text.
        if (!result.Success) { await orgScope.Await(DialogService.ShowAsync("POP / IMAP Update Failed", result.StandardError)); return; }
        }
        catch (StaleOrganizationViewException) { }
    }

    // --- Organization workspace reset ----------------
    // Clears the protocol form back to its default values.
    protected override bool UsesOrganizationScope => true;

    protected override void ResetOrganizationViewState()
    {
        // The base reset runs first, and then the protocol fields return to the same defaults
        // their declarations use.
        base.ResetOrganizationViewState();
        PopAccessWindow = "disabled";
        PopDisposition = "leaveInInbox";
        ImapEnabled = false;
        ImapAutoExpunge = true;
        ImapExpungeBehavior = "archive";
    }

    protected override void ResetOrganizationBusyState() => base.ResetOrganizationBusyState();
}

/*
 * View model for a page that lists, adds and removes one user's Gmail Send-As aliases, with two
 * paths for each operation. In demo mode it edits the in-memory lists from
 * DemoWorkspaceFeatureState. Otherwise it calls SendAsService against the active organization.
 * Each live path opens an organization view scope, awaits dialogs and service calls through it,
 * and drops the work silently when StaleOrganizationViewException is thrown. The add and remove
 * commands check the change permission and then hand off to private helpers that confirm the
 * change, call the service, record the technical details and reload the list through ViewAliases.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailSendAsViewModel : GmailViewModel
{
    private readonly SendAsService _service = new();
    [ObservableProperty] private string _aliasEmail = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _sendAsTechnicalDetails = "";
    [ObservableProperty] private bool _isAddingAlias;
    [ObservableProperty] private GmailSendAsAlias? _selectedAlias;

    public ObservableCollection<GmailSendAsAlias> Aliases { get; } = new();
    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail Send-As";
    protected override WorkspaceAdminTools.Services.Authorization.OrganizationPermission UserSuggestionPermission =>
        WorkspaceAdminTools.Services.Authorization.OrganizationPermission.GmailSendAsView;
    /// <summary>
    /// The primary alias can never be removed, which this property keeps in line with the guard in
    /// RemoveSelectedAlias; OnSelectedAliasChanged raises its change notification.
    /// </summary>
    public bool CanRemoveSelectedAlias => SelectedAlias is not null && !SelectedAlias.IsPrimary;

    [RelayCommand]
    private async Task ViewAliases()
    {
        // The demo path never calls the service and shows no dialogs; a blank user email returns
        // without clearing the aliases already shown.
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();

            if (string.IsNullOrWhiteSpace(UserEmail))
            {
                return;
            }

            Aliases.Clear();

            foreach (var a in DemoWorkspaceFeatureState.SendAsFor(
                ResolveUserEmail()))
            {
                Aliases.Add(a);
            }

            SendAsTechnicalDetails =
                "Demo Mode — Send-As loaded from isolated in-memory state.";

            await Task.CompletedTask;
            return;
        }
        // Every await below goes through orgScope, so a scope that becomes stale ends the method
        // through the empty catch, before later lines touch the list or show dialogs.
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null || !IsSupported || string.IsNullOrWhiteSpace(UserEmail))
        {
            await orgScope.Await(DialogService.ShowAsync("Send-As Unavailable", AvailabilityMessage));
            return;
        }

        // The email is captured before the reload because the reloaded items are new objects, and
        // the old selection has to be found again by email.
        var selectedEmail = SelectedAlias?.Email;
        var (items, result) = await orgScope.Await(_service.ListAsync(org, ResolveUserEmail()));
        // The stored error text wins whenever it is non-empty; otherwise the command preview is
        // shown, so this field always reflects the last live call.
        SendAsTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        Aliases.Clear();
        foreach (var item in items) Aliases.Add(item);
        SelectedAlias = string.IsNullOrWhiteSpace(selectedEmail) ? null : Aliases.FirstOrDefault(item => string.Equals(item.Email, selectedEmail, StringComparison.OrdinalIgnoreCase));
        // The list is already replaced with whatever items came back before the failure dialog is
        // shown.
        if (!result.Success) await orgScope.Await(DialogService.ShowAsync("Send-As Failed", result.StandardError));
    }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private void BeginAddAlias()
    {
        AliasEmail = "";
        DisplayName = "";
        SelectedAlias = null;
        IsAddingAlias = true;
    }

    [RelayCommand]
    private void CancelAddAlias()
    {
        AliasEmail = "";
        DisplayName = "";
        IsAddingAlias = false;
    }

    [RelayCommand]
    private async Task AddAlias()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        // A false permission result returns quietly with no extra dialog here; the demo check
        // happens only later, inside AddAsync.
        if (!await orgScope.Await(RequireTaskPermissionAsync(WorkspaceAdminTools.Services.Authorization.OrganizationPermission.GmailSendAsChange, "Gmail Send-As")))
        {
            return;
        }

        await orgScope.Await(AddAsync());
    }
        catch (StaleOrganizationViewException) { }
    }

    [RelayCommand]
    private async Task RemoveSelectedAlias()
    {
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        if (!await orgScope.Await(RequireTaskPermissionAsync(WorkspaceAdminTools.Services.Authorization.OrganizationPermission.GmailSendAsChange, "Gmail Send-As")))
        {
            return;
        }

        // Without this guard, an invocation made while the button state is out of date could try
        // to remove the primary alias or a missing selection.
        if (SelectedAlias is null || SelectedAlias.IsPrimary)
        {
            return;
        }

        await orgScope.Await(RemoveAsync(SelectedAlias.Email));
    }
        catch (StaleOrganizationViewException) { }
    }

    private async Task AddAsync()
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();

            if (string.IsNullOrWhiteSpace(UserEmail) ||
                string.IsNullOrWhiteSpace(AliasEmail))
            {
                return;
            }

            // The write check runs only after the blank-input checks, so empty input returns
            // without reaching it.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();

            var merged = DemoWorkspaceFeatureState.SendAsFor(
                ResolveUserEmail());

            var alias = AliasEmail.Trim();

            // Dropping any entry with the same email first, ignoring case, means that adding an
            // existing alias replaces it in this list rather than creating a duplicate.
            merged.RemoveAll(x =>
                x.Email.Equals(
                    alias,
                    StringComparison.OrdinalIgnoreCase));

            merged.Add(new GmailSendAsAlias(
                alias,
                string.IsNullOrWhiteSpace(DisplayName)
                    ? alias
                    : DisplayName.Trim(),
                "accepted",
                false,
                false));

            IsAddingAlias = false;
            // The demo path calls ViewAliases directly because no organization scope was opened
            // here.
            await ViewAliases();
            return;
        }
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null || !IsSupported)
        {
            await orgScope.Await(DialogService.ShowAsync("Send-As Unavailable", AvailabilityMessage));
            return;
        }

        if (string.IsNullOrWhiteSpace(UserEmail) || string.IsNullOrWhiteSpace(AliasEmail))
        {
            await orgScope.Await(DialogService.ShowAsync("Email Required", "Enter the user and Send-As email addresses."));
            return;
        }

        // Declining the confirmation returns with nothing changed, and the add form stays open.
        var confirmed = await orgScope.Await(DialogService.ConfirmHighImpactAsync(
            "Add Send-As Alias?",
            org.DisplayName,
            ResolveUserEmail(),
            $"Adds {AliasEmail.Trim()} as a Gmail Send-As identity.",
            "Add"));
        if (!confirmed)
        {
            return;
        }

        // An empty display name reaches the service as an empty string, unlike the demo path,
        // which substitutes the alias.
        var result = await orgScope.Await(_service.AddAsync(org, ResolveUserEmail(), AliasEmail.Trim(), DisplayName.Trim()));
        SendAsTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        if (!result.Success)
        {
            await orgScope.Await(DialogService.ShowAsync("Send-As Failed", result.StandardError));
            return;
        }

        // The form closes only on success; after a failure the entered values stay in place so
        // they can be retried.
        IsAddingAlias = false;
        NotificationService.ShowSuccess("Send-As updated", "The alias was added. It may require verification.");
        await orgScope.Await(ViewAliases());
    }
        catch (StaleOrganizationViewException) { }
    }

    private async Task RemoveAsync(string aliasEmail)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            DemoModeRuntime.EnsureOrganizationWriteAllowed();

            // The demo removal also excludes primary entries, which mirrors the live command's
            // guard.
            DemoWorkspaceFeatureState.SendAsFor(ResolveUserEmail())
                .RemoveAll(x =>
                    x.Email.Equals(
                        aliasEmail,
                        StringComparison.OrdinalIgnoreCase) &&
                    !x.IsPrimary);

            SelectedAlias = null;
            await ViewAliases();
            return;
        }
        var orgScope = BeginOrganizationViewOperation();
        try
        {
            orgScope.ThrowIfStale();
        var org = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (org is null || !IsSupported)
        {
            await orgScope.Await(DialogService.ShowAsync("Send-As Unavailable", AvailabilityMessage));
            return;
        }

        // A blank alias or user email returns without a dialog, unlike AddAsync, which prompts for
        // the missing input.
        if (string.IsNullOrWhiteSpace(UserEmail) || string.IsNullOrWhiteSpace(aliasEmail))
        {
            return;
        }

        var confirmed = await orgScope.Await(DialogService.ConfirmHighImpactAsync(
            "Remove Send-As Alias?",
            org.DisplayName,
            ResolveUserEmail(),
            $"Removes {aliasEmail} from the user's Gmail Send-As identities.",
            "Remove"));
        if (!confirmed)
        {
            return;
        }

        var result = await orgScope.Await(_service.RemoveAsync(org, ResolveUserEmail(), aliasEmail));
        SendAsTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
        if (!result.Success)
        {
            await orgScope.Await(DialogService.ShowAsync("Send-As Failed", result.StandardError));
            return;
        }

        // Clearing the selection before the reload means ViewAliases captures no email, so the
        // removed alias is not looked up again.
        SelectedAlias = null;
        NotificationService.ShowSuccess("Send-As updated", "The alias was removed.");
        await orgScope.Await(ViewAliases());
    }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Returning true marks this page as organization-scoped for the base view model.
    /// </summary>
    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Clears the list, the form, the details and the selection together, so nothing from a
    /// previous organization stays visible.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        Aliases?.Clear();
        AliasEmail = "";
        DisplayName = "";
        SendAsTechnicalDetails = "";
        IsAddingAlias = false;
        SelectedAlias = null;
    }

    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
    }

    /// <summary>
    /// CanRemoveSelectedAlias is computed rather than stored, so its change has to be raised by
    /// hand whenever the selection changes.
    /// </summary>
    partial void OnSelectedAliasChanged(GmailSendAsAlias? value)
    {
        OnPropertyChanged(nameof(CanRemoveSelectedAlias));
    }
}

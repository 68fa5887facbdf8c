/*
 * Loads a Gmail user's Send-As identities, shows the signature of the selected identity, and
 * writes or clears that signature through SendAsService, with a local path when DemoIsolationGate
 * is active. A user change clears the editor and starts a 250 ms debounced load. That load fills
 * SendAsAddresses, selects the first address and then fetches its signature. The _loadingIdentity
 * flag mutes the selection-change hook while the list is rebuilt, so the load itself fetches the
 * signature once instead of the hook fetching it too. Each service call writes its error text, or
 * its command preview, into SignatureTechnicalDetails.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailSignatureViewModel : GmailViewModel
{
    /// <summary>
    /// One service instance is shared by the list, read and update calls.
    /// </summary>
    private readonly SendAsService _service = new();

    public ObservableCollection<string> SendAsAddresses { get; } = [];

    [ObservableProperty]
    private string _selectedSendAsAddress = "";

    [ObservableProperty]
    private string _signatureHtml = "";

    [ObservableProperty]
    private string _signatureTechnicalDetails = "";

    /// <summary>
    /// Token source for the pending debounced load, cancelled on every user change so an older wait
    /// never goes on to load.
    /// </summary>
    private CancellationTokenSource? _userChangeCancellation;
    /// <summary>
    /// True while LoadIdentitiesCoreAsync rebuilds the list, so OnSelectedSendAsAddressChanged does
    /// not start a second ViewSignature for the first address.
    /// </summary>
    private bool _loadingIdentity;

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail signatures";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailSignatureView;

    protected override void OnUserChanged(string value)
    {
        // The previous user's identities and signature are cleared before the new value is
        // checked, so they never stay visible under a different user.
        _userChangeCancellation?.Cancel();
        SendAsAddresses.Clear();
        SelectedSendAsAddress = "";
        SignatureHtml = "";
        string target = ResolveUserEmail(value);

        // Input that does not look like an email leaves the editor empty without any dialog, which
        // keeps typing quiet.
        if (!LooksLikeEmailAddress(target))
        {
            return;
        }

        if (!IsSupported)
        {
            // Not awaited because this handler is synchronous; the dialog runs on its own.
            _ = DialogService.ShowAsync("Signatures Unavailable", AvailabilityMessage);
            return;
        }

        _userChangeCancellation = new CancellationTokenSource();
        _ = LoadAfterSelectionAsync(target, _userChangeCancellation.Token);
    }

    private async Task LoadAfterSelectionAsync(string user, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
            if (cancellationToken.IsCancellationRequested ||
                !ResolveUserEmail().Equals(user, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await LoadIdentitiesCoreAsync(showValidation: false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The explicit command shows validation dialogs, while the automatic path passes false so
    /// typing an address does not pop up errors.
    /// </summary>
    [RelayCommand]
    private Task LoadIdentities() => LoadIdentitiesCoreAsync(showValidation: true);

    private async Task LoadIdentitiesCoreAsync(bool showValidation)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (!LooksLikeEmailAddress(ResolveUserEmail())) return;
            // The flag is set in the demo branch too, because assigning SelectedSendAsAddress
            // would otherwise trigger a second signature fetch.
            _loadingIdentity = true;
            try
            {
                SendAsAddresses.Clear();
                foreach (var alias in DemoWorkspaceFeatureState.SendAsFor(ResolveUserEmail())) SendAsAddresses.Add(alias.Email);
                SelectedSendAsAddress = SendAsAddresses.FirstOrDefault() ?? "";
                SignatureTechnicalDetails = "Demo Mode — identities loaded locally.";
            }
            finally { _loadingIdentity = false; }
            if (SelectedSendAsAddress.Length > 0) await ViewSignature();
            return;
        }

        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (organization is null || !IsSupported || !LooksLikeEmailAddress(ResolveUserEmail()))
        {
            if (showValidation)
            {
                await DialogService.ShowAsync("Signature Unavailable", AvailabilityMessage);
            }
            return;
        }

        _loadingIdentity = true;
        try
        {
            string user = ResolveUserEmail();
            var (identities, result) = await _service.ListAsync(organization, user);
            // The user can change during the awaited list call, and in that case results for the
            // older user are dropped instead of being shown for the new one.
            if (!ResolveUserEmail().Equals(user, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            SendAsAddresses.Clear();
            foreach (var identity in identities)
            {
                SendAsAddresses.Add(identity.Email);
            }

            // Error text takes priority over the command preview, so a failure stays visible in
            // the details pane.
            SignatureTechnicalDetails = result.StandardError.Length > 0
                ? result.StandardError
                : result.CommandPreview;
            // On failure the method returns before selecting an address or fetching any signature.
            if (!result.Success)
            {
                await DialogService.ShowAsync("Could not Load Identities", result.StandardError);
                return;
            }

            SelectedSendAsAddress = SendAsAddresses.FirstOrDefault() ?? "";
        }
        finally
        {
            // Reset in finally so that an exception from ListAsync cannot leave the selection hook
            // muted.
            _loadingIdentity = false;
        }

        // Runs after the flag is cleared and outside the try, so the first address's signature is
        // fetched exactly once.
        if (!string.IsNullOrWhiteSpace(SelectedSendAsAddress))
        {
            await ViewSignature();
        }
    }

    /// <summary>
    /// Called as a command, after a load and from the selection hook; without an organization or a
    /// selected address it asks the user to load an identity first.
    /// </summary>
    [RelayCommand]
    private async Task ViewSignature()
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (string.IsNullOrWhiteSpace(SelectedSendAsAddress)) return;
            SignatureHtml = DemoWorkspaceFeatureState.SignatureFor(ResolveUserEmail(), SelectedSendAsAddress);
            SignatureTechnicalDetails = "Demo Mode — signature loaded locally.";
            await Task.CompletedTask;
            return;
        }

        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (organization is null || string.IsNullOrWhiteSpace(SelectedSendAsAddress))
        {
            await DialogService.ShowAsync("Identity Required", "Load and select a Send-As identity first.");
            return;
        }

        var (signature, result) = await _service.GetSignatureAsync(
            organization,
            ResolveUserEmail(),
            SelectedSendAsAddress);
        SignatureTechnicalDetails = result.StandardError.Length > 0
            ? result.StandardError
            : result.CommandPreview;
        if (!result.Success)
        {
            await DialogService.ShowAsync("Could not Load Signature", result.StandardError);
            return;
        }

        // Replaced only on success, so a failed fetch leaves the previous text in the editor.
        SignatureHtml = signature;
    }

    [RelayCommand]
    private Task ApplySignature() => SaveAsync(clear: false);

    [RelayCommand]
    private Task ClearSignature() => SaveAsync(clear: true);

    /// <summary>
    /// Shared by apply and clear, where clear sends an empty string. The order is permission, demo
    /// path, input checks, size limit, high-impact confirmation and then the update, so nothing is
    /// written before the user confirms.
    /// </summary>
    private async Task SaveAsync(bool clear)
    {
        if (!await RequireTaskPermissionAsync(
                OrganizationPermission.GmailSignatureChange,
                "Gmail signatures"))
        {
            return;
        }

        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (string.IsNullOrWhiteSpace(SelectedSendAsAddress)) return;
            // The demo path still goes through the demo write check before changing local state.
            DemoModeRuntime.EnsureOrganizationWriteAllowed();
            DemoWorkspaceFeatureState.SetSignature(ResolveUserEmail(), SelectedSendAsAddress, clear ? "" : SignatureHtml);
            if (clear) SignatureHtml = "";
            await Task.CompletedTask;
            return;
        }

        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (organization is null ||
            !IsSupported ||
            string.IsNullOrWhiteSpace(UserEmail) ||
            string.IsNullOrWhiteSpace(SelectedSendAsAddress))
        {
            await DialogService.ShowAsync("Signature Unavailable", "Select a user and Send-As identity.");
            return;
        }

        // The limit applies only when applying: a 12,345-character signature is rejected with its
        // length shown in the message, and clearing is never blocked by size.
        if (!clear && SignatureHtml.Length > 10_000)
        {
            await DialogService.ShowAsync(
                "Signature Is Too Large",
                $"This signature is {SignatureHtml.Length:N0} characters. Gmail allows a maximum of 10,000." +
                "\n\nRemove content or replace locally embedded images with public HTTPS image URLs. " +
                "Hosted images use only the short URL and are the most reliable option.");
            return;
        }

        if (!await DialogService.ConfirmHighImpactAsync(
                clear ? "Clear Gmail Signature?" : "Apply Gmail Signature?",
                organization.DisplayName,
                ResolveUserEmail(),
                clear
                    ? $"Clears the Gmail signature for Send-As identity {SelectedSendAsAddress}."
                    : $"Applies the configured Gmail signature to Send-As identity {SelectedSendAsAddress}.",
                clear ? "Clear" : "Apply"))
        {
            return;
        }

        AdministrativeOperationResult result = await _service.UpdateSignatureAsync(
            organization,
            ResolveUserEmail(),
            SelectedSendAsAddress,
            clear ? "" : SignatureHtml);
        SignatureTechnicalDetails = result.StandardError.Length > 0
            ? result.StandardError
            : result.CommandPreview;
        if (!result.Success)
        {
            await DialogService.ShowAsync("Signature Update Failed", result.StandardError);
            return;
        }

        // Only clearing empties the editor; after an apply the text stays as the user wrote it.
        if (clear)
        {
            SignatureHtml = "";
        }

        NotificationService.ShowSuccess(
            "Signature updated",
            clear ? "The signature was cleared." : "The signature was applied.");
    }

/// <summary>
/// Generated hook that fetches the signature when another identity is picked; it is skipped during
/// list rebuilds and for blank values.
/// </summary>
partial void OnSelectedSendAsAddressChanged(string value)
    {
        if (!_loadingIdentity && !string.IsNullOrWhiteSpace(value))
        {
            _ = ViewSignature();
        }
    }
}

/*
 * Lets an admin pick a user, list that user's Send-As identities through SendAsService, read one
 * identity's signature HTML, and apply or clear it. Choosing a user starts a delayed load that
 * fills SendAsAddresses and selects the first address, then reads that address's signature once.
 * Later changes to SelectedSendAsAddress start a signature read through the change handler. Each
 * remote step runs inside an organization view operation whose Await throws
 * StaleOrganizationViewException once that operation is stale, and each command swallows it. While
 * DemoIsolationGate is active, reads and writes go to DemoWorkspaceFeatureState instead of the
 * service.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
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
    private readonly SendAsService _service = new();
    /// <summary>
    /// Cancelled on every user change and on organization reset. Only the newest selection's
    /// delayed load can therefore reach LoadIdentitiesCoreAsync.
    /// </summary>
    private CancellationTokenSource? _userChangeCancellation;
    /// <summary>
    /// True while SendAsAddresses is being refilled, so the selection change handler starts no read
    /// for the interim selection; the load reads the final selection itself afterwards.
    /// </summary>
    private bool _loadingIdentity;

    public ObservableCollection<string> SendAsAddresses { get; } = new();

    [ObservableProperty] private string _selectedSendAsAddress = string.Empty;
    [ObservableProperty] private string _signatureHtml = string.Empty;
    [ObservableProperty] private string _signatureTechnicalDetails = string.Empty;

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail signatures";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailSignatureView;

    protected override void OnUserChanged(string? value)
    {
        // Cancelling comes first, so an earlier pending load stops even when the new text is not
        // an address and no new load starts.
        _userChangeCancellation?.Cancel();
        SendAsAddresses.Clear();
        SelectedSendAsAddress = string.Empty;
        SignatureHtml = string.Empty;
        var user = ResolveUserEmail(value);
        // Partial text typed into the user box ends here without loading anything.
        if (!LooksLikeEmailAddress(user)) return;
        if (!IsSupported)
        {
            // The dialog is not awaited, so OnUserChanged returns at once.
            _ = DialogService.ShowAsync("Signatures Unavailable", AvailabilityMessage);
            return;
        }

        _userChangeCancellation = new CancellationTokenSource();
        _ = LoadAfterSelectionAsync(user, _userChangeCancellation.Token);
    }

    private async Task LoadAfterSelectionAsync(string user, CancellationToken cancellationToken)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            // This is a 250 ms debounce. A newer selection cancels the token during the wait,
            // Task.Delay throws OperationCanceledException, and the first catch below ends the
            // load quietly.
            await operation.Await(Task.Delay(250, cancellationToken));
            // Rechecks, ignoring case, that the user box still resolves to the address captured at
            // selection time before loading for it.
            if (cancellationToken.IsCancellationRequested
                || !ResolveUserEmail().Equals(user, StringComparison.OrdinalIgnoreCase)) return;
            // Passes false so an automatic load shows no availability dialog; the LoadIdentities
            // command passes true.
            await operation.Await(LoadIdentitiesCoreAsync(false));
        }
        catch (OperationCanceledException ex) when (ex is not StaleOrganizationViewException)
        {
            // Superseded by another user selection.
        }
        catch (StaleOrganizationViewException)
        {
            // The organization changed while the signature identities were loading.
        }
    }

    [RelayCommand]
    private Task LoadIdentities() => LoadIdentitiesCoreAsync(true);

    /// <summary>
    /// Refills the Send-As list for the resolved user and selects its first address. When one is
    /// selected, it then calls ViewSignature exactly once. The refill runs under _loadingIdentity
    /// so the change handler does not read too.
    /// </summary>
    private async Task LoadIdentitiesCoreAsync(bool showValidation)
    {
        if (DemoIsolationGate.IsActive)
        {
            DemoWorkspaceFeatureState.EnsureRuntime();
            if (!LooksLikeEmailAddress(ResolveUserEmail())) return;
            _loadingIdentity = true;
            try
            {
                SendAsAddresses.Clear();
                foreach (var alias in DemoWorkspaceFeatureState.SendAsFor(ResolveUserEmail())) SendAsAddresses.Add(alias.Email);
                SelectedSendAsAddress = SendAsAddresses.FirstOrDefault() ?? "";
                SignatureTechnicalDetails = "Demo Mode — identities loaded locally.";
            }
            finally { _loadingIdentity = false; }
            // Runs after the flag is cleared, so this explicit call is the only read for the new
            // selection.
            if (SelectedSendAsAddress.Length > 0) await ViewSignature();
            return;
        }
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            var org = OrganizationContextService.Instance.Current.ActiveOrganization;
            var user = ResolveUserEmail();
            // With showValidation false, an automatic load stops here without telling the user.
            if (org == null || !IsSupported || !LooksLikeEmailAddress(user))
            {
                if (showValidation) await operation.Await(DialogService.ShowAsync("Signature Unavailable", AvailabilityMessage));
                return;
            }

            _loadingIdentity = true;
            try
            {
                var (aliases, result) = await operation.Await(_service.ListAsync(org, user));
                SendAsAddresses.Clear();
                foreach (var alias in aliases) SendAsAddresses.Add(alias.Email);
                // Details show the error text when there is any, otherwise the command preview.
                // ViewSignature and SaveAsync use the same rule.
                SignatureTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
                // On failure the returned aliases stay listed but nothing is selected, so no
                // signature read follows.
                if (!result.Success)
                {
                    await operation.Await(DialogService.ShowAsync("Could not Load Identities", result.StandardError));
                    return;
                }
                SelectedSendAsAddress = SendAsAddresses.FirstOrDefault() ?? string.Empty;
            }
            finally { if (operation.IsCurrent) _loadingIdentity = false; }

            if (!string.IsNullOrWhiteSpace(SelectedSendAsAddress)) await operation.Await(ViewSignature());
        }
        // The organization changed while identities were loading; the command aborts quietly.
        catch (StaleOrganizationViewException) { }
    }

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
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            var org = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (org == null || string.IsNullOrWhiteSpace(SelectedSendAsAddress))
            {
                await operation.Await(DialogService.ShowAsync("Identity Required", "Load and select a Send-As identity first."));
                return;
            }
            // Address and user are captured before the await so they can be compared with the live
            // selection once the read returns.
            var address = SelectedSendAsAddress;
            var user = ResolveUserEmail();
            var (html, result) = await operation.Await(_service.GetSignatureAsync(org, user, address));
            // A newer selection has taken over; this read no longer applies.
            if (!string.Equals(address, SelectedSendAsAddress, StringComparison.Ordinal)
                || !string.Equals(user, ResolveUserEmail(), StringComparison.OrdinalIgnoreCase)) return;
            SignatureTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
            if (!result.Success)
            {
                await operation.Await(DialogService.ShowAsync("Could not Load Signature", result.StandardError));
                return;
            }
            SignatureHtml = html;
        }
        // The organization changed while the signature was loading; the command aborts quietly.
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Apply and Clear differ only in the flag passed to SaveAsync; both swallow a
    /// stale-organization exception the same way.
    /// </summary>
    [RelayCommand] private async Task ApplySignature()
    {
        var operation = BeginOrganizationViewOperation();
        try { operation.ThrowIfStale(); await operation.Await(SaveAsync(false)); }
        // The organization changed while the save was preparing; the command aborts quietly.
        catch (StaleOrganizationViewException) { }
    }
    [RelayCommand] private async Task ClearSignature()
    {
        var operation = BeginOrganizationViewOperation();
        try { operation.ThrowIfStale(); await operation.Await(SaveAsync(true)); }
        catch (StaleOrganizationViewException) { }
    }

    /// <summary>
    /// Runs in this order: permission check, demo branch, input checks, size limit, high-impact
    /// confirmation, remote update, success notice. Any failed step returns without writing.
    /// </summary>
    private async Task SaveAsync(bool clear)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            // The permission check runs before the demo branch, so demo mode enforces it too.
            if (!await operation.Await(RequireTaskPermissionAsync(OrganizationPermission.GmailSignatureChange, "Gmail signatures"))) return;
            if (DemoIsolationGate.IsActive)
            {
                DemoWorkspaceFeatureState.EnsureRuntime();
                if (string.IsNullOrWhiteSpace(SelectedSendAsAddress)) return;
                DemoModeRuntime.EnsureOrganizationWriteAllowed();
                DemoWorkspaceFeatureState.SetSignature(ResolveUserEmail(), SelectedSendAsAddress, clear ? "" : SignatureHtml);
                if (clear) SignatureHtml = "";
                await Task.CompletedTask;
                return;
            }
            var org = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (org == null || !IsSupported || string.IsNullOrWhiteSpace(UserEmail) || string.IsNullOrWhiteSpace(SelectedSendAsAddress))
            {
                await operation.Await(DialogService.ShowAsync("Signature Unavailable", "Select a user and Send-As identity."));
                return;
            }
            // Clearing sends an empty string, so only an apply is size-checked. A 12,345-character
            // signature is refused, and the message shows the length formatted with N0.
            if (!clear && SignatureHtml.Length > 10000)
            {
                await operation.Await(DialogService.ShowAsync(
                    "Signature Is Too Large",
                    $"This signature is {SignatureHtml.Length:N0} characters. Gmail allows a maximum of 10,000.\n\nRemove content or replace locally embedded images with public HTTPS image URLs. Hosted images use only the short URL and are the most reliable option."));
                return;
            }
            // The confirmation names the organization, user and Send-As identity. Declining
            // returns before the update, leaving details and HTML unchanged.
            var approved = await operation.Await(DialogService.ConfirmHighImpactAsync(
                clear ? "Clear Gmail Signature?" : "Apply Gmail Signature?", org.DisplayName, ResolveUserEmail(),
                clear ? $"Clears the Gmail signature for Send-As identity {SelectedSendAsAddress}." : $"Applies the configured Gmail signature to Send-As identity {SelectedSendAsAddress}.",
                clear ? "Clear" : "Apply"));
            if (!approved) return;
            var result = await operation.Await(_service.UpdateSignatureAsync(org, ResolveUserEmail(), SelectedSendAsAddress, clear ? string.Empty : SignatureHtml));
            SignatureTechnicalDetails = result.StandardError.Length > 0 ? result.StandardError : result.CommandPreview;
            if (!result.Success)
            {
                await operation.Await(DialogService.ShowAsync("Signature Update Failed", result.StandardError));
                return;
            }
            // Only a clear empties the editor; after an apply the sent HTML stays in place.
            if (clear) SignatureHtml = string.Empty;
            NotificationService.ShowSuccess("Signature updated", clear ? "The signature was cleared." : "The signature was applied.");
        }
        // The organization changed while the update was running; the command aborts quietly.
        catch (StaleOrganizationViewException) { }
    }

    protected override bool UsesOrganizationScope => true;

    /// <summary>
    /// Cancels any pending user-change load and empties the list, selection, HTML and details.
    /// Emptying the selection starts no read, because the change handler ignores blank values.
    /// </summary>
    protected override void ResetOrganizationViewState()
    {
        base.ResetOrganizationViewState();
        _userChangeCancellation?.Cancel();
        _loadingIdentity = false;
        SendAsAddresses?.Clear();
        SelectedSendAsAddress = string.Empty;
        SignatureHtml = string.Empty;
        SignatureTechnicalDetails = string.Empty;
    }

    protected override void ResetOrganizationBusyState()
    {
        base.ResetOrganizationBusyState();
    }

    /// <summary>
    /// Generated property hook that reads the signature of a newly chosen address. It skips blank
    /// values and the refill inside LoadIdentitiesCoreAsync.
    /// </summary>
    partial void OnSelectedSendAsAddressChanged(string value)
    {
        if (!_loadingIdentity && !string.IsNullOrWhiteSpace(value)) _ = ViewSignature();
    }
}

/*
 * Loads Gmail vacation settings after a user is chosen, with a short delay. Each user change
 * cancels and disposes the previous token source, resets the editor and, for a valid address,
 * waits 250 ms before calling AutoLoadVacationSettingsAsync. A cancelled wait ends quietly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed class GmailVacationViewModel : GmailViewModel
{
    private CancellationTokenSource? _selectionLoad;

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail vacation settings";
    protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailVacationView;

    protected override void OnUserChanged(string? value)
    {
        _selectionLoad?.Cancel();
        _selectionLoad?.Dispose();
        // A fresh source is made before the address check, so the next selection can cancel this
        // one.
        _selectionLoad = new CancellationTokenSource();
        ResetVacationEditor();
        if (!LooksLikeEmailAddress(ResolveUserEmail(value))) return;
        _ = LoadAfterSelectionAsync(_selectionLoad.Token);
    }

    private async Task LoadAfterSelectionAsync(CancellationToken cancellationToken)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            await operation.Await(Task.Delay(250, cancellationToken));
            // Cancellation during the wait throws from Task.Delay and is caught below; this check
            // covers a cancel arriving just as the wait ends.
            if (!cancellationToken.IsCancellationRequested) await operation.Await(AutoLoadVacationSettingsAsync());
        }
        catch (OperationCanceledException) { }
    }
}

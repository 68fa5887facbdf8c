/*
 * Handles user changes on the Gmail vacation page. Each change cancels and disposes the pending
 * load, then resets the vacation editor. For an email-like user it waits 250 ms before calling
 * AutoLoadVacationSettingsAsync, so a burst of quick edits leads to only the last load.
 */
using System;
using WorkspaceAdminTools.Services.Authorization;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed class GmailVacationViewModel : GmailViewModel
{
    private System.Threading.CancellationTokenSource? _selectionLoad;

    protected override string DiagnosticKey => "gmail-settings";
    protected override string FeatureName => "Gmail vacation settings";
    protected override OrganizationPermission UserSuggestionPermission =>
        OrganizationPermission.GmailVacationView;

    protected override void OnUserChanged(string value)
    {
        _selectionLoad?.Cancel();
        _selectionLoad?.Dispose();
        _selectionLoad = new System.Threading.CancellationTokenSource();
        ResetVacationEditor();

        if (!LooksLikeEmailAddress(ResolveUserEmail(value)))
        {
            return;
        }

        _ = LoadAfterSelectionAsync(_selectionLoad.Token);
    }

    private async System.Threading.Tasks.Task LoadAfterSelectionAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(
                TimeSpan.FromMilliseconds(250),
                cancellationToken);
            // A delay that is cancelled throws OperationCanceledException, which is swallowed
            // below because a newer selection has taken over.
            if (!cancellationToken.IsCancellationRequested)
            {
                await AutoLoadVacationSettingsAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}

/*
 * Runs the actions behind the first-launch setup steps: completing an emergency recovery through
 * the cloud audit client, showing or hiding recovery details, wiring the terms button, checking
 * Identity Map storage for the organization that matches the cloud session, and choosing or
 * cancelling a deployment package import. The recovery path reads and writes shared window fields
 * (setup identity, cloud session, pending recovery, status text). Each of its outcomes sets the
 * status text and then calls RenderCurrentStep, so the step is redrawn from those fields.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow
{
    private async Task CompleteRecoveryAsync(Button completeRecoveryButton)
    {
        // Disabled before the first await so a second click cannot start another completion.
        // Nothing here turns it back on; every path ends in RenderCurrentStep instead.
        completeRecoveryButton.IsEnabled = false;

        try
        {
            var client = new WorkspaceAuditApiClient(_setupIdentity);
            // Fetched again rather than taken from the cached value, because the recovery may have
            // been cancelled since the step was drawn.
            _pendingEmergencyRecovery = await client.GetPendingEmergencyRecoveryAsync();

            if (_pendingEmergencyRecovery is null)
            {
                _recoveryStatusText = "The pending emergency recovery is no longer active. It may have been cancelled by an existing Owner or Administrator.";
                // The session is refreshed so the redrawn step shows current memberships now that
                // no recovery is pending.
                _setupCloudSession = await client.GetSessionAsync();
                RenderCurrentStep();
                return;
            }

            // While CanComplete is false, the completion call is never sent.
            if (!_pendingEmergencyRecovery.CanComplete)
            {
                _recoveryStatusText = "The 24-hour safety delay is still active.";
                RenderCurrentStep();
                return;
            }

            var completed = await client.CompletePendingEmergencyRecoveryAsync();
            // Cleared after success so the redrawn step no longer shows a pending recovery. The
            // session is then reloaded to pick up what completion changed.
            _pendingEmergencyRecovery = null;
            _setupCloudSession = await client.GetSessionAsync();
            _recoveryStatusText = completed.Message;
            RenderCurrentStep();
        }
        catch (CloudAccessDeniedException)
        {
            // Access denial gets a fixed message, while any other exception shows its own message.
            _recoveryStatusText = "Emergency recovery could not be completed.";
            RenderCurrentStep();
        }
        catch (Exception exception)
        {
            _recoveryStatusText = "Emergency recovery failed: " + exception.Message;
            RenderCurrentStep();
        }
    }

    private void ToggleRecoveryDetails(Button expandButton, StackPanel recoveryDetails)
    {
        recoveryDetails.IsVisible = !recoveryDetails.IsVisible;
        expandButton.Content = recoveryDetails.IsVisible ? "Hide details" : "Show details";
    }

    private void AttachAcceptTermsHandler(Button acceptButton, OrganizationProfile organization, TextBlock statusText)
    {
        acceptButton.Click += async (_, _) => await AcceptTermsAsync(organization, statusText, acceptButton);
    }

    private async Task UpdateIdentityStatusAsync(OrganizationProfile organization, TextBlock statusText, Button mapButton)
    {
        // Organizations are matched by normalized domain, ignoring case. A null session gives an
        // empty list, so nothing matches.
        var cloudMembership = (_setupCloudSession?.Organizations ?? []).FirstOrDefault(item =>
            string.Equals(
                OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain),
                OrganizationProfileValidator.NormalizeDomain(organization.Domain),
                StringComparison.OrdinalIgnoreCase));

        if (cloudMembership is null)
        {
            // With no matching membership, the status text and map button are left as they were.
            return;
        }

        var exists = await OpenIdentityMapSetupAsync(organization, cloudMembership);
        statusText.Text = exists ? "Identity Map storage is connected." : "Identity Map storage still needs to be connected.";
        statusText.Foreground = exists ? Brush.Parse("#166534") : Brush.Parse("#B42318");
        // The map button stays visible only while storage still needs connecting.
        mapButton.IsVisible = !exists;
    }

    private async Task<string?> SelectDeploymentPackageAsync(TextBox packagePathTextBox, TextBlock statusText, string? selectedPackagePath)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select WorkspaceAdminTools Deployment Package",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("WorkspaceAdminTools Deployment Package")
                {
                    Patterns = ["*.watbackup", "*.dirsyncpkg"]
                }
            ]
        });

        var selected = files.FirstOrDefault();
        if (selected is null)
        {
            // If the picker is dismissed, the earlier path is returned unchanged, so a previous
            // selection survives.
            return selectedPackagePath;
        }

        selectedPackagePath = selected.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(selectedPackagePath))
        {
            statusText.Text = "The selected package is not available as a local file.";
            statusText.Foreground = Brushes.Firebrick;
            // A blank path replaces any earlier selection, and the text box is not updated.
            return selectedPackagePath;
        }

        packagePathTextBox.Text = selectedPackagePath;
        statusText.Text = "Package selected. Enter its password.";
        statusText.Foreground = Brush.Parse("#667085");
        return selectedPackagePath;
    }

    private static void UpdatePasswordVisibility(TextBox passwordBox, CheckBox showPasswordCheckBox)
    {
        // '\0' turns masking off. A null IsChecked counts as unchecked, so the password stays
        // masked.
        passwordBox.PasswordChar = showPasswordCheckBox.IsChecked.GetValueOrDefault() ? '\0' : '•';
    }

    private static void CancelDeploymentPackageImport(string? extractedPackageDirectory, Window dialog)
    {
        // The extracted files are deleted before the dialog closes with false, which signals
        // cancellation to its caller.
        DeleteTemporaryImportDirectory(extractedPackageDirectory);
        dialog.Close(false);
    }
}

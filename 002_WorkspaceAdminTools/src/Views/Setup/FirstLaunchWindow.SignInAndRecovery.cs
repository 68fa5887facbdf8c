/*
 * Runs the two setup actions that call the audit API: signing in, and redeeming a recovery code.
 * Each builds a WorkspaceAuditApiClient over the shared _setupIdentity. Each writes its results
 * into window fields such as _setupCloudSession, _pendingEmergencyRecovery and the status strings,
 * then calls RenderCurrentStep. Sign-in runs under a 45-second CancellationTokenSource kept in a
 * field, which the sign-in panel's cancel button can also trigger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Views.Dialogs;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.Views.Setup
{
    public partial class FirstLaunchWindow : Window
    {
        private sealed partial class NotificationSetupState
        {
            /// <summary>
            /// Every text setting starts empty rather than null, EmailNotificationsEnabled starts
            /// true, and the two status fields start as "NotConfigured".
            /// </summary>
            public string OrganizationName { get; set; } = "";
            public string SuggestedAddress { get; set; } = "";
            public string NotificationAddress { get; set; } = "";
            public bool EmailNotificationsEnabled { get; set; } = true;
            public string SecurityNotificationEmail { get; set; } = "";
            public string BackingGroup { get; set; } = "";
            public string StatusText { get; set; } = "";
            public string SendingUser { get; set; } = "";
            public string SendAsAddress { get; set; } = "";
            public string SendAsStatus { get; set; } = "NotConfigured";
            public string DeliveryStatus { get; set; } = "NotConfigured";
            public string LastTestResult { get; set; } = "";
        }

        /// <summary>
        /// This is async void, so no caller can observe its failures; the catch blocks turn them
        /// into status text, and finally resets the progress state.
        /// </summary>
        private async void StartOrganizationSearchAsync(TextBlock identityText, Button signInButton)
        {
            _setupSignInInProgress = true;
            _setupIdentityStatus = "Signing in with Google...";
            // Any token source left from an earlier attempt is disposed before it is replaced. The
            // new one cancels itself after 45 seconds, which sends a stalled sign-in to the
            // timeout branch below.
            _setupSignInCancellation?.Dispose();
            _setupSignInCancellation = new CancellationTokenSource(
                TimeSpan.FromSeconds(45));
            RenderCurrentStep();
            // Yields once so the in-progress render above can take effect before the sign-in call
            // starts.
            await Task.Yield();

            try
            {
                // This one token covers sign-in and validation; the session and recovery calls
                // below take no token, so the timeout does not reach them.
                var cancellationToken = _setupSignInCancellation.Token;
                var user = await _setupIdentity.SignInAsync(cancellationToken);

                user = await _setupIdentity.ValidateWithAuditApiAsync(
                    ApplicationEndpoints.AuditApiBaseUri.ToString(),
                    cancellationToken);

                var client = new WorkspaceAuditApiClient(_setupIdentity);
                var session = await client.GetSessionAsync();

                _setupCloudSession = session;
                ConfigureSetupOrganizationContext();
                await _organizationContext.RefreshAsync();
                _pendingEmergencyRecovery =
                    await client.GetPendingEmergencyRecoveryAsync();

                _setupSignedIn = true;
                _setupSignedInEmail = user.Email?.Trim() ?? string.Empty;
                _setupIdentityStatus =
                    $"Signed in as {user.DisplayName} " +
                    $"({user.Email}).";
                StatusText.Text = string.Empty;
                RenderCurrentStep();
            }
            catch (OperationCanceledException)
            {
                // Reached on the timeout or when the cancel button cancels the same source. This
                // catch must stay above the general one, because OperationCanceledException is
                // itself an Exception.
                _setupSignedIn = false;
                _setupCloudSession = null;
                _setupIdentityStatus =
                    "Sign-in timed out or was cancelled. Please try again.";
                identityText.Text = _setupIdentityStatus;
                identityText.Foreground = Brushes.Firebrick;
            }
            catch (Exception ex)
            {
                _setupSignedIn = false;
                _setupCloudSession = null;
                _setupIdentityStatus =
                    $"Google sign-in failed: {ex.Message}";
                identityText.Text = _setupIdentityStatus;
                identityText.Foreground = Brushes.Firebrick;
                signInButton.IsEnabled = true;
            }
            finally
            {
                // Runs on every outcome; nulling the disposed source turns a later cancel click
                // into a no-op.
                _setupSignInInProgress = false;
                _setupSignInCancellation?.Dispose();
                _setupSignInCancellation = null;
                RenderCurrentStep();
            }
        }

        /// <summary>
        /// A closed dialog or a blank code leaves all state unchanged; otherwise the trimmed code
        /// is redeemed for the current identity.
        /// </summary>
        private async void StartRecoveryAsync()
        {
            var window = new RecoveryCodeDialog();
            var code = await window.ShowDialog<string>(this);

            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            try
            {
                var client = new WorkspaceAuditApiClient(_setupIdentity);

                var redemption =
                    await client.RedeemRecoveryCodeAsync(code.Trim());

                _recoveryStatusText = redemption.Message;

                // "Pending", in any letter case, reloads only the pending-recovery record. Any
                // other state clears that record and reloads the session.
                if (string.Equals(
                        redemption.RecoveryState,
                        "Pending",
                        StringComparison.OrdinalIgnoreCase))
                {
                    _pendingEmergencyRecovery =
                        await client.GetPendingEmergencyRecoveryAsync();
                }
                else
                {
                    _pendingEmergencyRecovery = null;

                    _setupCloudSession = await client.GetSessionAsync();
                }

                RenderCurrentStep();
            }
            catch (CloudAccessDeniedException)
            {
                // An access denial gets a fixed message instead of the exception text; this catch
                // must precede the general one.
                _recoveryStatusText =
                    "Recovery could not be completed. Verify the signed-in " +
                    "Google account and recovery code.";
                RenderCurrentStep();
            }
            catch (Exception ex)
            {
                _recoveryStatusText =
                    $"Recovery failed: {ex.Message}";
                RenderCurrentStep();
            }
        }

    }
}

/*
 * Runs two commands of the main view model: Google sign-in with the application startup that
 * follows it, and moving one organization's configured service-account keys into managed storage.
 * Sign-in claims a new value of the shared identity generation counter and runs the identity calls
 * under a 45-second cancellation source. After its awaits it checks the generation and the
 * ending-session flag, so a superseded attempt does not apply its result. Key protection captures
 * the organization isolation generation and selection before its confirmation dialog. It checks
 * them again, along with cloud session membership, around each key so that switching organization
 * stops the run before saving.
 */
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Audit;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Navigation;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Pages;
using System.Reflection;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Google sign-in and startup can wait on a
    /// user, network, browser, or hosted service. This command claims the
    /// newest identity attempt, does not block the Avalonia dispatcher, and
    /// applies every completed result through the current organization gate.
    /// </summary>
    [RelayCommand]
    private async Task SignInWithGoogle()
    {
        // Demo mode skips the identity service and the generation counter, so IsSigningIn is the
        // only guard against a second click.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive)
        {
            if (IsSigningIn) return;
            // IsSigningIn is cleared in the finally block even if EnterDemoMode throws.
            try { IsSigningIn = true; IdentityStatus = "Simulating Google sign-in..."; await Task.Delay(350); await EnterDemoMode(); IdentityStatus = "Demo Mode — simulated Google sign-in"; NotifyInactivityPolicyChanged(); } finally { IsSigningIn = false; }
            return;
        }
        // Returning before the increment means a click during an active attempt or a session
        // teardown does not supersede that work.
        if (IsSigningIn || _endingSession)
        {
            return;
        }

        // Later checks compare this local copy with the field. If the counter moves from 5 to 6
        // while this attempt holds 5, its results and cleanup are skipped.
        var signInGeneration = ++_identitySessionGeneration;
        try
        {
            IsSigningIn = true;
            IdentityStatus = "Opening Google sign-in...";
            // Yielding gives the dispatcher a turn to render the status text before the sign-in
            // work starts.
            await Task.Yield();
            // Any source left over from an earlier attempt is disposed before it is replaced.
            _googleSignInCancellation?.Dispose();
            var timeout = TimeSpan.FromSeconds(45);
            // The source cancels itself after 45 seconds, and its token flows into both identity
            // calls.
            _googleSignInCancellation = new CancellationTokenSource(timeout);
            StartGoogleSignInCountdown(timeout);
            var cancellationToken = _googleSignInCancellation.Token;

            IdentityStatus = "Signing in...";
            var user = await _googleIdentityService.SignInAsync(cancellationToken);
            IdentityStatus = "Verifying identity...";
            // The validated user replaces the one returned by SignInAsync.
            user = await _googleIdentityService.ValidateWithAuditApiAsync(ApplicationEndpoints.AuditApiBaseUri.ToString(), cancellationToken);
            IdentityStatus = "Loading organizations...";
            var sessionClient = new WorkspaceAdminTools.Services.Cloud.WorkspaceAuditApiClient(_googleIdentityService);
            // GetSessionAsync receives no token, so a timeout during it is only noticed by the
            // check on the next line.
            var session = await sessionClient.GetSessionAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // This first gate runs before any session state is written, so a stale attempt leaves
            // nothing behind.
            if (signInGeneration != _identitySessionGeneration || _endingSession)
            {
                return;
            }
            _cloudSession = session;
            NotifyInactivityPolicyChanged();
            cancellationToken.ThrowIfCancellationRequested();

            AuthenticatedUser = user;
            // The two flags are opposites. With zero organizations and no license admin,
            // HasNoOrganizationAccess is true and HasMainAccess is false. Being a license admin
            // grants main access even with zero organizations.
            HasNoOrganizationAccess = _cloudSession.Organizations.Count == 0 && !IsLicenseAdmin;
            HasMainAccess = _cloudSession.Organizations.Count > 0 || IsLicenseAdmin;
            if (IsLicenseOnlyMode)
            {
                SelectedOrganization = null;
            }
            // These properties are raised by hand after their inputs changed, so bound views
            // recompute them.
            OnPropertyChanged(nameof(IsLicenseAdmin));
            OnPropertyChanged(nameof(HasOrganizationAccess));
            OnPropertyChanged(nameof(IsLicenseOnlyMode));
            OnPropertyChanged(nameof(IsOrganizationSelectorVisible));
            _organizations.RefreshCloudPermissionState();
            ShowOrganizationEntryGateIfNeeded();
            // The startup overlay stays up until the finally block clears it for the current
            // generation.
            IsStartupInitializing = true;
            StartupInitializationMessage = "Loading application settings...";
            await Task.Yield();
            await _settings.EnsureInitialLoadAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // The settings load can take a while, so the generation and teardown are checked again
            // before settings are applied.
            if (signInGeneration != _identitySessionGeneration || _endingSession)
            {
                return;
            }
            ApplicationTitle = _settings.HeaderApplicationTitle;
            // A blank or whitespace-only name falls back to the fixed title; otherwise the trimmed
            // name is used.
            BrandingTitle = string.IsNullOrWhiteSpace(_settings.ApplicationName)
                ? "Workspace Admin Tools"
                : _settings.ApplicationName.Trim();
            _calendar.ShowResourceCalendars = _settings.ShowResourceCalendars;
            IsSidebarVisible = _settings.IsNavigationSidebarVisible;
            StartupInitializationMessage = "Loading organizations...";
            ApplyOrganizationContext(_organizationContext.Current);
            NavigateToRoleDefault();
            ShowOrganizationEntryGateIfNeeded();
            StartupInitializationMessage = "Preparing Workspace Admin Tools...";
            // These flags keep each background loop from starting more than once for this view
            // model, even across repeated sign-ins. The loops are started without being awaited.
            if (!_permissionsRefreshLoopStarted)
            {
                _permissionsRefreshLoopStarted = true;
                _ = RefreshPermissionsPeriodicallyAsync();
            }
            if (!_auditCommentNotificationLoopStarted)
            {
                _auditCommentNotificationLoopStarted = true;
                _ = PollAuditCommentNotificationsAsync();
            }
            // The one-off notification check and the audit sync are also not awaited, so their
            // failures do not reach this method's catch blocks.
            _ = CheckAuditCommentNotificationsAsync();
            _ = _administrativeCloudAudit.SyncNowAsync(CancellationToken.None);
            IdentityStatus = HasMainAccess ? "Signed in" : "No organization access";
            StartupInitializationMessage = "Ready";
        }
        catch (OperationCanceledException)
        {
            // Cancellation of a superseded attempt is ignored. For the current attempt, all
            // session and gate state is reset.
            if (signInGeneration != _identitySessionGeneration)
            {
                return;
            }
            AuthenticatedUser = null;
            _cloudSession = null;
            HasMainAccess = false;
            _organizationEntryConfirmedForSession = false;
            IsOrganizationEntryGateVisible = false;
            HasNoOrganizationAccess = false;
            IdentityStatus = "Sign-in timed out or was cancelled. Please try again.";
        }
        catch (Exception ex)
        {
            // Failures follow the same rule: only the current attempt clears state and shows the
            // exception message.
            if (signInGeneration != _identitySessionGeneration)
            {
                return;
            }
            IdentityStatus = "Sign-in failed";
            AuthenticatedUser = null;
            _cloudSession = null;
            HasMainAccess = false;
            HasNoOrganizationAccess = false;
            _organizationEntryConfirmedForSession = false;
            IsOrganizationEntryGateVisible = false;
            await DialogService.ShowAsync("Google Sign-In", $"Unable to sign in with Google.\n\n{ex.Message}");
        }
        finally
        {
            // Only the current owner clears the busy flags and disposes the source, so a newer
            // attempt keeps its own.
            if (signInGeneration == _identitySessionGeneration)
            {
                IsStartupInitializing = false;
                IsSigningIn = false;
                StopGoogleSignInCountdown();
                _googleSignInCancellation?.Dispose();
                _googleSignInCancellation = null;
            }
        }
    }
    /// <summary>
    /// Needs main access and ManageOrganization, and the context's active organization must match
    /// both SelectedOrganization and the isolation selection.
    /// </summary>
    [RelayCommand]
    private async Task ProtectGoogleKeys()
    {
        if (!HasMainAccess || !RequirePermission(OrganizationPermission.ManageOrganization)) return;
        var context = _organizationContext.Current;
        var selected = context.ActiveOrganization;
        if (selected is null || selected.Id != SelectedOrganization?.Id || OrganizationViewIsolation.SelectedId != selected.Id) return;
        // The generation is captured before the confirmation dialog, so switching organization
        // while the dialog is open stops the run.
        var generation = OrganizationViewIsolation.Generation;
        if (!await DialogService.ConfirmAsync("Protect configured Google keys?",
            $"Protect service-account keys configured for {selected.DisplayName} in OS-backed encrypted storage and update this organization's saved paths. Original external files remain available for reviewed cleanup.",
            "Protect keys"))
        {
            return;
        }
        try
        {
            var document = await _welcomeOrganizationProfiles.LoadAsync();
            var count = 0;
            // True only while the organization is still in the cloud session and the isolation
            // generation and selection are unchanged.
            bool StillVisible() => _cloudSession?.Organizations.Any(x => x.OrganizationId == selected.Id.ToString()) == true
                && OrganizationViewIsolation.Generation == generation
                && OrganizationViewIsolation.SelectedId == selected.Id;
            if (!StillVisible()) return;
            foreach (var org in document.Organizations.Where(x => x.Id == selected.Id))
            {
                if (org.ConnectorType != WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi) continue;
                // Uses reflection to find every string property whose name ends in
                // "ServiceAccountPath", matched case-sensitively.
                foreach (var property in typeof(GoogleApiConnectorSettings).GetProperties().Where(p => p.PropertyType == typeof(string) && p.Name.EndsWith("ServiceAccountPath", StringComparison.Ordinal)))
                {
                    var configured = property.GetValue(org.GoogleApi) as string;
                    if (string.IsNullOrWhiteSpace(configured)) continue;
                    // A path that fails the security check throws with its message, which stops
                    // the run before anything is saved.
                    var security = ServiceAccountFileSecurityService.EnsureSafeForUse(configured, ManagedResourcePathService.IsManagedPath(configured));
                    if (!SafeServiceAccountPathResolver.IsSafeForUse(security)) throw new InvalidOperationException(security.Message);
                    // Managed paths are migrated where they are. External paths are imported, and
                    // the property is set to the path the store returns.
                    if (ManagedResourcePathService.IsManagedPath(configured)) ManagedGoogleCredentialStore.MigrateManagedFile(configured);
                    else property.SetValue(org.GoogleApi, await ManagedGoogleCredentialStore.ImportAsync(configured));
                    // Returning here leaves the loaded document unsaved, so changed paths are not
                    // written.
                    if (!StillVisible()) return;
                    count++;
                }
            }
            if (!StillVisible()) return;
            // The context is refreshed after saving so it reads the updated paths.
            await _welcomeOrganizationProfiles.SaveAsync(document);
            await _organizationContext.RefreshAsync();
            // The count is one per processed key property, not per organization.
            await DialogService.ShowAsync("Google keys protected", $"Verified protected storage for {count:N0} configured key reference(s). Original external files were retained. Use Review original key files to inspect cleanup candidates.");
        }
        catch (Exception ex) { await DialogService.ShowAsync("Key protection needs attention", ex.Message); }
    }
}

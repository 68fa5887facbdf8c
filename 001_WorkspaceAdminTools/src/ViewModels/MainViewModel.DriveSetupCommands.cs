/*
 * Holds the main window's relay commands for side navigation, Google sign-in and sign-out, and the
 * first-run welcome wizard that prepares the bundled GAM tool, creates an organization on Google
 * Drive and preloads the dashboard. The wizard runs in order: ContinueWelcomeOrganizationSetup
 * picks a step from SetupScenarioMode, validation seeds the URL and names,
 * CreateWelcomeOrganization publishes the organization and copies its ids into drive's static
 * locked fields, and FinishWelcomeOrganizationSetup fills the dashboard cards behind a progress
 * session. WelcomeSetupMessage, IsLoading and SelectedWelcomeSetupStepIndex are shared by all
 * these steps. The page commands set SelectedNavItem, recompute the shell with SetShellVisibility,
 * then raise NavigationRequested or swap the center view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core;
using WorkspaceAdminTools.Views;

namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Flips only the Home section. Unlike the top navigation toggles further down, it leaves every
    /// other section as it was.
    /// </summary>
    [RelayCommand]
    private void ToggleHomeNavigation()
    {
        IsHomeNavigationExpanded = !IsHomeNavigationExpanded;
    }

    /// <summary>
    /// Collapsing Accounts also folds every child section, so they start folded when Accounts is
    /// reopened. Expanding leaves the children's own states untouched.
    /// </summary>
    [RelayCommand]
    private void ToggleAccountsNavigation()
    {
        IsAccountsNavigationExpanded = !IsAccountsNavigationExpanded;

        if (!IsAccountsNavigationExpanded)
        {
            foreach (var section in AccountsSections)
            {
                section.IsExpanded = false;
            }
        }
    }

    /// <summary>
    /// restoreShell is true here, and ConfigureAwait(true) resumes on the UI context, so any bound
    /// properties set afterwards are updated there.
    /// </summary>
    [RelayCommand]
    private async Task SignInWithGoogle()
    {
        await ConnectGoogleWorkspaceOAuthAsync(restoreShell: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Runs the same demo launcher as EnterDemoMode; the two commands are separate bindings for one
    /// path.
    /// </summary>
    [RelayCommand]
    private async Task LaunchIndependentDemo()
    {
        await LaunchIndependentGoogleWorkspaceDemoAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Cancels the token source of a sign-in that is still running. The null-conditional makes this
    /// do nothing when no sign-in has started.
    /// </summary>
    [RelayCommand]
    private void CancelGoogleSignIn()
    {
        _googleWorkspaceAuthCancellation?.Cancel();
    }


    /// <summary>
    /// Same path as LaunchIndependentDemo, exposed under a second command name.
    /// </summary>
    [RelayCommand]
    private async Task EnterDemoMode()
    {
        await LaunchIndependentGoogleWorkspaceDemoAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ResetDemoOrganization()
    {
        await ResetDemoOrganizationAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Sign-out has two layers. The inner finally resets local state whether or not the remote
    /// sign-out succeeds. The outer finally then clears IsLoading even if that reset throws.
    /// </summary>
    [RelayCommand]
    private async Task SignOutGoogle()
    {
        try
        {
            GoogleSignInCancelButtonVisible = false;
            var identityService = GoogleWorkspaceAdminTools.GoogleWorkspaceAdminTools.GetGoogleWorkspaceIdentityService();

            try
            {
                // ConfigureAwait(false) does not force the continuation back to the captured
                // context, and that includes the finally block below.
                await identityService.SignOutAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Local sign-out is more important than a failed browser revoke request; catch this.
            }
            finally
            {
                // The order matters. The service is dropped and demo mode is left before the
                // visibility flags change. SetShellVisibility then runs on the final flags:
                // signed-in false, sign-in page shown, reopen button hidden.
                GoogleWorkspaceAdminTools.GoogleWorkspaceAdminTools.ClearGoogleWorkspaceIdentityService();
                SetDemoModeState(false);
                IsGoogleSignInCompleted = false;
                IsGoogleSignInPageVisible = true;
                ShowReopenLastPageButton = false;
                SetShellVisibility();
                // Records the signed-out settings state under the label "Sign out", after the
                // shell already reflects it.
                RegisterSettingsHistorySnapshot("Sign out");
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opening the wizard only shows the panel and prompts for a choice. It does not change
    /// SetupScenarioMode or the current step.
    /// </summary>
    [RelayCommand]
    private void StartWelcomeOrganizationSetup()
    {
        IsWelcomeOrganizationSetupVisible = true;
        WelcomeSetupMessage = "Please choose one Welcome setup option.";
    }

    /// <summary>
    /// Also reached from BackWelcomeOrganizationSetup when the user steps back from the first step.
    /// </summary>
    [RelayCommand]
    private void CancelWelcomeOrganizationSetup()
    {
        IsWelcomeOrganizationSetupVisible = false;
        WelcomeSetupMessage = "Setup canceled. You can create a user-specific organization later from Manage Organizations.";
    }

    /// <summary>
    /// Each scenario first runs the blocking-auth check under its own label. It moves on only when
    /// the check returns false. CreateDefault goes to step 0. RecoverPortable and ChangeFolderId
    /// reset the restore state and go to step 1. CustomOptions is split by
    /// SelectedCustomStorageMode through the when guards. A CustomOptions mode that matches no
    /// guard falls through the switch, and nothing changes.
    /// </summary>
    [RelayCommand]
    private async Task ContinueWelcomeOrganizationSetup()
    {
        switch (SetupScenarioMode)
        {
            case SetupScenario.CreateDefault:
                if (!await CheckWelcomeSetupForBlockingAuthErrorAsync("Create default organization").ConfigureAwait(false))
                {
                    SelectedWelcomeSetupStepIndex = 0;
                }

                break;
            case SetupScenario.RecoverPortable:
                if (!await CheckWelcomeSetupForBlockingAuthErrorAsync("Recover existing organization").ConfigureAwait(false))
                {
                    ResetWelcomeSetupRestoreState();
                    SelectedWelcomeSetupStepIndex = 1;
                }

                break;
            case SetupScenario.ChangeFolderId:
                if (!await CheckWelcomeSetupForBlockingAuthErrorAsync("Change storage folder ID").ConfigureAwait(false))
                {
                    ResetWelcomeSetupRestoreState();
                    SelectedWelcomeSetupStepIndex = 1;
                }

                break;
            // CreateQa resets the restore state but leaves SelectedWelcomeSetupStepIndex where it
            // is. The other custom modes jump to step 2.
            case SetupScenario.CustomOptions when SelectedCustomStorageMode == CustomStorageModeOption.CreateQa:
                if (!await CheckWelcomeSetupForBlockingAuthErrorAsync("Create custom organization").ConfigureAwait(false))
                {
                    ResetWelcomeSetupRestoreState();
                }

                break;
            // Custom recover and change-folder go to step 2, while the plain scenarios of the same
            // name use step 1. BackWelcomeOrganizationSetup relies on this layout.
            case SetupScenario.CustomOptions when SelectedCustomStorageMode == CustomStorageModeOption.RecoverExisting:
                if (!await CheckWelcomeSetupForBlockingAuthErrorAsync("Recover existing organization").ConfigureAwait(false))
                {
                    ResetWelcomeSetupRestoreState();
                    SelectedWelcomeSetupStepIndex = 2;
                }

                break;
            case SetupScenario.CustomOptions when SelectedCustomStorageMode == CustomStorageModeOption.ChangeFolderId:
                if (!await CheckWelcomeSetupForBlockingAuthErrorAsync("Change storage folder ID").ConfigureAwait(false))
                {
                    ResetWelcomeSetupRestoreState();
                    SelectedWelcomeSetupStepIndex = 2;
                }

                break;
        }
    }

    /// <summary>
    /// Walks back one level based on the step and the scenario. From step 2, CustomOptions returns
    /// to 1, RecoverPortable and ChangeFolderId return to 1, and every other scenario returns to 0.
    /// For example, CreateDefault at step 2 lands on 0. Step 1 always goes to 0. Any other index,
    /// including 0, cancels the wizard.
    /// </summary>
    [RelayCommand]
    private void BackWelcomeOrganizationSetup()
    {
        if (SelectedWelcomeSetupStepIndex == 2 && SetupScenarioMode == SetupScenario.CustomOptions)
        {
            SelectedWelcomeSetupStepIndex = 1;
            return;
        }

        if (SelectedWelcomeSetupStepIndex == 2)
        {
            SelectedWelcomeSetupStepIndex = SetupScenarioMode == SetupScenario.RecoverPortable || SetupScenarioMode == SetupScenario.ChangeFolderId ? 1 : 0;
            return;
        }

        if (SelectedWelcomeSetupStepIndex == 1 && SetupScenarioMode == SetupScenario.CustomOptions)
        {
            SelectedWelcomeSetupStepIndex = 0;
            return;
        }

        if (SelectedWelcomeSetupStepIndex == 1)
        {
            SelectedWelcomeSetupStepIndex = 0;
            return;
        }

        CancelWelcomeOrganizationSetup();
    }

    /// <summary>
    /// Availability comes from CanActivateGamInWelcomeSetup. The current BusyMessage is saved so
    /// the finally block can restore it, whether the method succeeds, returns early or throws.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanActivateGamInWelcomeSetup))]
    private async Task DetectWelcomeGam()
    {
        var previousBusyMessage = BusyMessage;
        try
        {
            IsLoading = true;
            // The path is forced to the bundled default. Any path entered earlier is overwritten
            // before the install check below.
            GamInPath = OrganizationSetupDialogViewModel.DEFAULT_GAM_DESKTOP_PATH;
            // GetSelectedLanguageText receives five translations of the same text and returns the
            // one for the selected language. The same pattern is used for every busy message in
            // this file.
            BusyMessage = GetSelectedLanguageText(
                "Setting the built-in GAM folder...",
                "Criando a pasta interna integrada do GAM...",
                "Estableciendo la carpeta interna integrada de GAM...",
                "设置随应用程序一起安装的内置 GAM 文件夹...",
                "Настройка встроенной папки GAM, установленной вместе с приложением...");
            WelcomeSetupMessage = BusyMessage;

            // Creating the folder runs on the thread pool so the window keeps painting.
            // ConfigureAwait(true) returns to the UI context before any bound property is set.
            await Task.Run(() =>
            {
                GamExecutor.EnsureVendoredGamDirectory();
            }).ConfigureAwait(true);

            // When the folder exists but the executable is missing, the method returns before
            // SaveSettings. The "Not Ready" status is therefore not persisted, though the finally
            // block still runs.
            if (!GamExecutor.IsGamInstalled(GamInPath))
            {
                ActivateGamStatus = "Not Ready";
                WelcomeSetupMessage = $"The bundled GAM folder was created, but GAM.exe was not found in {GamInPath}. Please reinstall or restore the application package.";
                return;
            }

            // The identity refresh has to finish first, because the message below branches on
            // IsGoogleSignedIn and shows GoogleWorkspaceSignedInIdentity.
            await RefreshGoogleWorkspaceIdentityFromCredentialsAsync().ConfigureAwait(true);
            PersistGoogleWorkspaceTokenSnapshot();
            WelcomeSetupMessage = IsGoogleSignedIn
                ? $"GAM is ready through the bundled GAM 7.70.08 tool. Detected Google Workspace identity: {GoogleWorkspaceSignedInIdentity}. PGP overflow decryption uses the bundled PGPainless module."
                : "GAM is ready through the bundled GAM 7.70.08 tool. Next, enter the Google Workspace URL and verify the sign-in.";

            // "OK" is set only after the install check and the identity refresh have both
            // completed. Any exception before this point leaves "Not Ready" through the catch
            // block.
            ActivateGamStatus = "OK";
            SaveSettings();
        }
        catch (Exception ex)
        {
            ActivateGamStatus = "Not Ready";
            WelcomeSetupMessage = $"Could not prepare the bundled GAM folder. {ex.Message}";
        }
        finally
        {
            IsLoading = false;
            BusyMessage = previousBusyMessage;
        }
    }

    [RelayCommand(CanExecute = nameof(CanValidateWelcomeConnector))]
    private async Task ValidateWelcomeConnector()
    {
        // Asks the core validator to offer the continue action after a success. The command is
        // gated by CanValidateWelcomeConnector.
        await ValidateWelcomeConnectorCoreAsync(showContinueAfterSuccess: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Normalizes the URL entered in the wizard and rejects it unless IsValidProductionGwsUrl
    /// accepts the result. Only then is the normalized value copied into GwsUrl and
    /// WelcomeCompanyUrl, and into the NewUi fields used as defaults for the new organization.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinueFromWelcomeValidation))]
    private void ContinueFromWelcomeValidation()
    {
        var casedGwsUrl = OrganizationSetupDialogViewModel.NormalizeGwsUrl(WelcomeGoogleWorkspaceSetupUrl);
        if (!OrganizationSetupDialogViewModel.IsValidProductionGwsUrl(casedGwsUrl))
        {
            WelcomeSetupMessage = "Enter the Google Workspace URL before continuing.";
            return;
        }

        GwsUrl = casedGwsUrl;
        WelcomeCompanyUrl = casedGwsUrl;
        NewUiDomain = ExtractDomainFromGwsUrl(GwsUrl);
        // When no domain can be taken from the URL, the name falls back to "Google Workspace"
        // rather than staying blank.
        NewUiName = string.IsNullOrWhiteSpace(NewUiDomain) ? "Google Workspace" : NewUiDomain;
        NewUiDescription = $"Created from first-time setup for {GwsUrl}.";

        SelectedWelcomeSetupStepIndex = 1;
        // Both branches move to step 1. The message differs because only CreateDefault skips
        // choosing a Drive folder.
        WelcomeSetupMessage = SetupScenarioMode == SetupScenario.CreateDefault
            ? "Google Workspace validation is complete. Review the organization details below, then click Create organization."
            : "Google Workspace validation is complete. Browse your Google Drive and select a folder below, then click Create organization.";
    }


    /// <summary>
    /// The command is gated by CanCreateWelcomeOrganization. The scenario and the trimmed profile
    /// inputs are captured into locals on the UI thread before the background work starts. Blank
    /// inputs get defaults: a fixed name and description, and a domain extracted from the wizard
    /// URL. A blank logo path is kept exactly as it is, null included, and only a non-blank one is
    /// trimmed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateWelcomeOrganization))]
    private async Task CreateWelcomeOrganization()
    {
        try
        {
            IsWelcomeSetupBusy = true;
            BusyMessage = GetSelectedLanguageText(
                "Creating the organization...",
                "Criando a organização...",
                "Creando la organización...",
                "正在创建组织...",
                "Создание организации...");
            IsLoading = true;

            var scenario = SetupScenarioMode;
            var desiredName = string.IsNullOrWhiteSpace(WelcomeOrganizationName)
                ? "Primary Google Workspace"
                : WelcomeOrganizationName.Trim();
            var desiredDescription = string.IsNullOrWhiteSpace(WelcomeOrganizationDescription)
                ? "The clean starter organization profile for a new Google Workspace connector."
                : WelcomeOrganizationDescription.Trim();
            var desiredDomain = string.IsNullOrWhiteSpace(WelcomeOrganizationDomain)
                ? ExtractDomainFromGwsUrl(WelcomeGoogleWorkspaceSetupUrl)
                : WelcomeOrganizationDomain.Trim();
            var desiredLogoPath = string.IsNullOrWhiteSpace(WelcomeOrganizationLogoPath)
                ? WelcomeOrganizationLogoPath
                : WelcomeOrganizationLogoPath.Trim();

            // This check runs after IsLoading has been set but before BeginUiBusy. The finally
            // block is what clears IsLoading and IsWelcomeSetupBusy on this early return.
            if (IsWelcomeDriveSelectionRequired)
            {
                WelcomeSetupMessage = "Open the built-in Google Drive Folder Builder and select a Drive folder before creating this organization.";
                return;
            }

            // The busy scope is disposed when the method exits by any path, after the finally
            // block below has run.
            using var _ = BeginUiBusy(BusyMessage);
            BusyMessage = GetSelectedLanguageText(
                "Publishing the organization and shared storage folder...",
                "Publicando a organização e a pasta partilhada de armazenamento...",
                "Publicando la organización y la carpeta compartida de almacenamiento...",
                "正在发布组织和共享存储文件夹...",
                "Публикация организации и общей папки хранения...");

            // The heavy Drive work runs on the thread pool and always yields a DriveActionResult,
            // so one status check afterwards covers backup failures, publish failures and success.
            var backupResult = await Task.Run(() =>
            {
                // CreateDefault first backs up the TOOLDIR Drive folder into a newly generated
                // local folder, skipping no ids. A failed backup returns at once, and no
                // organization is created.
                if (scenario == SetupScenario.CreateDefault)
                {
                    var backupResult = drive.CreateBackup(
                        drivefoldername: drive.TOOLDIR,
                        localfolderpath: backups.GenerateBackupFolder(drive.TOOLDIR),
                        skipids: new List<string>());

                    if (backupResult.success != drive.DriveOperationStatus.SUCCESS)
                    {
                        return backupResult;
                    }

                    // The default setup always uses the shared-folder storage mode and publishes
                    // to Drive. It never creates a QA companion.
                    var createdState = organization.CreateSetup(
                        setupKind: organization.PrimarySetupKind,
                        displayName: desiredName,
                        description: desiredDescription,
                        gwsUrl: GwsUrl,
                        storageMode: "organization-shared-folder",
                        storageRole: organization.SharedStorageRole,
                        storageRoleStatus: organization.SharedStorageStatusActive,
                        effectiveDate: DateOnly.FromDateTime(DateTime.Today),
                        publishToDrive: true,
                        createQaCompanion: false,
                        options: new organization.OrganizationSetupOptions());

                    // Publishing only counts as successful when the organization is published and
                    // a shared storage folder id came back. Otherwise the backup result is reused
                    // to carry EXCEPTION and the publish error text.
                    if (!createdState.IsPublished || !createdState.SharedStorageFolderId.HasValue())
                    {
                        backupResult.success = drive.DriveOperationStatus.EXCEPTION;
                        backupResult.errorMessage = createdState.PublishErrorMessage;
                        return backupResult;
                    }

                    // Profile metadata is applied only after a confirmed publish, so a failed
                    // publish leaves the profile without these values.
                    organization.ApplyOrganizationProfileMetadata(new organization.OrganizationProfileMetadata(
                        displayName: desiredName,
                        domain: desiredDomain,
                        description: desiredDescription,
                        logoPath: desiredLogoPath));

                    return backupResult;
                }

                // Custom path, with no backup step. Storage mode is "manual-folder-id" only when
                // ChangeFolderId is chosen and CustomFolderId is not blank. ChangeFolderId with an
                // empty id falls back to the shared folder. A QA companion is created only in
                // CreateQa mode.
                var state = organization.CreateSetup(
                    setupKind: organization.PrimarySetupKind,
                    displayName: desiredName,
                    description: desiredDescription,
                    gwsUrl: GwsUrl,
                    storageMode: SelectedCustomStorageMode == CustomStorageModeOption.ChangeFolderId && !string.IsNullOrWhiteSpace(CustomFolderId)
                        ? "manual-folder-id"
                        : "organization-shared-folder",
                    storageRole: organization.SharedStorageRole,
                    storageRoleStatus: organization.SharedStorageStatusActive,
                    effectiveDate: DateOnly.FromDateTime(DateTime.Today),
                    publishToDrive: true,
                    createQaCompanion: SelectedCustomStorageMode == CustomStorageModeOption.CreateQa,
                    options: new organization.OrganizationSetupOptions());

                if (!state.IsPublished || !state.SharedStorageFolderId.HasValue())
                {
                    return new drive.DriveActionResult
                    {
                        success = drive.DriveOperationStatus.EXCEPTION,
                        errorMessage = state.PublishErrorMessage
                    };
                }

                organization.ApplyOrganizationProfileMetadata(new organization.OrganizationProfileMetadata(
                    displayName: desiredName,
                    domain: desiredDomain,
                    description: desiredDescription,
                    logoPath: desiredLogoPath));

                // The success result carries no message. The caller reads only success and
                // errorMessage.
                return new drive.DriveActionResult
                {
                    success = drive.DriveOperationStatus.SUCCESS
                };
            }).ConfigureAwait(true);

            // A failure of any kind shows its message, keeps the wizard open and skips every shell
            // update below.
            if (backupResult.success != drive.DriveOperationStatus.SUCCESS)
            {
                WelcomeSetupMessage = $"Organization creation did not finish. {backupResult.errorMessage}";
                return;
            }

            // The state is applied to the shell before the icon and title are built, because both
            // read OrganizationLogoSource and OrganizationName.
            ApplyOrganizationStateToShell();
            ConsumePendingOrganizationIconLock();
            OrganizationIcon = BuildSafeOrganizationIcon(OrganizationLogoSource);
            Title = $"{global.TITLE} - {OrganizationName}";
            // MARKER_PRIMARY and LOCKED_PORTABLE_DATA_ROOT_ID both receive the shared storage
            // folder id. The locator file id and its signature are copied with it, and the org id
            // and GWS URL are copied as well.
            drive.MARKER_PRIMARY = organization.SharedStorageFolderId;
            drive.LOCKED_PORTABLE_DATA_ROOT_ID = organization.SharedStorageFolderId;
            drive.LOCKED_PORTABLE_ORG_ID = organization.OrgId;
            drive.LOCKED_PORTABLE_GWS_URL = GwsUrl;
            drive.LOCKED_PORTABLE_LOCATOR_FILE_ID = organization.SharedStorageLocatorFileId;
            drive.LOCKED_PORTABLE_LOCATOR_SIGNATURE = organization.SharedStorageLocatorSignature;

            // Runs only when no folder options exist yet and OrgIdList is not empty, since Count 0
            // differing from OrgIdList.Count implies the list has entries. An option is added for
            // each index whose trimmed org id equals the new one, and only if MarkerList has the
            // same length. A CreationDateList of a different length means today's date in
            // yyyy-MM-dd. Example: three org ids, three markers and two dates gives today's date
            // for the match.
            if (GwsFolderOptions.Count == 0 && GwsFolderOptions.Count != gwsdata.OrgIdList.Count)
            {
                for (var i = 0; i < gwsdata.OrgIdList.Count; i++)
                {
                    if (gwsdata.OrgIdList[i].Trim().Equals(organization.OrgId.Trim()) && gwsdata.MarkerList.Count == gwsdata.OrgIdList.Count)
                    {
                        var creationDate = gwsdata.CreationDateList.Count == gwsdata.OrgIdList.Count
                            ? gwsdata.CreationDateList[i]
                            : DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");
                        GwsFolderOptions.Add(new GwsFolderOptionItem(organization.OrgId, gwsdata.MarkerList[i], creationDate));
                    }
                }
            }

            // The lookup ignores case and does not trim, unlike the case-sensitive trimmed match
            // above. It yields null when no option has this org id.
            SelectedGwsFolderOption = GwsFolderOptions.FirstOrDefault(x =>
                x.OrgId.Equals(organization.OrgId, StringComparison.OrdinalIgnoreCase));

            // Settings are saved before the path authorization status is recomputed. Both happen
            // before the wizard panel is hidden.
            SaveSettings();
            UpdateGwsPathAuthorizationStatus();

            IsWelcomeOrganizationSetupVisible = false;
            IsGoogleSignInPageVisible = false;
            SetShellVisibility();
            // The snapshot is labelled with the current BusyMessage, which at this point is the
            // publishing text.
            RegisterSettingsHistorySnapshot(BusyMessage);

            // The profile counts as complete exactly when ProfileValidationWarning is blank. That
            // one flag picks the success text or the warning text.
            var createdProfileIsComplete = string.IsNullOrWhiteSpace(organization.ProfileValidationWarning);

            // Reads the live SetupScenarioMode, not the scenario captured at the start of the
            // method.
            if (SetupScenarioMode == SetupScenario.CreateDefault)
            {
                WelcomeSetupMessage = createdProfileIsComplete
                    ? $"Your organization was created in Google Drive. TOOL was added to Shared with me, and a Shortcut to TOOL was added to My Drive. Organization ID: {organization.OrgId}."
                    : $"Organization created, but the organization profile needs attention. {organization.ProfileValidationWarning}";
            }
            else
            {
                WelcomeSetupMessage = createdProfileIsComplete
                    ? $"Your organization was created in Google Drive. Shortcut to TOOL was added to My Drive. Organization ID: {organization.OrgId}."
                    : $"Organization setup created, but the organization profile needs attention. {organization.ProfileValidationWarning}";
            }

            ShowMainPageSuccessCheckmarkForMoment();
            GMessageBox.Show(this.GetWindow(), WelcomeSetupMessage, "Organization created", GMessageBoxIcon.Information);

            // A pending dashboard request is consumed once. The flag is cleared before
            // ShowDashboard runs.
            if (showDashboardAfterOrganizationChangeRequested)
            {
                showDashboardAfterOrganizationChangeRequested = false;
                ShowDashboard();
            }
        }
        catch (Exception ex)
        {
            WelcomeSetupMessage = $"Organization creation did not finish. {ex.Message}";
        }
        finally
        {
            IsLoading = false;
            IsWelcomeSetupBusy = false;
        }
    }



    /// <summary>
    /// Three branches, each ending the same way: CreateDefault runs six progress steps,
    /// LoadAccounts runs five, and the fallback runs five. Each branch hides the sign-in and wizard
    /// panels, fills the dashboard cards and finishes its progress session. It then strips
    /// DEFAULT_PAGE from the navigation selection and saves the page state. Any exception stops the
    /// sequence and shows the message in the wizard.
    /// </summary>
    [RelayCommand]
    private async Task FinishWelcomeOrganizationSetup()
    {
        try
        {
            // A pending icon lock is queued before the shell is shown. CreateWelcomeOrganization
            // consumes pending locks through ConsumePendingOrganizationIconLock.
            QueuePendingOrganizationIconLock();
            SetShellVisibility();

            if (SetupScenarioMode == SetupScenario.CreateDefault)
            {
                WelcomeSetupMessage = "The organization was created. Loading the app shell and checking the dashboard.";
                IsGoogleSignInPageVisible = false;
                IsWelcomeOrganizationSetupVisible = false;
                IsLoading = true;
                // The session returns an id for the progress updates and an operation token for
                // the final paint wait. The percentages 12, 28, 48, 74, 92 and 100 only drive the
                // progress display.
                var progress = BeginBackgroundProgressSession(null, "Starting dashboard...", 0, "Step 0 of 6");
                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Loading app shell",
                        12,
                        "Step 1 of 6 - preparing app shell and default views.")
                    .ConfigureAwait(false);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Loading columns",
                        28,
                        "Step 2 of 6 - loading saved grid columns.")
                    .ConfigureAwait(false);
                PrepareDefaultViewData(includeTags: false);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Preparing views",
                        48,
                        "Step 3 of 6 - building the dashboard and admin panels.")
                    .ConfigureAwait(false);
                // Tag dashboards are left out here, matching PrepareDefaultViewData with
                // includeTags false. Selection cards are then built from these count cards.
                await PopulateDashboardCountCardsAsync(includeTagDashboards: false).ConfigureAwait(true);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Dashboard cards ready",
                        74,
                        "Step 4 of 6 - loading trash, sensitive users, and IXMELIX placeholders.")
                    .ConfigureAwait(false);
                await PopulateSelectionCardsFromCountCardsAsync().ConfigureAwait(true);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Final checks",
                        92,
                        $"Step 5 of 6 - validating the preloaded dashboard cache for {OrganizationName}.")
                    .ConfigureAwait(false);

                // Preloaded counts are pushed into the cached views only while this instance is
                // still the center view model and the app instance is alive.
                if (ReferenceEquals(centerViewModel, this) && IsAppInstanceAlive)
                {
                    ApplyPreloadedDashboardCountsToCachedViews();
                }

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Dashboard ready",
                        100,
                        $"Step 6 of 6 - dashboard loading complete for {OrganizationName}.")
                    .ConfigureAwait(false);
                // Waits for the 100% state to be painted and for the minimum preload display time
                // before the session is closed.
                await WaitForProgressPaintAndMinimumPreloadDisplayAsync(progress.operationToken).ConfigureAwait(true);
                FinishBackgroundProgressSession(progress.id);

                // Clears only the DEFAULT_PAGE bits and keeps the rest. A selection of
                // DEFAULT_PAGE combined with another flag keeps just that other flag.
                SelectedNavItem = SelectedNavItem & ~NavItem.DEFAULT_PAGE;
                SetShellVisibility();
                CaptureCurrentNavigationSelection();
                SavePageSettingsFromCurrentState();
                return;
            }

            // The LoadAccounts branch fills user and suspension cards, not the general count cards
            // used by CreateDefault.
            if (WelcomeAccountLoadMode == WelcomeAccountLoadOption.LoadAccounts)
            {
                WelcomeSetupMessage = "The organization was created and account files were copied. Loading the app shell and dashboard counts.";
                IsGoogleSignInPageVisible = false;
                IsWelcomeOrganizationSetupVisible = false;
                IsLoading = true;
                var progress = BeginBackgroundProgressSession(null, "Loading dashboard...", 0, "Step 0 of 5");

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Loading app shell",
                        10,
                        "Step 1 of 5 - opening your organization tools.")
                    .ConfigureAwait(false);
                PrepareDefaultViewData(includeTags: false);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Loading columns",
                        25,
                        "Step 2 of 5 - preparing table columns.")
                    .ConfigureAwait(false);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Preparing dashboard",
                        35,
                        "Step 3 of 5 - loading accounts, users, and suspensions.")
                    .ConfigureAwait(false);

                // Both tasks start before either is awaited, so they run at the same time. WhenAll
                // faults if either fails, and that reaches the catch block below.
                var userCountTask = PopulateUserCountCardsAsync();
                var suspendCountTask = PopulateSuspendCountCardsAsync();
                await Task.WhenAll(userCountTask, suspendCountTask).ConfigureAwait(true);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Refreshing counts",
                        80,
                        "Step 4 of 5 - refreshing accounts, users, and suspensions.")
                    .ConfigureAwait(false);
                await PopulateSelectionCardsFromCountCardsAsync().ConfigureAwait(true);

                await UpdateBackgroundProgressAsync(
                        progress.id,
                        "Dashboard ready",
                        100,
                        $"Step 5 of 5 - account files copied for {OrganizationName}.")
                    .ConfigureAwait(false);
                await WaitForProgressPaintAndMinimumPreloadDisplayAsync(progress.operationToken).ConfigureAwait(true);
                FinishBackgroundProgressSession(progress.id);

                SelectedNavItem = SelectedNavItem & ~NavItem.DEFAULT_PAGE;
                SetShellVisibility();
                CaptureCurrentNavigationSelection();
                SavePageSettingsFromCurrentState();
                return;
            }

            // The fallback branch covers every remaining load option. It is the only branch that
            // also refreshes the accounts count cards and sets a final ready message.
            WelcomeSetupMessage = $"The organization was created. Loading the app shell and dashboard counts for {OrganizationName}.";
            IsGoogleSignInPageVisible = false;
            IsWelcomeOrganizationSetupVisible = false;
            IsLoading = true;
            var fallbackProgress = BeginBackgroundProgressSession(null, "Loading dashboard...", 0, "Step 0 of 5");

            await UpdateBackgroundProgressAsync(
                    fallbackProgress.id,
                    "Preparing organization",
                    10,
                    "Step 1 of 5 - confirming the selected Drive organization.")
                .ConfigureAwait(false);

            await UpdateBackgroundProgressAsync(
                    fallbackProgress.id,
                    "Loading identities",
                    25,
                    "Step 2 of 5 - preparing account tables.")
                .ConfigureAwait(false);

            await UpdateBackgroundProgressAsync(
                    fallbackProgress.id,
                    "Loading dashboard",
                    35,
                    "Step 3 of 5 - loading accounts, users, and suspensions.")
                .ConfigureAwait(false);

            var fallbackUserCountTask = PopulateUserCountCardsAsync();
            var fallbackSuspendCountTask = PopulateSuspendCountCardsAsync();
            await Task.WhenAll(fallbackUserCountTask, fallbackSuspendCountTask).ConfigureAwait(true);

            await UpdateBackgroundProgressAsync(
                    fallbackProgress.id,
                    "Refreshing counts",
                    80,
                    "Step 4 of 5 - refreshing recent identity data.")
                .ConfigureAwait(false);
            // Accounts cards are filled after the user and suspension cards, and selection cards
            // last, since they are built from the filled count cards.
            await PopulateAccountsCountCardsAsync().ConfigureAwait(true);
            await PopulateSelectionCardsFromCountCardsAsync().ConfigureAwait(true);

            await UpdateBackgroundProgressAsync(
                    fallbackProgress.id,
                    "Dashboard ready",
                    100,
                    $"Step 5 of 5 - {OrganizationName} is ready.")
                .ConfigureAwait(false);
            await WaitForProgressPaintAndMinimumPreloadDisplayAsync(fallbackProgress.operationToken).ConfigureAwait(true);
            FinishBackgroundProgressSession(fallbackProgress.id);

            SelectedNavItem = SelectedNavItem & ~NavItem.DEFAULT_PAGE;
            SetShellVisibility();
            CaptureCurrentNavigationSelection();
            SavePageSettingsFromCurrentState();
            WelcomeSetupMessage = $"{OrganizationName} is ready. The dashboard counts were prepared for the selected organization.";
        }
        catch (Exception ex)
        {
            WelcomeSetupMessage = $"Setup could not open the dashboard. {ex.Message}";
        }
        finally
        {
            IsWelcomeSetupBusy = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Restores a recovery state saved on this computer. A null result means nothing was saved, and
    /// an information box is shown. On success the token is stored, the code input is shown and the
    /// recovery status is refreshed. Any exception is shown as a warning instead of being thrown.
    /// </summary>
    [RelayCommand]
    private async Task UseRecoveryCode()
    {
        try
        {
            var restoredIdentity = await identityRecoveryService.RestoreLocalRecoveryStateAsync().ConfigureAwait(true);
            if (restoredIdentity == null)
            {
                GMessageBox.Show(
                    this.GetWindow(),
                    "No saved recovery code was found on this computer. Use your recovery kit on Google Drive, then enter the code here.",
                    "No saved recovery code",
                    GMessageBoxIcon.Information);
                return;
            }

            IdentityToken = restoredIdentity;
            RecoveryCodeInputVisible = true;
            await RefreshRecoveryStatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            GMessageBox.Show(this.GetWindow(), ex.Message, "Recovery restore canceled", GMessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The scroll offset is restored before the sidebar changes. An expanded sidebar simply
    /// collapses. A collapsed one toggles its popover and hides the compact strip.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSidebar()
    {
        RestoreScrollViewerOffset(currentPageScrollViewer);

        if (!IsSidebarCollapsed)
        {
            SetSidebarCollapsed(true);
            return;
        }

        IsSidebarPopoverVisible = !IsSidebarPopoverVisible;
        IsSidebarCompactVisible = false;
        // Yields for at least one millisecond so the popover change is processed before the scroll
        // offset is restored a second time.
        await Task.Delay(1).ConfigureAwait(true);
        RestoreScrollViewerOffset(currentPageScrollViewer);
    }

    /// <summary>
    /// Each top-level toggle closes the other top sections first and then flips its own. Opening
    /// one therefore leaves it as the only open section, and toggling an open one closes it.
    /// </summary>
    [RelayCommand]
    private void ToggleDirectorySyncNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.DirectorySync);
        IsDirectorySyncNavigationExpanded = !IsDirectorySyncNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleGoogleWorkspaceNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.GoogleWorkspace);
        IsGoogleWorkspaceNavigationExpanded = !IsGoogleWorkspaceNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleGmailNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.Gmail);
        IsGmailNavigationExpanded = !IsGmailNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleGroupsNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.Groups);
        IsGroupsNavigationExpanded = !IsGroupsNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleCalendarNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.Calendar);
        IsCalendarNavigationExpanded = !IsCalendarNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleDriveNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.Drive);
        IsDriveNavigationExpanded = !IsDriveNavigationExpanded;
    }

    [RelayCommand]
    private void ToggleLicensingNavigation()
    {
        CloseOtherTopNavigationSections(TopNavigationSection.Licensing);
        IsLicensingNavigationExpanded = !IsLicensingNavigationExpanded;
    }

    [RelayCommand]
    private void ShowLicensingOverview()
    {
        CloseTopNavigationMenus();
        // Runs without awaiting. Any exception is sent through NavigationRequested with the
        // licensing overview item and the exception in the event tuple.
        ShowLicensingOverviewAsync().SafeFireAndForget(ex => NavigationRequested?.Invoke(this, new NavigationRequestedEventArgs((NavItem.GOOGLE_LICENSING_OVERVIEW, null, ex))));
    }

    [RelayCommand]
    private async Task ShowLicensingAdminsAsync()
    {
        CloseTopNavigationMenus();
        // Each licensing command closes the menus first and then awaits its Core method.
        // ConfigureAwait(false) does not force the rest back onto the UI context.
        await ShowLicensingAdminsAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingProductsAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingProductsAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingPlansAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingPlansAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingLicensesAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingLicensesAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingOrganizationsAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingOrganizationsAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingInquiriesAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingInquiriesAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingFeedbackAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingFeedbackAsyncCore().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ShowLicensingTermsAsync()
    {
        CloseTopNavigationMenus();
        await ShowLicensingTermsAsyncCore().ConfigureAwait(false);
    }


    /// <summary>
    /// ShowDashboard and ShowUsers set the same nav item and title. Only ShowDashboard saves page
    /// settings and opens the dashboard; ShowUsers opens the accounts view.
    /// </summary>
    [RelayCommand]
    private void ShowDashboard()
    {
        CloseTopNavigationMenus();
        PackageManageUsersPage = false;
        SelectedNavItem = NavItem.MANAGE_USERS_DASHBOARD;
        CurrentPageContextTitle = "Google Workspace - User Management";
        SetShellVisibility();
        SavePageSettingsFromCurrentState();
        CallShowDashboard(this.GetWindow());
    }

    [RelayCommand]
    private void ShowUsers()
    {
        CloseTopNavigationMenus();
        PackageManageUsersPage = false;
        SelectedNavItem = NavItem.MANAGE_USERS_DASHBOARD;
        CurrentPageContextTitle = "Google Workspace - User Management";
        SetShellVisibility();
        CallShowAccounts(this.GetWindow());
    }

    [RelayCommand]
    private void ShowIxmelix()
    {
        CloseTopNavigationMenus();
        NavigateToIxmelixDashboard();
    }

    /// <summary>
    /// Every Directory Sync command expands the section and sets its own nav item. It then either
    /// switches the page inside the landing page that is already shown, by its lowercase key, or
    /// builds the landing page. ShowDirectorySyncLandingPage sets SelectedNavItem to
    /// DIRECTORY_SYNC_OVERVIEW, replacing the item set here.
    /// </summary>
    [RelayCommand]
    private void ShowDirectorySyncOverview()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_OVERVIEW;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("overview");
        }
        else
        {
            ShowDirectorySyncLandingPage("overview", "Directory Sync");
        }
    }

    [RelayCommand]
    private void ShowDirectorySyncUsers()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_USERS;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("users");
        }
        else
        {
            ShowDirectorySyncLandingPage("users", "Directory Sync - Users");
        }
    }

    /// <summary>
    /// Maps the page name to a nav item and to UserInputClass.CurrentData. Any unrecognized name
    /// maps to the overview in both, while CurrentDirectorySyncPage keeps the raw string. Example:
    /// DirectorySyncPageNames.HISTORY gives DIRECTORY_SYNC_HISTORY and stores HISTORY as the
    /// current data. Navigation is raised as an event with no extra payload.
    /// </summary>
    private void ShowDirectorySyncPage(string page)
    {
        CurrentDirectorySyncPage = page;
        var navItem = page switch
        {
            DirectorySyncPageNames.USERS => NavItem.DIRECTORY_SYNC_USERS,
            DirectorySyncPageNames.CONTACTS => NavItem.DIRECTORY_SYNC_CONTACTS,
            DirectorySyncPageNames.COMPARE => NavItem.DIRECTORY_SYNC_COMPARE,
            DirectorySyncPageNames.NEVER_SYNC => NavItem.DIRECTORY_SYNC_NEVER_SYNC,
            DirectorySyncPageNames.ORGANIZATIONS => NavItem.DIRECTORY_SYNC_ORGANIZATIONS,
            DirectorySyncPageNames.SETTINGS => NavItem.DIRECTORY_SYNC_SETTINGS,
            DirectorySyncPageNames.HISTORY => NavItem.DIRECTORY_SYNC_HISTORY,
            _ => NavItem.DIRECTORY_SYNC_OVERVIEW
        };

        UserInputClass.CurrentData = page switch
        {
            DirectorySyncPageNames.USERS => DirectorySyncPageNames.USERS,
            DirectorySyncPageNames.CONTACTS => DirectorySyncPageNames.CONTACTS,
            DirectorySyncPageNames.COMPARE => DirectorySyncPageNames.COMPARE,
            DirectorySyncPageNames.NEVER_SYNC => DirectorySyncPageNames.NEVER_SYNC,
            DirectorySyncPageNames.ORGANIZATIONS => DirectorySyncPageNames.ORGANIZATIONS,
            DirectorySyncPageNames.SETTINGS => DirectorySyncPageNames.SETTINGS,
            DirectorySyncPageNames.HISTORY => DirectorySyncPageNames.HISTORY,
            _ => DirectorySyncPageNames.OVERVIEW
        };

        CloseTopNavigationMenus();
        PackageManageUsersPage = false;
        SelectedNavItem = navItem;

        SetShellVisibility();
        // The route title has to be set before SavePageSettingsFromCurrentState so the saved page
        // state includes it.
        SetRouteTitle(GetDirectorySyncRouteTitle(page));
        SavePageSettingsFromCurrentState();
        NavigationRequested?.Invoke(this, new NavigationRequestedEventArgs((navItem, null, null)));
    }

    /// <summary>
    /// Stores the raw page key in both the page field and CurrentData. A new landing view is
    /// created on every call, bound to the shared DirectorySyncLandingPageViewModel, whose
    /// CurrentPage is set before navigating.
    /// </summary>
    private void ShowDirectorySyncLandingPage(string page, string routeTitle)
    {
        CurrentDirectorySyncPage = page;
        UserInputClass.CurrentData = page;

        CloseTopNavigationMenus();
        PackageManageUsersPage = false;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_OVERVIEW;
        DirectorySyncLandingPageViewModel.CurrentPage = page;

        SetShellVisibility();
        SetRouteTitle(routeTitle);
        SavePageSettingsFromCurrentState();
        NavigateCenterTo(new DirectorySyncLandingPage { DataContext = DirectorySyncLandingPageViewModel }, routeTitle);
    }

    /// <summary>
    /// Unlike the other page commands, this one neither resets PackageManageUsersPage nor saves
    /// page settings before opening the view.
    /// </summary>
    [RelayCommand]
    private void ShowSensitiveUsers()
    {
        CloseTopNavigationMenus();
        SelectedNavItem = NavItem.MANAGE_SENSITIVE_USERS_DASHBOARD;
        CallShowSensitiveUsers(this.GetWindow());
    }

    [RelayCommand]
    private void ShowDirectorySyncOrganizations()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_ORGANIZATIONS;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("organizations");
        }
        else
        {
            ShowDirectorySyncLandingPage("organizations", "Directory Sync - Organizations");
        }
    }

    [RelayCommand]
    private void ShowDirectorySyncContacts()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_CONTACTS;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("contacts");
        }
        else
        {
            ShowDirectorySyncLandingPage("contacts", "Directory Sync - Contacts");
        }
    }

    [RelayCommand]
    private void ShowDirectorySyncNeverSync()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_NEVER_SYNC;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("neversync");
        }
        else
        {
            ShowDirectorySyncLandingPage("neversync", "Directory Sync - Never Sync");
        }
    }

    [RelayCommand]
    private void ShowDirectorySyncHistory()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_HISTORY;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("history");
        }
        else
        {
            ShowDirectorySyncLandingPage("history", "Directory Sync - History");
        }
    }

    [RelayCommand]
    private void ShowDirectorySyncSettings()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_SETTINGS;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("settings");
        }
        else
        {
            ShowDirectorySyncLandingPage("settings", "Directory Sync - Settings");
        }
    }

    [RelayCommand]
    private void ShowDirectorySyncCompare()
    {
        IsDirectorySyncNavigationExpanded = true;
        SelectedNavItem = NavItem.DIRECTORY_SYNC_COMPARE;
        if (IsDirectorySyncLandingContext)
        {
            DirectorySyncLandingPageViewModel.SelectPageCommand.Execute("compare");
        }
        else
        {
            ShowDirectorySyncLandingPage("compare", "Directory Sync - Compare");
        }
    }

    /// <summary>
    /// The same page-to-item mapping is computed twice, once for SelectedNavItem and once for the
    /// navigation event. Any name without its own arm resolves to GMAIL_ADMIN. SetShellVisibility
    /// runs after CurrentGmailPage is set.
    /// </summary>
    private void ShowGmailNavPage(string page)
    {
        UserInputClass.CurrentData = page;
        CloseTopNavigationMenus();
        PackageManageUsersPage = false;
        SelectedNavItem = page switch
        {
            GmailPageNames.DELEGATION => NavItem.GMAIL_DELEGATION,
            GmailPageNames.VACATION => NavItem.GMAIL_VACATION,
            GmailPageNames.FORWARDING => NavItem.GMAIL_FORWARDING,
            GmailPageNames.SENDAS => NavItem.GMAIL_SENDAS,
            GmailPageNames.SIGNATURE => NavItem.GMAIL_SIGNATURE,
            _ => NavItem.GMAIL_ADMIN
        };
        CurrentGmailPage = page;

        SetShellVisibility();
        var navItem = page switch
        {
            GmailPageNames.DELEGATION => NavItem.GMAIL_DELEGATION,
            GmailPageNames.VACATION => NavItem.GMAIL_VACATION,
            GmailPageNames.FORWARDING => NavItem.GMAIL_FORWARDING,
            GmailPageNames.SENDAS => NavItem.GMAIL_SENDAS,
            GmailPageNames.SIGNATURE => NavItem.GMAIL_SIGNATURE,
            _ => NavItem.GMAIL_ADMIN
        };
        SetRouteTitle(GetGmailRouteTitle(page));
        SavePageSettingsFromCurrentState();
        NavigationRequested?.Invoke(this, new NavigationRequestedEventArgs((navItem, null, null)));
    }

    [RelayCommand]
    private void ShowGmail()
    {
        // Only ShowGmail expands the Gmail section first. It passes GmailPageNames.GMAIL, which
        // has no arm of its own and so resolves to GMAIL_ADMIN.
        IsGmailNavigationExpanded = true;
        CloseTopNavigationMenus();
        ShowGmailNavPage(GmailPageNames.GMAIL);
    }

    [RelayCommand]
    private void ShowGmailDelegationNav()
    {
        // The Gmail sub-page commands close the menus, and ShowGmailNavPage closes them again
        // before routing.
        CloseTopNavigationMenus();
        ShowGmailNavPage(GmailPageNames.DELEGATION);
    }

    [RelayCommand]
    private void ShowGmailVacationNav()
    {
        CloseTopNavigationMenus();
        ShowGmailNavPage(GmailPageNames.VACATION);
    }

    [RelayCommand]
    private void ShowGmailForwardingNav()
    {
        CloseTopNavigationMenus();
        ShowGmailNavPage(GmailPageNames.FORWARDING);
    }

    [RelayCommand]
    private void ShowGmailSendAsNav()
    {
        CloseTopNavigationMenus();
        ShowGmailNavPage(GmailPageNames.SENDAS);
    }

    [RelayCommand]
    private void ShowGmailSignatureNav()
    {
        CloseTopNavigationMenus();
        ShowGmailNavPage(GmailPageNames.SIGNATURE);
    }
}

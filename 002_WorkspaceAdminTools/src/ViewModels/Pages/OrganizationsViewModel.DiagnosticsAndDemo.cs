/*
 * Keeps connector diagnostic results in two places: a per-organization state dictionary that is
 * persisted, and the bound DiagnosticResults list. It also refreshes the default source and
 * destination labels, builds the upcoming delegate-review rows, and runs demo-mode versions of the
 * Management Group, Generic ID and Freelancer operations against the shared in-memory DemoState.
 * Each async operation starts with BeginOrganizationViewOperation, and a
 * StaleOrganizationViewException is caught and ignored, so an operation that has been superseded
 * ends quietly. Demo writes call EnsureOrganizationWriteAllowed first, change DemoState, and then
 * rebuild the bound collections and suggestion lists from it.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using WorkspaceAdminTools.Core.Connectors.Diagnostics;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Records one progress step for an organization that may not be on screen. When a final result
    /// is passed, the row is matched by its name. Otherwise the first row whose name appears in the
    /// message is used, in list order; for example, "Testing Gmail Settings" matches "Gmail
    /// Settings". If no row matches, only the connection status changes.
    /// </summary>
    private void UpdateStoredDiagnosticProgress(
        Guid organizationId,
        string message,
        ConnectorDiagnosticResult? result)
    {
        // An organization that has never been tested gets the six default rows. This gives its
        // progress messages a slot to land in.
        if (!_diagnosticStates.TryGetValue(organizationId, out var state))
        {
            state = new OrganizationDiagnosticState
            {
                Results = CreateDefaultDiagnostics()
            };
            _diagnosticStates[organizationId] = state;
        }

        var target = state.Results.FirstOrDefault(item =>
            result is not null
                ? string.Equals(item.Name, result.Name, StringComparison.OrdinalIgnoreCase)
                : message.Contains(item.Name, StringComparison.OrdinalIgnoreCase));

        if (target is not null)
        {
            var index = state.Results.IndexOf(target);
            // A final result replaces the row as is. A progress-only message becomes a Running
            // copy that keeps the row's key, description, suggested action and required flag.
            state.Results[index] = result ?? new ConnectorDiagnosticResult
            {
                Key = target.Key,
                Name = target.Name,
                Description = target.Description,
                Status = ConnectorDiagnosticStatus.Running,
                Message = message,
                SuggestedAction = target.SuggestedAction,
                IsRequired = target.IsRequired
            };
        }

        // The status is set and the whole dictionary is saved on every call, even when no row
        // matched.
        state.ConnectionStatus = message;
        _diagnosticStateStore.Save(_diagnosticStates);
    }
    /// <summary>
    /// Builds the six default rows, all NotRun, with SuggestedAction and IsRequired left at their
    /// defaults. Their order decides which row wins when a progress message contains more than one
    /// name.
    /// </summary>
    private static List<ConnectorDiagnosticResult> CreateDefaultDiagnostics() =>
        new[]
        {
            new { Key = "directory", Name = "Directory Users" },
            new { Key = "gmail-delegation", Name = "Gmail Delegation" },
            new { Key = "gmail-settings", Name = "Gmail Settings" },
            new { Key = "calendar", Name = "Calendar" },
            new { Key = "drive", Name = "Drive" },
            new { Key = "reports", Name = "Reports" }
        }.Select(item => new ConnectorDiagnosticResult
        {
            Key = item.Key,
            Name = item.Name,
            Description = $"Tests {item.Name} read access.",
            Status = ConnectorDiagnosticStatus.NotRun,
            Message = "Not tested. Click Test connection to run this diagnostic."
        }).ToList();

    /// <summary>
    /// The on-screen counterpart of UpdateStoredDiagnosticProgress. Final results go through
    /// ReplaceDiagnostic, which can add rows. A message that names no existing row is dropped, and
    /// no row is created for it.
    /// </summary>
    private void UpdateDiagnosticProgress(string message, ConnectorDiagnosticResult? result)
    {
        if (result is not null)
        {
            ReplaceDiagnostic(result);
            return;
        }

        var target = DiagnosticResults.FirstOrDefault(item =>
            message.Contains(item.Name, StringComparison.OrdinalIgnoreCase));

        if (target is null)
        {
            return;
        }

        var index = DiagnosticResults.IndexOf(target);
        DiagnosticResults[index] = new ConnectorDiagnosticResult
        {
            Key = target.Key,
            Name = target.Name,
            Description = target.Description,
            Status = ConnectorDiagnosticStatus.Running,
            Message = message,
            SuggestedAction = target.SuggestedAction,
            IsRequired = target.IsRequired
        };
    }

    /// <summary>
    /// Matches rows by name, ignoring case. A result with an unknown name is appended at the end,
    /// so the list can grow past the default rows.
    /// </summary>
    private void ReplaceDiagnostic(ConnectorDiagnosticResult result)
    {
        var existing = DiagnosticResults.FirstOrDefault(item =>
            string.Equals(item.Name, result.Name, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            DiagnosticResults.Add(result);
            return;
        }

        var index = DiagnosticResults.IndexOf(existing);
        DiagnosticResults[index] = result;
    }

    /// <summary>
    /// Splits on CR and LF and drops empty pieces, so "\r\nAccess denied\r\nDetails" yields "Access
    /// denied". An empty or newline-only value yields the fallback text.
    /// </summary>
    private static string FirstLine(string value) =>
        value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
        ?? "No reason was returned.";


    /// <summary>
    /// Reloads the saved defaults and shows their display names. It also flags whether the selected
    /// organization is the default source or the default destination.
    /// </summary>
    private async Task RefreshDefaultSelectionStateAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();

            var document = await operation.Await(_organizationService.LoadAsync());
            // A value that does not parse, or that matches no loaded organization, ends in "Not
            // selected". When nothing is selected, the null-lifted comparisons below give false.
            Guid.TryParse(document.DefaultSourceOrganizationId, out var sourceId);
            Guid.TryParse(document.DefaultDestinationOrganizationId, out var destinationId);
            var source = Organizations.FirstOrDefault(organization => organization.Id == sourceId);
            var destination = Organizations.FirstOrDefault(organization => organization.Id == destinationId);

            DefaultSourceName = source?.DisplayName ?? "Not selected";
            DefaultDestinationName = destination?.DisplayName ?? "Not selected";
            IsSelectedDefaultSource = SelectedOrganization?.Id == sourceId;
            IsSelectedDefaultDestination = SelectedOrganization?.Id == destinationId;
        }
        catch (StaleOrganizationViewException)
        {
        }
    }
    /// <summary>
    /// Set from outside and called with the mailbox email and the delegate email. While it is null,
    /// the row actions finish at once and do nothing.
    /// </summary>
    public Func<string, string, Task>? OpenDelegationReviewAsync { get; set; }

    private async Task RefreshDelegationReviewActionsAsync(string org)
    {
        var operation = BeginOrganizationViewOperation();
        // The rows are cleared before the permission check. A role without access therefore sees
        // an empty list, not rows from a previous load.
        DelegationReviewActions.Clear();

        if (_organizationLicensingClient is null || !OrganizationPermissionService.HasActivePermission(OrganizationPermission.GmailDelegationView))
        {
            DelegationReviewStatus = "Delegate reviews are unavailable for this role.";
            return;
        }

        try
        {
            var policies = await operation.Await(_organizationLicensingClient.GetDelegationPoliciesAsync(org));
            var now = DateTimeOffset.UtcNow;

            // Keeps policies that are not Removed and that expire within five days on either side
            // of now. If now is the 10th, expiries from the 5th to the 15th qualify. Policies with
            // no expiry, or that expired earlier, are skipped. Rows are listed earliest first.
            foreach (var policy in policies
                .Where(policy => policy.State != "Removed"
                    && policy.ExpiresUtc is DateTimeOffset expires
                    && expires >= now.AddDays(-5)
                    && expires <= now.AddDays(5))
                .OrderBy(policy => policy.ExpiresUtc!.Value))
            {
                // Each row's action captures its own policy, so opening a row passes that row's
                // mailbox and delegate.
                DelegationReviewActions.Add(new DelegationReviewActionRow(
                    policy,
                    () => OpenDelegationReviewAsync?.Invoke(policy.MailboxEmail, policy.DelegateEmail) ?? Task.CompletedTask));
            }

            DelegationReviewStatus = $"{DelegationReviewActions.Count:N0} delegated access review(s) due or coming up in the next 5 days. Expired access remains in place until an administrator removes it.";
        }
        catch (StaleOrganizationViewException)
        {
        }
        catch (Exception ex)
        {
            // The error is shown only while this load is still the current one. This stops an
            // older failure from overwriting the status of a newer view.
            if (operation.IsCurrent)
            {
                DelegationReviewStatus = "Delegate reviews could not be loaded: " + ex.Message;
            }
        }
    }


    /// <summary>
    /// Read from DemoModeRuntime.Current on each access. Every demo method reads and changes this
    /// shared object directly.
    /// </summary>
    private Services.Demo.DemoOrganizationState DemoState => Services.Demo.DemoModeRuntime.Current;

    /// <summary>
    /// Rebuilds the user lookups from the demo users. For duplicate emails the last user wins, and
    /// for duplicate display names the first wins. Each suggestion list is then re-filtered with
    /// empty text, and the three Management Group name lists are refilled in case-insensitive
    /// order.
    /// </summary>
    private void DemoRefreshSuggestions()
    {
        _accountGovernanceDirectoryUsers.Clear();
        _accountGovernanceUsersByEmail.Clear();
        _accountGovernanceUsersByDisplayName.Clear();
        foreach (var user in DemoState.Users)
        {
            _accountGovernanceDirectoryUsers.Add(user);
            _accountGovernanceUsersByEmail[user.Email] = user;
            if (!string.IsNullOrWhiteSpace(user.DisplayName) && !_accountGovernanceUsersByDisplayName.ContainsKey(user.DisplayName))
            {
                _accountGovernanceUsersByDisplayName[user.DisplayName] = user;
            }
        }
        FilterAccountGovernanceEmailSuggestions("", GenericIdEmailSuggestions);
        FilterAccountGovernanceDisplayNameSuggestions("", GenericIdDisplayNameSuggestions);
        FilterAccountGovernanceEmailSuggestions("", GenericIdOwnerSuggestions);
        FilterAccountGovernanceEmailSuggestions("", FreelancerEmailSuggestions);
        FilterAccountGovernanceDisplayNameSuggestions("", FreelancerDisplayNameSuggestions);
        FilterAccountGovernanceEmailSuggestions("", FreelancerPmSuggestions);
        AccountGovernanceManagementGroupSuggestions.Clear();
        GenericIdManagementGroupSuggestions.Clear();
        FreelancerManagementGroupSuggestions.Clear();
        foreach (var value in DemoState.ManagementGroups.Select(x => x.DisplayName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            AccountGovernanceManagementGroupSuggestions.Add(value);
            GenericIdManagementGroupSuggestions.Add(value);
            FreelancerManagementGroupSuggestions.Add(value);
        }
    }

    /// <summary>
    /// Completes synchronously, so awaiting it adds no delay. OrganizationalUnits is cleared before
    /// DecorateManagementGroups, so the count in the status reflects only what that call put back.
    /// </summary>
    private Task DemoRefreshManagementGroupsAsync()
    {
        _allManagementGroups.Clear();
        _allManagementGroups.AddRange(DemoState.ManagementGroups);
        OrganizationalUnits.Clear();
        DecorateManagementGroups();
        OuStatus = $"Loaded {OrganizationalUnits.Count:N0} Management Groups.";
        OnPropertyChanged(nameof(CanEditOuGovernance));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks inputs in this order: the name is required and only sets a status, then the parent is
    /// validated, then every member must be a demo user. The InvalidOperationException for unknown
    /// members is not caught here and reaches the caller.
    /// </summary>
    private async Task DemoSaveManagementGroupAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var displayName = (OuDisplayName ?? "").Trim();
            if (displayName.Length == 0)
            {
                OuStatus = "Enter a Management Group name.";
                return;
            }
            var members = ParseManagementGroupEmails(OuMemberEmails);
            ValidateManagementGroupParent(SelectedOrganizationalUnit?.ManagementGroupId ?? "", OuParentManagementGroupId);
            var valid = DemoState.Users.Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var invalid = members.Where(x => !valid.Contains(x)).ToArray();
            if (invalid.Length > 0)
            {
                throw new InvalidOperationException("These members are not demo users: " + string.Join(", ", invalid));
            }
            // The group to update is found by the selected unit's id. With no selection, or an
            // unknown id, a new group is made with an id such as "MG-DEMO-" plus the first eight
            // hex characters of a new GUID in upper case.
            var existing = SelectedOrganizationalUnit is null ? null : DemoState.ManagementGroups.FirstOrDefault(x => string.Equals(x.ManagementGroupId, SelectedOrganizationalUnit.ManagementGroupId, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new CloudOrganizationalUnitGovernance
                {
                    ManagementGroupId = "MG-DEMO-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                    OrganizationalUnitPath = displayName
                };
                DemoState.ManagementGroups.Add(existing);
            }
            existing.DisplayName = displayName;
            // The path is set from the name only when it is blank. Renaming an existing group
            // therefore keeps its old path, which is the key that
            // DemoApplyManagementGroupMovesAsync matches on.
            existing.OrganizationalUnitPath = string.IsNullOrWhiteSpace(existing.OrganizationalUnitPath) ? displayName : existing.OrganizationalUnitPath;
            existing.ParentManagementGroupId = (OuParentManagementGroupId ?? "").Trim();
            existing.OwnerEmail = (OuOwnerEmail ?? "").Trim();
            existing.AdministratorEmails = ParseManagementGroupEmails(OuAdministratorEmails);
            existing.MemberEmails = members;
            existing.GoogleGroupEmails = ParseManagementGroupEmails(OuGoogleGroupEmails);
            existing.DirectOnlyGoogleGroupEmails = ParseManagementGroupEmails(OuDirectOnlyGoogleGroupEmails);
            existing.SyncToCore = OuSyncToCore;
            existing.UpdatedAt = DateTimeOffset.Now;
            NotificationService.ShowSuccess("Management Group saved", displayName + " (simulated)");
            await operation.Await(DemoRefreshManagementGroupsAsync());
            // The refresh rebuilt OrganizationalUnits, so the saved group is selected again by id.
            // This lookup compares case-sensitively, unlike the case-insensitive lookup above.
            SelectedOrganizationalUnit = OrganizationalUnits.FirstOrDefault(x => x.ManagementGroupId == existing.ManagementGroupId);
            DemoRefreshSuggestions();
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Keys are Management Group paths, matched ignoring case, and unknown paths are skipped.
    /// Emails are added only when not already members, and no group's list is reduced here. For
    /// example, ["a@x", "A@x", "b@x"] where b@x is already a member counts 1 moved.
    /// </summary>
    private async Task DemoApplyManagementGroupMovesAsync(IReadOnlyDictionary<string, List<string>> pendingMoves)
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            var moved = 0;
            foreach (var move in pendingMoves)
            {
                var ou = DemoState.ManagementGroups.FirstOrDefault(x => string.Equals(x.OrganizationalUnitPath, move.Key, StringComparison.OrdinalIgnoreCase));
                if (ou is null) continue;
                foreach (var email in move.Value.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!ou.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase))
                    {
                        ou.MemberEmails.Add(email);
                        moved++;
                    }
                }
            }
            await operation.Await(DemoRefreshManagementGroupsAsync());
            NotificationService.ShowSuccess("Management Group members moved", $"Moved {moved:N0} member(s) (simulated).");
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Returns quietly when nothing is selected, but only after the write check. The selected id is
    /// read inside RemoveAll before the selection is cleared, and the suggestions are rebuilt so
    /// the removed group's name disappears.
    /// </summary>
    private async Task DemoDeleteManagementGroupAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            if (SelectedOrganizationalUnit is null) return;
            DemoState.ManagementGroups.RemoveAll(x => string.Equals(x.ManagementGroupId, SelectedOrganizationalUnit.ManagementGroupId, StringComparison.OrdinalIgnoreCase));
            SelectedOrganizationalUnit = null;
            await operation.Await(DemoRefreshManagementGroupsAsync());
            DemoRefreshSuggestions();
            NotificationService.ShowSuccess("Management Group removed", "Simulated only.");
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Refreshes the suggestions first, then lists the demo Generic IDs sorted by display name. The
    /// rows are the DemoState objects themselves, so the group display name set here is also stored
    /// on them. FilteredGenericIds is raised because it depends on the rebuilt list.
    /// </summary>
    private Task DemoRefreshGenericIdsAsync()
    {
        DemoRefreshSuggestions();
        GenericIds.Clear();
        foreach (var id in DemoState.GenericIds.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            id.ManagementGroupDisplayName = ManagementGroupEditorValue(id.ManagementGroupId);
            GenericIds.Add(id);
        }
        GenericIdPageStatus = $"Loaded {GenericIds.Count:N0} Generic IDs.";
        OnPropertyChanged(nameof(FilteredGenericIds));
        DemoRefreshActionCenter();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Required fields are checked first, then the validation frequency. For the frequency, "30" is
    /// accepted while "0" and "abc" are rejected with a status and no change.
    /// </summary>
    private async Task DemoSaveGenericIdAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            if (string.IsNullOrWhiteSpace(GenericIdEmail) || string.IsNullOrWhiteSpace(GenericIdPurpose) || string.IsNullOrWhiteSpace(GenericIdOwnerEmail))
            {
                GenericIdPageStatus = "Account email, purpose, and owner are required.";
                return;
            }
            if (!int.TryParse(GenericIdValidationFrequencyDays, out var frequency) || frequency < 1)
            {
                GenericIdPageStatus = "Validation frequency must be a whole number greater than 0.";
                return;
            }
            var groupId = ResolveManagementGroupId(GenericIdManagementGroup);
            // The trimmed email, ignoring case, is the key. Saving an email that already exists
            // updates that entry instead of adding a second one, and a new entry gets a
            // "USR-DEMO-GEN-" id.
            var existing = DemoState.GenericIds.FirstOrDefault(x => string.Equals(x.Email, GenericIdEmail.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new CloudGenericIdGovernance { WatId = "USR-DEMO-GEN-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() };
                DemoState.GenericIds.Add(existing);
            }
            existing.Email = GenericIdEmail.Trim();
            existing.DisplayName = GenericIdDisplayName.Trim();
            existing.Purpose = GenericIdPurpose.Trim();
            existing.OwnerEmail = GenericIdOwnerEmail.Trim();
            existing.ManagementGroupId = groupId;
            existing.ManagementGroupDisplayName = ManagementGroupEditorValue(groupId);
            existing.ValidationFrequencyDays = frequency;
            existing.OptionalShutdownUtc = GenericIdShutdownDate;
            existing.Status = GenericIdStatus;
            existing.Notes = GenericIdNotes;
            existing.UpdatedUtc = DateTimeOffset.Now;
            // Runs after the group id is stored, so the account's Management Group membership
            // follows the saved group. The editor is then closed and cleared before the list is
            // reloaded.
            DemoSyncMembership(existing.Email, groupId);
            IsGenericIdEditorOpen = false;
            SelectedGenericId = null;
            ClearGenericIdEditor();
            NotificationService.ShowSuccess("Generic ID saved", existing.Email + " (simulated)");
            await operation.Await(DemoRefreshGenericIdsAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Removes every Generic ID with the selected email. It also strips that email from every
    /// Management Group's member list, so no membership is left pointing at the removed account.
    /// </summary>
    private async Task DemoDeleteGenericIdAsync()
    {
        var operation = BeginOrganizationViewOperation();
        try
        {
            operation.ThrowIfStale();
            Services.Demo.DemoModeRuntime.EnsureOrganizationWriteAllowed();
            if (SelectedGenericId is null) return;
            var email = SelectedGenericId.Email;
            DemoState.GenericIds.RemoveAll(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
            foreach (var ou in DemoState.ManagementGroups)
            {
                ou.MemberEmails.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
            }
            SelectedGenericId = null;
            NotificationService.ShowSuccess("Generic ID removed", "Simulated only.");
            await operation.Await(DemoRefreshGenericIdsAsync());
        }
        catch (StaleOrganizationViewException)
        {
        }
    }

    /// <summary>
    /// Mirrors DemoRefreshGenericIdsAsync for freelancers. It also shows the PMO emails as one
    /// comma-separated string.
    /// </summary>
    private Task DemoRefreshFreelancersAsync()
    {
        DemoRefreshSuggestions();
        Freelancers.Clear();
        foreach (var item in DemoState.Freelancers.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            item.ManagementGroupDisplayName = ManagementGroupEditorValue(item.ManagementGroupId);
            Freelancers.Add(item);
        }
        PmoEmails = string.Join(", ", DemoState.PmoEmails);
        FreelancerPageStatus = $"Loaded {Freelancers.Count:N0} Freelancers.";
        DemoRefreshActionCenter();
        return Task.CompletedTask;
    }
}

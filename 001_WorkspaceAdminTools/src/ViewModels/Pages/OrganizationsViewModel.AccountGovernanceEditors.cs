/*
 * Feeds autocomplete suggestions and auto-fill to two account editors on the organizations page,
 * one for generic IDs and one for freelancers, and opens, loads, clears and refreshes those
 * editors. RefreshAccountGovernanceSuggestionsAsync fills a cached directory user list and two
 * lookup dictionaries, one keyed by email and one by display name. The filter methods rebuild the
 * bound suggestion collections from that shared cache, and the apply methods use the dictionaries
 * to map a picked suggestion back to a user. Queued filters post their work to the UI dispatcher
 * and skip it if the field text has changed in the meantime. Management groups are converted
 * between stored IDs and display text through OrganizationalUnits, in both directions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds the cached directory state and every suggestion list from the active organization's
    /// users. In demo mode it hands off to DemoRefreshSuggestions, and with no active organization
    /// it returns and leaves the existing state as it is.
    /// </summary>
    private async Task RefreshAccountGovernanceSuggestionsAsync()
    {
        if (DemoModeRuntime.IsActive)
        {
            DemoRefreshSuggestions();
            await Task.CompletedTask;
            return;
        }
        var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
        if (organization is null) return;
        try
        {
            // The caches are cleared only after this fetch succeeds, so if it throws, the previous
            // suggestions stay in place and only the two page status texts report the error.
            var users = await _accountGovernanceUserAdminService.GetUsersAsync(organization, OrganizationPermission.ManageOrganization, CancellationToken.None);
            _accountGovernanceDirectoryUsers.Clear();
            _accountGovernanceUsersByEmail.Clear();
            _accountGovernanceUsersByDisplayName.Clear();
            // Users without an email are dropped, because email is the key that every suggestion
            // path relies on.
            foreach (var user in users.Where(u => !string.IsNullOrWhiteSpace(u.Email)))
            {
                _accountGovernanceDirectoryUsers.Add(user);
                var email = user.Email.Trim();
                // A later user with the same trimmed email replaces the earlier entry in this
                // lookup.
                _accountGovernanceUsersByEmail[email] = user;
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    var displayName = user.DisplayName.Trim();
                    // The first user wins a shared display name: if two users are both shown as
                    // 'Support', the lookup keeps whichever one came first in the fetch order.
                    if (!_accountGovernanceUsersByDisplayName.ContainsKey(displayName)) _accountGovernanceUsersByDisplayName[displayName] = user;
                }
            }
            // An empty query lists all cached users, up to 100, so each email and name field
            // starts with a full list; the owner and PM fields are email lists too.
            FilterAccountGovernanceEmailSuggestions(string.Empty, GenericIdEmailSuggestions);
            FilterAccountGovernanceDisplayNameSuggestions(string.Empty, GenericIdDisplayNameSuggestions);
            FilterAccountGovernanceEmailSuggestions(string.Empty, GenericIdOwnerSuggestions);
            FilterAccountGovernanceEmailSuggestions(string.Empty, FreelancerEmailSuggestions);
            FilterAccountGovernanceDisplayNameSuggestions(string.Empty, FreelancerDisplayNameSuggestions);
            FilterAccountGovernanceEmailSuggestions(string.Empty, FreelancerPmSuggestions);
            AccountGovernanceManagementGroupSuggestions.Clear();
            GenericIdManagementGroupSuggestions.Clear();
            FreelancerManagementGroupSuggestions.Clear();
            // Each unit appears under its display name, or under its ID when the name is blank.
            // Entries that differ only in case collapse into one, so 'Sales' and 'sales' give a
            // single entry, and all three lists receive the same sorted contents.
            foreach (var unit in OrganizationalUnits.Select(x => string.IsNullOrWhiteSpace(x.DisplayName) ? x.ManagementGroupId : x.DisplayName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                AccountGovernanceManagementGroupSuggestions.Add(unit);
                GenericIdManagementGroupSuggestions.Add(unit);
                FreelancerManagementGroupSuggestions.Add(unit);
            }
        }
        catch (Exception ex)
        {
            GenericIdPageStatus = "User suggestions could not be loaded: " + ex.Message;
            FreelancerPageStatus = "User suggestions could not be loaded: " + ex.Message;
        }
    }

    /// <summary>
    /// Matches the query against email, display name, first name and last name, so typing a surname
    /// brings up that user's email. Results are ordered by display name and then email,
    /// de-duplicated ignoring case, and capped at 100. The target is cleared and refilled in place,
    /// so bound controls keep the same collection instance.
    /// </summary>
    private void FilterAccountGovernanceEmailSuggestions(string query, ObservableCollection<string> target)
    {
        var search = query?.Trim() ?? string.Empty;
        var results = _accountGovernanceDirectoryUsers
            .Where(user => search.Length == 0 || user.Email.Contains(search, StringComparison.OrdinalIgnoreCase) || user.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) || user.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase) || user.LastName.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(user => user.DisplayName).ThenBy(user => user.Email).Select(user => user.Email).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        target.Clear(); foreach (var item in results) target.Add(item);
    }
    /// <summary>
    /// Uses the same matching as the email filter but returns display names and skips users whose
    /// display name is blank; two users with the same display name produce one entry.
    /// </summary>
    private void FilterAccountGovernanceDisplayNameSuggestions(string query, ObservableCollection<string> target)
    {
        var search = query?.Trim() ?? string.Empty;
        var results = _accountGovernanceDirectoryUsers
            .Where(user => !string.IsNullOrWhiteSpace(user.DisplayName) && (search.Length == 0 || user.Email.Contains(search, StringComparison.OrdinalIgnoreCase) || user.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) || user.FirstName.Contains(search, StringComparison.OrdinalIgnoreCase) || user.LastName.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(user => user.DisplayName).ThenBy(user => user.Email).Select(user => user.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        target.Clear(); foreach (var item in results) target.Add(item);
    }
    /// <summary>
    /// Skips filtering when the text already equals a known email, ignoring case and surrounding
    /// spaces, so choosing a suggestion does not shrink the list to that one item. Otherwise the
    /// filter is posted to the UI thread and runs only if currentValue still returns the same text.
    /// For example, typing 'a' and then 'ab' quickly leaves the earlier 'a' post doing nothing.
    /// </summary>
    private void QueueAccountGovernanceEmailFilter(string value, ObservableCollection<string> target, Func<string> currentValue)
    {
        if (_accountGovernanceDirectoryUsers.Any(user => user.Email.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))) return;
        Dispatcher.UIThread.Post(() => { if (string.Equals(value, currentValue(), StringComparison.Ordinal)) FilterAccountGovernanceEmailSuggestions(value, target); });
    }
    /// <summary>
    /// Display-name counterpart of the email queue, with the same exact-match skip and the same
    /// staleness check.
    /// </summary>
    private void QueueAccountGovernanceDisplayNameFilter(string value, ObservableCollection<string> target, Func<string> currentValue)
    {
        if (_accountGovernanceDirectoryUsers.Any(user => user.DisplayName.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))) return;
        Dispatcher.UIThread.Post(() => { if (string.Equals(value, currentValue(), StringComparison.Ordinal)) FilterAccountGovernanceDisplayNameSuggestions(value, target); });
    }


    /// <summary>
    /// Filters any string source: it drops blanks, keeps case-insensitive substring matches,
    /// de-duplicates and sorts ignoring case, and keeps the first 100. For example, with the values
    /// 'ops', 'Ops' and 'dev' and the query 'O', the result is one entry, 'ops', and the method
    /// returns 1, which both calls below discard.
    /// </summary>
    private static int ReplaceSuggestions(ObservableCollection<string> target, IEnumerable<string> values, string query)
    {
        var needle = (query ?? string.Empty).Trim();
        var results = values
            .Where(x => !string.IsNullOrWhiteSpace(x) && (needle.Length == 0 || x.Contains(needle, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToArray();

        target.Clear();
        foreach (var item in results) target.Add(item);
        return results.Length;
    }

    /// <summary>
    /// Works like the typed queues but over any source. An exact case-insensitive match after
    /// trimming is treated as a chosen suggestion, and the list is left alone. The source is
    /// enumerated again when the posted callback runs, so it sees the source's contents at that
    /// later time.
    /// </summary>
    private void QueueAccountGovernanceSuggestionFilter(string value, ObservableCollection<string> target, IEnumerable<string> source, Func<string> currentValue)
    {
        var selected = (value ?? string.Empty).Trim();
        if (source.Any(x => string.Equals(x, selected, StringComparison.OrdinalIgnoreCase))) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (string.Equals(value, currentValue(), StringComparison.Ordinal))
                ReplaceSuggestions(target, source, value);
        });
    }

    /// <summary>
    /// Re-applies each editor field's current text to its suggestion list. Email-style fields draw
    /// from the email keys and name fields from the display-name keys. Both management-group fields
    /// draw from the shared group list, so they stay empty until the refresh has filled that list.
    /// </summary>
    private void FilterAccountGovernanceSuggestions()
    {
        ReplaceSuggestions(GenericIdEmailSuggestions, _accountGovernanceUsersByEmail.Keys, GenericIdEmail);
        ReplaceSuggestions(GenericIdDisplayNameSuggestions, _accountGovernanceUsersByDisplayName.Keys, GenericIdDisplayName);
        ReplaceSuggestions(GenericIdOwnerSuggestions, _accountGovernanceUsersByEmail.Keys, GenericIdOwnerEmail);
        ReplaceSuggestions(GenericIdManagementGroupSuggestions, AccountGovernanceManagementGroupSuggestions, GenericIdManagementGroup);
        ReplaceSuggestions(FreelancerEmailSuggestions, _accountGovernanceUsersByEmail.Keys, FreelancerEmail);
        ReplaceSuggestions(FreelancerDisplayNameSuggestions, _accountGovernanceUsersByDisplayName.Keys, FreelancerDisplayName);
        ReplaceSuggestions(FreelancerPmSuggestions, _accountGovernanceUsersByEmail.Keys, FreelancerPmEmail);
        ReplaceSuggestions(FreelancerManagementGroupSuggestions, AccountGovernanceManagementGroupSuggestions, FreelancerManagementGroup);
    }

    private string MatchManagementGroupForDirectoryUser(DirectoryUser user)
    {
        return ResolveWatManagementGroupForUser(user);
    }

    /// <summary>
    /// Maps a chosen suggestion back to a user by trying the trimmed text first as an email and
    /// then as a display name; text that matches neither changes nothing.
    /// </summary>
    public void ApplyGenericIdAccountSuggestion(string value)
    {
        var selected = (value ?? string.Empty).Trim();
        if (_accountGovernanceUsersByEmail.TryGetValue(selected, out var user)) { ApplyGenericIdUserAutoFill(user); return; }
        if (_accountGovernanceUsersByDisplayName.TryGetValue(selected, out user)) ApplyGenericIdUserAutoFill(user);
    }

    /// <summary>
    /// Freelancer counterpart: it uses the same email-then-display-name lookup and fills the
    /// freelancer fields.
    /// </summary>
    public void ApplyFreelancerAccountSuggestion(string value)
    {
        var selected = (value ?? string.Empty).Trim();
        if (_accountGovernanceUsersByEmail.TryGetValue(selected, out var user)) { ApplyFreelancerUserAutoFill(user); return; }
        if (_accountGovernanceUsersByDisplayName.TryGetValue(selected, out user)) ApplyFreelancerUserAutoFill(user);
    }

    /// <summary>
    /// The flag makes any nested call return at once while fields are being set, and finally resets
    /// it even if a setter throws. The display name and management group are overwritten only when
    /// the user has a value, so existing text survives blank directory data.
    /// </summary>
    private void ApplyGenericIdUserAutoFill(DirectoryUser user)
    {
        if (_isApplyingAccountGovernanceAutoFill) return;
        try
        {
            _isApplyingAccountGovernanceAutoFill = true;
            GenericIdEmail = user.Email;
            if (!string.IsNullOrWhiteSpace(user.DisplayName)) GenericIdDisplayName = user.DisplayName;
            var managementGroup = ResolveWatManagementGroupForUser(user);
            if (!string.IsNullOrWhiteSpace(managementGroup)) GenericIdManagementGroup = managementGroup;
        }
        finally { _isApplyingAccountGovernanceAutoFill = false; }
    }

    /// <summary>
    /// Runs the same guarded sequence against the freelancer fields.
    /// </summary>
    private void ApplyFreelancerUserAutoFill(DirectoryUser user)
    {
        if (_isApplyingAccountGovernanceAutoFill) return;
        try
        {
            _isApplyingAccountGovernanceAutoFill = true;
            FreelancerEmail = user.Email;
            if (!string.IsNullOrWhiteSpace(user.DisplayName)) FreelancerDisplayName = user.DisplayName;
            var managementGroup = ResolveWatManagementGroupForUser(user);
            if (!string.IsNullOrWhiteSpace(managementGroup)) FreelancerManagementGroup = managementGroup;
        }
        finally { _isApplyingAccountGovernanceAutoFill = false; }
    }

    /// <summary>
    /// Returns the first organizational unit whose member emails contain the user's email, ignoring
    /// case, shown by display name or else by ID. A user who has no email or belongs to no unit
    /// gets an empty string, and a user listed in two units gets the first in OrganizationalUnits
    /// order.
    /// </summary>
    private string ResolveWatManagementGroupForUser(DirectoryUser user)
    {
        if (string.IsNullOrWhiteSpace(user.Email)) return string.Empty;
        var assignedGroup = OrganizationalUnits.FirstOrDefault(group =>
            group.MemberEmails.Contains(user.Email, StringComparer.OrdinalIgnoreCase));
        if (assignedGroup is null) return string.Empty;
        return string.IsNullOrWhiteSpace(assignedGroup.DisplayName)
            ? assignedGroup.ManagementGroupId
            : assignedGroup.DisplayName;
    }

    /// <summary>
    /// Does nothing without change permission. It clears the selection so the editor is not tied to
    /// a listed entry, then resets the fields before opening.
    /// </summary>
    [RelayCommand]
    private void NewGenericId()
    {
        if (!CanChangeGenericIds) return;

        SelectedGenericId = null;
        ClearGenericIdEditor();
        IsGenericIdEditorOpen = true;
    }

    [RelayCommand]
    private void NewFreelancer()
    {
        if (!CanChangeFreelancers) return;

        SelectedFreelancer = null;
        ClearFreelancerEditor();
        IsFreelancerEditorOpen = true;
    }

    /// <summary>
    /// Needs both permission and a selection, and the fields are loaded before the editor opens, so
    /// it never shows the previous entry's values.
    /// </summary>
    [RelayCommand]
    private void EditGenericId()
    {
        if (!CanChangeGenericIds || SelectedGenericId is null) return;
        LoadGenericIdEditor(SelectedGenericId);
        IsGenericIdEditorOpen = true;
    }

    [RelayCommand]
    private void EditFreelancer()
    {
        if (!CanChangeFreelancers || SelectedFreelancer is null) return;
        LoadFreelancerEditor(SelectedFreelancer);
        IsFreelancerEditorOpen = true;
    }

    /// <summary>
    /// Closes the editor first and then resets the fields, so no leftover text remains for the next
    /// open.
    /// </summary>
    [RelayCommand]
    private void CancelGenericIdEdit()
    {
        IsGenericIdEditorOpen = false;
        ClearGenericIdEditor();
    }

    [RelayCommand]
    private void CancelFreelancerEdit()
    {
        IsFreelancerEditorOpen = false;
        ClearFreelancerEditor();
    }

    /// <summary>
    /// Resets to new-entry defaults: status 'Active', a validation frequency of '90' held as text
    /// for the input field, and no shutdown date.
    /// </summary>
    private void ClearGenericIdEditor()
    {
        GenericIdEmail = string.Empty;
        GenericIdDisplayName = string.Empty;
        GenericIdPurpose = string.Empty;
        GenericIdOwnerEmail = string.Empty;
        GenericIdManagementGroup = string.Empty;
        GenericIdValidationFrequencyDays = "90";
        GenericIdShutdownDate = null;
        GenericIdStatus = "Active";
        GenericIdNotes = string.Empty;
    }

    /// <summary>
    /// Freelancer defaults: the start date is the current local time, there is no deactivation
    /// date, and the status is 'Active'.
    /// </summary>
    private void ClearFreelancerEditor()
    {
        FreelancerEmail = string.Empty;
        FreelancerDisplayName = string.Empty;
        FreelancerPmEmail = string.Empty;
        FreelancerManagementGroup = string.Empty;
        FreelancerStartDate = DateTimeOffset.Now;
        FreelancerDeactivationDate = null;
        FreelancerPurpose = string.Empty;
        FreelancerStatus = "Active";
        FreelancerNotes = string.Empty;
    }

    /// <summary>
    /// Copies a stored entry into the editor fields, turning the stored group ID into display text
    /// and the day count into a string.
    /// </summary>
    private void LoadGenericIdEditor(CloudGenericIdGovernance value)
    {
        GenericIdEmail = value.Email;
        GenericIdDisplayName = value.DisplayName;
        GenericIdPurpose = value.Purpose;
        GenericIdOwnerEmail = value.OwnerEmail;
        GenericIdManagementGroup = ManagementGroupEditorValue(value.ManagementGroupId);
        GenericIdValidationFrequencyDays = value.ValidationFrequencyDays.ToString();
        GenericIdShutdownDate = value.OptionalShutdownUtc;
        GenericIdStatus = value.Status;
        GenericIdNotes = value.Notes;
    }

    private void LoadFreelancerEditor(CloudFreelancerGovernance value)
    {
        FreelancerEmail = value.Email;
        FreelancerDisplayName = value.DisplayName;
        FreelancerPmEmail = value.AssignedPmEmail;
        FreelancerManagementGroup = ManagementGroupEditorValue(value.ManagementGroupId);
        FreelancerStartDate = value.StartUtc;
        FreelancerDeactivationDate = value.ExpectedDeactivationUtc;
        FreelancerPurpose = value.Purpose;
        FreelancerStatus = value.Status;
        FreelancerNotes = value.Notes;
    }

    /// <summary>
    /// Turns a stored group ID or name into the text shown in editors. A unit matched by ID or
    /// display name, ignoring case, yields its display name, or its ID if the name is blank; an
    /// unmatched value is returned unchanged.
    /// </summary>
    private string ManagementGroupEditorValue(string value)
    {
        var match = OrganizationalUnits.FirstOrDefault(x =>
            string.Equals(x.ManagementGroupId, value, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.DisplayName, value, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return string.IsNullOrWhiteSpace(match.DisplayName)
                ? match.ManagementGroupId
                : match.DisplayName;
        }
        return value;
    }

    /// <summary>
    /// Works in the opposite direction to ManagementGroupEditorValue. Blank input maps to an empty
    /// ID, a known display name or ID maps to that unit's ID, and anything else throws
    /// InvalidOperationException naming the rejected text. For example, 'Finance ' trims to
    /// 'Finance', matches a unit by display name, and returns that unit's ID.
    /// </summary>
    private string ResolveManagementGroupId(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        var resolved = OrganizationalUnits.FirstOrDefault(x =>
            string.Equals(x.ManagementGroupId, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.DisplayName, text, StringComparison.OrdinalIgnoreCase));
        if (resolved is null)
            throw new InvalidOperationException($"Select an existing Management Group. '{text}' is not a WAT Management Group.");
        return resolved.ManagementGroupId;
    }


    /// <summary>
    /// Reloads generic IDs for the selected organization. A missing organization or client sets a
    /// status and returns before the busy flag is raised. Any exception is shown in the status, and
    /// finally clears the busy flag on every path after the try starts.
    /// </summary>
    [RelayCommand]
    public async Task RefreshGenericIdsAsync()
    {
        if (DemoModeRuntime.IsActive) { await DemoRefreshGenericIdsAsync(); return; }
        if (SelectedOrganization is null)
        {
            GenericIdPageStatus = "Generic IDs could not be loaded: Select an organization first.";
            return;
        }

        if (_organizationLicensingClient is null)
        {
            GenericIdPageStatus = "Generic IDs could not be loaded: Cloud organization services are unavailable.";
            return;
        }

        try
        {
            IsAccountGovernanceBusy = true;
            var cloudOrganizationId = await ResolveSelectedCloudOrganizationIdAsync(CancellationToken.None);
            await RefreshAccountGovernanceSuggestionsAsync();
            // The list is cleared before the fetch, so if GetGenericIdsAsync throws, the list
            // stays empty and the status shows the error.
            GenericIds.Clear();
            foreach (var item in await _organizationLicensingClient.GetGenericIdsAsync(cloudOrganizationId))
                {
                    // Each item gets its group display text through the same mapping the editor
                    // uses, so the list and the editor show the same group name.
                    item.ManagementGroupDisplayName = ManagementGroupEditorValue(item.ManagementGroupId);
                    GenericIds.Add(item);
                }

            LifecycleReminderPreview.Clear();
            foreach (var item in await _organizationLicensingClient.GetLifecycleReminderPreviewAsync(cloudOrganizationId))
                LifecycleReminderPreview.Add(item);

            GenericIdPageStatus = $"Loaded {GenericIds.Count:N0} Generic IDs.";
            // Raised by hand so that bindings re-read FilteredGenericIds after GenericIds has been
            // rebuilt.
            OnPropertyChanged(nameof(FilteredGenericIds));
            RefreshAccountActionCenterAsync();
        }
        catch (Exception ex)
        {
            GenericIdPageStatus = "Generic IDs could not be loaded: " + ex.Message;
        }
        finally
        {
            IsAccountGovernanceBusy = false;
        }
    }
}

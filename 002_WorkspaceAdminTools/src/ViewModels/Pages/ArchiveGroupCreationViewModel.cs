/*
 * A form model for creating an archive group for a former employee. The constructor prefills the
 * name, description and address from the first and last names, and every address edit starts a
 * delayed availability check, which may instead restore a saved creation attempt. Owner text is
 * reduced to a bare email before validation and submission, and owner edits schedule a suggestion
 * refresh unless the text matches a suggestion. Submit either marks the group ready, so the next
 * submit raises Created, or turns on configuration retry. The static filter class does the same
 * selection-aware refresh over a caller-supplied list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class ArchiveGroupCreationViewModel : ObservableObject
{
    private readonly OrganizationProfile _organization;
    private readonly GroupAdminService _groups;
    /// <summary>
    /// Maps the current owner text to the suggestion list that RefreshOwners copies into
    /// OwnerSuggestions.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> _owners;
    private readonly Action<Action> _scheduleOwnerFilter;
    /// <summary>
    /// Set by Close; queued owner refreshes check it and do nothing once it is set.
    /// </summary>
    private bool _closed;
    private CancellationTokenSource? _check;
    /// <summary>
    /// Each check increments this, and a check drops its result if a newer one has started since.
    /// </summary>
    private long _version;
    /// <summary>
    /// Set only when an outcome is Ready, and handed to Created on the next submit.
    /// </summary>
    private ArchiveGroupCreation? _created;

    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isAvailable;
    [ObservableProperty] private bool _configurationRetry;

    public event Action<ArchiveGroupCreation>? Created;

    public bool FieldsLocked => IsBusy || IsReady || ConfigurationRetry;
    public string SubmitText => IsReady ? "Continue" : ConfigurationRetry ? "Retry configuration" : "Create group";

    /// <summary>
    /// When ready, this is true regardless of the other fields so that Continue works. Otherwise it
    /// needs idle state, a name, an owner that resolves to a valid address, and either a free
    /// address or a saved group to retry.
    /// </summary>
    public bool CanSubmit => IsReady || (!IsBusy
        && !string.IsNullOrWhiteSpace(GroupName)
        && GroupAdminService.ValidArchiveAddress(ResolveEmail(Owner))
        && (IsAvailable || ConfigurationRetry));

    public ObservableCollection<string> OwnerSuggestions { get; } = [];

    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _owner = "";
    [ObservableProperty] private string _availability = "Enter a group address to check availability.";
    [ObservableProperty] private string _result = "";

    public ArchiveGroupCreationViewModel(OrganizationProfile org, string first, string last,
        Func<string, IReadOnlyList<string>> owners, GroupAdminService? groups = null,
        Action<Action>? scheduleOwnerFilter = null)
    {
        _organization = org;
        _owners = owners;
        _groups = groups ?? new(null!, null!, null!, null!, null!, null!, null!);
        // By default the refresh is posted to the Avalonia UI thread, so it runs after the current
        // input event has been handled.
        _scheduleOwnerFilter = scheduleOwnerFilter ?? (work => Dispatcher.UIThread.Post(work));
        // Trim covers an empty part: "Ana" and "" give "Ana" with no trailing space.
        var full = $"{first} {last}".Trim();
        GroupName = $"{full} — Former Employee";
        Description = $"Email archive for former employee {full}.";
        // Assigning Email runs OnEmailChanged, which starts the first availability check.
        Email = DefaultEmail(first, last, org.Domain);
        RefreshOwners();
    }

    internal static string DefaultEmail(string first, string last, string domain)
    {
        // FormD splits accented letters into a base letter plus a mark, and the pattern strips
        // marks and every other non-alphanumeric character, so "José" becomes "jose" and "O'Neil"
        // becomes "oneil".
        static string clean(string s) => Regex.Replace(s.Normalize(NormalizationForm.FormD), "[^a-zA-Z0-9]", "").ToLowerInvariant();
        var local = string.Join(".", new[] { clean(first), clean(last) }.Where(s => s.Length > 0));
        // "Mary Ann" and "Smith" give maryann.smith.fe, then @ and the domain. If both names clean
        // to nothing, "employee" is used.
        return $"{(local.Length == 0 ? "employee" : local)}.fe@{domain}";
    }

    // Suggestions may be intentionally displayed as "Last, First | email". Only the
    // selected address—not that presentation text—may reach validation or Google.
    internal static string ResolveEmail(string? value)
    {
        value ??= "";
        var delimiter = value.LastIndexOf('|');
        // The last bar wins, so "Last, First | x" yields the trimmed text after the final bar.
        if (delimiter >= 0) return value[(delimiter + 1)..].Trim();
        var display = Regex.Match(value, @"<([^<>]+@[^<>]+)>");
        // Text in the "Name <address>" form returns the bracketed part untrimmed. Any other text
        // is returned whole and trimmed.
        return display.Success ? display.Groups[1].Value : value.Trim();
    }

    private bool IsSuggestedOwner(string? value)
    {
        var email = ResolveEmail(value);
        // Compares resolved addresses without regard to case, so the same address in a different
        // display format still counts as a selection.
        return email.Length > 0 && OwnerSuggestions.Any(item => ResolveEmail(item).Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshOwners()
    {
        var values = _owners(Owner ?? "").ToArray();
        // Skipping identical lists avoids needless Clear and Add change notifications on the bound
        // collection.
        if (OwnerSuggestions.SequenceEqual(values)) return;
        OwnerSuggestions.Clear();
        foreach (var item in values) OwnerSuggestions.Add(item);
    }

    partial void OnIsReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(FieldsLocked));
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(SubmitText));
    }

    partial void OnGroupNameChanged(string value) =>
        OnPropertyChanged(nameof(CanSubmit));

    partial void OnEmailChanged(string value)
    {
        // Any address edit withdraws the retry and availability states until the new check reports
        // back.
        ConfigurationRetry = false;
        IsAvailable = false;
        OnPropertyChanged(nameof(CanSubmit));
        _ = CheckAddressAsync(value);
    }

    partial void OnOwnerChanged(string value)
    {
        OnPropertyChanged(nameof(CanSubmit));
        // Text that matches a suggestion is treated as a committed selection, so the list is left
        // alone.
        if (_closed || IsSuggestedOwner(value)) return;
        _scheduleOwnerFilter(() =>
        {
            // Runs later, so it refreshes only if Owner still holds this exact text and is still
            // not a selection.
            if (!_closed && string.Equals(value, Owner, StringComparison.Ordinal) && !IsSuggestedOwner(Owner)) RefreshOwners();
        });
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(FieldsLocked));
    }

    partial void OnIsAvailableChanged(bool value) => OnPropertyChanged(nameof(CanSubmit));
    partial void OnConfigurationRetryChanged(bool value)
    {
        OnPropertyChanged(nameof(FieldsLocked));
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(SubmitText));
    }

    private async Task CheckAddressAsync(string address)
    {
        // Cancels the previous check, so its pending delay or lookup throws
        // OperationCanceledException, which is caught below.
        _check?.Cancel(); _check?.Dispose();
        _check = new CancellationTokenSource(); var version = ++_version; var token = _check.Token;
        Availability = "Checking address…";
        try
        {
            // This 400 ms pause lets rapid typing cancel earlier checks before any lookup runs.
            await Task.Delay(400, token);
            var saved = _groups.FindSavedArchiveGroupCreation(_organization, address.Trim());
            if (version != _version) return;
            if (saved?.GroupId != null)
            {
                // Restores the saved request. Setting Owner also runs OnOwnerChanged.
                GroupName = saved.Request.Name; Description = saved.Request.Description; Owner = saved.Request.Owner;
                // Locks the fields and changes the button to "Retry configuration", which lets
                // CanSubmit pass without availability.
                ConfigurationRetry = true;
                Availability = "Saved group found. Continue its verified configuration without creating another group.";
                Result = saved.Detail;
                return;
            }
            var found = await _groups.CheckArchiveAddressAsync(_organization, address.Trim(), token);
            if (version != _version) return;
            IsAvailable = found.Available;
            Availability = $"{(found.Available ? "✓" : "✕")} {found.Detail}";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the latest check may report its failure.
            if (version == _version)
            {
                IsAvailable = false;
                Availability = $"Availability could not be verified. {ex.Message}";
            }
        }
    }

    [RelayCommand]
    private async Task Submit()
    {
        // A submit after success only re-raises Created with the stored outcome.
        if (IsReady && _created != null) { Created?.Invoke(_created); return; }
        if (!CanSubmit) return;
        IsBusy = true; Result = "Creating and verifying the private group…";
        try
        {
            var outcome = await _groups.CreateArchiveGroupAsync(_organization, new(Email.Trim(), GroupName.Trim(), Description.Trim(), ResolveEmail(Owner)));
            Result = outcome.Detail;
            // A group that got an ID but is not ready leaves the fields locked for another attempt
            // with the same values.
            ConfigurationRetry = outcome.GroupId != null && !outcome.Ready;
            if (outcome.Ready)
            {
                // Stops any pending check so it cannot change availability after creation
                // succeeds.
                _check?.Cancel();
                _created = outcome;
                IsReady = true;
                Result = $"✓ Google Group created\n{outcome.Request.Name}\n{outcome.Request.Email}\nOwner: {outcome.Request.Owner}";
            }
        }
        catch (Exception ex) { Result = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Cancels address checking when the modal is cancelled or replaced.</summary>
    public void Close()
    {
        // Also makes any already scheduled owner refresh do nothing.
        _closed = true;
        _check?.Cancel();
    }
}

/// <summary>
/// Reuses ResolveEmail for callers that hold their own suggestion collection and source list.
/// </summary>
internal static class ArchiveGroupSuggestionFilter
{
    private static bool IsSelection(string? value, IEnumerable<string> suggestions)
    {
        var email = ArchiveGroupCreationViewModel.ResolveEmail(value);
        return email.Length > 0 && suggestions.Any(item => ArchiveGroupCreationViewModel.ResolveEmail(item)
            .Equals(email, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Publishes text edits independently of owner selection. The scheduled check lets suggestion clicks,
    /// keyboard selection, and pointer commits complete without showing their own completions again.
    /// </summary>
    public static void Queue(
        string? value,
        ObservableCollection<string> suggestions,
        Func<string?> current,
        Func<IReadOnlyList<string>> all,
        Action<Action> schedule)
    {
        // A value that resolves to a listed suggestion is a selection and schedules nothing.
        if (IsSelection(value, suggestions)) return;
        schedule(() =>
        {
            // current() is read when the scheduled work runs, so a stale edit or a later selection
            // cancels the refresh.
            if (string.Equals(value, current(), StringComparison.Ordinal) && !IsSelection(current(), suggestions))
                Refresh(current(), suggestions, all());
        });
    }

    public static void Refresh(
        string? value,
        ObservableCollection<string> suggestions,
        IReadOnlyList<string> all)
    {
        // Preserve a committed selection while its content remains; ordinary edits
        // should always present the substring results.
        if (IsSelection(value, suggestions) && IsSelection(value, all)) return;
        // Empty or null text gives an empty query, and every string contains it, so this shows the
        // first 100 items of all.
        var query = value?.Trim() ?? "";
        var values = all.Where(item => item.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(100).ToArray();
        // Replaces the collection only when the matches differ from what is shown.
        if (suggestions.SequenceEqual(values)) return;
        suggestions.Clear();
        foreach (var item in values) suggestions.Add(item);
    }
}

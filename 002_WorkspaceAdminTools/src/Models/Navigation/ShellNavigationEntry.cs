/*
 * Models the shell's navigation menu as observable entries whose availability, active state and
 * label visibility come from delegates read on every access, so bound views see changes only after
 * Refresh raises notifications. ShellNavigationAccordion.Expand leaves at most one entry's submenu
 * open, and ShellNavigationSearch matches available entries against typed terms. Each entry wraps
 * its command so that it neither runs nor reports itself executable while the entry is not
 * allowed.
 */
using System; 
using System.Linq; 
using Avalonia.Media; 
using CommunityToolkit.Mvvm.ComponentModel; 
using CommunityToolkit.Mvvm.Input; 
using System.Windows.Input;

namespace WorkspaceAdminTools.Models.Navigation;

public static class ShellNavigationAccordion
{
    /// <summary>
    /// Opens the submenu of the first primary, available entry with children in the given section
    /// and closes all others. A null or unmatched section closes them all. The input is copied
    /// first so the search and the loop see the same items.
    /// </summary>
    public static void Expand(
        System.Collections.Generic.IEnumerable<ShellNavigationEntry> entries,
        string? section)
    {
        ShellNavigationEntry[] flattened = [.. entries];
        ShellNavigationEntry? selected = flattened.FirstOrDefault(entry =>
            entry.IsPrimary &&
            entry.IsAvailable &&
            entry.HasSubmenu &&
            entry.Section == section);

        foreach (ShellNavigationEntry entry in flattened)
        {
            entry.IsSubmenuExpanded = ReferenceEquals(entry, selected);
        }
    }

    /// <summary>
    /// An open entry passes null and closes everything, while a closed one passes its section. The
    /// section is matched rather than the entry itself, so a non-primary entry opens its section's
    /// primary entry. Unavailable entries change nothing.
    /// </summary>
    public static void Toggle(
        System.Collections.Generic.IEnumerable<ShellNavigationEntry> entries,
        ShellNavigationEntry selected)
    {
        if (!selected.IsAvailable)
        {
            return;
        }

        Expand(entries, selected.IsSubmenuExpanded ? null : selected.Section);
    }
}

public sealed class ShellNavigationEntry : ObservableObject, IShellNavigationEntry
{
    private readonly Func<bool> _allowed;
    private readonly Func<bool> _active;
    private readonly Func<bool> _contextActive;
    private readonly Func<bool> _showLabel;
    private bool _isSubmenuExpanded;

    private System.Collections.Generic.IReadOnlyList<ShellNavigationEntry>
        _submenuEntries = [];
    /// <summary>
    /// Filtered again into a new array on every read, so HasSubmenu and IsSubmenuVisible follow
    /// child availability, but bindings only learn of this through Refresh.
    /// </summary>
    public ShellNavigationEntry[] SubmenuEntries
        => _submenuEntries
            .Where(value => value.IsAvailable)
            .ToArray();

    public bool HasSubmenu
        => SubmenuEntries.Length != 0;

    public bool IsSubmenuExpanded
    {
        get => _isSubmenuExpanded;
        set
        {
            // SetProperty returns true only on a real change, so the dependent visibility is
            // announced only then.
            if (SetProperty(
                ref _isSubmenuExpanded,
                value))
            {
                OnPropertyChanged(nameof(IsSubmenuVisible));
            }
        }
    }

    public bool IsSubmenuVisible
        => IsSubmenuExpanded &&
           ShowLabel &&
           HasSubmenu;

    public void ConfigureSubmenu(
        System.Collections.Generic.IEnumerable<ShellNavigationEntry> children)
    {
        // Takes a copy and raises no notification; call Refresh afterwards if the entry is already
        // bound.
        _submenuEntries = [.. children];
    }

    public string Section { get; }
    public string Title { get; }
    public string ContextTitle => IsPrimary ? "Overview" : Title;
    public bool IsContextActive => _contextActive();
    /// <summary>
    /// For example, section "Gmail" and title "Filters" give "Gmail · Filters"; a title equal to
    /// its section stands alone.
    /// </summary>
    public string SearchLabel => Section == Title ? Title : Section + " · " + Title;

    /// <summary>
    /// Matched on exact section and title strings; anything else reads "Open " plus the title.
    /// </summary>
    public string Description => Section switch
    {
        "Gmail" => Title switch
        {
            "Delegation" => "View, add and remove mailbox delegates.",
            "Vacation / Auto Reply" => "View and update a user's vacation responder.",
            "Forwarding" => "Manage verified mailbox forwarding destinations.",
            "Send-As" => "Manage custom From addresses and verification.",
            "Signatures" => "View, apply and clear signatures by Send-As identity.",
            "Filters" => "Review and manage mailbox filters.",
            "POP / IMAP" => "Review and manage mailbox protocol access.",
            "Email Archive" => "Copy historical mail to a mailbox, Google Group or both.",
            _ => "Open " + Title
        },
        "Groups" => Title switch
        {
            "Directory" => "Find groups, manage addresses and update group details.",
            "Membership" => "Add or remove members and review their roles.",
            "Settings" => "Control posting, joining and conversation visibility.",
            "Bulk Membership" => "Review membership changes across several groups.",
            _ => "Open " + Title
        },
        "Calendar" => Title switch
        {
            "Permissions" => "Review and manage user, group and free/busy access.",
            "User Calendars" => "Find a user's calendars and review access roles.",
            "Resource Calendars" => "Manage rooms and other bookable resources.",
            "Event Administration" => "Find events by date and review changes before applying them.",
            _ => "Open " + Title
        },
        "Reports" => Title switch
        {
            "User operations" => "Review bulk delegation, auto-reply, suspension and calendar changes.",
            "Group membership" => "Add or remove selected users across selected groups.",
            _ => "Open " + Title
        },
        _ => "Open " + Title
    };
    public bool IsPrimary { get; }

    public bool IsPinned { get; }

    public string IconPath { get; }

    private Geometry? _icon;
    /// <summary>
    /// Parsed once on first read and then cached, so malformed path data only fails at that point.
    /// </summary>
    public Geometry Icon => _icon ??= Geometry.Parse(IconPath);

    public ICommand Command { get; }

    public bool IsAvailable => _allowed();
    public bool IsActive => _active();
    public bool ShowLabel => _showLabel();

    public ShellNavigationEntry(
        string section, string title, string icon, ICommand command,
        Func<bool> allowed, Func<bool> active, Func<bool> showLabel,
        bool primary = false, bool pinned = false, Func<bool>? contextActive = null)
    {
        Section = section; Title = title; IconPath = icon;
        _allowed = allowed; _active = active; _contextActive = contextActive ?? active; _showLabel = showLabel; IsPrimary = primary; IsPinned = pinned;
        // The wrapper checks the entry's permission as well as the inner command, in both Execute
        // and CanExecute.
        Command = new RelayCommand(
            () => { if (_allowed() && command.CanExecute(null)) command.Execute(null); },
            () => _allowed() && command.CanExecute(null));
        command.CanExecuteChanged += (_, _) => ((RelayCommand)Command).NotifyCanExecuteChanged();
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(SubmenuEntries));
        OnPropertyChanged(nameof(HasSubmenu));
        OnPropertyChanged(nameof(IsSubmenuVisible));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsContextActive));
        OnPropertyChanged(nameof(ShowLabel));
        ((RelayCommand)Command).NotifyCanExecuteChanged();
    }
}

public static class ShellNavigationSearch
{
    /// <summary>
    /// Splits the query on spaces and drops blanks; a null or empty query returns nothing before
    /// Trim is reached. Every term must occur in SearchLabel, ignoring case. Titles starting with
    /// the whole trimmed query sort first, then the rest by section and title. Example: "gmail sig"
    /// matches "Gmail · Signatures" but ranks second, since that title does not start with "gmail
    /// sig".
    /// </summary>
    public static ShellNavigationEntry[] Find(System.Collections.Generic.IEnumerable<ShellNavigationEntry> entries, string query)
    {
        string[] terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0) return [];
        return entries.Where(x => x.IsAvailable && terms.All(term => x.SearchLabel.Contains(term, StringComparison.OrdinalIgnoreCase))).OrderBy(x => x.Title.StartsWith(query.Trim(), StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x.Section).ThenBy(x => x.Title).ToArray();
    }
}

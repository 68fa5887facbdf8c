using System.Collections.ObjectModel;

namespace WorkspaceAdminTools.Models.Navigation;

/// <summary>Contains navigation entries shown under a shell heading.</summary>
public sealed record ShellNavigationGroup(
    string Title,
    ObservableCollection<ShellNavigationEntry> Items,
    bool StartsExpanded = false);

/*
 * Holds the fixed title, description and tool names for a tool landing page, all set once at
 * construction.
 */
using System.Collections.Generic;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed class ToolLandingViewModel : ViewModelBase
{
    public ToolLandingViewModel(string title, string description, params string[] tools)
    {
        Title = title;
        Description = description;
        // Keeps the passed array itself, not a copy; calling with no tool names yields an empty
        // list.
        Tools = tools;
    }

    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<string> Tools { get; }
}

/*
 * Carries a fixed title, description and list of tool names for a landing page; the params array
 * becomes the Tools list.
 */
using System.Collections.Generic;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed class ToolLandingViewModel : ViewModelBase
{
    public ToolLandingViewModel(string title, string description, params string[] tools)
    {
        Title = title;
        Description = description;
        Tools = tools;
    }

    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<string> Tools { get; }
}

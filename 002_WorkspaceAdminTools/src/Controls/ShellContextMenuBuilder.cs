using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Navigation;

namespace WorkspaceAdminTools.Controls;

/// <summary>
/// Builds the shell's tools menu for the current section: one item per tool, with its icon, its
/// context title ("Overview" for the section's own page) and its command; the open tool is bold.
/// </summary>
public static class ShellContextMenuBuilder
{
    public static MenuFlyout Create(IEnumerable<ShellNavigationEntry> tools)
    {
        var menu = new MenuFlyout();
        foreach (var tool in tools)
        {
            menu.Items.Add(new MenuItem
            {
                Header = tool.ContextTitle,
                Command = tool.Command,
                FontWeight = tool.IsContextActive ? FontWeight.SemiBold : FontWeight.Normal,
                Icon = new PathIcon { Data = tool.Icon, Width = 14, Height = 14 }
            });
        }
        return menu;
    }
}

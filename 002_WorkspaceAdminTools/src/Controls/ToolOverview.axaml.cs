/*
 * Avalonia user control that shows a title, a description and a list of navigation entries, each
 * held in a styled property so markup can bind or style them, with its layout loaded from its
 * markup at construction.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using WorkspaceAdminTools.Models.Navigation;

namespace WorkspaceAdminTools.Controls;

public partial class ToolOverview : UserControl
{
    /// <summary>
    /// The default is an empty string, so an unset title reads as "" rather than null.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ToolOverview, string>(nameof(Title), "");

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<ToolOverview, string>(nameof(Description), "");

    /// <summary>
    /// The default is a shared empty array, so an unset list can be enumerated without null checks.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<ShellNavigationEntry>> ToolsProperty =
        AvaloniaProperty.Register<ToolOverview, IReadOnlyList<ShellNavigationEntry>>(nameof(Tools), Array.Empty<ShellNavigationEntry>());

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public IReadOnlyList<ShellNavigationEntry> Tools
    {
        get => GetValue(ToolsProperty);
        set => SetValue(ToolsProperty, value);
    }

    public ToolOverview()
    {
        // Builds the visual tree from the paired markup.
        AvaloniaXamlLoader.Load(this);
    }
}

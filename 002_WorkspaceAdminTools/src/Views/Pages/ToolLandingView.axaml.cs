using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// Reusable landing page for a tool.
/// Renders the tool title, subtitle, and a list of item cards defined in XAML.
/// </summary>
public partial class ToolLandingView : UserControl
{
    /// <summary>
    /// Title, Subtitle and Items bind by name at runtime because compiled bindings are off in XAML.
    /// </summary>
    public ToolLandingView()
    {
        // Must run before any control lookup; it loads the XAML tree for this view.
        InitializeComponent();
    }
}

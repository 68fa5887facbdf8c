/*
 * Builds the settings page user control from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Controls declared in the markup exist only after this call.
        InitializeComponent();
    }
}

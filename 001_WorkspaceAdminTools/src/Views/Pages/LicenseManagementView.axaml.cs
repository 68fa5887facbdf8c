/*
 * Avalonia user control whose constructor builds its visual content by loading the matching XAML
 * markup at runtime.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Pages;

public class LicenseManagementView : UserControl
{
    public LicenseManagementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips the XAML loader, leaving the control empty; the constructor always loads
    /// it.
    /// </summary>
    [RequiresUnreferencedCode("XAML loader may use reflection to access types and members.")]
    [RequiresDynamicCode("XAML loader may use reflection to create dynamic methods.")]
    [UnconditionalSuppressMessage("AOT", "IL3050:AotAnalysis", Justification = "XAML already requires dynamic code.")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

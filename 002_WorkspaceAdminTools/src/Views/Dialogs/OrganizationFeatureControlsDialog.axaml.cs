/*
 * Avalonia dialog window that builds itself from its markup and closes when its click handler
 * fires.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class OrganizationFeatureControlsDialog : Window
{
    public OrganizationFeatureControlsDialog()
    {
        // Creates the controls declared in the paired markup, so any code using them must run
        // after this call.
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

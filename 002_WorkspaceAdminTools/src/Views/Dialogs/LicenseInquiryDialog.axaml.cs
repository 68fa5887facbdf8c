/*
 * Informational window that loads its markup, attaches DialogCloseBehavior and closes with no
 * result when its button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class LicenseInquiryDialog : Window
{
    public LicenseInquiryDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

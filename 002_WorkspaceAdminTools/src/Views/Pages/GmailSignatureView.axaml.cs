/*
 * Loads the markup first, because UserComboBox exists only after that, then hands the box to
 * TypeAheadComboBoxBehavior.
 */
using Avalonia.Controls;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailSignatureView : UserControl
{
    public GmailSignatureView()
    {
        InitializeComponent();
        TypeAheadComboBoxBehavior.Configure(UserComboBox);
    }
}

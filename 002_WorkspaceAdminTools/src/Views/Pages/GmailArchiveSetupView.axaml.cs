/*
 * Avalonia code-behind that loads the page layout, then adds type-ahead behavior to both mailbox
 * combo boxes.
 */
using Avalonia.Controls;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailArchiveSetupView : UserControl
{
    public GmailArchiveSetupView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which assigns the named combo boxes from the loaded
        // XAML.
        TypeAheadComboBoxBehavior.Configure(SourceMailboxComboBox);
        TypeAheadComboBoxBehavior.Configure(ArchiveMailboxComboBox);
    }
}

/*
 * Builds the view from its markup, then gives the manual user and delegate combo boxes type-ahead
 * behavior.
 */
using Avalonia.Controls;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class IxmelixView : UserControl
{
    public IxmelixView()
    {
        InitializeComponent();

        // Must follow InitializeComponent, which assigns the named combo box fields from the
        // markup.
        TypeAheadComboBoxBehavior.Configure(ManualUserComboBox);
        TypeAheadComboBoxBehavior.Configure(ManualDelegateComboBox);
    }
}

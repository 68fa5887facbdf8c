/*
 * Applies the shared admin page layout, then on each Loaded event looks for the first editable
 * ComboBox in its visual tree and attaches type-ahead behavior to it once.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailProtocolsView : UserControl
{
    private bool _configured;

    public GmailProtocolsView()
    {
        InitializeComponent();
        AdminPageLayoutBehavior.Configure(this);
        Loaded += (_, _) => ConfigureUserSearch();
    }

    private void ConfigureUserSearch()
    {
        // The flag is set only after a match, so a load that finds no editable ComboBox lets a
        // later Loaded event try again.
        if (_configured)
            return;

        var user = this.GetVisualDescendants()
            .OfType<ComboBox>()
            .FirstOrDefault(x => x.IsEditable);

        if (user is not null)
        {
            TypeAheadComboBoxBehavior.Configure(user);
            _configured = true;
        }
    }
}

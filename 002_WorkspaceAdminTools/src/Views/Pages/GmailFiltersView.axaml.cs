/*
 * Applies the shared admin page layout when the Gmail filters page is built, then on load attaches
 * type-ahead behavior to the first editable combo box in its visual tree.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailFiltersView : UserControl
{
    private bool _configured;

    public GmailFiltersView()
    {
        InitializeComponent();
        AdminPageLayoutBehavior.Configure(this);
       // Loaded can fire again after the page is re-attached, so the _configured flag stops a
       // second attach.
       Loaded += (_, _) => ConfigureUserSearch();
    }

    private void ConfigureUserSearch()
    {
        if (_configured)
        {
            return;
        }

        if (this.GetVisualDescendants()
                .OfType<ComboBox>()
                .FirstOrDefault(x => x.IsEditable) is { } userBox)
        {
            TypeAheadComboBoxBehavior.Configure(userBox);
            // Set only after a box is found, so a later load retries if none existed yet.
            _configured = true;
        }
    }
}

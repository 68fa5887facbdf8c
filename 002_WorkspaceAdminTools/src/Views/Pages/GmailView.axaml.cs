using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailView : UserControl
{
    public GmailView()
    {
        InitializeComponent();
        // Column preferences are applied on Loaded, not in the constructor, presumably because the
        // grid's columns and layout are only ready once the control is in the visual tree.
        Loaded += (_, _) =>
        {
            ColumnPreferenceService.Apply(DelegatesGrid);
        };
        // Type-ahead search for the user and delegate pickers. They stay editable so admins can
        // still type an arbitrary delegate email the cached picker hasn't hydrated yet.
        TypeAheadComboBoxBehavior.Configure(UserComboBox);
        TypeAheadComboBoxBehavior.Configure(DelegateComboBox);
    }
}

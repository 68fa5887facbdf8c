/*
 * Code-behind for a page where picking a user in a type-ahead combo box loads that user's send-as
 * aliases into a grid, whose saved column preferences are applied once the view loads.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailSendAsView : UserControl
{
    public GmailSendAsView()
    {
        InitializeComponent();
        TypeAheadComboBoxBehavior.Configure(UserComboBox);

        Loaded += (_, _) =>
        {
            ColumnPreferenceService.Apply(AliasesGrid);
        };
    }

    private void Columns_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control owner)
        {
            // The clicked control is passed as the anchor for the column chooser.
            ColumnPreferenceService.ShowChooser(owner, AliasesGrid);
        }
    }

    private async void UserComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not GmailSendAsViewModel vm)
        {
            return;
        }

        // A cleared selection (null) loads nothing, and the CanExecute check skips loading
        // whenever the view model reports the command unavailable.
        if (sender is ComboBox cb
            && cb.SelectedItem is not null
            && vm.ViewAliasesCommand.CanExecute(null))
        {
            await vm.ViewAliasesCommand.ExecuteAsync(null);
        }
    }
}

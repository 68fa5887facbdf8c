/*
 * Code-behind that adds type-ahead to the user combo box and runs the view model's
 * forwarding-address command whenever a user is selected.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailForwardingView : UserControl
{
    public GmailForwardingView()
    {
        InitializeComponent();
        TypeAheadComboBoxBehavior.Configure(UserComboBox);
    }

    private async void UserComboBox_SelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        // Clearing the selection to null, or an unexpected DataContext, triggers no lookup.
        if (DataContext is not GmailForwardingViewModel vm ||
            sender is not ComboBox { SelectedItem: not null })
        {
            return;
        }

        if (vm.ViewForwardingAddressesCommand.CanExecute(null))
        {
            await vm.ViewForwardingAddressesCommand.ExecuteAsync(null);
        }
    }
}

/*
 * Confirmation window that shows planned create, update and delete counts for a destination,
 * enables Apply only after acknowledgement, and closes with the chosen calendar sync mode, or null
 * on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using WorkspaceAdminTools.ViewModels;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class ApplyChangesDialog : Window
{
    public ApplyChangesDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the XAML is loaded before DataContext is set.
    /// </summary>
    public ApplyChangesDialog(string destination, int createCount, int updateCount, int deleteCount) : this()
    {
        DataContext = new ApplyChangesDialogData
        {
            DestinationMessage = $"These changes will be written to {destination} Shared Contacts.",
            CreateCount = createCount,
            UpdateCount = updateCount,
            DeleteCount = deleteCount
        };
    }

    private void Acknowledgement_Click(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so only an explicit true enables Apply; false or indeterminate
        // disables it.
        ApplyButton.IsEnabled = AcknowledgementCheckBox.IsChecked == true;
    }

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        // The acknowledgement is checked again here, so Apply never closes the dialog
        // unacknowledged.
        if (AcknowledgementCheckBox.IsChecked == true)
        {
            // Any state other than "do not sync" maps to FreeBusy, matching the XAML default.
            CalendarSyncMode selectedMode = NoCalendarRadio.IsChecked == true
                ? CalendarSyncMode.None
                : CalendarSyncMode.FreeBusy;
            Close(new ApplyChangesDialogResult(selectedMode));
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // A null result lets the caller tell a cancel apart from an applied result.
        Close(null);
    }
}

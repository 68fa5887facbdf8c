/*
 * Prompts for a reason to exclude addresses from synchronization and returns it as the window's
 * close result. Add gives the trimmed text, or an empty string, and Cancel gives null, so callers
 * can tell cancelling from a blank reason.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public sealed class NeverSyncReasonDialogData
{
    public string Prompt { get; init; } = string.Empty;
}

public partial class NeverSyncReasonDialog : Window
{
    public NeverSyncReasonDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    public NeverSyncReasonDialog(int selectedCount) : this()
    {
        DataContext = new NeverSyncReasonDialogData
        {
            Prompt = selectedCount == 1
                ? "Enter a reason for excluding this address from synchronization."
                : $"Enter a reason for excluding these {selectedCount} addresses from synchronization."
        };
    }

    private void Add_Click(object? sender, RoutedEventArgs e) => Close(ReasonTextBox.Text?.Trim() ?? string.Empty);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}

/*
 * Confirmation dialog bound to a small data object; the convenience constructor chains to the
 * parameterless one so components load and close behavior attaches before DataContext is set, and
 * each button closes with a bool result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public sealed class ConfirmationDialogData
{
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string ConfirmText { get; set; } = "OK";
    /// <summary>
    /// Init-only and left unset by the convenience constructor, so dialogs built that way are
    /// non-destructive.
    /// </summary>
    public bool IsDestructive { get; init; }
}

/// <summary>Asks the operator to confirm; ShowDialog&lt;bool&gt; yields true only on the confirm button.</summary>
public partial class ConfirmationDialog : Window
{
    public ConfirmationDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    public ConfirmationDialog(string title, string message, string confirmText = "OK") : this()
    {
        DataContext = new ConfirmationDialogData { Title = title, Message = message, ConfirmText = confirmText };
    }

    private void Confirm_Click(object? sender, RoutedEventArgs e) => Close(true);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}

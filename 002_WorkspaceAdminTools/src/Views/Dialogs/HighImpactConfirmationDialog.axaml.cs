/*
 * Shows a confirmation window that binds to an immutable data record built in the second
 * constructor. The confirm and cancel handlers close the window with true or false as its result.
 * The parameterless constructor loads the markup and attaches DialogCloseBehavior, and the full
 * constructor chains to it before it sets DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public sealed class HighImpactConfirmationDialogData
{
    public string Title { get; init; } = string.Empty;
    public string Organization { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string Effect { get; init; } = string.Empty;
    public string ConfirmText { get; init; } = "Continue";
    public string Warning { get; init; } = string.Empty;

    /// <summary>
    /// A warning of only whitespace counts as none, and the constructor turns a null warning into
    /// an empty string, so both give false.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    /// <summary>
    /// Does a case-insensitive substring test on the button text: "Remove member" or "Deactivated"
    /// gives true, while the default "Continue" gives false.
    /// </summary>
    public bool IsDestructive =>
        ConfirmText.Contains("delete", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("remove", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("deactivate", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("revoke", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("transfer", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Names organization, target and effect before destructive work; yields true only on the confirm button.</summary>
public partial class HighImpactConfirmationDialog : Window
{
    public HighImpactConfirmationDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    public HighImpactConfirmationDialog(string title, string organization, string target, string effect, string confirmText, string? warning) : this()
    {
        DataContext = new HighImpactConfirmationDialogData
        {
            Title = title,
            Organization = organization,
            Target = target,
            Effect = effect,
            ConfirmText = confirmText,
            Warning = warning ?? string.Empty
        };
    }

    private void Confirm_Click(object? sender, RoutedEventArgs e) => Close(true);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);
}

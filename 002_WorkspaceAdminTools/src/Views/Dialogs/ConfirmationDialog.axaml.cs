using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

/// <summary>
/// Title, message and button text for a confirmation prompt; ConfirmText defaults to "OK".
/// </summary>
public sealed class ConfirmationDialogData
{
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string ConfirmText { get; set; } = "OK";
    /// <summary>
    /// Init-only, so whether the prompt is destructive is fixed once the data is created.
    /// </summary>
    public bool IsDestructive { get; init; }
}

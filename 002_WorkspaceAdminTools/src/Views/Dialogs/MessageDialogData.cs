/*
 * Holds the text of a message dialog and derives its icon glyph and accent colour from Kind, where
 * any Kind other than "Error", "Warning" or "Success" gets the information style.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public sealed class MessageDialogData
{
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string Kind { get; init; } = "Information";
    public string? CopyText { get; init; }
    /// <summary>
    /// An empty CopyText still enables copying; only null disables it.
    /// </summary>
    public bool CanCopy => CopyText is not null;
    public bool CanTestAccess { get; init; } = false;

    public string Symbol => Kind switch
    {
        "Error" => "×",
        "Warning" => "!",
        "Success" => "✓",
        _ => "i"
    };

    public string AccentBrush => Kind switch
    {
        "Error" => "#B42318",
        "Warning" => "#B54708",
        "Success" => "#067647",
        _ => "#1565C0"
    };
}

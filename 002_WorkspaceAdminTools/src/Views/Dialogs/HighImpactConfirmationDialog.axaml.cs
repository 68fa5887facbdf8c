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
    /// A whitespace-only Warning counts as no warning.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    /// <summary>
    /// Matching is substring and case-insensitive on ConfirmText, so "Remove user" or "Transfer
    /// ownership" counts as destructive; the default "Continue" never does.
    /// </summary>
    public bool IsDestructive =>
        ConfirmText.Contains("delete", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("remove", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("deactivate", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("revoke", StringComparison.OrdinalIgnoreCase) ||
        ConfirmText.Contains("transfer", StringComparison.OrdinalIgnoreCase);
}

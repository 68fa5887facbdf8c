/*
 * Two plain holders: one carries create, update and delete counts plus a message, the other one
 * calendar sync mode.
 */
namespace WorkspaceAdminTools.Views.Dialogs;

public sealed record ApplyChangesDialogResult(
    CalendarSyncMode CalendarMode);

public sealed class ApplyChangesDialogData
{
    public int CreateCount { get; init; }

    public int UpdateCount { get; init; }

    public int DeleteCount { get; init; }

    /// <summary>
    /// Defaults to an empty string, so it is not null unless an initializer sets null.
    /// </summary>
    public string DestinationMessage { get; init; } = string.Empty;
}

/*
 * Describes one on-screen notification; the defaults give an information message shown for seven
 * seconds with no action.
 */
namespace WorkspaceAdminTools.Services.Notifications;

public sealed class NotificationMessage
{
    /// <summary>
    /// Each instance gets a fresh ID unless one is set at creation.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public NotificationType Type { get; init; } = NotificationType.Information;

    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(7);

    public string ActionLabel { get; init; } = string.Empty;

    public Action? Action { get; init; }
}

/*
 * Defines the toast message model and a static event through which any code can ask the main
 * window to show a message. Each helper builds a NotificationMessage and raises
 * NotificationRequested synchronously with a null sender. If nothing has subscribed, the message
 * is dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Services.Notifications;

public sealed class NotificationMessage
{
    /// <summary>
    /// Each message gets a new Guid when constructed, unless the initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// This captures the organization generation when the message is constructed, which is when a
    /// Show helper runs. A subscriber can compare it with the current generation to spot messages
    /// raised before an organization switch.
    /// </summary>
    internal long OrganizationGeneration { get; init; } = OrganizationViewIsolation.Generation;
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public NotificationType Type { get; init; } = NotificationType.Information;
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(7);
    public string ActionLabel { get; init; } = string.Empty;
    /// <summary>
    /// Only ShowInformationAction sets this. The other helpers leave it null and leave ActionLabel
    /// empty.
    /// </summary>
    public Action? Action { get; init; }
}

/// <summary>Application-level notification relay consumed by the main window.</summary>
public static class NotificationService
{
    public static event EventHandler<NotificationMessage>? NotificationRequested;

    public static void ShowSuccess(string title, string message, TimeSpan? duration = null) =>
        Show(NotificationType.Success, title, message, duration);

    public static void ShowInformation(string title, string message, TimeSpan? duration = null) =>
        Show(NotificationType.Information, title, message, duration);

    /// <summary>
    /// When duration is null, this defaults to twenty seconds rather than the seven seconds used by
    /// Show.
    /// </summary>
    public static void ShowInformationAction(string title, string message, string actionLabel, Action action, TimeSpan? duration = null)
    {
        NotificationRequested?.Invoke(null, new NotificationMessage
        {
            Type = NotificationType.Information,
            Title = title,
            Message = message,
            ActionLabel = actionLabel,
            Action = action,
            Duration = duration ?? TimeSpan.FromSeconds(20)
        });
    }

    public static void ShowWarning(string title, string message, TimeSpan? duration = null) =>
        Show(NotificationType.Warning, title, message, duration);

    public static void ShowError(string title, string message, TimeSpan? duration = null) =>
        Show(NotificationType.Error, title, message, duration);

    private static void Show(NotificationType type, string title, string message, TimeSpan? duration)
    {
        NotificationRequested?.Invoke(null, new NotificationMessage
        {
            Type = type,
            Title = title,
            Message = message,
            Duration = duration ?? TimeSpan.FromSeconds(7)
        });
    }
}

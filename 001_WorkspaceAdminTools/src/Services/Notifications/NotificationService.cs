/*
 * Turns Show calls into NotificationMessage objects and raises NotificationRequested for whatever
 * UI is subscribed; with no subscriber the message is dropped silently.
 */
namespace WorkspaceAdminTools.Services.Notifications;

public static class NotificationService
{
    /// <summary>
    /// Raised with a null sender, since the class is static.
    /// </summary>
    public static event EventHandler<NotificationMessage>? NotificationRequested;

    public static void ShowSuccess(string title, string message, TimeSpan? duration = null)
    {
        Show(NotificationType.Success, title, message, duration);
    }

    public static void ShowInformation(string title, string message, TimeSpan? duration = null)
    {
        Show(NotificationType.Information, title, message, duration);
    }

    public static void ShowInformationAction(
        string title,
        string message,
        string actionLabel,
        Action action,
        TimeSpan? duration = null)
    {
        // Copying the handler first means an unsubscribe between the null check and the call
        // cannot cause a null invocation.
        var handler = NotificationRequested;
        if (handler is null)
        {
            return;
        }

        // Action notifications default to twenty seconds rather than the seven used by Show.
        handler(null, new NotificationMessage
        {
            Type = NotificationType.Information,
            Title = title,
            Message = message,
            ActionLabel = actionLabel,
            Action = action,
            Duration = duration ?? TimeSpan.FromSeconds(20)
        });
    }

    public static void ShowWarning(string title, string message, TimeSpan? duration = null)
    {
        Show(NotificationType.Warning, title, message, duration);
    }

    public static void ShowError(string title, string message, TimeSpan? duration = null)
    {
        Show(NotificationType.Error, title, message, duration);
    }

    /// <summary>
    /// Shared by the four typed methods; a null duration means seven seconds, matching
    /// NotificationMessage's own default.
    /// </summary>
    private static void Show(NotificationType type, string title, string message, TimeSpan? duration)
    {
        var handler = NotificationRequested;
        if (handler is null)
        {
            return;
        }

        handler(null, new NotificationMessage
        {
            Type = type,
            Title = title,
            Message = message,
            Duration = duration ?? TimeSpan.FromSeconds(7)
        });
    }
}

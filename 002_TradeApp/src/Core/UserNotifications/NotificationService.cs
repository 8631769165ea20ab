using TradeApp.Core.Enums;
using TradeApp.Models.Notification;
using AvaloniaNotificationType = Avalonia.Controls.Notifications.NotificationType;

namespace TradeApp.Core.UserNotifications;

/// <summary>
/// Publishes a notice where its settings ask: as a toast (Notifier) and/or as a row of the
/// notifications table (TableNotifier, rows need an exchange).
/// </summary>
internal sealed class NotificationService
{
    private readonly Notifier _notifier = new();

    internal TableNotifier TableNotifier { get; } = new();

    /// <summary>
    /// The localized text of a notice with its parameters; null for a notice that is not shown.
    /// </summary>
    internal static string? GetNotificationMessage(AppNotificationInfoAttribute notificationInfo, params object[] messageParameters)
        => new Notifier().GetNotificationMessage(notificationInfo, messageParameters);

    internal void Publish(AppNotification notification, NotificationSettings settings, params object[] messageParameters)
    {
        if (settings.Type.HasFlag(NotificationType.Table)
            && _notifier.GetNotificationMessage(notification, messageParameters) is { } message)
            TableNotifier.Notify(settings, message);

        if (!settings.Type.HasFlag(NotificationType.Toast))
            return;

        if (settings.Exchange is { } exchange)
            _notifier.Notify(notification, messageParameters, exchange, settings.Expiration, settings.KBAnchor, settings.Host, settings.Symbol);
        else
            _notifier.Notify(notification, messageParameters, settings.Host);
    }

    /// <summary>
    /// A caption, when given, is the toast's title in place of the group's name.
    /// </summary>
    internal void Publish(AppNotificationGroupType groupType, AvaloniaNotificationType type, string notificationText, NotificationSettings settings, string? caption = null)
    {
        if (settings.Type.HasFlag(NotificationType.Table))
            TableNotifier.Notify(settings, notificationText);

        if (!settings.Type.HasFlag(NotificationType.Toast))
            return;

        if (caption is null)
            _notifier.Notify(groupType, type, notificationText, settings.ErrorCode, settings.KBAnchor, settings.Exchange, settings.Host);
        else
            _notifier.Notify(new UserNotification(caption, notificationText, type, settings.ErrorCode, settings.KBAnchor, settings.Exchange), settings.Host);
    }

    internal void PublishToast(UserNotification notification) => _notifier.Notify(notification, null);

    internal void PublishToast(AppNotification notification, params object[] messageParameters)
        => Publish(notification, new NotificationSettings(NotificationType.Toast), messageParameters);
}

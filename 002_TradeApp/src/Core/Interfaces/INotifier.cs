/*
 * Declares the notification service contract used across the app. Most Notify overloads build a
 * UserNotification from an AppNotification member and message parameters, or from a group type,
 * severity and ready text. In Notifier they all end in the overload taking a UserNotification,
 * which picks the host window and shows it. The other members format a message or build a
 * notification without showing it, or close alerts tied to a symbol.
 */
using System;

using Avalonia.Controls.Notifications;

using TradeApp.Models.Notification;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Core.Interfaces;

internal interface INotifier
{
    /// <summary>
    /// Final delivery step: a null notification is dropped, and a null host falls back to the
    /// active main window.
    /// </summary>
    void Notify(UserNotification? notification, INotifiable? host);

    void Notify(
        AppNotification appNotification,
        INotifiable? host = null);

    void Notify(
      AppNotificationGroupType groupType,
      NotificationType type,
      string notificationText,
      INotifiable? host = null);

    void Notify(
        AppNotification appNotification,
        object[] messageParameters,
        ExchangeType exchangeType,
        TimeSpan? expiration = null,
        string? knowledgeBaseLink = null,
        INotifiable? host = null,
        Symbol? symbol = null);

    void Notify(
        AppNotificationGroupType groupType,
        NotificationType type,
        string notificationText,
        object? messageCode,
        string? knowledgeBaseLink,
        ExchangeType? exchangeType,
        INotifiable? host = null);

    void Notify(
       AppNotification appNotification,
       object messageParameter,
       INotifiable? host = null);

    void Notify(
       AppNotification appNotification,
       object[] messageParameter,
       INotifiable? host = null);

    /// <summary>
    /// Returns null when the notification has no usable pattern, so callers must check the result.
    /// </summary>
    UserNotification? ConvertNotification(AppNotification appNotification, object[] messageParameters);

    string? GetNotificationMessage(AppNotification appNotification, object[] messageParameters);

    string? GetNotificationMessage(AppNotificationInfoAttribute notificationInfo, object[] messageParameters);

    void HideAlertsBySymbol(Symbol symbol);
}

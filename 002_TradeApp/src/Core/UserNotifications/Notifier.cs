/*
 * Turns application notifications into UserNotification objects and shows them in a main window's
 * notification manager. Enum-based overloads read the AppNotificationInfoAttribute of the
 * AppNotification member, format its localized pattern with the parameters, use the localized
 * group description as the title and map the severity. Every path converges on
 * Notify(UserNotification, host), which resolves the host and posts the display onto the Avalonia
 * UI thread. Localization, windows and logging come from ProgramCore; the class keeps no state of
 * its own.
 */
using Avalonia.Threading;
using System;
using System.Linq;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using Braroro.Utils;
using Avalonia.Controls.Notifications;
using System.Globalization;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Core.UserNotifications
{
    // класс создания и регистрации уведомлений
    internal sealed class Notifier : INotifier
    {
        # region Create permanent notification with many parameters

        public void Notify(
            AppNotification appNotification,
            INotifiable? host = null)
        {
            // An empty parameter array skips string.Format, so the localized pattern is returned
            // unchanged and literal braces in it stay as written.
            Notify(appNotification, [], host);
        }


        public void Notify(
           AppNotificationGroupType groupType,
           NotificationType type,
           string notificationText,
           INotifiable? host = null)
        {
            // Passes null message code, link and exchange, so the notification carries only title,
            // text and severity.
            Notify(groupType, type, notificationText, null, null, null, host);
            return;
        }

        /// <summary>
        /// Repeats the steps of ConvertNotification inline and also sets exchange, expiration, link
        /// and symbol, which ConvertNotification leaves unset.
        /// </summary>
        public void Notify(
            AppNotification appNotification,
            object[] messageParameters,
            ExchangeType exchangeType,
            TimeSpan? expiration = null,
            string? knowledgeBaseLink = null,
            INotifiable? host = null,
            Symbol? symbol = null)
        {
            var notificationInfo = AppNotificationInfoAttribute.GetAttribute(appNotification);

            var messageText = GetNotificationMessage(notificationInfo, messageParameters);
            // A missing or blank pattern ends here: nothing is shown and nothing is logged.
            if (messageText is null)
            {
                return;
            }

            // The title is the group type's description used as a localizer key, not part of the
            // message itself.
            string nType =
                ProgramCore.Localizer[notificationInfo.GroupType.GetDescription()];

            var notificationType = CorrectAppNotificationType(notificationInfo.Type);

            // The message code is always null here; only the exchange, link, expiration and symbol
            // passed by the caller are carried.
            UserNotification userNotification = new(
                nType,
                messageText,
                notificationType,
                null,
                knowledgeBaseLink,
                exchangeType,
                expiration) { Symbol = symbol };

            Notify(userNotification, host);
        }


        /// <summary>
        /// The text is used exactly as given, without localization or formatting; only the title is
        /// localized.
        /// </summary>
        public void Notify(
            AppNotificationGroupType groupType,
            NotificationType type,
            string notificationText,
            object? messageCode,
            string? knowledgeBaseLink,
            ExchangeType? exchangeType,
            INotifiable? host = null)
        {              
            string nType =
                 ProgramCore.Localizer[groupType.GetDescription()];

            string messageText = notificationText;
            UserNotification userNotification = new(
                nType,
                messageText,
                type,
                messageCode,
                knowledgeBaseLink,
                exchangeType);

            Notify(userNotification, host);
        }

        public void Notify(AppNotification appNotification, object messageParameter, INotifiable? host = null)
        {
            // A null parameter still makes a one-element array, so the formatting path runs and
            // the null becomes an empty string.
            Notify(appNotification, [messageParameter], host);
        }

        #endregion

        #region Create

        public void Notify(AppNotification appNotification, 
            object[] messageParameter, 
            INotifiable? host = null)
        {
            // A null result, caused by a missing pattern, passes through and is dropped by the
            // final Notify.
            var notification = ConvertNotification(appNotification, messageParameter);

            Notify(notification, host);
        }

        /// <summary>
        /// Builds the notification without showing it; the result carries only title, text and
        /// mapped severity.
        /// </summary>
        public UserNotification? ConvertNotification(AppNotification appNotification, object[] messageParameters)
        {
            var notificationInfo = AppNotificationInfoAttribute.GetAttribute(appNotification);

            var messageText = GetNotificationMessage(notificationInfo, messageParameters);
            if (messageText is null)
            {
                return null;
            }

            string nType =
                ProgramCore.Localizer[notificationInfo.GroupType.GetDescription()];

            var notificationType = CorrectAppNotificationType(notificationInfo.Type);

            UserNotification userNotification = new(
                nType,
                messageText,
                notificationType);

            return userNotification;
        }

        #endregion

        public string? GetNotificationMessage(AppNotification appNotification, object[] messageParameters)
        {
            var notificationInfo = AppNotificationInfoAttribute.GetAttribute(appNotification);

            return GetNotificationMessage(notificationInfo, messageParameters);
        }

        public string? GetNotificationMessage(AppNotificationInfoAttribute notificationInfo, object[] messageParameters)
        {
            if (string.IsNullOrWhiteSpace(notificationInfo.UserNotificationPattern))
            {
                return null;
            }

            // A null or empty array returns the localized pattern without calling string.Format.
            if (messageParameters is null || messageParameters.Length == 0)
            {
                return ProgramCore.Localizer[notificationInfo.UserNotificationPattern];
            }

            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            string pattern = ProgramCore.Localizer[notificationInfo.UserNotificationPattern];

            // Parameters are turned into strings first, so format specifiers such as {0:N2} in the
            // pattern have no effect on them. For example, with the parameters [42, null] the
            // pattern "Order {0} at {1}" gives "Order 42 at ".
            var parameters = messageParameters
                .Select(x => x?.ToString() ?? string.Empty)
                .ToArray();

            // A pattern that uses more placeholders than there are parameters makes string.Format
            // throw a FormatException.
            return string.Format(cultureInfo, pattern, parameters);
        }

        public void HideAlertsBySymbol(Symbol symbol)
        {
            // Posted to the UI thread and not awaited; alerts for the symbol are closed in every
            // main window, not just the active one.
            Dispatcher.UIThread.Post(() =>
                {
                    foreach (var mainWindow in ProgramCore.DockingManager.GetMainWindows())
                    {
                        mainWindow.NotificationManager.CloseAlertsBySymbol(symbol);
                    }
                });
        }

        public void Notify(UserNotification? notification, INotifiable? host)
        {
            if(notification is null)
            {
                return;
            }

            if(host is null)
            {
                // Without an explicit host, the active window's main window is used; if there is
                // no active window, the miss is logged and the notification is discarded.
                host = ProgramCore.DockingManager.ActiveWindow?.MainWindow;

                if(host is null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UserNotificationHostNotFound);
                    return;
                }
            }

            // The InvokeAsync operation is not awaited, so Notify returns before Show runs, and
            // errors inside the callback do not reach the caller.
            Dispatcher.UIThread.InvokeAsync(() =>
                {
                    host.NotificationManager.Show(notification);
                },
                DispatcherPriority.Normal);
        }

        private static NotificationType CorrectAppNotificationType(AppNotificationType? notificationType)
        {
            // Critical collapses into Error, and a null type or any value not listed falls through
            // to Success.
            return notificationType switch
            {
                AppNotificationType.Info => NotificationType.Information,
                AppNotificationType.Warning => NotificationType.Warning,
                AppNotificationType.Error or AppNotificationType.Critical => NotificationType.Error,
                _ => NotificationType.Success,
            };
        }
    }
}

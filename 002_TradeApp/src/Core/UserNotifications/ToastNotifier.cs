using Avalonia.Threading;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;

namespace TradeApp.Core.UserNotifications
{
    /// <summary>
    /// Неперсистентно покажет уведомление в активном окне.
    /// Если активного окна нет, – попадёт в главное окно (MainWindow из DockingManager', 
    /// т.е. представляющее собой первопричину существования остальной всей части платформы на данный момент).
    /// </summary>
    internal static class ToastNotifier
    {
        /// <summary>
        /// Показывает переданный через параметры пользовательский нотификация (<see cref="UserNotification"/>). 
        /// Если нотификация передана не была (null) – метод обеспечит преждевременный возврат управления вызывающей стороне (return).
        /// Если окончательно не определилось окно, в котором попадает пользовательский нотификация, – метод обеспечит преждевременный 
        /// возврат управления вызывающей стороне с сопутсвующим сообщением об ошибке, записываемым в журнал.
        /// </summary>
        /// <param name="notification">Пользовательский нотификация, задачей которого является выполнение встроенного в него действия</param>
        /// <param name="host">Окно, в котором показывается пользовательский нотификация</param>
        public static void Notify(UserNotification? notification, INotifiable? host)
        {
            // A null notification is silently ignored and nothing is logged.
            if (notification is null)
                return;

            #region Определение окна для показа пользовательского нотификация

            // A full-screen window that can show notifications takes precedence. Otherwise the
            // main window of the active docking window is used. The host argument is replaced by
            // this lookup.
            host = ProgramCore.FullScreenWindowActivatedWindow.FirstOrDefault(x => x is INotifiable) as INotifiable ??
                   ProgramCore.DockingManager.ActiveWindow?.MainWindow;
            if (host is null)
            {
                // With no host found, the notification is dropped and only a log entry records it.
                ProgramCore.LogManager.Logging(AppNotification.UserNotificationHostNotFound);
                return;
            }

            #endregion

            // Notify may be called from any thread. Showing must happen on the UI thread, so it is
            // posted there and returns before the toast appears.
            Dispatcher.UIThread.Post(new Action(() => host.NotificationManager.Show(notification)), DispatcherPriority.Normal);
        }
    }
}

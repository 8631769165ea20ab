using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration.Layout;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Core.UserNotifications
{
    /// <summary>
    /// Сборка нотификаций. Нотификации собираются в отдельный список, на который подписаны другие сервисы.
    /// Для сохранения нотификаций в БД
    /// </summary>
    internal sealed class TableNotifier
    {
        #region Объект синхронизации доступа к списку нотификаций

        /// <summary>
        /// Guards NotificationRecords against concurrent add, remove, clear and snapshot. Events
        /// are raised outside the lock, so handlers never run while other threads wait on it.
        /// </summary>
        private readonly Lock _sync = new();

        #endregion

        #region Делегаты оповещений об изменениях

        /// <summary>
        /// Событие возникает в момент добавления новой записи в <see cref="List{T}"/> моделей добавленных нотификаций <see cref="NotificationRecords"/>
        /// </summary>
        internal event EventHandler<ExchangeExceptionEventArgs>? OnAddNotification;

        /// <summary>
        /// Событие возникает в момент удаления какой-либо записи из <see cref="List{T}"/> моделей добавленных нотификаций <see cref="NotificationRecords"/>
        /// </summary>
        internal event EventHandler<ExchangeExceptionEventArgs>? OnRemoveNotification;

        /// <summary>
        /// Событие возникает в момент полного удаления всех записей из <see cref="List{T}"/> моделей добавленных нотификаций <see cref="NotificationRecords"/>
        /// </summary>
        internal event EventHandler<EventArgs>? OnClearNotifications;

        #endregion

        #region Список записей нотификаций

        /// <summary>
        /// Список записей нотификаций
        /// </summary>
        public List<NotificationRecord> NotificationRecords { get; private set; }

        /// <summary>
        /// Конструктор <see cref="TableNotifier"/>
        /// </summary>
        public TableNotifier()
        {
            NotificationRecords = [];
        }

        #endregion

        /// <summary>
        /// Добавляет новую нотификации
        /// </summary>
        internal void Notify(NotificationSettings settings, string message)
        {
            // Records are keyed by exchange, so settings without one produce no entry and no
            // event.
            if (!settings.Exchange.HasValue)
                return;

            // A missing error code or link becomes an empty string rather than null (the stored
            // record's columns refuse null).
            var exceptionRecordDescription = new NotificationRecord(
                DateTime.Now,
                settings.Exchange.Value, 
                settings.ErrorCode?.ToString() ?? string.Empty,
                message,
                settings.KBAnchor ?? string.Empty,
                settings.ShowKBLink);

            lock (_sync)
            {
                NotificationRecords.Add(exceptionRecordDescription);
            }

            // Subscribers get the same instance that was stored, so they can later pass it back to
            // RemoveNotificationRecord.
            OnAddNotification?.Invoke(this, new ExchangeExceptionEventArgs(exceptionRecordDescription));
        }

        /// <summary>
        /// Удаляет данные об ошибке / обновлении из списка
        /// </summary>
        internal void RemoveNotificationRecord(NotificationRecord record)
        {
            lock (_sync)
            {
                // Removal goes by the list's equality for the record. The event is still raised
                // when nothing matched.
                NotificationRecords.Remove(record);
            }

            OnRemoveNotification?.Invoke(this, new ExchangeExceptionEventArgs(record));
        }

        /// <summary>
        /// Удаляет все данные об ошибках / обновлениях из списка
        /// </summary>
        internal void ClearNotificationRecords()
        {
            lock (_sync)
            {
                NotificationRecords.Clear();
            }

            // Persists right after clearing so the stored set matches the now empty list. The save
            // runs before subscribers are told.
            TradingSystem.TradingCore.ExchangeStorage.SaveNotificationsToDB();

            OnClearNotifications?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Сохранить <see cref="List{T}"/> модель данных об ошибке / обновления в <see cref="List{T}"/> модель данных об ошибке / обновления в БД
        /// </summary>
        internal void SaveExceptionsSourceToDB(ExchangeDBContext context)
        {
            lock (_sync)
            {
                // The snapshot is built under the lock so a concurrent Notify cannot change the
                // list during enumeration.
                var tempExceptionRecordDBCollection = NotificationRecords
                    .Select(record => new DBExceptionRecord(record))
                    .ToList();

                // This only stages the rows in the context. Writing them is left to the caller's
                // save on the same context.
                context.AddRange(tempExceptionRecordDBCollection);
            }
        }

        /// <summary>
        /// Загрузить данные об ошибка / обновлениях из БД
        /// </summary>
        internal void LoadExceptionsSourceFromDB(ExchangeDBContext context)
        {
            // Uses local machine time, so "today" follows the local calendar date, not UTC.
            var serverTime = DateTime.Now;
            
            // Only rows whose date matches today's year, month and day load; earlier days stay in
            // the database. No tracking is needed because the rows are only converted.
            var queryResult = context.Exceptions
                .AsNoTracking()
                .Where(exceptionRecordDB => exceptionRecordDB.Date.Year == serverTime.Year &&
                                            exceptionRecordDB.Date.Month == serverTime.Month &&
                                            exceptionRecordDB.Date.Day == serverTime.Day)
                .ToList();

            if (queryResult.Count <= 0)
                return;

            var notificationRecords = new List<NotificationRecord>(512);

            foreach (var record in queryResult)
            {
                // Skips rows whose stored exchange value is not a member of the enum, so every
                // loaded record has a valid exchange.
                if (!Enum.IsDefined(record.Exchange))
                    continue;

                notificationRecords.Add(record.GetSource());
            }

            if (notificationRecords.Count > 0)
            {
                lock (_sync)
                {
                    // Appends to anything already in the list; loading twice on the same instance
                    // duplicates today's entries.
                    NotificationRecords.AddRange(notificationRecords);
                }
            }
        }
    }
}

using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Core;

/// <summary>
/// Менеджер биржевых часов. Следит за реальным временем и инициализирует события новых дней.
/// </summary>
internal sealed class Clock : INotifyPropertyChanged
{
    #region Поля

    /// <summary>
    /// Таймер для обновления биржевых часов.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Номер дня месяца.
    /// </summary>
    private int _chartUpdatesTimer = 0;

    /// <summary>
    /// Токен задачи для корректного завершения таймера в фоне.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    #endregion

    #region События

    /// <summary>
    /// Событие на обновление времени.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Событие на начало нового дня.
    /// </summary>
    internal event EventHandler<DateTime> OnNewDayBegun;

    /// <summary>
    /// Событие на прошедшую секунду.
    /// </summary>
    internal event EventHandler<long> SecondTick;

    #endregion

    #region Публичные свойства

    /// <summary>
    /// Текущие дата и время.
    /// </summary>
    internal DateTime CurrentDateTime { get; private set; }

    #endregion

    #region Конструктор

    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public Clock()
    {
        // Инициализируем таймер на каждую секунду.
        _timer = new DispatcherTimer(DispatcherPriority.Background);

        // Обновляем кадр часов раз в одну секунду.
        _timer.Interval = TimeSpan.FromSeconds(1);

        // Подставляем текущее время.
        CurrentDateTime = DateTimeUtility.ConvertToUTCTimeZone(DateTime.UtcNow, ProgramCore.ConfigManager.General.TimeZone);

        // Инициализируем токен задачи.
        _cancellationTokenSource = new();

        // Подписываемся на события.
        _timer.Tick += Timer_Tick;

        // Запускаем таймер.
        _timer.Start();

        // Дополнительная фоновая задача, через которую параллельно время проверяется на разрыв соединения.
        _ = Task.Run(() => CheckSystemDateTimeAsync(_cancellationTokenSource.Token));
    }

    #endregion

    #region Приватные методы

    /// <summary>
    /// Запуск проверки изменения системного времени в фоновой задаче.
    /// </summary>
    /// <param name="cancellationToken"> Токен задачи для возможности её прерывания. </param>
    private async Task CheckSystemDateTimeAsync(CancellationToken cancellationToken)
    {
        // Cancellation ends the loop quietly; any other failure is logged and stops the check for
        // the rest of the clock's life.
        try
        {
            DateTime systemDateTime = DateTime.UtcNow;

            long lastFastUnixTimeMs = TradingCore.GetFastUnixTimeMs();

            // Waits until the next whole second, e.g. at 12:00:00.250 the delay is 750 ms, so
            // ticks fall near second boundaries.
            int delay = 1000 - systemDateTime.Millisecond;

            if (delay > 0)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }

            using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            // PeriodicTimer does not queue missed ticks, so after a suspend or clock jump one tick
            // reports the whole gap.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                long fastUnixTimeMs = TradingCore.GetFastUnixTimeMs();

                // Normal spacing is about 1000 ms; more than 30000 ms means the process was
                // suspended or the time source jumped.
                long difference = fastUnixTimeMs - lastFastUnixTimeMs;

                lastFastUnixTimeMs = fastUnixTimeMs;

                if (difference > 30000)
                {
                    // Reconnection runs detached so a slow reconnect never delays the per-second
                    // tick.
                    _ = Task.Run(async Task () =>
                    {
                        try
                        {
                            // Disconnected sessions are skipped; only sessions that were live or
                            // connecting are reconnected.
                            var connections = TradingCore.ExchangeUserConnectionStorage
                            .Where(item => item.Status != ExchangeStatus.Disconnected)
                            .ToList();

                            var tasks = new List<Task>();

                            foreach (var connection in connections)
                            {
                                tasks.Add(connection.ReconnectAsync());
                            }

                            // One failing reconnect faults WhenAll; it is logged once and the
                            // others still run.
                            await Task.WhenAll(tasks).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            ProgramCore.LogManager.Logging(AppNotification.UnknownConnectionException, exception);
                        }
                    }, cancellationToken);
                }

                // Вызывается каждую секунду.
                try
                {
                    // Fired from a thread-pool thread, not the UI dispatcher; handlers must
                    // marshal UI work themselves. A throwing handler is logged without stopping
                    // the loop.
                    SecondTick?.Invoke(this, TradingCore.GetFastUnixTimeMs());
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
        }
    }

    /// <summary>
    /// Обновляет время и отслеживает наступление нового дня — событие от таймера.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        // Берём нынешнее всемирное время.
        DateTime currentTime = DateTime.UtcNow;

        // Конвертируем текущую дату и время в собственную прослойку.
        DateTime convertedTime = DateTimeUtility.ConvertToUTCTimeZone(currentTime, ProgramCore.ConfigManager.General.TimeZone);

        // Обновляем биржевое время.
        CurrentDateTime = convertedTime;

        // Если наступил новый день.
        if (currentTime.Day != _chartUpdatesTimer)
        {
            // Вызываем событие, если день не первый в запуске.
            if (_chartUpdatesTimer != 0)
            { OnNewDayBegun?.Invoke(null, currentTime); }

            // Обновляем день.
            _chartUpdatesTimer = currentTime.Day;
        }

        // Обновляем время в интерфейсе.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentDateTime)));
    }

    #endregion
}

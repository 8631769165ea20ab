/*
 * Turns notification messages from the application bus into sounds, spoken voice text, toasts and
 * price-level alerts for trading and connection events. The constructor subscribes to the bus and
 * starts a background loop. That loop drains every queued message into one batch. HandleMessages
 * then collapses the batch: it keeps only the latest message of most kinds, but all
 * lost-connection, listing, large-print and big-volume messages, and runs each handler inside
 * SafeNotification. Handlers read user settings, throttle each kind through millisecond timestamps
 * in IsLockExpired, and either play a named sound or speak text built by PrepareGeneralVoiceText.
 * A shared generation counter orders sound and voice previews, so a newer request overrides an
 * older one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.Messages.Notifications;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using Braroro.Utils;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.TradingSystem;
using static TradeApp.TradingSystem.TradingCore;
using NotificationType = TradeApp.Core.Enums.NotificationType;
using ToastNotificationType = Avalonia.Controls.Notifications.NotificationType;

namespace TradeApp.Core.SoundNotifications
{
    internal sealed class NotificationsProcessor : IBusListener, IBusSender, IDisposable, INotificationListener
    {
        #region States
        /// <summary>
        /// Sentinel value for every selected-sound setting. When a selected sound equals this
        /// string (ordinal, case-sensitive), the handler speaks voice text through VoiceProvider
        /// instead of playing a sound by name.
        /// </summary>
        private const string VoiceSelectionToken = "CustomVoice";

        /// <summary>
        /// Expiration used for every toast and notifier publication made here.
        /// </summary>
        private static readonly TimeSpan NotificationDuration = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Kline frames, ordered from longest to shortest, with durations in milliseconds; for
        /// example 4 * 60 * 60 * 1000 = 14,400,000 for four hours. Day, FourHours and Hour are
        /// treated as hour-based. The three minute frames share the minute key, which
        /// HandleNewChartKlineNotification formats with the frame's minute count (30, 15 or 5).
        /// </summary>
        private static readonly (NotificationTimeFrame TimeFrame, long Duration, string NotificationKey)[] NewChartKlineNotificationFrames =
        [
            (NotificationTimeFrame.Day, 24 * 60 * 60 * 1000, "NewKlineDayDefaultVoiceNotification"),
            (NotificationTimeFrame.FourHours, 4 * 60 * 60 * 1000, "NewKlineHourDefaultVoiceNotification"),
            (NotificationTimeFrame.Hour, 60 * 60 * 1000, "NewKlineHourDefaultVoiceNotification"),
            (NotificationTimeFrame.ThirtyMinutes, 30 * 60 * 1000, "NewKlineMinuteDefaultVoiceNotification"),
            (NotificationTimeFrame.FifteenMinutes, 15 * 60 * 1000, "NewKlineMinuteDefaultVoiceNotification"),
            (NotificationTimeFrame.FiveMinutes, 5 * 60 * 1000, "NewKlineMinuteDefaultVoiceNotification")
        ];

        /// <summary>
        /// Holds per-symbol big-volume state. EvaluateLargeVolumeNotification consults it and asks
        /// it to commit changes only when the caller is not peeking. It is disposed in Dispose.
        /// </summary>
        private readonly LargeVolumeNotificationTracker _largeVolumeNotificationTracker;
        /// <summary>
        /// Maps a symbol's hash code to the Unix millisecond time of its last accepted large print.
        /// IsNotificationDelayPassed reads and writes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> _largePrintDelays;
        /// <summary>
        /// Batch buffer reused on every pass of ProcessMessages. It is cleared before each drain.
        /// That is only sound because HandleMessages runs synchronously and finishes with the list
        /// before the loop reads again.
        /// </summary>
        private readonly List<object> _cachedMessages = new List<object>(64);
        /// <summary>
        /// Static, so prepared ticker speech is shared by all instances. Keys ignore case, so
        /// tickers that differ only in case reuse whichever prepared value was stored first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _tickerVoiceCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records, per kline time frame, the boundary timestamp that was last announced.
        /// </summary>
        private readonly Dictionary<NotificationTimeFrame, long> _lastNewChartKlineNotifications;

        /// <summary>
        /// Unix millisecond times of the last accepted sound for each notification kind, passed by
        /// reference to IsLockExpired. Starting at zero means the first notification of each kind
        /// always passes.
        /// </summary>
        private long _prevOrderBookSignalNotification;
        private long _prevChartSignalNotification;
        private long _prevExecutionNotification;
        private long _prevOrderPlacementNotification;
        private long _prevCancelOrderNotification;
        private long _prevListingNotification;
        private long _prevNewChartKlineNotification;
        /// <summary>
        /// These three are static, so their throttles are shared across all instances. Team alerts
        /// and breaking alerts both use _prevBaseNotification, so either one blocks the other for
        /// 50 ms.
        /// </summary>
        private static long _prevBaseNotification;
        private static long _prevVolumeRemovedNotification;
        private static long _prevLargeVolumeNotification;

        /// <summary>
        /// Incremented by each sound preview, voice preview and stop request. A preview task plays
        /// only if the counter still equals the value it took, so only the newest request gets to
        /// play.
        /// </summary>
        private long _soundGeneration;

        /// <summary>
        /// Unbounded queue of playback actions that NotificationDispatchLoopAsync awaits one at a
        /// time, so queued lost-connection sounds do not overlap.
        /// </summary>
        private readonly Channel<Func<Task>> _notificationDispatchChannel = Channel.CreateUnbounded<Func<Task>>();

        /// <summary>
        /// Source whose token stops the message loop. ProcessMessages disposes it and sets it to
        /// null when it ends, which also makes the loop condition false.
        /// </summary>
        private CancellationTokenSource? _globalCancellationTokenSource;
        private Task _backgroundTask;
        private Task _notificationDispatchTask;

        /// <summary>
        /// ProcessMessages waits on this channel, which is assigned through the Messages property.
        /// If it is null when the loop starts, the resulting exception lands in the loop's catch
        /// and processing ends after logging.
        /// </summary>
        private Channel<BusMessage> _messages;
        private Channel<Ticker> _tickerMessages;
        private Channel<Tick> _tickMessages;
        private long _conditionHash;
        private long _additionalConditionHash;

        /// <summary>
        /// Read from ProgramCore.ConfigManager on every access, so handlers always see the current
        /// global notification settings. Per-DOM settings come from DomViewModel.UserSettings
        /// instead.
        /// </summary>
        private NotificationConfig Settings => ProgramCore.ConfigManager.Notifications;
        #endregion

        /// <summary>
        /// The tracker and dictionaries are created before InitProcessor. InitProcessor subscribes
        /// to the bus and starts the loop, and handlers that use these fields can run as soon as
        /// messages arrive.
        /// </summary>
        public NotificationsProcessor()
        {
            _largeVolumeNotificationTracker = new LargeVolumeNotificationTracker();
            _largePrintDelays = new ConcurrentDictionary<int, long>();
            _lastNewChartKlineNotifications = new Dictionary<NotificationTimeFrame, long>();
            _additionalConditionHash = long.MaxValue;
            InitProcessor();
        }

        #region IBusSender

        /// <summary>
        /// Exposed for the bus infrastructure; the setter replaces the channel that ProcessMessages
        /// reads.
        /// </summary>
        public Channel<BusMessage> Messages
        {
            get => _messages;
            set => _messages = value;
        }
        public Channel<Ticker> TickerMessages
        {
            get => _tickerMessages;
            set => _tickerMessages = value;
        }

        public Channel<Tick> TickMessages
        {
            get => _tickMessages;
            set => _tickMessages = value;
        }

        public long ConditionHash
        {
            get => _conditionHash;
            set => _conditionHash = value;
        }
        public long AdditionalConditionHash
        {
            get => _additionalConditionHash;
            set => _additionalConditionHash = value;
        }

        /// <summary>
        /// Accepts every sender; no sender is filtered out.
        /// </summary>
        public bool IsSenderReceiving(IBusSender sender)
        {
            return true;
        }

        #endregion
        #region IBusListener

        /// <summary>
        /// Called once from the constructor. Listener setup runs first, then bus subscription, then
        /// the loop task is started with the new token. MemberNotNull tells the compiler that
        /// _backgroundTask is assigned here.
        /// </summary>
        [MemberNotNull(nameof(_backgroundTask))]
        private void InitProcessor()
        {
            ((IBusListener)this).InitListener();
            ProgramCore.BusService.Subscribe(this);
            _globalCancellationTokenSource = new CancellationTokenSource();
            _backgroundTask = Task.Run(ProcessMessages, _globalCancellationTokenSource.Token);
        }

        /// <summary>
        /// Runs until the channel completes, the token is cancelled or the source field is cleared.
        /// Each wake-up drains everything already queued, so a burst of messages becomes one batch
        /// and HandleMessages can drop older duplicates. Any exception ends the loop after logging.
        /// This includes the OperationCanceledException thrown by WaitToReadAsync when Dispose
        /// cancels.
        /// </summary>
        private async void ProcessMessages()
        {
            try
            {
                // The token is captured once. A cancellation of that source still interrupts the
                // wait even after the field is cleared.
                var cancellationToken = _globalCancellationTokenSource?.Token ?? CancellationToken.None;

                while (_globalCancellationTokenSource != null &&
                       await _messages.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The buffer is cleared, not reallocated, so each wake-up reuses the same
                    // list.
                    _cachedMessages.Clear();

                    // TryRead empties whatever is already queued without waiting. Messages whose
                    // Value is null are dropped, so only payloads reach HandleMessages.
                    while (_messages.Reader.TryRead(out var message))
                        if (message.Value != null)
                            _cachedMessages.Add(message.Value);

                    // An empty batch, for example one holding only null-valued messages, skips
                    // HandleMessages entirely.
                    if (_cachedMessages.Count > 0)
                        HandleMessages(_cachedMessages);
                }
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.BusException, exception);
            }
            finally
            {
                // Setting the field to null afterwards makes the null-conditional calls in Dispose
                // do nothing once the loop has ended.
                _globalCancellationTokenSource?.Dispose();
                _globalCancellationTokenSource = null;
            }
        }

        #endregion

        #region PublicMethods

        /// <summary>
        /// Cancels the loop, unsubscribes from the bus and disposes the tracker. The background
        /// task is disposed only when it has already run to completion, because Task.Dispose throws
        /// for a task that has not finished.
        /// </summary>
        public void Dispose()
        {
            _globalCancellationTokenSource?.Cancel();

            if (_backgroundTask is { Status: TaskStatus.RanToCompletion })
                _backgroundTask.Dispose();

            ProgramCore.BusService.UnSubscribe(this);
            _largeVolumeNotificationTracker.Dispose();
            _globalCancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Decides whether a large print should be notified for this DOM. It rejects the print when
        /// the DOM's settings are missing, the feature is off, or both the minimum and maximum are
        /// zero. It also rejects an empty price range, a volume outside the configured range, or a
        /// print that comes too soon after the last one for this symbol. With peek set, the delay
        /// is checked but not recorded, so a later real call can still pass.
        /// </summary>
        public bool CanHandleLargePrint(
            Symbol symbol,
            DomViewModel dom,
            long minPrice,
            long maxPrice,
            long quantity,
            long quantityInUSD,
            bool peek)
        {
            var settings = dom.UserSettings.NotificationConfig;

            if (settings == null ||
                !settings.IsLargePrintNotificationEnabled ||
                (settings.LargePrintMinValue == 0 && settings.LargePrintMaxValue == 0))
            {
                return false;
            }

            // A minPrice still at long.MaxValue or a maxPrice still at long.MinValue is treated as
            // an empty price range, and the print is rejected.
            if (minPrice == long.MaxValue || maxPrice == long.MinValue)
            {
                return false;
            }

            // Проверка диапазона объема
            if (!IsVolumeInRange(settings, symbol, quantity, quantityInUSD))
            {
                return false;
            }

            // Проверяем задержку между уведомлениями
            return IsNotificationDelayPassed(symbol, _largePrintDelays, peek, settings.LargePrintIntervalMs);
        }

        /// <summary>
        /// Runs the full big-volume evaluation and returns only whether processing is needed. With
        /// peek set, the tracker is asked not to commit state, so the real evaluation in
        /// HandleBigVolumeMessage later sees the same starting point.
        /// </summary>
        public bool CanHandleBigVolume(Symbol symbol, DomViewModel dom, long volume, Int128 volumeInMoney, long price, bool peek)
        {
            var settings = dom.UserSettings.NotificationConfig;
            if (settings == null)
                return false;

            return EvaluateLargeVolumeNotification(symbol, price, volume, volumeInMoney, peek, dom.BestBid, dom.BestAsk, settings).RequiresProcessing;
        }

        /// <summary>
        /// True for a limit order whose price already crosses the book: a buy priced above the best
        /// ask, or a sell priced below the best bid. Market orders, limit orders without a price,
        /// and a book that is not ready never qualify. A best price of 0 counts as absent, so it
        /// cannot trigger a skip.
        /// </summary>
        private static bool ShouldSkipOrderBookSignalDespiteDelay(Order order, long bestAsk, long bestBid, bool orderBookReady)
        {
            if (order.Type != OrderType.Limit || order.Price is not { } limitPrice)
                return false;

            if (!orderBookReady)
                return false;

            // Example: a buy limit at 101 with best ask 100 returns true. With best ask 0 it
            // returns false, as does a sell limit at 99 with best bid 98.
            return order.Side switch
            {
                OrderSide.Buy when bestAsk > 0 && limitPrice > bestAsk => true,
                OrderSide.Sell when bestBid > 0 && limitPrice < bestBid => true,
                _ => false
            };
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Collapses one drained batch and dispatches it. Connect, disconnect, signal-level, order,
        /// cancel, team-alert and kline messages keep only the last of each type. Lost connections,
        /// listings, large prints and big volumes are all kept in arrival order. Preview requests
        /// also keep only the last, whether sound, voice or stop. Dispatch order is fixed:
        /// superseded preview callbacks, connection events, signals, orders, alerts, listings,
        /// prints, volumes, kline, then the preview. Each handler is wrapped in SafeNotification.
        /// </summary>
        private void HandleMessages(List<object> messages)
        {
            ExchangeConnectNotificationMessage? lastExchangeConnectMessage = null;
            ExchangeDisconnectNotificationMessage? lastExchangeDisconnectMessage = null;
            OrderBookSignalLevelNotificationMessage? lastOrderBookSignalLevelMessage = null;
            ChartSignalLevelNotificationMessage? lastChartSignalLevelMessage = null;
            OrderExecutedOrderNotificationMessage? lastOrderExecutedOrderMessage = null;
            OrderExecutedDealNotificationMessage? lastOrderExecutedMessage = null;
            OrderPlacementNotificationMessage? lastOrderPlacementMessage = null;
            CancelOrderNotificationMessage? lastOrderCancelMessage = null;
            NewKlineNotificationMessage? lastNewKlineMessage = null;
            TeamAlertNotificationMessage? lastTeamAlertMessage = null;
            BreakingTeamAlertNotificationMessage? lastBreakingTeamAlertMessage = null;
            List<ExchangeLostConnectionNotificationMessage>? lastExchangeLostConnectMessages = null;
            List<ListingNotificationMessage>? listingNotifications = null;
            List<LargePrintNotificationMessage>? pendingLargePrintNotifications = null;
            List<BigVolumeNotificationMessage>? pendingBigVolumeNotifications = null;
            object? lastPreviewNotification = null;
            List<Action>? previewFinishedCallbacks = null;

            // Single-kind messages overwrite their slot, so a later message of the same type
            // replaces an earlier one. List kinds lazily create their list on first use.
            for (var i = 0; i < messages.Count; i++)
            {
                switch (messages[i])
                {
                    case ExchangeConnectNotificationMessage exchangeConnectionMessage:
                        lastExchangeConnectMessage = exchangeConnectionMessage;
                        continue;
                    case ExchangeDisconnectNotificationMessage exchangeDisconnectionMessage:
                        lastExchangeDisconnectMessage = exchangeDisconnectionMessage;
                        continue;
                    case ExchangeLostConnectionNotificationMessage exchangeLostConnectionMessage:
                        lastExchangeLostConnectMessages ??= [];
                        lastExchangeLostConnectMessages.Add(exchangeLostConnectionMessage);

                        continue;
                    case OrderBookSignalLevelNotificationMessage orderBookSignalLevelNotificationMessage:
                        lastOrderBookSignalLevelMessage = orderBookSignalLevelNotificationMessage;
                        continue;
                    case ChartSignalLevelNotificationMessage chartSignalLevelNotificationMessage:
                        lastChartSignalLevelMessage = chartSignalLevelNotificationMessage;
                        continue;
                    case OrderExecutedOrderNotificationMessage orderExecutedOrderNotificationMessage:
                        lastOrderExecutedOrderMessage = orderExecutedOrderNotificationMessage;
                        continue;
                    case OrderExecutedDealNotificationMessage orderExecutedNotificationMessage:
                        lastOrderExecutedMessage = orderExecutedNotificationMessage;
                        continue;
                    case OrderPlacementNotificationMessage orderPlacementNotificationMessage:
                        lastOrderPlacementMessage = orderPlacementNotificationMessage;
                        continue;
                    case CancelOrderNotificationMessage orderCancelNotificationMessage:
                        lastOrderCancelMessage = orderCancelNotificationMessage;
                        continue;
                    case NewKlineNotificationMessage newChartKlineNotificationMessage:
                        lastNewKlineMessage = newChartKlineNotificationMessage;
                        continue;
                    case TeamAlertNotificationMessage teamAlertNotificationMessage:
                        lastTeamAlertMessage = teamAlertNotificationMessage;
                        continue;
                    case BreakingTeamAlertNotificationMessage breakingTeamAlertNotificationMessage:
                        lastBreakingTeamAlertMessage = breakingTeamAlertNotificationMessage;
                        continue;
                    case ListingNotificationMessage listingNotificationMessage:
                        listingNotifications ??= [];
                        listingNotifications.Add(listingNotificationMessage);
                        continue;
                    case LargePrintNotificationMessage largePrintNotificationMessage:
                        pendingLargePrintNotifications ??= [];
                        pendingLargePrintNotifications.Add(largePrintNotificationMessage);
                        continue;
                    case BigVolumeNotificationMessage bigVolumeNotificationMessage:
                        pendingBigVolumeNotifications ??= [];
                        pendingBigVolumeNotifications.Add(bigVolumeNotificationMessage);
                        continue;
                    case PreviewSoundNotificationMessage previewSoundNotificationMessage:
                        // A voice preview replaced by any later preview or stop request gets its
                        // FinishedCallback queued, so whoever started it is told it has ended.
                        // Superseded sound previews carry no callback.
                        if (lastPreviewNotification is PreviewVoiceNotificationMessage supersededVoicePreview)
                        {
                            previewFinishedCallbacks ??= [];
                            previewFinishedCallbacks.Add(supersededVoicePreview.FinishedCallback);
                        }
                        lastPreviewNotification = previewSoundNotificationMessage;
                        continue;
                    case PreviewVoiceNotificationMessage previewVoiceNotificationMessage:
                        if (lastPreviewNotification is PreviewVoiceNotificationMessage supersededVoicePreview2)
                        {
                            previewFinishedCallbacks ??= [];
                            previewFinishedCallbacks.Add(supersededVoicePreview2.FinishedCallback);
                        }
                        lastPreviewNotification = previewVoiceNotificationMessage;
                        continue;
                    case StopPreviewNotificationMessage stopPreviewNotificationMessage:
                        if (lastPreviewNotification is PreviewVoiceNotificationMessage supersededVoicePreview3)
                        {
                            previewFinishedCallbacks ??= [];
                            previewFinishedCallbacks.Add(supersededVoicePreview3.FinishedCallback);
                        }
                        lastPreviewNotification = stopPreviewNotificationMessage;
                        continue;
                }
            }

            // Callbacks of superseded voice previews run before any new playback is started. Null
            // callbacks are skipped, and a throwing callback is only logged.
            if (previewFinishedCallbacks is not null) {
                foreach (var callback in previewFinishedCallbacks) {
                    if (callback != null) {
                        SafeNotification(callback);
                    }
                }
            }

            if (lastExchangeConnectMessage is not null)
            {
                // Each handler runs inside SafeNotification, so an exception in one does not
                // prevent the rest of the batch. Value unwraps the nullable holder of the message.
                SafeNotification(() => HandleExchangeConnectSound(lastExchangeConnectMessage.Value));
            }

            if (lastExchangeDisconnectMessage is not null)
            {
                SafeNotification(() => HandleExchangeDisconnectSound(lastExchangeDisconnectMessage.Value));
            }

            // Every lost-connection message in the batch is handled, so each exchange and section
            // that dropped is reported separately.
            if (lastExchangeLostConnectMessages is { Count: > 0 })
                foreach (var message in lastExchangeLostConnectMessages)
                    SafeNotification(() => HandleExchangeLostConnectSound(message));

            // Order-book and chart signal handlers each show a toast and then try their own 50 ms
            // sound throttle.
            if (lastOrderBookSignalLevelMessage is not null)
            {
                SafeNotification(() => HandleOrderBookSignalLevelMessage(lastOrderBookSignalLevelMessage.Value));
            }

            if (lastChartSignalLevelMessage is not null)
            {
                SafeNotification(() => HandleChartSignalLevelMessage(lastChartSignalLevelMessage.Value));
            }

            // An executed-order message and an executed-deal message in the same batch are both
            // handled, but they share one execution throttle.
            if (lastOrderExecutedOrderMessage is not null)
            {
                SafeNotification(() => HandleOrderExecutedOrderMessage(lastOrderExecutedOrderMessage.Value));
            }

            if (lastOrderExecutedMessage is not null)
            {
                SafeNotification(() => HandleOrderExecutedMessage(lastOrderExecutedMessage.Value));
            }

            if (lastOrderPlacementMessage is not null)
            {
                SafeNotification(() => HandleOrderPlacementMessage(lastOrderPlacementMessage.Value));
            }

            if (lastOrderCancelMessage is not null)
            {
                SafeNotification(() => HandleOrderCancelMessage(lastOrderCancelMessage.Value));
            }

            if (lastTeamAlertMessage is not null)
            {
                SafeNotification(() => HandleTeamAlertMessage(lastTeamAlertMessage.Value));
            }

            if (lastBreakingTeamAlertMessage is not null)
            {
                SafeNotification(() => HandleBreakingTeamAlertMessage(lastBreakingTeamAlertMessage.Value));
            }

            // Every listing is published; only its sound is throttled inside
            // HandleListingNotification.
            if (listingNotifications is { Count: > 0 })
                foreach (var listingMessage in listingNotifications)
                    SafeNotification(() => HandleListingNotification(listingMessage));

            // Large-print messages have no 50 ms throttle in their handler. Every one in the batch
            // publishes its toast, price-level alert and sound.
            if (pendingLargePrintNotifications is { Count: > 0 })
                foreach (var largePrintMessage in pendingLargePrintNotifications)
                    SafeNotification(() => HandleLargePrintMessage(largePrintMessage));

            // Big-volume messages are each evaluated again, this time committing tracker state,
            // before anything is shown.
            if (pendingBigVolumeNotifications is { Count: > 0 })
                foreach (var bigVolumeMessage in pendingBigVolumeNotifications)
                    SafeNotification(() => HandleBigVolumeMessage(bigVolumeMessage));

            // The kline message's contents are not read. HandleNewChartKlineNotification works
            // from the current clock, so one call per batch is enough.
            if (lastNewKlineMessage is not null)
            {
                SafeNotification(HandleNewChartKlineNotification);
            }

            // Only the last preview request of the batch is carried out; a StopPreview also
            // cancels any preview that is still pending.
            switch (lastPreviewNotification)
            {
                case PreviewSoundNotificationMessage soundPreviewMessage:
                    SafeNotification(() => HandleSoundPreview(soundPreviewMessage));
                    break;
                case PreviewVoiceNotificationMessage voicePreviewMessage:
                    SafeNotification(() => HandleVoicePreview(voicePreviewMessage));
                    break;
                case StopPreviewNotificationMessage:
                    SafeNotification(HandleStopPreview);
                    break;
            }
        }

        /// <summary>
        /// Plays the breaking-alert sound, or speaks text filled with the alert symbol's asset,
        /// type and exchange plus the alert's volume and price. A missing Symbol leaves those
        /// placeholders empty. A blank custom text, including one made only of spaces, falls back
        /// to the localized default.
        /// </summary>
        private void HandleBreakingTeamAlertMessage(BreakingTeamAlertNotificationMessage message)
        {
            if (!Settings.IsBreakingAlertNotificationEnabled)
                return;

            // Shares the 50 ms base throttle with HandleTeamAlertMessage.
            if (!IsLockExpired(ref _prevBaseNotification, 50))
                return;

            var selectedSound = Settings.BreakingAlertSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                // Play Sound
                ProgramCore.SoundsProvider.PlayAsync(
                    SoundSourceType.Alert,
                    selectedSound);
            }
            else
            {
                // Форматирование голосового сообщения
                var voiceNotification = PrepareGeneralVoiceText(
                    string.IsNullOrWhiteSpace(Settings.BreakingAlertCustomVoiceText)
                        ? ProgramCore.Localizer["BreakingAlertDefaultVoiceNotification"]
                        : Settings.BreakingAlertCustomVoiceText,
                    message.TeamAlert.Symbol?.BaseAsset,
                    message.TeamAlert.Symbol?.Type,
                    message.TeamAlert.Symbol?.Exchange,
                    message.TeamAlert.Volume,
                    message.TeamAlert.Price);

                // Play Voice
                ProgramCore.VoiceProvider.PlayAsync(
                    Settings.SelectedVoice,
                    voiceNotification);
            }
        }

        /// <summary>
        /// Same flow as the breaking alert but driven by the regular alert settings and default
        /// text key, and it shares the same 50 ms throttle.
        /// </summary>
        private void HandleTeamAlertMessage(TeamAlertNotificationMessage message)
        {
            if (!Settings.IsAlertNotificationEnabled)
                return;

            if (!IsLockExpired(ref _prevBaseNotification, 50))
                return;

            var selectedSound = Settings.AlertSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                // Play Sound
                ProgramCore.SoundsProvider.PlayAsync(
                    SoundSourceType.Alert,
                    selectedSound);
            }
            else
            {
                // Форматирование голосового сообщения
                var voiceNotification = PrepareGeneralVoiceText(
                    string.IsNullOrWhiteSpace(Settings.AlertCustomVoiceText)
                        ? ProgramCore.Localizer["AlertDefaultVoiceNotification"]
                        : Settings.AlertCustomVoiceText,
                    message.TeamAlert.Symbol?.BaseAsset,
                    message.TeamAlert.Symbol?.Type,
                    message.TeamAlert.Symbol?.Exchange,
                    message.TeamAlert.Volume,
                    message.TeamAlert.Price);

                // Play Voice
                ProgramCore.VoiceProvider.PlayAsync(
                    Settings.SelectedVoice,
                    voiceNotification);
            }
        }

        /// <summary>
        /// Uses the per-exchange notification config rather than the global settings. Nothing
        /// happens when there is no config for the exchange, the connection notification is off, or
        /// no sound is selected. The voice text fills only #Exchange; the other placeholders become
        /// empty.
        /// </summary>
        private void HandleExchangeConnectSound(ExchangeConnectNotificationMessage message)
        {
            var exchangeConfig = TradingCore.ExchangeStorage.GetNotificationConfig(message.ExchangeType);
            if (exchangeConfig == null)
                return;

            var selectedSound = exchangeConfig.ExchangeConnectionSelectedSound;
            if (!exchangeConfig.IsExchangeСonnectionNotificationEnabled || selectedSound is null)
                return;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                // Play Sound
                ProgramCore.SoundsProvider.PlayAsync(
                    SoundSourceType.ExchangeConnect,
                    selectedSound);
            }
            else
            {
                // Форматирование голосового сообщения
                var voiceText = string.IsNullOrEmpty(exchangeConfig.ExchangeСonnectionCustomVoiceText)
                    ? ProgramCore.Localizer["ExchangeConnectionDefaultVoiceNotification"]
                    : exchangeConfig.ExchangeСonnectionCustomVoiceText;

                var formattedVoice = PrepareGeneralVoiceText(voiceText, exchangeType: message.ExchangeType);

                // Play Voice
                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Gated by the exchange's connection-notification flag and its selected connection sound.
        /// It always plays the fixed SoftIncorrect sound rather than the selected one, and it has
        /// no voice branch and no throttle.
        /// </summary>
        private void HandleExchangeDisconnectSound(ExchangeDisconnectNotificationMessage message)
        {
            var exchangeConfig = TradingCore.ExchangeStorage.GetNotificationConfig(message.ExchangeType);
            if (exchangeConfig == null)
                return;

            if (!exchangeConfig.IsExchangeСonnectionNotificationEnabled || exchangeConfig.ExchangeConnectionSelectedSound == null)
                return;

            // Play Sound
            ProgramCore.SoundsProvider.PlayAsync(
                SoundSourceType.ExchangeDisconnect,
                "SoftIncorrect");
        }

        /// <summary>
        /// Reports a lost connection. It can show a warning toast, and it can also queue a sound or
        /// voice message through PlayNotificationSound. The toast and the sound are configured
        /// independently: a null selected sound still allows the toast.
        /// </summary>
        private void HandleExchangeLostConnectSound(ExchangeLostConnectionNotificationMessage message)
        {
            var exchangeConfig = TradingCore.ExchangeStorage.GetNotificationConfig(message.ExchangeType);
            // The != true test also returns when no config exists for the exchange, because the
            // null-conditional yields null.
            if (exchangeConfig?.IsExchangeLostСonnectionNotificationEnabled != true)
                return;

            if (exchangeConfig.ExchangeLostСonnectionShowNotification)
            {
                // The localized template receives the localized description of the symbol type and
                // the exchange type, formatted with the invariant culture.
                var notificationText = string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["ExchangeLostConnectionNotification"],
                    ProgramCore.Localizer[message.SymbolType.GetDescription()],
                    message.ExchangeType);

                ProgramCore.Notifier.Publish(
                    AppNotificationGroupType.Network,
                    ToastNotificationType.Warning,
                    notificationText,
                    new NotificationSettings(NotificationType.Both)
                        .WithExpiration(NotificationDuration)
                        .WithExchange(message.ExchangeType)
                        .WithKBAnchor("_", true),
                    null);
            }

            var selectedSound = exchangeConfig.ExchangeLostСonnectionSelectedSound;
            if (selectedSound == null)
                return;

            // Both branches queue playback through PlayNotificationSound rather than playing
            // directly. The sounds for several lost connections in one batch therefore play one
            // after another instead of at once.
            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                // Play Sound
                PlayNotificationSound(() => ProgramCore.SoundsProvider.PlayAsync(
                    SoundSourceType.ExchangeLostConnection,
                    selectedSound));
            }
            else
            {
                // Форматирование голосового сообщения
                var voiceText = string.IsNullOrEmpty(exchangeConfig.ExchangeLostСonnectionCustomVoiceText)
                    ? ProgramCore.Localizer["ExchangeLostConnectionDefaultVoiceNotification"]
                    : exchangeConfig.ExchangeLostСonnectionCustomVoiceText;

                // The voice text fills #Section and #Exchange; #Ticker, #Volume and #Price become
                // empty.
                var formattedVoice = PrepareGeneralVoiceText(voiceText, symbolType: message.SymbolType, exchangeType: message.ExchangeType);

                PlayNotificationSound(() => ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice));
            }
        }

        /// <summary>
        /// Shows a toast when enabled and the docking manager says this symbol's DOM source needs
        /// it. It then plays a sound or speaks text with the level price. The toast is not
        /// throttled; the sound is limited to one per 50 ms through its own timestamp.
        /// </summary>
        private void HandleOrderBookSignalLevelMessage(OrderBookSignalLevelNotificationMessage message)
        {
            var symbol = message.Symbol;
            var level = message.Level;

            // Уведомление в UI
            if (Settings.OrderBookSignalLevelsShowNotification &&
                ProgramCore.DockingManager.NeedShowNotify(symbol, PriceLevelSourceType.DOM))
            {
                // The level price is formatted with the symbol's tick-size format and invariant
                // separators, so the toast shows the same precision as the instrument.
                var priceString = level.Price.ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
                var title = ProgramCore.Localizer["SignalLevelNotificationTitle"];
                var notificationText = string.Format(CultureInfo.InvariantCulture,
                    ProgramCore.Localizer["SignalLevelNotificationMessage"],
                    symbol.Title, priceString);

                var userNotification = new UserNotification(
                    title,
                    notificationText,
                    ToastNotificationType.Information,
                    null,
                    null,
                    symbol.Exchange,
                    NotificationDuration,
                    null,
                    null)
                {
                    Symbol = symbol,
                    IsAlert = true
                };

                ProgramCore.Notifier.PublishToast(userNotification);
            }

            // Reached even when the toast was skipped. A throttled message still shows its toast
            // and only loses the sound.
            if (!IsLockExpired(ref _prevOrderBookSignalNotification, 50))
                return;

            var selectedSound = Settings.OrderBookSignalLevelsSelectedSound;

            // Воспроизведение звука
            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.SignalPriceLevel, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.OrderBookSignalLevelsCustomVoiceText)
                    ? ProgramCore.Localizer["OrderBookSignalLevelsDefaultVoiceNotification"]
                    : Settings.OrderBookSignalLevelsCustomVoiceText;
                var formattedVoice = PrepareGeneralVoiceText(voiceText, symbol.BaseAsset, symbol.Type, symbol.Exchange, price: level.Price);

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Mirrors the order-book handler but checks the Chart source and uses the chart settings
        /// and timestamp. Chart and order-book signals therefore do not throttle each other.
        /// </summary>
        private void HandleChartSignalLevelMessage(ChartSignalLevelNotificationMessage message)
        {
            var symbol = message.Symbol;
            var level = message.Level;

            // Уведомление в UI
            if (Settings.ChartSignalLevelsShowNotification &&
                ProgramCore.DockingManager.NeedShowNotify(symbol, PriceLevelSourceType.Chart))
            {
                var priceString = level.Price.ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
                var title = ProgramCore.Localizer["SignalLevelNotificationTitle"];
                var notificationText = string.Format(CultureInfo.InvariantCulture,
                    ProgramCore.Localizer["SignalLevelNotificationMessage"],
                    symbol.Title, priceString);

                var userNotification = new UserNotification(
                    title,
                    notificationText,
                    ToastNotificationType.Information,
                    null,
                    null,
                    symbol.Exchange,
                    NotificationDuration,
                    null,
                    null)
                {
                    Symbol = symbol,
                    IsAlert = true
                };

                ProgramCore.Notifier.PublishToast(userNotification);
            }

            if (!IsLockExpired(ref _prevChartSignalNotification, 50))
                return;

            var selectedSound = Settings.ChartSignalLevelsSelectedSound;

            // Воспроизведение звука
            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.SignalPriceLevel, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.ChartSignalLevelsCustomVoiceText)
                    ? ProgramCore.Localizer["ChartSignalLevelsDefaultVoiceNotification"]
                    : Settings.ChartSignalLevelsCustomVoiceText;
                var formattedVoice = PrepareGeneralVoiceText(voiceText, symbol.BaseAsset, symbol.Type, symbol.Exchange, price: level.Price);

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Stop-loss and take-profit executions use the SL/TP settings; other executions use the
        /// general order-execution settings. Both paths share _prevExecutionNotification, so they
        /// throttle each other and the deal handler.
        /// </summary>
        private void HandleOrderExecutedOrderMessage(OrderExecutedOrderNotificationMessage message)
        {
            var order = message.Order;

            if (NotificationProvider.IsSLTPOrderExecution(order))
                HandleSLTPOrderExecutionExecutionSound(order);
            else
                HandleOrderExecutionSound(order);
        }

        private void HandleOrderExecutionSound(Order order)
        {
            if (!Settings.IsOrderExecutionNotificationEnabled)
                return;

            if (!IsLockExpired(ref _prevExecutionNotification, 50))
                return;

            var selectedSound = Settings.OrderExecutionSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.OrderExecuted, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.OrderExecutionCustomVoiceText)
                    ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"]
                    : Settings.OrderExecutionCustomVoiceText;
                // The order price goes through GetRealPrice. An order with no Price is spoken with
                // the real value of 0.
                var formattedVoice = PrepareGeneralVoiceText(voiceText, order.Symbol.BaseAsset, order.Symbol.Type, order.Symbol.Exchange, price: order.Symbol.GetRealPrice(order.Price ?? 0));

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Same as HandleOrderExecutionSound with the SL/TP enable flag, sound and custom text. A
        /// blank custom text falls back to the general order-execution default text.
        /// </summary>
        private void HandleSLTPOrderExecutionExecutionSound(Order order)
        {
            if (!Settings.IsSLTPExecutionNotificationEnabled)
                return;

            if (!IsLockExpired(ref _prevExecutionNotification, 50))
                return;

            var selectedSound = Settings.SLTPExecutionSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.OrderExecuted, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.SLTPExecutionCustomVoiceText)
                    ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"]
                    : Settings.SLTPExecutionCustomVoiceText;
                var formattedVoice = PrepareGeneralVoiceText(voiceText, order.Symbol.BaseAsset, order.Symbol.Type, order.Symbol.Exchange, price: order.Symbol.GetRealPrice(order.Price ?? 0));

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }
        /// <summary>
        /// Sounds a fill from the deal stream unless the fill closes a position through a stop-loss
        /// or take-profit order. That check applies only while SL/TP execution notifications are
        /// enabled, so with them off, closing fills sound like ordinary executions. The spoken
        /// price is the deal's OpenPrice.
        /// </summary>
        private void HandleOrderExecutedMessage(OrderExecutedDealNotificationMessage message)
        {
            if (!Settings.IsOrderExecutionNotificationEnabled)
                return;

            // Если это закрытие позиции, то игнорируем сообщение.

            if (IsClosingOrderPosition(message.ClosingFillClientOrderId))
                return;

            if (!IsLockExpired(ref _prevExecutionNotification, 50))
                return;

            var deal = message.Deal;

            var selectedSound = Settings.OrderExecutionSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.OrderExecuted, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.OrderExecutionCustomVoiceText)
                    ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"]
                    : Settings.OrderExecutionCustomVoiceText;
                var formattedVoice = PrepareGeneralVoiceText(voiceText, deal.Symbol.BaseAsset, deal.Symbol.Type, deal.Symbol.Exchange, price: deal.OpenPrice);

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Sounds a new limit or other non-market order. Market orders are ignored, and so are
        /// limit orders that already cross the book according to the snapshot taken with the
        /// message. Only the remaining orders count against the 50 ms placement throttle.
        /// </summary>
        private void HandleOrderPlacementMessage(OrderPlacementNotificationMessage message)
        {
            if (!Settings.IsOrderPlacementNotificationEnabled)
                return;

            var order = message.Order;
            if (order.Type == OrderType.Market)
                return;

            // This check runs before IsLockExpired, so a skipped crossing order does not consume
            // the throttle window.
            if (ShouldSkipOrderBookSignalDespiteDelay(
                    order,
                    message.BestAskSnapshot,
                    message.BestBidSnapshot,
                    message.OrderBookReadySnapshot))
                return;

            if (!IsLockExpired(ref _prevOrderPlacementNotification, 50))
                return;

            string selectedSound = Settings.OrderPlacementSelectedSound;

            // Воспроизведение звука
            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.PlaceOrder, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.OrderPlacementCustomVoiceText)
                    ? ProgramCore.Localizer["OrderPlacementDefaultVoiceNotification"]
                    : Settings.OrderPlacementCustomVoiceText;
                var formattedVoice = PrepareGeneralVoiceText(voiceText, order.Symbol.BaseAsset, order.Symbol.Type, order.Symbol.Exchange, price: order.Symbol.GetRealPrice(order.Price ?? 0));

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Sounds an order cancellation, throttled to one per 50 ms. The voice price uses the
        /// order's Price, or the real value of 0 when it has none.
        /// </summary>
        private void HandleOrderCancelMessage(CancelOrderNotificationMessage message)
        {
            if (!Settings.IsOrderRemovalNotificationEnabled)
                return;

            var order = message.Order;

            if (!IsLockExpired(ref _prevCancelOrderNotification, 50))
                return;

            string selectedSound = Settings.OrderRemovalSelectedSound;

            // Воспроизведение звука
            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.CancelOrder, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.OrderRemovalCustomVoiceText)
                    ? ProgramCore.Localizer["OrderRemovalDefaultVoiceNotification"]
                    : Settings.OrderRemovalCustomVoiceText;
                var formattedVoice = PrepareGeneralVoiceText(voiceText, order.Symbol.BaseAsset, order.Symbol.Type, order.Symbol.Exchange, price: order.Symbol.GetRealPrice(order.Price ?? 0));

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Publishes a listing notification and then, subject to a 50 ms throttle, plays a sound or
        /// speaks a countdown. The offset selects both the notification text and the minute count
        /// (15, 5 or 60). Any other offset uses the plain listing notification and 0 minutes.
        /// </summary>
        private void HandleListingNotification(ListingNotificationMessage message)
        {
            if (!Settings.IsListingNotificationEnabled)
                return;

            var symbol = message.Symbol;
            var offset = message.Offset;

            var notificationType = NotificationType.Table;
            // Listings always go to the table. A toast is added when every listing is wanted or
            // the symbol's hash code, widened to long, is in the configured id list.
            if (ProgramCore.ConfigManager.Tables.IsNotifyAllListings || ProgramCore.ConfigManager.Tables.ListingInstrumentIds.Contains((long)symbol.GetHashCode()))
                notificationType |= NotificationType.Toast;

            var notif = offset switch
            {
                ListingNotificationOffset.Minutes15 =>
                    AppNotification.SymbolListing15,
                ListingNotificationOffset.Minutes5 =>
                    AppNotification.SymbolListing5,
                ListingNotificationOffset.Minutes60 =>
                    AppNotification.SymbolListing60,
                _ =>
                    AppNotification.SymbolListing
            };

            // Published before the throttle, so every listing in a batch appears even when its
            // sound is suppressed.
            ProgramCore.Notifier.Publish(notif,
             new NotificationSettings(notificationType)
                 .WithExchange(symbol.Exchange)
                 .WithSymbol(symbol)
                 .WithExpiration(NotificationDuration),
             symbol.Title);

            // Воспроизведение звука
            if (!IsLockExpired(ref _prevListingNotification, 50))
                return;

            var selectedSound = Settings.ListingSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.Listing, selectedSound);
            }
            else
            {
                var voiceText = string.IsNullOrEmpty(Settings.ListingCustomVoiceText)
                    ? ProgramCore.Localizer["ListingDefaultVoiceNotification"]
                    : Settings.ListingCustomVoiceText;

                // The minute count fills {0} in the voice template; for example, Minutes15 gives
                // 15.
                int minutes = offset switch
                {
                    ListingNotificationOffset.Minutes15 =>
                        15,
                    ListingNotificationOffset.Minutes5 =>
                        5,
                    ListingNotificationOffset.Minutes60 =>
                        60,
                    _ => 0
                };

                // Formatting runs before placeholder replacement, so the template's {0} is filled
                // first. A custom text with other brace pairs makes string.Format throw, and
                // SafeNotification logs the exception.
                voiceText = string.Format(CultureInfo.InvariantCulture, voiceText, minutes);

                var formattedVoice = PrepareGeneralVoiceText(voiceText, symbol.BaseAsset, symbol.Type, symbol.Exchange);
                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, formattedVoice);
            }
        }

        /// <summary>
        /// Announces an upcoming kline close when the clock is inside the final window of an
        /// enabled frame. The window is the configured timeout in seconds, ending at the frame's
        /// next boundary. When several enabled frames match, the longest wins. Example: with a 10 s
        /// timeout, 5 s before a boundary shared by Hour and FiveMinutes, both windows match and
        /// Hour wins, since 3,600,000 &gt; 300,000. Each boundary is announced at most once.
        /// Nothing happens while the program is initializing.
        /// </summary>
        private void HandleNewChartKlineNotification()
        {
            if (ProgramCore.IsInitiallizing || !Settings.IsNewChartKlineNotificationEnabled)
                return;

            var currentTime = GetFastUnixTimeMs();
            var notificationTimeoutMs = Settings.NewChartKlineNotificationTimeout * 1000L;
            NotificationTimeFrame? matchedTimeFrame = null;
            long matchedIntervalMs = 0;
            string? matchedMessageKey = null;
            long matchedFrameStart = 0;

            foreach (var timeFrameInfo in NewChartKlineNotificationFrames)
            {
                var (timeFrame, duration, messageKey) = timeFrameInfo;

                if (!Settings.NewChartKlineNotificationTimeFrames.Contains(timeFrame))
                    continue;

                // windowStart = nextFrameStart − timeout. With a 10 s timeout and a boundary at
                // 3,600,000 ms, the window is 3,590,000 to 3,600,000 inclusive.
                long nextFrameStart = TimeFrameUtility.NextPeriodInMs(currentTime, duration);
                long windowStart = nextFrameStart - notificationTimeoutMs;

                if (currentTime < windowStart || currentTime > nextFrameStart)
                    continue;

                // Keeps the frame with the largest duration. Frames outside their window were
                // skipped above, so only candidates whose window contains the current time
                // compete.
                if (!matchedTimeFrame.HasValue || duration > matchedIntervalMs)
                {
                    matchedTimeFrame = timeFrame;
                    matchedIntervalMs = duration;
                    matchedMessageKey = messageKey;
                    matchedFrameStart = nextFrameStart;
                }
            }

            if (!matchedTimeFrame.HasValue)
                return;

            var selectedTimeFrame = matchedTimeFrame.Value;
            var intervalMs = matchedIntervalMs;
            var messageKeyValue = matchedMessageKey!;
            var frameTimestamp = matchedFrameStart;

            // The same boundary was already handled, so repeated kline messages inside one window
            // produce a single announcement.
            if (_prevNewChartKlineNotification == frameTimestamp)
                return;

            // The boundary is recorded before the sound is checked. An empty selected sound below
            // still marks this boundary as handled.
            _prevNewChartKlineNotification = frameTimestamp;
            _lastNewChartKlineNotifications[selectedTimeFrame] = frameTimestamp;

            var selectedSound = Settings.NewChartKlineSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                // Воспроизведение стандартного звука
                if (string.IsNullOrEmpty(selectedSound))
                    return;

                // The sound is given an expiration equal to the notification timeout.
                var expiration = TimeSpan.FromSeconds(Settings.NewChartKlineNotificationTimeout);
                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.NewChartKline, selectedSound, expiration);
            }
            else
            {
                // Голосовое уведомление
                var minutes = intervalMs / 60000;
                // minutes = intervalMs / 60000; for example 900,000 / 60,000 = 15 for
                // FifteenMinutes. Hour-based frames use their localized text as is, while minute
                // frames pass the count into {0}.
                var isHourBased = selectedTimeFrame is NotificationTimeFrame.Hour or NotificationTimeFrame.FourHours or NotificationTimeFrame.Day;
                var voiceText = isHourBased ? ProgramCore.Localizer[messageKeyValue] : string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer[messageKeyValue], minutes);

                ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, voiceText);
            }
        }

        /// <summary>
        /// Handles a large print that already passed the caller's checks. It optionally publishes a
        /// toast and always flags the DOM tab on the UI thread. It also always raises a price-level
        /// alert at the print's MaxPrice, then plays the sound or speaks the text. Amounts follow
        /// the DOM's range mode, USD or lots.
        /// </summary>
        private void HandleLargePrintMessage(LargePrintNotificationMessage message)
        {
            var symbol = message.Symbol;
            var dom = message.Dom;
            var settings = dom.UserSettings.NotificationConfig;

            if (settings.LargePrintShowNotification)
            {
                // Снэпшотим все необходимые значения
                var isLargePrintUsdMode = settings.EffectiveLargePrintSelectedRangeMode == NotificationVolumeType.USD;
                // In USD mode the raw money amount is shown with the symbol's money precision;
                // otherwise the raw quantity with the step-size precision. The DOM's minimize and
                // accuracy options apply in both cases.
                var volume = isLargePrintUsdMode ? message.QuantityInUSD : message.Quantity;
                var minimizeVolume = dom.UserSettings.GeneralConfig.MinimizeVolume;
                var accuracy = dom.UserSettings.GeneralConfig.GetAccuracy(isLargePrintUsdMode);
                var maxStepSize = isLargePrintUsdMode ? symbol.MoneySizeCount : symbol.StepSizeCount;

                var volumeString = TextUtility.ValueToText(volume, maxStepSize, minimizeVolume, accuracy);

                var unit = isLargePrintUsdMode ? "$" : ProgramCore.Localizer["NotificationVolumeUnit_Lots"];
                var notificationText = string.Format(CultureInfo.InvariantCulture,
                    ProgramCore.Localizer["LargePrintNotification"],
                    symbol.Title, volumeString, unit);

                ProgramCore.Notifier.Publish(
                    AppNotificationGroupType.Trading,
                    ToastNotificationType.Information,
                    notificationText,
                    new NotificationSettings(NotificationType.Both)
                        .WithExpiration(NotificationDuration)
                        .WithSymbol(symbol)
                        .WithExchange(symbol.Exchange),
                    ProgramCore.Localizer["LargePrintLocalNotificationCaption"]);
            }
            var domViewModel = dom;
            // The tab-alert setter touches UI state, so it is posted to the Avalonia UI thread
            // instead of being called from this background thread.
            Dispatcher.UIThread.Post(domViewModel.SetVolumePrintNotificationTabAlert);

            // The alert amount is converted to real units: money in USD mode, quantity in lots
            // mode.
            var shouldShowLocalNotification = settings.EffectiveLargePrintSelectedRangeMode == NotificationVolumeType.USD ? symbol.GetRealMoney(message.QuantityInUSD) : symbol.GetRealQuantity(message.Quantity);
            PublishVolumeContractNotification(symbol, message.MaxPrice, "LargePrintLocalNotificationCaption", shouldShowLocalNotification, settings.EffectiveLargePrintSelectedRangeMode);

            // Play Sound
            var selectedSound = settings.LargePrintSelectedSound;

            // In the voice branch, #Volume receives the real quantity and #Price receives the
            // money amount, rounded to a whole number with banker's rounding (2.5 gives 2, 3.5
            // gives 4).
            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                ProgramCore.SoundsProvider.PlayAsync(
                    SoundSourceType.LargePrint,
                    selectedSound);
            }
            else
            {
                // Форматирование голосового сообщения
                var voiceText = PrepareGeneralVoiceText(
                    string.IsNullOrEmpty(settings.LargePrintCustomVoiceText)
                        ? ProgramCore.Localizer["LargePrintDefaultVoiceNotification"]
                        : settings.LargePrintCustomVoiceText,
                    symbol.BaseAsset,
                    symbol.Type,
                    symbol.Exchange,
                    symbol.GetRealQuantity(message.Quantity),
                    Math.Round(symbol.GetRealMoney(message.QuantityInUSD), MidpointRounding.ToEven));

                // Play Voice
                ProgramCore.VoiceProvider.PlayAsync(
                    Settings.SelectedVoice,
                    voiceText);
            }
        }

        /// <summary>
        /// Re-evaluates the big volume with peek off, so the tracker records this observation. It
        /// returns early when the DOM has no notification config or the decision carries no
        /// notification. Otherwise it hands off to NotifyBigVolumeAsync without awaiting, so the
        /// message loop is not held up by playback.
        /// </summary>
        private void HandleBigVolumeMessage(BigVolumeNotificationMessage message)
        {
            var symbol = message.Symbol;
            var dom = message.Dom;
            var volume = message.Volume;
            var volumeInMoney = message.VolumeInMoney;
            var price = message.Price;
            var settings = dom.UserSettings;

            if (settings?.NotificationConfig == null)
                return;

            var decision = EvaluateLargeVolumeNotification(symbol, price, volume, volumeInMoney,
                peek: false, dom.BestBid, dom.BestAsk, settings.NotificationConfig);
            if (!decision.HasNotification)
                return;

            // The discarded task is not observed. An exception inside NotifyBigVolumeAsync is not
            // routed through SafeNotification.
            _ = NotifyBigVolumeAsync(dom, decision, symbol, price, volume, volumeInMoney, settings);
        }

        /// <summary>
        /// Handles the two parts of a big-volume decision in order: volume removed first, then
        /// large volume. Each has its own static 1000 ms throttle shared across instances. Each
        /// part publishes its notification and then awaits its playback task before moving on. The
        /// DOM tab alert is posted if either part fired, despite the flag's name.
        /// </summary>
        private async Task NotifyBigVolumeAsync(DomViewModel dom, LargeVolumeNotificationDecision decision, Symbol symbol, long price, long volume, Int128 volumeInMoney, DOMUserConfig settings)
        {
            var shouldTriggerVolumeRemovedNotification = false;
            // IsLockExpired is evaluated only when the decision asks for it, so a decision without
            // a removal does not consume the removal throttle.
            if (decision.ShouldNotifyVolumeRemoved && IsLockExpired(ref _prevVolumeRemovedNotification, 1000))
            {
                shouldTriggerVolumeRemovedNotification = true;
                TriggerVolumeRemovedNotification(symbol, price, decision.RemovedVolume, settings.NotificationConfig);

                await PrepareVolumeRemovedNotificationSoundAsync(
                    symbol, price, decision.RemovedVolume, settings.NotificationConfig)
                    .ConfigureAwait(false);
            }

            if (decision.ShouldNotifyLargeVolume && IsLockExpired(ref _prevLargeVolumeNotification, 1000))
            {
                shouldTriggerVolumeRemovedNotification = true;
                TriggerLargeVolumeNotification(symbol, price, volume, volumeInMoney, settings);
                await PrepareLargeVolumeNotificationSoundAsync(
                    symbol, price, volume, volumeInMoney, settings.NotificationConfig)
                    .ConfigureAwait(false);
            }

            // Posted to the UI thread because the setter changes DOM view state.
            if (shouldTriggerVolumeRemovedNotification && dom is not null)
                Dispatcher.UIThread.Post(dom.SetVolumePrintNotificationTabAlert);
        }

        /// <summary>
        /// Plays the volume-removed sound or speaks text with the removed amount and real price.
        /// The amount is read as money in USD mode. Otherwise it is read as a lot quantity, and the
        /// checked cast to long throws OverflowException when the Int128 does not fit.
        /// </summary>
        private Task PrepareVolumeRemovedNotificationSoundAsync(Symbol symbol, long price, Int128 volumeInMoney, DOMNotificationConfig settings)
        {
            var selectedSound = settings.VolumeRemovedSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                return ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.VolumeRemoved, selectedSound);
            }
            else
            {
                var shouldShowLocalNotification = settings.EffectiveLargeVolumeSelectedRangeMode == NotificationVolumeType.USD ? symbol.GetRealMoney(volumeInMoney) : symbol.GetRealQuantity(checked((long)volumeInMoney));
                // Форматирование голосового сообщения
                var voiceText = PrepareGeneralVoiceText(
                    string.IsNullOrEmpty(settings.VolumeRemovedCustomVoiceText)
                        ? ProgramCore.Localizer["VolumeRemovedDefaultVoiceNotification"]
                        : settings.VolumeRemovedCustomVoiceText,
                    symbol.BaseAsset,
                    symbol.Type,
                    symbol.Exchange,
                    shouldShowLocalNotification,
                    symbol.GetRealPrice(price));

                return ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, voiceText);
            }
        }

        /// <summary>
        /// Plays the large-volume sound or speaks text with the amount in the selected range mode
        /// and the real price. An empty custom text falls back to the localized default.
        /// </summary>
        private Task PrepareLargeVolumeNotificationSoundAsync(Symbol symbol, long price, long volume, Int128 volumeInMoney, DOMNotificationConfig settings)
        {
            var selectedSound = settings.LargeVolumeSelectedSound;

            if (!string.Equals(selectedSound, VoiceSelectionToken, StringComparison.Ordinal))
            {
                return ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.BigVolume, selectedSound);
            }
            else
            {
                // Форматирование голосового сообщения
                var voiceText = settings.LargeVolumeCustomVoiceText;
                if (string.IsNullOrEmpty(voiceText))
                {
                    voiceText = ProgramCore.Localizer["LargeVolumeDefaultVoiceNotification"];
                }

                var shouldShowLocalNotification = settings.EffectiveLargeVolumeSelectedRangeMode == NotificationVolumeType.USD ? symbol.GetRealMoney(volumeInMoney) : symbol.GetRealQuantity(volume);
                var textToSpeak = PrepareGeneralVoiceText(
                    voiceText,
                    symbol.BaseAsset,
                    symbol.Type,
                    symbol.Exchange,
                    shouldShowLocalNotification,
                    symbol.GetRealPrice(price));

                return ProgramCore.VoiceProvider.PlayAsync(Settings.SelectedVoice, textToSpeak);
            }
        }

        #endregion
        #region Utility Methods

        /// <summary>
        /// Stops any voice and preview playback on a worker thread, then plays the named sound
        /// unless a newer preview or stop request has taken the generation meanwhile. Exceptions
        /// are logged.
        /// </summary>
        private void HandleSoundPreview(PreviewSoundNotificationMessage message)
        {
            var generation = Interlocked.Increment(ref _soundGeneration);

            Task.Run(() =>
            {
                try
                {
                    ProgramCore.VoiceProvider.StopPlaying();
                    ProgramCore.SoundsProvider.StopPreviewPlayback();

                    // Another preview or stop request incremented the counter after this one, so
                    // this preview gives way to it.
                    if (Volatile.Read(ref _soundGeneration) != generation)
                        return;

                    ProgramCore.SoundsProvider.PlayAsync(
                        SoundSourceType.Preview,
                        message.SoundName);
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BusException, exception);
                }
            });
        }

        /// <summary>
        /// Like the sound preview, but speaks the given text filled with fixed sample values:
        /// ticker XRP, Future section, the message's exchange (default when absent), volume 10 and
        /// price 15. The finished callback always runs once, whether the preview is superseded,
        /// fails or finishes playing.
        /// </summary>
        private void HandleVoicePreview(PreviewVoiceNotificationMessage message)
        {
            var generation = Interlocked.Increment(ref _soundGeneration);
            var finishedCallback = message.FinishedCallback;

            Task.Run(() =>
            {
                try
                {
                    ProgramCore.VoiceProvider.StopPlaying();
                    ProgramCore.SoundsProvider.StopPreviewPlayback();

                    // A superseded voice preview still reports completion, so the caller's waiting
                    // state is released.
                    if (Volatile.Read(ref _soundGeneration) != generation)
                    {
                        finishedCallback?.Invoke();
                        return;
                    }

                    // Тестирование голосового оповещения
                    var voiceText = PrepareGeneralVoiceText(
                        message.VoiceText,
                        "XRP",
                        SymbolType.Future,
                        message.ExchangeType.GetValueOrDefault(),
                        10,
                        15);

                    // Previews for the listing and kline fields fill {0} with sample minute
                    // counts, 5 and 15, matching how the real handlers format those texts.
                    switch (message.ActiveField)
                    {
                        case nameof(Settings.ListingSelectedSound):
                            voiceText = string.Format(CultureInfo.InvariantCulture, voiceText, 5);
                            break;
                        case nameof(Settings.NewChartKlineSelectedSound):
                            voiceText = string.Format(CultureInfo.InvariantCulture, voiceText, 15);
                            break;
                        default:
                            break;
                    }

                    // A blank override falls back to the globally selected voice.
                    var selectedVoice = string.IsNullOrWhiteSpace(message.SelectedVoiceOverride)
                        ? Settings.SelectedVoice
                        : message.SelectedVoiceOverride;

                    // The callback is handed to the voice provider, which receives it along with
                    // the text to speak.
                    ProgramCore.VoiceProvider.PlayAsync(selectedVoice, voiceText, finishedCallback);
                }
                catch (Exception exception)
                {
                    // The callback also runs on failure, so the caller is not left waiting.
                    finishedCallback?.Invoke();
                    ProgramCore.LogManager.Logging(AppNotification.BusException, exception);
                }
            });
        }

        /// <summary>
        /// Incrementing the generation makes any preview task that has not yet reached its check
        /// give up. Playback already started is stopped on a worker thread.
        /// </summary>
        private void HandleStopPreview()
        {
            Interlocked.Increment(ref _soundGeneration);

            Task.Run(() =>
            {
                try
                {
                    ProgramCore.VoiceProvider.StopPlaying();
                    ProgramCore.SoundsProvider.StopPreviewPlayback();
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BusException, exception);
                }
            });
        }

        /// <summary>
        /// Форматирует текст голосового оповещения путем замены плейсхолдеров на конкретные значения
        /// </summary>
        /// <param name="template">Шаблон текста с плейсхолдерами (#Ticker, #Section, #Exchange, #Volume, #Price)</param>
        /// <param name="ticker">Название тикера для подстановки</param>
        /// <param name="symbolType">Тип инструмента (спот/фьючерс)</param>
        /// <param name="exchangeType">Биржа, на которой торгуется инструмент</param>
        /// <param name="volume">Объем сделки или количество акций</param>
        /// <param name="price">Цена сделки или достижения барьера</param>
        /// <returns>Подготовленный текст для голосового оповещения</returns>
        private static string PrepareGeneralVoiceText(string template, string ticker = null, SymbolType? symbolType = null, ExchangeType? exchangeType = null, decimal? volume = null, decimal? price = null)
        {
            // Prepared ticker speech is cached per ticker, ignoring case. A ticker containing CJK
            // ideographs is replaced by a localized phrase instead of being spelled out. A null or
            // empty ticker yields an empty replacement.
            var formatted = !string.IsNullOrEmpty(ticker) ? _tickerVoiceCache.GetOrAdd(ticker, t => ContainsChineseCharacters(t)
                    ? ProgramCore.Localizer["ChineseTicker"] // Для китайских иероглифов
                    : ProgramCore.VoiceProvider.PrepareTicker(t)) : string.Empty;

            // Each placeholder is replaced case-sensitively, and missing values become empty
            // strings. Volume uses the invariant default format. Price uses #,0.## with invariant
            // culture; for example, 1234.567 becomes 1,234.57 and 15 becomes 15.
            var textBuilder = new StringBuilder(template);

            // Замена плейсхолдеров на реальные значения

            return textBuilder
                .Replace("#Ticker", formatted)
                .Replace("#Section", symbolType is not { } ? string.Empty : ProgramCore.VoiceProvider.PrepareSectionName(symbolType.Value))
                .Replace("#Exchange", exchangeType is not { } ? string.Empty : ProgramCore.VoiceProvider.PrepareExchangeName(exchangeType.Value))
                .Replace("#Volume", volume != null ? volume.Value.ToString(NumericUtility.InvariantCultureInfo) : string.Empty)
                .Replace("#Price", price != null ? price.Value.ToString("#,0.##", NumericUtility.InvariantCultureInfo) : string.Empty)
                .ToString();
        }

        /// <summary>
        /// Checks each UTF-16 char against the CJK Unified Ideographs block, U+4E00 up to but
        /// excluding U+A000. Characters outside that block, including those encoded as surrogate
        /// pairs, never match.
        /// </summary>
        private static bool ContainsChineseCharacters(string ticker)
        {
            var start = System.Text.Unicode.UnicodeRanges.CjkUnifiedIdeographs.FirstCodePoint;
            // end = FirstCodePoint + Length is one past the block's last code point, hence the
            // strict < below.
            var end = start + System.Text.Unicode.UnicodeRanges.CjkUnifiedIdeographs.Length;
            foreach (char c in ticker)
            {
                if (c >= start && c < end)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when fewer than timeout milliseconds have passed since lastTime. Otherwise
        /// it stores the current time and returns true. Example with timeout 50: lastTime 1,000 and
        /// now 1,040 gives 40 &lt; 50, false. At 1,050 it returns true and lastTime becomes 1,050.
        /// Rejected calls do not move the timestamp, so the window counts from the last accepted
        /// call.
        /// </summary>
        private static bool IsLockExpired(ref long lastTime, long timeout = 5000)
        {
            long currentTime = GetFastUnixTimeMs();

            if (currentTime - lastTime < timeout)
            {
                return false;
            }
            lastTime = currentTime;
            return true;
        }

        /// <summary>
        /// Per-symbol rate limit keyed by the symbol's hash code; an interval of 0 disables it.
        /// Example with interval 2,000: last time 10,000 and now 11,500 gives 1,500 &lt; 2,000,
        /// false. At 12,000 it returns true. A symbol with no entry always passes. With peek, a
        /// passing call does not store the time.
        /// </summary>
        private static bool IsNotificationDelayPassed(Symbol symbol, ConcurrentDictionary<int, long> delays, bool peek, long intervalMs)
        {
            // =0 → отключено
            if (intervalMs == 0)
                return true;

            var currentTime = GetFastUnixTimeMs();
            var key = symbol.GetHashCode();

            // Symbols whose hash codes collide share one entry and therefore one delay.
            if (delays.TryGetValue(key, out var lastLargePrintTime))
            {
                var timePassed = currentTime - lastLargePrintTime;

                if (timePassed < intervalMs)
                {
                    return false;
                }
            }

            // Обновляем время уведомления
            if (!peek)
            {
                // Recorded only on a real call, so CanHandleLargePrint with peek can be followed
                // by a real call that still passes.
                delays[key] = currentTime;
            }

            return true;
        }

        /// <summary>
        /// Logs any exception from a handler instead of rethrowing, so the remaining handlers of
        /// the batch still run.
        /// </summary>
        private static void SafeNotification(Action notification)
        {
            try
            {
                notification();
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.BusException, exception);
            }
        }

        #endregion

        #region LargePrint (Print BigVolume)

        /// <summary>
        /// Compares the print's quantity or USD amount against the configured bounds for the
        /// selected range mode. A bound of 0 disables that side. Example in Lots mode: min 100, max
        /// 0, quantity 80 returns false, and quantity 500 returns true. Any mode other than Lots or
        /// USD leaves all values at 0, so the print passes.
        /// </summary>
        private static bool IsVolumeInRange(DOMNotificationConfig settings, Symbol symbol, long quantity, long quantityInUSD)
        {
            long minVolume = 0;
            long maxVolume = 0;
            long rawVolume = 0;
            var volumeValueRange = settings.EffectiveLargePrintSelectedRangeMode;

            switch (volumeValueRange)
            {
                case NotificationVolumeType.Lots:
                    if (settings.LargePrintMinValue > 0)
                        minVolume = settings.LargePrintMinValueLong;
                    if (settings.LargePrintMaxValue > 0)
                        maxVolume = settings.LargePrintMaxValueLong;
                    rawVolume = quantity;
                    break;
                case NotificationVolumeType.USD:
                    if (settings.LargePrintMinValue > 0)
                        minVolume = settings.LargePrintMinValueUsdLong;
                    if (settings.LargePrintMaxValue > 0)
                        maxVolume = settings.LargePrintMaxValueUsdLong;
                    rawVolume = quantityInUSD;
                    break;
            }

            // The enable tests use the configured values, while the comparisons use their long
            // conversions for the selected mode.
            if (settings.LargePrintMinValue > 0 && minVolume > rawVolume)
                return false;

            if (settings.LargePrintMaxValue > 0 && maxVolume < rawVolume)
                return false;

            return true;
        }
        #endregion

        #region LargeVolume (BigDeal)

        /// <summary>
        /// Classifies a big volume against the selected range. First it checks an optional price
        /// band around the best bid and ask, then it checks the min and max volume in lots or USD.
        /// The price check comes first, so a price outside the band is reported as such whatever
        /// its volume.
        /// </summary>
        private static LargeVolumeRangeState GetSelectedLargeVolumeRangeState(DOMNotificationConfig settings, Symbol symbol, long price, Int128 volumeInMoney, long volume, long bestAsk, long bestBid)
        {
            // Общая проверка офсета цен (если включена)
            if (settings.LargeVolumeOffsetPct > 0m)
            {
                var bestBidValue = bestBid;
                var bestAskValue = bestAsk;
                // Band = [bestBid × (1 − p/100), bestAsk × (1 + p/100)] in raw price units.
                // Example with p = 1, bid 10,000 and ask 10,010: the band is 9,900 to 10,110.1,
                // and a price of 9,890 is outside. With both best prices at 0, the band is 0 to 0.
                var offsetDown = bestBidValue * (settings.LargeVolumeOffsetPct / 100m);
                var offsetUp = bestAskValue * (settings.LargeVolumeOffsetPct / 100m);
                var priceMin = bestBidValue - offsetDown;
                var priceMax = bestAskValue + offsetUp;

                var priceValue = (decimal)price;
                if (priceValue < priceMin || priceValue > priceMax)
                    return LargeVolumeRangeState.OutsidePriceRange;
            }

            // Проверка объемов в зависимости от выбранного типа измерения
            Int128 minVolume = 0;
            Int128 maxVolume = 0;
            Int128 rawVolume = 0;
            var volumeValueRange = settings.EffectiveLargeVolumeSelectedRangeMode;

            // Int128 holds both the lot quantity and the USD amount, so the same comparisons serve
            // both modes. A mode other than Lots or USD leaves everything at 0 and is InRange.
            switch (volumeValueRange)
            {
                case NotificationVolumeType.Lots:
                    if (settings.LargeVolumeMinValue > 0)
                        minVolume = settings.LargeVolumeMinValueLong;
                    if (settings.LargeVolumeMaxValue > 0)
                        maxVolume = settings.LargeVolumeMaxValueLong;
                    rawVolume = volume;
                    break;

                case NotificationVolumeType.USD:
                    if (settings.LargeVolumeMinValue > 0)
                        minVolume = settings.LargeVolumeMinValueUsd128;
                    if (settings.LargeVolumeMaxValue > 0)
                        maxVolume = settings.LargeVolumeMaxValueUsd128;
                    rawVolume = volumeInMoney;
                    break;
            }

            // Проверка минимального/максимального значения
            if (settings.LargeVolumeMinValue > 0 && minVolume > rawVolume)
                return LargeVolumeRangeState.BelowMinimum;

            // When the minimum fails first, BelowMinimum is returned even if the maximum would
            // also fail.
            if (settings.LargeVolumeMaxValue > 0 && maxVolume < rawVolume)
                return LargeVolumeRangeState.AboveMaximum;

            return LargeVolumeRangeState.InRange;
        }


        /// <summary>
        /// Optionally publishes a volume-removed toast with the real price. It always raises a
        /// price-level alert at that price with the removed amount converted to real money or real
        /// quantity. In lots mode, the checked cast throws OverflowException for an amount beyond
        /// the range of long.
        /// </summary>
        private static void TriggerVolumeRemovedNotification(Symbol symbol, long price, Int128 removedVolumeInMoney, DOMNotificationConfig settings)
        {
            var shouldShowLocalNotification = settings.EffectiveLargeVolumeSelectedRangeMode == NotificationVolumeType.USD ? symbol.GetRealMoney(removedVolumeInMoney) : symbol.GetRealQuantity(checked((long)removedVolumeInMoney));

            if (settings.VolumeRemovedShowNotification)
            {
                var priceString = symbol.GetRealPrice(price).ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);

                var message = string.Format(CultureInfo.InvariantCulture,
                    ProgramCore.Localizer["VolumeRemovedNotification"],
                    symbol.Title, priceString);

                ProgramCore.Notifier.Publish(AppNotificationGroupType.Trading,
                    ToastNotificationType.Information,
                    message,
                    new NotificationSettings(NotificationType.Both)
                        .WithExpiration(NotificationDuration)
                        .WithSymbol(symbol)
                        .WithExchange(symbol.Exchange),
                    ProgramCore.Localizer["VolumeRemovedNotificationCaption"]);
            }
            PublishVolumeContractNotification(symbol, price, "VolumeRemovedNotificationCaption", shouldShowLocalNotification, settings.EffectiveLargeVolumeSelectedRangeMode);
        }

        /// <summary>
        /// Builds a one-shot signal PriceLevel for the symbol at the raw price, already activated
        /// and not repeatable, and raises it through ExchangeStorage. The caption comes from the
        /// localizer, and the amount is given in the selected range mode. The timestamp is local
        /// time.
        /// </summary>
        private static void PublishVolumeContractNotification(
            Symbol symbol,
            long price,
            string captionResourceKey,
            decimal amount,
            NotificationVolumeType selectedRangeMode)
        {
            var caption = ProgramCore.Localizer[captionResourceKey];
            var contractPriceLevel = new PriceLevel(PriceLevelType.Signal, symbol.TickSizeCount)
            {
                SymbolName = symbol.Name,
                ExchangeType = symbol.Exchange,
                SymbolType = symbol.Type,
                Source = PriceLevelSourceType.DOM,
                PriceLong = price,
                IsActivated = true,
                IsRepeatable = false,
                Timestamp = DateTime.Now
            };
            TradingCore.ExchangeStorage.RaisePriceLevelAlerted(
                symbol,
                contractPriceLevel,
                caption,
                amount,
                selectedRangeMode,
                false);
        }

        /// <summary>
        /// Optionally publishes a toast with the formatted volume, unit and real price. It always
        /// raises the large-volume price-level alert with the amount in real money or real
        /// quantity.
        /// </summary>
        private static void TriggerLargeVolumeNotification(Symbol symbol, long price, long volume, Int128 volumeInMoney, DOMUserConfig settings)
        {
            if (settings.NotificationConfig.LargeVolumeShowNotification)
            {
                var selectedRangeMode = settings.NotificationConfig.EffectiveLargeVolumeSelectedRangeMode;
                var isUsdMode = selectedRangeMode == NotificationVolumeType.USD;

                // Снэпшоты параметров конфигурации
                var largeVolumeSnapshot = isUsdMode ? volumeInMoney : volume;
                // Money precision goes with the USD amount and step-size precision with the lot
                // quantity, matching how the volume string is rendered.
                var maxStepSizeSnapshot = isUsdMode ? symbol.MoneySizeCount : symbol.StepSizeCount;
                var minimizeVolumeSnapshot = settings.GeneralConfig.MinimizeVolume;
                var accuracySnapshot = settings.GeneralConfig.GetAccuracy(isUsdMode);

                // === ФОРМИРОВАНИЕ СТАНДАРТНОГО УВЕДОМЛЕНИЯ ===
                var volumeString = TextUtility.ValueToText(
                    isUsdMode ? largeVolumeSnapshot : volume,
                    maxStepSizeSnapshot,
                    minimizeVolumeSnapshot,
                    accuracySnapshot);

                var priceString = symbol.GetRealPrice(price).ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
                var title = ProgramCore.Localizer["LargeVolumesLocalNotificationCaption"];
                var notificationText = string.Format(CultureInfo.InvariantCulture,
                    ProgramCore.Localizer["LargeVolumeNotification"],
                    symbol.Title, volumeString, selectedRangeMode == NotificationVolumeType.USD ? "$" : ProgramCore.Localizer["NotificationVolumeUnit_Lots"], priceString);

                // Публикация стандартного уведомления
                ProgramCore.Notifier.Publish(
                    AppNotificationGroupType.Trading,
                    ToastNotificationType.Information,
                    notificationText,
                    new NotificationSettings(NotificationType.Both)
                        .WithExpiration(NotificationDuration)
                        .WithSymbol(symbol)
                        .WithExchange(symbol.Exchange),
                    title);
            }
            var shouldShowLocalNotification = settings.NotificationConfig.EffectiveLargeVolumeSelectedRangeMode == NotificationVolumeType.USD ? symbol.GetRealMoney(volumeInMoney) : symbol.GetRealQuantity(volume);
            PublishVolumeContractNotification(symbol, price, "LargeVolumesLocalNotificationCaption", shouldShowLocalNotification, settings.NotificationConfig.EffectiveLargeVolumeSelectedRangeMode);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Produces the big-volume decision shared by the peeking check and the real handler. It
        /// returns None when the config is missing, the feature is off, or both bounds are zero.
        /// Otherwise it classifies the range state and passes the amount, in the selected mode's
        /// units, to the tracker. The tracker commits only when not peeking, and removal notices
        /// are then dropped if disabled.
        /// </summary>
        private LargeVolumeNotificationDecision EvaluateLargeVolumeNotification(
            Symbol symbol,
            long price,
            long volume,
            Int128 volumeInMoney,
            bool peek,
            long bestBid,
            long bestAsk,
            DOMNotificationConfig settings)
        {
            if (settings == null ||
                !settings.IsLargeVolumeNotificationEnabled ||
                (settings.LargeVolumeMinValue == 0 && settings.LargeVolumeMaxValue == 0))
            {
                return LargeVolumeNotificationDecision.None;
            }

            // bestAsk and bestBid are passed in the order GetSelectedLargeVolumeRangeState
            // declares them, which is the reverse of this method's parameters.
            var selectedRangeState = GetSelectedLargeVolumeRangeState(settings, symbol, price, volumeInMoney, volume, bestAsk, bestBid);
            // The tracker sees money in USD mode and the lot quantity widened to Int128 otherwise,
            // so its comparisons stay in one unit per mode.
            var volumeAmount = settings.EffectiveLargeVolumeSelectedRangeMode == NotificationVolumeType.USD
                ? volumeInMoney
                : (Int128)volume;

            // The symbol's hash code is the tracker key, and the last argument is true only for a
            // real, non-peeking evaluation.
            var decision = _largeVolumeNotificationTracker.Evaluate(
                settings,
                symbol.GetHashCode(),
                price,
                volumeAmount,
                selectedRangeState,
                !peek);
            return decision.ApplyVolumeRemovedSetting(settings.IsVolumeRemovedNotificationEnabled);
        }

        /// <summary>
        /// Used only to mute ordinary execution sounds for SL/TP fills. It returns false for an
        /// empty id or when SL/TP notifications are off. It returns true when the order found by
        /// that id is an SL/TP execution. Otherwise it asks the strategic order handler whether the
        /// id belongs to a stop-loss or take-profit.
        /// </summary>
        private bool IsClosingOrderPosition(string clientOrderId)
        {
            if (string.IsNullOrEmpty(clientOrderId) || !Settings.IsSLTPExecutionNotificationEnabled)
                return false;

            var order = TradingCore.TradingSystem.GetOrderByID(clientOrderId);

            if (order is not null && NotificationProvider.IsSLTPOrderExecution(order))
                return true;

            return TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(clientOrderId, true)
                || TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(clientOrderId, true);
        }

        /// <summary>
        /// Queues playback and starts the dispatch loop on first use. The loop stays alive for
        /// later writes, so one consumer drains every queued action in order.
        /// </summary>
        private void PlayNotificationSound(Func<Task> playbackAction)
        {
            _notificationDispatchChannel.Writer.TryWrite(playbackAction);

            // The loop task is created once and then reused, since ReadAllAsync keeps waiting for
            // new items.
            if (_notificationDispatchTask is null)
                _notificationDispatchTask = Task.Run(NotificationDispatchLoopAsync);
        }

        /// <summary>
        /// Awaits each queued action before taking the next, so playbacks never overlap. A failing
        /// action is logged, and the loop moves on to the next one.
        /// </summary>
        private async Task NotificationDispatchLoopAsync()
        {
            await foreach (var playbackAction in _notificationDispatchChannel.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    await playbackAction().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BusException, exception);
                }
            }
        }

        #endregion
    }
}

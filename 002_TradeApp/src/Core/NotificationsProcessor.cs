/*
 * Turns notification messages from the bus into sounds, spoken voice lines, toasts and price-level
 * alerts, following the user's notification settings. A background loop started from the
 * constructor drains the Messages channel in batches. ProcessBatch keeps the newest message of
 * most kinds, every listing, large-print and big-volume message, and the newest preview request,
 * then runs the handlers in a fixed order, each behind an exception guard. Each handler checks its
 * enable flag and rate-limits itself through a timestamp field. It then plays the selected sound
 * or, when the CustomVoice tag is selected, fills placeholder tokens in a text and speaks it.
 * CanHandleLargePrint and CanHandleBigVolume can also be called with peek set, to test a value
 * without stamping the throttle or recording the level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Unicode;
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
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Messages;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;
using NotificationType = TradeApp.Core.Enums.NotificationType;

namespace TradeApp.Core;

internal sealed class NotificationsProcessor : IBusListener, IBusSender, IDisposable, INotificationListener
{
    /// <summary>
    /// Sentinel sound name. When a selected-sound setting equals this exact string (ordinal
    /// compare), handlers speak text through the voice provider instead of playing a sound.
    /// </summary>
    private const string CustomVoiceTag = "CustomVoice";

    /// <summary>
    /// Lifetime given to every toast and published notification built here.
    /// </summary>
    private static readonly TimeSpan NotificationExpiration = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Marks (symbol hash, raw price) levels that last produced a big-volume notification. Only key
    /// presence matters; IsInputVolumeInRange adds and removes entries, so a level toggles between
    /// firing and being suppressed.
    /// </summary>
    private readonly ConcurrentDictionary<(int SymbolHash, long Price), bool> _sentPrices = new();
    /// <summary>
    /// Last large-print fire time in Unix milliseconds per symbol hash, read and written by
    /// GetIsCanShowNotification.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _volumeLastFireMs = new();
    /// <summary>
    /// Reused batch buffer. Only the background loop fills and reads it, and it is cleared before
    /// each drain.
    /// </summary>
    private readonly List<object> _batch = new(64);
    /// <summary>
    /// Candle time frames checked for new-kline voice lines, ordered longest first. Each carries
    /// its length in milliseconds (86,400,000 = 24 h, 300,000 = 5 min) and the localizer key of its
    /// default phrase. FourHours reuses the hour phrase, and the three sub-hour entries share the
    /// minute phrase, which ProcessNewKlineNotification formats with the minute count.
    /// </summary>
    private static readonly (NotificationTimeFrame Tf, long DurationMs, string LocalizedTag)[]
        NewKlineTimeFrameThresholds =
        [
            (NotificationTimeFrame.Day,            86_400_000L, "NewKlineDayDefaultVoiceNotification"),
            (NotificationTimeFrame.FourHours,      14_400_000L, "NewKlineHourDefaultVoiceNotification"),
            (NotificationTimeFrame.Hour,            3_600_000L, "NewKlineHourDefaultVoiceNotification"),
            (NotificationTimeFrame.ThirtyMinutes,   1_800_000L, "NewKlineMinuteDefaultVoiceNotification"),
            (NotificationTimeFrame.FifteenMinutes,    900_000L, "NewKlineMinuteDefaultVoiceNotification"),
            (NotificationTimeFrame.FiveMinutes,       300_000L, "NewKlineMinuteDefaultVoiceNotification"),
        ];

    /// <summary>
    /// Open time of the last announced candle per time frame, written in
    /// ProcessNewKlineNotification.
    /// </summary>
    private readonly Dictionary<NotificationTimeFrame, long> _lastKlineOpenTime = new();
    /// <summary>
    /// Each _nextAllowed* field holds the Unix millisecond time at which its category last passed
    /// TrySlideWindowAllow, so it marks the start of the gap rather than its end.
    /// _nextAllowedOrderExecution is shared by plain executions, SL/TP executions and deal fills.
    /// </summary>
    private long _nextAllowedOrderBookSignal;
    private long _nextAllowedChartSignal;
    /// <summary>
    /// Time of the last big-volume notification that passed IsInputVolumeInRange. Zero means none
    /// yet, which skips the 5-second global gap.
    /// </summary>
    private long _lastVoiceFireMs;
    /// <summary>
    /// Open time of the last candle announced for any time frame. A later batch whose winning open
    /// time equals it is ignored.
    /// </summary>
    private long _lastKlineNotificationOpenTime;
    private long _nextAllowedLargePrint;
    private long _nextAllowedListing;
    private long _nextAllowedOrderExecution;
    private long _nextAllowedOrderPlacement;
    private long _nextAllowedCancelOrder;
    /// <summary>
    /// Generation counter for previews. Every start or stop increments it, and a queued preview
    /// task plays only if the counter still equals the value it took.
    /// </summary>
    private long _lastVoiceGen;

    /// <summary>
    /// Token for the background loop. The loop's finally block disposes it and sets the field to
    /// null, which also ends the loop's while condition.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private Task _backgroundTask;

    /// <summary>
    /// Maps a ticker to its spoken form, ignoring case. It is static, so every instance shares it,
    /// and each entry is computed once and never refreshed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _chineseTickerCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static, so the 50 ms gap for team alerts and breaking team alerts is shared by both kinds
    /// and by every instance.
    /// </summary>
    private static long _nextAllowedAlert;

    public NotificationsProcessor()
    {
        // The processor is live as soon as it is constructed: the listener is initialised and
        // subscribed, and its loop is started here.
        Start();
    }

    /// <summary>
    /// Order matters: InitListener and Subscribe run before the task that reads Messages is
    /// launched. MemberNotNull tells the compiler that the constructor leaves _backgroundTask set.
    /// </summary>
    [MemberNotNull(nameof(_backgroundTask))]
    private void Start()
    {
        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);
        _cancellation = new CancellationTokenSource();
        _backgroundTask = Task.Run(ProcessProcedure, _cancellation.Token);
    }

    /// <summary>
    /// Accepts messages from every sender.
    /// </summary>
    public bool IsSenderReceiving(IBusSender sender) => true;

    public Channel<BusMessage> Messages { get; set; }
    public Channel<Ticker> TickerMessages { get; set; }
    public Channel<TickMessage> TickMessages { get; set; }

    public long ConditionHash { get; set; }

    public long AdditionalConditionHash { get; set; } = long.MaxValue;

    /// <summary>
    /// Read from ConfigManager on every access, so a settings change takes effect with the next
    /// handled message.
    /// </summary>
    private NotificationConfig NotificationConfig => ProgramCore.ConfigManager.Notifications;

    /// <summary>
    /// Runs until the channel completes or the token is cancelled. Each wake-up drains everything
    /// currently readable, drops messages whose Value is null, and hands the batch to ProcessBatch
    /// on the same flow, so batches are handled one after another. Cancellation surfaces as an
    /// exception from WaitToReadAsync and ends in the catch, which logs it like any other failure.
    /// </summary>
    private async void ProcessProcedure()
    {
        try
        {
            while (_cancellation is not null && await Messages.Reader.WaitToReadAsync(_cancellation.Token)
                       .ConfigureAwait(false))
            {
                _batch.Clear();
                // Draining without awaiting gathers messages that arrived together into one batch,
                // which ProcessBatch then coalesces.
                while (Messages.Reader.TryRead(out var busMessage))
                {
                    if (busMessage.Value is not null)
                    {
                        _batch.Add(busMessage.Value);
                    }
                }

                if (_batch.Count > 0)
                {
                    ProcessBatch(_batch);
                }
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BusException, e);
        }
        finally
        {
            // The field is swapped to null before disposal, so later checks of the field find the
            // token gone.
            var cts = _cancellation;
            _cancellation = null;
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Cancels the loop, disposes the task, unsubscribes from the bus and disposes the token if the
    /// loop has not already cleared it. The task is disposed only once it has run to completion,
    /// because Task.Dispose throws for a task that has not finished.
    /// </summary>
    public void Dispose()
    {
        _cancellation?.Cancel();
        if (_backgroundTask?.Status == TaskStatus.RanToCompletion)
        {
            _backgroundTask.Dispose();
        }

        ProgramCore.BusService.UnSubscribe(this);
        _cancellation?.Dispose();
    }

    /// <summary>
    /// A large print is refused when the DOM's config is missing or disabled, when both min and max
    /// thresholds are zero, or when minPrice still equals long.MaxValue or maxPrice still equals
    /// long.MinValue. Otherwise the amount must pass IsInputValueInRange and the symbol must be
    /// outside its 5-second window. With peek false, a success also stamps that window.
    /// </summary>
    public bool CanHandleLargePrint(Symbol symbol, DomViewModel dom,
        long minPrice, long maxPrice, long quantity, long quantityInUSD,
        bool peek)
    {
        var config = dom.UserSettings.NotificationConfig;
        var disabled = config?.IsLargePrintNotificationEnabled != true
                       || (config.LargePrintMinValue == 0m && config.LargePrintMaxValue == 0m);

        if (disabled || (minPrice == long.MaxValue || maxPrice == long.MinValue))
        {
            return false;
        }

        // Short-circuit: the per-symbol throttle is consulted, and stamped, only when the amount
        // is in range.
        return IsInputValueInRange(config, symbol, quantity, quantityInUSD)
               && GetIsCanShowNotification(symbol, _volumeLastFireMs, peek);
    }

    /// <summary>
    /// Uses the same enable rule as large prints, with the large-volume settings. The global gap,
    /// band, range and per-level toggle are all done by IsInputVolumeInRange with the DOM's current
    /// best bid and ask.
    /// </summary>
    public bool CanHandleBigVolume(Symbol symbol, DomViewModel dom, long volume, long volumeInMoney, long price,
        bool peek)
    {
        var config = dom.UserSettings.NotificationConfig;
        var disabled = config?.IsLargeVolumeNotificationEnabled != true
                       || (config.LargeVolumeMinValue == 0m && config.LargeVolumeMaxValue == 0m);

        return !disabled && IsInputVolumeInRange(symbol, price, volume, volumeInMoney, peek,
            dom.BestBid, dom.BestAsk,
            config);
    }

    /// <summary>Returns true when order is a Limit, order book was ready, best prices are available,
    /// and the limit price crosses the best bid/ask (immediate taker execution).</summary>
    private static bool IsOverlapScenario(Order order, long bestAskSnapshot, long bestBidSnapshot,
        bool orderBookReadySnapshot)
    {
        // Market orders and orders without a price never count as crossing.
        if (order.Type != OrderType.Limit || order.Price is null)
        {
            return false;
        }

        // A snapshot taken while the book was not ready is not compared.
        if (!orderBookReadySnapshot)
        {
            return false;
        }

        // A zero best price counts as unknown. Example: with best ask 100, a buy limit at 101 is
        // true and a buy at 100 is false, because the compare is strict.
        return order.Side switch
        {
            OrderSide.Buy => bestAskSnapshot > 0 && order.Price.Value > bestAskSnapshot,
            OrderSide.Sell => bestBidSnapshot > 0 && order.Price.Value < bestBidSnapshot,
            _ => false
        };
    }

    /// <summary>
    /// Raises a one-shot signal price level at priceLong from the DOM source, activated at once and
    /// stamped with local time. It passes the localized caption, the volume and its unit to
    /// ExchangeStorage. The message argument is a localizer key, not display text.
    /// </summary>
    private static void PublishPriceLevelAlertGuarded(Symbol symbol, long priceLong, string message, decimal volume,
        NotificationVolumeType volumeType)
    {
        var loc = ProgramCore.Localizer[message];
        var level = new PriceLevel(PriceLevelType.Signal, symbol.TickSizeCount)
        {
            Source = PriceLevelSourceType.DOM,
            PriceLong = priceLong,
            IsActivated = true,
            IsRepeatable = false,
            Timestamp = DateTime.Now
        };
        TradingCore.ExchangeStorage.RaisePriceLevelAlerted(symbol, level, loc, volume, volumeType, false);
    }

    /// <summary>
    /// Replaces the tokens #Ticker, #Exchange, #Volume and #Price in text; each missing argument
    /// turns its token into an empty string. Tickers containing CJK ideographs are spoken as the
    /// localized ChineseTicker phrase, others go through the voice provider, and the result is
    /// cached. Price uses at most two decimals with group separators, so 1234.567 becomes 1,234.57.
    /// Volume uses the default invariant format. Replacement is case-sensitive, so #ticker is left
    /// unchanged.
    /// </summary>
    private static string PrepareStringForVoice(string text, string ticker = null, ExchangeType? exchange = null,
        decimal? amount = null, decimal? price = null)
    {
        var preparedTicker = string.IsNullOrEmpty(ticker)
            ? string.Empty
            : _chineseTickerCache.GetOrAdd(ticker,
                t => IsContainsChinese(t)
                    ? ProgramCore.Localizer["ChineseTicker"]
                    : ProgramCore.VoiceProvider.PrepareTicker(t));

        var prepareText = new StringBuilder(text);
        return prepareText.Replace("#Ticker", preparedTicker)
            .Replace("#Exchange", exchange is null ? string.Empty : ProgramCore.VoiceProvider.PrepareExchangeName(exchange.Value))
            .Replace("#Volume", amount?.ToString(NumericUtility.InvariantCultureInfo) ?? string.Empty)
            .Replace("#Price", price?.ToString("#,0.##", NumericUtility.InvariantCultureInfo) ?? string.Empty)
            .ToString();
    }

    /// <summary>
    /// Compares each UTF-16 code unit against the half-open range from the first code point of the
    /// CJK Unified Ideographs block to that point plus the block length.
    /// </summary>
    private static bool IsContainsChinese(string text)
    {
        var cjkStart = UnicodeRanges.CjkUnifiedIdeographs.FirstCodePoint;
        var cjkEnd = cjkStart + UnicodeRanges.CjkUnifiedIdeographs.Length;
        var span = text.AsSpan();
        for (var i = 0; i < span.Length; i++)
        {
            if (span[i] >= cjkStart && span[i] < cjkEnd)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Returns true when at least <paramref name="minGapMs"/> have passed since
    /// <paramref name="lastMs"/> and then moves <paramref name="lastMs"/> to the current time.</summary>
    private static bool TrySlideWindowAllow(ref long lastMs, long minGapMs = 5_000)
    {
        // Example with minGapMs 50: with last 1000 and now 1030, the gap is 30 < 50, so the result
        // is false and lastMs stays 1000. At now 1050 the gap equals 50, so the result is true and
        // lastMs becomes 1050. A field still at zero lets the first call through.
        var now = TradingCore.GetFastUnixTimeMs();
        if (now - lastMs < minGapMs)
        {
            return false;
        }

        lastMs = now;
        return true;
    }

    /// <summary>Per-symbol throttle: returns false (suppressed) while inside the
    /// <paramref name="perSymbolMs"/> window of the last notification for the same symbol.
    /// When <paramref name="peek"/> is false, the timestamp is updated on success.</summary>
    private static bool GetIsCanShowNotification(Symbol symbol, ConcurrentDictionary<int, long> timesDictionary,
        bool peek, long perSymbolMs = 5_000)
    {
        // Keyed by symbol.GetHashCode(), so symbols with equal hashes share one window.
        var nowMs = TradingCore.GetFastUnixTimeMs();
        var symbolHash = symbol.GetHashCode();

        // Per-symbol guard: check last fire for this symbol regardless of price level
        if (timesDictionary.TryGetValue(symbolHash, out var lastSymbolMs) && nowMs - lastSymbolMs < perSymbolMs)
        {
            return false;
        }

        if (!peek)
        {
            timesDictionary[symbolHash] = nowMs;
        }

        return true;
    }

    /// <summary>
    /// Runs one handler and logs its exception, so a failing handler does not stop the rest of the
    /// batch or end the background loop.
    /// </summary>
    private static void SafeAction(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BusException, e);
        }
    }

    /// <summary>
    /// Coalesces a batch before acting. For single-slot kinds each match overwrites the previous
    /// one, so only the newest message of that kind is handled. Listings, large prints and big
    /// volumes are all kept, in arrival order. Handlers then run in the fixed order below, not in
    /// arrival order. Example: two order placements and one cancel in one batch lead to at most one
    /// placement sound, for the second order, and one cancel sound.
    /// </summary>
    private void ProcessBatch(List<object> batch)
    {
        ExchangeConnectNotificationMessage? exchangeConnect = null;
        ExchangeDisconnectNotificationMessage? exchangeDisconnect = null;
        OrderBookSignalLevelNotificationMessage? obcSignal = null;
        ChartSignalLevelNotificationMessage? chartSignal = null;
        OrderExecutedOrderNotificationMessage? orderExecuted = null;
        OrderExecutedDealNotificationMessage? dealExecuted = null;
        OrderPlacementNotificationMessage? orderPlacement = null;
        CancelOrderNotificationMessage? cancelOrder = null;
        NewKlineNotificationMessage? newKline = null;
        TeamAlertNotificationMessage? teamAlert = null;
        BreakingTeamAlertNotificationMessage? breakingTeamAlert = null;
        // Lists are created lazily, so batches without these kinds allocate nothing.
        List<ListingNotificationMessage>? listings = null;
        List<LargePrintNotificationMessage>? largePrints = null;
        List<BigVolumeNotificationMessage>? bigVolumes = null;
        object? lastVoicePreview = null;
        List<Action>? successCallbacks = null;

        foreach (var message in batch)
        {
            switch (message)
            {
                case ExchangeConnectNotificationMessage m:
                    exchangeConnect = m;
                    break;
                case ExchangeDisconnectNotificationMessage m:
                    exchangeDisconnect = m;
                    break;
                case OrderBookSignalLevelNotificationMessage m:
                    obcSignal = m;
                    break;
                case ChartSignalLevelNotificationMessage m:
                    chartSignal = m;
                    break;
                case OrderExecutedOrderNotificationMessage m:
                    orderExecuted = m;
                    break;
                case OrderExecutedDealNotificationMessage m:
                    dealExecuted = m;
                    break;
                case OrderPlacementNotificationMessage m:
                    orderPlacement = m;
                    break;
                case CancelOrderNotificationMessage m:
                    cancelOrder = m;
                    break;
                case NewKlineNotificationMessage m:
                    newKline = m;
                    break;
                case TeamAlertNotificationMessage m:
                    teamAlert = m;
                    break;
                case BreakingTeamAlertNotificationMessage m:
                    breakingTeamAlert = m;
                    break;
                case ListingNotificationMessage m:
                    listings ??= [];
                    listings.Add(m);
                    break;
                case LargePrintNotificationMessage m:
                    largePrints ??= [];
                    largePrints.Add(m);
                    break;
                case BigVolumeNotificationMessage m:
                    bigVolumes ??= [];
                    bigVolumes.Add(m);
                    break;
                // Preview and stop requests collapse to the last one. A voice preview replaced by
                // a later request still has its FinishedCallback run, even though it never played.
                case PreviewSoundNotificationMessage or PreviewVoiceNotificationMessage or StopPreviewNotificationMessage:
                {
                    if (lastVoicePreview is PreviewVoiceNotificationMessage superseded)
                    {
                        successCallbacks ??= [];
                        successCallbacks.Add(superseded.FinishedCallback);
                    }

                    lastVoicePreview = message;
                    break;
                }
            }
        }

        // Callbacks of superseded previews run before any handler, each guarded separately; null
        // callbacks are skipped.
        if (successCallbacks is not null)
        {
            foreach (var sb in successCallbacks)
            {
                if (sb is not null)
                {
                    SafeAction(sb);
                }
            }
        }

        if (exchangeConnect is not null)
        {
            SafeAction(() => ProcessExchangeConnectNotification(exchangeConnect.Value));
        }

        if (exchangeDisconnect is not null)
        {
            // The disconnect handler reads nothing from the message, so only its presence matters.
            SafeAction(ProcessExchangeDisconnectNotification);
        }

        if (obcSignal is not null)
        {
            SafeAction(() => ProcessOrderBookSignalLevelNotification(obcSignal.Value));
        }

        if (chartSignal is not null)
        {
            SafeAction(() => ProcessChartSignalLevelNotification(chartSignal.Value));
        }

        if (orderExecuted is not null)
        {
            SafeAction(() => ProcessOrderExecutedNotification(orderExecuted.Value));
        }

        if (dealExecuted is not null)
        {
            SafeAction(() => ProcessDealExecutedNotification(dealExecuted.Value));
        }

        if (orderPlacement is not null)
        {
            SafeAction(() => ProcessOrderPlacementNotification(orderPlacement.Value));
        }

        if (cancelOrder is not null)
        {
            SafeAction(() => ProcessCancelOrderNotification(cancelOrder.Value));
        }

        if (teamAlert is not null)
        {
            SafeAction(() => ProcessTeamAlertNotification(teamAlert.Value));
        }

        if (breakingTeamAlert is not null)
        {
            SafeAction(() => ProcessBreakingTeamAlertNotification(breakingTeamAlert.Value));
        }

        // The foreach variable is fresh on each pass, so each lambda captures its own message.
        if (listings != null)
        {
            foreach (var evt in listings)
            {
                SafeAction(() => ProcessListingNotification(evt));
            }
        }

        if (largePrints != null)
        {
            foreach (var evt in largePrints)
            {
                SafeAction(() => ProcessLargePrintNotification(evt));
            }
        }

        if (bigVolumes != null)
        {
            foreach (var evt in bigVolumes)
            {
                SafeAction(() => ProcessBigVolumeNotification(evt));
            }
        }

        // The kline message's content is not read; its presence only triggers a clock-based check.
        if (newKline is not null)
        {
            SafeAction(ProcessNewKlineNotification);
        }

        // Runs last, so a preview starts after the batch's real notifications have been
        // dispatched.
        switch (lastVoicePreview)
        {
            case PreviewSoundNotificationMessage msg:
                SafeAction(() => StartPreviewSoundMessage(msg));
                break;
            case PreviewVoiceNotificationMessage msg:
                SafeAction(() => StartPreviewVoiceMessage(msg));
                break;
            case StopPreviewNotificationMessage:
                SafeAction(() => StopPreviewVoiceMessage());
                break;
        }
    }

    /// <summary>
    /// Shares the static _nextAllowedAlert with ordinary team alerts, so a breaking alert within 50
    /// ms of either kind is dropped. Whitespace-only custom text falls back to the localized
    /// default. A null alert symbol leaves #Ticker and #Exchange empty.
    /// </summary>
    private void ProcessBreakingTeamAlertNotification(BreakingTeamAlertNotificationMessage e)
    {
        if (!NotificationConfig.IsBreakingAlertNotificationEnabled)
        {
            return;
        }

        if (!TrySlideWindowAllow(ref _nextAllowedAlert, 50))
        {
            return;
        }

        var sound = NotificationConfig.BreakingAlertSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.Alert, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrWhiteSpace(NotificationConfig.BreakingAlertCustomVoiceText)
                ? ProgramCore.Localizer["BreakingAlertDefaultVoiceNotification"]
                : NotificationConfig.BreakingAlertCustomVoiceText,
            e.TeamAlert.Symbol?.BaseAsset, e.TeamAlert.Symbol?.Exchange,
            e.TeamAlert.Volume, e.TeamAlert.Price);

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Same flow as the breaking alert, using the non-breaking settings and default phrase.
    /// </summary>
    private void ProcessTeamAlertNotification(TeamAlertNotificationMessage e)
    {
        if (!NotificationConfig.IsAlertNotificationEnabled)
        {
            return;
        }

        if (!TrySlideWindowAllow(ref _nextAllowedAlert, 50))
        {
            return;
        }

        var sound = NotificationConfig.AlertSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.Alert, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrWhiteSpace(NotificationConfig.AlertCustomVoiceText)
                ? ProgramCore.Localizer["AlertDefaultVoiceNotification"]
                : NotificationConfig.AlertCustomVoiceText,
            e.TeamAlert.Symbol?.BaseAsset, e.TeamAlert.Symbol?.Exchange,
            e.TeamAlert.Volume, e.TeamAlert.Price);

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Returns when the notification is disabled or no sound is chosen. The voice line fills only
    /// #Exchange, so the ticker, volume and price tokens become empty.
    /// </summary>
    private void ProcessExchangeConnectNotification(ExchangeConnectNotificationMessage e)
    {
        var sound = NotificationConfig.ExchangeReconnectionSelectedSound;
        if (!NotificationConfig.IsExchangeReconnectNotificationEnabled || sound == null)
        {
            return;
        }

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.ExchangeConnect, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrEmpty(NotificationConfig.ExchangeReconnectionCustomVoiceText)
                ? ProgramCore.Localizer["ExchangeReconnectionDefaultVoiceNotification"]
                : NotificationConfig.ExchangeReconnectionCustomVoiceText, exchange: e.ExchangeType);

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Gated by the same reconnection flag and selected sound as the connect handler, but it plays
    /// the fixed sound name below rather than the selected one.
    /// </summary>
    private void ProcessExchangeDisconnectNotification()
    {
        if (!NotificationConfig.IsExchangeReconnectNotificationEnabled ||
            NotificationConfig.ExchangeReconnectionSelectedSound == null)
        {
            return;
        }

        ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.ExchangeDisconnect, "SoftIncorrect");
    }

    /// <summary>
    /// The toast does not depend on the throttle: it is published whenever the setting is on and
    /// the docking manager allows it. The sound or voice line is limited to one per 50 ms.
    /// </summary>
    private void ProcessOrderBookSignalLevelNotification(OrderBookSignalLevelNotificationMessage e)
    {
        var symbol = e.Symbol;
        var level = e.Level;
        if (NotificationConfig.OrderBookSignalLevelsShowNotification &&
            ProgramCore.DockingManager.NeedShowNotify(symbol, PriceLevelSourceType.DOM))
        {
            // level.Price is formatted with the symbol's tick-size format; the voice line below
            // passes the same value as #Price.
            var price = level.Price.ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
            var caption = ProgramCore.Localizer["SignalLevelNotificationTitle"];
            var message = string.Format(ProgramCore.Localizer["SignalLevelNotificationMessage"],
                symbol.Title, price);

            var userNotification = new UserNotification(caption, message, exchange: symbol.Exchange,
                expiration: NotificationExpiration)
            {
                Symbol = symbol,
                IsAlert = true
            };

            ProgramCore.Notifier.PublishToast(userNotification);
        }

        if (!TrySlideWindowAllow(ref _nextAllowedOrderBookSignal, 50))
        {
            return;
        }

        var sound = NotificationConfig.OrderBookSignalLevelsSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.SignalPriceLevel, sound);
            return;
        }

        var defMsg = string.IsNullOrEmpty(NotificationConfig.OrderBookSignalLevelsCustomVoiceText)
            ? ProgramCore.Localizer["OrderBookSignalLevelsDefaultVoiceNotification"]
            : NotificationConfig.OrderBookSignalLevelsCustomVoiceText;

        var defVoice = PrepareStringForVoice(defMsg, symbol.BaseAsset, symbol.Exchange, price: level.Price);
        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, defVoice);
    }

    /// <summary>
    /// Mirrors the order-book handler, using the chart settings, the Chart source for
    /// NeedShowNotify and its own throttle field.
    /// </summary>
    private void ProcessChartSignalLevelNotification(ChartSignalLevelNotificationMessage e)
    {
        var symbol = e.Symbol;
        var level = e.Level;
        if (NotificationConfig.ChartSignalLevelsShowNotification &&
            ProgramCore.DockingManager.NeedShowNotify(symbol, PriceLevelSourceType.Chart))
        {
            var price = level.Price.ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
            var caption = ProgramCore.Localizer["SignalLevelNotificationTitle"];
            var message = string.Format(ProgramCore.Localizer["SignalLevelNotificationMessage"],
                symbol.Title, price);

            var userNotification = new UserNotification(caption, message, exchange: symbol.Exchange,
                expiration: NotificationExpiration)
            {
                Symbol = symbol,
                IsAlert = true
            };

            ProgramCore.Notifier.PublishToast(userNotification);
        }

        if (!TrySlideWindowAllow(ref _nextAllowedChartSignal, 50))
        {
            return;
        }

        var sound = NotificationConfig.ChartSignalLevelsSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.SignalPriceLevel, sound);
            return;
        }

        var defMsg = string.IsNullOrEmpty(NotificationConfig.ChartSignalLevelsCustomVoiceText)
            ? ProgramCore.Localizer["ChartSignalLevelsDefaultVoiceNotification"]
            : NotificationConfig.ChartSignalLevelsCustomVoiceText;

        var defVoice = PrepareStringForVoice(defMsg, symbol.BaseAsset, symbol.Exchange, price: level.Price);
        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, defVoice);
    }

    /// <summary>
    /// Routes SL/TP executions to their own settings. Both branches share one 50 ms execution
    /// throttle with deal fills.
    /// </summary>
    private void ProcessOrderExecutedNotification(OrderExecutedOrderNotificationMessage e)
    {
        var order = e.Order;

        if (NotificationProvider.IsSLTPOrderExecution(order))
        {
            ProcessSLTPNotification(order);
        }
        else
        {
            ProcessOrderExecutedNotification(order);
        }
    }

    /// <summary>
    /// The spoken price is GetRealPrice of the order's raw price, or of 0 when the order has none.
    /// </summary>
    private void ProcessOrderExecutedNotification(Order order)
    {
        if (!NotificationConfig.IsOrderExecutionNotificationEnabled)
        {
            return;
        }

        if (!TrySlideWindowAllow(ref _nextAllowedOrderExecution, 50))
        {
            return;
        }

        var sound = NotificationConfig.OrderExecutionSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.OrderExecuted, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrEmpty(NotificationConfig.OrderExecutionCustomVoiceText)
                ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"]
                : NotificationConfig.OrderExecutionCustomVoiceText, order.Symbol.BaseAsset, order.Symbol.Exchange,
            price: order.Symbol.GetRealPrice(order.Price.GetValueOrDefault()));

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Uses the SL/TP sound and custom text, but falls back to the plain execution default phrase
    /// when no custom text is set.
    /// </summary>
    private void ProcessSLTPNotification(Order order)
    {
        if (!NotificationConfig.IsSLTPExecutionNotificationEnabled)
        {
            return;
        }

        if (!TrySlideWindowAllow(ref _nextAllowedOrderExecution, 50))
        {
            return;
        }

        var sound = NotificationConfig.SLTPExecutionSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.OrderExecuted, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrEmpty(NotificationConfig.SLTPExecutionCustomVoiceText)
                ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"]
                : NotificationConfig.SLTPExecutionCustomVoiceText, order.Symbol.BaseAsset, order.Symbol.Exchange,
            price: order.Symbol.GetRealPrice(order.Price.GetValueOrDefault()));

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Checks run in order: enable flag, then the SL/TP closing-fill skip, then the shared
    /// execution throttle, so a skipped fill does not consume the window. The spoken price is the
    /// deal's OpenPrice, used as is.
    /// </summary>
    private void ProcessDealExecutedNotification(OrderExecutedDealNotificationMessage e)
    {
        if (!NotificationConfig.IsOrderExecutionNotificationEnabled)
        {
            return;
        }

        if (IsAlgoWebSocketClosingFillDeal(e.ClosingFillClientOrderId))
        {
            return;
        }

        if (!TrySlideWindowAllow(ref _nextAllowedOrderExecution, 50))
        {
            return;
        }

        var deal = e.Deal;
        var sound = NotificationConfig.OrderExecutionSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.OrderExecuted, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrEmpty(NotificationConfig.OrderExecutionCustomVoiceText)
                ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"]
                : NotificationConfig.OrderExecutionCustomVoiceText, deal.Symbol.BaseAsset, deal.Symbol.Exchange,
            price: deal.OpenPrice);

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Market orders are silent here, and so are limits that crossed the book when placed (see
    /// IsOverlapScenario). The remaining placements share a 50 ms throttle.
    /// </summary>
    private void ProcessOrderPlacementNotification(OrderPlacementNotificationMessage e)
    {
        if (!NotificationConfig.IsOrderPlacementNotificationEnabled)
        {
            return;
        }

        var order = e.Order;
        if (order.Type == OrderType.Market)
        {
            return;
        }

        if (IsOverlapScenario(order, e.BestAskSnapshot, e.BestBidSnapshot, e.OrderBookReadySnapshot))
        {
            return;
        }

        if (!TrySlideWindowAllow(ref _nextAllowedOrderPlacement, 50))
        {
            return;
        }

        var sound = NotificationConfig.OrderPlacementSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.PlaceOrder, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrEmpty(NotificationConfig.OrderPlacementCustomVoiceText)
                ? ProgramCore.Localizer["OrderPlacementDefaultVoiceNotification"]
                : NotificationConfig.OrderPlacementCustomVoiceText, order.Symbol.BaseAsset, order.Symbol.Exchange,
            price: order.Symbol.GetRealPrice(order.Price.GetValueOrDefault()));

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Gated by the order-removal settings and throttled apart from placement and execution; an
    /// order without a price is spoken at GetRealPrice(0).
    /// </summary>
    private void ProcessCancelOrderNotification(CancelOrderNotificationMessage e)
    {
        if (!NotificationConfig.IsOrderRemovalNotificationEnabled)
        {
            return;
        }

        var order = e.Order;
        if (!TrySlideWindowAllow(ref _nextAllowedCancelOrder, 50))
        {
            return;
        }

        var sound = NotificationConfig.OrderRemovalSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.CancelOrder, sound);
            return;
        }

        var text = PrepareStringForVoice(
            string.IsNullOrEmpty(NotificationConfig.OrderRemovalCustomVoiceText)
                ? ProgramCore.Localizer["OrderRemovalDefaultVoiceNotification"]
                : NotificationConfig.OrderRemovalCustomVoiceText, order.Symbol.BaseAsset, order.Symbol.Exchange,
            price: order.Symbol.GetRealPrice(order.Price.GetValueOrDefault()));

        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, text);
    }

    /// <summary>
    /// Publishes the listing to the table, adding a toast when all listings are followed or the
    /// symbol's hash is in ListingInstrumentIds. The publish happens before the throttle, so only
    /// the sound is rate-limited.
    /// </summary>
    private void ProcessListingNotification(ListingNotificationMessage e)
    {
        if (!NotificationConfig.IsListingNotificationEnabled)
        {
            return;
        }

        var symbol = e.Symbol;
        var offset = e.Offset;
        var notificationType = NotificationType.Table;

        if (ProgramCore.ConfigManager.Tables.IsNotifyAllListings ||
            ProgramCore.ConfigManager.Tables.ListingInstrumentIds.Contains(symbol.GetHashCode()))
        {
            notificationType |= NotificationType.Toast;
        }

        // The offset chooses the message variant. Any other offset falls back to SymbolListing and
        // is later spoken as 0 minutes.
        var appNotification = offset switch
        {
            ListingNotificationOffset.Minutes15 => AppNotification.SymbolListing15,
            ListingNotificationOffset.Minutes5 => AppNotification.SymbolListing5,
            ListingNotificationOffset.Minutes60 => AppNotification.SymbolListing60,
            _ => AppNotification.SymbolListing
        };

        var notificationSettings = new NotificationSettings(notificationType)
            .WithExchange(symbol.Exchange)
            .WithSymbol(symbol)
            .WithExpiration(NotificationExpiration);

        ProgramCore.Notifier.Publish(appNotification, notificationSettings, symbol.Title);

        if (!TrySlideWindowAllow(ref _nextAllowedListing, 50))
        {
            return;
        }

        var sound = NotificationConfig.ListingSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.Listing, sound);
            return;
        }

        var msg = string.IsNullOrEmpty(NotificationConfig.ListingCustomVoiceText)
            ? ProgramCore.Localizer["ListingDefaultVoiceNotification"]
            : NotificationConfig.ListingCustomVoiceText;

        var minutes = offset switch
        {
            ListingNotificationOffset.Minutes15 => 15,
            ListingNotificationOffset.Minutes5 => 5,
            ListingNotificationOffset.Minutes60 => 60,
            _ => 0
        };
        // The text is formatted with the minute count as {0} before the # tokens are replaced; for
        // example, Minutes15 fills 15.
        var voiceMessage = string.Format(CultureInfo.InvariantCulture, msg, minutes);
        var voiceCompatible =
            PrepareStringForVoice(voiceMessage, symbol.BaseAsset, symbol.Exchange);
        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, voiceCompatible);
    }

    /// <summary>
    /// Clock-driven: the message only triggers a check. For each enabled time frame, the open time
    /// from NextPeriodInMs defines a window starting timeout seconds before it and ending at it,
    /// both ends inclusive. Among frames whose window holds now, the longest wins, and one
    /// announcement is made per winning open time. Example: timeout 10 s, and Hour and FiveMinutes
    /// both give open time T, now being T − 5,000. Both match, Hour wins (3,600,000 &gt; 300,000),
    /// and later batches before T stop at the open-time check.
    /// </summary>
    private void ProcessNewKlineNotification()
    {
        if (ProgramCore.IsInitiallizing || !NotificationConfig.IsNewChartKlineNotificationEnabled)
        {
            return;
        }

        var nowMs = TradingCore.GetFastUnixTimeMs();
        var windowSec = NotificationConfig.NewChartKlineNotificationTimeout;
        // Converts seconds to milliseconds as a long; for example, 10 gives 10,000.
        var windowMs = windowSec * 1000L;

        (NotificationTimeFrame TimeFrame, long DurationMs, string LocalizedTag, long CurrentOpenTime)? winner = null;

        foreach (var candidate in NewKlineTimeFrameThresholds)
        {
            var tfKey = candidate.Tf;
            var durationMs = candidate.DurationMs;
            var localizedTag = candidate.LocalizedTag;

            if (!NotificationConfig.NewChartKlineNotificationTimeFrames.Contains(tfKey))
            {
                continue;
            }

            var currentOpenTime = TimeFrameUtility.NextPeriodInMs(nowMs, durationMs);
            var alertStart = currentOpenTime - windowMs;
            if (nowMs < alertStart || nowMs > currentOpenTime)
            {
                continue;
            }

            if (winner is null || durationMs > winner.Value.DurationMs)
            {
                winner = (tfKey, durationMs, localizedTag, currentOpenTime);
            }
        }

        if (winner is null)
        {
            return;
        }

        var (timeFrame, winnerDurationMs, winnerTag, winnerOpenTime) = winner.Value;

        if (_lastKlineNotificationOpenTime == winnerOpenTime)
        {
            return;
        }

        // Stamped before the sound is chosen, so an empty sound selection still consumes this open
        // time.
        _lastKlineNotificationOpenTime = winnerOpenTime;
        _lastKlineOpenTime[timeFrame] = winnerOpenTime;

        var sound = NotificationConfig.NewChartKlineSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            // An empty selection plays nothing; otherwise the sound is given the timeout as its
            // expiration.
            if (string.IsNullOrEmpty(sound))
            {
                return;
            }

            var expiration = TimeSpan.FromSeconds(NotificationConfig.NewChartKlineNotificationTimeout);
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.NewChartKline, sound, expiration);
            return;
        }

        // Hour-and-longer phrases are used as they are. Minute phrases get the minute count as
        // {0}, for example 900,000 / 60,000 = 15. This text does not go through
        // PrepareStringForVoice, so # tokens stay unreplaced.
        bool isHourOrMore = timeFrame is NotificationTimeFrame.Hour or NotificationTimeFrame.FourHours
            or NotificationTimeFrame.Day;

        var msg = isHourOrMore
            ? ProgramCore.Localizer[winnerTag]
            : string.Format(ProgramCore.Localizer[winnerTag], winnerDurationMs / 60000);
        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, msg);
    }

    /// <summary>
    /// After CanHandleLargePrint (non-peek, so it stamps the symbol window), the flow is: optional
    /// toast, tab alert on the UI thread, price level alert at MaxPrice, then a sound or voice line
    /// limited by a 5-second window across all symbols. The toast, tab alert and level alert are
    /// limited only by the per-symbol window.
    /// </summary>
    private void ProcessLargePrintNotification(LargePrintNotificationMessage e)
    {
        var symbol = e.Symbol;
        var dom = e.Dom;

        if (!CanHandleLargePrint(symbol, dom, e.MinPrice, e.MaxPrice, e.Quantity, e.QuantityInUSD, false))
        {
            return;
        }

        var cfg = dom.UserSettings.NotificationConfig;

        if (cfg.LargePrintShowNotification)
        {
            // USD mode shows the money amount rounded to a whole number with banker's rounding
            // (2.5 to 2, 3.5 to 4). Lot mode shows the quantity in the symbol's step-size format.
            var volumeRaw = cfg.LargePrintSelectedRangeMode == NotificationVolumeType.USD
                ? Math.Round(symbol.GetRealMoney(e.QuantityInUSD), MidpointRounding.ToEven)
                    .ToString(NumericUtility.InvariantCultureInfo)
                : symbol.GetRealQuantity(e.Quantity)
                    .ToString(symbol.StepSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
            var typeKey = cfg.LargePrintSelectedRangeMode == NotificationVolumeType.USD
                ? "NotificationVolumeType_Usd"
                : "NotificationVolumeUnit_Lots";
            var volumeType = ProgramCore.Localizer[typeKey];

            var summary = string.Format(ProgramCore.Localizer["LargePrintNotification"],
                symbol.Title, volumeRaw, volumeType);
            var notificationSettings = new NotificationSettings(NotificationType.Both)
                .WithExpiration(NotificationExpiration).WithSymbol(symbol).WithExchange(symbol.Exchange);
            ProgramCore.Notifier.Publish(AppNotificationGroupType.Trading,
                Avalonia.Controls.Notifications.NotificationType.Information, summary,
                notificationSettings, ProgramCore.Localizer["LargePrintLocalNotificationCaption"]);
        }

        // Avalonia view state is changed on the UI thread, so the call is posted rather than made
        // from this loop.
        Dispatcher.UIThread.Post(dom.SetVolumePrintNotificationTabAlert);

        // Unrounded amount in the selected unit, used for the price level alert.
        var rawVolume = cfg.LargePrintSelectedRangeMode == NotificationVolumeType.USD
            ? symbol.GetRealMoney(e.QuantityInUSD)
            : symbol.GetRealQuantity(e.Quantity);
        PublishPriceLevelAlertGuarded(symbol, e.MaxPrice, "LargePrintLocalNotificationCaption",
            rawVolume, cfg.LargePrintSelectedRangeMode);

        // Default 5,000 ms gap shared by every symbol, on top of the per-symbol window.
        if (!TrySlideWindowAllow(ref _nextAllowedLargePrint))
        {
            return;
        }

        var sound = cfg.LargePrintSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.LargePrint, sound);
            return;
        }

        var msg = string.IsNullOrEmpty(cfg.LargePrintCustomVoiceText)
            ? ProgramCore.Localizer["LargePrintDefaultVoiceNotification"]
            : cfg.LargePrintCustomVoiceText;

        // The voice line gets both amounts: #Volume is the quantity and #Price is the rounded
        // money amount.
        var defVoice = PrepareStringForVoice(msg, symbol.BaseAsset, symbol.Exchange,
            symbol.GetRealQuantity(e.Quantity), Math.Round(symbol.GetRealMoney(e.QuantityInUSD), MidpointRounding.ToEven));
        // The voice comes from the global settings, while the sound and texts come from the DOM's
        // own config.
        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, defVoice);
    }

    /// <summary>
    /// Same flow as large prints with the large-volume settings, but without a separate sound
    /// throttle. Pacing comes from the 5-second global gap and the per-level toggle in
    /// IsInputVolumeInRange, and the price level alert is placed at the message's price.
    /// </summary>
    private void ProcessBigVolumeNotification(BigVolumeNotificationMessage e)
    {
        var symbol = e.Symbol;
        var dom = e.Dom;
        var totalVolume = e.Volume;
        var totalVolumeInUsd = e.VolumeInMoney;
        var price = e.Price;

        if (!CanHandleBigVolume(symbol, dom, totalVolume, totalVolumeInUsd, price, false))
        {
            return;
        }

        var cfg = dom.UserSettings.NotificationConfig;
        if (cfg.LargeVolumeShowNotification)
        {
            var volumeRaw = cfg.LargeVolumeSelectedRangeMode == NotificationVolumeType.USD
                ? Math.Round(symbol.GetRealMoney(totalVolumeInUsd), MidpointRounding.ToEven)
                    .ToString(NumericUtility.InvariantCultureInfo)
                : symbol.GetRealQuantity(totalVolume)
                    .ToString(symbol.StepSizeFormatSeparated, NumericUtility.InvariantCultureInfo);
            var typeKey = cfg.LargeVolumeSelectedRangeMode == NotificationVolumeType.USD
                ? "NotificationVolumeType_Usd"
                : "NotificationVolumeUnit_Lots";
            var volumeType = ProgramCore.Localizer[typeKey];
            var priceRaw = symbol.GetRealPrice(price)
                .ToString(symbol.TickSizeFormatSeparated, NumericUtility.InvariantCultureInfo);

            var summary = string.Format(ProgramCore.Localizer["LargeVolumeNotification"], symbol.Title, volumeRaw,
                volumeType,
                priceRaw);
            var notificationSettings = new NotificationSettings(NotificationType.Both)
                .WithExpiration(NotificationExpiration).WithSymbol(symbol).WithExchange(symbol.Exchange);
            ProgramCore.Notifier.Publish(AppNotificationGroupType.Trading,
                Avalonia.Controls.Notifications.NotificationType.Information, summary,
                notificationSettings, ProgramCore.Localizer["LargeVolumesLocalNotificationCaption"]);
        }

        Dispatcher.UIThread.Post(dom.SetVolumePrintNotificationTabAlert);

        var rawMaxVolume = cfg.LargeVolumeSelectedRangeMode == NotificationVolumeType.USD
            ? symbol.GetRealMoney(totalVolumeInUsd)
            : symbol.GetRealQuantity(totalVolume);
        PublishPriceLevelAlertGuarded(symbol, price, "LargeVolumesLocalNotificationCaption",
            rawMaxVolume, cfg.LargeVolumeSelectedRangeMode);

        var sound = cfg.LargeVolumeSelectedSound;

        if (!string.Equals(sound, CustomVoiceTag, StringComparison.Ordinal))
        {
            ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.BigVolume, sound);
            return;
        }

        var msg = string.IsNullOrEmpty(cfg.LargeVolumeCustomVoiceText)
            ? ProgramCore.Localizer["LargeVolumeDefaultVoiceNotification"]
            : cfg.LargeVolumeCustomVoiceText;

        var defVoice = PrepareStringForVoice(msg, symbol.BaseAsset, symbol.Exchange,
            symbol.GetRealQuantity(totalVolume), Math.Round(symbol.GetRealMoney(totalVolumeInUsd), MidpointRounding.ToEven));
        ProgramCore.VoiceProvider.PlayAsync(NotificationConfig.SelectedVoice, defVoice);
    }

    /// <summary>
    /// Takes a new generation, then on the thread pool stops any voice or sound. The preview plays
    /// only if no newer preview or stop has taken a generation in the meantime.
    /// </summary>
    private void StartPreviewSoundMessage(PreviewSoundNotificationMessage e)
    {
        var gen = Interlocked.Increment(ref _lastVoiceGen);
        _ = Task.Run(() =>
        {
            try
            {
                ProgramCore.VoiceProvider.StopPlaying();
                ProgramCore.SoundsProvider.Stop();

                if (Volatile.Read(ref _lastVoiceGen) != gen)
                {
                    return;
                }

                ProgramCore.SoundsProvider.PlayAsync(SoundSourceType.Preview, e.SoundName);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BusException, ex);
            }
        });
    }

    /// <summary>
    /// Works like the sound preview, but fills the text with sample values: ticker XRP, volume 10,
    /// price 15, and the message's exchange or the default enum value. The finished callback is
    /// handed to the voice provider when playing, and is invoked directly when the preview is
    /// superseded or fails.
    /// </summary>
    private void StartPreviewVoiceMessage(PreviewVoiceNotificationMessage e)
    {
        var gen = Interlocked.Increment(ref _lastVoiceGen);
        var onVoiceOver = e.FinishedCallback;
        _ = Task.Run(() =>
        {
            try
            {
                ProgramCore.VoiceProvider.StopPlaying();
                ProgramCore.SoundsProvider.Stop();

                if (Volatile.Read(ref _lastVoiceGen) != gen)
                {
                    onVoiceOver?.Invoke();
                    return;
                }

                var parts = PrepareStringForVoice(e.VoiceText, "XRP", e.ExchangeType.GetValueOrDefault(),
                    amount: 10, price: 15);

                // The listing and new-kline handlers format their text with a minute count, so
                // previews of those fields fill {0} with 5 or 15; other fields are left as they
                // are.
                parts = e.ActiveField switch
                {
                    nameof(NotificationConfig.ListingSelectedSound) => string.Format(parts, 5),
                    nameof(NotificationConfig.NewChartKlineSelectedSound) => string.Format(parts, 15),
                    _ => parts
                };

                // A non-blank override lets the preview use a voice other than the saved one.
                var voice = string.IsNullOrWhiteSpace(e.SelectedVoiceOverride)
                    ? NotificationConfig.SelectedVoice
                    : e.SelectedVoiceOverride;
                ProgramCore.VoiceProvider.PlayAsync(voice, parts, onVoiceOver);
            }
            catch (Exception ex)
            {
                onVoiceOver?.Invoke();
                ProgramCore.LogManager.Logging(AppNotification.BusException, ex);
            }
        });
    }

    /// <summary>
    /// Bumps the generation so any queued preview task skips playback, then stops both providers on
    /// the thread pool.
    /// </summary>
    private void StopPreviewVoiceMessage()
    {
        Interlocked.Increment(ref _lastVoiceGen);
        _ = Task.Run(() =>
        {
            try
            {
                ProgramCore.VoiceProvider.StopPlaying();
                ProgramCore.SoundsProvider.Stop();
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BusException, ex);
            }
        });
    }

    /// <summary>
    /// Big-volume gate, in order: a global 5-second gap since the last recorded fire, the band and
    /// range test, then a per-level toggle keyed by symbol hash and raw price. Out of range clears
    /// the level's record unless peeking. In range and already recorded clears the record and
    /// refuses, even when peeking. In range and new records the level and the time. Example: three
    /// non-peek in-range checks of one level, at least 5 s apart, give true, false, true.
    /// </summary>
    private bool IsInputVolumeInRange(Symbol symbol, long price, long volume, long volumeInMoney, bool peek,
        long bestBidSnapshot, long bestAskSnapshot, DOMNotificationConfig config)
    {
        var nowMs = TradingCore.GetFastUnixTimeMs();

        // Global gap between big-volume notifications >= 5_000ms
        if (_lastVoiceFireMs != 0 && nowMs - _lastVoiceFireMs < 5_000)
        {
            return false;
        }

        var key = (symbol.GetHashCode(), price);
        var alreadyFired = _sentPrices.TryGetValue(key, out _);

        var isInRange = CheckInRangeVolume(config, symbol, price, volume, volumeInMoney,
            bestBidSnapshot, bestAskSnapshot);

        if (!isInRange)
        {
            if (!peek)
            {
                _sentPrices.TryRemove(key, out _);
            }

            return false;
        }

        if (alreadyFired)
        {
            // Price level already notified: suppress and drop the record
            _sentPrices.TryRemove(key, out _);
            return false;
        }

        if (peek)
        {
            return true;
        }

        _sentPrices[key] = true;
        _lastVoiceFireMs = nowMs;
        return true;
    }

    /// <summary>
    /// The optional proximity band is checked first. With a positive percentage, the price must lie
    /// between bestBid·(1 − pct/100) and bestAsk·(1 + pct/100), all three converted with
    /// GetLongPrice. Example: converted bid 100, ask 101 and pct 2 give a band of 98 to 103.02, so
    /// 97 is refused and 103 passes. Then the volume in the selected unit is compared with each
    /// positive bound; a zero bound is ignored.
    /// </summary>
    private static bool CheckInRangeVolume(DOMNotificationConfig config, Symbol symbol, long price, long volume,
        long volumeInMoney, long bestBidSnapshot, long bestAskSnapshot)
    {
        // Market-proximity band: if a non-zero percentage is set, refuse the level when its price
        // doesn't fall within (1 ± pct/100) of the best price snapshot.
        if (config.LargeVolumeOffsetPct > 0)
        {
            var bestBidLong = symbol.GetLongPrice(bestBidSnapshot);
            var bestAskLong = symbol.GetLongPrice(bestAskSnapshot);

            var offsetBid = bestBidLong * (config.LargeVolumeOffsetPct / 100m);
            var offsetAsk = bestAskLong * (config.LargeVolumeOffsetPct / 100m);

            var minBid = bestBidLong - offsetBid;
            var maxAsk = bestAskLong + offsetAsk;

            var priceLong = symbol.GetLongPrice(price);
            if (priceLong < minBid || priceLong > maxAsk)
            {
                return false;
            }
        }

        long minVolume = 0, maxVolume = 0, volumeRaw = 0;

        switch (config.LargeVolumeSelectedRangeMode)
        {
            case NotificationVolumeType.Lot:
            {
                if (config.LargeVolumeMinValue > 0m)
                {
                    minVolume = symbol.GetLongQuantity(config.LargeVolumeMinValue);
                }

                if (config.LargeVolumeMaxValue > 0m)
                {
                    maxVolume = symbol.GetLongQuantity(config.LargeVolumeMaxValue);
                }

                volumeRaw = volume;
                break;
            }
            case NotificationVolumeType.USD:
            {
                if (config.LargeVolumeMinValue > 0m)
                {
                    minVolume = symbol.GetLongMoney(config.LargeVolumeMinValue);
                }

                if (config.LargeVolumeMaxValue > 0m)
                {
                    maxVolume = symbol.GetLongMoney(config.LargeVolumeMaxValue);
                }

                volumeRaw = volumeInMoney;
                break;
            }
        }

        // Bounds are inclusive: a volume equal to the min or the max passes.
        if ((config.LargeVolumeMinValue > 0m && minVolume > volumeRaw) ||
            (config.LargeVolumeMaxValue > 0m && maxVolume < volumeRaw))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Applies the same bound rules to large prints. Each positive bound is converted to the
    /// symbol's long units for the selected mode and checked inclusively; zero means unbounded.
    /// Example: in lot mode with min 5 and max 0, any quantity at or above GetLongQuantity(5)
    /// passes.
    /// </summary>
    private static bool IsInputValueInRange(DOMNotificationConfig config, Symbol symbol, long quantity,
        long quantityInUsd)
    {
        var minAmountLong = 0L;
        var maxAmountLong = 0L;
        var amountLong = 0L;

        switch (config.LargePrintSelectedRangeMode)
        {
            case NotificationVolumeType.Lot:
            {
                if (config.LargePrintMinValue > 0m)
                {
                    minAmountLong = symbol.GetLongQuantity(config.LargePrintMinValue);
                }

                if (config.LargePrintMaxValue > 0m)
                {
                    maxAmountLong = symbol.GetLongQuantity(config.LargePrintMaxValue);
                }

                amountLong = quantity;
                break;
            }
            case NotificationVolumeType.USD:
            {
                if (config.LargePrintMinValue > 0m)
                {
                    minAmountLong = symbol.GetLongMoney(config.LargePrintMinValue);
                }

                if (config.LargePrintMaxValue > 0m)
                {
                    maxAmountLong = symbol.GetLongMoney(config.LargePrintMaxValue);
                }

                amountLong = quantityInUsd;
                break;
            }
        }

        return (!(config.LargePrintMinValue > 0m) || !(minAmountLong > amountLong)) &&
               (!(config.LargePrintMaxValue > 0m) || !(maxAmountLong < amountLong));
    }

    /// <summary>
    /// True when SL/TP notifications are enabled and a fill's closing client order id belongs to a
    /// stop-loss or take-profit. It first looks the id up as an order and applies the SL/TP test,
    /// then asks the strategic order handler. An empty id or disabled SL/TP notifications give
    /// false, so the fill is announced as a normal execution.
    /// </summary>
    private bool IsAlgoWebSocketClosingFillDeal(string? closingFillClientOrderId)
    {
        if (string.IsNullOrEmpty(closingFillClientOrderId) || !NotificationConfig.IsSLTPExecutionNotificationEnabled)
        {
            return false;
        }

        var algoOrder = TradingCore.TradingSystem.GetOrderByID(closingFillClientOrderId);
        if (algoOrder != null && NotificationProvider.IsSLTPOrderExecution(algoOrder))
        {
            return true;
        }

        return TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(closingFillClientOrderId, true)
               || TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(closingFillClientOrderId, true);
    }
}

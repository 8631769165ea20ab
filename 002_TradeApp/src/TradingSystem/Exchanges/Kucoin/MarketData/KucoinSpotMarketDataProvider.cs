/*
 * Serves spot-market data for the exchange. Over REST it fetches the symbol list, recent trades,
 * order book snapshots, server time, the public socket token and candles; over the socket it
 * decodes pushed messages into order book updates, ticks, tickers and listing status changes. Each
 * REST method returns early when the REST service is missing or disposed, sets its own timeout,
 * and on failure logs the error or passes it to ProcessException instead of throwing. A successful
 * trades, order book or candle request clears IsBanned, and RequestOrderBookSnapshot checks that
 * flag before fetching. Socket messages are routed by a subject read from the raw bytes, then
 * resolved to a symbol through the exchange's symbol storage for the spot type.
 */
using System.Net.Http;
using System.Text;
using Google.Protobuf;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.Kucoin;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;

/// <summary>
/// Spot variant of the per-type provider; it supplies the spot URL, the symbol type and the spot
/// endpoints and message shapes.
/// </summary>
internal sealed class KucoinSpotMarketDataProvider : KucoinBaseMarketDataProviderByType
{
    public KucoinSpotMarketDataProvider(
        MarketDataProviderType type,
        IExchange exchange,
        HttpMessageHandler? handler = null
    )
        : base(type, exchange, handler) { }

    /// <summary>
    /// Used for symbol storage lookups, log arguments and ProcessException calls throughout this
    /// class.
    /// </summary>
    protected override SymbolType SymbolType => SymbolType.Spot;

    protected override string DefaultBaseRESTUrl => KucoinConsts.DefaultSpotUrl;

    /// <summary>
    /// Returns 1500 for every interval; the interval argument is not consulted.
    /// </summary>
    public override int KlinesCountLimit(KlineIntervalType interval) => 1500;

    public override async Task<List<Symbol>?> GetSymbolsInfoAsync(
        CancellationTokenSource? cancellationTokenSource = null
    )
    {
        // A null RestService is treated like a disposed one through the ?? true fallback, and both
        // give an empty list, while a failed request further down gives null.
        if (RestService?.IsDisposed ?? true)
        {
            return [];
        }

        try
        {
            // When a caller source is given, the linked source cancels if the caller cancels, and
            // the 120-second limit still applies on top of it.
            using var cts =
                cancellationTokenSource == null
                    ? new CancellationTokenSource()
                    : CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationTokenSource.Token
                    );
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            var result = await RestService
                .SendPublicAsync<KucoinRestResponse<KucoinSymbol[]>>(
                    "/api/v2/symbols",
                    HttpMethod.Get,
                    cts.Token
                )
                .ConfigureAwait(false);

            var list = new List<Symbol>();
            if (result?.Data != null)
            {
                foreach (var info in result.Data)
                {
                    // The mapper can return null for entries it cannot map, and those are skipped;
                    // each kept symbol is added and then initialized with this provider.
                    var symbol = KucoinSymbolMapper.ToSymbol(info, Exchange);
                    if (symbol != null)
                    {
                        list.Add(symbol);
                        symbol.Initialize(this);
                    }
                }
            }
            return list;
        }
        catch (DefaultRestException ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeGetSymbolsFailed,
                new object[] { Type, SymbolType, "MarketData" },
                ex
            );
            // REST errors here are both logged and passed to ProcessException, using the overload
            // without the out argument.
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeGetSymbolsFailed,
                new object[] { Type, SymbolType, "MarketData" },
                ex
            );
        }

        // Reached only after a caught exception, so null signals failure, as distinct from an
        // empty list.
        return null;
    }

    public override async Task<Tick[]> RequestTicks(
        Symbol symbol,
        CancellationToken? cancellationToken
    )
    {
        if (RestService?.IsDisposed ?? true)
        {
            return [];
        }

        try
        {
            // Holds a single "symbol" entry with case-insensitive keys.
            var parameters = new Dictionary<string, object>(1, StringComparer.OrdinalIgnoreCase)
            {
                ["symbol"] = symbol.Name,
            };
            var token = cancellationToken ?? CancellationToken.None;
            // The request is cancelled by whichever fires first: the caller's token or the
            // 15-second timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, cts.Token);
            var response = await RestService
                .SendPublicAsync<KucoinRestResponse<KucoinSpotTrade[]>>(
                    "/api/v1/market/histories",
                    HttpMethod.Get,
                    linkedCts.Token,
                    parameters
                )
                .ConfigureAwait(false);

            // Reaching this line means the request returned, so the ban flag is cleared.
            IsBanned = false;

            if (response.Data == null)
            {
                return [];
            }

            // Ticks keep the order in which the response lists them.
            var result = new Tick[response.Data.Length];
            for (var i = 0; i < response.Data.Length; i++)
            {
                result[i] = KucoinTradeMapper.ToTick(response.Data[i], symbol);
            }

            return result;
        }
        catch (DefaultRestException ex)
        {
            // REST errors are handed to ProcessException and fall through to the empty result, so
            // callers get the same value for "failed" and "no trades".
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadTicksFailed,
                new object[] { Type, "MarketData", symbol.Type },
                ex
            );
        }
        return [];
    }

    public override async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // While banned, no request is made and the snapshot counts as not applied.
        if (IsBanned)
            return false;

        var orderBook = (KucoinOrderBook)symbol.OrderBook;
        // The generation is read before the await, so any live update that arrives while the
        // snapshot is in flight changes it and the stale snapshot is rejected.
        var currentGen = orderBook.Generation;

        var response = await GetOrderBookSnapshotAsync(symbol).ConfigureAwait(false);
        if (response != null)
        {
            var updates = KucoinOrderBookMapper.ToOrderBookUpdate(response, symbol);
            // Marks the mapped data as a full snapshot rather than an incremental update before it
            // is applied.
            updates.IsSnapshot = true;

            // Пытаемся применить снапшот. Если во время ожидания пришел реал-тайм апдейт (generation изменился) - отменяем.
            if (!symbol.TryForceOrderBookUpdate(updates, currentGen))
            {
                return false; // Снапшот устарел, нужно повторить
            }
            return true;
        }
        // False covers both a failed fetch and a rejected stale snapshot.
        return false;
    }

    /// <summary>
    /// Fetches the level2_100 order book for one symbol; returns null when the service is
    /// unavailable or the request fails.
    /// </summary>
    private async Task<KucoinSpotOrderBookResponse?> GetOrderBookSnapshotAsync(Symbol symbol)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["symbol"] = symbol.Name,
            };
            // Unlike the ticks and candles requests, no caller token is linked here; only the
            // 15-second timeout can cancel it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await RestService
                .SendPublicAsync<KucoinRestResponse<KucoinSpotOrderBookResponse>>(
                    "/api/v1/market/orderbook/level2_100",
                    HttpMethod.Get,
                    cts.Token,
                    parameters
                )
                .ConfigureAwait(false);
            IsBanned = false;
            return response?.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadOrderBookFailed,
                new object[] { Type, SymbolType, "MarketData" },
                ex
            );
        }
        return null;
    }

    protected override async Task<long?> GetServerTimeAsync()
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // t0 and t3 bracket the request, and the server is assumed to stamp its time halfway
            // through the round trip.
            var t0 = TradingCore.GetFastUnixTimeMs();

            var response = await RestService
                .SendPublicAsync<KucoinRestResponse<long>>(
                    "/api/v1/timestamp",
                    HttpMethod.Get,
                    cts.Token
                )
                .ConfigureAwait(false);

            var t3 = TradingCore.GetFastUnixTimeMs();

            var rtt = t3 - t0;
            // A negative round trip means the local clock moved backward during the call, so the
            // server time is returned without taking a sample.
            if (rtt < 0)
                return response.Data; // Защита от перевода дат времени

            // For example, t0 = 1000, t3 = 1200 and server time 1150 give rtt = 200 and offset =
            // 1150 - (1000 + 100) = 50.
            var offset = response.Data - (t0 + rtt / 2);

            // Добавляем измерение только, если запрос отработал достаточно быстро (например, до 500мс)
            // чтобы оффсет был предельно точным
            if (rtt <= 500)
            {
                TimeSyncer.AddSample(rtt, offset);
            }

            // The server time is returned whether or not the sample was accepted.
            return response.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeServerTimeFailed,
                new object[] { Exchange.Type, SymbolType, "Market" },
                ex
            );
        }
        return null;
    }

    protected override async Task<KucoinToken?> GetPublicTokenAsync()
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            // Sends a POST with no body parameters and returns the token payload as-is; errors
            // give null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await RestService
                .SendPublicAsync<KucoinRestResponse<KucoinToken>>(
                    "/api/v1/bullet-public",
                    HttpMethod.Post,
                    cts.Token
                )
                .ConfigureAwait(false);
            return response.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeServerTimeFailed,
                new object[] { Exchange.Type, SymbolType, "Market" },
                ex
            );
        }
        return null;
    }

    protected override void ProcessAggregateMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            // The subject is pulled from the raw bytes so the message type can be chosen before a
            // full deserialization; when no subject is found, the message is dropped.
            var subjectValue = KucoinMarketDataProviderHelper.ExtractSubjectValue(data);
            if (subjectValue.Length == 0)
                return;

            // Order book and trade subjects are matched by suffix, and the symbol snapshot subject
            // by prefix; the checks run in this order and the first match wins.
            if (subjectValue.EndsWith(KucoinConsts.SpotOrderBookSubjectBytes))
            {
                var msg = JsonSerializer.Generic.Utf8.Deserialize<
                    KucoinSocketMessage<KucoinSpotOrderBookMessage>
                >(data);
                if (msg == null)
                {
                    TradeApp.Core.ProgramCore.LogManager.Logging(
                        AppNotification.BadSocketMessage,
                        new[] { "KucoinSpotOrderbookMessage", Encoding.UTF8.GetString(data) },
                        null
                    );
                    return;
                }
                if (msg.Data == null)
                    return;

                // The symbol name is the part of the topic after its last colon, so "a:b:XYZ"
                // gives "XYZ"; with no colon, LastIndexOf returns -1 and the whole topic is used.
                var subjectStr = msg.Topic.Substring(msg.Topic.LastIndexOf(':') + 1);
                var symbol = Exchange.SymbolStorage[subjectStr, SymbolType];
                if (symbol is null)
                    return;

                var updates = KucoinOrderBookMapper.ToOrderBookUpdate(msg.Data, symbol);

                if (updates is null)
                    return;

                // Отправка в орербук
                symbol.OnOrderBookUpdate(updates);

                if (TradeApp.Core.ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
                {
                    var localOffsetMs = TimeSyncer.OffsetMs;
                    var exchangeTimeMs = msg.Data.Timestamp;
                    // The local receive time is shifted onto the server clock and compared with
                    // the exchange stamp; for example, receivedAtMs 10000, offset 50 and timestamp
                    // 10020 give 30 ms. Non-positive results are discarded.
                    var latency = (receivedAtMs + localOffsetMs) - exchangeTimeMs;

                    if (latency > 0)
                    {
                        PingHandler.AddMarketSample(symbol, latency);

                        // Once warmed up, the UI gets a market ping at most once every 300 ms of
                        // receive time for each symbol.
                        if (symbol.IsPingWarmedUp)
                        {
                            if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                            {
                                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                                symbol.LastPingUIUpdate = receivedAtMs;
                            }
                        }
                        else
                        {
                            // During warm-up, the first qualifying sample (LastPingUIUpdate still
                            // 0) stamps the time, and the first sample at least 5000 ms later
                            // marks the symbol as warmed up; for example, a stamp at 100000 flips
                            // at 105000 or later.
                            if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                            {
                                if (symbol.LastPingUIUpdate == 0)
                                {
                                    symbol.LastPingUIUpdate = receivedAtMs;
                                }
                                else
                                {
                                    symbol.IsPingWarmedUp = true;
                                }
                            }
                        }
                    }
                }
            }
            else if (subjectValue.EndsWith(KucoinConsts.SpotTradeSubjectBytes))
            {
                var msg = JsonSerializer.Generic.Utf8.Deserialize<
                    KucoinSocketMessage<KucoinSpotTradeMessage>
                >(data);
                if (msg == null)
                {
                    TradeApp.Core.ProgramCore.LogManager.Logging(
                        AppNotification.BadSocketMessage,
                        new[] { "KucoinSpotTradeMessage", Encoding.UTF8.GetString(data) },
                        null
                    );
                    return;
                }
                if (msg.Data == null)
                    return;

                // Trades are resolved by the symbol field in the payload, not the topic, and an
                // unknown symbol is logged, whereas an unknown order book symbol is dropped
                // silently.
                var symbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];
                if (symbol is null)
                {
                    TradeApp.Core.ProgramCore.LogManager.Logging(
                        AppNotification.ExchangeTradeMissingSymbol,
                        new object[] { Exchange.Type, msg.Data },
                        null
                    );
                    return;
                }
                symbol.OnTickUpdate(KucoinTradeMapper.ToTick(msg.Data, symbol));
            }
            else if (subjectValue.StartsWith(KucoinConsts.SpotSymbolSnapshotSubjectBytes))
            {
                var msg = JsonSerializer.Generic.Utf8.Deserialize<
                    KucoinSocketMessage<KucoinSpotSymbolSnapshotMessage>
                >(data);
                if (msg == null)
                {
                    TradeApp.Core.ProgramCore.LogManager.Logging(
                        AppNotification.BadSocketMessage,
                        new[] { "KucoinSpotTickerMessage", Encoding.UTF8.GetString(data) },
                        null
                    );
                    return;
                }
                // The snapshot payload is nested one level deeper, so both levels must be present.
                if (msg.Data?.Data == null)
                    return;

                var symbol = Exchange.SymbolStorage[msg.Data.Data.Symbol, SymbolType];
                if (symbol is null)
                    return;

                // The ticker is forwarded only when the mapper produces a value.
                var result = KucoinTradeMapper.ToTicker(msg.Data, Exchange, SymbolType);
                if (result.HasValue)
                {
                    symbol.OnTickersUpdate(result.Value);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged with the raw message text and does not propagate to the
            // caller.
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                Encoding.UTF8.GetString(data),
                ex
            );
        }
    }

    /// <summary>
    /// Handles a listing notice: it parses the message as a trade, then, if the symbol is known,
    /// drops its listing subscription and stores a copy of it marked as trading.
    /// </summary>
    protected override void ProcessListingMessage(ReadOnlySpan<byte> data)
    {
        try
        {
            var subjectValue = KucoinMarketDataProviderHelper.ExtractSubjectValue(data);
            if (subjectValue.Length == 0)
                return;

            var msg = JsonSerializer.Generic.Utf8.Deserialize<
                KucoinSocketMessage<KucoinSpotTradeMessage>
            >(data);
            if (msg == null)
            {
                TradeApp.Core.ProgramCore.LogManager.Logging(
                    AppNotification.BadSocketMessage,
                    new[] { "KucoinSpotTradeMessage", Encoding.UTF8.GetString(data) },
                    null
                );
                return;
            }
            var symbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];
            if (symbol is not null)
            {
                UnsubscribeListing(symbol);

                // The copy gets the existing symbol's fields through Map, with the status
                // overridden to Trading, and is written back through storage in Modify mode.
                var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(newSymbol);
                newSymbol.Status = TradeStatus.Trading;

                Storage.AddRange([newSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                Encoding.UTF8.GetString(data),
                ex
            );
        }
    }

    protected override async Task<Kline[]?> GetKlineData(
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken = null
    )
    {
        if (RestService?.IsDisposed ?? true)
            return null;
        try
        {
            // Capacity 4 covers symbol, type and the optional startAt and endAt.
            var parameters = new Dictionary<string, object>(4, StringComparer.Ordinal)
            {
                ["symbol"] = symbol.Name,
                ["type"] = KucoinEnumConverters.GetSpotKlineDescription(
                    intervalType
                ),
            };
            // Bounds arrive in milliseconds and are sent in whole seconds, truncating (90999
            // becomes 90); a zero bound is left out of the request.
            if (start != 0)
                parameters["startAt"] = start / 1000;
            if (end != 0)
                parameters["endAt"] = end / 1000;
            var token = cancellationToken ?? CancellationToken.None;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, cts.Token);
            var response = await RestService
                .SendPublicAsync<KucoinRestResponse<KucoinSpotKlineData[]>>(
                    "/api/v1/market/candles",
                    HttpMethod.Get,
                    linkedCts.Token,
                    parameters
                )
                .ConfigureAwait(false);
            IsBanned = false;
            var data = response?.Data;
            // Null, meaning no data field, is kept distinct from an empty array, meaning no
            // candles in range.
            if (data == null)
                return null;
            if (data.Length == 0)
                return Array.Empty<Kline>();

            var result = new Kline[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                result[i] = KucoinKlineMapper.ToKline(data[i], intervalType);
            }
            // Candles are sorted by ascending start time, so the result does not depend on the
            // order of the response.
            Array.Sort(result, static (a, b) => a.StartTime.CompareTo(b.StartTime));
            return result;
        }
        catch (OperationCanceledException) { }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadKlinesFailed,
                new object[] { intervalType, Type, SymbolType, "MarketData" },
                ex
            );
        }

        // Every failure path ends here with null, which matches the result of the disposed-service
        // check.
        return null;
    }
}

/*
 * Reads the exchange's futures market data over REST: the active contract list, trade history,
 * klines, order-book snapshots, server time and the public websocket token. It also routes
 * incoming websocket payloads to the matching symbol by their subject. Each REST call returns
 * early when the REST service is missing or disposed, and runs under a timeout. A successful
 * trade, kline or order-book request clears the shared IsBanned flag, which
 * RequestOrderBookSnapshot checks before requesting. Server-time calls feed round-trip and offset
 * samples into TimeSyncer, and the socket handlers use TimeSyncer.OffsetMs to shift local receive
 * times onto exchange time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Braroro.Enums;
using SpanJson;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;

/// <summary>
/// Futures flavour of the Kucoin market-data provider, where the base class supplies the REST
/// service, the socket plumbing and the shared IsBanned and TimeSyncer state.
/// </summary>
internal sealed class KucoinFuturesMarketDataProvider : KucoinBaseMarketDataProviderByType
{
    public KucoinFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, System.Net.Http.HttpMessageHandler? handler = null) : base(type, exchange, handler)
    {
    }

    protected override SymbolType SymbolType => SymbolType.Future;

    protected override string DefaultBaseRESTUrl => KucoinConsts.DefaultFuturesUrl;

    /// <summary>
    /// The limit is 200 for every interval, so the interval argument does not change it.
    /// </summary>
    public override int KlinesCountLimit(KlineIntervalType interval) => 200;

    /// <summary>
    /// Returns an empty list if there is no usable REST service or the response has no data, and
    /// returns null after an exception, so callers can tell "nothing listed" apart from "request
    /// failed".
    /// </summary>
    public override async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
            return [];

        try
        {
            // Linking to the caller's token lets either the caller or the 120-second timeout
            // cancel the request, and disposing the linked source does not cancel the caller's
            // source.
            using var cts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            cts.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await RestService.SendPublicAsync<KucoinRestResponse<KucoinContract[]>>("/api/v1/contracts/active", HttpMethod.Get, cts.Token).ConfigureAwait(false);

            var symbols = new List<Symbol>();

            if (response?.Data == null)
                return symbols;

            foreach (var contract in response.Data)
            {
                // The mapper can return null for a contract it cannot turn into a Symbol, and such
                // contracts are skipped; each accepted symbol is initialized with this provider as
                // its market-data source.
                var symbol = KucoinSymbolMapper.ToSymbol(contract, Exchange);

                if (symbol != null)
                {
                    symbols.Add(symbol);
                    symbol.Initialize(this);
                }
            }

            return symbols;
        }
        catch (DefaultRestException ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], ex);
            // Typed REST errors are logged and then handed to ProcessException for
            // exchange-specific handling, and the method falls through to the null return.
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], ex);
        }

        return null;
    }

    /// <summary>
    /// A 15-second timeout is combined with the optional caller token, and every failure path ends
    /// in an empty array rather than null.
    /// </summary>
    public override async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (RestService?.IsDisposed ?? true)
            return [];

        try
        {
            var query = new Dictionary<string, object?>(2, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name }
            };

            var token = cancellationToken ?? CancellationToken.None;

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);

            var response = await RestService.SendPublicAsync<KucoinRestResponse<KucoinFuturesTrade[]>>("/api/v1/trade/history", HttpMethod.Get, cts.Token, query).ConfigureAwait(false);

            // Reaching this line means the request did not throw, so any earlier ban state is
            // cleared.
            IsBanned = false;

            if (response.Data == null)
                return [];

            // One tick per trade, in the same order as the response array.
            var ticks = new Tick[response.Data.Length];

            for (var i = 0; i < response.Data.Length; i++)
                ticks[i] = KucoinTradeMapper.ToTick(response.Data[i], symbol);

            return ticks;
        }
        catch (DefaultRestException ex)
        {
            // Unlike the generic catch below, typed REST errors here are only processed and not
            // logged.
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], ex);
        }

        return [];
    }

    /// <summary>
    /// Does nothing while banned, and otherwise returns whether the symbol accepted the snapshot.
    /// </summary>
    public override async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        if (IsBanned)
            return false;

        // The book generation is read before the request is awaited, so the snapshot is applied
        // against the state that existed when it was requested.
        var localGen = ((KucoinOrderBook)symbol.OrderBook).Generation;
        var response = await GetOrderBookSnapshotAsync(symbol).ConfigureAwait(false);

        if (response != null)
        {
            var snap = KucoinOrderBookMapper.ToOrderBookUpdate(response, symbol);
            // Flagging the update as a snapshot keeps it apart from the incremental updates that
            // arrive from the socket.
            snap.IsSnapshot = true;
            return symbol.TryForceOrderBookUpdate(snap, localGen);
        }

        return false;
    }

    protected override async Task<long?> GetServerTimeAsync()
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            // Local timestamps are taken around the request so the round trip can be measured, for
            // example T0 = 1000 and T1 = 1200 give rtt = 200.
            var localT0 = TradingCore.GetFastUnixTimeMs();
            var response = await RestService.SendPublicAsync<KucoinRestResponse<long>>("/api/v1/timestamp", HttpMethod.Get, cts.Token).ConfigureAwait(false);
            var localT1 = TradingCore.GetFastUnixTimeMs();

            var rtt = localT1 - localT0;
            // A negative round trip means the local clock moved backwards during the call, so the
            // server time is returned without recording a sample.
            if (rtt < 0) return response.Data;

            // offset = server - (local + transit_forward) ≈ server - (local + rtt/2) for symmetric RTT.
            var offset = response.Data - (localT0 + rtt / 2);

            // Skip samples polluted by serialization stalls (TLS handshake, GC, ThreadPool).
            if (rtt <= 500)
                TimeSyncer.AddSample(rtt, offset);

            // The raw server time is returned whether or not a sample was recorded.
            return response.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType, "Market"], ex);
        }

        return null;
    }

    /// <summary>
    /// The public token is fetched with a POST and has a 15-second timeout, and any failure yields
    /// null.
    /// </summary>
    protected override async Task<KucoinToken?> GetPublicTokenAsync()
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var response = await RestService.SendPublicAsync<KucoinRestResponse<KucoinToken>>("/api/v1/bullet-public", HttpMethod.Post, cts.Token).ConfigureAwait(false);

            return response.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType, "Market"], ex);
        }

        return null;
    }

    protected override async Task<Kline[]> GetKlineData(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
    {
        // Every early exit and every failure path here returns null, never an empty array.
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            // The generic interval is converted to the exchange's granularity enum, and its
            // integer value is sent as the granularity parameter.
            var klineType = KucoinEnumConverters.ConvertToKlineIntervalType(intervalType);

            var query = new Dictionary<string, object?>(3, StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "granularity", (int)klineType }
            };

            // A zero start or end means that bound is left out of the query, so the exchange picks
            // its own default range.
            if (start != 0)
                query.Add("from", start);

            if (end != 0)
                query.Add("to", end);

            var token = cancellationToken ?? CancellationToken.None;

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);

            var response = await RestService.SendPublicAsync<KucoinRestResponse<KucoinFuturesKlineData[]>>("/api/v1/kline/query", HttpMethod.Get, cts.Token, query).ConfigureAwait(false);
            IsBanned = false;

            if (response.Data == null)
                return null;

            var count = response.Data.Length;
            var result = new Kline[count];

            for (var i = 0; i < count; i++)
                result[i] = KucoinKlineMapper.ToKline(response.Data[i], symbol.ContractValue, intervalType);

            return result;
        }
        catch (OperationCanceledException)
        {
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, [intervalType, Type, SymbolType, "MarketData"], ex);
        }

        return null;
    }

    /// <summary>
    /// Shared REST fetch behind RequestOrderBookSnapshot, which returns the raw snapshot payload or
    /// null on any failure.
    /// </summary>
    private async Task<KucoinFuturesOrderBookResponse?> GetOrderBookSnapshotAsync(Symbol symbol)
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            var query = new Dictionary<string, object?>(1, StringComparer.Ordinal)
            {
                { "symbol", symbol.Name }
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var response = await RestService.SendPublicAsync<KucoinRestResponse<KucoinFuturesOrderBookResponse>>("/api/v1/level2/snapshot", HttpMethod.Get, cts.Token, query).ConfigureAwait(false);

            IsBanned = false;

            return response?.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, [Type, SymbolType, "MarketData"], ex);
        }

        return null;
    }

    /// <summary>
    /// Routes one socket payload by its subject bytes: order-book updates, trades, symbol
    /// snapshots, then funding or mark-price messages. The first matching branch wins, and an empty
    /// subject is ignored. Any exception is caught and logged along with the decoded payload.
    /// </summary>
    protected override void ProcessAggregateMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var subjectValue = KucoinMarketDataProviderHelper.ExtractSubjectValue(data);
            if (subjectValue.Length == 0) return;

            if (subjectValue.EndsWith(KucoinConsts.FuturesOrderBookChannelBytes))
            {
                var message = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinFuturesOrderBookMessage>>(data);

                if (message == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ["KucoinFuturesOrderbookMessage", Encoding.UTF8.GetString(data)]);
                    return;
                }

                if (message.Data == null)
                    return;

                // The symbol name is the text after the last colon of the topic, so "a:b:SYM"
                // gives "SYM"; without a colon, LastIndexOf returns -1 and the whole topic is
                // used.
                var symbolName = message.Topic[(message.Topic.LastIndexOf(':') + 1)..];
                var symbol = Exchange.SymbolStorage[symbolName, SymbolType];
                // Updates for symbols that are not in storage are dropped silently.
                if (symbol == null) return;

                var update = KucoinOrderBookMapper.ToOrderBookUpdate(message.Data, symbol);

                if (update == null)
                    return;

                symbol.OnOrderBookUpdate(update);

                if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
                {
                    // Latency is the receive time shifted onto exchange time minus the exchange
                    // timestamp; for example, received 10000, offset 40 and timestamp 9990 give 50
                    // ms, and results that are zero or negative are discarded.
                    var marketPing = receivedAtMs + TimeSyncer.OffsetMs - message.Data.Timestamp;

                    if (marketPing > 0)
                    {
                        // Samples are recorded on every positive reading, even before the UI
                        // starts receiving pings.
                        TradeApp.Core.Utils.PingHandler.AddMarketSample(symbol, marketPing);

                        if (symbol.IsPingWarmedUp)
                        {
                            // Once warmed up, pings are pushed to the UI at most once every 300 ms
                            // per symbol.
                            if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                            {
                                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                                symbol.LastPingUIUpdate = receivedAtMs;
                            }
                        }
                        else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                        {
                            // Warm-up works in two steps: the first qualifying message stamps
                            // LastPingUIUpdate, and a message at least 5000 ms later marks the
                            // symbol as warmed up, so UI pings start after roughly five seconds of
                            // samples.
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
            else if (subjectValue.EndsWith(KucoinConsts.FuturesTradeSubjectBytes))
            {
                var message = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinFuturesTradeMessage>>(data);

                if (message == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ["KucoinFuturesTradeMessage", Encoding.UTF8.GetString(data)]);
                    return;
                }

                if (message.Data == null)
                    return;

                var symbol = Exchange.SymbolStorage[message.Data.Symbol, SymbolType];

                // Unlike the order-book branch, a trade for a symbol that is not in storage is
                // logged before it is dropped.
                if (symbol == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, [Exchange.Type, message.Data]);
                    return;
                }

                symbol.OnTickUpdate(KucoinTradeMapper.ToTick(message.Data, symbol));
            }
            else if (subjectValue.StartsWith(KucoinConsts.FuturesSymbolSnapshotChannelBytes))
            {
                var message = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinFuturesSymbolSnapshotMessage>>(data);

                if (message == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ["KucoinFuturesTickerMessage", Encoding.UTF8.GetString(data)]);
                    return;
                }

                if (message.Data == null)
                    return;

                var symbol = Exchange.SymbolStorage[message.Data.Symbol, SymbolType];

                if (symbol == null)
                    return;

                // The ticker mapper can return no value, and in that case the symbol is not
                // updated.
                var ticker = KucoinTradeMapper.ToTicker(message.Data, Exchange, SymbolType);

                if (ticker.HasValue)
                    symbol.OnTickersUpdate(ticker.Value);
            }
            else if (KucoinMarketDataProviderHelper.IsFuturesFundingOrMarkPriceSubject(subjectValue))
            {
                var message = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinFuturesFundingRateMessage>>(data);

                if (message == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ["KucoinFuturesFundingRateMessage", Encoding.UTF8.GetString(data)]);
                    return;
                }

                if (message.Data == null)
                    return;

                var colonIdx = message.Topic.LastIndexOf(':');
                // A topic without a colon is rejected here, whereas the order-book branch would
                // use the whole topic instead.
                if (colonIdx == -1) return;
                var symbolName = message.Topic[(colonIdx + 1)..];
                var symbol = Exchange.SymbolStorage[symbolName, SymbolType];
                if (symbol == null) return;

                if (message.Data.FundingRate != null)
                {
                    // The raw fundingTime is ignored: the next grid tick (midnight + N*interval, forward,
                    // never past) is computed from the receive time, so the timestamp works for any
                    // funding interval length.
                    var msOfDay = receivedAtMs % 86_400_000;
                    var dayStart = receivedAtMs - msOfDay;
                    var fundingTimeMs = dayStart + (msOfDay / symbol.FundingInterval + 1) * symbol.FundingInterval;
                    // The computed time comes from the local receive clock, so the sync offset is
                    // added to express it in exchange time.
                    var syncedTime = fundingTimeMs + TimeSyncer.OffsetMs;

                    symbol.OnFundingInfoUpdate(message.Data.FundingRate.Value, syncedTime);
                }

                // The property pattern skips a null mark price as well as a zero or negative one,
                // and the price is converted to the symbol's long price form before it is applied.
                if (message.Data.MarkPrice is > 0)
                    symbol.OnMarkPriceUpdate(symbol.GetLongPrice(message.Data.MarkPrice.Value));
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    /// <summary>
    /// Handles the first trade seen on a listing subscription as the signal that a symbol has
    /// started trading. The listing feed is dropped, and the stored symbol is replaced by a fresh
    /// instance marked as Trading.
    /// </summary>
    protected override void ProcessListingMessage(ReadOnlySpan<byte> data)
    {
        try
        {
            var subjectValue = KucoinMarketDataProviderHelper.ExtractSubjectValue(data);
            if (subjectValue.Length == 0) return;

            var message = JsonSerializer.Generic.Utf8.Deserialize<KucoinSocketMessage<KucoinFuturesTradeMessage>>(data);

            if (message == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, ["KucoinFuturesTradeMessage", Encoding.UTF8.GetString(data)]);
                return;
            }

            var symbol = Exchange.SymbolStorage[message.Data.Symbol, SymbolType];

            if (symbol != null)
            {
                // The listing subscription is removed before the replacement symbol is put into
                // storage.
                UnsubscribeListing(symbol);

                // A fresh Symbol with the same name, exchange and type is filled from the existing
                // one through Map.
                var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(newSymbol);

                newSymbol.Status = TradeStatus.Trading;

                // Modify mode updates the existing storage entry for this name and type with the
                // new instance, which now has Trading status.
                Storage.AddRange([newSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }
}

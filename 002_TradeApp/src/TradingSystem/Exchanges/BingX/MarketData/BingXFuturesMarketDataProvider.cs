/*
 * Supplies futures market data for one exchange: REST calls load contracts, recent trades, server
 * time and klines, while socket pushes are routed by their data type to order book, trade, ticker
 * and mark-price handlers that update symbols looked up in Exchange.SymbolStorage. Server-time
 * requests feed round-trip samples to TimeSyncer, and its OffsetMs is then used to estimate
 * market-data ping and to shift funding times onto the local clock. Funding rates come from a
 * background loop that polls every 60 seconds; StartFundingPolling and StopFundingPollingAsync
 * create and tear it down under a shared lock. REST and socket failures are caught inside these
 * methods and end as null or empty results instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Enums;
using Braroro.Utils;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.BingX.MarketData;


/// <summary>
/// Overrides fix this provider to futures symbols and to the futures public socket URL.
/// </summary>
internal sealed class BingXFuturesMarketDataProvider : BingXBaseMarketDataProviderByType
{
    //============================================
    //FundingRate
    private readonly Lock _sync = new();
    /// <summary>
    /// _sync guards this pair: StartFundingPolling sets both together and StopFundingPollingAsync
    /// detaches both together, so they always describe the same polling run.
    /// </summary>
    private CancellationTokenSource? _fundingCts;
    private Task? _fundingTask;
    //============================================
    public BingXFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null) : base(type, exchange, handler) { }

    protected override SymbolType SymbolType => SymbolType.Future;
    protected override string SocketURL => BingXConsts.FuturesSocketPublicUrl;

    /// <summary>
    /// Every interval gets the same limit, and GetKlineData also sends this value as the request's
    /// limit parameter.
    /// </summary>
    public override int KlinesCountLimit(KlineIntervalType interval) => 1000;
    /// <summary>
    /// Returns an empty list when there is no usable REST service but null when the request fails,
    /// so callers can tell the two apart.
    /// </summary>
    public override async Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true) return new List<Symbol>();

        try
        {
            // A linked source keeps the caller's cancellation in force while the 120-second
            // CancelAfter applies only to this request; without a caller source, a fresh one
            // carries just the timeout.
            using var linked = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(120));
            var response = await RestService.SendPublicAsync<BingXRestResponse<BingXContract[]>>("/openApi/swap/v2/quote/contracts", HttpMethod.Get, linked.Token).ConfigureAwait(false);
            var result = new List<Symbol>();
            if (response?.Data is null) return result;

            foreach (var coin in response.Data)
            {
                // Contracts the mapper cannot turn into a Symbol come back as null and are
                // skipped; each kept symbol is initialized with this provider.
                var symbol = BingXSymbolMapper.ToSymbol(coin, Exchange);
                if (symbol is null) continue;
                result.Add(symbol);
                symbol.Initialize(this);
            }

            return result;
        }
        catch (DefaultRestException e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: e);
            // After logging, the exception is passed on with exchange and symbol type, and control
            // falls through to return null.
            e.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: e);
        }

        return null;
    }
    /// <summary>
    /// Loads recent trades for one symbol under a 15-second timeout linked with the optional caller
    /// token; every path returns an array, empty on a missing service, missing data or any failure.
    /// </summary>
    public override async Task<Tick[]?> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (RestService?.IsDisposed ?? true) return Array.Empty<Tick>();

        try
        {
            // One entry, so capacity 1; keys compare case-insensitively.
            var parameters = new Dictionary<string, object>(1, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name }
            };

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? CancellationToken.None, timeoutCts.Token))
            {
                var response = await RestService.SendPublicAsync<BingXRestResponse<BingXFuturesTrade[]>>("/openApi/swap/v2/quote/trades", HttpMethod.Get, linked.Token, parameters).ConfigureAwait(false);
                // A completed response clears IsBanned.
                IsBanned = false;

                if (response.Data is null) return Array.Empty<Tick>();

                var ticks = new Tick[response.Data.Length];
                for (int i = 0; i < response.Data.Length; i++)
                {
                    ticks[i] = BingXTradeMapper.ToTick(response.Data[i], symbol);
                }

                return ticks;
            }
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: e);
        }

        return Array.Empty<Tick>();
    }
    /// <summary>
    /// Measures round-trip time around the request and estimates the clock offset as server time
    /// minus the local midpoint, e.g. t1=1000, t2=1200 gives rtt 200 and, with ServerTime 5000,
    /// offset 5000 - (1000 + 100) = 3900.
    /// </summary>
    protected override async Task<long?> GetServerTimeAsync()
    {
        if (RestService?.IsDisposed ?? true) return null;

        try
        {
            using var linked = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            
            var t1 = TradingCore.GetFastUnixTimeMs();
            var response =  await RestService.SendPublicAsync<BingXRestResponse<BingXServerTime>>("/openApi/swap/v2/server/time", HttpMethod.Get, linked.Token).ConfigureAwait(false);
            if (response.Data == null) return null;

            var t2 = TradingCore.GetFastUnixTimeMs();
            var rttMs = t2 - t1;
            // A negative round trip means the local clock stepped backwards, so the server time is
            // returned without feeding a sample.
            if (rttMs < 0) return response.Data.ServerTime;
            var offset = response.Data.ServerTime - (t1 + (rttMs / 2));
            // Only round trips of 500 ms or less become samples, since a slow reply leaves the
            // midpoint estimate loose; the server time is returned either way.
            if(rttMs <= 500) TimeSyncer.AddSample(rttMs, offset);
            
            return response.Data.ServerTime;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: e);
        }

        return null;
    }

    /// <summary>
    /// Checks the data type's suffix in a fixed order and the first match wins; messages with no
    /// data type or an unmatched one are dropped, and exceptions are logged with the raw text.
    /// </summary>
    protected override void ProcessAggregateMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var dataType = BingXMarketDataProviderHelper.ExtractDataTypeValue(data);

            if (dataType.Length == 0)
                return;

            if (dataType.EndsWith(BingXConsts.OrderbookDataTypeBytes))
            {
                HandleOrderBook(data, receivedAtMs);
                return;
            }
            if (dataType.EndsWith(BingXConsts.TradesDataTypeBytes))
            {
                HandleTicks(data);
                return;
            }
            if (dataType.EndsWith(BingXConsts.TickersDataTypeBytes))
            {
                HandleTicker(data);
                return;
            }
            if (dataType.EndsWith(BingXConsts.MarkPriceDataTypeBytes))
            {
                HandleMarkPrice(data);
                return;
            }

        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }
    /// <summary>
    /// The symbol named by the first trade in the push is unsubscribed from listing, a new Symbol
    /// with the same name, exchange and type is passed through Map, marked Trading and stored with
    /// Modify mode.
    /// </summary>
    protected override void ProcessListingMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var dataType = BingXMarketDataProviderHelper.ExtractDataTypeValue(data);

            if (dataType.Length == 0)
                return;

            // A swap trade push carries a list of trades, as HandleTicks reads it.
            var ticker = JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXFuturesTradeMessage[]>>(ref data);
            if (ticker is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "BingXFuturesTradeMessage", Encoding.UTF8.GetString(data));
                return;
            }

            // Only the first trade's symbol is used; later entries in the list are not read.
            var symbol = Exchange.SymbolStorage[ticker.Data[0].Symbol, SymbolType];
            if(symbol != null)
            {
                UnsubscribeListing(symbol);
                var listSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(listSymbol);

                listSymbol.Status = TradeStatus.Trading;
                Storage.AddRange(new Symbol[] { listSymbol }, SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch(Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception: ex);
        }
    }

    /// <summary>
    /// Builds the request from the symbol, limit and converted interval; start or end of 0 means
    /// that bound is left out.
    /// </summary>
    protected override async Task<Kline[]?> GetKlineData(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
    {
        if (RestService?.IsDisposed ?? true) return null;

        try
        {
            var bingxInterval = intervalType.ConvertToKlineIntervalType();
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "limit", KlinesCountLimit(intervalType) },
                { "interval", bingxInterval.GetDescription() }
            };
            if (start != 0) parameters.Add("startTime", start);
            if (end != 0) parameters.Add("endTime", end);

            var cancellation = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutCts.Token))
            {
                var response = await RestService.SendPublicAsync<BingXRestResponse<BingXFuturesKline[]>>("/openApi/swap/v3/quote/klines", HttpMethod.Get, linked.Token, parameters).ConfigureAwait(false);
                IsBanned = false;
                // Null signals a failed request, while an empty array means the request succeeded
                // with no candles.
                if (response.Data == null) return null; //REST ERROR
                if (response.Data.Length == 0) return [];

                var cnt = response.Data.Length;
                var result = new Kline[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    // Fills the result in reverse of the response, e.g. with 3 entries
                    // result[0]=Data[2], result[1]=Data[1], result[2]=Data[0]; each is converted
                    // with the symbol's ContractValue.
                    result[i] = response.Data[cnt - 1 - i].ToKline(symbol.ContractValue, intervalType);
                }

                return result;
            }
        }
        catch (OperationCanceledException) { return null; }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, "MarketData", exception: e);
        }

        return null;
    }

    //========================================================================
    // WEBSOCKET EVENT HANDLERS
    //========================================================================
    private void HandleOrderBook(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // The symbol name is the text of DataType before the first '@'; packets without data or
        // for an unknown symbol are ignored.
        var packet = JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXFuturesOrderBookMessage>>(ref data);
        if (packet is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "BingXFuturesOrderbookMessage", Encoding.UTF8.GetString(data));
            return;
        }

        if (packet.Data is null) return;
        var index = packet.DataType.IndexOf('@', StringComparison.Ordinal);

        var symbol = Exchange.SymbolStorage[packet.DataType.AsSpan(0, index).ToString(), SymbolType];
        if (symbol is null) return;

        var orderbook = BingXOrderBookMapper.ToOrderBookUpdate(packet.Data, symbol);
        if (orderbook is null) return;

        // A full ("all") push restarts order book processing and is forced through as a snapshot;
        // any other action goes through the normal incremental update.
        if (packet.Data.Action == BingXOrderBookUpdateType.all)
        {
            symbol.OrderBook.RestartProcess(false);
            orderbook.IsSnapshot = true;
            symbol.OnForceOrderBookUpdate(orderbook);
        }
        else symbol.OnOrderBookUpdate(orderbook);

        // Ping is local receipt time shifted by the clock offset minus the packet timestamp, e.g.
        // received 10000, offset 50, timestamp 9980 gives 70; a missing timestamp yields 0 and is
        // skipped.
        if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            var estimatedExchangeTime = receivedAtMs + TimeSyncer.OffsetMs;
            var ping = (estimatedExchangeTime - packet.Data.Timestamp) ?? 0;
            if (ping > 0)
            {
                // Every positive sample is recorded, but the UI send waits for warm-up and is then
                // limited to one per 300 ms per symbol.
                TradeApp.Core.Utils.PingHandler.AddMarketSample(symbol, ping);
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
                    // Warm-up takes two steps: the first sample (LastPingUIUpdate still 0) only
                    // stamps the time, e.g. 10000, and a sample at least 5000 ms later, e.g.
                    // 15000, marks the symbol warmed up, after which the next sample already
                    // sends.
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                    {
                        if (symbol.LastPingUIUpdate == 0)
                        {
                            symbol.LastPingUIUpdate = receivedAtMs;
                        }
                        else symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Each trade in the push is resolved to its own symbol; a missing symbol is logged and the
    /// remaining trades are still processed.
    /// </summary>
    private void HandleTicks(ReadOnlySpan<byte> data)
    {
        var msg = JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXFuturesTradeMessage[]>>(ref data);
        if (msg is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "BingXFuturesTradeMessage", Encoding.UTF8.GetString(data));
            return;
        }

        if (msg.Data is null) return;
        foreach (var t in msg.Data)
        {
            var symbol = Exchange.SymbolStorage[t.Symbol, SymbolType];
            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, t);
                continue;
            }

            var tick = BingXTradeMapper.ToTick(t, symbol);
            symbol.OnTickUpdate(tick);
        }
    }
    /// <summary>
    /// The ticker is built from the message with the exchange and symbol type; when the mapper
    /// yields no value, nothing is dispatched.
    /// </summary>
    private void HandleTicker(ReadOnlySpan<byte> data)
    {
        var msg = JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXFuturesTickerMessage>>(ref data);
        if (msg is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "BingXFuturesTickerMessage", Encoding.UTF8.GetString(data));
            return;
        }

        if (msg.Data is null) return;

        var symbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];
        if (symbol is null) return;
        
        var ticker = BingXTradeMapper.ToTicker(msg.Data, Exchange, SymbolType);
        if (ticker.HasValue)
            symbol.OnTickersUpdate(ticker.Value);
    }
    /// <summary>
    /// Mark prices of zero or below are ignored; others are converted with the symbol's
    /// GetLongPrice before dispatch.
    /// </summary>
    private void HandleMarkPrice(ReadOnlySpan<byte> data)
    {
        var msg = JsonSerializer.Generic.Utf8.Deserialize<BingXSocketMessage<BingXFuturesMarkPriceMessage>>(ref data);
        if (msg is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "BingXFuturesMarkPriceMessage", Encoding.UTF8.GetString(data));
            return;
        }

        if (msg.Data is null) return;
        var symbol = Exchange.SymbolStorage[msg.Data.Symbol, SymbolType];
        if (symbol is null) return;

        if(msg.Data.MarkPrice > 0)
            symbol.OnMarkPriceUpdate(symbol.GetLongPrice(msg.Data.MarkPrice));
    }

    //========================================================================
    // FUNDING RATE
    //========================================================================
    protected override void StartFundingPolling()
    {
        // A running loop makes this a no-op; a finished one is replaced and its old token source
        // disposed. PollLoopAsync runs on the calling thread inside the lock until its first
        // incomplete await.
        lock (_sync)
        {
            if (_fundingTask != null && !_fundingTask.IsCompleted)
                return;

            _fundingCts?.Dispose();
            _fundingCts = new CancellationTokenSource();
            _fundingTask = PollLoopAsync(_fundingCts.Token);
        }
    }
    protected override async Task StopFundingPollingAsync()
    {
        CancellationTokenSource? cts;
        Task? task;

        // Both fields are detached under the lock so a later start can create a fresh pair, while
        // the cancel and the wait happen outside it.
        lock (_sync)
        {
            cts = _fundingCts;
            task = _fundingTask;

            _fundingCts = null;
            _fundingTask = null;
        }

        if (cts != null)
        {
            // Cancelling first and then awaiting the task means the loop has stopped before its
            // token source is disposed; the cancellation exception it ends with is swallowed.
            await cts.CancelAsync().ConfigureAwait(false);

            try
            {
                if (task != null)
                    await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally { cts.Dispose(); }
        }
    }

    /// <summary>
    /// Each round fetches all funding rates, pushes them to known symbols and waits 60 seconds;
    /// cancellation during the request or the wait ends the loop.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var rates = await GetAllFundingRatesAsync(token).ConfigureAwait(false);

                if (rates != null)
                {
                    foreach (var r in rates)
                    {
                        var symbol = Exchange.SymbolStorage[r.Symbol, SymbolType];
                        // Subtracting OffsetMs moves the exchange's next funding time onto the
                        // local clock, e.g. 1,000,000 with offset 200 becomes 999,800; rates for
                        // unknown symbols are dropped.
                        symbol?.OnFundingInfoUpdate(r.FundingRate, r.NextFundingTime - TimeSyncer.OffsetMs);
                    }
                }

                await Task.Delay(60000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) 
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, ex);
                // After logging, the loop waits a full minute before retrying; a cancellation
                // during this wait ends the task with OperationCanceledException, which
                // StopFundingPollingAsync swallows.
                await Task.Delay(60000, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns an empty array without a usable REST service and null when the request fails;
    /// PollLoopAsync updates nothing in either case.
    /// </summary>
    private async Task<BingXFundingRate[]?> GetAllFundingRatesAsync(CancellationToken cancellationToken)
    {
        if (RestService?.IsDisposed ?? true) return Array.Empty<BingXFundingRate>();

        try
        {
            // The 120-second timeout covers only this request, and the loop token still cancels
            // it.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await RestService.SendPublicAsync<BingXRestResponse<BingXFundingRate[]>>("/openApi/swap/v2/quote/premiumIndex", HttpMethod.Get, linked.Token).ConfigureAwait(false);
            return response.Data;
        }
        catch (DefaultRestException e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: e);
            e.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: e);
        }

        return null;
    }
}

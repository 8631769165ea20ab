/*
 * Supplies Bybit linear futures market data. It loads the instrument list over REST page by page,
 * and it routes socket frames by topic into order book, trade, ticker and funding updates on the
 * matching stored futures symbol. Frames whose symbol is not found in the exchange symbol storage
 * are dropped. A listing message promotes its symbol to trading status. On the order book path,
 * updates from a second topic can be parked and merged later, and latency samples feed the market
 * ping display.
 */
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using System.Text;
using System.Net.Http;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData;

/// <summary>
/// The constructor fixes SymbolType and Category. AddSymbols filters on that type and the
/// instrument requests send Category as their category parameter.
/// </summary>
internal sealed class BybitFuturesMarketDataProvider : BybitBaseMarketDataByTypeProvider
{
    public BybitFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null)
               : base(type, exchange, handler)
    {
        SymbolType = SymbolType.Future;
        Category = BybitCategory.linear;
    }

    public override int MaxSymbolSubscribedCount => 200;
    public override int MaxSubscriptionArgsCount => 300;
    public override string SocketBaseUrl => BybitConsts.FuturesSocketUrl;
    /// <summary>
    /// Asking this provider for any symbol type is forwarded to the exchange, so other types
    /// resolve to their own providers.
    /// </summary>
    public override IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public override OrderBook CreateOrderBook(Symbol symbol)
    {
        return new BybitFuturesOrderBook(symbol);
    }

    /// <summary>
    /// Matching symbols are counted first so the array is sized exactly. For example, three futures
    /// and two spot entries give an array of three. Each match is then rebuilt as a new Symbol
    /// under this exchange's type, filled by Map from the source, and initialised with this
    /// provider.
    /// </summary>
    public override void AddSymbols(List<Symbol> addList, SymbolType symbolTyp, SymbolsStorageInsertMode insertMode)
    {
        var count = 0;
        foreach (var symbol in addList)
            if (symbol.Type == SymbolType)
                ++count;

        // With no matches the storage is left untouched.
        if (count == 0) return;

        var newArray = new Symbol[count];
        var i = 0;
        for (var index = 0; index < addList.Count; index++)
        {
            var sym = addList[index];
            if (sym.Type != SymbolType) continue;
            var newSymbol = new Symbol(sym.Name, Exchange.Type, sym.Type);
            sym.Map(newSymbol);
            newSymbol.Initialize(this);
            newArray[i++] = newSymbol;
        }
        Storage.AddRange(newArray, SymbolType, insertMode);
    }

    /// <summary>
    /// Fetches in two passes, first without a status filter and then for PreLaunch, and
    /// concatenates them. If the first pass fails, the result is an empty list and the second pass
    /// is skipped. A failed second pass adds nothing.
    /// </summary>
    public override async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null)
    {
        var result = new List<Symbol>();
        var restService = RestService;
        var symbols = await RetrieveSymbolsAsync(restService, null, cancellationTokenSource).ConfigureAwait(false);
        if (symbols != null)
        {
            var symbolsPreLaunch = await RetrieveSymbolsAsync(restService, BybitSymbolStatus.PreLaunch, cancellationTokenSource).ConfigureAwait(false) ?? [];
            result.AddRange(symbols);
            result.AddRange(symbolsPreLaunch);
        }
        return result;
    }

    /// <summary>
    /// The order book prefix is tested first, and unmatched topics are ignored. Any exception is
    /// logged with the frame decoded as UTF-8, and the frame is then dropped.
    /// </summary>
    protected override void ProcessAggregateMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var topicValue = BybitMarketDataProviderHelper.ExtractTopicValue(data);
            if (topicValue.StartsWith(BybitConsts.OrderBookBaseUrlBytes))
                ProcessOrderBook(data, receivedAtMs, topicValue);
            else if (topicValue.StartsWith(BybitConsts.TradeUrlBytes))
                ProcessTrade(data);
            else if (topicValue.StartsWith(BybitConsts.TickerUrlBytes))
                ProcessTicker(data);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, (object)Encoding.UTF8.GetString(data), ex);
        }
    }

    /// <summary>
    /// A listing arrives as a trade frame, and only the first trade's symbol is used. After
    /// unsubscribing the listing feed, a copy with status Trading is written back with Modify mode
    /// instead of changing the stored instance.
    /// </summary>
    protected override void ProcessListingMessage(ReadOnlySpan<byte> data)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitTradeMessage[]>>(data);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, new object[] { "BybitFuturesTradeMessage", Encoding.UTF8.GetString(data) }, null);
            return;
        }
        if (message.Data == null || message.Data.Length == 0) return;
        var symbol = Exchange.SymbolStorage[message.Data[0].Symbol, SymbolType.Future];
        if (symbol == null) return;

        UnsubscribeListing(symbol);
        var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
        symbol.Map(newSymbol);
        newSymbol.Status = TradeStatus.Trading;
        Storage.AddRange([newSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
    }

    /// <summary>
    /// Every trade in the frame is attributed to the first trade's symbol and turned into a tick in
    /// arrival order.
    /// </summary>
    private void ProcessTrade(ReadOnlySpan<byte> data)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitTradeMessage[]>>(data);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, new object[] { "BybitFuturesTradeMessage", Encoding.UTF8.GetString(data) }, null);
            return;
        }
        if (message.Data == null) return;
        var symbol = Exchange.SymbolStorage[message.Data[0].Symbol, SymbolType.Future];
        if (symbol == null) return;

        foreach (var trade in message.Data)
        {
            var tick = BybitTradeMapper.ToTick(trade, symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    /// <summary>
    /// A ticker update is raised only when ToTicker yields a value. The frame's topic type is
    /// passed so the mapper can tell snapshot from delta.
    /// </summary>
    private void ProcessTicker(ReadOnlySpan<byte> data)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitFuturesTickerMessage>>(data);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, new object[] { "BybitFuturesTickerMessage", Encoding.UTF8.GetString(data) }, null);
            return;
        }
        if (message.Data == null) return;
        var symbol = Exchange.SymbolStorage[message.Data.Symbol, SymbolType.Future];
        if (symbol == null) return;


        var ticker = message.Data.ToTicker(symbol, message.Type);
        if (ticker.HasValue)
            symbol.OnTickersUpdate(ticker.Value);


        // The funding time is moved back onto the local clock by the offset the latency uses. Either field alone is
        // enough to raise the funding update, and a missing time stays null.
        if (message.Data.FundingRate != null || message.Data.NextFundingTime != null)
            symbol.OnFundingInfoUpdate(message.Data.FundingRate, message.Data.NextFundingTime != null ? message.Data.NextFundingTime - TimeSyncer.OffsetMs : null);
    }

    /// <summary>
    /// The cast assumes the symbol's book came from CreateOrderBook. While a combined book is
    /// processing, frames from the OrderBookThousandUrlBytes topic are parked as extra updates and
    /// not applied. Any other frame first looks for a parked update with its SequenceId. If one
    /// exists, it is applied with this frame's LastUpdateId, and then this frame is applied as
    /// well.
    /// </summary>
    private void ProcessOrderBook(ReadOnlySpan<byte> data, long receivedAtMs, ReadOnlySpan<byte> topicValue)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitOrderBookMessage>>(data);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, new object[] { "BybitFuturesOrderbookMessage", Encoding.UTF8.GetString(data) }, null);
            return;
        }

        if (message.Data == null) return;
        var symbol = Exchange.SymbolStorage[message.Data.Symbol, SymbolType.Future];
        if (symbol == null) return;
        var updateInfo = message.Data.ToOrderBookUpdate(symbol);
        var bybitOrderbook = (BybitFuturesOrderBook)symbol.OrderBook;
        if (bybitOrderbook.IsCombined)
        {
            if (bybitOrderbook.IsProcessing)
            {
                if (topicValue.StartsWith(BybitConsts.OrderBookThousandUrlBytes))
                {
                    updateInfo.IsExtraUpdate = true;
                    bybitOrderbook.PutExtraUpdate(updateInfo);
                    return;
                }

                var extraUpdate = bybitOrderbook.TakeExtraUpdate(updateInfo.SequenceId);
                if (extraUpdate != null)
                {
                    extraUpdate.LastUpdateId = updateInfo.LastUpdateId;
                    symbol.OnOrderBookUpdate(extraUpdate);
                }
            }
        }

        // A snapshot type or an UpdateId of 1 restarts the book and forces a full update.
        // Everything else is applied as an increment. Parked extra updates have already returned
        // and never reach this step.
        if (message.Type == BybitTopicType.snapshot || message.Data.UpdateId == 1)
        {
            symbol.OrderBook.RestartProcess();
            updateInfo.IsSnapshot = true;
            symbol.OnForceOrderBookUpdate(updateInfo);
        }
        else
            symbol.OnOrderBookUpdate(updateInfo);

        if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            // The receive time is shifted onto the exchange clock before the frame timestamp is
            // subtracted. For example, received at 1000 with offset 20 and timestamp 990 gives 30
            // ms. Zero or negative results are discarded.
            var latency = receivedAtMs + TimeSyncer.OffsetMs - message.Timestamp;
            if (latency > 0)
            {
                PingHandler.AddMarketSample(symbol, latency);

                // Samples are still recorded during warm-up, but nothing is sent to the UI. The
                // first sample meets LastPingUIUpdate at 0 and only stores its receive time T.
                // Frames before T+5000 return early, and the first frame at or after T+5000 marks
                // the symbol warmed up.
                if (!symbol.IsPingWarmedUp)
                {
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                    {
                        if (symbol.LastPingUIUpdate == 0)
                        {
                            symbol.LastPingUIUpdate = receivedAtMs;
                            return;
                        }
                        symbol.IsPingWarmedUp = true;
                        return;
                    }
                    else
                        return;
                }

                // After warm-up, UI pings are throttled to one per 300 ms. With the last send at
                // 1000, a frame at 1250 is skipped and a frame at 1300 sends.
                if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                {
                    TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                    symbol.LastPingUIUpdate = receivedAtMs;
                }
            }
        }
    }

    /// <summary>
    /// Follows NextPageCursor until it comes back blank. The empty starting cursor means the first
    /// request carries no cursor parameter. If any page fails, the pages already collected are
    /// discarded and null is returned. Entries that ToSymbol cannot map are skipped.
    /// </summary>
    private async Task<List<Symbol>> RetrieveSymbolsAsync(BybitRestService restService, BybitSymbolStatus? status, CancellationTokenSource cancellationTokenSource = null)
    {
        var result = new List<Symbol>(1024);
        var cursor = string.Empty;
        do
        {
            var symbolsResponse = await GetSymbolsAsync(restService, cursor, status, cancellationTokenSource).ConfigureAwait(false);
            if (symbolsResponse?.Result != null)
            {
                cursor = symbolsResponse.Result.NextPageCursor;
                foreach (var info in symbolsResponse.Result.List)
                {
                    var symbol = info.ToSymbol(Exchange);
                    if (symbol != null)
                    {
                        symbol.Initialize(this);
                        result.Add(symbol);
                    }
                }
            }
            else return null;
        }
        while (!string.IsNullOrWhiteSpace(cursor));

        return result;
    }

    /// <summary>
    /// A missing or disposed service returns null without sending a request. Every failure is
    /// logged the same way and returns null, which ends the pagination in RetrieveSymbolsAsync.
    /// </summary>
    private async Task<BybitRestResponse<BybitRestMaxtrixResponse<BybitFuturesSymbol>>> GetSymbolsAsync(
        BybitRestService restService,
        string cursor,
        BybitSymbolStatus? status,
        CancellationTokenSource cancellationTokenSource = null)
    {
        if (restService?.IsDisposed ?? true) return null;

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "category", Category },
            { "limit", 800 }
        };
        // ToString on the nullable enum yields the member name, so PreLaunch is sent as
        // "PreLaunch".
        if (status.HasValue) parameters.Add("status", status.ToString());
        if (!string.IsNullOrWhiteSpace(cursor)) parameters.Add("cursor", cursor);

        try
        {
            // The linked source cancels when the caller's source does or after 120 seconds. The
            // resulting cancellation exception falls into the general catch, so it is logged and
            // returns null.
            using var linkedCts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(120));
            return await restService.SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitFuturesSymbol>>>(
                "/v5/market/instruments-info",
                HttpMethod.Get,
                linkedCts.Token,
                parameters).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, new object[] { Type, SymbolType.Future, "MarketData" }, ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, new object[] { Type, SymbolType.Future, "MarketData" }, ex);
        }
        return null;
    }
}

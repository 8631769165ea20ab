/*
 * Loads Bybit spot symbols over REST and turns spot socket messages into updates on those symbols.
 * GetSymbolsInfoAsync pages through RequestSymbolsAsync by cursor and maps each item into a symbol
 * bound to this provider. ProcessAggregateMessage reads the topic from the raw bytes and hands the
 * message to the order book, trade or ticker handler. Each handler finds the spot symbol in the
 * exchange's symbol storage and pushes the data into it. Listing messages replace a stored symbol
 * with a copy whose status is Trading. The order book handler also records market-data latency
 * samples when the DOM ping setting is on.
 */
using System.Text;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Spot;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData;

using TradeApp.Core;
internal sealed class BybitSpotMarketDataProvider : BybitBaseMarketDataByTypeProvider {

    public BybitSpotMarketDataProvider(
        MarketDataProviderType type, IExchange exchange,
        HttpMessageHandler handler = null) : base(type, exchange, handler) {

        SymbolType = SymbolType.Spot;
        Category = BybitCategory.spot;
    }

    public override int MaxSymbolSubscribedCount => 200;

    public override int MaxSubscriptionArgsCount => 10;

    public override string SocketBaseUrl => BybitConsts.SpotSocketUrl;

    public override IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public override OrderBook CreateOrderBook(Symbol symbol) => new BybitSpotOrderBook(symbol);

    /// <summary>
    /// Counts matches first so the array is sized exactly, then copies them. Items are filtered by
    /// this provider's own SymbolType, not by the symbolTyp argument. Storage is left untouched
    /// when nothing matches.
    /// </summary>
    public override void AddSymbols(List<Symbol> addList, SymbolType symbolTyp, SymbolsStorageInsertMode insertMode) {
        var itemCnt = 0;
        for (var i = 0; i < addList.Count; i++)
            if (addList[i].Type == SymbolType)
                itemCnt++;

        if (itemCnt == 0)
            return;

        var list = new Symbol[itemCnt];
        var index = 0;
        for (var i = 0; i < addList.Count; i++) {
            var item = addList[i];
            if (item.Type != SymbolType)
                continue;

            // Each accepted symbol is rebuilt as a new instance under this exchange's type. Map
            // copies the remaining fields and Initialize binds it to this provider, so the
            // caller's objects are never stored directly.
            var itemNew = new Symbol(item.Name, Exchange.Type, item.Type);
            item.Map(itemNew);
            itemNew.Initialize(this);
            list[index++] = itemNew;
        }

        Storage.AddRange(list, SymbolType, insertMode);
    }

    /// <summary>
    /// The cursor starts empty, so the first request carries no cursor parameter. Each later page
    /// uses the NextPageCursor of the previous response. Items the mapper rejects (null) are
    /// skipped.
    /// </summary>
    public override async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null) {
        var list = new List<Symbol>(1024);
        var cursor = string.Empty;
        var restService = RestService;

        do {
            var response = await RequestSymbolsAsync(restService, cursor, cancellationTokenSource).ConfigureAwait(false);
            // Cleared before the null check so that a failed or empty response ends the loop. The
            // continue jumps to the while condition, which then sees no cursor and stops instead
            // of retrying forever.
            cursor = null;
            if (response?.Result is null)
                continue;

            cursor = response.Result.NextPageCursor;
            foreach (var item in response.Result.List) {
                var symbol = BybitSymbolMapper.ToSymbol(item, Exchange);
                if (symbol is null)
                    continue;

                symbol.Initialize(this);
                list.Add(symbol);
            }
        } while (!string.IsNullOrWhiteSpace(cursor));

        return list;
    }

    /// <summary>
    /// Only the topic value is pulled from the raw bytes before choosing a handler; messages whose
    /// topic matches none of the three prefixes are ignored. Any exception is logged along with the
    /// whole message decoded as UTF-8 and is not rethrown.
    /// </summary>
    protected override void ProcessAggregateMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs) {
        try {
            var urlValue = BybitMarketDataProviderHelper.ExtractTopicValue(data);

            // switching for topic value
            if (urlValue.StartsWith(BybitConsts.OrderBookThousandUrlBytes))
                ProcessOrderBookMessage(data, receivedAtMs);
            else if (urlValue.StartsWith(BybitConsts.TradeUrlBytes))
                ProcessTradeMessage(data);
            else if (urlValue.StartsWith(BybitConsts.TickerUrlBytes))
                ProcessTickersMessage(data);
        }
        catch (Exception ex) {
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    protected override void ProcessListingMessage(ReadOnlySpan<byte> data) {
        // Listing messages share the trade message layout, and only the symbol name of the first
        // item is used.
        var messageInfo = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitTradeMessage[]>>(ref data);
        if (messageInfo is null) {
            LogManager.Logging(AppNotification.DeserializationIssue,
                ["BybitSpotTradeMessage", Encoding.UTF8.GetString(data)]);
            return;
        }

        if (messageInfo.Data is null || messageInfo.Data.Length == 0)
            return;

        // find symbol
        var name = messageInfo.Data[0].Symbol;
        var symbol = Exchange.SymbolStorage[name, SymbolType.Spot];
        if (symbol is null)
            return;

        // unsubscribe previously temp subscription
        UnsubscribeListing(symbol);

        // The stored symbol is copied rather than changed in place, and only the status differs.
        // Inserting with Modify then replaces the stored entry.
        var symbolNew = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
        symbol.Map(symbolNew);
        symbolNew.Status = TradeStatus.Trading;

        // add with same instance, status is different
        Storage.AddRange([symbolNew], SymbolType, SymbolsStorageInsertMode.Modify);
    }

    /// <summary>
    /// Every item in one message is treated as belonging to the first item's symbol. Items become
    /// ticks in array order, so the symbol sees them in the sequence they were sent.
    /// </summary>
    private void ProcessTradeMessage(ReadOnlySpan<byte> data) {
        var transferData = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitTradeMessage[]>>(ref data);
        if (transferData is null) {
            LogManager.Logging(AppNotification.DeserializationIssue,
                ["BybitSpotTradeMessage", Encoding.UTF8.GetString(data)]);
            return;
        }

        if (transferData.Data is null || transferData.Data.Length == 0)
            return;
        // name
        var name = transferData.Data[0].Symbol;

        // find symbol
        var symbol = Exchange.SymbolStorage[name, SymbolType.Spot];
        if (symbol is null)
            return;

        // all other data in Data
        for (var i = 0; i < transferData.Data.Length; i++) {
            var item = transferData.Data[i];

            var tick = BybitTradeMapper.ToTick(item, symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    /// <summary>
    /// Ticker data is a single object, not an array. The message type is passed to the mapper,
    /// which may produce no ticker, in which case nothing is raised.
    /// </summary>
    private void ProcessTickersMessage(ReadOnlySpan<byte> data) {
        // all message in data
        var transferData = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitSpotTickerMessage>>(ref data);
        if (transferData is null) {
            LogManager.Logging(AppNotification.DeserializationIssue,
                [nameof(BybitSpotTickerMessage), Encoding.UTF8.GetString(data)]);
            return;
        }

        if (transferData.Data is null)
            return;

        // name
        var symbol = Exchange.SymbolStorage[transferData.Data.Symbol, SymbolType.Spot];
        if (symbol is null)
            return;

        // all other data in Data
        var ticker = BybitTradeMapper.ToTicker(transferData.Data, symbol, transferData.Type);
        if (ticker.HasValue)
            symbol.OnTickersUpdate(ticker.Value);
    }

    private void ProcessOrderBookMessage(ReadOnlySpan<byte> data, Int64 receivedAtMs) {
        var transferData = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BybitSocketMessage<BybitOrderBookMessage>>(ref data);
        if (transferData is null) {
            LogManager.Logging(AppNotification.DeserializationIssue,
                ["BybitSpotOrderbookMessage", Encoding.UTF8.GetString(data)]);
            return;
        }
        if (transferData.Data is null)
            return;

        // name
        var name = transferData.Data.Symbol;

        // find symbol
        var symbol = Exchange.SymbolStorage[name, SymbolType.Spot];
        if (symbol is null)
            return;
        // parse data
        var update = BybitOrderBookMapper.ToOrderBookUpdate(transferData.Data, symbol);
        if (update is null)
            return;

        // A snapshot restarts the book's processing before the update is applied and flags the
        // update as a snapshot. Deltas pass through unchanged.
        switch (transferData.Type) {
            case BybitTopicType.snapshot:
                symbol.OrderBook.RestartProcess(false);
                update.IsSnapshot = true;
                break;

            case BybitTopicType.delta: break;
        }

        symbol.OnOrderBookUpdate(update);

        // ping: only when setting is enabled
        if (!ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            return;

        // Latency is the local receive time plus the clock offset minus the exchange timestamp.
        // For example, received at 1000 with offset 50 and timestamp 1020 gives 30 ms. Zero or
        // negative results are dropped.
        var ping = receivedAtMs + TimeSyncer.OffsetMs - transferData.Timestamp;
        if (ping <= 0)
            return;

        TradeApp.Core.Utils.PingHandler.AddMarketSample(symbol, ping);
        // Warm-up works like this. A first sample at t=10000, with LastPingUIUpdate at 0, only
        // records 10000. A sample at 15000 is 5000 later and marks the symbol warmed up. After
        // that the UI is sent at most once per 300 ms, so 15100 sends and stores 15100.
        if (symbol.IsPingWarmedUp) {
            if (receivedAtMs - symbol.LastPingUIUpdate >= 300) {
                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                symbol.LastPingUIUpdate = receivedAtMs;
            }
        }
        else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000) {
            if (symbol.LastPingUIUpdate == 0)
                symbol.LastPingUIUpdate = receivedAtMs;
            else
                symbol.IsPingWarmedUp = true;
        }
    }

    /// <summary>
    /// Returns null when the service is missing or disposed, or when the request fails for any
    /// reason. GetSymbolsInfoAsync treats null as the end of paging, so a failed page silently
    /// truncates the list.
    /// </summary>
    private async Task<BybitRestResponse<BybitRestMaxtrixResponse<BybitSpotSymbol>>> RequestSymbolsAsync(
        BybitRestService restService, string cursor, CancellationTokenSource cancellationTokenSource = null) {
        if (restService is null || restService.IsDisposed)
            return null;

        var queryDict = new Dictionary<string, object>(StringComparer.Ordinal) {
            { "category", Category },
            { "limit", 800 }
        };

        if (!string.IsNullOrWhiteSpace(cursor))
            queryDict.Add("cursor", cursor);

        try {
            // The linked source keeps the caller's cancellation in force, and each page gets its
            // own 120-second timeout.
            using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            return await restService.SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitSpotSymbol>>>("/v5/market/instruments-info",
                HttpMethod.Get, cts.Token, queryDict).ConfigureAwait(false);
        }
        catch (DefaultRestException rex) {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType.Spot, "MarketData"], rex);
        }
        catch (Exception ex) {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType.Spot, "MarketData"], ex);
        }

        return null;
    }
}

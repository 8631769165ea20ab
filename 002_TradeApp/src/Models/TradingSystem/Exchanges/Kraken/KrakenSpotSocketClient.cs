/*
 * Keeps a public spot WebSocket connection to Kraken and turns subscription requests from the app
 * and from the market pool into JSON messages sent through SendAsync. Symbols are translated
 * through SymbolNameTranslator: the market pool path uses SpotMapping keyed by RawName, while the
 * public subscribe and unsubscribe methods use the translator's indexer. Non-book messages carry a
 * params dictionary with a channel and a one-item symbol array. Book messages use the dedicated
 * depth parameter type.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Core;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using TradeApp.TradingSystem.Interfaces;
using Kline = TradeApp.Models.TradingSystem.Kline;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken;

/// <summary>
/// Public Kraken spot feed; book subscriptions use depth 25 and can take several symbols in one
/// message, other channels one symbol per message.
/// </summary>
internal sealed class KrakenSpotSocketClient : SocketClientBase
{
    private readonly SymbolNameTranslator _symbolNameTranslator;
    private readonly IMarketPoolStorage _marketPool;

    public KrakenSpotSocketClient(ExchangeCredential credential, SymbolNameTranslator symbolNameTranslator, IMarketPoolStorage marketPool)
        : base(type: SocketClientType.Public,
            credential: credential, 
            exchange: ExchangeType.Kraken, 
            webSocketApi: KrakenApi.SpotSocket,
            serializerOptions: GetSerializerOptions())
    {
        _symbolNameTranslator = symbolNameTranslator;
        _marketPool = marketPool;
    }
    
    /// <summary>
    /// Same setup as the futures client, but registers KrakenSpotConversions for the base class's
    /// serializer.
    /// </summary>
    private static JsonSerializerOptions GetSerializerOptions()
    {
        var options = new JsonSerializerOptions();

        options.ConfigureForWebSockets();
        options.AddContext<KrakenSpotConversions>();

        return options;
    }
    
    internal override SocketTimeouts GetTimeouts() => KrakenSocketTimeouts.SpotSocketTimeoutsPublic;
    
    protected override async Task OnConnectedAsync(CancellationToken token = default)
    {
        await base.OnConnectedAsync(token);

        // The empty array is passed as the symbol list, so this message names no symbol. Book
        // streams for specific symbols go through SubscribeOnOrderBooksAsync or
        // SubscribeAdditionalStreamsIfNeededAsync.
        await SubscribeAsync(KrakenChannelType.book, 25, [] ,token);
    }

    public override async Task SubscribeAdditionalStreamsIfNeededAsync(CancellationToken token = default)
    {
        foreach (var query in _marketPool.GetPoolData().Spot)
        {
            // Sends up to four messages per query, in the order book, trade, ticker, ohlc. Each
            // book request here names only this one symbol, unlike SubscribeOnOrderBooksAsync,
            // which sends all requested symbols at once.
            var symbol = _symbolNameTranslator.SpotMapping[query.Symbol.RawName];

            if (query.IsSubscribeOnOrderBook)
            {
                await SubscribeAsync(KrakenChannelType.book, 25, [symbol], token);
            }

            if (query.IsSubscribeOnTrades)
            {
                await SubscribeAsync(KrakenChannelType.trade, symbol, token);
            }

            if (query.IsSubscribeOnTicker)
            {
                await SubscribeAsync(KrakenChannelType.ticker, symbol, token);
            }

            // Only tested for null; its value is not passed into the ohlc message, which carries
            // just the channel and the symbol.
            if (query.IsSubscribeOnKlines is not null)
            {
                await SubscribeAsync(KrakenChannelType.ohlc, symbol, token);
            }
        }
    }

    private async Task SubscribeAsync(KrakenChannelType channelType, string symbol, CancellationToken token = default)
    {
        // The keys are plain strings, so a misspelled key is not caught at compile time. The
        // channel enum is stored as object and the symbol goes in as a one-element array.
        var subscribeMessage = new KrakenSpotSubscribe { Params = new Dictionary<string, object?> { { "channel", channelType }, { "symbol", new []{symbol} } } };

        await SendAsync(subscribeMessage.Serialize(), WebSocketMessageType.Text, token);
    }

    private async Task SubscribeAsync(KrakenChannelType channelType, int depth, string[] snapshot, CancellationToken token = default)
    {
        // The symbol array is passed as the third constructor argument of
        // KrakenSpotDepthSubscribeParam, together with the depth and an empty dictionary.
        var subscribeMessage = new KrakenSpotDepthSubscribe { Params = new KrakenSpotDepthSubscribeParam(depth, new Dictionary<string, object?>(),snapshot)};
        await SendAsync(subscribeMessage.Serialize(), WebSocketMessageType.Text, token);
    }

    public override async Task SubscribeOnOrderBooksAsync(Symbol[] symbols, CancellationToken token = default)
    {
        // Every symbol is translated before anything is sent, and one message covers the whole
        // array. An empty input array yields a message with an empty symbol list, like the one
        // sent on connect.
        var krakenSymbols = symbols.Select(s => _symbolNameTranslator[s]).ToArray();
        await SubscribeAsync(KrakenChannelType.book, 25, krakenSymbols, token);
    }

    public override async Task SubscribeOnTradesAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator[symbol];
            await SubscribeAsync(KrakenChannelType.trade, krakenSymbol, token);
        }
    }

    public override async Task SubscribeOnTickersAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator[symbol];
            await SubscribeAsync(KrakenChannelType.ticker, krakenSymbol, token);
        }
    }

    public override async Task UnsubscribeFromOrderBooksAsync(Symbol[] symbols, CancellationToken token = default)
    {
        var krakenSymbols = symbols.Select(s => _symbolNameTranslator[s]).ToArray();
        // Depth 25 matches the depth used when subscribing.
        await UnsubscribeAsync(KrakenChannelType.book, 25, krakenSymbols, token);
    }

    public override async Task UnsubscribeFromTradesAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator[symbol];
            await UnsubscribeAsync(KrakenChannelType.trade, krakenSymbol, token);
        }
    }

    public override async Task UnsubscribeFromTickersAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator[symbol];
            await UnsubscribeAsync(KrakenChannelType.ticker, krakenSymbol, token);
        }
    }

    private async Task UnsubscribeAsync(KrakenChannelType channelType, string symbol, CancellationToken token = default)
    {
        var unsubscribeMessage = new KrakenSpotUnsubscribe {  Params = new Dictionary<string, object?> { { "channel", channelType }, { "symbol", new []{symbol} } } };

        await SendAsync(unsubscribeMessage.Serialize(), WebSocketMessageType.Text, token);
    }

    private async Task UnsubscribeAsync(KrakenChannelType channelType, int depth, string[] snapshot, CancellationToken token = default)
    {
        // Mirrors the depth subscribe helper, but builds a KrakenSpotDepthUnsubscribe message.
        var unsubscribeMessage = new KrakenSpotDepthUnsubscribe { Params = new KrakenSpotDepthSubscribeParam(depth, new Dictionary<string, object?>(), snapshot)};
        await SendAsync(unsubscribeMessage.Serialize(), WebSocketMessageType.Text, token);
    }
}

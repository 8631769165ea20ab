/*
 * Keeps a public futures WebSocket connection to Kraken alive and turns subscription requests into
 * feed subscribe and unsubscribe messages. After the base class connects, a background loop sends
 * a ping every ten seconds until disposal cancels _pingCts or the connection leaves the LoggedIn
 * state. Symbols are translated to product IDs through SymbolNameTranslator. Every subscribe or
 * unsubscribe sends one message per symbol and channel, awaited in order.
 * SubscribeAdditionalStreamsIfNeededAsync requests streams for each futures query held by the
 * market pool.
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

internal sealed class KrakenFuturesSocketClient : SocketClientBase
{
    private readonly SymbolNameTranslator? _symbolNameTranslator;
    private readonly IMarketPoolStorage _marketPool;
    /// <summary>
    /// Owned by this client: DisposeAsync cancels it to end the ping loop and disposes it once the
    /// base class has finished.
    /// </summary>
    private readonly CancellationTokenSource _pingCts = new();

    public KrakenFuturesSocketClient(ExchangeCredential credential, SymbolNameTranslator symbolNameTranslator, IMarketPoolStorage marketPool) : 
        base(credential: credential, 
            type: SocketClientType.Public, 
            exchange: ExchangeType.Kraken, 
            webSocketApi: KrakenApi.FuturesSocket,
            serializerOptions: GetSerializerOptions())
    {
        _symbolNameTranslator = symbolNameTranslator;
        _marketPool = marketPool;
    }

    /// <summary>
    /// Adds the WebSocket configuration and the KrakenFuturesConversions context; the constructor
    /// hands these options to the base class as serializerOptions.
    /// </summary>
    private static JsonSerializerOptions GetSerializerOptions()
    {
        var options = new JsonSerializerOptions();

        options.ConfigureForWebSockets();
        options.AddContext<KrakenFuturesConversions>();

        return options;
    }
    
    internal override SocketTimeouts GetTimeouts() => KrakenSocketTimeouts.FuturesSocketTimeoutsPublic;

    protected override async Task OnConnectedAsync(CancellationToken token = default)
    {
        await base.OnConnectedAsync(token);
        // The loop is started and discarded rather than awaited, so OnConnectedAsync returns at
        // once. token only matters if it is already cancelled when Task.Run starts; after that the
        // loop checks only _pingCts and State. Pings use CancellationToken.None and the delay
        // takes no token, so the loop can take up to ten seconds to notice a cancellation. If
        // State is not LoggedIn at the first check, no ping is sent at all.
        _ = Task.Run(async () =>
        {
            while(!_pingCts.IsCancellationRequested && State == ConnectState.LoggedIn)
            {
                await SendPingAsync(CancellationToken.None);
                await Task.Delay(10_000);
            }
        }, token);
    }

    public override async Task DisposeAsync()
    {
        // Cancel comes before base disposal so the ping loop sees the request at its next check.
        // Disposing the source last keeps it valid while base.DisposeAsync runs.
        _pingCts.Cancel();
        await base.DisposeAsync();
        _pingCts.Dispose();
    }

    public async Task SendPingAsync(CancellationToken token = default)
    {
        var ping = new KrakenFuturesPing
        {
            Event = "ping"
        };

        // Serialized with JsonContext.WsOptions, not with the options passed to the base class.
        var json = JsonSerializer.Serialize(ping, JsonContext.WsOptions);

        await SendAsync(json, WebSocketMessageType.Text, token);
    }

    public override async Task SubscribeAdditionalStreamsIfNeededAsync(CancellationToken token = default)
    {
        foreach (var query in _marketPool.GetPoolData().Futures)
        {
            // FuturesMapping is looked up by the symbol's RawName, while the public subscribe and
            // unsubscribe methods use the translator's indexer with the whole Symbol. A query with
            // all three flags set sends three messages, in the order book, trade, ticker.
            var symbol = _symbolNameTranslator!.FuturesMapping[query.Symbol.RawName];

            if (query.IsSubscribeOnOrderBook)
            {
                await SubscribeAsync(KrakenChannelType.book, symbol, token);
            }

            if (query.IsSubscribeOnTrades)
            {
                await SubscribeAsync(KrakenChannelType.trade, symbol, token);
            }

            if (query.IsSubscribeOnTicker)
            {
                await SubscribeAsync(KrakenChannelType.ticker, symbol, token);
            }
        }
    }

    private async Task SubscribeAsync(KrakenChannelType channelType, string symbol, CancellationToken token = default)
    {
        // Each message carries a one-element ProductIDs array, so N symbols cost N sends.
        var subscribeMessage = new KrakenFuturesSubscribe {Feed = channelType, ProductIDs = new []{symbol}};

        await SendAsync(subscribeMessage.Serialize(), WebSocketMessageType.Text, token);
    }

    public override async Task SubscribeOnOrderBooksAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator![symbol];
            await SubscribeAsync(KrakenChannelType.book, krakenSymbol, token);
        }
    }

    public override async Task SubscribeOnTradesAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator![symbol];
            await SubscribeAsync(KrakenChannelType.trade, krakenSymbol, token);
        }
    }

    public override async Task SubscribeOnTickersAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator![symbol];
            await SubscribeAsync(KrakenChannelType.ticker, krakenSymbol, token);
        }
    }

    public override async Task UnsubscribeFromOrderBooksAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator![symbol];
            await UnsubscribeAsync(KrakenChannelType.book, krakenSymbol, token);
        }
    }

    public override async Task UnsubscribeFromTradesAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator![symbol];
            await UnsubscribeAsync(KrakenChannelType.trade, krakenSymbol, token);
        }
    }
    
    public override async Task UnsubscribeFromTickersAsync(Symbol[] symbols, CancellationToken token = default)
    {
        foreach (var symbol in symbols)
        {
            string krakenSymbol = _symbolNameTranslator![symbol];
            await UnsubscribeAsync(KrakenChannelType.ticker, krakenSymbol, token);
        }
    }

    private async Task UnsubscribeAsync(KrakenChannelType channelType, string symbol, CancellationToken token = default)
    {
        var unsubscribeMessage = new KrakenFuturesUnsubscribe { Feed = channelType, ProductIDs = new []{symbol} };

        await SendAsync(unsubscribeMessage.Serialize(), WebSocketMessageType.Text, token);
    }
}

/*
 * Turns raw Coinbase websocket payloads into updates on Symbol objects, and keeps the
 * name-to-symbols maps that route those updates. An order-book message for one stream is parsed
 * into a snapshot or an incremental update and pushed to that stream's symbol. Incremental updates
 * can also yield a latency sample from the message timestamp. Trade and ticker messages go to
 * every symbol registered under the product name, or to a fixed target list when one is given. A
 * listing trade message moves a pre-trading symbol to trading by unsubscribing it and writing a
 * modified copy to storage. The map helpers replace whole arrays instead of editing them, so an
 * array already returned by GetMarketDataTargetSymbols is not changed by later adds or removes.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;

internal partial class CoinbaseBaseMarketDataProviderByType
{
    /// <summary>
    /// ProcessSocketMessage calls this under the lock on the stream, after the sequence check has
    /// accepted the message. It handles both full snapshots and incremental level-2 updates.
    /// receivedAtMs is the local receive time in Unix milliseconds.
    /// </summary>
    private void ProcessOrderBookSnapshot(CoinbaseOrderBookStream stream, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<CoinbaseSocketMessage<CoinbaseOrderBookEvent[]>>(data);
        if (message?.Events is null)
        {
            // A payload that cannot be parsed leaves the local book untrustworthy, so the stream
            // is invalidated. The finally block in ProcessSocketMessage then calls
            // RequestSnapshotIfNeeded.
            stream.Invalidate();
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                "CoinbaseOrderbookMessage", Encoding.UTF8.GetString(data));
            return;
        }

        // A null result means the stream built no update from this message, so nothing is pushed.
        CoinbaseOrderBookUpdate? parsedUpdate = stream.CreateUpdate(message);
        if (parsedUpdate is null)
        {
            return;
        }

        Symbol symbol = stream.Symbol;
        if (parsedUpdate.IsSnapshot)
        {
            // A snapshot restarts book processing and is force-applied, then returns early, so
            // snapshots never produce latency samples.
            symbol.OrderBook.RestartProcess(false);
            symbol.OnForceOrderBookUpdate(parsedUpdate);
            return;
        }
        else
        {
            symbol.OnOrderBookUpdate(parsedUpdate);
        }

        if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            // The local receive time is shifted onto the server clock by the synced offset, and
            // the server's event time is subtracted. Example: received at 1,000,500, OffsetMs
            // -200, message date 1,000,100 gives 200 ms. Zero or negative results are discarded.
            var rawPing = receivedAtMs + TimeSyncer.OffsetMs - ((DateTimeOffset)message.Date).ToUnixTimeMilliseconds();
            if (rawPing > 0)
            {
                PingHandler.AddMarketSample(symbol, rawPing);

                // Before warm-up, LastPingUIUpdate starts at 0, so the first sample just records
                // its receive time. A sample at least 5000 ms after that one sets IsPingWarmedUp.
                // After warm-up, the UI ping is pushed at most once per 300 ms.
                if (symbol.IsPingWarmedUp)
                {
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                    {
                        TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                }
                else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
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

    /// <summary>
    /// Events typed "snapshot" are skipped, so the trade backlog sent on subscribe does not become
    /// ticks. Each remaining trade is mapped once for each target symbol.
    /// </summary>
    private void ProcessTradeMessage(ReadOnlySpan<byte> data, Symbol[]? fixedTargets = null)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<CoinbaseSocketMessage<CoinbaseTradesEvent[]>>(data);
        if (message?.Events is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                "CoinbaseTradeMessage", Encoding.UTF8.GetString(data));
            return;
        }

        foreach (var evt in message.Events)
        {
            if (evt.Trades is not null && !string.Equals(evt.EventType, "snapshot", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var t in evt.Trades)
                {
                    // When fixedTargets is non-null, the map lookup is bypassed. The combined
                    // stream passes its single symbol this way.
                    foreach (var target in GetMarketDataTargetSymbols(_watchlistSymbolsBuffer, t.Symbol, fixedTargets))
                    {
                        target.OnTickUpdate(CoinabseTradeMapper.ToTick(t, target));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unlike trades, ticker events are not filtered by event type.
    /// </summary>
    private void ProcessTickerMessage(ReadOnlySpan<byte> data, Symbol[]? fixedTargets = null)
    {
        var tickerMessage = JsonSerializer.Generic.Utf8.Deserialize<CoinbaseSocketMessage<CoinbaseTickersEvent[]>>(data);
        if (tickerMessage?.Events is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                "CoinbaseTickerMessage", Encoding.UTF8.GetString(data));
            return;
        }

        foreach (var evt in tickerMessage.Events)
        {
            if (evt.Tickers is not null)
            {
                foreach (var t in evt.Tickers)
                {
                    foreach (var target in GetMarketDataTargetSymbols(_watchlistSymbolsBuffer, t.Symbol, fixedTargets))
                    {
                        target.OnTickersUpdate(CoinabseTradeMapper.ToTicker(t, target));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Any trade seen for a symbol on a listing stream is taken to mean trading has started for it.
    /// </summary>
    private void ProcessListingTradeMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var message = JsonSerializer.Generic.Utf8.Deserialize<CoinbaseSocketMessage<CoinbaseTradesEvent[]>>(data);
            if (message?.Events is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                    "CoinbaseTradeMessage", Encoding.UTF8.GetString(data));
                return;
            }

            foreach (var evt in message.Events)
            {
                if (evt.Trades is not null)
                {
                    foreach (var t in evt.Trades)
                    {
                        // This loop walks the array returned before UnsubscribeListing removes the
                        // symbol from the map. Because the map helpers swap in new arrays, the
                        // removal does not disturb this iteration.
                        foreach (var s2 in GetMarketDataTargetSymbols(_listingSymbolsBuffer, t.Symbol))
                        {
                            UnsubscribeListing(s2);

                            // A fresh copy is written with Status set to Trading and
                            // SymbolsStorageInsertMode.Modify. The s2 instance itself is left
                            // unchanged.
                            var copyListing = new Symbol(s2.Name, s2.Exchange, s2.Type);
                            s2.Map(copyListing);
                            copyListing.Status = TradeStatus.Trading;

                            Storage.AddRange([copyListing], SymbolType, SymbolsStorageInsertMode.Modify);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, including one in storage or during unsubscribe, is logged together with
            // the raw payload.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                Encoding.UTF8.GetString(data), e);
        }
    }

    /// <summary>
    /// The key must match the product id carried in socket messages, because
    /// GetMarketDataTargetSymbols looks up trades and tickers by that id. WebSocketName wins when
    /// it is non-empty.
    /// </summary>
    private static string ResolveMarketDataSymbolKey(Symbol symbol)
    {
        return string.IsNullOrEmpty(symbol.WebSocketName) ? symbol.Name : symbol.WebSocketName;
    }

    /// <summary>
    /// Duplicates are detected with Array.IndexOf, which uses Equals. The read-then-assign sequence
    /// is not atomic, so callers hold _sync.
    /// </summary>
    private static void AddSymbolToMap(ConcurrentDictionary<string, Symbol[]> map, Symbol symbol)
    {
        var key = ResolveMarketDataSymbolKey(symbol);

        if (!map.TryGetValue(key, out var existingSymbols))
        {
            map[key] = [symbol];
            return;
        }

        if (Array.IndexOf(existingSymbols, symbol) < 0)
        {
            map[key] = [.. existingSymbols, symbol];
        }
    }

    private static void RemoveSymbolFromMap(
        ConcurrentDictionary<string, Symbol[]> map,
        Symbol symbol)
    {
        var key = ResolveMarketDataSymbolKey(symbol);
        if (!map.TryGetValue(key, out var existingSymbols))
        {
            return;
        }

        // Removal matches by reference. When no entries are left, the key is dropped, and later
        // lookups then fall through to symbol storage.
        var remainingSymbols = Array.FindAll(existingSymbols, item => !ReferenceEquals(item, symbol));
        if (remainingSymbols.Length == 0)
        {
            map.TryRemove(key, out _);
            return;
        }

        map[key] = remainingSymbols;
    }

    /// <summary>
    /// Targets are resolved in this order: fixed targets, then the routing map, then a storage
    /// lookup by name and SymbolType. If all three miss, an empty array is returned.
    /// </summary>
    private Symbol[] GetMarketDataTargetSymbols(
        ConcurrentDictionary<string, Symbol[]> map,
        string symbolName,
        Symbol[]? fixedTargets = null)
    {
        if (fixedTargets is not null)
        {
            return fixedTargets;
        }

        if (map.TryGetValue(symbolName, out var mappedSymbols))
        {
            return mappedSymbols;
        }

        var symbol = Exchange.SymbolStorage[symbolName, SymbolType];
        return symbol is null ? [] : [symbol];
    }
}

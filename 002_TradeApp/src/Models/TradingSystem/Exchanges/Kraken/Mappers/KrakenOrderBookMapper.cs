using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;

/// <summary>
/// Converts book messages to order book updates, price and quantity scaled to the symbol's
/// integer units. Futures updates carry the feed's sequence number as update id.
/// </summary>
internal static class KrakenOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this KrakenSpotOrderBookMessage kraken, Symbol symbol)
        => new KrakenSpotOrderBookUpdate
        {
            Bids = ToEntries(kraken.Bids, symbol),
            Asks = ToEntries(kraken.Asks, symbol),
            Checksum = kraken.Checksum
        };

    public static OrderBookUpdate ToOrderBookSnapshot(this KrakenFuturesOrderBookSnapshotMessage kraken, Symbol symbol)
        => new KrakenFuturesOrderBookUpdate
        {
            LastUpdateId = kraken.Sequence,
            Bids = ToEntries(kraken.Bids, symbol),
            Asks = ToEntries(kraken.Asks, symbol)
        };

    /// <summary>
    /// A buy-side change goes to the bids, a sell-side one to the asks.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(this KrakenFuturesOrderBookUpdateMessage kraken, Symbol symbol)
    {
        OrderBookEntry[] entry = [new(symbol.GetLongPrice(kraken.Price), symbol.GetLongQuantity(kraken.Quantity))];

        return new KrakenFuturesOrderBookUpdate
        {
            LastUpdateId = kraken.Sequence,
            Bids = kraken.Side == KrakenOrderSide.buy ? entry : [],
            Asks = kraken.Side == KrakenOrderSide.buy ? [] : entry
        };
    }

    private static OrderBookEntry[] ToEntries(KrakenSpotOrderBookUpdateEntry[] levels, Symbol symbol)
    {
        var entries = new OrderBookEntry[levels.Length];
        for (var i = 0; i < levels.Length; i++)
            entries[i] = new OrderBookEntry(symbol.GetLongPrice(levels[i].Price), symbol.GetLongQuantity(levels[i].Quantity));

        return entries;
    }
}

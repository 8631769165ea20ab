using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;

namespace TradeApp.TradingSystem.Exchanges.Mexc.MarketData;

/// <summary>
/// Snapshot is built as the Mexc update type so it serializes with its Mexc-specific fields.
/// LastUpdateId carries LastSequenceNumber and IsSnapshot marks it as a full book rather than a
/// delta.
/// </summary>
internal sealed class MexcSpotOrderBook(Symbol symbol) : OrderBook(symbol)
{
    /// <inheritdoc />
    /// <remarks>
    /// This method has been rewritten to return proper type to solve serialization issue
    /// </remarks>
    public override OrderBookUpdate GetCurrentSnapshot()
        => new MexcSpotOrderBookUpdate
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
}

/*
 * Pairs a symbol with an optional auction price stored as a long.
 */
namespace TradeApp.Models.TradingSystem;

internal sealed class AuctionInfo
{
    public Symbol Symbol { get; init; }
    public long? AuctionPrice { get; init; }
}

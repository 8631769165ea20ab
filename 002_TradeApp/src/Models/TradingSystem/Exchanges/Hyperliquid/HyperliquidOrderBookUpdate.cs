/*
 * Accepts every Hyperliquid order-book update unconditionally: the update-ID checks always pass
 * and no update is ever dropped.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;

internal sealed class HyperliquidOrderBookUpdate : OrderBookUpdate
{
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) => true;

    public override bool IsIncrementUpdateValid(long previousUpdateID) => true;
    public override bool ShouldBeDropped(long previousUpdateID) => false;
    public override bool ShouldBeDroppedByDOM(long previousUpdateID) => false;
}

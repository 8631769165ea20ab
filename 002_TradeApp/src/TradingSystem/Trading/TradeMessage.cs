/*
 * Wraps one Trade in a record so it can be passed on as a message.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed record TradeMessage {
    public TradeMessage(Trade trade) {
        Trade = trade;
    }

    internal Trade Trade { get; init; }
}

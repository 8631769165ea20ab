/*
 * Carries the symbol and exchange connection ID that identify orders to cancel.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed class OutputCancelOrders
{
    public Symbol Symbol { get; set; }

    public Guid ExchangeConnectionID { get; set; }
}
